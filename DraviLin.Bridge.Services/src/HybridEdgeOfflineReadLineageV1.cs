/*
 * Immutable records describe what offline operations left in read-side state: one lineage entry
 * per operation, holding per-aggregate version claims, and tombstones for removed entities. Their
 * ToString overrides decide which fields reach logs and debug output.
 */
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeOfflineReadLineageClaimV1(
    string AggregateType,
    string AggregateId,
    long PreviousAggregateVersion,
    long ResultingAggregateVersion,
    string PayloadKind,
    string PayloadSha256)
{
    /// <summary>
    /// Prints every field, including the aggregate id and payload hash.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeOfflineReadLineageClaimV1)} {{ " +
        $"AggregateType = {AggregateType}, AggregateId = {AggregateId}, " +
        $"PreviousAggregateVersion = {PreviousAggregateVersion}, " +
        $"ResultingAggregateVersion = {ResultingAggregateVersion}, " +
        $"PayloadKind = {PayloadKind}, PayloadSha256 = {PayloadSha256} }}";
}

internal sealed record HybridEdgeOfflineReadLineageV1(
    string OperationId,
    string ReceiptId,
    long LocalSequence,
    string CommandType,
    string CommandSha256,
    string ResultSha256,
    string TransportState,
    string ProjectionDisposition,
    ImmutableArray<HybridEdgeOfflineReadLineageClaimV1> Claims)
{
    /// <summary>
    /// Prints only the sequence, transport state, disposition and claim count. The operation,
    /// receipt, command and hash fields are replaced by a redacted marker.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeOfflineReadLineageV1)} {{ " +
        $"LocalSequence = {LocalSequence}, TransportState = {TransportState}, " +
        $"Disposition = {ProjectionDisposition}, Claims = {Claims.Length}, " +
        "Identity = [REDACTED] }";
}

internal sealed record HybridEdgeOfflineReadTombstoneV1(
    string EntityType,
    string StableId,
    string Reason,
    string OperationId,
    string ReceiptId,
    long LocalSequence)
{
    /// <summary>
    /// Leaves out StableId, operation, receipt and sequence, and prints only the entity type and
    /// reason.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeOfflineReadTombstoneV1)} {{ " +
        $"EntityType = {EntityType}, Reason = {Reason}, " +
        "Identity = [REDACTED] }";
}
