/*
 * Declares immutable records for an operational health report: pending and review counts,
 * per-status tallies of commands and print jobs, and optional details of the last sync error, sync
 * outcomes and stalled operations.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Later members have defaults, so a snapshot needs only the pending count and both status tallies.
/// </summary>
internal sealed record HybridEdgeOperationalHealthSnapshot(
    int PendingCommandCount,
    IReadOnlyDictionary<string, int> CommandStatusCounts,
    IReadOnlyDictionary<string, int> PrintJobStatusCounts,
    int NeedsReviewCount = 0,
    HybridEdgeBridgeErrorV1? LastSyncError = null,
    HybridEdgeSyncOutcomesHealth? SyncOutcomes = null,
    HybridEdgeStalledSyncHealth? StalledSync = null);

public sealed record HybridEdgeStalledSyncHealth(
    int Count,
    IReadOnlyList<HybridEdgeStalledOperationHealth> Operations);

public sealed record HybridEdgeStalledOperationHealth(
    string OperationId,
    string CommandType,
    string AggregateType,
    string AggregateId,
    string OrderNumber,
    DateTimeOffset QueuedAtUtc,
    long RetryCount,
    string LastErrorCode,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DailyOrderNumber = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DailyBusinessDate = null);

public sealed record HybridEdgeSyncOutcomesHealth(
    int Count,
    IReadOnlyList<HybridEdgeSyncOutcomeHealth> Outcomes);
