/*
 * Applies offline overlay entries to cached read responses for inventory and the floor table
 * board. Lifecycle stock deltas are grouped per item, checked and summed, then matched to an
 * ingredient, product or variant row whose base unit must agree; item versions then advance
 * through AdvanceVersion. Stock mutations add movement and waste history rows to cached list
 * responses, newest first and capped, skipping operations already present. Table move and merge
 * commands record an origin per order in _tableMoveOrigins. CompleteTableMovedFromLabels then sets
 * or clears moved-from labels on board tables from those origins and from the signed board seats,
 * which are read once and cached.
 */
using System.Collections.Immutable;
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.PosKernel.Inventory;
using DraviLin.PosKernel.Orders;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// Every intent in the group must name the same base unit, as a canonical GUID, and the summed
    /// OnHandDelta must be a valid non-zero lifecycle quantity. For example, deltas of -1.5 and
    /// +0.25 give a delta of -1.25. Mixed units, decimal overflow, or components that cancel to
    /// zero all raise InvalidOverlay.
    /// </summary>
    static LifecycleStockDelta BuildLifecycleStockDelta(
        IGrouping<LifecycleInventoryItemKey, PosInventoryReservationComponentDeltaIntentV2> group)
    {
        // The ordinal Distinct counts ids that differ only in case as two units, so such a group
        // fails the single-unit check.
        var stableIds = group.Select(static value => value.BaseUnitStableSyncId).Distinct(StringComparer.Ordinal).ToArray();
        if (stableIds.Length != 1 || !IsCanonicalGuid(stableIds[0])) throw InvalidOverlay();
        decimal quantity;
        try { quantity = group.Aggregate(0m, static (current, value) => current + value.OnHandDelta); }
        catch (OverflowException ex) { throw InvalidOverlay(ex); }
        if (!IsLifecycleQuantity(quantity) || quantity == 0m) throw InvalidOverlay();
        return new(group.Key.ItemKind, group.Key.ItemStableSyncId, stableIds[0], quantity);
    }

    /// <summary>
    /// The current version must be a positive Int64; version 7 becomes 8. The checked increment
    /// throws OverflowException at Int64.MaxValue. The JSON row is updated only after
    /// AdvanceVersion accepts the step from current to next, so a refused step leaves the row
    /// unchanged.
    /// </summary>
    void AdvanceInventoryItemVersion(JsonObject target, string itemId)
    {
        var current = RequirePositiveInt64(target, "version");
        var next = checked(current + 1);
        if (!AdvanceVersion("inventory-item", itemId, current, next, "pending"))
            throw InvalidOverlay();
        target["version"] = next;
    }

    /// <summary>
    /// Each item kind has its own cached source and unit property. A missing row is reported as
    /// base-missing. Disabled stock tracking, a variant that uses its product's stock, or a base
    /// unit id that differs from the delta's are reported as state-moved. An unknown kind or a
    /// non-canonical item id is an invalid overlay.
    /// </summary>
    JsonObject FindInventoryLifecycleStockTarget(LifecycleStockDelta delta)
    {
        if (!IsCanonicalGuid(delta.ItemStableSyncId)) throw InvalidOverlay();
        JsonObject target;
        string identityProperty;
        switch (delta.ItemKind)
        {
            case PosInventoryItemKind.Ingredient:
            {
                var rows = RequireObjectBody(IngredientsKey);
                // The ingredient body must carry success true and a data array; a success value
                // that is not a bool throws from GetValue.
                if (rows["success"]?.GetValue<bool>() is not true || rows["data"] is not JsonArray ingredients)
                    throw InvalidOverlay();
                target = FindByGuid(ingredients, "syncId", delta.ItemStableSyncId)
                    ?? throw BaseMismatch("base-missing");
                if (!BoolValue(target, "stockTrackingEnabled"))
                    throw BaseMismatch("state-moved");
                identityProperty = "unitStableSyncId";
                break;
            }
            case PosInventoryItemKind.Product:
                target = FindByGuid(RequireArrayBody(ProductStockKey), "productSyncId", delta.ItemStableSyncId)
                    ?? throw BaseMismatch("base-missing");
                if (!BoolValue(target, "stockTrackingEnabled"))
                    throw BaseMismatch("state-moved");
                identityProperty = "inventoryUnitStableSyncId";
                break;
            case PosInventoryItemKind.ProductVariant:
                target = FindUniqueInventoryVariant(delta.ItemStableSyncId);
                // A variant qualifies only when usesProductStock is explicitly false; a missing or
                // true value means its stock lives on the product.
                if (NullableBoolValue(target, "usesProductStock") is not false)
                    throw BaseMismatch("state-moved");
                identityProperty = "inventoryUnitStableSyncId";
                break;
            default:
                throw InvalidOverlay();
        }
        // The unit ids are compared ordinally, so a case difference counts as a moved state rather
        // than a match.
        if (!string.Equals(
            RequireGuid(target, identityProperty),
            delta.BaseUnitStableSyncId,
            StringComparison.Ordinal))
        {
            throw BaseMismatch("state-moved");
        }
        return target;
    }

    /// <summary>
    /// Searches the variants of every product in the product-stock array. A product without a
    /// variants array makes the overlay invalid, and a variant without a readable variantSyncId is
    /// skipped. Take(2) is enough to tell no match (base-missing) from one match (returned) and
    /// several matches (invalid).
    /// </summary>
    JsonObject FindUniqueInventoryVariant(string stableSyncId)
    {
        var matches = RequireArrayBody(ProductStockKey)
            .OfType<JsonObject>()
            .SelectMany(product => (product["variants"] as JsonArray ?? throw InvalidOverlay()).OfType<JsonObject>())
            .Where(variant => TryGuid(variant, "variantSyncId", out var value)
                && string.Equals(value, stableSyncId, StringComparison.Ordinal))
            .Take(2).ToArray();
        return matches is [{ } only] ? only
            : matches is [] ? throw BaseMismatch("base-missing") : throw InvalidOverlay();
    }

    /// <summary>
    /// A missing member or a JSON null reads as null. A value that cannot be read as a bool raises
    /// InvalidOverlay, with the original exception attached.
    /// </summary>
    static bool? NullableBoolValue(JsonObject owner, string name)
    {
        try { return owner[name] is null ? null : owner[name]!.GetValue<bool>(); }
        catch (InvalidOperationException ex) { throw InvalidOverlay(ex); }
    }

    /// <summary>
    /// The bounds are inclusive and at most six decimal places are allowed. For example, 1.1234567
    /// rounds to 1.123457, which differs from the input, so it is rejected.
    /// </summary>
    static bool IsLifecycleQuantity(decimal value) =>
        value >= -MaximumLifecycleStockQuantity && value <= MaximumLifecycleStockQuantity
        && Math.Round(value, 6, MidpointRounding.ToEven) == value;

    /// <summary>
    /// Builds the delivery object from anonymous types so that WebJson serializes it in one pass.
    /// Enum values are written through ToString. The localOperational binding is attached to the
    /// resulting node after serialization. A result that is not a JSON object raises
    /// InvalidOverlay.
    /// </summary>
    JsonObject BuildInventoryOrderLifecycle(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay)
    {
        var components = overlay.Reservation.Components.Select(component => new
        {
            componentKeySha256 = component.ComponentKeySha256,
            componentStableSyncId = component.ComponentStableSyncId,
            source = component.Source.ToString(),
            applicableProductStableSyncId = component.ApplicableProductStableSyncId,
            inventoryItemKind = component.InventoryItemKind.ToString(),
            inventoryItemStableSyncId = component.InventoryItemStableSyncId,
            baseUnitStableSyncId = component.BaseUnitStableSyncId,
            baseQuantityPerOrderUnit = component.BaseQuantityPerOrderUnit,
            desiredBaseQuantity = component.DesiredBaseQuantity,
            reservedBaseQuantity = component.ReservedBaseQuantity,
            consumedBaseQuantity = component.ConsumedBaseQuantity,
            releasedBaseQuantity = component.ReleasedBaseQuantity,
            wasteBaseQuantity = component.WasteBaseQuantity,
            sourceRevision = component.SourceRevision,
            sourceCanonicalDigestSha256 = component.SourceCanonicalDigestSha256,
            unitConversionRevision = component.UnitConversionRevision,
            unitConversionCanonicalDigestSha256 = component.UnitConversionCanonicalDigestSha256,
        }).ToArray();
        var delivery = new
        {
            overlay.BusinessId,
            overlay.BranchId,
            operationStableSyncId = overlay.OperationStableSyncId,
            orderStableSyncId = overlay.OrderStableSyncId,
            orderItemStableSyncId = overlay.OrderItemStableSyncId,
            resultingLifecycleVersion = overlay.ResultingLifecycleVersion,
            catalogRevisionSha256 = overlay.Reservation.CatalogRevisionSha256,
            desiredOrderItemQuantity = overlay.Reservation.DesiredOrderItemQuantity,
            state = overlay.Reservation.State.ToString(),
            action = overlay.Action,
            commandSha256 = overlay.CommandSha256,
            kernelResultSha256 = overlay.KernelResultSha256,
            occurredAtUtc = overlay.OccurredAtUtc,
            components,
            warnings = overlay.Warnings,
        };
        var lifecycle = JsonSerializer.SerializeToNode(delivery, WebJson) as JsonObject
            ?? throw InvalidOverlay();
        lifecycle["localOperational"] = BuildLocalOperationalBinding(entry);
        return lifecycle;
    }

    /// <summary>
    /// Nothing is written when there is no action or the applied delta is zero. Every such mutation
    /// adds a stock-history row; waste reasons get a "Waste:" prefix there. A waste mutation on any
    /// kind other than ProductVariant also adds a row to the cached waste lists, which keeps the
    /// unprefixed reason.
    /// </summary>
    void AppendInventoryMovementHistory(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosInventoryStockMutationOverlayV2 overlay,
        JsonObject target)
    {
        if (overlay.Action is null || overlay.AppliedDelta == 0) return;
        var isIngredient = overlay.ItemKind == "Ingredient";
        var isWaste = overlay.Action == "RecordWaste";
        var reason = isWaste ? "Waste:" + overlay.Reason : overlay.Reason;
        AppendStockHistory(entry, overlay.ItemKind, target, overlay.OperationId,
            overlay.StockBefore, overlay.StockAfter, overlay.OccurredAtUtc, reason, overlay.Note,
            isWaste ? "Waste" : "Adjustment");
        if (!isWaste || overlay.ItemKind == "ProductVariant") return;
        // The id is the negated local sequence, so sequence 12 gives -12. The quantity is the
        // negated applied delta, so a delta of -3 is listed as 3.
        var row = new JsonObject
        {
            ["id"] = -entry.LocalSequence,
            ["itemType"] = overlay.ItemKind,
            [isIngredient ? "ingredientId" : "productId"] = target["id"]?.DeepClone(),
            ["itemSyncId"] = overlay.ItemStableSyncId,
            ["itemName"] = target["name"]?.DeepClone(),
            ["quantity"] = -overlay.AppliedDelta,
            ["reason"] = overlay.Reason,
            ["note"] = overlay.Note,
            ["occurredAt"] = overlay.OccurredAtUtc.ToString("O"),
            ["createdAt"] = overlay.OccurredAtUtc.ToString("O"),
            ["sourceOperationId"] = "waste:" + overlay.OperationId,
            ["createdByUserId"] = overlay.UserId,
            ["localOperational"] = BuildLocalOperationalBinding(entry),
        };
        // The unpaged list and the first page of 20 are updated separately. A key is skipped when
        // it is not cached, has no items array, or already holds this waste operation.
        foreach (var requestKey in new[] { "GET /api/v1/waste", "GET /api/v1/waste?page=1&pageSize=20" })
        {
            var body = TryObjectBody(requestKey);
            if (body?["items"] is not JsonArray items || HasMovementOperation(items, "waste:" + overlay.OperationId)) continue;
            // When totalCount is absent, the item count before the insert is used. The count is
            // increased by one even when trimming to 20 then drops the last row.
            var original = body["totalCount"]?.GetValue<int>() ?? items.Count;
            items.Insert(0, row.DeepClone());
            while (items.Count > 20) items.RemoveAt(items.Count - 1);
            body["totalCount"] = checked(original + 1);
        }
    }

    /// <summary>
    /// Nothing is written when the stock did not change. Ingredient rows record the signed change,
    /// so 10 to 7 gives -3, and go into both ingredient-movement keys with a cap of 50. Product
    /// rows record quantityChange and go into both inventory-movement keys with a cap of 100. Rows
    /// for any other kind are built but not stored.
    /// </summary>
    void AppendStockHistory(
        HybridEdgeAggregateOverlayEntryV2 entry,
        string itemKind,
        JsonObject target,
        string sourceOperationId,
        decimal before,
        decimal after,
        DateTimeOffset occurredAt,
        string? reason,
        string? note,
        string ingredientMovementType)
    {
        if (before == after) return;
        var row = new JsonObject
        {
            ["id"] = -entry.LocalSequence,
            ["sourceOperationId"] = sourceOperationId,
            ["createdAt"] = occurredAt.ToString("O"),
            ["stockBefore"] = before,
            ["stockAfter"] = after,
            ["reason"] = reason,
            ["localOperational"] = BuildLocalOperationalBinding(entry),
        };
        if (itemKind == "Ingredient")
        {
            row["ingredientId"] = target["id"]?.DeepClone();
            row["ingredientName"] = target["name"]?.DeepClone();
            row["quantity"] = after - before;
            row["movementType"] = ingredientMovementType;
            // Movement types outside the four listed ones show the generic stock-correction text.
            row["movementTypeDisplay"] = ingredientMovementType switch
            {
                "Waste" => "Fire",
                "Usage" => "Kullanım",
                "Return" => "İade",
                "Purchase" => "Satın Alma",
                _ => "Stok düzeltmesi",
            };
            row["unitSymbol"] = target["unitSymbol"]?.DeepClone();
            row["notes"] = note;
            // Ingredient rows need the target id as an int to build the movement keys; a missing
            // or non-int id throws here.
            var ingredientId = target["id"]!.GetValue<int>();
            AppendMovement(PosStockRecipeDailyReadContractV1.IngredientMovementsDefaultKey(ingredientId), row, 50);
            AppendMovement(PosStockRecipeDailyReadContractV1.IngredientMovementsLimitedKey(ingredientId), row, 50);
        }
        else if (itemKind == "Product")
        {
            row["productId"] = target["id"]?.DeepClone();
            row["productName"] = target["name"]?.DeepClone();
            row["quantityChange"] = after - before;
            row["note"] = note;
            AppendMovement("GET /api/v1/inventory/movements", row, 100);
            AppendMovement("GET /api/v1/inventory/movements?page=1&pageSize=100", row, 100);
        }
    }

    /// <summary>
    /// The row is added only when the request key has a cached array and no row there shares its
    /// sourceOperationId. It is inserted at the front, and the oldest rows beyond the limit are
    /// then dropped. A clone is inserted because a JsonNode can have only one parent, and the same
    /// row goes into two arrays.
    /// </summary>
    void AppendMovement(string requestKey, JsonObject row, int limit)
    {
        if (TryArrayBody(requestKey) is not { } items
            || HasMovementOperation(items, row["sourceOperationId"]!.GetValue<string>()))
            return;
        items.Insert(0, row.DeepClone());
        while (items.Count > limit) items.RemoveAt(items.Count - 1);
    }

    /// <summary>
    /// Matches on exact, case-sensitive equality of sourceOperationId.
    /// </summary>
    static bool HasMovementOperation(JsonArray rows, string operationId) =>
        rows.OfType<JsonObject>().Any(row => StringValue(row, "sourceOperationId") == operationId);

    /// <summary>
    /// Replays every recorded table-move history entry into the origin map, for the floor bundle
    /// only.
    /// </summary>
    void NoteTableMoveHistory()
    {
        if (_bundleType != FloorBundle) return;
        foreach (var entry in _tableMoveHistory) NoteRecordedTableChange(entry);
    }

    /// <summary>
    /// _notingRecord stays true while this entry is processed, so origins it creates are stamped
    /// FromRecord; the finally block resets it even when a fault is swallowed. Only order entries
    /// for this business and node, with the node compared ordinally, are considered. A move must
    /// name the same order as the entry's aggregate id.
    /// </summary>
    void NoteRecordedTableChange(HybridEdgeAggregateOverlayEntryV2 entry)
    {
        _notingRecord = true;
        try
        {
            if (_bundleType != FloorBundle
                || entry.BusinessId != _businessId
                || !string.Equals(entry.NodeId, _nodeId, StringComparison.Ordinal)
                || entry.AggregateType != "order") return;
            if (entry.CommandType == "order.table-move-requested")
            {
                var payload = ParseTableMoveClaim(entry).Payload;
                if (!SameOrder(payload.OrderStableSyncId, entry.AggregateId)) return;
                NoteTableMoveOrigin(
                    payload.OrderStableSyncId,
                    payload.SourceTableStableSyncId,
                    FindBoardTable(payload.SourceTableStableSyncId));
            }
            else if (entry.CommandType == "order.table-merge-requested")
            {
                var payload = ParseTableMergeClaim(entry).Payload;
                // The merge is skipped when the signed board already shows the target order at or
                // past the resulting version. For example, a signed version of 5 and a resulting
                // version of 5 skips it.
                if (ReadSignedBoardSeats().OrderVersions.TryGetValue(
                        payload.TargetOrderStableSyncId,
                        out var targetVersion)
                    && targetVersion >= payload.ResultingTargetOrderVersion)
                {
                    return;
                }
                NoteTableMergeOrigin(
                    payload.SourceOrderStableSyncId,
                    payload.TargetOrderStableSyncId,
                    payload.SourceTableStableSyncId,
                    FindBoardTable(payload.SourceTableStableSyncId));
            }
        }
        catch (Exception failure) when (IsMovedFromLabelFault(failure)) { }
        finally
        {
            _notingRecord = false;
        }
    }

    /// <summary>
    /// Keeps the first origin noted for an order. Nothing is noted when the signed board already
    /// seats the order at a table, or when no name can be found for the source table.
    /// </summary>
    void NoteTableMoveOrigin(
        string orderStableSyncId,
        string sourceTableStableSyncId,
        JsonObject? sourceTable)
    {
        try
        {
            if (_bundleType != FloorBundle || _tableMoveOrigins.ContainsKey(orderStableSyncId)) return;
            var seats = ReadSignedBoardSeats();
            if (seats.OrderSeats.TryGetValue(orderStableSyncId, out var seatTableId)
                && seatTableId is not null)
            {
                return;
            }
            var origin = TableOrigin(seats, sourceTableStableSyncId, sourceTable);
            if (origin is not null)
                _tableMoveOrigins[orderStableSyncId] = origin with { FromRecord = _notingRecord };
        }
        catch (Exception failure) when (IsMovedFromLabelFault(failure)) { }
    }

    /// <summary>
    /// The target order inherits the source order's noted origin when there is one. Otherwise it
    /// takes the source's signed-seat origin, and failing that the source table itself. Any origin
    /// already noted for the target is replaced, and it is re-stamped with the current FromRecord
    /// flag.
    /// </summary>
    void NoteTableMergeOrigin(
        string sourceOrderStableSyncId,
        string targetOrderStableSyncId,
        string sourceTableStableSyncId,
        JsonObject? sourceTable)
    {
        try
        {
            if (_bundleType != FloorBundle) return;
            var seats = ReadSignedBoardSeats();
            var origin = _tableMoveOrigins.TryGetValue(sourceOrderStableSyncId, out var recorded)
                ? recorded
                : SignedSeatOrigin(seats, sourceOrderStableSyncId)
                    ?? TableOrigin(seats, sourceTableStableSyncId, sourceTable);
            if (origin is not null)
                _tableMoveOrigins[targetOrderStableSyncId] = origin with { FromRecord = _notingRecord };
        }
        catch (Exception failure) when (IsMovedFromLabelFault(failure)) { }
    }

    /// <summary>
    /// Works on the cached table-board body. A failure reading the signed seats stops the whole
    /// pass, while a failure on one table skips only that table.
    /// </summary>
    void CompleteTableMovedFromLabels()
    {
        if (_bundleType != FloorBundle
            || TryObjectBody(TableBoardKey) is not { } body
            || body["tables"] is not JsonArray tables)
            return;
        SignedBoardSeats seats;
        try { seats = ReadSignedBoardSeats(); }
        catch (Exception failure) when (IsMovedFromLabelFault(failure)) { return; }
        foreach (var node in tables)
        {
            if (node is not JsonObject table) continue;
            try { CompleteTableMovedFromLabel(table, seats); }
            catch (Exception failure) when (IsMovedFromLabelFault(failure)) { }
        }
    }

    /// <summary>
    /// A table without a syncId is left untouched, and an empty table has its label cleared. A
    /// noted origin wins, unless it came from recorded history and the order is now quarantined or
    /// excluded. Without one, an order that has no signed seat gets a cleared label.
    /// </summary>
    void CompleteTableMovedFromLabel(JsonObject table, SignedBoardSeats seats)
    {
        var sourceTableId = ReadNullableString(table, "syncId");
        var occupantId = ReadNullableString(table, "occupyingOrderSyncId");
        if (sourceTableId is null) return;
        if (occupantId is null)
        {
            WriteMovedFrom(table, null);
            return;
        }
        // && binds tighter than ||, so a noted origin that did not come from a record is always
        // used.
        if (_tableMoveOrigins.TryGetValue(occupantId, out var recorded)
            && (!recorded.FromRecord
                || !IsQuarantinedOrder(occupantId) && !IsExcludedOrder(occupantId)))
        {
            WriteMovedFrom(table, LabelFor(recorded, table, sourceTableId, seats));
            return;
        }
        if (!seats.OrderSeats.TryGetValue(occupantId, out var seatTableId) || seatTableId is null)
        {
            WriteMovedFrom(table, null);
            return;
        }
        // When the signed board seats the order at this same table, the existing label is kept
        // only if the signed table lists this order as its occupant; otherwise it is cleared.
        if (SameTable(seatTableId, sourceTableId))
        {
            if (!seats.Tables.TryGetValue(sourceTableId, out var sourceSeat)
                || !SameOrder(sourceSeat.Occupant, occupantId))
            {
                WriteMovedFrom(table, null);
            }
            return;
        }
        // The order is signed to another table, so the label comes from that signed seat, or is
        // cleared when that seat yields no origin.
        WriteMovedFrom(
            table,
            SignedSeatOrigin(seats, occupantId) is { } signedSourceSeat
                ? LabelFor(signedSourceSeat, table, sourceTableId, seats)
                : null);
    }

    /// <summary>
    /// Finds the signed table the order is seated at. If that table lists the order as occupant and
    /// carries a moved-from name, that name is the origin, with no table id. Otherwise that table's
    /// own id and name are the origin, or null if it has no name.
    /// </summary>
    static TableMoveOrigin? SignedSeatOrigin(SignedBoardSeats seats, string orderStableSyncId)
    {
        if (!seats.OrderSeats.TryGetValue(orderStableSyncId, out var tableId) || tableId is null)
            return null;
        if (!seats.Tables.TryGetValue(tableId, out var seat)) return null;
        if (SameOrder(seat.Occupant, orderStableSyncId)
            && !string.IsNullOrWhiteSpace(seat.MovedFromName))
            return new TableMoveOrigin(null, seat.MovedFromName);
        return string.IsNullOrWhiteSpace(seat.Name)
            ? null
            : new TableMoveOrigin(seat.SyncId, seat.Name);
    }

    /// <summary>
    /// The name comes from the live table row and falls back to the signed seat's name; a blank
    /// result gives no origin.
    /// </summary>
    TableMoveOrigin? TableOrigin(
        SignedBoardSeats seats,
        string tableStableSyncId,
        JsonObject? table)
    {
        var name = table is null ? null : ReadNullableString(table, "name");
        if (string.IsNullOrWhiteSpace(name)
            && seats.Tables.TryGetValue(tableStableSyncId, out var seat))
        {
            name = seat.Name;
        }
        return string.IsNullOrWhiteSpace(name)
            ? null
            : new TableMoveOrigin(tableStableSyncId, name);
    }

    /// <summary>
    /// An origin with a table id gives no label when it is the current table, compared
    /// case-insensitively. An origin with only a name gives no label when the names match after
    /// trimming and ignoring case, so "A1 " against "a1" gives null.
    /// </summary>
    static string? LabelFor(
        TableMoveOrigin origin,
        JsonObject table,
        string tableStableSyncId,
        SignedBoardSeats seats)
    {
        if (origin.TableStableSyncId is { } stableId)
            return SameTable(stableId, tableStableSyncId) ? null : origin.Name;
        var currentName = ReadNullableString(table, "name");
        if (string.IsNullOrWhiteSpace(currentName)
            && seats.Tables.TryGetValue(tableStableSyncId, out var seat))
        {
            currentName = seat.Name;
        }
        return string.Equals(origin.Name.Trim(), currentName?.Trim(), StringComparison.OrdinalIgnoreCase)
            ? null
            : origin.Name;
    }

    /// <summary>
    /// A null name clears both label fields, but only those that are set. A new name replaces the
    /// label and clears the moved-at value. An identical existing label is left alone, together
    /// with its moved-at value.
    /// </summary>
    static void WriteMovedFrom(JsonObject table, string? name)
    {
        if (name is null)
        {
            if (table[MovedFromNameField] is not null) table[MovedFromNameField] = null;
            if (table[MovedAtField] is not null) table[MovedAtField] = null;
            return;
        }
        if (table[MovedFromNameField] is JsonValue value
            && value.TryGetValue(out string? current)
            && string.Equals(current, name, StringComparison.Ordinal))
        {
            return;
        }
        table[MovedFromNameField] = name;
        if (table[MovedAtField] is not null) table[MovedAtField] = null;
    }

    static bool SameTable(string? left, string? right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    static bool SameOrder(string? left, string? right) =>
        left is not null && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every exception except cancellation and out-of-memory is treated as a label fault and
    /// swallowed by the callers.
    /// </summary>
    static bool IsMovedFromLabelFault(Exception failure) =>
        failure is not OperationCanceledException and not OutOfMemoryException;

    /// <summary>
    /// The result is computed once and cached in _signedBoardSeats, including the empty result when
    /// there is no usable response. It reads the first status-200 source response for the table
    /// board, not the overlaid body.
    /// </summary>
    SignedBoardSeats ReadSignedBoardSeats()
    {
        if (_signedBoardSeats is not null) return _signedBoardSeats;
        var seats = new SignedBoardSeats();
        var response = _source.Responses.FirstOrDefault(value =>
            value.Status == 200 && string.Equals(value.RequestKey, TableBoardKey, StringComparison.Ordinal));
        if (response?.Body is not { ValueKind: JsonValueKind.Object } body)
            return _signedBoardSeats = seats;
        var quarantinedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (body.TryGetProperty("tables", out var tables) && tables.ValueKind == JsonValueKind.Array)
        {
            foreach (var table in tables.EnumerateArray())
            {
                // A table syncId seen twice is removed and quarantined, so every later copy is
                // also ignored.
                if (!TryReadSignedTable(table, out var seat) || quarantinedTables.Contains(seat.SyncId)) continue;
                if (!seats.Tables.TryAdd(seat.SyncId, seat))
                {
                    seats.Tables.Remove(seat.SyncId);
                    quarantinedTables.Add(seat.SyncId);
                }
            }
        }
        var quarantinedOrders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (body.TryGetProperty("orders", out var orders) && orders.ValueKind == JsonValueKind.Array)
        {
            foreach (var order in orders.EnumerateArray())
            {
                // Orders need a non-null string syncId. A tableSyncId that is JSON null is
                // accepted and stored as null, which later counts as not seated.
                if (order.ValueKind != JsonValueKind.Object
                    || !TryReadSignedString(order, "syncId", out var orderId) || orderId is null
                    || !TryReadSignedString(order, "tableSyncId", out var tableId)
                    || quarantinedOrders.Contains(orderId))
                    continue;
                // A duplicate order drops both its seat and its version and quarantines the id.
                if (!seats.OrderSeats.TryAdd(orderId, tableId))
                {
                    seats.OrderSeats.Remove(orderId);
                    seats.OrderVersions.Remove(orderId);
                    quarantinedOrders.Add(orderId);
                    continue;
                }
                // A version is kept only when it is a number that fits in an Int64.
                if (order.TryGetProperty("version", out var version)
                    && version.ValueKind == JsonValueKind.Number
                    && version.TryGetInt64(out var signedVersion))
                {
                    seats.OrderVersions[orderId] = signedVersion;
                }
            }
        }
        return _signedBoardSeats = seats;
    }

    /// <summary>
    /// Reads a string member of the signed board: a null member reads as null, any other
    /// non-string value (or a missing member) fails.
    /// </summary>
    static bool TryReadSignedString(JsonElement owner, string name, out string? value)
    {
        value = null;
        if (owner.ValueKind != JsonValueKind.Object || !owner.TryGetProperty(name, out var member))
            return false;
        switch (member.ValueKind)
        {
            case JsonValueKind.Null:
                return true;
            case JsonValueKind.String:
                value = member.GetString();
                return true;
            default:
                return false;
        }
    }

    /// <summary>One signed board table: its id, name, occupant and moved-from label.</summary>
    static bool TryReadSignedTable(JsonElement table, out SignedBoardTable seat)
    {
        seat = null!;
        if (!TryReadSignedString(table, "syncId", out var syncId) || syncId is null ||
            !TryReadSignedString(table, "name", out var name) ||
            !TryReadSignedString(table, "occupyingOrderSyncId", out var occupant))
        {
            return false;
        }
        // The moved-from label is optional on the signed board.
        if (!TryReadSignedString(table, MovedFromNameField, out var movedFrom))
            movedFrom = null;
        // name, occupant and movedFrom may still be null here, because a JSON null member reads as
        // null.
        seat = new SignedBoardTable(syncId, name!, occupant!, movedFrom!);
        return true;
    }
}
