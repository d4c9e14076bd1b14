using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1
    : IHybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1,
      IHybridEdgeLocalCurrentCashStateReaderV1
{
    private static bool IsUtc(DateTimeOffset value) => value.Offset == TimeSpan.Zero;

    /// <summary>
    /// True when this node keeps its own cash drawer (simple trust with a local cash store), as
    /// LocalNodeHostService decides it; then only a locally open shift counts. Set by whoever
    /// builds the factory.
    /// </summary>
    internal bool UsesLocalCashLane { get; init; }
    private async Task<PosPaymentLocalCurrentCashState?> ReadCurrentStateAsync(
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken)
    {
        if (!HybridEdgeLocalCurrentPaymentAuthorizationV1.HasUsableLocalCashReadAuthority(
                protectedLease,
                DateTimeOffset.UtcNow))
        {
            return null;
        }

        var businessId = protectedLease.BusinessId!.Value;
        var nodeId = protectedLease.NodeId;
        var localCash = await ReadLocalCashShiftStateAsync(
                businessId,
                nodeId,
                cancellationToken)
            .ConfigureAwait(false);

        // A locally open shift always wins; the remote seed and the projections are consulted only
        // when none is open here.
        var local = localCash.Open;
        if (local is not null) return local;
        // In the local cash lane no fallback source is trusted, so no open shift means no cash
        // state.
        if (UsesLocalCashLane) return null;

        HybridEdgeCurrentCashShiftState? seed = null;
        if (_cashContext is not null && _currentCashShiftResolver is not null)
        {
            var snapshot = await _cashContext
                .ReadLocalCurrentSnapshotAsync(protectedLease, cancellationToken)
                .ConfigureAwait(false);
            if (snapshot is not null)
            {
                // The acknowledged balance is refreshed before resolving so the resolver sees the
                // snapshot's latest acknowledged amounts.
                await RefreshAcknowledgedCashBalanceAsync(
                        businessId,
                        nodeId,
                        snapshot,
                        cancellationToken)
                    .ConfigureAwait(false);
                seed = await _currentCashShiftResolver.ResolveAsync(
                        businessId,
                        nodeId,
                        snapshot,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        else if (_cashContext is not null)
        {
            seed = await _cashContext
                .ReadLocalCurrentSeedAsync(protectedLease, cancellationToken)
                .ConfigureAwait(false);
        }

        // A seed naming a shift this node has already closed is stale; reporting it would reopen a
        // closed drawer.
        if (seed is not null &&
            localCash.Closed.Contains(seed.CashShiftStableSyncId))
        {
            return null;
        }

        if (seed is not null)
        {
            return new PosPaymentLocalCurrentCashState(
                seed.RegisterStableSyncId,
                seed.CashShiftStableSyncId,
                seed.RegisterEpoch,
                seed.Version,
                seed.ExpectedClosingAmount,
                seed.CurrencyCode,
                seed.IsOpen);
        }

        // The projection scan needs the resolver for each row, so without it there is nothing more
        // to try.
        if (_currentCashShiftResolver is null) return null;

        await using var connection = await _database
            .OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // A deferred transaction is enough here because this scan only reads, and it gives all
        // projections and resolutions one consistent view.
        await using var transaction = connection.BeginTransaction(deferred: true);
        var projections = await HybridEdgeAggregateOverlayStoreV2
            .ReadLocalCurrentCashProjectionsAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                cancellationToken)
            .ConfigureAwait(false);
        var open = new List<HybridEdgeCurrentCashShiftState>();
        foreach (var projection in projections)
        {
            var balance = projection.Balance;
            if (!balance.IsOpen ||
                localCash.Closed.Contains(balance.CashShiftStableSyncId))
            {
                continue;
            }

            var resolved = await _currentCashShiftResolver
                .ResolveFromLocalCurrentAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    new HybridEdgeCurrentCashShiftState(
                        balance.CashShiftStableSyncId,
                        balance.RegisterStableSyncId,
                        balance.RegisterEpoch,
                        balance.CashShiftVersion,
                        balance.CurrencyCode,
                        balance.ExpectedClosingAmount,
                        balance.IsOpen),
                    cancellationToken)
                .ConfigureAwait(false);
            if (resolved.IsOpen) open.Add(resolved);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

        // Zero or several open shifts are both ambiguous, so no state is returned rather than
        // picking one.
        if (open.Count != 1) return null;
        var row = open[0];
        return new PosPaymentLocalCurrentCashState(
            row.RegisterStableSyncId,
            row.CashShiftStableSyncId,
            row.RegisterEpoch,
            row.Version,
            row.ExpectedClosingAmount,
            row.CurrencyCode,
            row.IsOpen);
    }

    /// <summary>
    /// Exact match between a stored open balance and a register claim: same register, epoch,
    /// version and expected amount.
    /// </summary>
    private static bool MatchesClaimBalance(
        CashBalanceRow balance,
        PosCashRegisterClaim claim)
    {
        return balance.IsOpen &&
               string.Equals(
                   balance.RegisterStableSyncId,
                   claim.RegisterStableSyncId,
                   StringComparison.Ordinal) &&
               balance.RegisterEpoch == claim.RegisterEpoch &&
               balance.CashShiftVersion == claim.CashShiftVersion &&
               balance.ExpectedClosingAmount == claim.ExpectedClosingAmount;
    }

    /// <summary>
    /// A balance qualifies for an epoch rebase only when everything matches the claim except that
    /// its epoch is behind it, and only for TRY.
    /// </summary>
    private static bool IsCaughtUpFenceRebaseCandidate(
        CashBalanceRow balance,
        PosCashRegisterClaim claim)
    {
        return balance.IsOpen &&
               string.Equals(
                   balance.RegisterStableSyncId,
                   claim.RegisterStableSyncId,
                   StringComparison.Ordinal) &&
               balance.RegisterEpoch < claim.RegisterEpoch &&
               balance.CashShiftVersion == claim.CashShiftVersion &&
               balance.ExpectedClosingAmount == claim.ExpectedClosingAmount &&
               string.Equals(balance.CurrencyCode, "TRY", StringComparison.Ordinal);
    }

    /// <summary>
    /// Creates the opening balance row for a shift, or checks that an existing row is identical to
    /// it; a row that differs throws instead of being overwritten.
    /// </summary>
    internal async Task EnsureInitialBalanceAsync(
        int businessId,
        string nodeId,
        HybridEdgeCurrentCashShiftState state,
        DateTimeOffset initializedAtUtc,
        CancellationToken cancellationToken = default)
    {
        var binding = CreateInitialBalanceBinding(
            businessId,
            nodeId,
            state,
            sourceOperationId: null,
            idempotencyKey: null,
            initializedAtUtc);
        await using var connection = await _database
            .OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // An immediate transaction takes the write lock before the read-then-insert, so two
        // callers cannot both see no row and both insert.
        await using var transaction = connection.BeginTransaction(deferred: false);
        var committed = false;
        try
        {
            // The schema must exist before the balance table is read or written.
            await HybridEdgeLocalCurrentCashMovementMigrationV1
                .EnsureCurrentSchemaAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await EnsureInitialBalanceRowAsync(
                    connection,
                    transaction,
                    binding,
                    allowAdvancedExisting: false,
                    cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            committed = true;
        }
        finally
        {
            // Rollback uses CancellationToken.None so a cancelled caller still releases the
            // transaction.
            if (!committed)
            {
                await transaction.RollbackAsync(CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Builds the journal side effect that opens the balance for a persisted cash shift; the
    /// register epoch comes from the caller, not from the intent.
    /// </summary>
    internal IHybridEdgeCommandJournalV2TransactionalSideEffect CreateInitialBalanceSideEffect(
        int businessId,
        string nodeId,
        PosCashShiftPersistIntent intent,
        long registerEpoch)
    {
        var state = new HybridEdgeCurrentCashShiftState(
            intent.CashShiftStableSyncId,
            intent.RegisterStableSyncId,
            registerEpoch,
            intent.ResultingVersion,
            intent.CurrencyCode,
            intent.ExpectedClosingAmount,
            intent.IsOpen);
        return new InitialCashBalanceSideEffect(CreateInitialBalanceBinding(
            businessId,
            nodeId,
            state,
            intent.SourceOperationId,
            intent.IdempotencyKey,
            intent.OccurredAtUtc));
    }

    private static InitialCashBalanceBinding CreateInitialBalanceBinding(
        int businessId,
        string nodeId,
        HybridEdgeCurrentCashShiftState state,
        string? sourceOperationId,
        string? idempotencyKey,
        DateTimeOffset initializedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(state);
        // All identities must be canonical, epoch and version must lie in 1 to long.MaxValue - 1
        // so a later +1 cannot overflow, currency is fixed to TRY, and only an open shift can seed
        // a balance.
        if (businessId <= 0 ||
            !HasCanonicalBoundedIdentity(nodeId, 128) ||
            !IsCanonicalStableId(state.CashShiftStableSyncId) ||
            !IsCanonicalStableId(state.RegisterStableSyncId) ||
            state.RegisterEpoch is <= 0L or long.MaxValue ||
            state.Version is <= 0L or long.MaxValue ||
            !IsValidMoney(state.ExpectedClosingAmount) ||
            !string.Equals(
                state.CurrencyCode,
                "TRY",
                StringComparison.Ordinal) ||
            !state.IsOpen ||
            !IsUtc(initializedAtUtc))
        {
            throw new ArgumentException(
                "The authoritative initial cash state is invalid.",
                nameof(state));
        }

        // An operation id and an idempotency key come together or not at all; a key without an
        // operation id is rejected.
        if (sourceOperationId is not null)
        {
            if (!IsCanonicalStableId(sourceOperationId) ||
                !HasCanonicalIdempotencyKey(idempotencyKey))
            {
                throw new ArgumentException(
                    "The cash-shift initial balance command binding is invalid.",
                    nameof(sourceOperationId));
            }
        }
        else if (idempotencyKey is not null)
        {
            throw new ArgumentException(
                "The cash-shift initial balance idempotency binding is invalid.",
                nameof(idempotencyKey));
        }

        return new InitialCashBalanceBinding(
            businessId,
            nodeId,
            state.CashShiftStableSyncId,
            state.RegisterStableSyncId,
            state.RegisterEpoch,
            state.Version,
            state.ExpectedClosingAmount,
            state.CurrencyCode,
            sourceOperationId,
            idempotencyKey,
            initializedAtUtc);
    }

    /// <summary>
    /// Seeds from a payment's pre-movement state, previous version and previous amount, so the
    /// opening balance is the point the movement starts from.
    /// </summary>
    private static InitialCashBalanceBinding CreateInitialBalanceBindingFromPayment(
        CashMovementBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        return CreateInitialBalanceBinding(
            binding.BusinessId,
            binding.NodeId,
            new HybridEdgeCurrentCashShiftState(
                binding.CashShiftStableSyncId,
                binding.RegisterStableSyncId,
                binding.RegisterEpoch,
                binding.PreviousCashShiftVersion,
                binding.CurrencyCode,
                binding.PreviousExpectedClosingAmount,
                isOpen: true),
            sourceOperationId: null,
            idempotencyKey: null,
            binding.OccurredAtUtc);
    }

    private static async Task EnsureInitialBalanceRowAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        InitialCashBalanceBinding binding,
        bool allowAdvancedExisting,
        CancellationToken cancellationToken)
    {
        var existing = await TryReadBalanceAsync(
                connection,
                transaction,
                binding.BusinessId,
                binding.NodeId,
                binding.CashShiftStableSyncId,
                cancellationToken)
            .ConfigureAwait(false);
        // An existing row is checked and never rewritten, which makes repeated initialization
        // idempotent.
        if (existing is not null)
        {
            var matches =
                existing.IsOpen &&
                existing.BusinessId == binding.BusinessId &&
                string.Equals(existing.NodeId, binding.NodeId, StringComparison.Ordinal) &&
                string.Equals(
                    existing.CashShiftStableSyncId,
                    binding.CashShiftStableSyncId,
                    StringComparison.Ordinal) &&
                string.Equals(
                    existing.RegisterStableSyncId,
                    binding.RegisterStableSyncId,
                    StringComparison.Ordinal) &&
                existing.RegisterEpoch == binding.RegisterEpoch &&
                string.Equals(existing.CurrencyCode, binding.CurrencyCode, StringComparison.Ordinal) &&
                (allowAdvancedExisting
                    ? (existing.CashShiftVersion >= binding.CashShiftVersion &&
                       existing.ExpectedClosingAmount >= binding.ExpectedClosingAmount)
                    : (existing.CashShiftVersion == binding.CashShiftVersion &&
                       existing.ExpectedClosingAmount == binding.ExpectedClosingAmount));
            if (!matches)
            {
                throw new InvalidDataException(
                    "The existing local current cash balance does not match the authoritative shift.");
            }

            return;
        }

        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText =
            """
            INSERT INTO hybrid_edge_local_current_cash_balances (
                business_id, node_id, cash_shift_stable_sync_id,
                register_stable_sync_id, register_epoch, cash_shift_version,
                expected_closing_amount, currency_code, is_open,
                updated_at_utc)
            VALUES (
                $businessId, $nodeId, $cashShiftStableSyncId,
                $registerStableSyncId, $registerEpoch, $cashShiftVersion,
                $expectedClosingAmount, $currencyCode, 1,
                $updatedAtUtc);
            """;
        insert.Parameters.AddWithValue("$businessId", binding.BusinessId);
        insert.Parameters.AddWithValue("$nodeId", binding.NodeId);
        insert.Parameters.AddWithValue("$cashShiftStableSyncId", binding.CashShiftStableSyncId);
        insert.Parameters.AddWithValue("$registerStableSyncId", binding.RegisterStableSyncId);
        insert.Parameters.AddWithValue("$registerEpoch", binding.RegisterEpoch);
        insert.Parameters.AddWithValue("$cashShiftVersion", binding.CashShiftVersion);
        // Money and timestamps are stored as formatted text, so every later comparison against
        // these columns must use the same formatters.
        insert.Parameters.AddWithValue("$expectedClosingAmount", FormatMoney(binding.ExpectedClosingAmount));
        insert.Parameters.AddWithValue("$currencyCode", binding.CurrencyCode);
        insert.Parameters.AddWithValue("$updatedAtUtc", FormatTimestamp(binding.InitializedAtUtc));
        try
        {
            if (await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                throw new InvalidDataException(
                    "The initial local current cash balance was not inserted exactly once.");
            }
        }
        catch (SqliteException exception)
        {
            throw new InvalidDataException(
                "The authoritative local current cash balance could not be materialized.",
                exception);
        }
    }

    private static async Task RebaseCaughtUpBalanceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        InitialCashBalanceBinding binding,
        CancellationToken cancellationToken)
    {
        var balance = await TryReadBalanceAsync(
                connection,
                transaction,
                binding.BusinessId,
                binding.NodeId,
                binding.CashShiftStableSyncId,
                cancellationToken)
            .ConfigureAwait(false);
        // A row already at the binding's epoch needs no rebase, so a repeated call is a no-op; a
        // missing row is left for the insert path to create.
        if (balance is null || balance.RegisterEpoch == binding.RegisterEpoch) return;
        // Only an older epoch with the same version, amount and currency may be moved forward, and
        // only when the row's last-movement fields agree exactly with the stored movement;
        // anything else means local cash has diverged from the fence and must not be silently
        // rebound.
        if (!IsCaughtUpFenceRebaseCandidate(balance, binding) ||
            !await HasExactHistoricalTailAsync(
                connection,
                transaction,
                balance,
                cancellationToken)
                .ConfigureAwait(false))
        {
            throw new InvalidDataException(
                "The local current cash balance cannot be rebound to the active fence.");
        }

        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText =
            """
            UPDATE hybrid_edge_local_current_cash_balances
            SET register_epoch = $registerEpoch
            WHERE business_id = $businessId
              AND node_id = $nodeId
              AND cash_shift_stable_sync_id = $cashShiftStableSyncId
              AND register_stable_sync_id = $registerStableSyncId
              AND register_epoch < $registerEpoch
              AND cash_shift_version = $cashShiftVersion
              AND expected_closing_amount = $expectedClosingAmount
              AND currency_code = $currencyCode
              AND is_open = 1;
            """;
        update.Parameters.AddWithValue("$businessId", binding.BusinessId);
        update.Parameters.AddWithValue("$nodeId", binding.NodeId);
        update.Parameters.AddWithValue("$cashShiftStableSyncId", binding.CashShiftStableSyncId);
        update.Parameters.AddWithValue("$registerStableSyncId", binding.RegisterStableSyncId);
        update.Parameters.AddWithValue("$registerEpoch", binding.RegisterEpoch);
        update.Parameters.AddWithValue("$cashShiftVersion", binding.CashShiftVersion);
        update.Parameters.AddWithValue("$expectedClosingAmount", FormatMoney(binding.ExpectedClosingAmount));
        update.Parameters.AddWithValue("$currencyCode", binding.CurrencyCode);
        // Exactly one row must change; zero means the guarded conditions no longer held, and more
        // than one would mean the balance key is not unique.
        if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The caught-up local current cash balance did not rebind exactly once.");
        }
    }

    private static bool IsCaughtUpFenceRebaseCandidate(
        CashBalanceRow balance,
        InitialCashBalanceBinding binding)
    {
        return balance.IsOpen &&
               balance.BusinessId == binding.BusinessId &&
               string.Equals(balance.NodeId, binding.NodeId, StringComparison.Ordinal) &&
               string.Equals(
                   balance.CashShiftStableSyncId,
                   binding.CashShiftStableSyncId,
                   StringComparison.Ordinal) &&
               string.Equals(
                   balance.RegisterStableSyncId,
                   binding.RegisterStableSyncId,
                   StringComparison.Ordinal) &&
               balance.RegisterEpoch < binding.RegisterEpoch &&
               balance.CashShiftVersion == binding.CashShiftVersion &&
               balance.ExpectedClosingAmount == binding.ExpectedClosingAmount &&
               string.Equals(
                   balance.CurrencyCode,
                   binding.CurrencyCode,
                   StringComparison.Ordinal);
    }

    private static async Task<bool> HasExactHistoricalTailAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CashBalanceRow balance,
        CancellationToken cancellationToken)
    {
        // A row with no last-movement fields at all has never recorded a movement locally, so it
        // counts as a clean tail as long as its version is positive.
        if (balance.LastOperationId is null &&
            balance.LastPaymentStableSyncId is null &&
            balance.LastOrderStableSyncId is null &&
            balance.LastReceiptId is null &&
            balance.LastLocalSequence is null &&
            balance.LastResultSha256 is null)
        {
            return balance.CashShiftVersion > 0L;
        }

        // A partly filled last-movement set is inconsistent and is never accepted as a rebase
        // basis.
        if (balance.LastOperationId is null ||
            balance.LastPaymentStableSyncId is null ||
            balance.LastOrderStableSyncId is null ||
            balance.LastReceiptId is null ||
            balance.LastLocalSequence is null ||
            balance.LastResultSha256 is null)
        {
            return false;
        }

        var movement = await TryReadMovementAsync(
                connection,
                transaction,
                balance.BusinessId,
                balance.NodeId,
                balance.LastOperationId,
                cancellationToken)
            .ConfigureAwait(false);
        // The referenced movement must reproduce the balance exactly, including its epoch and its
        // timestamp compared as stored text, so the balance provably ends on that movement.
        return movement is not null &&
               string.Equals(
                   movement.CashShiftStableSyncId,
                   balance.CashShiftStableSyncId,
                   StringComparison.Ordinal) &&
               string.Equals(
                   movement.RegisterStableSyncId,
                   balance.RegisterStableSyncId,
                   StringComparison.Ordinal) &&
               movement.RegisterEpoch == balance.RegisterEpoch &&
               movement.ResultingCashShiftVersion == balance.CashShiftVersion &&
               movement.ResultingExpectedClosingAmount == balance.ExpectedClosingAmount &&
               string.Equals(
                   movement.PaymentStableSyncId,
                   balance.LastPaymentStableSyncId,
                   StringComparison.Ordinal) &&
               string.Equals(
                   movement.OrderStableSyncId,
                   balance.LastOrderStableSyncId,
                   StringComparison.Ordinal) &&
               string.Equals(movement.ReceiptId, balance.LastReceiptId, StringComparison.Ordinal) &&
               movement.LocalSequence == balance.LastLocalSequence.Value &&
               string.Equals(
                   movement.ResultSha256,
                   balance.LastResultSha256,
                   StringComparison.Ordinal) &&
               string.Equals(
                   movement.OccurredAtUtc,
                   balance.UpdatedAtUtc,
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts a reversal's cash movement only when the kernel result, the movement intent and the
    /// register state all describe one executed outflow from the current cash state.
    /// </summary>
    private static bool TryCreateReversalBinding(
        PosPaymentReversalLocalCurrentInput input,
        PosPaymentReversalLocalCurrentResult result,
        PosCashMovementIntent movement,
        out CashMovementBinding? binding)
    {
        binding = null;
        if (input is null ||
            result is null ||
            movement is null ||
            input.Context is not PosKernelExecutionContext context ||
            input.Command is not PosPaymentReversalCommand command ||
            input.PaymentType is not PosPaymentTypePolicySnapshot paymentType ||
            input.Actor is not PosPaymentReversalLocalCurrentActor actor ||
            input.CashState is not PosPaymentLocalCurrentCashState cash ||
            input.CashClaim is null ||
            result.KernelResult.Disposition != PosPaymentReversalDisposition.Accepted ||
            result.KernelResult.ResultSha256 is null ||
            result.KernelResult.ReversalIntents.Length != 1 ||
            result.CashMovementIntent is null ||
            !result.CashMovementIntent.Equals(movement))
        {
            return false;
        }

        var intent = result.KernelResult.ReversalIntents[0];
        // The new expected amount is computed to cents with midpoint away from zero, for example
        // 100.00 - 33.335 gives 66.67 (66.665 rounded away from zero), and the movement must carry
        // exactly this value.
        var resultingExpectedClosingAmount = decimal.Round(
            cash.ExpectedClosingAmount - intent.Amount,
            2,
            MidpointRounding.AwayFromZero);
        if (!HasValidReversalContextAndActor(context, actor) ||
            !PosPaymentDrawerImpact.EntersDrawer(
                paymentType.AffectsCashDrawer,
                false) ||
            input.CurrentRevision != input.ExpectedCurrentRevision ||
            command.ExpectedOrderVersion != input.CurrentRevision ||
            result.KernelResult.PreviousOrderVersion != input.CurrentRevision ||
            result.KernelResult.ResultingOrderVersion != input.CurrentRevision + 1L ||
            !IsLowercaseSha256(result.KernelResult.ResultSha256) ||
            !HasValidCashState(cash) ||
            !IsValidMoney(intent.Amount) ||
            intent.Amount <= decimal.Zero ||
            !IsCanonicalStableId(movement.PaymentStableSyncId) ||
            !IsCanonicalStableId(movement.OrderStableSyncId) ||
            !IsCanonicalStableId(movement.RegisterStableSyncId) ||
            !IsCanonicalStableId(movement.CashShiftStableSyncId) ||
            movement.RegisterEpoch != cash.RegisterEpoch ||
            movement.PreviousVersion != cash.CashShiftVersion ||
            movement.ResultingVersion != movement.PreviousVersion + 1L ||
            movement.PreviousExpectedClosingAmount != cash.ExpectedClosingAmount ||
            movement.ResultingExpectedClosingAmount != resultingExpectedClosingAmount ||
            movement.Amount != intent.Amount ||
            movement.PreviousExpectedClosingAmount < movement.Amount ||
            !string.Equals(
                movement.CurrencyCode,
                command.CurrencyCode,
                StringComparison.Ordinal) ||
            !string.Equals(
                movement.Direction,
                "Outflow",
                StringComparison.Ordinal) ||
            movement.OccurredAtUtc != context.CreatedAtUtc ||
            !string.Equals(
                movement.PaymentStableSyncId,
                command.PaymentSourceOperationId,
                StringComparison.Ordinal) ||
            !string.Equals(
                movement.OrderStableSyncId,
                command.OrderStableSyncId,
                StringComparison.Ordinal))
        {
            return false;
        }

        binding = new CashMovementBinding(
            context.BusinessId,
            context.NodeId,
            context.OperationId,
            context.IdempotencyKey,
            command.PaymentSourceOperationId,
            command.OrderStableSyncId,
            movement.RegisterStableSyncId,
            movement.CashShiftStableSyncId,
            movement.RegisterEpoch,
            movement.PreviousVersion,
            movement.ResultingVersion,
            movement.PreviousExpectedClosingAmount,
            movement.ResultingExpectedClosingAmount,
            movement.Amount,
            intent.Amount,
            movement.Amount,
            movement.CurrencyCode,
            movement.Direction,
            result.KernelResult.ResultSha256,
            movement.OccurredAtUtc,
            input.ExpectedCurrentRevision);
        return true;
    }
}
