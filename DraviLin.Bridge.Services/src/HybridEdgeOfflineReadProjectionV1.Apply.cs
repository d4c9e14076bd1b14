/*
 * Runs the offline read projection over a fixed set of aggregate overlay entries and discount
 * entries. When a pass throws a restart, it reruns on a fresh worker. A restart can ask to skip a
 * replayed table step, exclude an order, or quarantine an operation root. Apply owns the retry
 * loop and the restart state that builds up across passes. ApplyCore folds operations and
 * discounts in local-sequence order, interleaving local cash movements and payment rows, then runs
 * its completion passes and assembles responses, lineage, tombstones, quarantines and isolations.
 * TryQuarantineBeforeApply decides, before an operation changes the projection, whether its root
 * or one of its aggregates is already quarantined.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts;
using DraviLin.PosKernel;
using DraviLin.Bridge.Utils;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// Returns the result of the first pass that finishes without a restart; null entry lists throw
    /// InvalidOverlay. Each restart kind is retried only within its own limits, and each accepted
    /// restart grows one of the accumulated sets before the pass reruns. A restart that repeats or
    /// exceeds its limit has its inner exception wrapped in InvalidOverlay and thrown.
    /// </summary>
    internal HybridEdgeOfflineReadProjectionResultV1 Apply(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discountEntries,
        CancellationToken cancellationToken = default,
        bool simpleTrust = false,
        HybridEdgeReadFaultIsolationV1? isolationMode = null)
    {
        // Simple trust isolates every fault. An explicit isolation mode overrides the flag. The
        // flag is then recomputed, so AcknowledgedOnly counts as not isolating faults.
        bool isolateFaults = simpleTrust;
        HybridEdgeReadFaultIsolationV1 normalizedIsolation = isolationMode ?? (isolateFaults
            ? HybridEdgeReadFaultIsolationV1.All
            : HybridEdgeReadFaultIsolationV1.None);
        isolateFaults = normalizedIsolation == HybridEdgeReadFaultIsolationV1.All;
        cancellationToken.ThrowIfCancellationRequested();
        if (entries is null || discountEntries is null)
            throw InvalidOverlay();
        // The inputs are copied to immutable arrays once, so every retried pass reads the same
        // entries even if the caller's lists change afterwards.
        ImmutableArray<HybridEdgeAggregateOverlayEntryV2> materializedEntries = entries.ToImmutableArray();
        ImmutableArray<HybridEdgePosOrderDiscountStoredOverlayV2> materializedDiscounts = discountEntries.ToImmutableArray();
        // The exchange atomically resets the flag to 0, so only the first Apply call runs on this
        // instance itself; any later or concurrent call gets a worker built from this instance's
        // stored inputs.
        HybridEdgeOfflineReadProjectionV1 run = Interlocked.Exchange(ref _initialStateAvailable, 0) == 1 ? this : CreateWorker();
        // Keyed by operation id with ordinal comparison; every accepted QuarantineRestart adds its
        // root here, and the whole map is handed to the next pass.
        ImmutableDictionary<string, QuarantineCandidate> quarantineRoots = ImmutableDictionary<string, QuarantineCandidate>.Empty
            .WithComparers(StringComparer.Ordinal);
        // Starts at MaximumQuarantinedRoots and is raised at most once, when the cloud is made
        // owner of acknowledged operations.
        int rootBudget = MaximumQuarantinedRoots;
        bool cloudOwnsAcknowledged = false;
        ImmutableDictionary<string, HybridEdgeOfflineReadIsolationV1> excludedOrders = ImmutableDictionary<string, HybridEdgeOfflineReadIsolationV1>.Empty
            .WithComparers(StringComparer.Ordinal);
        // Operation ids whose replayed table step the next pass must pass over; they reach the
        // worker through a field rather than an ApplyCore argument.
        ImmutableHashSet<string> skippedReplayedTableSteps = ImmutableHashSet<string>.Empty
            .WithComparer(StringComparer.Ordinal);
        while (true)
        {
            try
            {
                run._skippedReplayedTableSteps = skippedReplayedTableSteps;
                return run.ApplyCore(
                    materializedEntries,
                    materializedDiscounts,
                    normalizedIsolation,
                    quarantineRoots,
                    cloudOwnsAcknowledged,
                    excludedOrders,
                    cancellationToken);
            }
            catch (ReplayedTableStepRestart restart) when (!skippedReplayedTableSteps.Contains(restart.OperationId))
            {
                // Below the cap the failing id is added alone. Once Count + 1 reaches
                // MaximumQuarantinedRoots, every id in _replayedCanonicalTableSteps is added as
                // well, so the next pass skips all replayed table steps instead of restarting once
                // per step.
                skippedReplayedTableSteps = skippedReplayedTableSteps.Count + 1 < MaximumQuarantinedRoots
                    ? skippedReplayedTableSteps.Add(restart.OperationId)
                    : skippedReplayedTableSteps.Union(_replayedCanonicalTableSteps).Add(restart.OperationId);
                // Each retry uses a new worker, so whatever the failed pass kept in its own
                // instance fields is dropped.
                run = CreateWorker();
            }
            catch (ReplayedTableStepRestart restart)
            {
                // A restart for an id that is already in the skip set is not retried; its cause is
                // rethrown wrapped in InvalidOverlay.
                throw InvalidOverlay(restart.InnerException);
            }
            catch (OrderIsolationRestart restart)
                when (isolateFaults
                      && excludedOrders.Count < MaximumQuarantinedRoots
                      && !excludedOrders.ContainsKey(restart.Isolation.Subject))
            {
                // The order's isolation record is kept under its subject; the next pass excludes
                // that order, and these records also lead the Isolated list of the result.
                excludedOrders = excludedOrders.Add(restart.Isolation.Subject, restart.Isolation);
                run = CreateWorker();
            }
            catch (OrderIsolationRestart restart)
            {
                // Reached when faults are not fully isolated, the exclusion cap is full, or the
                // same order fails again.
                throw InvalidOverlay(restart.InnerException);
            }
            catch (QuarantineRestart restart)
                when (quarantineRoots.Count < rootBudget
                      && !quarantineRoots.ContainsKey(restart.Root.OperationId))
            {
                // A new root within budget is recorded and the pass reruns, so
                // TryQuarantineBeforeApply can quarantine it before it changes anything.
                quarantineRoots = quarantineRoots.Add(restart.Root.OperationId, restart.Root);
                run = CreateWorker();
            }
            catch (QuarantineRestart restart)
                when (isolateFaults && !cloudOwnsAcknowledged && _bundleType == StockBundle && (
                    restart.Root.TransportState == "acked"
                    || quarantineRoots.Values.Any(root => root.TransportState == "acked")))
            {
                // This is the fallback for stock bundles under full isolation once the budget is
                // spent or a root repeats, provided an acknowledged root is involved. The cloud is
                // declared owner of acknowledged operations, and ApplyCore then skips them. A
                // repeated acknowledged root is replaced by the newer candidate.
                if (restart.Root.TransportState == "acked")
                    quarantineRoots = quarantineRoots.SetItem(restart.Root.OperationId, restart.Root);
                cloudOwnsAcknowledged = true;
                // Acknowledged roots stop counting against the budget: with two acked roots in the
                // map, the budget becomes MaximumQuarantinedRoots + 2. Because
                // cloudOwnsAcknowledged is now true, this branch cannot be taken again.
                rootBudget = quarantineRoots.Values.Count(root => root.TransportState == "acked")
                             + MaximumQuarantinedRoots;
                run = CreateWorker();
            }
            catch (QuarantineRestart restart)
            {
                // Reached when the budget is spent with no acknowledged root involved, or when a
                // root repeats after the cloud already owns acknowledged work.
                throw InvalidOverlay(restart.InnerException);
            }
        }
    }

    /// <summary>
    /// Builds a fresh projection from this instance's stored inputs. Dictionary-backed inputs are
    /// passed as arrays of their values. The trusted kitchen snapshot hash is passed only when the
    /// kitchen snapshot comes from the bridge floor.
    /// </summary>
    private HybridEdgeOfflineReadProjectionV1 CreateWorker() => new(
        _bundleType,
        _source,
        _businessId,
        _nodeId,
        _sourceBaseVersions,
        _localCustomerContacts,
        _localCustomerCreateProvenances,
        _localCustomerCreateDependencies,
        _retainedCurrentOperationalOrders,
        _inventoryLifecycleEvidence,
        _floorOutOfScopeFinancialEvidence.Values.ToArray(),
        _durableLocalCurrentFloorHeads,
        _localOrderCustomerBases,
        _localCashProjections,
        _localPaymentHistory,
        _durableOrderDisplayIdentities.Values.ToArray(),
        _durableLocalOrderNumbers,
        _durableItemReturns.Values.ToArray(),
        _localCourierAssignments.Values.ToArray(),
        _courierUserId,
        _missingOrderNotes,
        _localTableNames,
        _customerAccountTransferredOrders,
        _cloudReconcilesCash,
        _kitchenSnapshotFromBridgeFloor ? _trustedKitchenSnapshotSha256 : null,
        _acknowledgedWithoutCanonicalEffect,
        _tableMoveHistory,
        _simpleTrustTableSteps,
        _replayedCanonicalTableSteps,
        _retiredStockOperations,
        _retiredStockRowsDropped);

    /// <summary>
    /// One complete pass. Validation and stock lifecycle preparation happen before any lineage is
    /// built. It then folds every operation and discount, drains the remaining cash and payment
    /// rows, and runs the completion passes in a fixed order before building the result. Restart
    /// exceptions thrown during the pass end it and are handled by Apply.
    /// </summary>
    private HybridEdgeOfflineReadProjectionResultV1 ApplyCore(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discountEntries,
        HybridEdgeReadFaultIsolationV1 isolation,
        ImmutableDictionary<string, QuarantineCandidate> quarantineRoots,
        bool cloudOwnsAcknowledged,
        ImmutableDictionary<string, HybridEdgeOfflineReadIsolationV1> excludedOrders,
        CancellationToken cancellationToken)
    {
        // The restart state accumulated by Apply is copied into fields that the helpers read
        // during this pass.
        _isolation = isolation;
        _isolateFaults = isolation == HybridEdgeReadFaultIsolationV1.All;
        _quarantineRoots = quarantineRoots;
        _cloudOwnsAcknowledged = cloudOwnsAcknowledged;
        _excludedOrders = excludedOrders;
        ValidateGlobalEntryOrder(entries);
        ValidateDiscountEntries(discountEntries);
        _stockCoveredLifecycleEntries = PrepareStockCoveredLifecycleEntries(entries);
        var lineage = ImmutableArray.CreateBuilder<HybridEdgeOfflineReadLineageV1>();
        AddLocalCustomerCreateLineage(lineage);
        CaptureCloudItemOwnership();
        ReconcileRetainedCurrentOperationalFloorOrders(lineage);
        NoteTableMoveHistory();

        // Each grouped operation, keyed by its first entry, and each discount becomes one fold
        // event on a single timeline. Events are sorted by LocalSequence, with OperationId
        // compared ordinally to break ties.
        var folds = GroupOperations(entries)
            .Select(operation => new FoldEvent(
                operation[0].LocalSequence,
                operation[0].OperationId,
                operation[0].ReceiptId,
                AggregateOperation: operation))
            .Concat(discountEntries.Select(discount => new FoldEvent(
                discount.LocalSequence,
                discount.Payload.OperationId,
                discount.ReceiptId,
                Discount: discount)))
            .OrderBy(value => value.LocalSequence)
            .ThenBy(value => value.OperationId, StringComparer.Ordinal)
            .ToArray();
        ValidateFoldEvents(folds);
        var cashMovements = PrepareLocalCashMovements(entries);
        var paymentRows = PrepareLocalPaymentHistory(entries);
        foreach (FoldEvent fold in folds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Cash movements and payment rows with a lower LocalSequence than the fold are applied
            // first, and an equal sequence waits. A movement at sequence 7 is applied before a
            // fold at 8, but after a fold at 7.
            while (cashMovements.TryPeek(out HybridEdgeLocalCurrentCashMovementProjectionV1? movement)
                   && movement.LocalSequence < fold.LocalSequence)
            {
                ApplyLocalCashMovementIsolated(cashMovements.Dequeue());
            }
            while (paymentRows.TryPeek(out LocalPaymentFold? row)
                   && row.Row.LocalSequence < fold.LocalSequence)
            {
                ApplyLocalPaymentHistoryIsolated(paymentRows.Dequeue(), lineage);
            }
            if (fold.Discount is { } discount)
            {
                // Discounts are projected only into floor bundles, and not at all when the
                // operation was acknowledged without a canonical effect.
                if (_bundleType != FloorBundle
                    || _acknowledgedWithoutCanonicalEffect.Contains(discount.Payload.OperationId))
                {
                    continue;
                }
                // The discount's quarantine candidate covers only the order aggregate it targets.
                var discountCandidate = new QuarantineCandidate(
                    discount.Payload.OperationId,
                    discount.LocalSequence,
                    discount.Payload.CommandType,
                    discount.TransportState,
                    ImmutableCollectionsMarshal.AsImmutableArray(
                    [
                        new AggregateKey("order", discount.Payload.OrderStableSyncId)
                    ]));
                if (TryQuarantineBeforeApply(discountCandidate))
                    continue;
                // An acknowledged discount that is off the floor is recorded as already canonical
                // without being applied.
                if (IsAcknowledgedDiscountOffFloor(discount))
                {
                    lineage.Add(BuildDiscountLineage(discount, "already-canonical"));
                    continue;
                }
                // Taken before ApplyDiscount runs, so the lineage label reflects the state before
                // this discount.
                bool discountAlreadyCanonical = IsDiscountAlreadyCanonical(discount);
                ApplyIsolated(discountCandidate, () => ApplyDiscount(discount));
                lineage.Add(BuildDiscountLineage(
                    discount,
                    discountAlreadyCanonical ? "already-canonical" : "applied"));
                continue;
            }
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> operation = fold.AggregateOperation
                ?? throw InvalidOverlay();
            // Unsupported and invalid operations are quarantined with all of their entries, not
            // only the relevant ones.
            if (_unsupportedOperations.Contains(operation[0].OperationId))
            {
                Quarantine(
                    new QuarantineCandidate(
                        operation[0].OperationId,
                        operation[0].LocalSequence,
                        operation[0].CommandType,
                        operation[0].TransportState,
                        ImmutableCollectionsMarshal.AsImmutableArray(operation
                            .Select(entry => new AggregateKey(entry.AggregateType, entry.AggregateId))
                            .ToArray()))
                    {
                        Entries = operation
                    },
                    "unsupported-local-change");
                continue;
            }
            if (!IsValidOperationBundle(operation))
            {
                Quarantine(
                    new QuarantineCandidate(
                        operation[0].OperationId,
                        operation[0].LocalSequence,
                        operation[0].CommandType,
                        operation[0].TransportState,
                        ImmutableCollectionsMarshal.AsImmutableArray(operation
                            .Select(entry => new AggregateKey(entry.AggregateType, entry.AggregateId))
                            .ToArray()))
                    {
                        Entries = operation
                    },
                    "invalid-local-change");
                continue;
            }
            // Nothing is applied, but the operation's first order entry, if it has one, is still
            // noted as a recorded table change.
            if (_acknowledgedWithoutCanonicalEffect.Contains(operation[0].OperationId))
            {
                HybridEdgeAggregateOverlayEntryV2? skippedOrder = operation
                    .FirstOrDefault(entry => entry.AggregateType == "order");
                if (skippedOrder != null) NoteRecordedTableChange(skippedOrder);
                continue;
            }
            if (_retiredStockOperations.Contains(operation[0].OperationId)
                && IsSettledBySignedSource(operation))
            {
                // The bridge may already have deleted the archived stock entities.
                // Cloud remains the owner of closed history. A locally unsynchronised
                // retired bundle is still replayed below, with missing historical
                // projections as explicit base mismatches rather than silently ignored.
                continue;
            }
            // A fresh unambiguous label command may replay after some later
            // update, but the immutable original must still block a remote
            // claim. Therefore the local claimant must never be isolated or
            // quarantined in this ordinary mode. Only an explicitly captured
            // command group recorded by complete label evidence may run.
            bool skipReplayedTableStep = _replayedCanonicalTableSteps
                .Contains(operation[0].OperationId);
            // A replayed table step that Apply has already put in the skip set after a restart is
            // passed over entirely.
            if (skipReplayedTableStep
                && _skippedReplayedTableSteps.Contains(operation[0].OperationId))
                continue;
            // Only entries accepted by IsRelevant are projected and become the candidate's
            // aggregates; an operation with none leaves no lineage.
            HybridEdgeAggregateOverlayEntryV2[] projectedClaims = operation
                .Where(IsRelevant).ToArray();
            if (projectedClaims.Length == 0)
                continue;
            var candidate = new QuarantineCandidate(
                operation[0].OperationId,
                operation[0].LocalSequence,
                operation[0].CommandType,
                operation[0].TransportState,
                ImmutableCollectionsMarshal.AsImmutableArray(projectedClaims
                    .Select(entry => new AggregateKey(entry.AggregateType, entry.AggregateId))
                    .ToArray()))
            {
                Entries = projectedClaims
            };
            if (TryQuarantineBeforeApply(candidate))
                continue;
            // Once the cloud owns acknowledged work, acknowledged operations are left to it and
            // add no lineage.
            if (cloudOwnsAcknowledged && candidate.TransportState == "acked")
                continue;
            bool alreadyCanonical;
            // A base mismatch found while comparing against canonical state quarantines the
            // operation if IsolatesMismatchOf allows it; other exceptions propagate.
            try
            {
                alreadyCanonical = IsAlreadyCanonical(projectedClaims);
            }
            catch (InvalidDataException exception)
                when (IsolatesMismatchOf(candidate)
                      && HybridEdgeOfflineReadBaseMismatchV1.TryGetReason(exception, out var mismatchReason))
            {
                Quarantine(candidate, mismatchReason);
                continue;
            }
            // Per-operation flags are reset before each apply. The apply step may set them, and
            // the checks below read them to choose between skipping, quarantining and recording
            // lineage.
            _currentOperationReprojected = false;
            _currentOperationOmittedFromFloor = false;
            _currentOperationQuarantineReason = null;
            // Payment aliases are scoped to a single operation, so they are cleared both before
            // and after it.
            _localPaymentAliases.Clear();
            if (skipReplayedTableStep)
            {
                ApplyReplayedTableStep(
                    candidate.OperationId,
                    () => ApplyOperation(projectedClaims, operation));
            }
            else
            {
                ApplyIsolated(candidate, () => ApplyOperation(projectedClaims, operation));
            }
            _localPaymentAliases.Clear();
            // A skipped claimant returns without setting any status variable.
            // It is stale bridge lineage, not new work.
            if (skipReplayedTableStep
                && _currentOperationQuarantineReason is null
                && !_currentOperationOmittedFromFloor)
                continue;
            // An operation that recorded a quarantine reason is quarantined only under full
            // isolation; either way it adds no lineage.
            if (_currentOperationQuarantineReason is { } skippedReason)
            {
                if (_isolateFaults)
                    Quarantine(candidate, skippedReason);
                continue;
            }
            if (_currentOperationOmittedFromFloor)
                continue;
            // The label is already-canonical only if the claims were canonical before applying and
            // the operation was not reprojected while it applied.
            lineage.Add(BuildLineage(
                operation,
                alreadyCanonical && !_currentOperationReprojected
                    ? "already-canonical"
                    : "applied"));
            NoteAppliedLocalOrderWork(projectedClaims);
        }
        // Cash movements and payment rows sequenced after the last fold are applied here, in queue
        // order.
        while (cashMovements.TryDequeue(out HybridEdgeLocalCurrentCashMovementProjectionV1? remaining))
        {
            cancellationToken.ThrowIfCancellationRequested();
            ApplyLocalCashMovementIsolated(remaining);
        }
        while (paymentRows.TryDequeue(out LocalPaymentFold? remainingRow))
        {
            cancellationToken.ThrowIfCancellationRequested();
            ApplyLocalPaymentHistoryIsolated(remainingRow, lineage);
        }
        // The completion passes start only after every fold, cash movement and payment row has
        // been applied.
        ReconcileLocalPaymentHistory();
        AddCanonicalCustomerReadAliases();

        ReconcileDurableLocalCurrentFloorHeads();
        CompleteDeliveryCouriers();
        // The bridge durable queue also carries operational notes, discounts
        // and ordered item adds/removes whose parent row roll-up can be the
        // only local evidence that a row is part of the 200-order delivery
        // window. Finish the complete local queue before any cloud predecessor
        // rebinding. The pass never quarantines a missing original; it only
        // restores the one durable customer root, courier and exact status that
        // can contain the hidden item-only remainder.
        CompleteOperationalDeliveryList();
        // Runs after CompleteOperationalDeliveryList, as the comment above requires, and before
        // the order-number, display, item-return, kitchen and stock passes.
        BindCurrentBoardOrderPredecessors(lineage);
        CompleteWorkflowOrderNumbers();
        CompletePlatformDisplay();
        CompleteWorkflowItemReturns();
        DropWorkflowItemsHeldByAnotherOrder();
        CompleteKitchenEvidenceFromBridgeFloor();
        RefreshPurchaseCatalogStocks();
        // CompleteTableMovedFromLabels owns only authenticated rows in
        // hybrid_edge_table_move_v1.  It deliberately runs after every ordinary
        // replayed order/table-session/open-order operation so its immutable
        // three-way owner proof is the final local read answer.  No Guid order
        // still exposes tableScoped/tableMoved, and no Guid source/target table
        // list/session still publishes a stale occupant or environmentNo.
        CompleteTableMovedFromLabels();
        // Each response body is rewritten by ProjectCashMovementPage and serialized again. Lineage
        // is sorted by LocalSequence, then OperationId, and tombstones by LocalSequence,
        // EntityType and StableId, with strings compared ordinally.
        var result = new HybridEdgeOfflineReadProjectionResultV1(
            Responses.Values.Select(response => new HybridEdgeOperationalReadResponse(
                    response.RequestKey,
                    response.Status,
                    response.Headers,
                    SerializeNode(ProjectCashMovementPage(response))))
                .ToImmutableArray(),
            lineage.ToImmutable()
                .OrderBy(value => value.LocalSequence)
                .ThenBy(value => value.OperationId, StringComparer.Ordinal)
                .ToImmutableArray(),
            _state.Tombstones.OrderBy(value => value.LocalSequence)
                .ThenBy(value => value.EntityType, StringComparer.Ordinal)
                .ThenBy(value => value.StableId, StringComparer.Ordinal)
                .ToImmutableArray())
        {
            Quarantined = _quarantined.ToImmutable(),
            CloudOwnsAcknowledged = _cloudOwnsAcknowledged
        };
        // Isolations are listed in three groups: first excluded orders sorted by subject, then
        // isolations recorded during the pass in recording order, then one shared-table entry per
        // key in ascending order. The shared-table key is formatted with the invariant culture.
        var isolated = new List<HybridEdgeOfflineReadIsolationV1>();
        isolated.AddRange(_excludedOrders.Values.OrderBy(value => value.Subject, StringComparer.Ordinal));
        isolated.AddRange(_isolated);
        isolated.AddRange(_sharedTables.OrderBy(value => value.Key).Select(value =>
            new HybridEdgeOfflineReadIsolationV1(
                "shared-table",
                value.Key.ToString(CultureInfo.InvariantCulture),
                value.Value)));
        return result with { Isolated = ImmutableCollectionsMarshal.AsImmutableArray(isolated.ToArray()) };
    }

    /// <summary>
    /// Wraps the failure in an OrderIsolationRestart whose record holds the kind, the order's
    /// stable sync id and a description of the failure. Apply uses the subject to exclude the order
    /// on the next pass.
    /// </summary>
    private static OrderIsolationRestart IsolateOrder(string kind, string orderStableSyncId, Exception failure) =>
        new(new HybridEdgeOfflineReadIsolationV1(
            kind,
            orderStableSyncId,
            DescribeIsolationFailure(failure)), failure);

    /// <summary>
    /// Prefers the base-mismatch reason carried by an InvalidDataException; any other failure is
    /// described by its exception type name, for example FormatException.
    /// </summary>
    private static string DescribeIsolationFailure(Exception failure)
    {
        return failure is InvalidDataException invalidData
               && HybridEdgeOfflineReadBaseMismatchV1.TryGetReason(invalidData, out string? reason)
            ? reason!
            : failure.GetType().Name;
    }

    /// <summary>
    /// True only under full isolation and only for the five listed exception types; any other
    /// exception, such as a cancellation, does not count as an order isolation failure.
    /// </summary>
    private bool IsOrderIsolationFailure(Exception exception) =>
        _isolateFaults
        && exception is InvalidDataException
            or InvalidOperationException
            or FormatException
            or JsonException
            or OverflowException;

    /// <summary>
    /// Ordinal lookup in the exclusions that Apply accumulated from earlier restarts.
    /// </summary>
    private bool IsExcludedOrder(string orderStableSyncId) =>
        _excludedOrders.ContainsKey(orderStableSyncId);

    /// <summary>
    /// A fresh complete root quarantines its whole local graph before the first byte of
    /// the projection changes. Existing independent roots are untouched. An existing root
    /// returns false so its complete original row set replays as the stable root reason.
    /// </summary>
    private bool TryQuarantineBeforeApply(QuarantineCandidate candidate)
    {
        // Without full isolation, roots are consulted only in AcknowledgedOnly mode: a matching
        // root is quarantined with its recorded reason, and everything else is applied.
        if (!_isolateFaults)
        {
            if (_isolation == HybridEdgeReadFaultIsolationV1.AcknowledgedOnly
                && _quarantineRoots.TryGetValue(candidate.OperationId, out QuarantineCandidate matchingRoot))
            {
                Quarantine(candidate, matchingRoot.Reason);
                return true;
            }
            return false;
        }
        if (_quarantineRoots.TryGetValue(candidate.OperationId, out QuarantineCandidate? alreadyQuarantined))
        {
            Quarantine(candidate, alreadyQuarantined.Reason);
            return true;
        }
        // Acknowledged operations are not quarantined merely for sharing an aggregate with a
        // quarantined root.
        if (candidate.TransportState == "acked")
            return false;
        // The first aggregate already held by a quarantined root quarantines this candidate as
        // that root's dependant. An operation touching order A after a root that quarantined order
        // A is quarantined with that root named.
        foreach (AggregateKey aggregate in candidate.Aggregates)
        {
            if (_quarantinedAggregates.TryGetValue(aggregate, out string? existingRoot))
            {
                Quarantine(candidate, "depends-on-quarantined-operation", existingRoot);
                return true;
            }
        }
        return false;
    }

}
