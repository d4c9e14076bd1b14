/*
 * Holds a discount snapshot, a chain digest, a continuation version and a list of per-command
 * claims, each claim carrying a sequence, identifiers, order versions before and after, and
 * several digests. Both types override ToString, so text output shows only sequence, command type,
 * snapshot version and claim count, with the rest replaced by a fixed marker. Reductions can only
 * be constructed inside this assembly.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>
/// Uses an ordinary constructor plus init properties, so a with expression can replace any single
/// claim field.
/// </summary>
public sealed record PosOrderDiscountCanonicalAuthorityClaim
{
    public PosOrderDiscountCanonicalAuthorityClaim(
        long LocalSequence,
        string OperationId,
        string IdempotencyKey,
        string CommandType,
        string AggregateId,
        long PreviousOrderVersion,
        long ResultingOrderVersion,
        string TransportCommandSha256,
        string CommandPayloadSha256,
        string KernelCanonicalInputSha256,
        string KernelResultSha256,
        string PreviousChainSha256,
        string ChainSha256)
    {
        this.LocalSequence = LocalSequence;
        this.OperationId = OperationId;
        this.IdempotencyKey = IdempotencyKey;
        this.CommandType = CommandType;
        this.AggregateId = AggregateId;
        this.PreviousOrderVersion = PreviousOrderVersion;
        this.ResultingOrderVersion = ResultingOrderVersion;
        this.TransportCommandSha256 = TransportCommandSha256;
        this.CommandPayloadSha256 = CommandPayloadSha256;
        this.KernelCanonicalInputSha256 = KernelCanonicalInputSha256;
        this.KernelResultSha256 = KernelResultSha256;
        this.PreviousChainSha256 = PreviousChainSha256;
        this.ChainSha256 = ChainSha256;
    }

    public long LocalSequence { get; init; }

    public string OperationId { get; init; }

    public string IdempotencyKey { get; init; }

    public string CommandType { get; init; }

    public string AggregateId { get; init; }

    public long PreviousOrderVersion { get; init; }

    public long ResultingOrderVersion { get; init; }

    public string TransportCommandSha256 { get; init; }

    public string CommandPayloadSha256 { get; init; }

    public string KernelCanonicalInputSha256 { get; init; }

    public string KernelResultSha256 { get; init; }

    public string PreviousChainSha256 { get; init; }

    public string ChainSha256 { get; init; }

    /// <summary>
    /// Replaces the record's generated ToString, which would otherwise print every property,
    /// including all identifiers and digests.
    /// </summary>
    public override string ToString()
    {
        return
            $"{nameof(PosOrderDiscountCanonicalAuthorityClaim)} {{ " +
            $"LocalSequence = {LocalSequence}, " +
            $"CommandType = {CommandType}, " +
            $"ReceiptBinding = [PROTECTED] }}";
    }
}

public sealed class PosOrderDiscountPriorEvidenceReduction
{
    /// <summary>
    /// Stores arguments without checks, so a null snapshot or a default claim array is accepted
    /// here.
    /// </summary>
    internal PosOrderDiscountPriorEvidenceReduction(
        PosOrderDiscountSnapshot snapshot,
        string chainSha256,
        string continuationSnapshotVersion,
        ImmutableArray<PosOrderDiscountCanonicalAuthorityClaim> canonicalAuthorityClaims)
    {
        Snapshot = snapshot;
        ChainSha256 = chainSha256;
        ContinuationSnapshotVersion = continuationSnapshotVersion;
        CanonicalAuthorityClaims = canonicalAuthorityClaims;
    }

    public PosOrderDiscountSnapshot Snapshot { get; }

    public string ChainSha256 { get; }

    public string ContinuationSnapshotVersion { get; }

    public ImmutableArray<PosOrderDiscountCanonicalAuthorityClaim>
        CanonicalAuthorityClaims
    {
        get;
    }

    /// <summary>
    /// IsDefaultOrEmpty treats an uninitialized array and a zero-length one alike: both give false,
    /// while one claim gives true.
    /// </summary>
    public bool RequiresCanonicalAuthorityVerification =>
        !CanonicalAuthorityClaims.IsDefaultOrEmpty;

    public override string ToString()
    {
        // Snapshot?.Version prints empty for a null snapshot, and the IsDefault check is needed
        // because reading Length on a default ImmutableArray throws.
        return
            $"{nameof(PosOrderDiscountPriorEvidenceReduction)} {{ " +
            $"Version = {Snapshot?.Version}, " +
            $"ClaimCount = {(CanonicalAuthorityClaims.IsDefault ? 0 : CanonicalAuthorityClaims.Length)}, " +
            $"Evidence = [PROTECTED] }}";
    }
}
