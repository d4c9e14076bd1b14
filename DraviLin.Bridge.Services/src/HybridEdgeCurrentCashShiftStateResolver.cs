/*
 * Rebuilds the current state of one cash shift (version, expected closing amount and open flag)
 * and rejects any input that does not chain exactly. A seed comes either from a signed lifecycle
 * snapshot through RequireSeed or from a state the caller already holds. The overlay store
 * supplies journal entries and a durable local-current projection, which is a balance head plus
 * cash movements. FoldHistory or FoldDurableLocalCurrent then advance the seed one version at a
 * time, using Fold, FoldMovement and FoldLifecycle for journal entries. Every failed check
 * surfaces as an InvalidDataException built by Invalid, and methods taking a SqliteConnection read
 * through the caller's transaction.
 */
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The folding and validation helpers are static and read no instance state; only the async
/// resolvers and the forwarding methods at the end use the overlay store.
/// </summary>
internal sealed class HybridEdgeCurrentCashShiftStateResolver
{
    /// <summary>
    /// Source of shift history, retired carry, local-current projections and lifecycle resolution;
    /// set once in the constructor and never replaced.
    /// </summary>
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;

    public HybridEdgeCurrentCashShiftStateResolver(
        HybridEdgeAggregateOverlayStoreV2 overlayStore)
    {
        // A null store is rejected here, so no resolver needs its own null check before calling
        // it.
        _overlayStore = overlayStore
            ?? throw new ArgumentNullException(nameof(overlayStore));
    }

    /// <summary>
    /// Validates the signed snapshot into an open seed, reads the shift's history with the seed
    /// version passed as committedCashVersion, and folds it. When historicalVersion is given, the
    /// result is the state at exactly that version rather than the newest one; FoldHistory throws
    /// if that version is not reachable. This overload passes no connection or transaction to the
    /// store.
    /// </summary>
    internal async Task<HybridEdgeCurrentCashShiftState> ResolveAsync(
        int businessId,
        string nodeId,
        PosCashShiftLifecycleSnapshotPayloadV1 snapshot,
        CancellationToken cancellationToken,
        long? historicalVersion = null)
    {
        var seed = RequireSeed(businessId, nodeId, snapshot);
        var history = await _overlayStore
            .ReadCashShiftHistoryAsync(businessId, nodeId, seed.CashShiftStableSyncId, cancellationToken,
                committedCashVersion: seed.Version)
            .ConfigureAwait(false);
        return FoldHistory(
            businessId,
            nodeId,
            seed,
            history.Entries,
            history.LocalCurrent,
            historicalVersion);
    }

