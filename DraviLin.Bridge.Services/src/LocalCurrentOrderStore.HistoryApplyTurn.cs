/*
 * Holds the per-turn bookkeeping for applying order history: a turn object collects verdict facts
 * and a clear-or-keep clock decision per order. A progress object tracks which steps one entry has
 * completed, a lease writes a scope flag back on dispose, and small records carry
 * rejected-candidate and complimentary-item data.
 */
using System.Security.Cryptography;
using DraviLin.Edge.Contracts;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;
namespace DraviLin.Bridge.Services;
internal sealed partial class LocalCurrentOrderStore : ILocalCurrentOrderStore, ILocalCurrentOrderHistoryCursorStore, ILocalCurrentOrderHistoryRepairStore
{
    private sealed partial record DaySalesCandidate;
    private sealed class HistoryApplyTurn
    {
        internal readonly List<LocalCurrentOrderHistoryFactV1> Facts = [];
        /// <summary>
        /// True means clear the clock, false means keep it; the last call for a key wins.
        /// </summary>
        internal readonly Dictionary<LocalCurrentOrderKey, bool> ClockDecisions = [];
        internal readonly List<string> LocalWorkDeferredOrders = [];
        internal readonly HashSet<LocalCurrentOrderKey> IdleClockClears = [];
        /// <summary>
        /// Deferral overrides any earlier clear: the decision becomes false and the key leaves the
        /// idle set, so a clear only wins if it comes after Defer.
        /// </summary>
        internal void Defer(LocalCurrentOrderKey key, long entryRevision, long rowRevision) { Facts.Add(new(key, entryRevision, rowRevision, LocalCurrentOrderHistoryVerdictV1.DeferredForLocalWork)); ClockDecisions[key] = false; IdleClockClears.Remove(key); LocalWorkDeferredOrders.Add(key.OrderStableSyncId); }
        internal void HoldsCloudCopy(LocalCurrentOrderKey key, long entryRevision, long rowRevision) => Facts.Add(new(key, entryRevision, rowRevision, LocalCurrentOrderHistoryVerdictV1.HoldsCloudCopy));
        internal void ClearClock(LocalCurrentOrderKey key) => ClockDecisions[key] = true;
        /// <summary>
        /// Unlike ClearClock, this also adds the key to IdleClockClears.
        /// </summary>
        internal void ClearIdleClock(LocalCurrentOrderKey key) { ClockDecisions[key] = true; IdleClockClears.Add(key); }
    }
    private sealed class HistoryEntryProgress
    {
        internal bool SnapshotWritten;
        internal bool BillWorkChecked;
        internal bool Deferred;
    }
    private sealed class ForegroundHistoryApplyLease(bool previous) : IDisposable
    {
        private int _disposed;
        public void Dispose()
        {
            // The exchange makes the flag write happen once, even on repeated or concurrent
            // Dispose calls.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                ForegroundHistoryApplyScope.Value = previous;
        }
    }

    private sealed record CloudRejectedCandidate(LocalCurrentOrderKey Key, long Revision, long AcceptedRevision, string AcceptedOperationId, string RejectedOperationId);
    private sealed record ComplimentaryRecord(ComplimentaryEntry[] Items);
    private sealed record ComplimentaryEntry(string OrderItemStableSyncId, PosOpenOrderItemComplimentarySnapshot Complimentary);
}
