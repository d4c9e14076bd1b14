/*
 * Holds an immutable parent branch-authority binding whose constructor rejects malformed values,
 * so every instance has positive ids, a version-2 contract, a UTC expiry and a 64-character
 * lowercase hex digest. The internal match methods test a later authority against this stored one:
 * same business, branch and authority id, a strictly higher epoch, the same contract version, and
 * an expiry no earlier than the stored one at whole-second precision.
 */
using System.Linq;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgeOfflineCapabilityParentAuthorityBindingV2
{
    public HybridEdgeOfflineCapabilityParentAuthorityBindingV2(
        int businessId,
        int? branchId,
        Guid authorityId,
        long authorityEpoch,
        string authorityDigestSha256,
        int authorityContractVersion,
        DateTimeOffset expiresAtUtc)
    {
        // A null branchId passes because the is <= 0 pattern only matches non-null values;
        // authorityEpoch must lie in 1 to long.MaxValue - 1, and an expiry with a non-zero offset
        // such as +02:00 is rejected even when the instant itself is valid.
        if (businessId <= 0 ||
            branchId is <= 0 ||
            authorityId == Guid.Empty ||
            authorityEpoch is <= 0 or long.MaxValue ||
            authorityContractVersion != 2 ||
            expiresAtUtc == default ||
            expiresAtUtc.Offset != TimeSpan.Zero ||
            !IsLowercaseSha256(authorityDigestSha256))
        {
            throw new ArgumentException(
                "The parent branch-authority binding is invalid.");
        }

        BusinessId = businessId;
        BranchId = branchId;
        AuthorityId = authorityId;
        AuthorityEpoch = authorityEpoch;
        AuthorityDigestSha256 = authorityDigestSha256;
        AuthorityContractVersion = authorityContractVersion;
        ExpiresAtUtc = expiresAtUtc;
    }

    public int BusinessId { get; }

    public int? BranchId { get; }

    public Guid AuthorityId { get; }

    public long AuthorityEpoch { get; }

    public string AuthorityDigestSha256 { get; }

    public int AuthorityContractVersion { get; }

    public DateTimeOffset ExpiresAtUtc { get; }

    /// <summary>
    /// Requires the stored expiry to have no sub-second part and to be at or before the current
    /// expiry truncated to whole seconds: stored 12:00:00 with current 12:00:00.900 passes, while
    /// stored 12:00:00.500 fails whatever the current value is.
    /// </summary>
    internal bool MatchesCurrentExpiryAtWirePrecision(
        DateTimeOffset currentExpiresAtUtc)
    {
        return currentExpiresAtUtc != default &&
            currentExpiresAtUtc.Offset == TimeSpan.Zero &&
            ExpiresAtUtc ==
                DateTimeOffset.FromUnixTimeSeconds(
                    ExpiresAtUtc.ToUnixTimeSeconds()) &&
            ExpiresAtUtc <= DateTimeOffset.FromUnixTimeSeconds(
                currentExpiresAtUtc.ToUnixTimeSeconds());
    }

    internal bool MatchesRenewedBridgeAuthority(
        int currentBusinessId,
        int? currentBranchId,
        Guid currentBridgeDeviceId,
        Guid currentAuthorityId,
        long currentAuthorityEpoch,
        string currentAuthorityDigestSha256,
        int currentAuthorityContractVersion,
        DateTimeOffset currentExpiresAtUtc)
    {
        // The digest is only checked for format, not compared with the stored one, and the
        // authority id must equal both the bridge device id and the stored AuthorityId.
        return currentBusinessId == BusinessId &&
            currentBranchId == BranchId &&
            currentBridgeDeviceId != Guid.Empty &&
            currentAuthorityId == currentBridgeDeviceId &&
            currentAuthorityId == AuthorityId &&
            currentAuthorityEpoch > AuthorityEpoch &&
            currentAuthorityEpoch < long.MaxValue &&
            currentAuthorityContractVersion == AuthorityContractVersion &&
            IsLowercaseSha256(currentAuthorityDigestSha256) &&
            MatchesCurrentExpiryAtWirePrecision(currentExpiresAtUtc);
    }

    public override string ToString()
    {
        return "HybridEdgeOfflineCapabilityParentAuthorityBindingV2 { " +
            "Authority = [REDACTED], Binding = [REDACTED] }";
    }

    private static bool IsLowercaseSha256(string? value)
    {
        // Null, a wrong length or any uppercase hex letter makes this return false.
        return value is { Length: 64 } &&
            value.All(static character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }
}
