/*
 * Carries durable realtime event results between the event store and its callers. The types cover
 * write outcome, cursor positions, replay batches and single-event candidates.
 * LocalNodeRealtimeReplayScope can be built only through Bind, which validates the business and
 * node before any query runs. LocalNodeDurableRealtimeReader holds the database service and passes
 * each query, together with the scope, to the static LocalNodeDurableEventStore.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// ShouldPublish travels with the written event so the caller can tell whether to publish it.
/// </summary>
internal sealed record LocalNodeDurableEventWriteResult(
    LocalNodeRealtimeEvent Event,
    bool ShouldPublish);

/// <summary>
/// Holds three event-id positions: the retention floor, the latest visible event and the latest
/// finalized event.
/// </summary>
internal sealed record LocalNodeRealtimeCursorState(
    long RetentionFloorEventId,
    long LatestVisibleEventId,
    long LatestFinalizedEventId);

/// <summary>
/// Besides the candidate ids, it reports how far the scan reached and how many rows it examined.
/// These can differ from the candidate list when rows are skipped.
/// </summary>
internal sealed record LocalNodeRealtimeReplayBatch(
    IReadOnlyList<long> CandidateEventIds,
    long ScannedThroughEventId,
    int ScannedCount);

internal sealed record LocalNodeRealtimeEventCandidate(
    long EventId,
    string VisibilityStatus,
    LocalNodeRealtimeEvent Event);

/// <summary>
/// The constructor is private, so every instance comes through Bind's validation.
/// </summary>
internal sealed class LocalNodeRealtimeReplayScope
{
    private LocalNodeRealtimeReplayScope(int businessId, string nodeId)
    {
        BusinessId = businessId;
        NodeId = nodeId;
    }

    internal int BusinessId { get; }
    internal string NodeId { get; }

    /// <summary>
    /// Rejects a business id of zero or below and a null or whitespace node id. It stores the
    /// trimmed id, so " node-a " becomes "node-a".
    /// </summary>
    internal static LocalNodeRealtimeReplayScope Bind(int businessId, string nodeId)
    {
        if (businessId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(businessId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(nodeId);
        return new LocalNodeRealtimeReplayScope(businessId, nodeId.Trim());
    }
}

internal sealed class LocalNodeDurableRealtimeReader
{
    private readonly LocalNodeDatabaseService _databaseService;

    /// <summary>
    /// A null database service fails here, at construction, rather than on the first query.
    /// </summary>
    public LocalNodeDurableRealtimeReader(LocalNodeDatabaseService databaseService)
    {
        _databaseService = databaseService
            ?? throw new ArgumentNullException(nameof(databaseService));
    }

    internal Task<LocalNodeRealtimeCursorState> GetCursorStateAsync(
        LocalNodeRealtimeReplayScope scope,
        CancellationToken cancellationToken = default)
        => LocalNodeDurableEventStore.ReadCursorStateAsync(
            _databaseService,
            scope,
            cancellationToken);

    /// <summary>
    /// Returns at most limit events, 256 by default, after afterEventId, restricted to the given
    /// stream names.
    /// </summary>
    internal Task<IReadOnlyList<LocalNodeRealtimeEvent>> GetVisibleEventsAfterAsync(
        LocalNodeRealtimeReplayScope scope,
        long afterEventId,
        IReadOnlySet<string> streamNames,
        int limit = 256,
        CancellationToken cancellationToken = default)
        => LocalNodeDurableEventStore.ReadVisibleAfterAsync(
            _databaseService,
            scope,
            afterEventId,
            streamNames,
            limit,
            cancellationToken);

    /// <summary>
    /// retentionCursor comes after the cancellation token, so callers who set it must pass the
    /// token or name the argument.
    /// </summary>
    internal Task<LocalNodeRealtimeReplayBatch> GetFinalizedBatchAfterAsync(
        LocalNodeRealtimeReplayScope scope,
        long afterEventId,
        int limit = 256,
        CancellationToken cancellationToken = default,
        long? retentionCursor = null)
        => LocalNodeDurableEventStore.ReadFinalizedBatchAfterAsync(
            _databaseService,
            scope,
            afterEventId,
            limit,
            cancellationToken,
            retentionCursor);

    /// <summary>
    /// Also passes lastPublishedEventId, in addition to the event id, to the store.
    /// </summary>
    internal Task<LocalNodeRealtimeEventCandidate> GetRetainedEventCandidateAsync(
        LocalNodeRealtimeReplayScope scope,
        long lastPublishedEventId,
        long eventId,
        CancellationToken cancellationToken = default)
        => LocalNodeDurableEventStore.ReadRetainedEventCandidateAsync(
            _databaseService,
            scope,
            lastPublishedEventId,
            eventId,
            cancellationToken);

    internal Task<LocalNodeRealtimeEventCandidate> GetEventCandidateAsync(
        LocalNodeRealtimeReplayScope scope,
        long eventId,
        CancellationToken cancellationToken = default)
        => LocalNodeDurableEventStore.ReadEventCandidateAsync(
            _databaseService,
            scope,
            eventId,
            cancellationToken);
}
