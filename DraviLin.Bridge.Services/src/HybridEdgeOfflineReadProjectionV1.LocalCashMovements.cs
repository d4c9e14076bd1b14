/*
 * Repairs the offline read projection's response bodies using local state. It removes table-board
 * items that appear under more than one order, replays local cash-shift movements onto the
 * cash-shift list and active-shift bodies, and validates local payment history before snapshotting
 * it. ChooseItemHolder settles item conflicts by preferring, in turn, orders with applied local
 * work, cloud workflow owners, cloud-listed orders and finally the ordinally smallest id.
 * PrepareLocalCashMovements checks each local cash projection against its balance and returns,
 * ordered by local sequence, the movements the overlay does not already hold.
 * ApplyLocalCashMovement applies them one at a time, each only onto the exact shift version it
 * expects, so the queue order matters.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    private void DropBoardItemsHeldByAnotherOrder()
    {
        // Without a board body holding an orders array there is nothing to reconcile, so the
        // method returns without touching any table.
        var board = TryObjectBody(TableBoardKey);
        if (board is null ||
            board["orders"] is not JsonArray orders)
        {
            return;
        }

        // Flattens every order into one row per item, carrying the owning order and its items
        // array so the item can later be removed in place. Orders lacking a non-empty syncId or an
        // items array contribute no rows.
        var rows = orders
            .OfType<JsonObject>()
            .SelectMany(order =>
            {
                var orderId = ReadOptionalString(order, "syncId");
                if (orderId is not { Length: > 0 } ||
                    order["items"] is not JsonArray items)
                {
                    return Array.Empty<(
                        JsonObject order,
                        string orderId,
                        JsonArray items,
                        JsonObject item,
                        string? itemId)>();
                }

                return items
                    .OfType<JsonObject>()
                    .Select(item => (
                        order,
                        orderId,
                        items,
                        item,
                        itemId: ReadOptionalString(item, "syncId")))
                    .ToArray();
            })
            .Where(value => value.itemId is { Length: > 0 })
            // The empty-string filter above is the nullability proof; the
            // pattern's `null` arm is unreachable.
            .GroupBy(value => value.itemId!, StringComparer.Ordinal)
            .Where(group => group
                .Select(value => value.orderId)
                .Distinct(StringComparer.Ordinal)
                .Count() > 1)
            .ToArray();

        if (rows.Length == 0)
        {
            return;
        }

        var emptiedOrderIds = new List<JsonObject>();
        foreach (var group in rows)
        {
            // Owners are deduplicated and sorted ordinally, so the holder choice and the logged
            // order list do not depend on board order.
            var owners = group
                .Select(value => value.orderId)
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .ToArray();

            var holder = ChooseItemHolder(
                TableBoardKey,
                group.Key,
                owners);

            // Every copy outside the holder order is dropped. Copies inside the holder order are
            // all kept, even if that order lists the item twice.
            foreach (var value in
                     group.Where(value => value.orderId != holder))
            {
                value.items.Remove(value.item);

                // An order emptied this way is removed only when neither the cloud board lists it
                // nor it carries applied local work; otherwise it stays on the board with no
                // items.
                if (value.items.Count == 0 &&
                    !_cloudBoardOrderIds.Contains(value.orderId) &&
                    !_ordersWithAppliedLocalWork.Contains(value.orderId))
                {
                    emptiedOrderIds.Add(value.order);
                }
            }

            LogDroppedItemOwners(TableBoardKey, group.Key, holder, owners);
        }

        // Removal is deferred until all groups are processed. Distinct stops an order that was
        // emptied by several groups from being removed more than once.
        foreach (var order in emptiedOrderIds.Distinct())
        {
            orders.Remove(order);
        }

        // Table summaries are recomputed once at the end because items and orders may have moved
        // between tables.
        RefreshAllTables(board);
    }

    /// <summary>
    /// Narrows the owners step by step: orders with applied local work, then cloud workflow owners
    /// of this (requestKey, itemId), then cloud board orders, then the ordinally smallest id. A
    /// single match at any step wins, several matches narrow the candidates, and no match leaves
    /// them unchanged. Example: owners a, b, c, local work on b and c, cloud owners {c}, so c is
    /// returned. With no signals at all, a is returned.
    /// </summary>
    internal string ChooseItemHolder(
        string requestKey,
        string itemId,
        IReadOnlyList<string> owners)
    {
        var localOwners = owners
            .Where(_ordersWithAppliedLocalWork.Contains)
            .ToArray();
        if (localOwners.Length == 1)
        {
            return localOwners[0];
        }

        var candidates = localOwners.Length > 1
            ? localOwners
            : owners.ToArray();

        if (_cloudWorkflowItemOwners.TryGetValue(
                (requestKey, itemId),
                out var cloudOwners))
        {
            var cloudOwnersPresent = candidates
                .Where(cloudOwners.Contains)
                .ToArray();
            if (cloudOwnersPresent.Length == 1)
            {
                return cloudOwnersPresent[0];
            }

            if (cloudOwnersPresent.Length > 1)
            {
                candidates = cloudOwnersPresent;
            }
        }

        var listedCloudOwners = candidates
            .Where(_cloudBoardOrderIds.Contains)
            .ToArray();
        if (listedCloudOwners.Length == 1)
        {
            return listedCloudOwners[0];
        }

        // First throws on an empty sequence, so owners must not be empty;
        // DropBoardItemsHeldByAnotherOrder always passes at least two.
        return (listedCloudOwners.Length > 1
                ? listedCloudOwners
                : candidates)
            .Order(StringComparer.Ordinal)
            .First();
    }

    /// <summary>
    /// Yields the item/order pair only when both syncId and orderSyncId are non-empty strings;
    /// otherwise it returns null.
    /// </summary>
    private static (
        string ItemStableSyncId,
        string OrderStableSyncId)? TryReadItemOwner(JsonObject row)
    {
        var itemId = ReadOptionalString(row, "syncId");
        var orderId = ReadOptionalString(row, "orderSyncId");
        return itemId is { Length: > 0 } && orderId is { Length: > 0 }
            ? (itemId, orderId)
            : null;
    }

    /// <summary>
    /// Returns text only when the property is a JSON value holding a string. A missing property, an
    /// object, an array or a number all yield null.
    /// </summary>
    private static string? ReadOptionalString(JsonObject row, string name) =>
        row[name] as JsonValue is { } value &&
        value.TryGetValue(out string? text)
            ? text
            : null;

    /// <summary>
    /// Rate-limits the warning through the static _itemOwnershipLogAt, which holds the earliest
    /// tick at which the next write is allowed. The compare-exchange lets only one thread claim
    /// each window, so at most one warning is written per 60 seconds in the process. Later
    /// conflicts inside that window go unlogged.
    /// </summary>
    private static void LogDroppedItemOwners(
        string requestKey,
        string itemId,
        string holder,
        IReadOnlyList<string> owners)
    {
        var now = Environment.TickCount64;
        var last = Interlocked.Read(ref _itemOwnershipLogAt);
        if (now < last ||
            Interlocked.CompareExchange(
                ref _itemOwnershipLogAt,
                now + 60_000,
                last) != last)
        {
            return;
        }

        HybridEdgeReadDiagnostics.TryWrite(() =>
        {
            Serilog.Log.Warning(
                "A workflow item was listed under more than one order; " +
                "only its current order keeps it. List={List}, Item={Item}, " +
                "Kept={Kept}, Orders={Orders}",
                requestKey,
                itemId,
                holder,
                string.Join(',', owners));
        });
    }

    private Queue<HybridEdgeLocalCurrentCashMovementProjectionV1>
        PrepareLocalCashMovements(
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries)
    {
        // Only the cash bundle carries local cash movements. Any other bundle gets an empty queue,
        // so nothing is replayed for it.
        if (_bundleType != CashBundle)
        {
            return new Queue<HybridEdgeLocalCurrentCashMovementProjectionV1>();
        }

        var localMovements =
            new List<HybridEdgeLocalCurrentCashMovementProjectionV1>();
        // Overlay entries for cash shifts are keyed by operation id so movements already present
        // in the receipt overlay can be recognised. ToDictionary throws if two entries share an
        // operation id.
        var localEntries = entries
            .Where(entry => entry.AggregateType == "cash-shift")
            .ToDictionary(entry => entry.OperationId, StringComparer.Ordinal);
        foreach (var projection in _localCashProjections)
        {
            var balance = projection.Balance;
            var state = new HybridEdgeCurrentCashShiftState(
                balance.CashShiftStableSyncId,
                balance.RegisterStableSyncId,
                balance.RegisterEpoch,
                balance.CashShiftVersion,
                balance.CurrencyCode,
                balance.ExpectedClosingAmount,
                balance.IsOpen);

            if (!HybridEdgeCurrentCashShiftStateResolver.HasValidBalance(
                    balance,
                    _businessId,
                    _nodeId,
                    balance.RegisterEpoch,
                    state))
            {
                throw InvalidOverlay();
            }

            // The tip is the movement with the highest resulting version, which must agree field
            // by field with what the balance records as its last change.
            var latest = projection.Movements.MaxBy(
                value => value.ResultingCashShiftVersion);
            if (balance.LastOperationId is not null
                ? latest is null ||
                latest.ResultingCashShiftVersion != balance.CashShiftVersion ||
                latest.ResultingExpectedClosingAmount !=
                    balance.ExpectedClosingAmount ||
                latest.SourceOperationId != balance.LastOperationId ||
                latest.PaymentStableSyncId !=
                    balance.LastPaymentStableSyncId ||
                latest.OrderStableSyncId != balance.LastOrderStableSyncId ||
                latest.ReceiptId != balance.LastReceiptId ||
                latest.LocalSequence != balance.LastLocalSequence ||
                latest.ResultSha256 != balance.LastResultSha256 ||
                latest.OccurredAtUtc != balance.UpdatedAtUtc
                : latest is not null &&
                  latest.ResultingCashShiftVersion >=
                      balance.CashShiftVersion)
            {
                // The overlay's last movement must be exactly the balance's
                // last movement (tip-match). A fresh shift
                // (`LastOperationId` null) has no receipt tip and just needs
                // to sit below its own version.
                throw InvalidOverlay();
            }

            // Every movement is validated against the shift state, including movements that are
            // later skipped as already present in the overlay.
            foreach (var movement in projection.Movements)
            {
                if (!HybridEdgeCurrentCashShiftStateResolver.HasValidMovement(
                        movement,
                        _businessId,
                        _nodeId,
                        movement.RegisterEpoch,
                        state))
                {
                    throw InvalidOverlay();
                }

                if (localEntries.TryGetValue(
                        movement.SourceOperationId,
                        out var entry))
                {
                    // Same operation is already in the receipt overlay, so
                    // replaying the movement would double-apply.
                    if (entry.AggregateId != movement.CashShiftStableSyncId ||
                        entry.PreviousAggregateVersion !=
                            movement.PreviousCashShiftVersion ||
                        entry.ResultingAggregateVersion !=
                            movement.ResultingCashShiftVersion ||
                        entry.ReceiptId != movement.ReceiptId ||
                        entry.LocalSequence != movement.LocalSequence)
                    {
                        throw InvalidOverlay();
                    }

                    continue;
                }

                localMovements.Add(movement);
            }
        }

        // Local sequences must be unique across all shifts, because they form the single global
        // replay order.
        if (localMovements.Select(value => value.LocalSequence)
            .Distinct()
            .Count() != localMovements.Count)
        {
            throw InvalidOverlay();
        }

        return new Queue<HybridEdgeLocalCurrentCashMovementProjectionV1>(
            localMovements.OrderBy(value => value.LocalSequence));
    }

    private void ApplyLocalCashMovement(
        HybridEdgeLocalCurrentCashMovementProjectionV1 movement)
    {
        var key = new AggregateKey(
            "cash-shift",
            movement.CashShiftStableSyncId);
        // A shift with no known version is absent from this projection and is left alone.
        if (!Versions.TryGetValue(key, out var currentVersion))
        {
            return;
        }

        // A resulting version at or below the current one means the movement is already reflected.
        // Example: current 7, resulting 7, so it is skipped.
        if (movement.ResultingCashShiftVersion <= currentVersion)
        {
            return;
        }

        var row = FindByGuid(
            RequireArrayBody(CashShiftListKey),
            "syncId",
            movement.CashShiftStableSyncId);
        var active = TryObjectBody(CashShiftActiveKey);
        // The movement applies only onto exactly the state it was recorded against: this shift is
        // the active one, both copies are open with matching metadata, the version equals the
        // previous version and both expected amounts equal the previous amount. Example: current 7
        // with previous 6 fails, while previous 7 and resulting 8 passes.
        if (row is null ||
            active is null ||
            StringValue(active, "syncId") !=
                movement.CashShiftStableSyncId ||
            !HasCompatibleLocalCashMetadata(row, movement) ||
            !HasCompatibleLocalCashMetadata(active, movement) ||
            row["closedAt"] is not null ||
            active["closedAt"] is not null ||
            currentVersion != movement.PreviousCashShiftVersion ||
            DecimalValue(row, "expectedClosingAmount") !=
                movement.PreviousExpectedClosingAmount ||
            DecimalValue(active, "expectedClosingAmount") !=
                movement.PreviousExpectedClosingAmount)
        {
            // When the cloud reconciles cash, a diverged base is left for the cloud to settle
            // instead of failing the whole projection.
            if (SkipsCashCloudPlaces())
            {
                return;
            }

            throw BaseMismatch("state-moved");
        }

        // Refresh the identity used for operation replacement.
        var list = RequireArrayBody(CashShiftListKey);
        var current = FindByGuid(
            list,
            "syncId",
            movement.CashShiftStableSyncId)
            ?? throw InvalidOverlay();
        // The row is cloned and replaced rather than edited, and the active body gets its own
        // second clone, because a JSON node can belong to only one parent.
        var next = current.DeepClone() as JsonObject
            ?? throw InvalidOverlay();
        next["expectedClosingAmount"] =
            movement.ResultingExpectedClosingAmount;
        next["version"] = movement.ResultingCashShiftVersion;
        next["updatedAt"] = movement.OccurredAtUtc;
        Replace(list, current, next);
        SetResponseBody(CashShiftActiveKey, next.DeepClone());
        // The recorded version advances together with the bodies, so the next queued movement for
        // this shift must start from the resulting version.
        _state = _state with
        {
            Versions = Versions.SetItem(
                key,
                movement.ResultingCashShiftVersion)
        };
        // Inflow maps to a Payment/CashIn row and every other direction to Refund/CashOut. The row
        // uses id 0 and is tied to the shift by its numeric id and syncId.
        ProjectCashMovementRow(
            movement.CashShiftStableSyncId,
            new JsonObject
            {
                ["id"] = 0,
                ["businessId"] = _businessId,
                ["cashShiftId"] = Int32Value(next, "id"),
                ["cashShiftSyncId"] = movement.CashShiftStableSyncId,
                ["sourceOperationId"] = movement.SourceOperationId,
                ["sourceType"] = movement.Direction == "Inflow"
                    ? "Payment"
                    : "Refund",
                ["sourceId"] = null,
                ["type"] = movement.Direction == "Inflow"
                    ? "CashIn"
                    : "CashOut",
                ["paymentMethod"] = "Cash",
                ["amount"] = movement.MovementAmount,
                ["description"] = null,
                ["createdByUserId"] = null,
                ["createdByUserName"] = null,
                ["createdAt"] = movement.OccurredAtUtc
            });
    }

    private bool SkipsCashCloudPlaces() =>
        _cloudReconcilesCash;

    /// <summary>
    /// A shift body that lacks registerSyncId or currencyCode does not block the movement; only a
    /// value that is present and differs does.
    /// </summary>
    private static bool HasCompatibleLocalCashMetadata(
        JsonObject shift,
        HybridEdgeLocalCurrentCashMovementProjectionV1 movement) =>
        (!shift.ContainsKey("registerSyncId") ||
         StringValue(shift, "registerSyncId") ==
             movement.RegisterStableSyncId) &&
        (!shift.ContainsKey("currencyCode") ||
         StringValue(shift, "currencyCode") == movement.CurrencyCode);

    // Memoized on the payment list's array identity.
    private LocalPaymentAliasIndex? GetLocalPaymentAliases(JsonArray list)
    {
        // Failed builds are cached as null too, so a list that throws InvalidDataException is not
        // parsed again and callers get null for it.
        if (_localPaymentAliases.TryGetValue(list, out var cached))
        {
            return cached;
        }

        LocalPaymentAliasIndex? built;
        try
        {
            built = new LocalPaymentAliasIndex(list);
        }
        catch (InvalidDataException)
        {
            built = null;
        }

        _localPaymentAliases.Add(list, built);
        return built;
    }

    private ImmutableArray<LocalCurrentPaymentHistoryOrder>
        SnapshotLocalPaymentHistory(
            IReadOnlyList<LocalCurrentPaymentHistoryOrder> orders)
    {
        // Payment history is accepted only in the payment-state bundle, and its size is capped at
        // MaximumBaseVersions orders.
        if (orders.Count > MaximumBaseVersions ||
            (_bundleType != PaymentStateBundle && orders.Count != 0))
        {
            throw InvalidOverlay();
        }

        var ordersProvided = new HashSet<string>(StringComparer.Ordinal);
        var paymentIdsProvided = new HashSet<string>(StringComparer.Ordinal);
        var receiptIdsProvided = new HashSet<string>(StringComparer.Ordinal);
        var localSequencesProvided = new HashSet<long>();
        foreach (var historyOrder in orders)
        {
            // Each order must belong to this business and node, use a canonical GUID that matches
            // its current state, have a positive revision and an initialised payments array, and
            // appear only once.
            if (historyOrder is null ||
                historyOrder.Key.BusinessId != _businessId ||
                historyOrder.Key.NodeId != _nodeId ||
                !IsCanonicalGuid(historyOrder.Key.OrderStableSyncId) ||
                historyOrder.Current.OrderStableSyncId !=
                    historyOrder.Key.OrderStableSyncId ||
                historyOrder.Current.Revision <= 0 ||
                historyOrder.Payments.IsDefault ||
                !ordersProvided.Add(historyOrder.Key.OrderStableSyncId))
            {
                throw InvalidOverlay();
            }

            foreach (var historyRow in historyOrder.Payments)
            {
                var fact = historyRow.Payment;
                // Each payment must be a captured, accepted, local-operation manual or cash
                // payment whose id equals its operation id. Tendered may not be less than
                // captured, and the original order version must lie between 2 and the current
                // revision. The payment id, receipt id and local sequence must each be unique
                // across every order, and CanonicalPaymentId must be null or positive.
                if (fact.SourceKind != "local-operation" ||
                    !IsCanonicalGuid(fact.SourceOperationId) ||
                    fact.PaymentStableSyncId != fact.SourceOperationId ||
                    fact.CurrencyCode != historyOrder.Current.CurrencyCode ||
                    fact.Status != "Accepted" ||
                    fact.Lifecycle != LocalCurrentOrderPaymentLifecycle.Captured ||
                    fact.Captured is null ||
                    fact.Captured <= 0m ||
                    fact.Tendered < fact.Captured ||
                    !IsCanonicalGuid(fact.PaymentTypeStableSyncId) ||
                    fact.CollectionMode != "ManualExternalRecord" ||
                    !IsBounded(historyRow.PaymentMethod, 512) ||
                    !IsCanonicalGuid(historyRow.ReceiptId) ||
                    historyRow.LocalSequence <= 0 ||
                    historyRow.OriginalOrderVersion <= 1 ||
                    historyRow.OriginalOrderVersion >
                        historyOrder.Current.Revision ||
                    !IsSha256(historyRow.CommandSha256) ||
                    !IsSha256(historyRow.PayloadSha256) ||
                    !IsSha256(historyRow.ResultSha256) ||
                    fact.ResultSha256 != historyRow.ResultSha256 ||
                    historyRow.CommandType is not
                        ("payment.manual-created" or
                            "payment.cash-created") ||
                    historyRow.TransportState is not
                        ("pending" or "dispatching" or "ack_uncertain" or
                            "acked") ||
                    historyRow.CanonicalPaymentId <= 0 &&
                    historyRow.CanonicalPaymentId is not null ||
                    !paymentIdsProvided.Add(fact.SourceOperationId) ||
                    !receiptIdsProvided.Add(historyRow.ReceiptId) ||
                    !localSequencesProvided.Add(historyRow.LocalSequence))
                {
                    throw InvalidOverlay();
                }

                var state = historyRow.CurrentState;
                // When a current state is present it must agree with the fact. Refunds lie between
                // 0 and captured, and remaining capacity is 0 when reversed, otherwise captured
                // minus refunded. Example: captured 10, refunded 3, not reversed, so remaining
                // must be 7.
                if (state is not null &&
                    (state.CapturedAmount != fact.Captured ||
                     state.RefundedAmount < 0m ||
                     state.RefundedAmount > state.CapturedAmount ||
                     state.PaymentRevision <= 0 ||
                     state.RemainingReturnCapacity !=
                         (state.IsReversed
                            ? 0m
                            : state.CapturedAmount - state.RefundedAmount)))
                {
                    throw InvalidOverlay();
                }
            }
        }

        // Validation changes nothing, so the snapshot holds the same order objects that were
        // passed in.
        return orders.ToImmutableArray();
    }
}
