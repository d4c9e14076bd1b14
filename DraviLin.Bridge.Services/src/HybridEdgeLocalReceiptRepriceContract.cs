/*
 * Immutable record shapes for locally ordered operations: provenance ties an operation and receipt
 * to a local sequence, a transport state and payload, command and result hashes; inclusion links a
 * receipt's result to an aggregate version; a versioned discount history holds entries.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeLocalOperationalOrderProvenance(
    string OperationId,
    string ReceiptId,
    long LocalSequence,
    string PayloadKind,
    string PayloadSha256,
    string CommandSha256,
    string ResultSha256,
    string TransportState,
    string Authority = "local-operational")
{
    /// <summary>
    /// Only LocalSequence is printed; identifiers and hashes are replaced by a redacted marker in
    /// logs and interpolation.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeLocalOperationalOrderProvenance)} {{ LocalSequence = {LocalSequence}, Identity = [REDACTED] }}";
}

internal sealed record HybridEdgeLocalOperationalOrderReceiptInclusion(
    string OperationId,
    string ReceiptId,
    long LocalSequence,
    string ResultSha256,
    string AggregateId,
    long ResultingAggregateVersion);

internal sealed record HybridEdgeLocalOperationalDiscountHistoryEntryV1(
    string SourceOperationId,
    decimal Amount,
    string DiscountType,
    decimal? PercentValue,
    string Reason,
    string AppliedByUserId,
    DateTimeOffset AppliedAtUtc,
    bool IsReversed,
    string? ReversalSourceOperationId)
{
    /// <summary>
    /// JsonIgnore keeps these hashes out of System.Text.Json output, so deserialized entries leave
    /// them null.
    /// </summary>
    [JsonIgnore]
    internal string? ReversalCommandSha256 { get; init; }

    [JsonIgnore]
    internal string? ApplyCommandSha256 { get; init; }
}

internal sealed record HybridEdgeLocalOperationalDiscountHistoryV1(
    long Version,
    ImmutableArray<HybridEdgeLocalOperationalDiscountHistoryEntryV1> Entries);
