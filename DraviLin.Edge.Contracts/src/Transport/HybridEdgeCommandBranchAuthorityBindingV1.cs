namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Data-plane knows only the authority epoch and digest already revalidated by
/// control-plane for the authenticated token and its replacement predecessor.
/// </summary>
public sealed record HybridEdgeCommandBranchAuthorityBindingV1
{
    public HybridEdgeCommandBranchAuthorityBindingV1(
        long authorityEpoch,
        string authorityDigestSha256)
    {
        // The upper bound is 2^53 - 1, the largest integer a JSON number can carry as an IEEE
        // double without losing precision. The epoch must also be at least 1.
        if (authorityEpoch <= 0L ||
            authorityEpoch > 9_007_199_254_740_991L)
            throw new ArgumentOutOfRangeException(nameof(authorityEpoch));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            authorityDigestSha256,
            nameof(authorityDigestSha256));
        AuthorityEpoch = authorityEpoch;
        AuthorityDigestSha256 = authorityDigestSha256;
    }

    public long AuthorityEpoch { get; }
    public string AuthorityDigestSha256 { get; }
}
