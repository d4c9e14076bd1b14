/*
 * Decides whether a command type may be written offline. It rebuilds a runtime policy from the
 * stored configuration and checks it against the command registry and the release profile catalog.
 * The short overload checks registration, source offline admission, policy integrity and whether
 * the profile enables the command type. The versioned overload also requires the contract version
 * and engine version to be enabled and the configuration's allow-list to accept the type.
 * Unregistered types yield NotRegistered, and every other failed check yields Denied.
 */
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared.HybridEdge;
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Revalidates command compatibility and the stored runtime policy at the
/// operation intake boundary.
/// </summary>
internal static class HybridEdgeOperationRuntimePolicyAdmissionV2
{
    internal static HybridEdgeOperationRuntimePolicyDispositionV2 Evaluate(
        Configuration configuration,
        string commandType)
        => EvaluateCore(configuration, commandType, commandContractVersion: null, engineVersion: null);

    internal static HybridEdgeOperationRuntimePolicyDispositionV2 Evaluate(
        Configuration configuration,
        string commandType,
        int commandContractVersion,
        string engineVersion)
        => EvaluateCore(configuration, commandType, commandContractVersion, engineVersion);

    private static HybridEdgeOperationRuntimePolicyDispositionV2 EvaluateCore(
        Configuration configuration,
        string commandType,
        int? commandContractVersion,
        string? engineVersion)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // Registration is checked first, so an unknown type is reported as NotRegistered rather
        // than Denied whatever the configuration holds.
        if (!HybridEdgePosCommandRegistryV2.TryGetSourceOfflineAdmission(
                commandType, out bool sourceOfflineAdmitted))
        {
            return HybridEdgeOperationRuntimePolicyDispositionV2.NotRegistered;
        }

        // The checks short-circuit in order. For example, a registered type whose registry entry
        // is not source-offline-admitted is Denied without building the policy.
        return sourceOfflineAdmitted
               && TryCreateExactStoredPolicy(configuration, out HybridEdgeRuntimePolicyV1? policy)
               && policy is not null
               && policy.HasValidBindingAndIntegrity()
               && HybridEdgePosRuntimeReleaseProfileCatalogV1.IsCommandTypeEnabled(
                   policy.OfflineWriteProfileId,
                   policy.OfflineWriteCommandContractSetSha256,
                   policy.OfflineWriteCommandTypes,
                   commandType)
               && (!commandContractVersion.HasValue
                   || (HybridEdgePosRuntimeReleaseProfileCatalogV1.IsCommandContractEnabled(
                           policy.OfflineWriteProfileId,
                           policy.OfflineWriteCommandContractSetSha256,
                           policy.OfflineWriteCommandTypes,
                           commandType,
                           commandContractVersion.Value,
                           engineVersion)
                       && configuration.HybridEdge.IsOfflineWriteCommandTypeAllowed(commandType)))
                   ? HybridEdgeOperationRuntimePolicyDispositionV2.Admitted
                   : HybridEdgeOperationRuntimePolicyDispositionV2.Denied;
    }

    private static bool TryCreateExactStoredPolicy(
        Configuration configuration,
        out HybridEdgeRuntimePolicyV1? policy)
    {
        policy = null;
        HybridEdgeConfiguration hybrid = configuration.HybridEdge;
        string[]? storedTypes = hybrid.OfflineWriteCommandTypes;
        // Any missing or out-of-range identity piece means no policy is built and the caller
        // returns Denied. This covers a business id that is not positive, an absent or empty
        // device Guid, a negative session revision, a blank node id, or no stored type list.
        if (configuration.BusinessId is not > 0
            || configuration.DeviceId is not { } deviceId
            || deviceId == Guid.Empty
            || configuration.DeviceSessionRevision < 0L
            || string.IsNullOrWhiteSpace(configuration.LocalNode.NodeId)
            || storedTypes is null)
        {
            return false;
        }

        // A missing revision, issue time, profile id, contract-set hash or policy hash becomes 0,
        // default or an empty string, and later checks such as HasValidBindingAndIntegrity judge
        // them. The node id is trimmed before binding.
        policy = new HybridEdgeRuntimePolicyV1(
            3,
            hybrid.RuntimePolicyRevision ?? 0L,
            hybrid.RuntimePolicyIssuedAtUtc ?? default,
            configuration.BusinessId.Value,
            deviceId,
            configuration.LocalNode.NodeId.Trim(),
            configuration.DeviceSessionRevision,
            hybrid.EdgeCacheReadsEnabled,
            hybrid.OfflineWritesEnabled,
            ImmutableArray.CreateRange(storedTypes),
            hybrid.OfflineWriteProfileId ?? string.Empty,
            hybrid.OfflineWriteCommandContractSetSha256 ?? string.Empty,
            hybrid.SyncPushEnabled,
            hybrid.PrinterDispatchEnabled,
            hybrid.ManagedLanEnabled,
            hybrid.RuntimePolicySha256 ?? string.Empty);
        return true;
    }
}
