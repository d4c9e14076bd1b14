/*
 * Describes a point-of-sale command contract as an immutable record: what a command needs to be
 * admitted (capability, permissions, lease scope, bundle types, aggregate claims) and which
 * admission paths are open to it. The internal constructor checks the lease lifetime and payload
 * schema version, and fills in a default aggregate claim when none is given. A static class holds
 * the single permission that a delivery courier lease requires.
 */
using System.Collections.Immutable;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// One aggregate a command claims, and whether that claim must carry an expected version.
/// </summary>
public sealed record HybridEdgePosAggregateClaimDescriptorV2(string ClaimName, string AggregateType, bool RequiresExpectedVersion);

public sealed record HybridEdgePosCommandDescriptorV2
{
    /// <summary>
    /// Only code in this assembly can build descriptors. A value that fails a check throws from
    /// here, so no half-built descriptor is ever returned.
    /// </summary>
    internal HybridEdgePosCommandDescriptorV2(
        string commandType,
        int commandContractVersion,
        string engineVersion,
        string aggregateType,
        string requiredCapability,
        string requiredPermission,
        string? offlineLeaseScopeKey,
        string requiredLeasePermission,
        ImmutableArray<string> requiredBundleTypes,
        TimeSpan maximumLeaseLifetime,
        bool requiresExpectedAggregateVersion = true,
        bool offlineAdmissionEnabled = true,
        int payloadSchemaVersion = 1,
        string? increaseRequiredPermission = null,
        string? decreaseRequiredPermission = null,
        ImmutableArray<HybridEdgePosAggregateClaimDescriptorV2> requiredAggregateClaims = default,
        bool journalAdmissionEnabled = true)
    {
        CommandType = commandType;
        CommandContractVersion = commandContractVersion;
        EngineVersion = engineVersion;
        AggregateType = aggregateType;
        RequiredCapability = requiredCapability;
        RequiredPermission = requiredPermission;
        OfflineLeaseScopeKey = offlineLeaseScopeKey;
        RequiredLeasePermission = requiredLeasePermission;
        RequiredBundleTypes = requiredBundleTypes;
        // The lifetime must be above zero and no longer than the branch authority's maximum.
        // TimeSpan.Zero or a negative span throws.
        if (maximumLeaseLifetime <= TimeSpan.Zero ||
            maximumLeaseLifetime > HybridEdgeBranchAuthorityStateV1.MaximumAuthorityLifetime)
            throw new ArgumentOutOfRangeException(nameof(maximumLeaseLifetime));
        MaximumLeaseLifetime = maximumLeaseLifetime;
        RequiresExpectedAggregateVersion = requiresExpectedAggregateVersion;
        OfflineAdmissionEnabled = offlineAdmissionEnabled;
        JournalAdmissionEnabled = journalAdmissionEnabled;
        // The schema version must be 1 or higher, so passing 0 throws.
        if (payloadSchemaVersion <= 0)
            throw new ArgumentOutOfRangeException(nameof(payloadSchemaVersion));
        PayloadSchemaVersion = payloadSchemaVersion;
        IncreaseRequiredPermission = increaseRequiredPermission;
        DecreaseRequiredPermission = decreaseRequiredPermission;
        // Only an unset (default) array gets the fallback: one "primary" claim that reuses
        // aggregateType and requiresExpectedAggregateVersion. An explicitly empty array is kept as
        // it is and leaves the command with no claims.
        RequiredAggregateClaims = requiredAggregateClaims.IsDefault
            ? ImmutableArray.Create(
                new HybridEdgePosAggregateClaimDescriptorV2(
                    "primary", aggregateType, requiresExpectedAggregateVersion))
            : requiredAggregateClaims;
    }

    public string CommandType { get; }
    public int CommandContractVersion { get; }
    public string EngineVersion { get; }
    public string AggregateType { get; }
    public string RequiredCapability { get; }
    public string RequiredPermission { get; }
    public string? OfflineLeaseScopeKey { get; }
    public string RequiredLeasePermission { get; }
    public ImmutableArray<string> RequiredBundleTypes { get; }
    public TimeSpan MaximumLeaseLifetime { get; }
    public bool RequiresExpectedAggregateVersion { get; }
    public bool OfflineAdmissionEnabled { get; }
    /// <summary>
    /// False for historical contracts: they still resolve, but admit no new commands.
    /// </summary>
    public bool JournalAdmissionEnabled { get; }
    public int PayloadSchemaVersion { get; }
    public string? IncreaseRequiredPermission { get; }
    public string? DecreaseRequiredPermission { get; }
    public ImmutableArray<HybridEdgePosAggregateClaimDescriptorV2> RequiredAggregateClaims { get; }
}

public static class HybridEdgePosDeliveryCourierLeaseV1
{
    public const string RequiredPermission = "CanViewDelivery";
    /// <summary>
    /// Created once from the constant, so this list always holds exactly that one permission.
    /// </summary>
    public static ImmutableArray<string> RequiredUserPermissions { get; } =
        ImmutableArray.Create(RequiredPermission);
}
