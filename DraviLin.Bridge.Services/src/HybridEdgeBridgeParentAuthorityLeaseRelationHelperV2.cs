/*
 * Classifies how a stored parent authority binding relates to the bridge's current authority
 * lease. Classify first lets the parent's own renewal check win. It then returns Mismatch for any
 * invalid current value or any disagreeing field or digest. Finally it compares expiries at
 * whole-second precision to pick Exact, EarlierChild or a forward expiry. IsAccepted admits all
 * four relations Classify returns other than Mismatch.
 */
using System;
using System.Linq;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeBridgeParentAuthorityLeaseRelationHelperV2
{
    internal static HybridEdgeBridgeParentAuthorityLeaseRelationV2 Classify(
        HybridEdgeOfflineCapabilityParentAuthorityBindingV2? parent,
        int currentBusinessId,
        int? currentBranchId,
        Guid currentCloudBridgeDeviceId,
        Guid currentAuthorityId,
        long currentAuthorityEpoch,
        string? currentAuthorityDigestSha256,
        int currentAuthorityContractVersion,
        DateTimeOffset currentAuthorityExpiresAtUtc)
    {
        // A null parent makes this comparison null rather than true, so it falls through to the
        // validation below.
        if (parent?.MatchesRenewedBridgeAuthority(
            currentBusinessId,
            currentBranchId,
            currentCloudBridgeDeviceId,
            currentAuthorityId,
            currentAuthorityEpoch,
            currentAuthorityDigestSha256,
            currentAuthorityContractVersion,
            currentAuthorityExpiresAtUtc) == true)
        {
            return HybridEdgeBridgeParentAuthorityLeaseRelationV2.RenewedSameBridge;
        }

        // A null current branch must match a null parent branch, and a non-null one must be
        // positive. Digests are compared in fixed time only after both pass the lowercase-hex
        // check. A parent expiry with a sub-second part is a Mismatch.
        if (parent is null
            || currentBusinessId <= 0
            || currentBranchId is <= 0
            || currentCloudBridgeDeviceId == Guid.Empty
            || currentAuthorityId == Guid.Empty
            || currentAuthorityEpoch is <= 0 or >= long.MaxValue
            || currentAuthorityContractVersion != 2
            || !IsLowercaseSha256(currentAuthorityDigestSha256)
            || currentAuthorityExpiresAtUtc == default
            || currentAuthorityExpiresAtUtc.Offset != TimeSpan.Zero
            || parent.BusinessId != currentBusinessId
            || parent.BranchId != currentBranchId
            || parent.AuthorityId != currentAuthorityId
            || parent.AuthorityEpoch != currentAuthorityEpoch
            || parent.AuthorityContractVersion != currentAuthorityContractVersion
            || !IsLowercaseSha256(parent.AuthorityDigestSha256)
            || !HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                parent.AuthorityDigestSha256!,
                currentAuthorityDigestSha256!)
            || !IsWireSecondUtc(parent.ExpiresAtUtc))
        {
            return HybridEdgeBridgeParentAuthorityLeaseRelationV2.Mismatch;
        }

        // Truncates the current expiry to whole seconds, so 12:00:00.750Z becomes 12:00:00Z. A
        // failed conversion is reported as Mismatch rather than thrown.
        DateTimeOffset currentExpiry;
        try
        {
            currentExpiry = DateTimeOffset.FromUnixTimeSeconds(
                currentAuthorityExpiresAtUtc.ToUnixTimeSeconds());
        }
        catch (ArgumentOutOfRangeException)
        {
            return HybridEdgeBridgeParentAuthorityLeaseRelationV2.Mismatch;
        }
        // Inside this agreement, a parent equal to the truncated current expiry is Exact, and any
        // other value is EarlierChild.
        if (parent.MatchesCurrentExpiryAtWirePrecision(currentAuthorityExpiresAtUtc))
        {
            return parent.ExpiresAtUtc == currentExpiry
                ? HybridEdgeBridgeParentAuthorityLeaseRelationV2.Exact
                : HybridEdgeBridgeParentAuthorityLeaseRelationV2.EarlierChild;
        }

        // A parent expiring strictly later than the truncated current expiry, such as 12:05:00Z
        // against 12:00:00.750Z, is a compatible forward expiry. An equal or earlier one is
        // Mismatch.
        return parent.ExpiresAtUtc > currentExpiry
            ? HybridEdgeBridgeParentAuthorityLeaseRelationV2
                .CompatibleSameEpochForwardExpiry
            : HybridEdgeBridgeParentAuthorityLeaseRelationV2.Mismatch;
    }

    internal static bool IsAccepted(HybridEdgeBridgeParentAuthorityLeaseRelationV2 relation) =>
        relation is HybridEdgeBridgeParentAuthorityLeaseRelationV2.Exact
            or HybridEdgeBridgeParentAuthorityLeaseRelationV2.EarlierChild
            or HybridEdgeBridgeParentAuthorityLeaseRelationV2.RenewedSameBridge
            or HybridEdgeBridgeParentAuthorityLeaseRelationV2
                .CompatibleSameEpochForwardExpiry;

    /// <summary>
    /// Holds only for a non-default UTC value with no sub-second part, so 12:00:00Z passes and
    /// 12:00:00.500Z fails.
    /// </summary>
    private static bool IsWireSecondUtc(DateTimeOffset value) =>
        value != default
        && value.Offset == TimeSpan.Zero
        && value == DateTimeOffset.FromUnixTimeSeconds(value.ToUnixTimeSeconds());

    /// <summary>
    /// Requires exactly 64 characters of 0-9 or a-f, so null or uppercase fails.
    /// </summary>
    private static bool IsLowercaseSha256(string? value) =>
        value?.Length == 64
        && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
