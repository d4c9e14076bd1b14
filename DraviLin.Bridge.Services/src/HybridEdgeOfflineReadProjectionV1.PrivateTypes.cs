/*
 * Declares private value types and exceptions for the projection. The records hold aggregate
 * identities, operation details and candidates for quarantine. The exceptions wrap a mismatch
 * together with the context needed to handle it.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1 : IHybridEdgeOfflineReadProjection
{
    /// <summary>
    /// Record struct equality makes this usable as a dictionary or set key; two keys match only
    /// when the type and id strings are both ordinally equal.
    /// </summary>
    private readonly record struct AggregateKey(string AggregateType, string AggregateId);
    private readonly record struct OperationBinding(string ReceiptId, long LocalSequence, string CommandType, string CommandSha256, string ResultSha256, string TransportState);

    /// <summary>
    /// AggregateOperation and Discount both default to null, so an event may carry either of them,
    /// both or neither.
    /// </summary>
    private sealed record FoldEvent(long LocalSequence, string OperationId, string ReceiptId, IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>? AggregateOperation = null, HybridEdgePosOrderDiscountStoredOverlayV2? Discount = null);

    /// <summary>
    /// Reason defaults to an empty string. Entries is not part of the positional constructor, so it
    /// is set only through an object initializer, yet it still counts in record equality.
    /// </summary>
    private sealed record QuarantineCandidate(string OperationId, long LocalSequence, string CommandType, string TransportState, ImmutableArray<AggregateKey> Aggregates, string Reason = "")
    { internal IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> Entries { get; init; } }

    /// <summary>
    /// Pairs a mismatch, kept as InnerException with the default Message, with the id of the
    /// operation it concerns.
    /// </summary>
    private sealed class ReplayedTableStepRestart : Exception
    {
        public ReplayedTableStepRestart(string operationId, Exception mismatch) : base(null, mismatch) => OperationId = operationId;
        internal string OperationId { get; }
    }

    /// <summary>
    /// Has the same shape as the exception above, but carries the whole quarantine candidate rather
    /// than only an operation id.
    /// </summary>
    private sealed class QuarantineRestart : Exception
    {
        public QuarantineRestart(QuarantineCandidate root, Exception mismatch) : base(null, mismatch) => Root = root;
        internal QuarantineCandidate Root { get; }
    }
}
