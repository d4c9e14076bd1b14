/*
 * Holds snapshots of a domain-intake lease tied to a branch authority and checks them against that
 * authority and a trusted UTC clock. A lease counts only if its owner is set, its business, device
 * and epoch equal the authority's, and its lowercase hex SHA-256 digest matches in fixed time.
 * Matches accepts a lease that is still live, while TryResolveEmergencyCloudUnavailableSinceUtc
 * accepts only an expired one.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeBranchAuthorityStore
{
    /// <summary>
    /// Invalid is zero, so a default value never reads as a proof.
    /// </summary>
    private enum DurableLeaderContinuityProofDisposition
    {
        Invalid = 0,
        ExactCurrent = 1,
        ExactCurrentSuccessor = 2,
    }
}

internal sealed record HybridEdgeBranchAuthorityDomainIntakeLeaseSnapshot(
    Guid OwnerInstanceId,
    int BusinessId,
    Guid BridgeDeviceId,
    long AuthorityEpoch,
    string AuthorityStateDigestSha256,
    DateTimeOffset LeaseExpiresAtUtc,
    DateTimeOffset RenewedAtUtc)
{
    internal bool HasExactAuthorityBinding(
        HybridEdgeBranchAuthorityStateV1 authority) =>
        OwnerInstanceId != Guid.Empty
        && BusinessId == authority.BusinessId
        && BridgeDeviceId == authority.BridgeDeviceId
        && AuthorityEpoch == authority.AuthorityEpoch
        && !string.IsNullOrEmpty(AuthorityStateDigestSha256)
        && AuthorityStateDigestSha256.Length == 64
        && AuthorityStateDigestSha256.All(character =>
            character is >= '0' and <= '9'
            or >= 'a' and <= 'f')
        && HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
            AuthorityStateDigestSha256,
            authority.StateDigestSha256);

    /// <summary>
    /// Both instants must carry a zero offset, renewal must come strictly before expiry, and the
    /// span may not exceed the lease lifetime or the emergency takeover delay, whichever is
    /// smaller.
    /// </summary>
    internal bool HasUnambiguousTimeline() =>
        RenewedAtUtc.Offset == TimeSpan.Zero
        && LeaseExpiresAtUtc.Offset == TimeSpan.Zero
        && RenewedAtUtc < LeaseExpiresAtUtc
        && LeaseExpiresAtUtc - RenewedAtUtc <= HybridEdgeBranchAuthorityStore.DomainIntakeLeaseLifetime
        && LeaseExpiresAtUtc - RenewedAtUtc
            <= HybridEdgeBranchAuthorityStateV1.MinimumEmergencyCloudTakeoverDelay;

    /// <summary>
    /// The live window is half-open: it includes RenewedAtUtc and excludes LeaseExpiresAtUtc, so at
    /// the exact expiry instant the lease no longer matches.
    /// </summary>
    internal bool Matches(
        HybridEdgeBranchAuthorityStateV1 authority,
        DateTimeOffset trustedNowUtc) =>
        trustedNowUtc.Offset == TimeSpan.Zero
        && HasExactAuthorityBinding(authority)
        && HasUnambiguousTimeline()
        && RenewedAtUtc <= trustedNowUtc
        && trustedNowUtc < LeaseExpiresAtUtc;

    internal bool TryResolveEmergencyCloudUnavailableSinceUtc(
        HybridEdgeBranchAuthorityStateV1 authority,
        DateTimeOffset trustedNowUtc,
        out DateTimeOffset unavailableSinceUtc)
    {
        unavailableSinceUtc = default;
        // A lease that is otherwise valid passes this check only once trustedNowUtc has reached
        // expiry, which is the exact complement of the live window in Matches.
        if (trustedNowUtc.Offset != TimeSpan.Zero
            || !HasExactAuthorityBinding(authority)
            || !HasUnambiguousTimeline()
            || RenewedAtUtc > trustedNowUtc
            || LeaseExpiresAtUtc > trustedNowUtc)
        {
            return false;
        }

        // The last renewal, not the expiry, is reported as the start of unavailability.
        unavailableSinceUtc = RenewedAtUtc;
        return true;
    }
}

internal sealed record HybridEdgeBranchAuthorityDomainIntakeRuntimeSnapshot(
    HybridEdgeBranchAuthorityStateV1 Authority,
    HybridEdgeBranchAuthoritySupervisorSnapshot Supervisor,
    HybridEdgeBranchAuthorityDomainIntakeLeaseSnapshot Lease);
