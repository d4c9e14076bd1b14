/*
 * Turns refund decisions into transactional cash-drawer side effects for a local SQLite store, and
 * holds the side-effect classes that write those effects inside a caller's transaction.
 * CreateLocalRefund checks a refund binding against a drawer snapshot it already has, while
 * CreateOrderRefundAsync checks an accepted kernel refund and then either rebinds a replayed
 * operation to its stored movement or reads and resolves the selected drawer's current state. Both
 * produce a CashMovementBinding that fixes the previous and resulting shift version and expected
 * closing amount for one TRY outflow. CashMovementSideEffect.ApplyAsync ensures the schema,
 * prepares the prior balance, inserts the movement, updates the balance exactly once and rereads
 * it to confirm. InitialCashBalanceSideEffect writes a drawer's initial balance row, but only
 * under a matching "cash-shift.lifecycle" journal command.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>Exact current PosKernel/caller-session payment to local cash transition adapter.</summary>
internal sealed partial class HybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1
    : IHybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1,
      IHybridEdgeLocalCurrentCashStateReaderV1
{
    /// <summary>
    /// Ineligible input yields null instead of an exception: a closed or non-TRY drawer, an invalid
    /// or non-positive amount, a refund above the captured amount, a non-canonical id, or a shift
    /// version outside 1 to long.MaxValue - 1. Only a drawer that is too short throws.
    /// </summary>
    public IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1? CreateLocalRefund(
        HybridEdgeLocalCurrentRefundCashBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        var cash = binding.Cash;
        if (!cash.IsOpen || cash.CurrencyCode != "TRY"
            || !IsValidMoney(binding.Amount) || binding.Amount <= 0m
            || binding.CapturedAmount < binding.Amount
            || !IsCanonicalStableId(binding.PaymentSourceOperationId)
            || !IsCanonicalStableId(binding.OrderStableSyncId)
            || !IsCanonicalStableId(cash.CashShiftStableSyncId)
            || !IsCanonicalStableId(cash.RegisterStableSyncId)
            || cash.CashShiftVersion is <= 0 or >= long.MaxValue)
        {
            return null;
        }

        // The drawer must cover the whole refund. With an expected closing amount of 100, a refund
        // of 30 leaves 70, while a refund of 120 throws.
        if (cash.ExpectedClosingAmount < binding.Amount)
        {
            throw new InvalidDataException(DrawerInsufficientMessage);
        }

        // The version check above keeps this below long.MaxValue, so version 5 becomes 6 and
        // checked can't overflow here.
        var resultingVersion = checked(cash.CashShiftVersion + 1L);
        // The refund amount fills both the movement-amount and refund-amount slots, and the
        // captured amount is carried separately. The resulting expected closing amount is the
        // snapshot minus the refund.
        return new CashReversalMovementSideEffect(
            new CashMovementBinding(
                binding.BusinessId,
                binding.NodeId,
                binding.OperationId,
                binding.IdempotencyKey,
                binding.PaymentSourceOperationId,
                binding.OrderStableSyncId,
                cash.RegisterStableSyncId,
                cash.CashShiftStableSyncId,
                cash.RegisterEpoch,
                cash.CashShiftVersion,
                resultingVersion,
                cash.ExpectedClosingAmount,
                cash.ExpectedClosingAmount - binding.Amount,
                binding.Amount,
                binding.CapturedAmount,
                binding.Amount,
                "TRY",
                "Outflow",
                binding.ResultSha256,
                binding.OccurredAtUtc,
                binding.ExpectedOrderRevision),
            _currentCashShiftResolver);
    }

    /// <summary>Creates the exactly-one committed cash lifecycle side effect.</summary>
    internal async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect> CreateOrderRefundAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosOrderRefundExactEvaluationV2 evaluation,
        bool isExisting,
        string? cashShiftId,
        CancellationToken cancellationToken)
    {
        // The effect must share the caller's connection and be tied to an accepted
        // "order.refunded" command whose expected aggregate version and aggregate id match the
        // kernel result.
        if (!ReferenceEquals(transaction.Connection, connection)
            || command.CommandType != "order.refunded"
            || evaluation.Runtime.KernelResult.Disposition
                != PosOrderRefundOperationalDisposition.Accepted
            || command.ExpectedAggregateVersion
                != evaluation.Runtime.KernelResult.PreviousOrderVersion
            || command.AggregateId != evaluation.Runtime.Command.OrderStableSyncId)
        {
            throw new InvalidDataException("The order-refund cash effect is not bound to an accepted refund.");
        }

        var result = evaluation.Runtime.KernelResult;
        // Only positive allocations that touch the drawer count. For example, cash allocations of
        // 20 and 15 plus a 40 allocation that does not affect the drawer give an amount of 35.
        var tenders = result.TenderAllocations.Where(
            value => value.AffectsCashDrawer && value.AllocationAmount > 0m).ToArray();
        var amount = tenders.Sum(value => value.AllocationAmount);
        // A refund with no drawer-affecting allocation produces no side effect at all.
        if (amount == 0m)
        {
            return null;
        }
        var captured = tenders.Sum(value => value.CapturedAmount);
        // Each counted tender must be TRY and within both its remaining return capacity and its
        // captured amount. The total must not exceed the kernel's refund amount, and the result
        // must carry a hash.
        if (!IsValidMoney(amount) || !IsValidMoney(captured) || captured < amount
            || tenders.Any(value => value.CurrencyCode != "TRY"
                || value.AllocationAmount > value.RemainingReturnCapacity
                || value.AllocationAmount > value.CapturedAmount)
            || result.RefundAmount < amount
            || result.ResultSha256 is null
            || evaluation.Runtime.Command.CurrencyCode != "TRY")
        {
            throw new InvalidDataException("The order-refund cash allocation is inconsistent.");
        }

        // This reference is stored and compared as the movement's PaymentStableSyncId, and it is
        // derived only from the operation id.
        var sourceReference = HybridEdgeCashLedgerSourceReferenceV1.OrderRefund(command.OperationId);
        // A replay reuses the register, shift, versions and closing amounts recorded on the stored
        // movement instead of reading the drawer again, so a replay is not judged against a
        // balance that has since moved.
        if (isExisting)
        {
            var existing = await TryReadMovementAsync(
                connection,
                transaction,
                command.BusinessId,
                command.NodeId,
                command.OperationId,
                cancellationToken).ConfigureAwait(false);
            // A replayed operation with a cash allocation must have its stored movement. A missing
            // row means the ledger and the journal disagree, and the replay is refused.
            if (existing is null)
            {
                throw new InvalidDataException("The existing order-refund cash effect does not match its journal.");
            }
            // Every journal-derived value must equal the stored row. The timestamp is compared in
            // its formatted text form, so the command time must format identically.
            if (existing.PaymentStableSyncId != sourceReference
                || existing.OrderStableSyncId != command.AggregateId
                || existing.MovementAmount != amount
                || existing.CapturedAmount != captured
                || existing.RefundAmount != amount
                || existing.Direction != "Outflow"
                || existing.IdempotencyKey != command.IdempotencyKey
                || existing.ResultSha256 != result.ResultSha256
                || existing.OccurredAtUtc != FormatTimestamp(command.CreatedAtUtc))
            {
                throw new InvalidDataException("The existing order-refund cash effect does not match its journal.");
            }
            return new CashRefundMovementSideEffect(new CashMovementBinding(
                command.BusinessId,
                command.NodeId,
                command.OperationId,
                command.IdempotencyKey,
                sourceReference,
                command.AggregateId,
                existing.RegisterStableSyncId,
                existing.CashShiftStableSyncId,
                existing.RegisterEpoch,
                existing.PreviousCashShiftVersion,
                existing.ResultingCashShiftVersion,
                existing.PreviousExpectedClosingAmount,
                existing.ResultingExpectedClosingAmount,
                amount,
                captured,
                amount,
                "TRY",
                "Outflow",
                result.ResultSha256,
                command.CreatedAtUtc,
                result.PreviousOrderVersion),
                _currentCashShiftResolver);
        }

        // From here on, a first application needs the resolver both to resolve the drawer state
        // and to hand on to the side effect.
        if (_currentCashShiftResolver is null)
        {
            throw new InvalidDataException("The local cash state resolver is unavailable.");
        }
        // The caller's drawer choice must be a canonical id before any balance is read. A null or
        // malformed id is refused.
        if (!IsCanonicalStableId(cashShiftId))
        {
            throw new InvalidDataException("The cash refund has no verified local drawer selection.");
        }
        // A missing balance row for this business, node and shift ends the refund with an
        // exception instead of a null result.
        var balance = await TryReadBalanceAsync(
            connection,
            transaction,
            command.BusinessId,
            command.NodeId,
            cashShiftId,
            cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException(
            "The selected local drawer is unavailable.");
        // The stored row is only the starting snapshot. The resolver's returned state, not the raw
        // row, decides openness, currency, sufficiency and the versions bound below.
        var state = await _currentCashShiftResolver.ResolveFromLocalCurrentAsync(
            connection,
            transaction,
            command.BusinessId,
            command.NodeId,
            new HybridEdgeCurrentCashShiftState(
                balance.CashShiftStableSyncId,
                balance.RegisterStableSyncId,
                balance.RegisterEpoch,
                balance.CashShiftVersion,
                balance.CurrencyCode,
                balance.ExpectedClosingAmount,
                balance.IsOpen),
            cancellationToken).ConfigureAwait(false);
        if (!state.IsOpen || state.CurrencyCode != "TRY")
        {
            throw new InvalidDataException("The cash refund requires an open local drawer with sufficient balance.");
        }
        // Same shortfall rule as CreateLocalRefund, applied to the resolved balance.
        if (state.ExpectedClosingAmount < amount)
        {
            throw new InvalidDataException(DrawerInsufficientMessage);
        }
        // The new binding moves the resolved version forward by one and lowers the closing amount
        // by the refund. For example, version 7 at 200 with a 35 refund becomes version 8 at 165.
        return new CashRefundMovementSideEffect(new CashMovementBinding(
            command.BusinessId,
            command.NodeId,
            command.OperationId,
            command.IdempotencyKey,
            sourceReference,
            command.AggregateId,
            state.RegisterStableSyncId,
            state.CashShiftStableSyncId,
            state.RegisterEpoch,
            state.Version,
            checked(state.Version + 1L),
            state.ExpectedClosingAmount,
            state.ExpectedClosingAmount - amount,
            amount,
            captured,
            amount,
            "TRY",
            "Outflow",
            result.ResultSha256,
            command.CreatedAtUtc,
            result.PreviousOrderVersion),
            _currentCashShiftResolver);
    }

    private const decimal MaximumCashAmount = 9_999_999.99m;
    /// <summary>
    /// A single shared instance with a null first value and an empty ordinal string set.
    /// </summary>
    private static readonly LocalCashShiftState NoLocalCashShift = new(
        null,
        new HashSet<string>(StringComparer.Ordinal));

    private sealed record CloudRejectedCashCompensation(
        long SupersededThroughLocalSequence);

    /// <summary>
    /// Writes a drawer's initial balance row as the side effect of a journal command.
    /// </summary>
    private sealed class InitialCashBalanceSideEffect : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private readonly InitialCashBalanceBinding _binding;

        public InitialCashBalanceSideEffect(InitialCashBalanceBinding binding)
        {
            _binding = binding ?? throw new ArgumentNullException(nameof(binding));
        }

        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentNullException.ThrowIfNull(transaction);
            ArgumentNullException.ThrowIfNull(context);
            // Every identity field of the journal command must equal the binding, using ordinal
            // comparisons, and the command time must equal the initialization time. A mismatch
            // throws before anything is written.
            if (!ReferenceEquals(transaction.Connection, connection)
                || context.Command.CommandType != "cash-shift.lifecycle"
                || context.Command.BusinessId != _binding.BusinessId
                || !string.Equals(context.Command.NodeId, _binding.NodeId, StringComparison.Ordinal)
                || !string.Equals(context.Command.OperationId, _binding.SourceOperationId, StringComparison.Ordinal)
                || !string.Equals(context.Command.IdempotencyKey, _binding.IdempotencyKey, StringComparison.Ordinal)
                || !string.Equals(context.Command.AggregateId, _binding.CashShiftStableSyncId, StringComparison.Ordinal)
                || context.Command.CreatedAtUtc != _binding.InitializedAtUtc)
            {
                throw new InvalidDataException("The cash-shift initial balance is not journal-bound.");
            }
            cancellationToken.ThrowIfCancellationRequested();
            // The schema step runs inside the same transaction before the row write, so both take
            // effect together or not at all.
            await HybridEdgeLocalCurrentCashMovementMigrationV1
                .EnsureCurrentSchemaAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await EnsureInitialBalanceRowAsync(
                    connection,
                    transaction,
                    _binding,
                    allowAdvancedExisting: true,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    private sealed record InitialCashBalanceBinding(
        int BusinessId,
        string NodeId,
        string CashShiftStableSyncId,
        string RegisterStableSyncId,
        long RegisterEpoch,
        long CashShiftVersion,
        decimal ExpectedClosingAmount,
        string CurrencyCode,
        string SourceOperationId,
        string IdempotencyKey,
        DateTimeOffset InitializedAtUtc);

    /// <summary>
    /// Applies a prepared cash movement and its balance change inside the caller's transaction,
    /// checking the binding against the write context first.
    /// </summary>
    private sealed class CashMovementSideEffect : IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1
    {
        private HybridEdgeCurrentCashShiftStateResolver? _currentCashShiftResolver;
        private readonly CashMovementBinding _binding;

        public CashMovementSideEffect(
            CashMovementBinding binding,
            HybridEdgeCurrentCashShiftStateResolver? currentCashShiftResolver)
        {
            _currentCashShiftResolver = currentCashShiftResolver;
            _binding = binding ?? throw new ArgumentNullException(nameof(binding));
        }

        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeLocalCurrentOrderWriteContextV1 context,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentNullException.ThrowIfNull(transaction);
            ArgumentNullException.ThrowIfNull(context);
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(transaction.Connection, connection))
            {
                throw new InvalidDataException("The local current cash side effect transaction is invalid.");
            }
            // The context is checked against the binding before any read or write, so a mismatched
            // payment never touches the ledger.
            if (!_binding.MatchesContext(context))
            {
                throw new InvalidDataException("The local current cash side effect context does not match the payment.");
            }

            // An exact duplicate writes nothing. It only proves that the earlier movement is
            // stored and matches this binding and context.
            if (context.IsExactDuplicate)
            {
                var existing = await TryReadMovementAsync(
                        connection,
                        transaction,
                        _binding.BusinessId,
                        _binding.NodeId,
                        _binding.OperationId,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (existing is null || !_binding.MatchesExistingMovement(existing, context))
                {
                    throw new InvalidDataException("The exact duplicate local cash movement is not durable or does not match.");
                }
                return;
            }

            await HybridEdgeLocalCurrentCashMovementMigrationV1
                .EnsureCurrentSchemaAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // The prior balance is prepared before the movement insert, and its result is passed
            // to the balance update below.
            var priorBalance = await PreparePriorBalanceAsync(
                    connection,
                    transaction,
                    _currentCashShiftResolver!,
                    _binding,
                    allowSeedFromPosKernel: true,
                    cancellationToken)
                .ConfigureAwait(false);
            // The movement row and the balance update share the transaction, the receipt id and
            // the local sequence, so a later exception in this method leaves neither as the final
            // word unless the caller commits.
            await InsertMovementAsync(
                    connection,
                    transaction,
                    _binding,
                    context.ReceiptId,
                    context.LocalSequence,
                    cancellationToken)
                .ConfigureAwait(false);
            var updated = await UpdateBalanceAsync(
                    connection,
                    transaction,
                    _binding,
                    context.ReceiptId,
                    context.LocalSequence,
                    cancellationToken,
                    priorBalance)
                .ConfigureAwait(false);
            // Any row count other than one is refused, since the transition must touch exactly one
            // balance row.
            if (updated != 1)
            {
                throw new InvalidDataException("The local current cash balance transition did not update exactly once.");
            }
            // The reread confirms that the stored balance now equals what the binding and context
            // expect, and does not just trust the update count.
            var balance = await TryReadBalanceAsync(
                    connection,
                    transaction,
                    _binding.BusinessId,
                    _binding.NodeId,
                    _binding.CashShiftStableSyncId,
                    cancellationToken)
                .ConfigureAwait(false);
            if (balance is null || !_binding.MatchesCommittedBalance(balance, context))
            {
                throw new InvalidDataException("The local current cash balance transition did not persist exactly.");
            }
        }
    }

    private sealed partial class CashReversalMovementSideEffect
        : IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1
    {
        private HybridEdgeCurrentCashShiftStateResolver? _currentCashShiftResolver;
        private readonly CashMovementBinding _binding;

        /// <summary>
        /// The binding is required, while the resolver may be null and is stored as given.
        /// </summary>
        public CashReversalMovementSideEffect(
            CashMovementBinding binding,
            HybridEdgeCurrentCashShiftStateResolver? currentCashShiftResolver)
        {
            _currentCashShiftResolver = currentCashShiftResolver;
            _binding = binding ?? throw new ArgumentNullException(nameof(binding));
        }
    }
}
