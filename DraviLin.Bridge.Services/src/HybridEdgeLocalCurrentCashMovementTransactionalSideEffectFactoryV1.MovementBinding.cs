/*
 * Binds one cash movement, a reversal or a refund against an open cash shift, to the journal write
 * that causes it, and applies it inside the caller's SQLite transaction. CashMovementBinding holds
 * every expected value: identities, prior and resulting shift version and expected closing amount,
 * amounts, currency, direction, result hash and timestamp. Its predicates compare those values
 * with the write context, the balance row before the write, the balance row after it, and an
 * already stored movement row. Each side effect checks the transaction and binding, then either
 * verifies an exact duplicate and returns, or prepares the prior balance, inserts the movement and
 * updates the balance. Any mismatch throws InvalidDataException.
 */
using DraviLin.Edge.Contracts.Commands;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1
    : IHybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1,
      IHybridEdgeLocalCurrentCashStateReaderV1
{
    private sealed partial record CashMovementBinding(
        int BusinessId,
        string NodeId,
        string OperationId,
        string IdempotencyKey,
        string PaymentStableSyncId,
        string OrderStableSyncId,
        string RegisterStableSyncId,
        string CashShiftStableSyncId,
        long RegisterEpoch,
        long PreviousCashShiftVersion,
        long ResultingCashShiftVersion,
        decimal PreviousExpectedClosingAmount,
        decimal ResultingExpectedClosingAmount,
        decimal MovementAmount,
        decimal CapturedAmount,
        decimal? RefundAmount,
        string CurrencyCode,
        string Direction,
        string ResultSha256,
        DateTimeOffset OccurredAtUtc,
        long ExpectedOrderRevision)
    {
        /// <summary>
        /// Accepts the order write context only when its identity, creation instant and expected
        /// revision equal the bound values. Strings compare ordinally, so case must match exactly.
        /// DateTimeOffset equality compares instants, so 10:00+00:00 equals 12:00+02:00. The
        /// receipt id must be canonical, and the local sequence must lie in 1..long.MaxValue-1.
        /// </summary>
        internal bool MatchesContext(HybridEdgeLocalCurrentOrderWriteContextV1 context) =>
            context.BusinessId == BusinessId &&
            string.Equals(context.NodeId, NodeId, StringComparison.Ordinal) &&
            string.Equals(context.OrderStableSyncId, OrderStableSyncId, StringComparison.Ordinal) &&
            string.Equals(context.OperationId, OperationId, StringComparison.Ordinal) &&
            context.CreatedAtUtc == OccurredAtUtc &&
            context.ExpectedRevision == ExpectedOrderRevision &&
            IsCanonicalStableId(context.ReceiptId) &&
            context.LocalSequence is > 0 and < long.MaxValue;

        /// <summary>
        /// Checks the balance row as it must look before this movement: still open, in the same
        /// shift, register and epoch, and at the previous version and previous expected closing
        /// amount. Decimal equality ignores scale, so a stored 10.00 matches a bound 10.0.
        /// </summary>
        internal bool MatchesPriorBalance(CashBalanceRow balance) =>
            balance.IsOpen &&
            balance.BusinessId == BusinessId &&
            string.Equals(balance.NodeId, NodeId, StringComparison.Ordinal) &&
            string.Equals(balance.CashShiftStableSyncId, CashShiftStableSyncId, StringComparison.Ordinal) &&
            string.Equals(balance.RegisterStableSyncId, RegisterStableSyncId, StringComparison.Ordinal) &&
            balance.RegisterEpoch == RegisterEpoch &&
            balance.CashShiftVersion == PreviousCashShiftVersion &&
            balance.ExpectedClosingAmount == PreviousExpectedClosingAmount &&
            string.Equals(balance.CurrencyCode, CurrencyCode, StringComparison.Ordinal);

        /// <summary>
        /// Checks the balance row after the update. It must carry the resulting version and amount,
        /// and its Last* columns must name this operation, payment, order, receipt, sequence and
        /// hash. UpdatedAtUtc is stored as text and compared ordinally with
        /// FormatTimestamp(OccurredAtUtc), so it must equal that exact formatted string.
        /// </summary>
        internal bool MatchesCommittedBalance(
            CashBalanceRow balance,
            HybridEdgeLocalCurrentOrderWriteContextV1 context) =>
            balance.IsOpen &&
            balance.BusinessId == BusinessId &&
            string.Equals(balance.NodeId, NodeId, StringComparison.Ordinal) &&
            string.Equals(balance.CashShiftStableSyncId, CashShiftStableSyncId, StringComparison.Ordinal) &&
            string.Equals(balance.RegisterStableSyncId, RegisterStableSyncId, StringComparison.Ordinal) &&
            balance.RegisterEpoch == RegisterEpoch &&
            balance.CashShiftVersion == ResultingCashShiftVersion &&
            balance.ExpectedClosingAmount == ResultingExpectedClosingAmount &&
            string.Equals(balance.CurrencyCode, CurrencyCode, StringComparison.Ordinal) &&
            string.Equals(balance.LastOperationId, OperationId, StringComparison.Ordinal) &&
            string.Equals(balance.LastPaymentStableSyncId, PaymentStableSyncId, StringComparison.Ordinal) &&
            string.Equals(balance.LastOrderStableSyncId, OrderStableSyncId, StringComparison.Ordinal) &&
            string.Equals(balance.LastReceiptId, context.ReceiptId, StringComparison.Ordinal) &&
            balance.LastLocalSequence == context.LocalSequence &&
            string.Equals(balance.LastResultSha256, ResultSha256, StringComparison.Ordinal) &&
            string.Equals(
                balance.UpdatedAtUtc,
                FormatTimestamp(OccurredAtUtc),
                StringComparison.Ordinal);

        /// <summary>
        /// Verifies a previously stored movement field by field against the binding and the
        /// context's receipt and sequence. The timestamp is compared as formatted text.
        /// RefundAmount uses lifted nullable equality: null matches only null, and any value never
        /// matches null.
        /// </summary>
        internal bool MatchesExistingMovement(
            CashMovementRow movement,
            HybridEdgeLocalCurrentOrderWriteContextV1 context) =>
            movement.BusinessId == BusinessId &&
            string.Equals(movement.NodeId, NodeId, StringComparison.Ordinal) &&
            string.Equals(movement.CashShiftStableSyncId, CashShiftStableSyncId, StringComparison.Ordinal) &&
            string.Equals(movement.SourceOperationId, OperationId, StringComparison.Ordinal) &&
            string.Equals(movement.PaymentStableSyncId, PaymentStableSyncId, StringComparison.Ordinal) &&
            string.Equals(movement.OrderStableSyncId, OrderStableSyncId, StringComparison.Ordinal) &&
            string.Equals(movement.RegisterStableSyncId, RegisterStableSyncId, StringComparison.Ordinal) &&
            movement.RegisterEpoch == RegisterEpoch &&
            movement.PreviousCashShiftVersion == PreviousCashShiftVersion &&
            movement.ResultingCashShiftVersion == ResultingCashShiftVersion &&
            movement.PreviousExpectedClosingAmount == PreviousExpectedClosingAmount &&
            movement.ResultingExpectedClosingAmount == ResultingExpectedClosingAmount &&
            movement.MovementAmount == MovementAmount &&
            movement.CapturedAmount == CapturedAmount &&
            movement.RefundAmount == RefundAmount &&
            string.Equals(movement.CurrencyCode, CurrencyCode, StringComparison.Ordinal) &&
            string.Equals(movement.Direction, Direction, StringComparison.Ordinal) &&
            string.Equals(movement.IdempotencyKey, IdempotencyKey, StringComparison.Ordinal) &&
            string.Equals(movement.ResultSha256, ResultSha256, StringComparison.Ordinal) &&
            string.Equals(movement.ReceiptId, context.ReceiptId, StringComparison.Ordinal) &&
            movement.LocalSequence == context.LocalSequence &&
            string.Equals(
                movement.OccurredAtUtc,
                FormatTimestamp(OccurredAtUtc),
                StringComparison.Ordinal);

        /// <summary>
        /// Validates a journal V2 write for a refund. The command must be of a supported kind, and
        /// every command field must agree with the binding.
        /// </summary>
        internal bool MatchesRefundContext(HybridEdgeCommandJournalV2TransactionalWriteContext context)
        {
            // A payment.refunded command needs a canonical payment id. An order.refunded command
            // is accepted only when the payment id and operation id pass the order-refund source
            // check. Any other command type fails here.
            var sourceIsSupported =
                (context.Command.CommandType == "payment.refunded" &&
                 IsCanonicalStableId(PaymentStableSyncId)) ||
                (context.Command.CommandType == "order.refunded" &&
                 HybridEdgeCashLedgerSourceReferenceV1.IsOrderRefund(
                     PaymentStableSyncId,
                     OperationId));
            // The command's aggregate id must be the bound order and its expected aggregate
            // version the bound order revision. Receipt ids are checked with the operational
            // receipt format here rather than the canonical stable id check used for order writes.
            return sourceIsSupported &&
                context.Command.BusinessId == BusinessId &&
                string.Equals(context.Command.NodeId, NodeId, StringComparison.Ordinal) &&
                string.Equals(context.Command.AggregateId, OrderStableSyncId, StringComparison.Ordinal) &&
                string.Equals(context.Command.OperationId, OperationId, StringComparison.Ordinal) &&
                string.Equals(context.Command.IdempotencyKey, IdempotencyKey, StringComparison.Ordinal) &&
                context.Command.CreatedAtUtc == OccurredAtUtc &&
                context.Command.ExpectedAggregateVersion == ExpectedOrderRevision &&
                HybridEdgeOperationalReceiptIdV1.IsSupported(context.ReceiptId) &&
                context.LocalSequence is > 0 and < long.MaxValue;
        }

        /// <summary>
        /// Adapts the committed-balance check to the journal context by passing on only its receipt
        /// id and local sequence.
        /// </summary>
        internal bool MatchesCommittedRefundBalance(
            CashBalanceRow balance,
            HybridEdgeCommandJournalV2TransactionalWriteContext context) =>
            MatchesCommittedBalanceCore(balance, context.ReceiptId, context.LocalSequence);

        /// <summary>
        /// Adapts the stored-movement check to the journal context in the same way, using only
        /// receipt id and local sequence.
        /// </summary>
        internal bool MatchesExistingRefundMovement(
            CashMovementRow movement,
            HybridEdgeCommandJournalV2TransactionalWriteContext context) =>
            MatchesExistingMovementCore(movement, context.ReceiptId, context.LocalSequence);

        /// <summary>
        /// Shared committed-balance comparison that takes receipt id and sequence as plain values,
        /// so it does not depend on either context type.
        /// </summary>
        private bool MatchesCommittedBalanceCore(
            CashBalanceRow balance,
            string receiptId,
            long localSequence) =>
            balance.IsOpen &&
            balance.BusinessId == BusinessId &&
            string.Equals(balance.NodeId, NodeId, StringComparison.Ordinal) &&
            string.Equals(balance.CashShiftStableSyncId, CashShiftStableSyncId, StringComparison.Ordinal) &&
            string.Equals(balance.RegisterStableSyncId, RegisterStableSyncId, StringComparison.Ordinal) &&
            balance.RegisterEpoch == RegisterEpoch &&
            balance.CashShiftVersion == ResultingCashShiftVersion &&
            balance.ExpectedClosingAmount == ResultingExpectedClosingAmount &&
            string.Equals(balance.CurrencyCode, CurrencyCode, StringComparison.Ordinal) &&
            string.Equals(balance.LastOperationId, OperationId, StringComparison.Ordinal) &&
            string.Equals(balance.LastPaymentStableSyncId, PaymentStableSyncId, StringComparison.Ordinal) &&
            string.Equals(balance.LastOrderStableSyncId, OrderStableSyncId, StringComparison.Ordinal) &&
            string.Equals(balance.LastReceiptId, receiptId, StringComparison.Ordinal) &&
            balance.LastLocalSequence == localSequence &&
            string.Equals(balance.LastResultSha256, ResultSha256, StringComparison.Ordinal) &&
            string.Equals(
                balance.UpdatedAtUtc,
                FormatTimestamp(OccurredAtUtc),
                StringComparison.Ordinal);

        /// <summary>
        /// Shared movement comparison. Every persisted column must equal the bound value, so a
        /// stored row that differs in any single field is rejected.
        /// </summary>
        private bool MatchesExistingMovementCore(
            CashMovementRow movement,
            string receiptId,
            long localSequence) =>
            movement.BusinessId == BusinessId &&
            string.Equals(movement.NodeId, NodeId, StringComparison.Ordinal) &&
            string.Equals(movement.CashShiftStableSyncId, CashShiftStableSyncId, StringComparison.Ordinal) &&
            string.Equals(movement.SourceOperationId, OperationId, StringComparison.Ordinal) &&
            string.Equals(movement.PaymentStableSyncId, PaymentStableSyncId, StringComparison.Ordinal) &&
            string.Equals(movement.OrderStableSyncId, OrderStableSyncId, StringComparison.Ordinal) &&
            string.Equals(movement.RegisterStableSyncId, RegisterStableSyncId, StringComparison.Ordinal) &&
            movement.RegisterEpoch == RegisterEpoch &&
            movement.PreviousCashShiftVersion == PreviousCashShiftVersion &&
            movement.ResultingCashShiftVersion == ResultingCashShiftVersion &&
            movement.PreviousExpectedClosingAmount == PreviousExpectedClosingAmount &&
            movement.ResultingExpectedClosingAmount == ResultingExpectedClosingAmount &&
            movement.MovementAmount == MovementAmount &&
            movement.CapturedAmount == CapturedAmount &&
            movement.RefundAmount == RefundAmount &&
            string.Equals(movement.CurrencyCode, CurrencyCode, StringComparison.Ordinal) &&
            string.Equals(movement.Direction, Direction, StringComparison.Ordinal) &&
            string.Equals(movement.IdempotencyKey, IdempotencyKey, StringComparison.Ordinal) &&
            string.Equals(movement.ResultSha256, ResultSha256, StringComparison.Ordinal) &&
            string.Equals(movement.ReceiptId, receiptId, StringComparison.Ordinal) &&
            movement.LocalSequence == localSequence &&
            string.Equals(
                movement.OccurredAtUtc,
                FormatTimestamp(OccurredAtUtc),
                StringComparison.Ordinal);
    }

    private sealed partial class CashReversalMovementSideEffect
        : IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1
    {
        /// <summary>
        /// Applies a reversal as part of an order write. It validates the binding, handles exact
        /// duplicates by reading back the stored movement, and otherwise writes a movement row and
        /// moves the balance forward once.
        /// </summary>
        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeLocalCurrentOrderWriteContextV1 context,
            CancellationToken cancellationToken)
        {
            // Null arguments and an already cancelled token are rejected before any database
            // access.
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentNullException.ThrowIfNull(transaction);
            ArgumentNullException.ThrowIfNull(context);
            cancellationToken.ThrowIfCancellationRequested();

            // The transaction must belong to this exact connection instance, and the context must
            // match the binding. Otherwise the movement could be written outside the journal write
            // it belongs to.
            if (!ReferenceEquals(transaction.Connection, connection) ||
                !_binding.MatchesContext(context))
            {
                throw new InvalidDataException(
                    "The local-current cash reversal side effect is not journal-bound.");
            }

            // A replay of an already applied write does no writes. The movement row is looked up
            // by business, node and operation id, and must prove the first application was stored
            // exactly.
            if (context.IsExactDuplicate)
            {
                var existing = await TryReadMovementAsync(
                    connection,
                    transaction,
                    _binding.BusinessId,
                    _binding.NodeId,
                    _binding.OperationId,
                    cancellationToken).ConfigureAwait(false);
                // A missing row or a row differing in any field means the earlier effect cannot be
                // confirmed, so the duplicate is refused instead of being silently accepted.
                if (existing is null ||
                    !_binding.MatchesExistingMovement(existing, context))
                {
                    throw new InvalidDataException(
                        "The exact duplicate local-current cash reversal is not durable.");
                }

                return;
            }

            // The schema is brought up to date inside the same transaction before any cash rows
            // are read or written.
            await HybridEdgeLocalCurrentCashMovementMigrationV1
                .EnsureCurrentSchemaAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
                
            // Loads the balance the movement builds on; the result is handed to UpdateBalanceAsync
            // below. Seeding is explicitly disabled for this path.
            var priorBalance =
                await PreparePriorBalanceAsync(
                        connection,
                        transaction,
                        _currentCashShiftResolver,
                        _binding,
                        allowSeedFromPosKernel: false,
                        cancellationToken)
                    .ConfigureAwait(false);

            // The movement row is inserted before the balance changes. Both use the same
            // transaction, so a later exception leaves neither write committed if the caller rolls
            // back.
            await InsertMovementAsync(
                    connection,
                    transaction,
                    _binding,
                    context.ReceiptId,
                    context.LocalSequence,
                    cancellationToken)
                .ConfigureAwait(false);
            var affected = await UpdateBalanceAsync(
                    connection,
                    transaction,
                    _binding,
                    context.ReceiptId,
                    context.LocalSequence,
                    cancellationToken,
                    priorBalance)
                .ConfigureAwait(false);
                
            // Exactly one balance row must change. Zero affected rows means no row matched the
            // expected prior state, and more than one is also rejected.
            if (affected != 1)
            {
                throw new InvalidDataException(
                    "The local-current cash reversal balance did not update exactly once.");
            }
        }
    }

    /// <summary>
    /// Applies a refund as a journal V2 side effect. It follows the reversal flow and then re-reads
    /// the balance to confirm what was written.
    /// </summary>
    private sealed class CashRefundMovementSideEffect
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        /// <summary>
        /// Resolver passed to PreparePriorBalanceAsync when the prior balance is loaded.
        /// </summary>
        private HybridEdgeCurrentCashShiftStateResolver _currentCashShiftResolver;
        /// <summary>
        /// Expected values for this refund; every check and write in ApplyAsync uses them.
        /// </summary>
        private readonly CashMovementBinding _binding;

        /// <summary>
        /// Requires a binding. The resolver is stored without a null check.
        /// </summary>
        public CashRefundMovementSideEffect(
            CashMovementBinding binding,
            HybridEdgeCurrentCashShiftStateResolver currentCashShiftResolver)
        {
            _currentCashShiftResolver = currentCashShiftResolver;
            _binding = binding ?? throw new ArgumentNullException(nameof(binding));
        }

        /// <summary>
        /// Validates, handles exact duplicates, then inserts the movement, updates the balance and
        /// verifies the stored balance, all in the caller's transaction.
        /// </summary>
        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentNullException.ThrowIfNull(transaction);
            ArgumentNullException.ThrowIfNull(context);
            cancellationToken.ThrowIfCancellationRequested();

            // Refuses to run unless the transaction is on this connection and the journal command
            // matches the bound refund.
            if (!ReferenceEquals(transaction.Connection, connection) ||
                !_binding.MatchesRefundContext(context))
            {
                throw new InvalidDataException(
                    "The local-current cash refund side effect is not journal-bound.");
            }

            // For a replayed journal write only the stored movement is checked, using the refund
            // adapter with the journal context's receipt and sequence.
            if (context.IsExactDuplicate)
            {
                var existing = await TryReadMovementAsync(
                    connection,
                    transaction,
                    _binding.BusinessId,
                    _binding.NodeId,
                    _binding.OperationId,
                    cancellationToken).ConfigureAwait(false);
                if (existing is null ||
                    !_binding.MatchesExistingRefundMovement(existing, context))
                {
                    throw new InvalidDataException(
                        "The exact duplicate local-current cash refund is not durable.");
                }

                return;
            }

            // Loads the prior balance with seeding disabled, as the reversal path does. No schema
            // step runs before it on this path.
            var priorBalance = await PreparePriorBalanceAsync(
                connection,
                transaction,
                _currentCashShiftResolver,
                _binding,
                allowSeedFromPosKernel: false,
                cancellationToken).ConfigureAwait(false);

            // Inserts the movement row before the balance update, within the same transaction.
            await InsertMovementAsync(
                connection,
                transaction,
                _binding,
                context.ReceiptId,
                context.LocalSequence,
                cancellationToken).ConfigureAwait(false);
                
            // Applies the movement to the balance, passing the prior balance read above.
            var affected = await UpdateBalanceAsync(
                connection,
                transaction,
                _binding,
                context.ReceiptId,
                context.LocalSequence,
                cancellationToken,
                priorBalance).ConfigureAwait(false);
                
            // Any affected count other than one aborts the refund with an exception.
            if (affected != 1)
                throw new InvalidDataException(
                    "The local-current cash refund balance did not update exactly once.");

            // Reads the balance back by business, node and cash shift, so that values that were
            // actually stored are checked rather than assumed.
            var committed = await TryReadBalanceAsync(
                    connection,
                    transaction,
                    _binding.BusinessId,
                    _binding.NodeId,
                    _binding.CashShiftStableSyncId,
                    cancellationToken)
                .ConfigureAwait(false);
            // The stored row must show the resulting version, amount and Last* fields for this
            // refund; a missing row or any difference throws.
            if (committed is null || !_binding.MatchesCommittedRefundBalance(committed, context))
                throw new InvalidDataException(
                    "The local-current cash refund balance did not persist exactly.");
        }
    }
}
