/*
 * Records a customer cash collection as a cash-in movement on the open local cash shift, in the
 * same SQLite transaction as a wrapped journal side effect. It also builds a reconciliation
 * snapshot of the open shift: the shift id, the expected closing amount and a movement-log epoch.
 * A cloud-side snapshot is used when one is returned; otherwise the snapshot is read from local
 * tables inside one transaction.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using DraviLin.PosKernel.Reporting;
using DraviLin.Shared;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCashStore
{
    /// <summary>
    /// Pairs an outbox item with the reason it was not synced, plus an optional amount and cash
    /// shift id.
    /// </summary>
    internal sealed record UnsyncedReport(LocalCashOutboxItem Item, string Reason, decimal? Amount, string? CashShiftSyncId);

    internal enum UnsyncedReportOutcome
    {
        Recorded,
        AppliedOnCloud,
        Refused,
        RetryLater
    }

    /// <summary>
    /// Decorates another transactional side effect so that its writes and the collection's cash-in
    /// movement share one connection and transaction.
    /// </summary>
    private sealed class CustomerCollectionCashSideEffect : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private readonly LocalCashStore store;
        private readonly IHybridEdgeCommandJournalV2TransactionalSideEffect inner;
        private readonly int businessId;
        private readonly string nodeId;
        private readonly string userId;
        private readonly string movementOperationId;
        private readonly decimal amount;
        private readonly string description;

        public CustomerCollectionCashSideEffect(LocalCashStore store, IHybridEdgeCommandJournalV2TransactionalSideEffect inner,
            int businessId, string nodeId, string userId, string movementOperationId, decimal amount,
            string description)
        {
            this.store = store; this.inner = inner; this.businessId = businessId; this.nodeId = nodeId;
            this.userId = userId; this.movementOperationId = movementOperationId; this.amount = amount;
            this.description = description;
        }

        public async ValueTask ApplyAsync(SqliteConnection connection, SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context, CancellationToken cancellationToken)
        {
            // The inner effect runs first, so its writes are already in the transaction before the
            // movement is checked or added.
            await inner.ApplyAsync(connection, transaction, context, cancellationToken).ConfigureAwait(false);
            // A movement already stored under this operation id means the collection was recorded
            // before, so a replay adds no second cash-in.
            if (await ReadMovementShiftAsync(connection, transaction, businessId, nodeId,
                movementOperationId, cancellationToken).ConfigureAwait(false) is not null) return;
            // A collection cannot be recorded without an open shift, so this throws instead of
            // inserting a movement.
            LocalCashShiftRow shift = await ReadOpenRowAsync(connection, transaction, businessId, nodeId,
                cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException("The cash shift closed before the collection was recorded.");
            await InsertMovementAsync(connection, transaction, businessId, nodeId, shift, userId,
                "CashIn", "Cash", amount, description, movementOperationId, store.Now(),
                null, null, null, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<(string ShiftSyncId, decimal ExpectedClosingAmount, long MovementLogEpoch)?> ReadOpenReconciliationSnapshotAsync(
        int businessId,
        string nodeId,
        CancellationToken ct)
    {
        await using SqliteConnection connection = await OpenAsync(ct).ConfigureAwait(false);
        LocalCashShiftRow? row = await ReadOpenRowAsync(connection, null, businessId, nodeId, ct).ConfigureAwait(false);
        if (row is null)
        {
            return null;
        }

        // Only items 2 and 4 of the returned tuple are used, as the expected closing amount and
        // the epoch.
        if (await ReadCloudOpenShiftCoreAsync(businessId, nodeId, row, ct).ConfigureAwait(false) is { } coreSnapshot)
        {
            return (row.ShiftSyncId, coreSnapshot.Item2, coreSnapshot.Item4);
        }

        // The epoch query and the view read inside one transaction, so both values describe the
        // same state of the movement log.
        await using SqliteTransaction transaction = connection.BeginTransaction(true);
        long movementLogEpoch;
        // The highest rowid serves as the epoch, and COALESCE gives 0 when the shift has no
        // movements; rows 5 and 9 give epoch 9.
        await using (SqliteCommand command = Command(connection, transaction, businessId, nodeId,
            "SELECT COALESCE(MAX(rowid),0) FROM local_cash_movements WHERE business_id=$b AND node_id=$n AND shift_sync_id=$shift"))
        {
            command.Parameters.AddWithValue("$shift", row.ShiftSyncId);
            movementLogEpoch = Convert.ToInt64(await command.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture);
        }

        LocalCashShiftView view = await ViewAsync(connection, transaction, businessId, nodeId, row, ct).ConfigureAwait(false);
        return (row.ShiftSyncId, view.ExpectedClosingAmount, movementLogEpoch);
    }
}
