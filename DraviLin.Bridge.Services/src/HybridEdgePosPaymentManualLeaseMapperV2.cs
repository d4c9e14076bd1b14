/*
 * Picks the single persisted lease that matches the command's PermissionLeaseId and FencingEpoch.
 * It validates the whole lease set against an identity built from the command and that lease, then
 * copies the lease's authority fields unchanged into a runtime lease.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Copies exact persisted V2 lease authority into the immutable lease body.
/// </summary>
internal static class HybridEdgePosPaymentManualLeaseMapperV2
{
    internal static PosPaymentManualRuntimeLease Map(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseStateSetV2 stateSet)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(stateSet);

        // Taking two is enough to tell a unique match from none or a duplicate; both of the latter
        // fail as unavailable.
        HybridEdgeOfflineCapabilityLeaseStateV2[] matches = stateSet.Leases
            .Where(lease =>
                string.Equals(
                    lease.LeaseId.ToString("D"),
                    command.PermissionLeaseId,
                    StringComparison.Ordinal) &&
                lease.FencingEpoch == command.FencingEpoch)
            .Take(2)
            .ToArray();
        if (matches.Length != 1)
        {
            throw new InvalidDataException(
                "The exact persisted manual-payment lease is unavailable.");
        }

        HybridEdgeOfflineCapabilityLeaseStateV2 state = matches[0];
        // The identity passes null for the store id, unlike the evaluator's CreateIdentity. It
        // takes Cloud Bridge device, Bridge token and user id from the matched lease rather than
        // from the command.
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity =
            HybridEdgeOfflineCapabilityLeaseStateIdentityV2.FromDescriptor(
                command.Descriptor,
                command.BusinessId,
                null,
                command.NodeId,
                command.DeviceId,
                state.CloudBridgeDeviceId,
                state.BridgeTokenId,
                state.UserId,
                command.UserScopeSha256,
                command.RoleVersion);
        try
        {
            // Only ArgumentException from validation is translated to InvalidDataException; other
            // exceptions propagate as thrown.
            HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateSet(
                stateSet,
                identity,
                32);
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException(
                "The exact persisted manual-payment lease state is invalid.",
                exception);
        }

        // Positional copy: the argument order must follow the runtime lease's constructor, and
        // swapping two same-typed fields still compiles.
        return new PosPaymentManualRuntimeLease(
            state.ScopeKey,
            state.Capability,
            state.Permission,
            state.CommandType,
            state.CommandContractVersion,
            state.LeaseId,
            state.FencingEpoch,
            state.BusinessId,
            state.BranchId,
            state.NodeId,
            state.LocalDeviceId,
            state.CloudBridgeDeviceId,
            state.BridgeTokenId,
            state.UserId,
            state.UserScopeSha256,
            state.RoleVersion,
            state.EngineVersion,
            state.ParentPrincipalLeaseId,
            state.IssuedAtUtc,
            state.NotBeforeUtc,
            state.ExpiresAtUtc,
            state.TokenSha256);
    }
}
