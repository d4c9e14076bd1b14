/*
 * Immutable claim records for dispatching edge commands, one per attempt plus a batch wrapper,
 * whose text forms mask identifiers and request content.
 */
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeCommandDispatchClaimV2(
    HybridEdgeCommandDispatchHandle Handle,
    string OperationId,
    int AttemptNumber,
    string RequestSha256,
    string CommandSha256,
    ImmutableArray<byte> RequestBody,
    DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// Only the attempt number and the round-trip expiry time are printed; identity fields and the
    /// request body stay masked.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeCommandDispatchClaimV2)} {{ AttemptNumber = {AttemptNumber}, ExpiresAtUtc = {ExpiresAtUtc:O}, Identity = [REDACTED], Request = [PROTECTED] }}";
}

internal sealed record HybridEdgeCommandDispatchBatchClaimV2(
    ImmutableArray<HybridEdgeCommandDispatchClaimV2> Claims)
{
    internal int Count => Claims.Length;

    /// <summary>
    /// IsDefaultOrEmpty also treats a default, uninitialized array as empty, where Count would
    /// throw.
    /// </summary>
    internal bool IsEmpty => Claims.IsDefaultOrEmpty;

    public override string ToString() =>
        $"{nameof(HybridEdgeCommandDispatchBatchClaimV2)} {{ Count = {Claims.Length}, Claims = [PROTECTED] }}";
}
