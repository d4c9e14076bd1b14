/*
 * Declares immutable records for a bridge monitoring snapshot: pending and review counts, the last
 * error, and optional detail on read-quarantined operations and stuck journal groups.
 */
namespace DraviLin.Bridge.Services;

using System;
using System.Collections.Generic;

internal sealed record HybridEdgeBridgeReadQuarantineOperationV1(
    string CommandType,
    string Reason,
    string TransportState,
    string BundleTypes,
    long AgeSeconds)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so it stays null unless set in an object
    /// initializer.
    /// </summary>
    internal string? OperationId { get; init; }

    internal long? DurableAgeSeconds { get; init; }
}

/// <summary>
/// Count and oldest time are grouped by reason; OldestAtUtc may be null.
/// </summary>
internal sealed record HybridEdgeBridgeStuckJournalV1(
    string Reason,
    int Count,
    DateTimeOffset? OldestAtUtc);

/// <summary>
/// Only the first three parameters are required; every other one defaults to null when omitted.
/// </summary>
internal sealed record HybridEdgeBridgeMonitoringV1(
    int PendingSyncCount,
    int NeedsReviewCount,
    HybridEdgeBridgeErrorV1 LastError,
    int? ReadQuarantineCount = null,
    IReadOnlyList<HybridEdgeSyncOutcomeHealth>? SyncActions = null,
    IReadOnlyList<HybridEdgeBridgeStuckJournalV1>? StuckJournal = null,
    DateTimeOffset? OldestPendingAtUtc = null,
    DateTimeOffset? ReadQuarantineOldestAtUtc = null,
    int? ReadQuarantineStuckCount = null,
    HybridEdgeBridgeReconciledOrdersV1? ReconciledOrders = null,
    IReadOnlyList<HybridEdgeBridgeReadQuarantineOperationV1>? ReadQuarantineOperations = null,
    int? ReadQuarantineStockOnlyAckedCount = null,
    IReadOnlyList<string>? CloudRefreshFailingBundleTypes = null);