    /// <summary>
    /// Continues from a state the caller already holds instead of a snapshot, inside the caller's
    /// transaction. It always returns the newest folded state, because no historicalVersion is
    /// passed. The seed is not revalidated here; FoldHistory and Fold check each step against it.
    /// </summary>
    internal async Task<HybridEdgeCurrentCashShiftState> ResolveFromLocalCurrentAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        HybridEdgeCurrentCashShiftState seed,
        CancellationToken cancellationToken)
    {
        var history = await _overlayStore
            .ReadCashShiftHistoryAsync(
                businessId,
                nodeId,
                seed.CashShiftStableSyncId,
                cancellationToken,
                connection,
                transaction,
                committedCashVersion: seed.Version)
            .ConfigureAwait(false);
        return FoldHistory(
            businessId,
            nodeId,
            seed,
            history.Entries,
            history.LocalCurrent);
    }

    /// <summary>
    /// Same as the first ResolveAsync, but the history read receives the caller's connection and
    /// transaction so it runs within that transaction.
    /// </summary>
    internal async Task<HybridEdgeCurrentCashShiftState> ResolveAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        PosCashShiftLifecycleSnapshotPayloadV1 snapshot,
        CancellationToken cancellationToken,
        long? historicalVersion = null)
    {
        var seed = RequireSeed(businessId, nodeId, snapshot);
        var history = await _overlayStore
            .ReadCashShiftHistoryAsync(
                businessId,
                nodeId,
                seed.CashShiftStableSyncId,
                cancellationToken,
                connection,
                transaction,
                committedCashVersion: seed.Version)
            .ConfigureAwait(false);
        return FoldHistory(
            businessId,
            nodeId,
            seed,
            history.Entries,
            history.LocalCurrent,
            historicalVersion);
    }

    /// <summary>
    /// Advances a known state to exactly expectedVersion using only accepted cash movements. It
    /// merges the shift history with acknowledged retired carry, keeps entries whose resulting
    /// version lies above the seed version and at or below expectedVersion, sorts them and folds
    /// them. Example: seed 5, expected 8, entries 6, 7, 8 give version 8. With only 6 and 8, Fold
    /// throws at 8 because its previous version 7 differs from 6. With only 6 and 7, the fold ends
    /// at 7 and the completeness check throws.
    /// </summary>
    internal async Task<HybridEdgeCurrentCashShiftState>
        ResolveAcceptedMovementSuffixAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        HybridEdgeCurrentCashShiftState seed,
        long expectedVersion,
        CancellationToken cancellationToken)
    {
        // Unlike the other history reads, this one passes no committedCashVersion; entries outside
        // the wanted range are removed by the version filter below.
        var history = await _overlayStore
            .ReadCashShiftHistoryAsync(
                businessId,
                nodeId,
                seed.CashShiftStableSyncId,
                cancellationToken,
                connection,
                transaction)
            .ConfigureAwait(false);
        // Retired carry is read for the same shift between the seed version and expectedVersion,
        // so both sources can contribute versions to the gap.
        var retiredCarry = await _overlayStore
            .ReadAcknowledgedRetiredCashCarryAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                seed.CashShiftStableSyncId,
                seed.Version,
                expectedVersion,
                cancellationToken)
            .ConfigureAwait(false);
        var entries = history.Entries
            .Concat(retiredCarry)
            .Where(value => value.ResultingAggregateVersion > seed.Version
                && value.ResultingAggregateVersion <= expectedVersion)
            .OrderBy(value => value.ResultingAggregateVersion)
            .ToArray();
        // A lifecycle entry anywhere in the gap, or one version supplied by both sources, rejects
        // the whole suffix. Without this check Fold would silently skip the second copy of a
        // repeated version.
        if (entries.Any(value => value.PayloadKind != "pos-cash-movement-v1")
            || entries.Select(value => value.ResultingAggregateVersion)
                .Distinct()
                .Count() != entries.Length)
        {
            throw Invalid(
                "The cash projection gap is not an exact accepted movement suffix.");
        }
        // Fold throws on a hole inside the range but not on a missing tail, so the final version
        // is compared separately.
        var final = Fold(seed, entries);
        if (final.Version != expectedVersion)
        {
            throw Invalid("The accepted cash suffix is incomplete.");
        }
        return final;
    }

    /// <summary>
    /// Brings a fence-checked aggregate state up to the durable local-current balance. The lease
    /// and fence are validated first. The state must then be open and carry canonical ids equal to
    /// the fence's shift and register ids. It also needs a version from 1 to long.MaxValue - 1, the
    /// fence's register epoch, currency TRY and a valid money amount.
    /// </summary>
    internal async Task<HybridEdgeCurrentCashShiftState>
        ResolveWithDurableLocalCurrentAsync(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCashRegisterFenceStateV2 fence,
        HybridEdgeCurrentCashShiftState aggregateState,
        CancellationToken cancellationToken,
        SqliteConnection? connection = null,
        SqliteTransaction? transaction = null)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(fence);
        ArgumentNullException.ThrowIfNull(aggregateState);
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(lease);
        HybridEdgeOfflineCashRegisterFenceStateContractV2
            .ValidateAgainstLease(fence, lease);
        if (!aggregateState.IsOpen
            || !IsCanonicalStableId(aggregateState.CashShiftStableSyncId)
            || !IsCanonicalStableId(aggregateState.RegisterStableSyncId)
            || aggregateState.Version is <= 0 or long.MaxValue
            || aggregateState.RegisterEpoch != fence.RegisterEpoch
            || !string.Equals(
                aggregateState.CashShiftStableSyncId,
                fence.CashShiftSyncId.ToString("D"),
                StringComparison.Ordinal)
            || !string.Equals(
                aggregateState.RegisterStableSyncId,
                fence.RegisterSyncId.ToString("D"),
                StringComparison.Ordinal)
            || !string.Equals(
                aggregateState.CurrencyCode,
                "TRY",
                StringComparison.Ordinal)
            || !IsMoney(aggregateState.ExpectedClosingAmount))
        {
            throw Invalid("The aggregate cash state does not match the active fence.");
        }
        // A state returned by FoldHistory already has this flag set, so it is returned unchanged
        // and no projection is read for it.
        if (aggregateState.IncludesDurableLocalCurrent)
        {
            return aggregateState;
        }

        // Connection and transaction must be supplied together or not at all; one without the
        // other is rejected.
        if ((connection is null) != (transaction is null))
        {
            throw Invalid("The cash projection requires its caller's complete transaction.");
        }
        // With the caller's transaction the static store read is used; otherwise the instance read
        // runs with no transaction from this class.
        var projection = connection is not null && transaction is not null
            ? await HybridEdgeAggregateOverlayStoreV2
                .TryReadLocalCurrentCashProjectionAsync(
                    connection,
                    transaction,
                    lease.BusinessId,
                    lease.NodeId,
                    aggregateState.CashShiftStableSyncId,
                    cancellationToken)
                .ConfigureAwait(false)
            : await _overlayStore.TryReadLocalCurrentCashProjectionAsync(
                    lease.BusinessId,
                    lease.NodeId,
                    aggregateState.CashShiftStableSyncId,
                    cancellationToken)
                .ConfigureAwait(false);
        // When no projection is stored, the aggregate state is returned as it is.
        return projection is null
            ? aggregateState
            : FoldDurableLocalCurrent(lease, fence, aggregateState, projection);
    }

    /// <summary>
    /// Accepts a snapshot only when it is scoped to exactly this business and node with no branch,
    /// has a single active shift and trusted movement history, and its register is active. The open
    /// shift's register id and currency must match the register's. The version must lie from 1 to
    /// long.MaxValue - 1, leaving room for a checked increment, and the amount must pass IsMoney.
    /// </summary>
    private static HybridEdgeCurrentCashShiftState RequireSeed(
        int businessId,
        string nodeId,
        PosCashShiftLifecycleSnapshotPayloadV1 snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var active = snapshot.ActiveShift;
        if (businessId <= 0
            || string.IsNullOrWhiteSpace(nodeId)
            || snapshot.Scope.BusinessId != businessId
            || snapshot.Scope.BranchId is not null
            || !string.Equals(snapshot.Scope.NodeId, nodeId, StringComparison.Ordinal)
            || snapshot.HasMultipleActiveShifts
            || snapshot.HasUntrustedCashMovementHistory
            || snapshot.Register.IsActive is not true
            || active is null
            || !active.IsOpen
            || !string.Equals(
                active.RegisterStableSyncId,
                snapshot.Register.RegisterStableSyncId,
                StringComparison.Ordinal)
            || !string.Equals(
                active.CurrencyCode,
                snapshot.Register.CurrencyCode,
                StringComparison.Ordinal)
            || active.Version is <= 0 or long.MaxValue
            || !IsMoney(active.ExpectedClosingAmount))
        {
            throw Invalid("The current cash-shift journal state is not exact.");
        }
        // The register epoch comes from the snapshot's register, not from the active shift.
        return new HybridEdgeCurrentCashShiftState(
            active.CashShiftStableSyncId,
            active.RegisterStableSyncId,
            snapshot.Register.RegisterEpoch,
            active.Version,
            active.CurrencyCode,
            active.ExpectedClosingAmount,
            true);
    }

    /// <summary>
    /// Lays journal entries and the local-current projection on top of a seed. It returns the
    /// newest state or, when historicalVersion is set, the state at that version. The projection's
    /// balance head may first move the seed forward. Lifecycle entries and payment movements are
    /// then merged by version and applied in strict +1 steps. A version may appear in both sources
    /// only if both describe the same operation.
    /// </summary>
    internal static HybridEdgeCurrentCashShiftState FoldHistory(
        int businessId,
        string nodeId,
        HybridEdgeCurrentCashShiftState seed,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        HybridEdgeLocalCurrentCashProjectionV1? projection,
        long? historicalVersion = null)
    {
        var balance = projection?.Balance;
        // A balance at the seed's own version must carry the same amount; two amounts for one
        // version means the sources disagree.
        if (balance?.CashShiftVersion == seed.Version
            && balance.ExpectedClosingAmount != seed.ExpectedClosingAmount)
        {
            throw Invalid("The signed cash base disagrees with the same durable version.");
        }
        // Movements at or below the seed version are already reflected in the seed and are
        // dropped.
        var movements = projection is null
            ? Array.Empty<HybridEdgeLocalCurrentCashMovementProjectionV1>()
            : projection.Movements
                .Where(value => value.ResultingCashShiftVersion > seed.Version)
                .ToArray();
        // A balance ahead of the seed is treated as the durable head. It may not fall back to an
        // older register epoch, it is validated against its own epoch, and no movement may lie
        // beyond it.
        if (balance is not null && balance.CashShiftVersion > seed.Version)
        {
            if (balance.RegisterEpoch < seed.RegisterEpoch
                || !HasValidBalance(
                    balance, businessId, nodeId, balance.RegisterEpoch, seed)
                || movements.Any(value =>
                    value.ResultingCashShiftVersion > balance.CashShiftVersion))
            {
                throw Invalid("The durable cash head does not match its authorized scope.");
            }
            // SingleOrDefault throws if two movements end at the head version, so a duplicate head
            // never reaches the binding check.
            var head = movements.SingleOrDefault(value =>
                value.ResultingCashShiftVersion == balance.CashShiftVersion);
            // A head with no last-movement fields needs no matching movement. Once any of those
            // fields is set, the movement ending at the head version must exist and be valid. It
            // must also agree field by field, including its OccurredAtUtc against the balance's
            // UpdatedAtUtc.
            if (!(balance.LastOperationId is null
                    && balance.LastPaymentStableSyncId is null
                    && balance.LastOrderStableSyncId is null
                    && balance.LastReceiptId is null
                    && balance.LastLocalSequence is null
                    && balance.LastResultSha256 is null)
                && (head is null
                    || !HasValidMovement(
                        head, businessId, nodeId, balance.RegisterEpoch, seed)
                    || head.ResultingExpectedClosingAmount
                        != balance.ExpectedClosingAmount
                    || head.SourceOperationId != balance.LastOperationId
                    || head.PaymentStableSyncId != balance.LastPaymentStableSyncId
                    || head.OrderStableSyncId != balance.LastOrderStableSyncId
                    || head.ReceiptId != balance.LastReceiptId
                    || head.LocalSequence != balance.LastLocalSequence
                    || head.ResultSha256 != balance.LastResultSha256
                    || head.OccurredAtUtc != balance.UpdatedAtUtc))
            {
                throw Invalid("The durable cash head does not bind its immutable movement.");
            }
            // For the newest state, the head replaces the seed and the movements it covers are
            // dropped. Example: seed 10 at 100.00 and head 12 at 130.00 with movements 11 and 12
            // make the seed 12 at 130.00, so only lifecycle entries above 12 remain. With
            // historicalVersion 11, the seed stays at 10 and movement 11 is replayed in the loop
            // instead.
            if (historicalVersion is null)
            {
                seed = seed with
                {
                    RegisterEpoch = balance.RegisterEpoch,
                    Version = balance.CashShiftVersion,
                    ExpectedClosingAmount = balance.ExpectedClosingAmount
                };
                movements = Array.Empty<HybridEdgeLocalCurrentCashMovementProjectionV1>();
            }
        }
        else if (movements.Length != 0)
        {
            // Reached when there is no head ahead of the seed; any remaining movement above the
            // seed then has no durable balance to end at.
            throw Invalid("The cash movement history exceeds its durable head.");
        }
        var current = seed;
        // historical starts as the seed when the requested version is the seed's own, so that
        // request succeeds without applying any step.
        var historical = historicalVersion == seed.Version ? seed : null;
        // Filtering uses the seed after any move to the head, so entries the head already covers
        // are skipped. ToDictionary throws if two entries share a resulting version.
        var lifecycle = entries
            .Where(value => value.ResultingAggregateVersion > seed.Version)
            .ToDictionary(value => value.ResultingAggregateVersion);
        var payment = movements.ToDictionary(value => value.ResultingCashShiftVersion);
        // Versions from both sources are merged, deduplicated and sorted ascending. When
        // historicalVersion is set, versions past it are never applied.
        foreach (var version in lifecycle.Keys.Concat(payment.Keys).Distinct().Order()
            .Where(version => historicalVersion is null || version <= historicalVersion))
        {
            // Each version must be exactly one above the current one, and checked arithmetic turns
            // an overflow into an exception. Example: current 10 with next key 12 throws for the
            // missing 11.
            if (version != checked(current.Version + 1L))
            {
                throw Invalid("The combined local cash history contains a version gap.");
            }
            HybridEdgeCurrentCashShiftState? lifecycleState = null;
            HybridEdgeAggregateOverlayEntryV2? lifecycleEntry = null;
            if (lifecycle.TryGetValue(version, out var lifecycleOutcome))
            {
                lifecycleEntry = lifecycleOutcome;
                // A lifecycle entry goes through Fold, which checks its previous version,
                // aggregate type and aggregate id before applying it.
                lifecycleState = Fold(current, [lifecycleOutcome]);
            }
            HybridEdgeCurrentCashShiftState? paymentState = null;
            HybridEdgeLocalCurrentCashMovementProjectionV1? movement = null;
            if (payment.TryGetValue(version, out var movementOutcome))
            {
                movement = movementOutcome;
                // A payment movement must follow an open state and match the scope at the seed's
                // register epoch. It must also continue exactly from the current version and
                // amount.
                if (!current.IsOpen
                    || !HasValidMovement(
                        movement,
                        businessId,
                        nodeId,
                        seed.RegisterEpoch,
                        current)
                    || movement.PreviousCashShiftVersion != current.Version
                    || movement.PreviousExpectedClosingAmount
                        != current.ExpectedClosingAmount)
                {
                    throw Invalid(
                        "The payment movement does not follow the current local cash state.");
                }
                paymentState = current with
                {
                    Version = version,
                    ExpectedClosingAmount = movement.ResultingExpectedClosingAmount
                };
            }
            // A version found in both sources is allowed only when both results are equal as
            // records and name the same operation id, result hash, receipt and local sequence.
            if (lifecycleState is not null && paymentState is not null)
            {
                if (lifecycleState != paymentState
                    || lifecycleEntry!.OperationId != movement!.SourceOperationId
                    || lifecycleEntry.ResultSha256 != movement.ResultSha256
                    || lifecycleEntry.ReceiptId != movement.ReceiptId
                    || lifecycleEntry.LocalSequence != movement.LocalSequence)
                {
                    throw Invalid(
                        "Two different cash operations claim the same local version.");
                }
            }
            // The lifecycle result is preferred; when both results exist they have just been shown
            // equal.
            current = lifecycleState ?? paymentState
                ?? throw Invalid("The current cash-shift journal state is not exact.");
            if (current.Version == historicalVersion)
            {
                historical = current;
            }
        }
        // A historicalVersion below the seed or above the last applied version is never reached,
        // so such a request throws.
        if (historicalVersion is not null)
        {
            return historical
                ?? throw Invalid("The prior cash version is not retained.");
        }
        // The newest state is flagged as including the local-current projection;
        // ResolveWithDurableLocalCurrentAsync returns a state with this flag unchanged.
        return current with { IncludesDurableLocalCurrent = true };
    }

    /// <summary>
    /// Applies journal entries in the given order. An entry at or below the current version is
    /// skipped silently, so a repeated version is ignored, while out-of-order entries fail the
    /// previous-version check. Every other entry must continue from the current version on the same
    /// cash-shift aggregate and is dispatched on its payload kind.
    /// </summary>
    private static HybridEdgeCurrentCashShiftState Fold(
        HybridEdgeCurrentCashShiftState seed,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries)
    {
        var current = seed;
        foreach (var entry in entries)
        {
            if (entry.ResultingAggregateVersion <= current.Version)
            {
                continue;
            }
            if (entry.PreviousAggregateVersion != current.Version
                || !string.Equals(
                    entry.AggregateType, "cash-shift", StringComparison.Ordinal)
                || !string.Equals(
                    entry.AggregateId,
                    current.CashShiftStableSyncId,
                    StringComparison.Ordinal))
            {
                throw Invalid(
                    "The current cash-shift journal state is not exact.");
            }
            current = entry.PayloadKind switch
            {
                "pos-cash-movement-v1" => FoldMovement(entry, current),
                "pos-cash-shift-lifecycle-v1" => FoldLifecycle(entry, current),
                _ => throw Invalid(
                    "The current cash-shift journal state is not exact.")
            };
        }
        return current;
    }

    /// <summary>
    /// Accepts only the four listed command types, and only on an open shift. The parsed payload
    /// must step the version by exactly one and name the same shift, register and currency. It must
    /// also start from the current expected amount and end on a valid money amount.
    /// </summary>
    private static HybridEdgeCurrentCashShiftState FoldMovement(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeCurrentCashShiftState state)
    {
        if (!state.IsOpen
            || entry.CommandType is not ("cash-movement.created"
                or "payment.cash-created" or "payment.reversed" or "payment.refunded"))
        {
            throw Invalid("The current cash-shift journal state is not exact.");
        }
        // The payload buffer is zeroed in the finally block, so it is cleared whether parsing and
        // checks pass or throw.
        var payload = entry.GetCanonicalPayloadJsonUtf8();
        try
        {
            var movement = HybridEdgePosCashMovementOverlayV1.Parse(payload);
            var intent = movement.Intent;
            if (movement.PreviousVersion != state.Version
                || movement.ResultingVersion != checked(state.Version + 1L)
                || !string.Equals(
                    intent.CashShiftStableSyncId,
                    state.CashShiftStableSyncId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    intent.RegisterStableSyncId,
                    state.RegisterStableSyncId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    intent.CurrencyCode, state.CurrencyCode, StringComparison.Ordinal)
                || intent.PreviousExpectedClosingAmount
                    != state.ExpectedClosingAmount
                || !IsMoney(intent.ResultingExpectedClosingAmount))
            {
                throw Invalid(
                    "The current cash-shift journal state is not exact.");
            }
            return state with
            {
                Version = intent.ResultingVersion,
                ExpectedClosingAmount = intent.ResultingExpectedClosingAmount
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Accepts only a cash-shift.lifecycle command whose parsed intent closes the shift; an intent
    /// with IsOpen true is rejected. The result is closed, so FoldMovement and FoldHistory's
    /// payment check reject any later movement on it.
    /// </summary>
    private static HybridEdgeCurrentCashShiftState FoldLifecycle(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeCurrentCashShiftState state)
    {
        if (entry.CommandType != "cash-shift.lifecycle")
        {
            throw Invalid("The current cash-shift journal state is not exact.");
        }
        // As in FoldMovement, the payload buffer is zeroed on every exit path.
        var payload = entry.GetCanonicalPayloadJsonUtf8();
        try
        {
            var outcome = HybridEdgePosCashShiftLifecycleOverlayV2.Parse(payload);
            var intent = outcome.Intent;
            if (outcome.PreviousVersion != state.Version
                || outcome.ResultingVersion != checked(state.Version + 1L)
                || !string.Equals(
                    intent.CashShiftStableSyncId,
                    state.CashShiftStableSyncId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    intent.RegisterStableSyncId,
                    state.RegisterStableSyncId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    intent.CurrencyCode, state.CurrencyCode, StringComparison.Ordinal)
                || intent.IsOpen
                || !IsMoney(intent.ExpectedClosingAmount))
            {
                throw Invalid(
                    "The current cash-shift journal state is not exact.");
            }
            return state with
            {
                Version = intent.ResultingVersion,
                ExpectedClosingAmount = intent.ExpectedClosingAmount,
                IsOpen = false
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Walks the projection's movements above the aggregate version and requires them to end
    /// exactly at the balance. Example: aggregate 7 at 50.00 and balance 9 at 80.00, with movements
    /// 8 (50.00 to 60.00) and 9 (60.00 to 80.00), give version 9 at 80.00 with movement 9 as the
    /// last binding.
    /// </summary>
    private static HybridEdgeCurrentCashShiftState FoldDurableLocalCurrent(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCashRegisterFenceStateV2 fence,
        HybridEdgeCurrentCashShiftState aggregateState,
        HybridEdgeLocalCurrentCashProjectionV1 projection)
    {
        var balance = projection.Balance;
        // A balance equal in both version and amount returns before any further balance
        // validation.
        if (balance.CashShiftVersion == aggregateState.Version
            && balance.ExpectedClosingAmount == aggregateState.ExpectedClosingAmount)
        {
            return aggregateState;
        }
        // The message reports which scope parts matched as booleans plus the two versions, without
        // printing the identifiers themselves.
        if (!HasValidBalance(balance, lease, fence, aggregateState))
        {
            throw Invalid(
                "The local-current cash balance does not match the active fence. "
                + $"BusinessMatches={balance.BusinessId == lease.BusinessId}, "
                + $"NodeMatches={string.Equals(balance.NodeId, lease.NodeId, StringComparison.Ordinal)}, "
                + $"ShiftMatches={string.Equals(balance.CashShiftStableSyncId, aggregateState.CashShiftStableSyncId, StringComparison.Ordinal)}, "
                + $"RegisterMatches={string.Equals(balance.RegisterStableSyncId, aggregateState.RegisterStableSyncId, StringComparison.Ordinal)}, "
                + $"EpochMatches={balance.RegisterEpoch == fence.RegisterEpoch}, "
                + $"BalanceVersion={balance.CashShiftVersion}, "
                + $"AggregateVersion={aggregateState.Version}.");
        }

        var version = aggregateState.Version;
        var expectedClosingAmount = aggregateState.ExpectedClosingAmount;
        HybridEdgeLocalCurrentCashMovementProjectionV1? last = null;
        // Movements are taken in the order the projection supplies them; an out-of-order pair
        // fails the previous-version check.
        foreach (var movement in projection.Movements.Where(value =>
            value.ResultingCashShiftVersion > aggregateState.Version))
        {
            if (!HasValidMovement(movement, lease, fence, aggregateState)
                || movement.PreviousCashShiftVersion != version
                || movement.PreviousExpectedClosingAmount
                    != expectedClosingAmount)
            {
                throw Invalid(
                    "The local-current cash movement chain is not exact.");
            }
            version = movement.ResultingCashShiftVersion;
            expectedClosingAmount = movement.ResultingExpectedClosingAmount;
            last = movement;
        }
        // A balance behind the aggregate version, or at that version with a different amount,
        // fails here because no walked chain can reach it.
        if (version != balance.CashShiftVersion
            || expectedClosingAmount != balance.ExpectedClosingAmount)
        {
            throw Invalid(
                "The local-current cash movement chain does not reach its balance.");
        }

        // With no movement walked, the balance may carry no last-movement binding. Otherwise every
        // binding field must match the last movement walked, compared ordinally.
        if (last is null)
        {
            if (balance.LastOperationId is not null
                || balance.LastPaymentStableSyncId is not null
                || balance.LastOrderStableSyncId is not null
                || balance.LastReceiptId is not null
                || balance.LastLocalSequence is not null
                || balance.LastResultSha256 is not null)
            {
                throw Invalid();
            }
        }
        else if (!string.Equals(
                    balance.LastOperationId,
                    last.SourceOperationId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    balance.LastPaymentStableSyncId,
                    last.PaymentStableSyncId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    balance.LastOrderStableSyncId,
                    last.OrderStableSyncId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    balance.LastReceiptId,
                    last.ReceiptId,
                    StringComparison.Ordinal)
                || balance.LastLocalSequence != last.LocalSequence
                || !string.Equals(
                    balance.LastResultSha256,
                    last.ResultSha256,
                    StringComparison.Ordinal)
                || !string.Equals(
                    balance.UpdatedAtUtc,
                    last.OccurredAtUtc,
                    StringComparison.Ordinal))
        {
            throw Invalid(
                "The local-current cash balance has an unexpected last-movement binding.");
        }

        // Only version and amount change. Ids, epoch, open flag and IncludesDurableLocalCurrent
        // stay as the aggregate state had them.
        return aggregateState with
        {
            Version = balance.CashShiftVersion,
            ExpectedClosingAmount = balance.ExpectedClosingAmount
        };
    }

    /// <summary>
    /// Overload that takes business and node from the lease and the register epoch from the fence.
    /// </summary>
    private static bool HasValidBalance(
        HybridEdgeLocalCurrentCashBalanceProjectionV1 balance,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCashRegisterFenceStateV2 fence,
        HybridEdgeCurrentCashShiftState aggregateState) =>
        HasValidBalance(
            balance,
            lease.BusinessId,
            lease.NodeId,
            fence.RegisterEpoch,
            aggregateState);

    /// <summary>
    /// Checks a balance head against the given scope. The six last-movement fields must be all null
    /// or all set. Business, node, shift, register and epoch must match, and the version must lie
    /// from 1 to long.MaxValue - 1. The amount must be money in TRY, the balance open and its
    /// timestamp canonical. When bound, each binding field must also be well formed.
    /// </summary>
    internal static bool HasValidBalance(
        HybridEdgeLocalCurrentCashBalanceProjectionV1 balance,
        int businessId,
        string nodeId,
        long registerEpoch,
        HybridEdgeCurrentCashShiftState aggregateState) =>
        (balance.LastOperationId is null
            && balance.LastPaymentStableSyncId is null
            && balance.LastOrderStableSyncId is null
            && balance.LastReceiptId is null
            && balance.LastLocalSequence is null
            && balance.LastResultSha256 is null
            || (balance.LastOperationId is not null
                && balance.LastPaymentStableSyncId is not null
                && balance.LastOrderStableSyncId is not null
                && balance.LastReceiptId is not null
                && balance.LastLocalSequence is not null
                && balance.LastResultSha256 is not null))
        && balance.BusinessId == businessId
        && string.Equals(balance.NodeId, nodeId, StringComparison.Ordinal)
        && string.Equals(
            balance.CashShiftStableSyncId,
            aggregateState.CashShiftStableSyncId,
            StringComparison.Ordinal)
        && string.Equals(
            balance.RegisterStableSyncId,
            aggregateState.RegisterStableSyncId,
            StringComparison.Ordinal)
        && balance.RegisterEpoch == registerEpoch
        && balance.CashShiftVersion is > 0 and < long.MaxValue
        && IsMoney(balance.ExpectedClosingAmount)
        && string.Equals(balance.CurrencyCode, "TRY", StringComparison.Ordinal)
        && balance.IsOpen
        && IsCanonicalUtcTimestamp(balance.UpdatedAtUtc)
        && (balance.LastOperationId is null
            || (IsCanonicalStableId(balance.LastOperationId)
                && HybridEdgeCashLedgerSourceReferenceV1.IsValid(
                    balance.LastPaymentStableSyncId,
                    balance.LastOperationId!)
                && IsCanonicalStableId(balance.LastOrderStableSyncId)
                && HybridEdgeOperationalReceiptIdV1.IsSupported(balance.LastReceiptId)
                && balance.LastLocalSequence is > 0 and < long.MaxValue
                && IsLowercaseSha256(balance.LastResultSha256)));

    /// <summary>
    /// Overload that takes business and node from the lease and the register epoch from the fence.
    /// </summary>
    private static bool HasValidMovement(
        HybridEdgeLocalCurrentCashMovementProjectionV1 movement,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCashRegisterFenceStateV2 fence,
        HybridEdgeCurrentCashShiftState aggregateState) =>
        HasValidMovement(
            movement,
            lease.BusinessId,
            lease.NodeId,
            fence.RegisterEpoch,
            aggregateState);

    /// <summary>
    /// Validates one movement record: its scope, canonical ids, a +1 version step, positive money
    /// amounts in TRY, and a well-formed key, hash, receipt, sequence and timestamp. The previous
    /// version is range-checked before the +1 comparison, so the addition cannot overflow. For an
    /// Inflow, 100.00 plus 25.50 must give 125.50, with captured equal to the movement. For an
    /// Outflow of 30.00 against captured 50.00, the refund must be 30.00, giving 70.00 from 100.00.
    /// Any other direction fails.
    /// </summary>
    internal static bool HasValidMovement(
        HybridEdgeLocalCurrentCashMovementProjectionV1 movement,
        int businessId,
        string nodeId,
        long registerEpoch,
        HybridEdgeCurrentCashShiftState aggregateState) =>
        movement.BusinessId == businessId
        && string.Equals(movement.NodeId, nodeId, StringComparison.Ordinal)
        && string.Equals(
            movement.CashShiftStableSyncId,
            aggregateState.CashShiftStableSyncId,
            StringComparison.Ordinal)
        && string.Equals(
            movement.RegisterStableSyncId,
            aggregateState.RegisterStableSyncId,
            StringComparison.Ordinal)
        && movement.RegisterEpoch == registerEpoch
        && IsCanonicalStableId(movement.SourceOperationId)
        && HybridEdgeCashLedgerSourceReferenceV1.IsValid(
            movement.PaymentStableSyncId,
            movement.SourceOperationId)
        && IsCanonicalStableId(movement.OrderStableSyncId)
        && movement.PreviousCashShiftVersion is > 0 and < long.MaxValue
        && movement.ResultingCashShiftVersion == movement.PreviousCashShiftVersion + 1
        && movement.ResultingCashShiftVersion is > 0 and < long.MaxValue
        && IsMoney(movement.PreviousExpectedClosingAmount)
        && IsMoney(movement.ResultingExpectedClosingAmount)
        && IsMoney(movement.MovementAmount)
        && movement.MovementAmount > 0m
        && IsMoney(movement.CapturedAmount)
        && movement.CapturedAmount > 0m
        && string.Equals(
            movement.CurrencyCode,
            "TRY",
            StringComparison.Ordinal)
        && IsCanonicalIdempotencyKey(movement.IdempotencyKey)
        && IsLowercaseSha256(movement.ResultSha256)
        && HybridEdgeOperationalReceiptIdV1.IsSupported(movement.ReceiptId)
        && movement.LocalSequence is > 0 and < long.MaxValue
        && IsCanonicalUtcTimestamp(movement.OccurredAtUtc)
        && movement.Direction switch
        {
            "Inflow" => IsCanonicalStableId(movement.PaymentStableSyncId)
                && movement.RefundAmount is null
                && movement.MovementAmount == movement.CapturedAmount
                && movement.ResultingExpectedClosingAmount
                    == decimal.Round(
                        movement.PreviousExpectedClosingAmount
                        + movement.MovementAmount,
                        2,
                        MidpointRounding.AwayFromZero),
            "Outflow" => movement.RefundAmount == movement.MovementAmount
                && movement.MovementAmount <= movement.CapturedAmount
                && movement.PreviousExpectedClosingAmount
                    >= movement.MovementAmount
                && movement.ResultingExpectedClosingAmount
                    == decimal.Round(
                        movement.PreviousExpectedClosingAmount
                        - movement.MovementAmount,
                        2,
                        MidpointRounding.AwayFromZero),
            _ => false
        };

    /// <summary>
    /// Accepts only a non-empty GUID whose text survives a parse and a "D" reformat unchanged, so
    /// uppercase hex or braces fail.
    /// </summary>
    private static bool IsCanonicalStableId(string? value)
    {
        return value is not null
            && Guid.TryParseExact(value, "D", out var parsed)
            && parsed != Guid.Empty
            && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);
    }

    /// <summary>
    /// Allows 1 to 160 ASCII characters that start with a letter or digit and continue with
    /// letters, digits or - . : _ ~.
    /// </summary>
    private static bool IsCanonicalIdempotencyKey(string? value) =>
        value is not null
        && value.Length is > 0 and <= 160
        && char.IsAsciiLetterOrDigit(value[0])
        && value.All(character =>
            char.IsAsciiLetterOrDigit(character)
            || character is '-' or '.' or ':' or '_' or '~');

    /// <summary>
    /// Requires exactly 64 characters of 0-9 and a-f; uppercase hex is rejected.
    /// </summary>
    private static bool IsLowercaseSha256(string? value)
    {
        return value is not null
            && value.Length == 64
            && value.All(character =>
                character is >= 'a' and <= 'f' or >= '0' and <= '9');
    }

    /// <summary>
    /// Requires the round-trip "O" format, a zero offset, a non-default value, and text that
    /// reformats to itself, so any other spelling of the same instant fails.
    /// </summary>
    private static bool IsCanonicalUtcTimestamp(string? value)
    {
        return value is not null
            && DateTimeOffset.TryParseExact(
                value,
                "O",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var parsed)
            && parsed != default
            && parsed.Offset == TimeSpan.Zero
            && string.Equals(
                value,
                parsed.ToString(
                    "O",
                    System.Globalization.CultureInfo.InvariantCulture),
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts 0 to 9,999,999.99 with at most two stored decimal places, read from the scale byte
    /// of the decimal's flags word. Example: 1.20m has scale 2 and passes, while 1.200m has scale 3
    /// and fails despite the same value.
    /// </summary>
    private static bool IsMoney(decimal value)
    {
        return value >= 0m
            && value <= 9_999_999.99m
            && ((decimal.GetBits(value)[3] >> 16) & 0x7f) <= 2;
    }

    /// <summary>
    /// Every failure in this class uses InvalidDataException; the default message is the generic
    /// journal mismatch.
    /// </summary>
    private static InvalidDataException Invalid(
        string message = "The current cash-shift journal state is not exact.") =>
        new(message);

    /// <summary>
    /// Forwards to the overlay store with register set to false. The command's expected aggregate
    /// version is passed only when isExisting is true; otherwise null is passed.
    /// </summary>
    internal Task<PosCashShiftStateSnapshot> ResolveLifecycleAsync(
        HybridEdgeTypedPosCommandV2 command,
        PosCashShiftLifecycleSnapshotPayloadV1 signed,
        CancellationToken cancellationToken,
        SqliteConnection? connection = null,
        SqliteTransaction? transaction = null,
        bool isExisting = false) =>
        _overlayStore.ResolveCashShiftLifecycleStateAsync(
            command,
            signed,
            isExisting ? command.ExpectedAggregateVersion : null,
            cancellationToken,
            connection,
            transaction,
            register: false);

    /// <summary>
    /// Forwards with the shift id formatted in the same hyphenated "D" form that
    /// IsCanonicalStableId accepts.
    /// </summary>
    internal Task<HybridEdgeCurrentCashShiftState> ResolveLocalOpenAsync(
        int businessId,
        string nodeId,
        Guid cashShiftStableSyncId,
        PosCashShiftLifecycleSnapshotPayloadV1 signed,
        CancellationToken cancellationToken) =>
        _overlayStore.ResolveLocalCashShiftStateAsync(
            businessId,
            nodeId,
            cashShiftStableSyncId.ToString("D"),
            signed,
            cancellationToken);

    /// <summary>
    /// Same forward as ResolveLifecycleAsync, but with register set to true and no expected
    /// version.
    /// </summary>
    internal Task<PosCashShiftStateSnapshot> ResolveRegisterOpenPredecessorAsync(
        HybridEdgeTypedPosCommandV2 command,
        PosCashShiftLifecycleSnapshotPayloadV1 signed,
        CancellationToken cancellationToken,
        SqliteConnection? connection = null,
        SqliteTransaction? transaction = null) =>
        _overlayStore.ResolveCashShiftLifecycleStateAsync(
            command,
            signed,
            null,
            cancellationToken,
            connection,
            transaction,
            register: true);
}
