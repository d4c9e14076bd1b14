/*
 * Declares the stores for paging local current-order history and queuing per-order repairs. The
 * cursor store reads state for a business, node and local device, and commits the next cursor and
 * coverage watermark alongside the expected state the caller read. The repair store enqueues
 * orders by stable sync id, returns one due repair at a given instant, and records whether it
 * finished.
 */
namespace DraviLin.Bridge.Services
{
    internal interface ILocalCurrentOrderHistoryCursorStore
    {
        Task<LocalCurrentOrderHistoryCursorState> ReadHistoryCursorAsync(
            int businessId,
            string nodeId,
            string localDeviceId,
            CancellationToken cancellationToken = default);

        Task CommitHistoryCursorAsync(
            LocalCurrentOrderHistoryCursorState expected,
            string nextCursor,
            string coverageWatermark,
            CancellationToken cancellationToken = default);
    }

    internal interface ILocalCurrentOrderHistoryRepairStore
    {
        /// <summary>
        /// The optional keepFailedBackoff and dueAt come after the cancellation token, so the token
        /// must be passed whenever either is set.
        /// </summary>
        Task EnqueueHistoryRepairsAsync(
            LocalCurrentOrderHistoryCursorState scope,
            IReadOnlyList<string> orderStableSyncIds,
            CancellationToken cancellationToken,
            bool keepFailedBackoff = false,
            DateTimeOffset? dueAt = null);
        Task<LocalCurrentOrderHistoryRepair?> ReadDueHistoryRepairAsync(
            int businessId,
            string nodeId,
            string localDeviceId,
            DateTimeOffset now,
            CancellationToken cancellationToken);
        /// <summary>
        /// complete reports whether the repair finished, and retryAt is optional and may be null.
        /// </summary>
        Task FinishHistoryRepairAsync(
            LocalCurrentOrderHistoryRepair repair,
            bool complete,
            DateTimeOffset now,
            CancellationToken cancellationToken,
            DateTimeOffset? retryAt = null);
    }
}
