/*
 * Turns accepted POS kernel results for payments, reversals and refunds into transactional side
 * effects that move a local SQLite cash balance, and answers reads of the current drawer state.
 * Create, CreateReversal and CreateRefundAsync check that the kernel result, the cash movement
 * intent and the cash state describe one step, then build a CashMovementBinding. A side effect
 * built from that binding prepares the prior balance, inserts one movement row and updates the
 * balance row under a guard on the prior version and amount. Balance and movement rows are keyed
 * by business and node, store money and timestamps as formatted text, and compare against that
 * text. Reads combine this node's own cash book, a cloud seed or snapshot, and local projections.
 * A balance behind the current register epoch can be rebased when its last stored movement
 * reproduces it exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1
    : IHybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1,
      IHybridEdgeLocalCurrentCashStateReaderV1
{
    /// <summary>
    /// Only a zero offset passes. A value at +03:00 is refused even when it names the same instant
    /// as a UTC value, so every accepted creation or initialization time is already expressed at
    /// offset zero.
    /// </summary>
    private static bool IsUtc(DateTimeOffset value) => value.Offset == TimeSpan.Zero;

    /// <summary>
    /// One text for the insufficient-drawer failure. CreateLocalRefund and CreateOrderRefundAsync
    /// both throw it, and only after their other checks have passed, so it always refers to a
    /// drawer that is otherwise acceptable.
    /// </summary>
    private const string DrawerInsufficientMessage =
        "The open local drawer holds less cash than the refund gives back.";

    /// <summary>
    /// The node database that holds the balance and movement tables. Every method here that needs
    /// its own connection opens it through this service.
    /// </summary>
    private readonly LocalNodeDatabaseService _database;
    /// <summary>
    /// Judges a stored balance against the current shift state. It is also handed to each movement
    /// side effect built here, and that side effect uses it when preparing the prior balance.
    /// </summary>
    private readonly HybridEdgeCurrentCashShiftStateResolver? _currentCashShiftResolver;
    /// <summary>
    /// Source of the cloud lifecycle snapshot or ready-made seed. It is consulted only when this
    /// node's cash book has no open shift and the node is not in the local cash lane.
    /// </summary>
    private readonly HybridEdgePosPaymentCashContextServiceV2? _cashContext;
    /// <summary>
    /// This node's own cash book, read for its open shift and for the ids of the shifts it has
    /// closed.
    /// </summary>
    private readonly LocalCashStore? _localCash;

    /// <summary>
    /// The resolver, the cash context and the local cash book are optional: without the resolver
    /// only the local balances count, without the cash context no cloud seed is read, and without
    /// the local cash book no locally opened shift is known.
    /// </summary>
    internal HybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1(
        LocalNodeDatabaseService database,
        HybridEdgeCurrentCashShiftStateResolver? currentCashShiftResolver = null,
        HybridEdgePosPaymentCashContextServiceV2? cashContext = null,
        LocalCashStore? localCash = null)
    {
        // A null database throws at once. The other three dependencies may be null, and each read
        // path tests for them before use.
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _currentCashShiftResolver = currentCashShiftResolver;
        _cashContext = cashContext;
        _localCash = localCash;
    }

    /// <summary>
    /// The shift this node's own cash book holds open, if any, and the ids of the shifts it has
    /// closed.
    /// </summary>
    private sealed record LocalCashShiftState(
        PosPaymentLocalCurrentCashState? Open,
        IReadOnlySet<string> Closed);

    /// <summary>
    /// True when this node keeps its own cash drawer (simple trust with a local cash store), as
    /// LocalNodeHostService decides it; then only a locally open shift counts. Set by whoever
    /// builds the factory.
    /// </summary>
    internal bool UsesLocalCashLane { get; init; }
    /// <summary>
    /// Chooses the current open drawer for a lease from three sources in turn: the local cash book,
    /// then a cloud snapshot or seed, then a scan of local balance projections. Null means the
    /// lease lacks read authority, no source yields a shift, or the scan is ambiguous.
    /// </summary>
    private async Task<PosPaymentLocalCurrentCashState?> ReadCurrentStateAsync(
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken)
    {
        // The lease is judged against the current clock, so a lease that is no longer usable
        // yields no cash state even while a drawer is open.
        if (!HybridEdgeLocalCurrentPaymentAuthorizationV1.HasUsableLocalCashReadAuthority(
                protectedLease,
                DateTimeOffset.UtcNow))
        {
            return null;
        }

        // Business and node are taken from the lease itself, so the cash book, the seed and the
        // projections are all read for the same node.
        var businessId = protectedLease.BusinessId!.Value;
        var nodeId = protectedLease.NodeId;
        // The closed-shift set read here is used again below, to filter both the cloud seed and
        // every projection row.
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

        // With both the cash context and the resolver, a full lifecycle snapshot is read and
        // resolved. With the cash context alone, its ready-made seed is taken as it is. With no
        // cash context, no seed exists and the scan below decides.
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
                // The resolver turns the snapshot into one shift state for this business and node.
                // That state may be closed; it is passed on with IsOpen false, and callers such as
                // ReadAsync and PrepareOrderRefundCashAsync test that flag.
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
            // Without the resolver the seed comes straight from the cash context, and the
            // acknowledged balance refresh above is skipped.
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
            // The seed's fields are copied one for one. The shift-state record lists the shift id
            // before the register id, while this record takes the register id first.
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
        // Collects every resolved open shift, so that more than one can be detected once the scan
        // is over.
        var open = new List<HybridEdgeCurrentCashShiftState>();
        foreach (var projection in projections)
        {
            var balance = projection.Balance;
            // Projections whose balance row is closed, or whose shift the cash book has closed,
            // are skipped before any resolver call.
            if (!balance.IsOpen ||
                localCash.Closed.Contains(balance.CashShiftStableSyncId))
            {
                continue;
            }

            // Each remaining row is resolved in the same transaction, so the resolver works
            // against the same database state as the projection list.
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
            // A row the resolver reports as closed is dropped, so only resolved open states count
            // toward the single-shift rule below.
            if (resolved.IsOpen) open.Add(resolved);
        }
        // Committed although only reads ran, which ends the transaction before the result is
        // built.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

        // Zero or several open shifts are both ambiguous, so no state is returned rather than
        // picking one.
        if (open.Count != 1) return null;
        // The one remaining state is returned with the resolver's version and amount, not the raw
        // values of the projection row.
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
        // Currency is not compared here. The shift id is not compared either, because ReadAsync
        // looks the row up with the claim's shift id.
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
        // Example: a claim at epoch 4, version 9 and 250.00 accepts a row with the same register
        // at epoch 3, version 9 and 250.00 in TRY. A row at epoch 4 is an exact match instead, and
        // a row at version 8 qualifies for neither.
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
        // The binding is validated before any connection is opened, so an invalid state throws
        // ArgumentException without touching the database. No operation id or idempotency key is
        // attached to this row.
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
        // Records success, so the finally block rolls back only when the commit was not reached.
        var committed = false;
        try
        {
            // The schema must exist before the balance table is read or written.
            await HybridEdgeLocalCurrentCashMovementMigrationV1
                .EnsureCurrentSchemaAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // Exact comparison is used here. An existing row that has already moved to another
            // version or amount is refused with InvalidDataException rather than accepted.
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
        // The intent's resulting version becomes the balance version. The register epoch is the
        // caller's argument, so the row starts at the state the persisted shift command produces
        // under that epoch.
        var state = new HybridEdgeCurrentCashShiftState(
            intent.CashShiftStableSyncId,
            intent.RegisterStableSyncId,
            registerEpoch,
            intent.ResultingVersion,
            intent.CurrencyCode,
            intent.ExpectedClosingAmount,
            intent.IsOpen);
        // Validation runs here, when the effect is built, so an invalid intent throws
        // ArgumentException before the effect is ever applied. ApplyAsync later compares the
        // journal command against this same binding.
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
        // A null state throws ArgumentNullException, which is kept apart from the
        // ArgumentException cases below.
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

        // The currency stored is the state's own code, which the check above has already fixed to
        // TRY.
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
        // The prior state is always marked open and carries no operation id or idempotency key, so
        // the seeded row is tied to no journal command. An invalid prior state, such as a non-TRY
        // currency, throws ArgumentException from the shared validation.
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
                IsOpen: true),
            sourceOperationId: null,
            idempotencyKey: null,
            binding.OccurredAtUtc);
    }

    /// <summary>
    /// Shared by the journal side effect (allowAdvancedExisting true) and by
    /// EnsureInitialBalanceAsync, PrepareOrderRefundCashAsync and payment seeding (all false). It
    /// runs inside the caller's transaction and needs the schema to exist already.
    /// </summary>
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
            // With allowAdvancedExisting true the row may be ahead. A binding at version 1 and
            // 500.00 accepts a row at version 3 and 620.00, but not one at version 3 and 380.00,
            // since the amount must also be at least the binding's. With false, version and amount
            // must be equal.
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

        // The new row is always written open, and this insert does not set the last-movement
        // columns.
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
        // Any SqliteException raised by the insert is rethrown as InvalidDataException with the
        // original kept as the inner exception, so callers see one exception type for every failed
        // materialization.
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

    /// <summary>
    /// Moves an open caught-up balance row forward to the binding's register epoch and changes
    /// nothing else. Version, amount, last-movement fields and updated time stay as they were.
    /// </summary>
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

        // The WHERE clause repeats the candidate conditions, so the row changes only if it still
        // has the same register, version, amount, currency and open flag and its epoch is still
        // lower. Example: a row at epoch 2, version 5 and 300.00 under a binding at epoch 3,
        // version 5 and 300.00 ends at epoch 3.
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
        // The amount is compared as FormatMoney text, so decimal values 300 and 300.00 both become
        // "300.00" and match the stored text.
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

    /// <summary>
    /// Binding overload of the rebase test. It also pins business, node and shift id, and it
    /// requires the binding's currency instead of a literal TRY; the binding was validated to TRY
    /// when it was built.
    /// </summary>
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

    /// <summary>
    /// Decides whether a balance row provably ends on the movement it names as its last one. That
    /// proof is the condition for rebinding the row to a newer epoch.
    /// </summary>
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
            // Example: a freshly seeded row at version 1 with every last-movement column empty
            // passes. Only a version of 0 or less fails here.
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

        // The last operation id is looked up as the movement's source operation id. If more than
        // one row has that id, TryReadMovementAsync throws rather than this method returning
        // false.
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
        // The out value stays null on every false return, so callers use it only after a true
        // result.
        binding = null;
        // Null inputs, unexpected runtime types, a missing cash claim, a kernel result that is not
        // accepted or has no digest, anything other than exactly one reversal intent, or a
        // movement intent unequal to the result's own all end here with false.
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

        // Only the single reversal intent is read, since the check above allows exactly one.
        var intent = result.KernelResult.ReversalIntents[0];
        // The new expected amount is computed to cents with midpoint away from zero, for example
        // 100.00 - 33.335 gives 66.67 (66.665 rounded away from zero), and the movement must carry
        // exactly this value.
        var resultingExpectedClosingAmount = decimal.Round(
            cash.ExpectedClosingAmount - intent.Amount,
            2,
            MidpointRounding.AwayFromZero);
        // The order revision must advance by exactly one. With current revision 4, the kernel must
        // report previous version 4 and resulting version 5, and the command must expect 4. The
        // drawer test is given false as its second argument, and the previous amount must cover
        // the outflow, so a drawer at 100.00 cannot pay out 120.00.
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

        // The captured amount is bound to the intent amount and the refund amount to the movement
        // amount, which the checks above made equal. The payment id is the command's source
        // operation id, which was matched to the movement above.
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

    /// <summary>
    /// Binds an accepted drawer payment to its one inflow: the kernel result, the movement intent
    /// and the cash state the input was built from must all describe the same step.
    /// </summary>
    public IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1 Create(
        PosPaymentCreateLocalCurrentInput input,
        PosPaymentCreateResult result,
        PosCashMovementIntent movement)
    {
        // Null arguments throw ArgumentNullException here, because TryCreatePaymentBinding itself
        // does not test for null.
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(movement);
        // Unlike CreateReversal, a payment that fails to bind throws instead of yielding null, so
        // an accepted drawer payment either gets its cash effect or fails.
        if (!TryCreatePaymentBinding(input, result, movement, out var binding))
        {
            throw new ArgumentException(
                "The local current cash movement is not bound to the accepted payment.",
                nameof(movement));
        }

        // binding is non-null here, because TryCreatePaymentBinding sets it on every true return.
        return new CashMovementSideEffect(binding!, _currentCashShiftResolver);
    }

    /// <summary>
    /// The drawer outflow of an accepted reversal, or null when the reversal does not bind to
    /// exactly one outflow from the current cash state.
    /// </summary>
    public IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1? CreateReversal(
        PosPaymentReversalLocalCurrentInput input,
        PosPaymentReversalLocalCurrentResult result,
        PosCashMovementIntent movement) =>
        TryCreateReversalBinding(input, result, movement, out var binding)
            ? new CashReversalMovementSideEffect(binding!, _currentCashShiftResolver)
            : null;

    /// <summary>
    /// The live state of the claimed drawer. With a protected lease the current state is read and
    /// must name the claimed register, shift and epoch; otherwise the stored balance must match the
    /// claim exactly, or be a caught-up balance one fence epoch behind it.
    /// </summary>
    public async Task<PosPaymentLocalCurrentCashState?> ReadAsync(
        int businessId,
        string nodeId,
        string deviceId,
        string userId,
        PosCashRegisterClaim claim,
        CancellationToken cancellationToken = default,
        LocalNodeDeviceLeaseValidationResult? protectedLease = null)
    {
        // Malformed arguments yield null rather than an exception. The claim's version and amount
        // are not validated here; they only have to match a stored row below.
        if (businessId <= 0 ||
            !HasCanonicalBoundedIdentity(nodeId, 128) ||
            !HasCanonicalBoundedIdentity(deviceId, 128) ||
            !HasCanonicalBoundedIdentity(userId, 128) ||
            claim is null ||
            !IsCanonicalStableId(claim.RegisterStableSyncId) ||
            !IsCanonicalStableId(claim.CashShiftStableSyncId) ||
            claim.RegisterEpoch is <= 0L or long.MaxValue)
        {
            return null;
        }

        // With a lease, the current state is tried first. If it does not name the claim's
        // register, shift and epoch, the stored balance below is still consulted.
        if (protectedLease is not null)
        {
            // The lease must belong to the same business and node as the caller.
            if (protectedLease.BusinessId != businessId ||
                !string.Equals(protectedLease.NodeId, nodeId, StringComparison.Ordinal))
            {
                return null;
            }

            var current = await ReadCurrentStateAsync(protectedLease, cancellationToken)
                .ConfigureAwait(false);
            // The current state's version and amount are not compared with the claim's, so an open
            // drawer under the claimed register, shift and epoch is returned at whatever version
            // it has reached.
            if (current is { IsOpen: true } &&
                string.Equals(current.RegisterStableSyncId, claim.RegisterStableSyncId, StringComparison.Ordinal) &&
                string.Equals(current.CashShiftStableSyncId, claim.CashShiftStableSyncId, StringComparison.Ordinal) &&
                current.RegisterEpoch == claim.RegisterEpoch)
            {
                return current;
            }
        }

        await using var connection = await _database
            .OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // A deferred transaction covers the balance read and the tail lookup, so both see one
        // database state. Nothing is written here.
        await using var transaction = connection.BeginTransaction(deferred: true);
        var balance = await TryReadBalanceAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                claim.CashShiftStableSyncId,
                cancellationToken)
            .ConfigureAwait(false);
        PosPaymentLocalCurrentCashState? state = null;
        // An exact match is reported with the row's own epoch, which equals the claim's epoch by
        // that match.
        if (balance is not null && MatchesClaimBalance(balance, claim))
        {
            state = ToCashState(balance, balance.RegisterEpoch);
        }
        else if (balance is not null &&
                 IsCaughtUpFenceRebaseCandidate(balance, claim) &&
                 await HasExactHistoricalTailAsync(connection, transaction, balance, cancellationToken)
                     .ConfigureAwait(false))
        {
            // The write rebases the balance to the claimed epoch before it moves.
            state = ToCashState(balance, claim.RegisterEpoch);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Null when no row exists, or when the row neither matches the claim exactly nor qualifies
        // as a caught-up balance with an exact tail.
        return state;
    }

    /// <summary>
    /// The current drawer state for a protected lease, or null.
    /// </summary>
    public Task<PosPaymentLocalCurrentCashState?> ReadCurrentAsync(
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken = default)
    {
        // A null lease throws here, before ReadCurrentStateAsync would reach it.
        ArgumentNullException.ThrowIfNull(protectedLease);
        return ReadCurrentStateAsync(protectedLease, cancellationToken);
    }

    /// <summary>
    /// Makes sure the open drawer a local refund pays from has a balance row, since a refund never
    /// seeds one itself. An existing row is left as it is; without an open drawer nothing happens.
    /// </summary>
    internal async Task PrepareOrderRefundCashAsync(
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(protectedLease);
        // The drawer comes from the same three-source choice as ReadCurrentAsync. A null or closed
        // state returns before any connection is opened.
        var current = await ReadCurrentStateAsync(protectedLease, cancellationToken)
            .ConfigureAwait(false);
        if (current is not { IsOpen: true }) return;
        // Validation can throw ArgumentException here, for example for a non-TRY drawer; unlike
        // RefreshAcknowledgedCashBalanceAsync, this method does not catch it. The current clock
        // becomes the updated time of any row inserted below.
        var binding = CreateInitialBalanceBinding(
            protectedLease.BusinessId!.Value,
            protectedLease.NodeId,
            new HybridEdgeCurrentCashShiftState(
                current.CashShiftStableSyncId,
                current.RegisterStableSyncId,
                current.RegisterEpoch,
                current.CashShiftVersion,
                current.CurrencyCode,
                current.ExpectedClosingAmount,
                current.IsOpen),
            sourceOperationId: null,
            idempotencyKey: null,
            DateTimeOffset.UtcNow);
        await using var connection = await _database
            .OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // An immediate transaction holds the write lock across the read and the insert. If a step
        // throws before the commit, disposing the uncommitted transaction rolls it back.
        await using var transaction = connection.BeginTransaction(deferred: false);
        await HybridEdgeLocalCurrentCashMovementMigrationV1
            .EnsureCurrentSchemaAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        var existing = await TryReadBalanceAsync(
                connection,
                transaction,
                binding.BusinessId,
                binding.NodeId,
                binding.CashShiftStableSyncId,
                cancellationToken)
            .ConfigureAwait(false);
        // Testing for the row first leaves any existing row untouched, since
        // EnsureInitialBalanceRowAsync with exact matching would throw on a row whose version or
        // amount has already moved.
        if (existing is null)
        {
            await EnsureInitialBalanceRowAsync(
                    connection,
                    transaction,
                    binding,
                    allowAdvancedExisting: false,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The drawer outflow of an accepted payment refund, bound to its journal command. Returns null
    /// when the refund moves no cash, or when this node keeps no balance for the shift (the
    /// replicated cash state alone carries it then).
    /// </summary>
    internal async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateRefundAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosPaymentRefundExactEvaluation evaluation,
        bool isExisting,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(evaluation);
        // Connection and transaction come as a pair or not at all, and a given transaction must
        // belong to the given connection. With neither, tracking is decided in a read transaction
        // opened below.
        if ((connection is null) != (transaction is null) ||
            connection is not null && !ReferenceEquals(transaction!.Connection, connection))
        {
            throw new InvalidDataException("The payment-refund cash effect transaction is invalid.");
        }

        var result = evaluation.KernelResult;
        if (command.CommandType != "payment.refunded" || !result.IsAccepted)
        {
            throw new InvalidDataException("The payment-refund cash effect is not bound to an accepted refund.");
        }

        // A refund whose kernel result carries no cash movement intent yields no cash effect
        // rather than an error.
        if (result.CashMovementIntent is not { } cash) return null;
        // The intent must be one TRY outflow of the refunded amount from the refunded payment,
        // stepping the shift by exactly one version.
        if (command.ExpectedAggregateVersion is not { } expectedOrderVersion ||
            !IsLowercaseSha256(result.ResultSha256) ||
            !IsValidMoney(cash.Amount) ||
            cash.Amount <= decimal.Zero ||
            cash.Amount > result.RefundAmount ||
            !IsValidMoney(evaluation.Payload.CapturedAmount) ||
            evaluation.Payload.CapturedAmount < cash.Amount ||
            !IsCanonicalStableId(cash.PaymentStableSyncId) ||
            !IsCanonicalStableId(cash.RegisterStableSyncId) ||
            !IsCanonicalStableId(cash.CashShiftStableSyncId) ||
            !string.Equals(cash.PaymentStableSyncId, evaluation.Payload.PaymentSourceOperationId, StringComparison.Ordinal) ||
            !string.Equals(cash.OrderStableSyncId, command.AggregateId, StringComparison.Ordinal) ||
            cash.RegisterEpoch is <= 0L or long.MaxValue ||
            cash.PreviousVersion is <= 0L or long.MaxValue ||
            cash.ResultingVersion != cash.PreviousVersion + 1L ||
            cash.PreviousExpectedClosingAmount < cash.Amount ||
            cash.ResultingExpectedClosingAmount != cash.PreviousExpectedClosingAmount - cash.Amount ||
            !string.Equals(cash.CurrencyCode, "TRY", StringComparison.Ordinal) ||
            !string.Equals(cash.Direction, "Outflow", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The payment-refund cash movement is inconsistent.");
        }

        // The binding carries the values checked above, where the resulting amount is plain
        // subtraction without rounding: a previous 500.00 and an amount of 120.00 require exactly
        // 380.00. The captured amount comes from the payload, and the expected order version from
        // the command.
        var binding = new CashMovementBinding(
            command.BusinessId,
            command.NodeId,
            command.OperationId,
            command.IdempotencyKey,
            cash.PaymentStableSyncId,
            command.AggregateId,
            cash.RegisterStableSyncId,
            cash.CashShiftStableSyncId,
            cash.RegisterEpoch,
            cash.PreviousVersion,
            cash.ResultingVersion,
            cash.PreviousExpectedClosingAmount,
            cash.ResultingExpectedClosingAmount,
            cash.Amount,
            evaluation.Payload.CapturedAmount,
            cash.Amount,
            cash.CurrencyCode,
            cash.Direction,
            result.ResultSha256!,
            command.CreatedAtUtc,
            expectedOrderVersion);
        // Tracking is decided in the caller's transaction when one was given, otherwise in a fresh
        // one of its own.
        var tracked = connection is not null
            ? await IsTrackedLocallyAsync(connection, transaction!, binding, isExisting, cancellationToken)
                .ConfigureAwait(false)
            : await IsTrackedLocallyAsync(binding, isExisting, cancellationToken).ConfigureAwait(false);
        // A new refund for a shift this node has no balance row for, or a replay whose movement
        // was never stored, gets no effect here.
        if (!tracked) return null;
        // The resolver is required only once a tracked effect is about to be built, so an
        // untracked refund succeeds even without one.
        if (_currentCashShiftResolver is null)
        {
            throw new InvalidDataException("The local cash state resolver is unavailable.");
        }

        return new CashRefundMovementSideEffect(binding, _currentCashShiftResolver);
    }

    /// <summary>
    /// Wraps the tracking test in its own deferred read transaction, for callers that brought no
    /// connection.
    /// </summary>
    private async Task<bool> IsTrackedLocallyAsync(
        CashMovementBinding binding,
        bool isExisting,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database
            .OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        var tracked = await IsTrackedLocallyAsync(connection, transaction, binding, isExisting, cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return tracked;
    }

    /// <summary>
    /// A replay is tracked when its movement was stored; a new refund when its shift has a local
    /// balance.
    /// </summary>
    private static async Task<bool> IsTrackedLocallyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CashMovementBinding binding,
        bool isExisting,
        CancellationToken cancellationToken) =>
        isExisting
            ? await TryReadMovementAsync(
                    connection,
                    transaction,
                    binding.BusinessId,
                    binding.NodeId,
                    binding.OperationId,
                    cancellationToken)
                .ConfigureAwait(false) is not null
            : await TryReadBalanceAsync(
                    connection,
                    transaction,
                    binding.BusinessId,
                    binding.NodeId,
                    binding.CashShiftStableSyncId,
                    cancellationToken)
                .ConfigureAwait(false) is not null;

    /// <summary>
    /// A local balance one fence epoch behind the signed register keeps its continuity only when it
    /// is open, in TRY, and ends exactly on its last stored movement (or has none).
    /// </summary>
    internal static async Task<bool> HasCaughtUpLifecycleFenceContinuityAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeLocalCurrentCashBalanceProjectionV1 balance,
        long signedRegisterEpoch,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(balance);
        // Only an open TRY row whose epoch is strictly below the signed epoch can qualify; an
        // equal or higher epoch returns false. Version and amount are not compared with anything
        // here.
        if (!balance.IsOpen ||
            balance.RegisterEpoch >= signedRegisterEpoch ||
            !string.Equals(balance.CurrencyCode, "TRY", StringComparison.Ordinal))
        {
            return false;
        }

        // The projection is copied into a balance row. The null-forgiving operators let possibly
        // null last-movement fields through, and HasExactHistoricalTailAsync tests each of them
        // for null itself.
        return await HasExactHistoricalTailAsync(
                connection,
                transaction,
                new CashBalanceRow(
                    balance.BusinessId,
                    balance.NodeId,
                    balance.CashShiftStableSyncId,
                    balance.RegisterStableSyncId,
                    balance.RegisterEpoch,
                    balance.CashShiftVersion,
                    balance.ExpectedClosingAmount,
                    balance.CurrencyCode,
                    balance.IsOpen,
                    balance.LastOperationId!,
                    balance.LastPaymentStableSyncId!,
                    balance.LastOrderStableSyncId!,
                    balance.LastReceiptId!,
                    balance.LastLocalSequence,
                    balance.LastResultSha256!,
                    balance.UpdatedAtUtc),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The open shift of this node's own cash book. Its state is that of the stored balance row
    /// when one exists, else the opening amount at version 1, the same basis the cash book builds
    /// its view on.
    /// </summary>
    private async Task<LocalCashShiftState> ReadLocalCashShiftStateAsync(
        int businessId,
        string nodeId,
        CancellationToken cancellationToken)
    {
        // Without a cash book the shared empty state is returned: no open shift and an empty
        // closed set.
        if (_localCash is null) return NoLocalCashShift;
        // Closed ids are read even when no shift is open, because ReadCurrentStateAsync uses them
        // to filter seeds and projections.
        var closed = await _localCash
            .ReadClosedShiftIdsAsync(businessId, nodeId, cancellationToken)
            .ConfigureAwait(false);
        var open = await _localCash
            .ReadOpenShiftAsync(businessId, nodeId, cancellationToken)
            .ConfigureAwait(false);
        if (open is null) return new LocalCashShiftState(null, closed);
        var shift = open.Shift;
        await using var connection = await _database
            .OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // A short deferred transaction reads the balance row for the cash book's open shift.
        // Nothing is written.
        await using var transaction = connection.BeginTransaction(deferred: true);
        var balance = await TryReadBalanceAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                shift.ShiftSyncId,
                cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        if (balance is not null)
        {
            // A stored row that is no longer open hides the cash book's open shift. The result
            // then has no open state but keeps the closed set.
            return new LocalCashShiftState(
                balance.IsOpen ? ToCashState(balance, balance.RegisterEpoch) : null,
                closed);
        }

        // Example: a shift opened with 500.00 that has no balance row yet is reported open at
        // version 1 with 500.00 in TRY, under the cash book's register and epoch.
        return new LocalCashShiftState(
            new PosPaymentLocalCurrentCashState(
                shift.RegisterSyncId,
                shift.ShiftSyncId,
                shift.RegisterEpoch,
                1L,
                shift.OpeningAmount,
                "TRY",
                IsOpen: true),
            closed);
    }

    /// <summary>
    /// When the signed snapshot shows the active shift at the same version and amount as the local
    /// balance but under a later fence epoch, the caught-up balance is rebased to that epoch.
    /// Anything else is left for the resolver to judge.
    /// </summary>
    private async Task RefreshAcknowledgedCashBalanceAsync(
        int businessId,
        string nodeId,
        PosCashShiftLifecycleSnapshotPayloadV1 snapshot,
        CancellationToken cancellationToken)
    {
        // Nothing happens unless the snapshot has an active shift and that shift is open.
        if (snapshot.ActiveShift is not { IsOpen: true } active) return;
        InitialCashBalanceBinding binding;
        try
        {
            // The epoch comes from the snapshot's register, not from the active shift. A register
            // epoch ahead of the local row is what makes the row a rebase candidate.
            binding = CreateInitialBalanceBinding(
                businessId,
                nodeId,
                new HybridEdgeCurrentCashShiftState(
                    active.CashShiftStableSyncId,
                    active.RegisterStableSyncId,
                    snapshot.Register.RegisterEpoch,
                    active.Version,
                    active.CurrencyCode,
                    active.ExpectedClosingAmount,
                    IsOpen: true),
                sourceOperationId: null,
                idempotencyKey: null,
                DateTimeOffset.UtcNow);
        }
        catch (ArgumentException)
        {
            // A snapshot whose shift fails validation is skipped without error rather than failing
            // the read. The resolver still receives the same snapshot afterwards.
            return;
        }

        await using var connection = await _database
            .OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // An immediate transaction takes the write lock before the read, so the candidate check
        // and the rebase act on the same row.
        await using var transaction = connection.BeginTransaction(deferred: false);
        var balance = await TryReadBalanceAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                binding.CashShiftStableSyncId,
                cancellationToken)
            .ConfigureAwait(false);
        if (balance is not null &&
            IsCaughtUpFenceRebaseCandidate(balance, binding) &&
            await HasExactHistoricalTailAsync(connection, transaction, balance, cancellationToken)
                .ConfigureAwait(false))
        {
            // RebaseCaughtUpBalanceAsync repeats these checks itself, and it returns early when
            // the row's epoch already matches.
            await RebaseCaughtUpBalanceAsync(connection, transaction, binding, cancellationToken)
                .ConfigureAwait(false);
        }

        // Committed whether or not a rebase ran. With no rebase, nothing was written.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The balance a movement starts from. A missing balance is seeded from the movement's own
    /// prior state only when allowed; a caught-up balance behind the movement's fence epoch is
    /// rebased first. The balance (and, with a resolver, the resolved current state) must then be
    /// exactly the movement's prior state, or the cash revision moved.
    /// </summary>
    private static async Task<CashBalanceRow> PreparePriorBalanceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCurrentCashShiftStateResolver? resolver,
        CashMovementBinding binding,
        bool allowSeedFromPosKernel,
        CancellationToken cancellationToken)
    {
        // The row is read inside the caller's transaction, so the seed, the rebase and the later
        // update all act on one view.
        var balance = await TryReadBalanceAsync(
                connection,
                transaction,
                binding.BusinessId,
                binding.NodeId,
                binding.CashShiftStableSyncId,
                cancellationToken)
            .ConfigureAwait(false);
        if (balance is null)
        {
            // Without seeding allowed, a missing row is a hard failure rather than a revision
            // change.
            if (!allowSeedFromPosKernel)
            {
                throw new InvalidDataException("The local current cash balance is unavailable.");
            }

            // Seeds the row from the movement's prior version and amount, so the prior-balance
            // check below matches a freshly seeded row by construction.
            await EnsureInitialBalanceRowAsync(
                    connection,
                    transaction,
                    CreateInitialBalanceBindingFromPayment(binding),
                    allowAdvancedExisting: false,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        else if (balance.RegisterEpoch < binding.RegisterEpoch)
        {
            // The rebase uses the movement's prior version and amount. A row at any other version
            // or amount makes RebaseCaughtUpBalanceAsync throw InvalidDataException instead of
            // rebasing it.
            await RebaseCaughtUpBalanceAsync(
                    connection,
                    transaction,
                    CreateInitialBalanceBindingFromPayment(binding),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // After a seed or a rebase the local variable is null or stale, so the row is read again
        // before it is compared.
        if (balance is null || balance.RegisterEpoch < binding.RegisterEpoch)
        {
            balance = await TryReadBalanceAsync(
                    connection,
                    transaction,
                    binding.BusinessId,
                    binding.NodeId,
                    binding.CashShiftStableSyncId,
                    cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidDataException("The local current cash balance is unavailable.");
        }

        // A row that differs from the movement's prior state means another change landed first. A
        // distinct revision-changed exception is thrown here instead of InvalidDataException.
        if (!binding.MatchesPriorBalance(balance))
        {
            throw new HybridEdgeLocalCurrentCashRevisionChangedException();
        }

        // With a resolver, the current shift state must also still be open at the prior version
        // and amount. Example: a payment prepared at version 7 with 500.00 fails here when the
        // resolver now reports version 8.
        if (resolver is not null)
        {
            var resolved = await resolver.ResolveFromLocalCurrentAsync(
                    connection,
                    transaction,
                    binding.BusinessId,
                    binding.NodeId,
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
            if (!resolved.IsOpen ||
                resolved.Version != binding.PreviousCashShiftVersion ||
                resolved.ExpectedClosingAmount != binding.PreviousExpectedClosingAmount)
            {
                throw new HybridEdgeLocalCurrentCashRevisionChangedException();
            }
        }

        return balance;
    }

    /// <summary>
    /// Writes the one movement row for an operation. TryReadMovementAsync later finds it by
    /// business, node and source operation id.
    /// </summary>
    private static async Task InsertMovementAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CashMovementBinding binding,
        string? receiptId,
        long localSequence,
        CancellationToken cancellationToken)
    {
        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText =
            """
            INSERT INTO hybrid_edge_local_current_cash_movements (
                business_id, node_id, cash_shift_stable_sync_id, source_operation_id,
                payment_stable_sync_id, order_stable_sync_id, register_stable_sync_id,
                register_epoch, previous_cash_shift_version, resulting_cash_shift_version,
                previous_expected_closing_amount, resulting_expected_closing_amount,
                movement_amount, captured_amount, refund_amount, currency_code, direction,
                idempotency_key, result_sha256, receipt_id, local_sequence, occurred_at_utc)
            VALUES (
                $businessId, $nodeId, $cashShiftStableSyncId, $sourceOperationId,
                $paymentStableSyncId, $orderStableSyncId, $registerStableSyncId,
                $registerEpoch, $previousVersion, $resultingVersion,
                $previousAmount, $resultingAmount,
                $movementAmount, $capturedAmount, $refundAmount, $currencyCode, $direction,
                $idempotencyKey, $resultSha256, $receiptId, $localSequence, $occurredAtUtc);
            """;
        insert.Parameters.AddWithValue("$businessId", binding.BusinessId);
        insert.Parameters.AddWithValue("$nodeId", binding.NodeId);
        insert.Parameters.AddWithValue("$cashShiftStableSyncId", binding.CashShiftStableSyncId);
        insert.Parameters.AddWithValue("$sourceOperationId", binding.OperationId);
        insert.Parameters.AddWithValue("$paymentStableSyncId", binding.PaymentStableSyncId);
        insert.Parameters.AddWithValue("$orderStableSyncId", binding.OrderStableSyncId);
        insert.Parameters.AddWithValue("$registerStableSyncId", binding.RegisterStableSyncId);
        insert.Parameters.AddWithValue("$registerEpoch", binding.RegisterEpoch);
        insert.Parameters.AddWithValue("$previousVersion", binding.PreviousCashShiftVersion);
        insert.Parameters.AddWithValue("$resultingVersion", binding.ResultingCashShiftVersion);
        // All money columns go through FormatMoney, the same text form used for balance rows and
        // for every comparison against them.
        insert.Parameters.AddWithValue("$previousAmount", FormatMoney(binding.PreviousExpectedClosingAmount));
        insert.Parameters.AddWithValue("$resultingAmount", FormatMoney(binding.ResultingExpectedClosingAmount));
        insert.Parameters.AddWithValue("$movementAmount", FormatMoney(binding.MovementAmount));
        insert.Parameters.AddWithValue("$capturedAmount", FormatMoney(binding.CapturedAmount));
        // The refund amount is NULL for a payment inflow, which binds no refund amount, and
        // formatted text otherwise.
        insert.Parameters.AddWithValue(
            "$refundAmount",
            binding.RefundAmount is { } refund ? FormatMoney(refund) : DBNull.Value);
        insert.Parameters.AddWithValue("$currencyCode", binding.CurrencyCode);
        insert.Parameters.AddWithValue("$direction", binding.Direction);
        insert.Parameters.AddWithValue("$idempotencyKey", binding.IdempotencyKey);
        insert.Parameters.AddWithValue("$resultSha256", binding.ResultSha256);
        // A missing receipt id is stored as NULL.
        insert.Parameters.AddWithValue("$receiptId", (object?)receiptId ?? DBNull.Value);
        insert.Parameters.AddWithValue("$localSequence", localSequence);
        insert.Parameters.AddWithValue("$occurredAtUtc", FormatTimestamp(binding.OccurredAtUtc));
        if (await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException("The local current cash movement was not inserted exactly once.");
        }
    }

    /// <summary>
    /// Steps the open balance from the movement's prior version and amount to its resulting ones
    /// and records the movement as the last change. Returns the number of rows changed: 0 when the
    /// stored balance no longer is the prior state.
    /// </summary>
    private static async Task<int> UpdateBalanceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CashMovementBinding binding,
        string? receiptId,
        long localSequence,
        CancellationToken cancellationToken,
        CashBalanceRow priorBalance)
    {
        // Returning 0 here lets the caller report the same failure as a WHERE clause that matched
        // no row.
        if (!binding.MatchesPriorBalance(priorBalance)) return 0;
        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        // The WHERE clause is the guard on the prior state: it names the prior version and amount,
        // so a change made in between leaves no row to match. Example: prior version 7 with 500.00
        // and an outflow of 120.00 sets version 8 and 380.00.
        update.CommandText =
            """
            UPDATE hybrid_edge_local_current_cash_balances
            SET cash_shift_version = $resultingVersion,
                expected_closing_amount = $resultingAmount,
                last_operation_id = $operationId,
                last_payment_stable_sync_id = $paymentStableSyncId,
                last_order_stable_sync_id = $orderStableSyncId,
                last_receipt_id = $receiptId,
                last_local_sequence = $localSequence,
                last_result_sha256 = $resultSha256,
                updated_at_utc = $updatedAtUtc
            WHERE business_id = $businessId
              AND node_id = $nodeId
              AND cash_shift_stable_sync_id = $cashShiftStableSyncId
              AND register_stable_sync_id = $registerStableSyncId
              AND register_epoch = $registerEpoch
              AND cash_shift_version = $previousVersion
              AND expected_closing_amount = $previousAmount
              AND currency_code = $currencyCode
              AND is_open = 1;
            """;
        update.Parameters.AddWithValue("$resultingVersion", binding.ResultingCashShiftVersion);
        update.Parameters.AddWithValue("$resultingAmount", FormatMoney(binding.ResultingExpectedClosingAmount));
        // The last-movement fields written here are what HasExactHistoricalTailAsync later
        // compares against the stored movement row.
        update.Parameters.AddWithValue("$operationId", binding.OperationId);
        update.Parameters.AddWithValue("$paymentStableSyncId", binding.PaymentStableSyncId);
        update.Parameters.AddWithValue("$orderStableSyncId", binding.OrderStableSyncId);
        update.Parameters.AddWithValue("$receiptId", (object?)receiptId ?? DBNull.Value);
        update.Parameters.AddWithValue("$localSequence", localSequence);
        update.Parameters.AddWithValue("$resultSha256", binding.ResultSha256);
        // The updated time is the movement's occurred time in FormatTimestamp form, so it equals
        // the movement's occurred_at_utc text exactly, as the tail check requires.
        update.Parameters.AddWithValue("$updatedAtUtc", FormatTimestamp(binding.OccurredAtUtc));
        update.Parameters.AddWithValue("$businessId", binding.BusinessId);
        update.Parameters.AddWithValue("$nodeId", binding.NodeId);
        update.Parameters.AddWithValue("$cashShiftStableSyncId", binding.CashShiftStableSyncId);
        update.Parameters.AddWithValue("$registerStableSyncId", binding.RegisterStableSyncId);
        update.Parameters.AddWithValue("$registerEpoch", binding.RegisterEpoch);
        update.Parameters.AddWithValue("$previousVersion", binding.PreviousCashShiftVersion);
        update.Parameters.AddWithValue("$previousAmount", FormatMoney(binding.PreviousExpectedClosingAmount));
        update.Parameters.AddWithValue("$currencyCode", binding.CurrencyCode);
        return await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The movement stored for one operation, or null when none is (or the table does not exist
    /// yet).
    /// </summary>
    private static async Task<CashMovementRow?> TryReadMovementAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string operationId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // LIMIT 2 is enough to tell one row from several without reading every duplicate.
        command.CommandText =
            """
            SELECT business_id, node_id, cash_shift_stable_sync_id, source_operation_id,
                   payment_stable_sync_id, order_stable_sync_id, register_stable_sync_id,
                   register_epoch, previous_cash_shift_version, resulting_cash_shift_version,
                   previous_expected_closing_amount, resulting_expected_closing_amount,
                   movement_amount, captured_amount, refund_amount, currency_code, direction,
                   idempotency_key, result_sha256, receipt_id, local_sequence, occurred_at_utc
            FROM hybrid_edge_local_current_cash_movements
            WHERE business_id = $businessId
              AND node_id = $nodeId
              AND source_operation_id = $operationId
            LIMIT 2;
            """;
        command.Parameters.AddWithValue("$businessId", businessId);
        command.Parameters.AddWithValue("$nodeId", nodeId);
        command.Parameters.AddWithValue("$operationId", operationId);
        // Only creating the reader is guarded. A missing movements table counts as no movement,
        // while any other SqliteException propagates.
        SqliteDataReader reader;
        try
        {
            reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException exception) when (IsMissingSchema(
                   exception,
                   HybridEdgeLocalCurrentCashMovementMigrationV1.MovementsTableName))
        {
            return null;
        }

        await using (reader)
        {
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) return null;
            // Column order follows the SELECT list. Money columns are parsed with ParseMoney,
            // which throws on unparsable text, and refund_amount is the only column tested for
            // NULL.
            var movement = new CashMovementRow(
                reader.GetInt32(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetString(6),
                reader.GetInt64(7),
                reader.GetInt64(8),
                reader.GetInt64(9),
                ParseMoney(reader.GetString(10)),
                ParseMoney(reader.GetString(11)),
                ParseMoney(reader.GetString(12)),
                ParseMoney(reader.GetString(13)),
                reader.IsDBNull(14) ? null : ParseMoney(reader.GetString(14)),
                reader.GetString(15),
                reader.GetString(16),
                reader.GetString(17),
                reader.GetString(18),
                reader.GetString(19),
                reader.GetInt64(20),
                reader.GetString(21));
            // A second row for the same operation id throws rather than letting one of the rows be
            // picked.
            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidDataException("The local current cash movement is not unique.");
            }

            return movement;
        }
    }

    /// <summary>
    /// One balance row from the current reader position, or null when a required column is empty
    /// or a stored amount does not parse.
    /// </summary>
    private static CashBalanceRow? TryCreateBalanceRow(SqliteDataReader reader)
    {
        // Columns 0 to 8 (business, node, shift, register, epoch, version, amount, currency, open
        // flag) must all be present, as must column 15, the updated time.
        for (var ordinal = 0; ordinal <= 8; ordinal++)
        {
            if (reader.IsDBNull(ordinal)) return null;
        }

        // Unlike ParseMoney, an amount that does not parse returns null here instead of throwing.
        if (reader.IsDBNull(15) ||
            !decimal.TryParse(
                reader.GetString(6),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out var expectedClosingAmount))
        {
            return null;
        }

        // Any non-zero open flag counts as open. The last-movement columns may be NULL and are
        // passed on as null.
        return new CashBalanceRow(
            reader.GetInt32(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetInt64(4),
            reader.GetInt64(5),
            expectedClosingAmount,
            reader.GetString(7),
            reader.GetInt64(8) != 0,
            reader.IsDBNull(9) ? null! : reader.GetString(9),
            reader.IsDBNull(10) ? null! : reader.GetString(10),
            reader.IsDBNull(11) ? null! : reader.GetString(11),
            reader.IsDBNull(12) ? null! : reader.GetString(12),
            reader.IsDBNull(13) ? null : reader.GetInt64(13),
            reader.IsDBNull(14) ? null! : reader.GetString(14),
            reader.GetString(15));
    }

    /// <summary>
    /// Matches a missing balances table in the same way as the movements check above.
    /// </summary>
    private static bool IsMissingBalanceSchema(SqliteException exception) =>
        IsMissingSchema(exception, HybridEdgeLocalCurrentCashMovementMigrationV1.BalancesTableName);

    /// <summary>
    /// Error code 1 is SQLite's generic error, so the message must also name the table. A missing
    /// table with another name is not treated as missing schema.
    /// </summary>
    private static bool IsMissingSchema(SqliteException exception, string tableName) =>
        exception.SqliteErrorCode == 1 &&
        exception.Message.Contains("no such table: " + tableName, StringComparison.Ordinal);

    /// <summary>
    /// The epoch is a parameter so that ReadAsync can report a caught-up row at the claim's epoch
    /// without writing to the row.
    /// </summary>
    private static PosPaymentLocalCurrentCashState ToCashState(CashBalanceRow balance, long registerEpoch) =>
        new(
            balance.RegisterStableSyncId,
            balance.CashShiftStableSyncId,
            registerEpoch,
            balance.CashShiftVersion,
            balance.ExpectedClosingAmount,
            balance.CurrencyCode,
            balance.IsOpen);

    /// <summary>
    /// Mirrors the reversal binding for a payment: one executed inflow of the captured amount from
    /// the cash state the input carried.
    /// </summary>
    private static bool TryCreatePaymentBinding(
        PosPaymentCreateLocalCurrentInput input,
        PosPaymentCreateResult result,
        PosCashMovementIntent movement,
        out CashMovementBinding? binding)
    {
        binding = null;
        // IsDefault is tested before Length, since reading Length of a default immutable array
        // throws.
        if (input.Context is not PosKernelExecutionContext context ||
            input.Command is not PosPaymentCreateCommand command ||
            input.PaymentType is not PosPaymentTypePolicySnapshot paymentType ||
            input.CashState is not PosPaymentLocalCurrentCashState cash ||
            result.Disposition != PosPaymentCreateDisposition.Accepted ||
            result.CashMovementIntents.IsDefault ||
            result.CashMovementIntents.Length != 1 ||
            !result.CashMovementIntents[0].Equals(movement))
        {
            return false;
        }

        // Example: a drawer at 380.00 taking in 120.00 must result in exactly 500.00. With
        // two-decimal inputs the rounding leaves the sum unchanged.
        var resultingExpectedClosingAmount = decimal.Round(
            cash.ExpectedClosingAmount + movement.Amount,
            2,
            MidpointRounding.AwayFromZero);
        // The courier-collection kind is passed to the drawer test as its second argument, while
        // the reversal path always passes false. The resulting amount must itself be valid money,
        // so a drawer at 9,999,950.00 taking in 100.00 is refused for passing 9,999,999.99.
        if (!PosPaymentDrawerImpact.EntersDrawer(
                paymentType.AffectsCashDrawer,
                input.CommandKind == PosPaymentCreateLocalCurrentCommandKind.CourierCollection) ||
            context.BusinessId <= 0 ||
            !HasCanonicalBoundedIdentity(context.NodeId, 128) ||
            !IsCanonicalStableId(context.OperationId) ||
            !HasCanonicalIdempotencyKey(context.IdempotencyKey) ||
            !IsUtc(context.CreatedAtUtc) ||
            input.CurrentRevision != input.ExpectedCurrentRevision ||
            !IsLowercaseSha256(result.ResultSha256) ||
            !HasValidCashState(cash) ||
            !IsValidMoney(movement.Amount) ||
            movement.Amount <= decimal.Zero ||
            movement.Amount != result.CapturedAmount ||
            !IsCanonicalStableId(movement.PaymentStableSyncId) ||
            !IsCanonicalStableId(movement.OrderStableSyncId) ||
            !string.Equals(movement.PaymentStableSyncId, command.PaymentStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(movement.PaymentStableSyncId, result.PaymentStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(movement.OrderStableSyncId, command.OrderStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(movement.RegisterStableSyncId, cash.RegisterStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(movement.CashShiftStableSyncId, cash.CashShiftStableSyncId, StringComparison.Ordinal) ||
            movement.RegisterEpoch != cash.RegisterEpoch ||
            movement.PreviousVersion != cash.CashShiftVersion ||
            movement.ResultingVersion != movement.PreviousVersion + 1L ||
            movement.PreviousExpectedClosingAmount != cash.ExpectedClosingAmount ||
            movement.ResultingExpectedClosingAmount != resultingExpectedClosingAmount ||
            !IsValidMoney(movement.ResultingExpectedClosingAmount) ||
            !string.Equals(movement.CurrencyCode, command.CurrencyCode, StringComparison.Ordinal) ||
            !string.Equals(movement.CurrencyCode, cash.CurrencyCode, StringComparison.Ordinal) ||
            !string.Equals(movement.Direction, "Inflow", StringComparison.Ordinal) ||
            movement.OccurredAtUtc != context.CreatedAtUtc)
        {
            return false;
        }

        // Movement and captured amounts are both the movement amount, which the checks above made
        // equal to the kernel's captured amount. The refund amount is null for an inflow.
        binding = new CashMovementBinding(
            context.BusinessId,
            context.NodeId,
            context.OperationId,
            context.IdempotencyKey,
            movement.PaymentStableSyncId,
            movement.OrderStableSyncId,
            movement.RegisterStableSyncId,
            movement.CashShiftStableSyncId,
            movement.RegisterEpoch,
            movement.PreviousVersion,
            movement.ResultingVersion,
            movement.PreviousExpectedClosingAmount,
            movement.ResultingExpectedClosingAmount,
            movement.Amount,
            movement.Amount,
            null,
            movement.CurrencyCode,
            movement.Direction,
            result.ResultSha256,
            movement.OccurredAtUtc,
            input.ExpectedCurrentRevision);
        return true;
    }

    /// <summary>
    /// The reversal's kernel context and actor must name one authenticated, permitted user on
    /// this business, node and device, with a canonical operation and idempotency key.
    /// </summary>
    private static bool HasValidReversalContextAndActor(
        PosKernelExecutionContext context,
        PosPaymentReversalLocalCurrentActor actor) =>
        context.BusinessId > 0 &&
        actor.BusinessId == context.BusinessId &&
        HasCanonicalBoundedIdentity(context.NodeId, 128) &&
        string.Equals(actor.NodeId, context.NodeId, StringComparison.Ordinal) &&
        HasCanonicalBoundedIdentity(context.DeviceId, 128) &&
        string.Equals(actor.DeviceId, context.DeviceId, StringComparison.Ordinal) &&
        HasCanonicalBoundedIdentity(context.UserId, 128) &&
        string.Equals(actor.UserId, context.UserId, StringComparison.Ordinal) &&
        actor.IsAuthenticated &&
        actor.IsReversalPermissionVerified &&
        IsCanonicalStableId(context.OperationId) &&
        HasCanonicalIdempotencyKey(context.IdempotencyKey) &&
        IsUtc(context.CreatedAtUtc);

    /// <summary>
    /// An open TRY drawer with canonical ids, a valid amount, and an epoch and version that can
    /// still be stepped.
    /// </summary>
    private static bool HasValidCashState(PosPaymentLocalCurrentCashState cash) =>
        cash.IsOpen &&
        IsCanonicalStableId(cash.RegisterStableSyncId) &&
        IsCanonicalStableId(cash.CashShiftStableSyncId) &&
        cash.RegisterEpoch is > 0L and < long.MaxValue &&
        cash.CashShiftVersion is > 0L and < long.MaxValue &&
        IsValidMoney(cash.ExpectedClosingAmount) &&
        string.Equals(cash.CurrencyCode, "TRY", StringComparison.Ordinal);

    /// <summary>
    /// Non-empty GUIDs in lowercase "D" form only.
    /// </summary>
    private static bool IsCanonicalStableId([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? value) =>
        value is not null &&
        Guid.TryParseExact(value, "D", out var parsed) &&
        parsed != Guid.Empty &&
        string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Non-empty, at most maximumLength characters, no leading or trailing whitespace and no
    /// control characters; for example " node-1" fails the trim comparison.
    /// </summary>
    private static bool HasCanonicalBoundedIdentity(string? value, int maximumLength) =>
        value is { Length: > 0 } &&
        value.Length <= maximumLength &&
        !string.IsNullOrWhiteSpace(value) &&
        string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
        !value.Any(char.IsControl);

    /// <summary>
    /// 1 to 160 characters, starting with a letter or digit, then letters, digits and - _ . : ~.
    /// </summary>
    private static bool HasCanonicalIdempotencyKey(string? value) =>
        value is { Length: > 0 and <= 160 } &&
        char.IsAsciiLetterOrDigit(value[0]) &&
        value.All(character => char.IsAsciiLetterOrDigit(character) ||
                               character is '-' or '_' or '.' or ':' or '~');

    /// <summary>
    /// Exactly 64 lowercase hex characters. A digest containing uppercase 'A' to 'F' is refused.
    /// </summary>
    private static bool IsLowercaseSha256([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? value) =>
        value is { Length: 64 } &&
        value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// 0 to MaximumCashAmount with at most two decimal places (the scale, not the value, counts:
    /// 1.500 is refused).
    /// </summary>
    private static bool IsValidMoney(decimal value) =>
        value >= decimal.Zero &&
        value <= MaximumCashAmount &&
        ((decimal.GetBits(value)[3] >> 16) & 0xFF) <= 2;

    /// <summary>
    /// Amounts are stored as invariant two-decimal text; every comparison against a stored amount
    /// uses this same form.
    /// </summary>
    private static string FormatMoney(decimal value) =>
        value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Throws InvalidDataException on text that does not parse, so a corrupted stored amount fails
    /// the read instead of becoming zero.
    /// </summary>
    private static decimal ParseMoney(string value) =>
        decimal.TryParse(
            value,
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,
            out var amount)
            ? amount
            : throw new InvalidDataException("A stored local current cash amount is invalid.");

    /// <summary>
    /// The round-trip ("O") form at offset zero, the one spelling the cash state resolver accepts.
    /// </summary>
    private static string FormatTimestamp(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);
}
