using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Edge.Contracts.Commands;

/// <summary>
/// Creates the current paired branch's only legacy operational authority without weakening new contracts.
/// Invariant: the exact tuple is Bridge epoch 1. It never accepts a proof-only downgrade,
/// an unknown higher epoch, or another proof under the same legacy epoch.
/// </summary>
public static class HybridEdgePairedLocalOperationalAuthorityCompatibilityV1
{
    public const long AuthorityEpoch = 1;
    public const string WriterProofSha256 =
        "251432ec3bf2b589eb7e235a3e0458e2031f583e647bda273397c81dcbb88468";

    public static HybridEdgeOperationalAuthorityBinding CreateBinding() => new(
        "BridgeOperational",
        "Bridge",
        AuthorityEpoch,
        WriterProofSha256);

    /// <summary>Exact current branch tuple, or the exact epoch-one compatibility tuple.</summary>
    public static bool MatchesCurrentBranchAuthorityOrCompatibility(
        HybridEdgeOperationalAuthorityBinding authority,
        HybridEdgeCommandBranchAuthorityBindingV1 currentBranchAuthority)
    {
        ArgumentNullException.ThrowIfNull(authority);
        ArgumentNullException.ThrowIfNull(currentBranchAuthority);
        // The && binds tighter than ||. This accepts either an epoch match together with a digest
        // match against the current branch, or the exact legacy tuple on its own.
        return authority.AuthorityEpoch == currentBranchAuthority.AuthorityEpoch &&
                HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                    authority.WriterProofSha256,
                    currentBranchAuthority.AuthorityDigestSha256)
            || IsExactCompatibility(authority);
    }

    /// <summary>
    /// All four fields must match. A matching proof under another mode, writer or epoch is not
    /// compatible.
    /// </summary>
    public static bool IsExactCompatibility(HybridEdgeOperationalAuthorityBinding authority)
    {
        ArgumentNullException.ThrowIfNull(authority);
        // The string comparisons are ordinal. Only the proof digest is compared through the
        // fixed-time helper.
        return authority.Mode == "BridgeOperational" &&
            authority.Writer == "Bridge" &&
            authority.AuthorityEpoch == AuthorityEpoch &&
            HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(authority.WriterProofSha256, WriterProofSha256);
    }
}
