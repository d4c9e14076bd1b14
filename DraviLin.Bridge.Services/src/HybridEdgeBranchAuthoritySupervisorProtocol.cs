/*
 * Declares the records exchanged with an authority supervisor peer. An attestation of protocol,
 * state contract and three SHA-256 identities must match exactly. A peer response carries
 * disposition, readiness, an optional attestation and an optional server process id, and startup
 * statistics come with a zero baseline.
 */
using System.Security.Cryptography;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeBranchAuthoritySupervisorProtocolAttestation(
    int ProtocolVersion,
    int StateContractVersion,
    string BuildIdentitySha256,
    string RuntimeIdentitySha256,
    string DataIdentitySha256)
{
    /// <summary>
    /// Matches only when both version numbers are equal and all three identity strings pass the
    /// fixed-time check; a null other never matches.
    /// </summary>
    internal bool IsExact(HybridEdgeBranchAuthoritySupervisorProtocolAttestation? other) =>
        other is not null
        && this.ProtocolVersion == other.ProtocolVersion
        && this.StateContractVersion == other.StateContractVersion
        && FixedTimeEqualsSha256(this.BuildIdentitySha256, other.BuildIdentitySha256)
        && FixedTimeEqualsSha256(this.RuntimeIdentitySha256, other.RuntimeIdentitySha256)
        && FixedTimeEqualsSha256(this.DataIdentitySha256, other.DataIdentitySha256);

    /// <summary>
    /// Any string not exactly 64 characters fails at once. The equal-length byte copies are
    /// compared in time independent of where they differ, then zeroed in the finally block even if
    /// the comparison throws.
    /// </summary>
    private static bool FixedTimeEqualsSha256(string left, string right)
    {
        if (left.Length != 64 || right.Length != 64)
        {
            return false;
        }

        var leftBytes = System.Text.Encoding.ASCII.GetBytes(left);
        var rightBytes = System.Text.Encoding.ASCII.GetBytes(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }
}

internal sealed record HybridEdgeBranchAuthoritySupervisorPeerResponse(
    HybridEdgeBranchAuthoritySupervisorPeerDisposition Disposition,
    HybridEdgeBranchAuthoritySupervisorReadiness Readiness,
    HybridEdgeBranchAuthoritySupervisorProtocolAttestation? Attestation,
    int? ServerProcessId);

internal sealed record HybridEdgeBranchAuthoritySupervisorStartupStats(
    int Starts,
    int SlowAnswers,
    string? LastRestartReason,
    TimeSpan Elapsed)
{
    /// <summary>
    /// Shared zero value: no starts, no slow answers, no restart reason and no elapsed time.
    /// </summary>
    internal static readonly HybridEdgeBranchAuthoritySupervisorStartupStats None = new(0, 0, null, TimeSpan.Zero);
}
