/*
 * Holds the row shape and the transactional side-effect objects used by the local current-order
 * store. Each side-effect class keeps its arguments from construction. When ApplyAsync is called
 * with a SQLite connection, a transaction and a journal write context, it passes everything to a
 * method on the owning store, so those writes happen inside the transaction the caller supplies.
 * CompositeSideEffect runs two such effects one after the other on the same transaction. The
 * remaining records carry payment facts, payment-return totals and history cursor data between the
 * store's other methods.
 */
using System.Collections.Immutable;
using Microsoft.Data.Sqlite;


namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore : ILocalCurrentOrderStore, ILocalCurrentOrderHistoryCursorStore, ILocalCurrentOrderHistoryRepairStore
{
    /// <summary>
    /// One order header row in memory. Money amounts are held as strings, and the three delivery
    /// flags are nullable ints, so a missing flag stays distinct from 0. The three ledger states
    /// record separately how far payments, refunds and stock movements are known.
    /// </summary>
    private sealed record Header(
        long Revision,
        string Status,
        string CurrencyCode,
        string TotalAmount,
        string DiscountAmount,
        string TaxAmount,
        string FinalAmount,
        string AmountPaid,
        string AmountDue,
        string ChangeAmount,
        string TableStableSyncId,
        string OrderType,
        string DeliveryStatus,
        int? IsPrePaid,
        int? IsActuallyDelivered,
        int? IsDeliveryWorkflowBypassed,
        LocalCurrentOrderFactState PaymentLedgerState,
        LocalCurrentOrderFactState RefundLedgerState,
        LocalCurrentOrderFactState StockMovementState,
        bool MigrationPending,
        bool IsInvalidated,
        string InvalidationReason,
        string LastOperationId,
        string LastResultSha256,
        string UpdatedAtUtc);

    /// <summary>
    /// Defers an accepted write until the journal calls ApplyAsync. It adds no logic of its own:
    /// all work is done by ApplyAcceptedAsync using the captured write.
    /// </summary>
    private sealed class AcceptedSideEffect(
        LocalCurrentOrderStore store,
        LocalCurrentOrderAcceptedWrite write)
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        public ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
            => store.ApplyAcceptedAsync(
                connection,
                transaction,
                context,
                write,
                cancellationToken);
    }

    private sealed class OverlayMaterializeSideEffect(
        LocalCurrentOrderStore store,
        LocalCurrentOrderKey key,
        long expectedRevision,
        LocalCurrentOrderTableMergeBindingV1 tableMergeBinding,
        LocalCurrentOrderHistoryBatch? baseline = null)
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        /// <summary>
        /// The order matters. When a baseline batch is present, it is seeded before the snapshot is
        /// applied, so ApplySnapshotCoreV1Async sees the seeded rows in the same transaction. With
        /// the default null baseline, only the snapshot step runs.
        /// </summary>
        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            if (baseline is not null)
            {
                await store.SeedVerifiedUnpaidBaselineAsync(
                    connection,
                    transaction,
                    baseline,
                    cancellationToken).ConfigureAwait(false);
            }

            await store.ApplySnapshotCoreV1Async(
                    connection,
                    transaction,
                    context,
                    key,
                    expectedRevision,
                    tableMergeBinding,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Captures the key, expected revision, reason and migrationPending flag so that
    /// InvalidateAsync can apply them later within the caller's transaction.
    /// </summary>
    private sealed class InvalidateSideEffect(
        LocalCurrentOrderStore store,
        LocalCurrentOrderKey key,
        long expectedRevision,
        string reason,
        bool migrationPending)
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        public ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
            => store.InvalidateAsync(
                connection,
                transaction,
                context,
                key,
                expectedRevision,
                reason,
                migrationPending,
                cancellationToken);
    }

    /// <summary>
    /// Like InvalidateSideEffect, but it addresses the order through a table merge binding instead
    /// of a key and an expected revision.
    /// </summary>
    private sealed class TableMergeTargetInvalidateSideEffect(
        LocalCurrentOrderStore store,
        LocalCurrentOrderTableMergeBindingV1 binding,
        string reason,
        bool migrationPending)
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        public ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
            => store.InvalidateTableMergeTargetAsync(
                connection,
                transaction,
                context,
                binding,
                reason,
                migrationPending,
                cancellationToken);
    }

    /// <summary>
    /// Lets two effects be passed wherever a single
    /// IHybridEdgeCommandJournalV2TransactionalSideEffect is expected. Composites can be nested to
    /// chain more than two.
    /// </summary>
    private sealed class CompositeSideEffect(
        IHybridEdgeCommandJournalV2TransactionalSideEffect first,
        IHybridEdgeCommandJournalV2TransactionalSideEffect second)
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            // first must finish before second starts. If first throws, second is never applied.
            // Both use the same connection and transaction.
            await first.ApplyAsync(connection, transaction, context, cancellationToken).ConfigureAwait(false);
            await second.ApplyAsync(connection, transaction, context, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// VerifiedAliases defaults to a default ImmutableArray, not an empty one. Enumerating it
    /// without checking IsDefault throws, so readers must test IsDefault first.
    /// </summary>
    private sealed record EffectivePaymentFacts(
        ImmutableArray<LocalCurrentOrderPaymentLedgerFact> Payments,
        ImmutableArray<LocalCurrentOrderRefundLedgerFact> Refunds,
        bool IsComplete,
        string? Reason = null,
        ImmutableArray<(string TargetStableSyncId, string SourceStableSyncId)> VerifiedAliases = default);

    /// <summary>
    /// A summary of payment returns: the total Amount, how many returns make it up (Count), and
    /// whether they were Reversed.
    /// </summary>
    internal sealed record ExactPaymentReturns(
        decimal Amount,
        int Count,
        bool Reversed);

    private sealed partial record HistoryCursorMetadata(
        int BusinessId,
        string NodeId,
        string LocalDeviceId,
        string Cursor,
        string? CoverageWatermark);
}
