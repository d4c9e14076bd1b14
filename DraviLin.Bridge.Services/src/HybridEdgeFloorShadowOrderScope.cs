/*
 * Holds a signed order scope, keyed by stable sync ids with optional two-way maps to canonical
 * integer ids, plus a record of financial-command evidence for an order outside such a scope.
 */
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeFloorSignedOrderScopeV1(
    ImmutableDictionary<string, long> OrderVersions,
    ImmutableHashSet<string> VisibleOrderStableSyncIds,
    ImmutableDictionary<string, int>? CanonicalOrderIdsByStableSyncId = null,
    ImmutableDictionary<int, string>? StableSyncIdsByCanonicalOrderId = null,
    ImmutableHashSet<int>? NumericOrderIds = null)
{
    /// <summary>
    /// An id counts as in scope if it has a version entry or is in the visible set; either one is
    /// enough.
    /// </summary>
    internal bool ContainsOrder(string orderStableSyncId) =>
        OrderVersions.ContainsKey(orderStableSyncId) ||
        VisibleOrderStableSyncIds.Contains(orderStableSyncId);

    /// <summary>
    /// Null maps fall back to empty ones, so callers need no null checks; this empty map compares
    /// keys ordinally.
    /// </summary>
    internal ImmutableDictionary<string, int> ExactCanonicalOrderIds =>
        CanonicalOrderIdsByStableSyncId ?? ImmutableDictionary<string, int>.Empty.WithComparers(StringComparer.Ordinal);

    internal ImmutableDictionary<int, string> ExactStableOrderIds =>
        StableSyncIdsByCanonicalOrderId ?? ImmutableDictionary<int, string>.Empty;

    internal ImmutableHashSet<int> NumericOrderAnchors => NumericOrderIds ?? ImmutableHashSet<int>.Empty;
}

/// <summary>
/// Records one operation's receipt, sequence, hashes and the order's version before and after.
/// </summary>
internal sealed record HybridEdgeFloorOutOfScopeFinancialEvidenceV1(
    string OperationId,
    string ReceiptId,
    long LocalSequence,
    string CommandType,
    string CommandSha256,
    string ResultSha256,
    string PayloadSha256,
    string OrderStableSyncId,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    string TransportState);
