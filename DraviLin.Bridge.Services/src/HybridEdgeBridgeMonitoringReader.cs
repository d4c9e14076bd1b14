/*
 * Builds one monitoring record for the bridge from the operational health snapshot, the optional
 * dispatch worker health, the read quarantine registry and the cloud refresh failures of an
 * optional acquisition source. ReadAsync reads the snapshot first because its pending count and
 * sync outcomes decide which later queries run. A SqliteException in any optional database read
 * leaves only that part null. ApplyReconciliationClosureAsync writes a closure to the same
 * database and then fires the callback.
 */
using System.Linq;
using DraviLin.Shared.HybridEdge;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeBridgeMonitoringReader
{
    /// <summary>
    /// Journal entries older than this span are reported as stuck.
    /// </summary>
    internal static readonly TimeSpan StuckAfter = TimeSpan.FromMinutes(15);
    private HybridEdgeOperationalHealthSnapshotReader _health; private HybridEdgeCommandDispatchWorkerHealth _dispatchHealth; private HybridEdgeReadProjectionQuarantineRegistry _readQuarantine; private Func<ILocalNodeEdgeBundleAcquisition> _acquisition; private Action _reconciliationClosureApplied;
    /// <summary>
    /// Only health is required; each other dependency may be null, and its part of the result then
    /// stays null.
    /// </summary>
    public HybridEdgeBridgeMonitoringReader(HybridEdgeOperationalHealthSnapshotReader health, HybridEdgeCommandDispatchWorkerHealth dispatchHealth = null, HybridEdgeReadProjectionQuarantineRegistry readQuarantine = null, Func<ILocalNodeEdgeBundleAcquisition> acquisition = null, Action reconciliationClosureApplied = null) { _health=health; _dispatchHealth=dispatchHealth; _readQuarantine=readQuarantine; _acquisition=acquisition; _reconciliationClosureApplied=reconciliationClosureApplied; }
    internal async Task<HybridEdgeBridgeMonitoringV1> ReadAsync(CancellationToken cancellationToken, int? businessId=null)
    {
        // A dispatch failure counts as an error only when both its reason code and its time are
        // set.
        HybridEdgeOperationalHealthSnapshot snapshot=await _health.ReadAsync(cancellationToken).ConfigureAwait(false); HybridEdgeCommandDispatchWorkerHealthSnapshot dispatch=_dispatchHealth?.GetSnapshot(); HybridEdgeBridgeErrorV1 dispatchError=dispatch?.LastFailureReasonCode!=null && dispatch.LastFailureAtUtc!=null?new(dispatch.LastFailureReasonCode,dispatch.LastFailureAtUtc.Value):null;
        IReadOnlyList<HybridEdgeBridgeStuckJournalV1> stuckJournal; DateTimeOffset? oldestPendingEnqueuedAt;
        // The oldest-pending query runs only when commands are pending; a failure in either query
        // nulls both values, even a stuck journal that was already read.
        try { stuckJournal=await _health.ReadStuckJournalAsync(StuckAfter,cancellationToken).ConfigureAwait(false); oldestPendingEnqueuedAt=snapshot.PendingCommandCount>0?await _health.ReadOldestPendingAsync(cancellationToken).ConfigureAwait(false):null; } catch(SqliteException){ stuckJournal=null; oldestPendingEnqueuedAt=null; }
        // Keeps at most the first ten outcomes needing action; stays null when the snapshot has no
        // outcomes.
        HybridEdgeSyncOutcomeHealth[] syncActions=snapshot.SyncOutcomes?.Outcomes.Where(outcome=>outcome.RequiresAction).Take(10).ToArray();
        // Closure data is looked up only for order aggregates among those outcomes.
        HybridEdgeBridgeReconciledOrdersV1 reconciledOrders; try { reconciledOrders=await HybridEdgeReconciliationClosureStore.ReadAsync(_health.Database,(syncActions??Array.Empty<HybridEdgeSyncOutcomeHealth>()).Where(action=>action.AggregateType=="order").Select(action=>action.AggregateId),cancellationToken).ConfigureAwait(false); } catch(SqliteException){ reconciledOrders=null; }
        (int Count,DateTimeOffset? OldestAt,int RecoverableCount)? readQuarantine=_readQuarantine?.GetHeartbeatSummary();
        // Operations are fetched only when the summary count is above zero; if adding durable ages
        // fails, the operations are kept without them.
        IReadOnlyList<HybridEdgeBridgeReadQuarantineOperationV1> readQuarantineOperations=readQuarantine is { Count:>0 } ? _readQuarantine?.GetHeartbeatOperations() : null; if(readQuarantineOperations is { Count:>0 }) try{readQuarantineOperations=await HybridEdgeBridgeDurableAgeReaderV1.AddDurableAgesAsync(_health.Database,readQuarantineOperations,DateTimeOffset.UtcNow,cancellationToken).ConfigureAwait(false);}catch(SqliteException){}
        // For a positive business id, bundle types are deduplicated and sorted ordinally, so
        // "b","a","b" becomes "a","b".
        string[] cloudRefreshFailureBundleTypes=null; if(businessId is > 0) { var acquisition=_acquisition?.Invoke(); if(acquisition!=null) cloudRefreshFailureBundleTypes=acquisition.ReadCloudRefreshFailures(businessId.Value).Select(failure=>failure.BundleType).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray(); }
        int pendingCommandCount=snapshot.PendingCommandCount, needsReviewCount=snapshot.NeedsReviewCount; HybridEdgeBridgeErrorV1 lastSyncError=Latest(snapshot.LastSyncError,dispatchError);
        return new HybridEdgeBridgeMonitoringV1(pendingCommandCount,needsReviewCount,lastSyncError,readQuarantine?.Count,syncActions,stuckJournal,oldestPendingEnqueuedAt,readQuarantine?.OldestAt,readQuarantine?.RecoverableCount,reconciledOrders,readQuarantineOperations,readQuarantine!=null?_readQuarantine?.GetHeartbeatStockOnlyAcknowledgedCount():null,cloudRefreshFailureBundleTypes);
    }
    /// <summary>
    /// The callback runs only after the write completes, so a failed write never fires it.
    /// </summary>
    internal async Task ApplyReconciliationClosureAsync(BridgeReconciliationClosureV1 closure, DateTimeOffset now, CancellationToken cancellationToken) { await HybridEdgeReconciliationClosureStore.ApplyAsync(_health.Database,closure,now,cancellationToken).ConfigureAwait(false); _reconciliationClosureApplied?.Invoke(); }
    /// <summary>
    /// Returns the later error, with ties going to left; left at 10:00 and right at 10:05 returns
    /// right.
    /// </summary>
    internal static HybridEdgeBridgeErrorV1 Latest(HybridEdgeBridgeErrorV1 left,HybridEdgeBridgeErrorV1 right) => left!=null && (right==null || right.AtUtc<=left.AtUtc) ? left : right;
}
