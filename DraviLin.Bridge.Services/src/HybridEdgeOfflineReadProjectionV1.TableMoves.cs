/*
 * Projects table moves, table merges and table operational-state changes from an overlay of
 * per-aggregate entries onto a cached table board, plus its kitchen and delivery lists. Each
 * operation's entries are parsed into claims and checked against their payloads and against each
 * other. The order's version lane is advanced first, and the board is edited only when that step
 * reports true and a table-board body exists. Before editing, the tables on the board must still
 * hold the claimed prior state, or a durable local floor head or released bill must account for
 * the difference. The "already canonical" checks decide whether the board already shows an
 * operation's acknowledged result, so replaying it would be wrong.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// Sorts each merge claim by where its lane stands in Versions and decides from the mix. For
    /// example, an order lane at 4 with previous version 4 is "previous"; an acked order lane at 7
    /// with resulting version 5 is "resulting". A missing acked order lane is "canonical-absence",
    /// which fits a source order that the merge removed. Table lanes that match neither version are
    /// dropped, so if every claim is a table that has moved ahead, the set is empty and the method
    /// returns false.
    /// </summary>
    private bool IsTableMergeAlreadyCanonical(IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries)
    {
      var states = entries.Select(ParseTableMergeClaim).ToArray().Select(claim =>
      {
        var lane = new AggregateKey(claim.Entry.AggregateType, claim.Entry.AggregateId);
        if (Versions.TryGetValue(lane, out var current))
        {
          if (current == claim.Entry.PreviousAggregateVersion) return "previous";
          if (current == claim.Entry.ResultingAggregateVersion &&
              claim.Entry.TransportState == "acked") return "resulting";
          // Only order lanes may run past an acked result; a table lane past it falls through to
          // "table-ahead" below.
          if (claim.Entry.AggregateType == "order" &&
              claim.Entry.TransportState == "acked" &&
              current > claim.Entry.ResultingAggregateVersion) return "resulting";
          return claim.Entry.AggregateType == "table" ? "table-ahead" : "invalid";
        }
        return claim.Entry.AggregateType == "order" &&
               claim.Entry.TransportState == "acked" ? "canonical-absence" : "invalid";
      }).Where(value => value != "table-ahead").ToArray();
      // Every remaining lane still at its base means the merge has not been applied yet, so it is
      // not canonical.
      if (states.All(value => value == "previous")) return false;
      // At least one absence is needed here; otherwise the all-"resulting" test below decides.
      if (states.Contains("canonical-absence") && states.All(value =>
            value is "canonical-absence" or "resulting")) return true;
      if (states.All(value => value == "resulting")) return true;
      // Any other mix, including one "invalid" lane, is accepted only when durable heads hold the
      // merge; otherwise it is a base mismatch.
      if (IsTableMergeHeldByDurableHeads(entries)) return false;
      throw BaseMismatch("state-moved");
    }

    /// <summary>
    /// Floor bundles only. Each order entry's lane must be missing or at or below its previous
    /// version, and some durable head for that order must reach the resulting version. For example,
    /// with lane 3, previous 3 and resulting 4, a head at version 4 holds the entry. Table entries
    /// are not checked, and a set with no order entries passes on the bundle-type test alone.
    /// </summary>
    private bool IsTableMergeHeldByDurableHeads(IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries) =>
        _bundleType == FloorBundle && entries.Where(entry =>
                entry.AggregateType == "order").All(entry =>
                    (!Versions.TryGetValue(new AggregateKey(entry.AggregateType, entry.AggregateId), out var current) ||
                     current <= entry.PreviousAggregateVersion) &&
                    _durableLocalCurrentFloorHeads.Any(head =>
                        head.OrderStableSyncId == entry.AggregateId &&
                        head.Version >= entry.ResultingAggregateVersion));

    /// <summary>
    /// Adds to the merge-style head check a test that the target table on the board still shows the
    /// claimed prior state, or a state that a released or paid bill explains.
    /// </summary>
    private bool IsTableMoveHeldByDurableHeads(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        JsonObject? targetTable,
        MoveClaim targetClaim) =>
        _bundleType == FloorBundle &&
        targetTable is not null &&
        TableHeldAsClaimed(targetTable, targetClaim) &&
        IsTableMergeHeldByDurableHeads(entries);

    /// <summary>
    /// True when a floor bundle no longer lists the order on the board but a durable head has
    /// reached the resulting version.
    /// </summary>
    private bool IsAbsentBoardOrderHeldByDurableHead(string orderStableSyncId, long resultingVersion) =>
        _bundleType == FloorBundle &&
        FindBoardOrder(orderStableSyncId) is null &&
        _durableLocalCurrentFloorHeads.Any(head =>
            head.OrderStableSyncId == orderStableSyncId &&
            head.Version >= resultingVersion);

    /// <summary>
    /// Checks that the board shows exactly the move's result. The order is at its resulting version
    /// and points at the target table. Both tables show their resulting occupancy, and the source
    /// table looks fully released. Every kitchen and delivery row for the order carries the
    /// resulting version and the target table's name, or an empty name when the table has none.
    /// </summary>
    private bool HasExactCanonicalMoveState(
        HybridEdgePosOrderTableMoveOverlayPayloadV2 seed,
        MoveClaim orderClaim,
        MoveClaim sourceClaim,
        MoveClaim targetClaim)
    {
      var order = FindBoardOrder(seed.OrderStableSyncId);
      var source = FindBoardTable(seed.SourceTableStableSyncId);
      var target = FindBoardTable(seed.TargetTableStableSyncId);
      return order is not null &&
             source is not null &&
             target is not null &&
             RequirePositiveInt64(order, "version") == orderClaim.Entry.ResultingAggregateVersion &&
             StringValue(order, "tableSyncId") == seed.TargetTableStableSyncId &&
             TableMatchesResult(source, sourceClaim) &&
             TableMatchesResult(target, targetClaim) &&
             ReleasedTableProjectionMatches(source) &&
             BoardTableMatchesOrder(order) &&
             WorkflowOrderLocationMatches(
                 seed.OrderStableSyncId,
                 orderClaim.Entry.ResultingAggregateVersion,
                 ReadNullableString(target, "name") ?? string.Empty);
    }

    /// <summary>
    /// Checks that the board shows exactly the merge's result. The source order is gone, the target
    /// claim carries a resulting order state whose order snapshot passes
    /// HasExactCanonicalOrderSnapshot, and both tables show their resulting occupancy, with the
    /// source table released. The board's target order only has to be present; its fields are not
    /// compared here.
    /// </summary>
    private bool HasExactCanonicalMergeState(
        HybridEdgePosOrderTableMergeOverlayPayloadV2 seed,
        MergeClaim targetOrderClaim,
        MergeClaim sourceTableClaim,
        MergeClaim targetTableClaim)
    {
      var target = targetOrderClaim.Payload.ResultingOrderState;
      var targetOrder = FindBoardOrder(seed.TargetOrderStableSyncId);
      var sourceTable = FindBoardTable(seed.SourceTableStableSyncId);
      var targetTable = FindBoardTable(seed.TargetTableStableSyncId);
      return FindBoardOrder(seed.SourceOrderStableSyncId) is null &&
             target is not null &&
             targetOrder is not null &&
             HasExactCanonicalOrderSnapshot(target.Order) &&
             sourceTable is not null &&
             targetTable is not null &&
             TableMatchesResult(sourceTable, sourceTableClaim) &&
             TableMatchesResult(targetTable, targetTableClaim) &&
             ReleasedTableProjectionMatches(sourceTable);
    }

    /// <summary>
    /// The board table must show the claim's resulting occupancy version exactly, an equivalent
    /// status, and an isOccupied flag that is present and true only for "Occupied". Its occupant
    /// must also equal the resulting occupant, where a null occupant on both sides counts as equal.
    /// </summary>
    private static bool TableMatchesResult(JsonObject table, MoveClaim claim) =>
        RequirePositiveInt64(table, "occupancyVersion") == claim.Entry.ResultingAggregateVersion &&
        SameTableStatus(StringValue(table, "status"), claim.Payload.ResultingStatus) &&
        table.ContainsKey("isOccupied") &&
        BoolValue(table, "isOccupied") == (claim.Payload.ResultingStatus == "Occupied") &&
        ReadNullableString(table, "occupyingOrderSyncId") ==
        claim.Payload.ResultingOccupyingOrderStableSyncId;

    /// <summary>
    /// Merge-claim form of the same result test, with identical rules.
    /// </summary>
    private static bool TableMatchesResult(JsonObject table, MergeClaim claim) =>
        RequirePositiveInt64(table, "occupancyVersion") == claim.Entry.ResultingAggregateVersion &&
        SameTableStatus(StringValue(table, "status"), claim.Payload.ResultingStatus) &&
        table.ContainsKey("isOccupied") &&
        BoolValue(table, "isOccupied") == (claim.Payload.ResultingStatus == "Occupied") &&
        ReadNullableString(table, "occupyingOrderSyncId") ==
        claim.Payload.ResultingOccupyingOrderStableSyncId;

    /// <summary>
    /// An order's base is covered when its board version equals the claim's previous version. On a
    /// floor bundle it is also covered when the board is behind and a durable head reaches that
    /// previous version. For example, board 5, previous 7 and a head at 8 pass, but a board at 8
    /// does not.
    /// </summary>
    private bool IsOrderBaseCovered(JsonObject order, string orderStableSyncId, long previousVersion)
    {
        var current = RequirePositiveInt64(order, "version");
        return current == previousVersion ||
               (_bundleType == FloorBundle && current < previousVersion &&
                _durableLocalCurrentFloorHeads.Any(head =>
                    head.OrderStableSyncId == orderStableSyncId &&
                    head.Version >= previousVersion));
    }

    /// <summary>
    /// True when any acked entry's lane in Versions has moved past that entry's resulting version.
    /// </summary>
    private bool IsBoardAheadOfAcknowledged(IEnumerable<HybridEdgeAggregateOverlayEntryV2> entries) =>
        entries.Any(entry =>
            entry.TransportState == "acked" &&
            Versions.TryGetValue(new AggregateKey(entry.AggregateType, entry.AggregateId), out var current) &&
            current > entry.ResultingAggregateVersion);

    /// <summary>
    /// "Free" and "Available" are treated as the same status; any other pair must match exactly, so
    /// a board "Available" against a claimed "Free" passes. A null board status never matches
    /// "Free" or "Available".
    /// </summary>
    private static bool SameTableStatus(string? board, string previous)
    {
        return string.Equals(board, previous, StringComparison.Ordinal) ||
               ((board is "Free" or "Available") && previous is "Free" or "Available");
    }

    /// <summary>
    /// Prior-state test: unlike the result test, the occupancy version only needs to be positive,
    /// while status, the occupied flag and the occupant must match the claim's previous values.
    /// </summary>
    private static bool TableMatchesPrevious(JsonObject table, MoveClaim claim) =>
        RequirePositiveInt64(table, "occupancyVersion") > 0 &&
        SameTableStatus(StringValue(table, "status"), claim.Payload.PreviousStatus) &&
        table.ContainsKey("isOccupied") &&
        BoolValue(table, "isOccupied") == (claim.Payload.PreviousStatus == "Occupied") &&
        ReadNullableString(table, "occupyingOrderSyncId") ==
        claim.Payload.PreviousOccupyingOrderStableSyncId;

    /// <summary>
    /// A table counts as held when it shows the claimed prior state exactly. It also counts when a
    /// different, paid bill the board shows has given the table up, or when all the board's bills
    /// for a table claimed free have left it.
    /// </summary>
    private bool TableHeldAsClaimed(JsonObject table, MoveClaim claim) =>
        TableMatchesPrevious(table, claim) ||
        ShownBillGaveTableToClaimed(
            table,
            claim.Payload.AggregateId,
            claim.Payload.PreviousStatus,
            claim.Payload.PreviousOccupyingOrderStableSyncId) ||
        BoardBillsReleasedForClaim(
            table,
            claim.Payload.PreviousStatus,
            claim.Payload.PreviousOccupyingOrderStableSyncId);

    private bool TableHeldAsClaimed(JsonObject table, MergeClaim claim) =>
        TableMatchesPrevious(table, claim) ||
        ShownBillGaveTableToClaimed(
            table,
            claim.Payload.AggregateId,
            claim.Payload.PreviousStatus,
            claim.Payload.PreviousOccupyingOrderStableSyncId) ||
        BoardBillsReleasedForClaim(
            table,
            claim.Payload.PreviousStatus,
            claim.Payload.PreviousOccupyingOrderStableSyncId);

    /// <summary>
    /// Applies only to claims of a free table with no occupant. The board table must be open, have
    /// a positive occupancy version and a plain status, and the raw table-board response must not
    /// list it as Reserved or Admin. The board's own orders must show that every bill bound to the
    /// table has left it.
    /// </summary>
    private bool BoardBillsReleasedForClaim(
        JsonObject table,
        string claimedStatus,
        string? claimedOccupant) =>
        claimedOccupant is null &&
        claimedStatus is "Free" or "Available" &&
        RequirePositiveInt64(table, "occupancyVersion") > 0 &&
        !BoolValue(table, "isClosed") &&
        StringValue(table, "status") is "Free" or "Available" or "Occupied" &&
        !IsSignedTableReservedOrAdmin(ReadNullableString(table, "syncId")) &&
        BoardBillsLeftTable(table);

    /// <summary>
    /// Reads the raw successful (200) response for the table board, not the projected copy, so
    /// edits made by this projection do not change the answer.
    /// </summary>
    private bool IsSignedTableReservedOrAdmin(string? tableStableSyncId)
    {
      // A null id, no such response, a non-object body or a missing "tables" array all count as
      // not reserved.
      if (tableStableSyncId is null ||
          _source.Responses.FirstOrDefault(value =>
            value.Status == 200 &&
                               string.Equals(value.RequestKey, TableBoardKey, StringComparison.Ordinal))?.Body
             is not { ValueKind: System.Text.Json.JsonValueKind.Object } body ||
          !body.TryGetProperty("tables", out var tables) ||
          tables.ValueKind != System.Text.Json.JsonValueKind.Array) return false;
      // Table ids are matched ignoring case here, while most other id comparisons in this file are
      // ordinal.
      foreach (var value in tables.EnumerateArray())
        if (value.ValueKind == System.Text.Json.JsonValueKind.Object &&
            value.TryGetProperty("syncId", out var sync) &&
            sync.ValueKind == System.Text.Json.JsonValueKind.String &&
            string.Equals(sync.GetString(), tableStableSyncId, StringComparison.OrdinalIgnoreCase) &&
            value.TryGetProperty("status", out var status) &&
            status.ValueKind == System.Text.Json.JsonValueKind.String &&
            status.GetString() is "Reserved" or "Admin") return true;
      return false;
    }

    /// <summary>
    /// Needs _simpleTrustTableSteps, a table-board body and a numeric table id; without any of them
    /// it returns false.
    /// </summary>
    private bool BoardBillsLeftTable(JsonObject table)
    {
      if (!_simpleTrustTableSteps ||
          TryObjectBody(TableBoardKey) is not { } boardBody ||
          ReadNullableInt32(table, "id") is not { } tableId) return false;
      var tableStableSyncId = ReadNullableString(table, "syncId");
      // Orders are tied to the table by numeric "tableId", and only orders that
      // IsTableOccupancyBindingOrder accepts are counted.
      var relevant = RequireArray(boardBody, "orders")
                       .OfType<JsonObject>()
                       .Where(order => ReadNullableInt32(order, "tableId") == tableId &&
                                       IsTableOccupancyBindingOrder(order))
                       .ToArray();
      var shown = ReadNullableString(table, "occupyingOrderSyncId");
      // No bound orders means false. Every bound order must have a committed head that left this
      // table, and an occupant the table shows must be one of those orders.
      return relevant.Length > 0 &&
             relevant.All(order => HasCommittedHeadLeftTable(order, tableStableSyncId)) &&
             (shown is null ||
              relevant.Any(order => StringValue(order, "syncId") == shown));
    }

    /// <summary>
    /// Applies when the table shows an occupant other than the claimed one while its status and
    /// occupied flag still match the claimed prior values. The table's id here is the claim's
    /// aggregate id.
    /// </summary>
    private bool ShownBillGaveTableToClaimed(
      JsonObject table,
      string tableStableSyncId,
      string previousStatus,
      string? claimedOccupant)
    {
      if (claimedOccupant is not null &&
          ReadNullableString(table, "occupyingOrderSyncId") is { } shown &&
          shown != claimedOccupant &&
          RequirePositiveInt64(table, "occupancyVersion") > 0 &&
          SameTableStatus(StringValue(table, "status"), previousStatus) &&
          BoolValue(table, "isOccupied") == (previousStatus == "Occupied") &&
          FindBoardOrder(shown) is { } shownOrder)
      {
        // Whether the table was given up is decided by IsYieldingPaidBill on the order the table
        // shows.
        return IsYieldingPaidBill(shownOrder, tableStableSyncId);
      }
      return false;
    }

    /// <summary>
    /// Merge-claim form of the prior-state test, with the same rules as the move form.
    /// </summary>
    private static bool TableMatchesPrevious(JsonObject table, MergeClaim claim) =>
        RequirePositiveInt64(table, "occupancyVersion") > 0 &&
        SameTableStatus(StringValue(table, "status"), claim.Payload.PreviousStatus) &&
        table.ContainsKey("isOccupied") &&
        BoolValue(table, "isOccupied") == (claim.Payload.PreviousStatus == "Occupied") &&
        ReadNullableString(table, "occupyingOrderSyncId") ==
        claim.Payload.PreviousOccupyingOrderStableSyncId;

    /// <summary>
    /// A kitchen or delivery list with no body is treated as matching. Rows for other orders are
    /// ignored, and every row for this order must carry the given version and table name.
    /// </summary>
    private bool WorkflowOrderLocationMatches(string orderId, long orderVersion, string tableName) =>
        new[] { KitchenKey, DeliveryKey }.All(key =>
        {
            var values = TryArrayBody(key);
            return values is null ||
                   values.OfType<JsonObject>()
                         .Where(item => StringValue(item, "orderSyncId") == orderId)
                         .All(item => RequirePositiveInt64(item, "orderVersion") == orderVersion &&
                                      StringValue(item, "tableName") == tableName);
        });

    /// <summary>
    /// A released table must show no active order and no order ids. "activeOrderId",
    /// "currentOrderId", "orderTotalAmount" and "totalPaid" must each be absent or JSON null.
    /// Amount due and change must be zero, and the four work and gap flags must be present and
    /// false.
    /// </summary>
    private static bool ReleasedTableProjectionMatches(JsonObject table) =>
        table.ContainsKey("hasActiveOrder") &&
        !BoolValue(table, "hasActiveOrder") &&
        table["activeOrderId"] is null &&
        table["currentOrderId"] is null &&
        table["orderTotalAmount"] is null &&
        table["totalPaid"] is null &&
        DecimalValue(table, "amountDue") == 0m &&
        DecimalValue(table, "changeAmount") == 0m &&
        table.ContainsKey("hasUnpaidAmount") && !BoolValue(table, "hasUnpaidAmount") &&
        table.ContainsKey("hasOperationalWork") && !BoolValue(table, "hasOperationalWork") &&
        table.ContainsKey("kitchenGap") && !BoolValue(table, "kitchenGap") &&
        table.ContainsKey("deliveryGap") && !BoolValue(table, "deliveryGap");

    /// <summary>
    /// Parses one move entry's payload and requires it to restate the entry exactly, including the
    /// SHA fields. Its PayloadKind must also fit the aggregate type: the order kind for "order" and
    /// the table kind for any other type.
    /// </summary>
    private static MoveClaim ParseTableMoveClaim(HybridEdgeAggregateOverlayEntryV2 entry)
    {
        var payload = RequireCanonicalPayload(entry);
        try
        {
            var parsed = HybridEdgePosOrderTableMoveOverlayPayloadV2.Parse(payload);
            if (!ExactClaim(
                    entry, parsed.OperationId, parsed.AggregateType, parsed.AggregateId,
                    parsed.PreviousAggregateVersion, parsed.ResultingAggregateVersion,
                    parsed.CommandSha256, parsed.KernelResultSha256) ||
                entry.PayloadKind != (parsed.AggregateType == "order"
                    ? "pos-order-table-move-order-v2"
                    : "pos-order-table-move-table-v2"))
                throw InvalidOverlay();
            return new MoveClaim(entry, parsed);
        }
        finally
        {
            // The payload buffer is zeroed in finally, so it is cleared whether parsing succeeds
            // or throws.
            CryptographicOperations.ZeroMemory(payload.AsSpan());
        }
    }

    /// <summary>
    /// Merge form of the same parse, with merge payload kinds and the same buffer zeroing.
    /// </summary>
    private static MergeClaim ParseTableMergeClaim(HybridEdgeAggregateOverlayEntryV2 entry)
    {
        var payload = RequireCanonicalPayload(entry);
        try
        {
            var parsed = HybridEdgePosOrderTableMergeOverlayPayloadV2.Parse(payload);
            if (!ExactClaim(
                    entry, parsed.OperationId, parsed.AggregateType, parsed.AggregateId,
                    parsed.PreviousAggregateVersion, parsed.ResultingAggregateVersion,
                    parsed.CommandSha256, parsed.KernelResultSha256) ||
                entry.PayloadKind != (parsed.AggregateType == "order"
                    ? "pos-order-table-merge-order-v2"
                    : "pos-order-table-merge-table-v2"))
                throw InvalidOverlay();
            return new MergeClaim(entry, parsed);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload.AsSpan());
        }
    }

    /// <summary>
    /// The entry's operation, aggregate, both versions and both hashes must equal the payload's;
    /// hashes are compared through FixedSha.
    /// </summary>
    private static bool ExactClaim(
        HybridEdgeAggregateOverlayEntryV2 entry,
        string operationId,
        string aggregateType,
        string aggregateId,
        long previousVersion,
        long resultingVersion,
        string commandSha256,
        string resultSha256) =>
        entry.OperationId == operationId &&
        entry.AggregateType == aggregateType &&
        entry.AggregateId == aggregateId &&
        entry.PreviousAggregateVersion == previousVersion &&
        entry.ResultingAggregateVersion == resultingVersion &&
        FixedSha(entry.CommandSha256, commandSha256) &&
        FixedSha(entry.ResultSha256, resultSha256);

    /// <summary>
    /// Two move records belong to one move only when they share the bundle binding hash and all
    /// three stable ids.
    /// </summary>
    private static bool SameMoveBinding(
        HybridEdgePosOrderTableMoveOverlayPayloadV2 left,
        HybridEdgePosOrderTableMoveOverlayPayloadV2 right) =>
        FixedSha(left.BundleBindingSha256, right.BundleBindingSha256) &&
        left.OrderStableSyncId == right.OrderStableSyncId &&
        left.SourceTableStableSyncId == right.SourceTableStableSyncId &&
        left.TargetTableStableSyncId == right.TargetTableStableSyncId;

    /// <summary>
    /// Merge records must share the binding hash and all four stable ids: both orders and both
    /// tables.
    /// </summary>
    private static bool SameMergeBinding(
        HybridEdgePosOrderTableMergeOverlayPayloadV2 left,
        HybridEdgePosOrderTableMergeOverlayPayloadV2 right) =>
        FixedSha(left.BundleBindingSha256, right.BundleBindingSha256) &&
        left.SourceOrderStableSyncId == right.SourceOrderStableSyncId &&
        left.TargetOrderStableSyncId == right.TargetOrderStableSyncId &&
        left.SourceTableStableSyncId == right.SourceTableStableSyncId &&
        left.TargetTableStableSyncId == right.TargetTableStableSyncId;

    /// <summary>
    /// Sets the table's occupancy from the claim's result. The version comes from
    /// ProjectedTableVersion, so a newer version already held for the table is kept rather than
    /// lowered.
    /// </summary>
    private void ApplyTableTransition(JsonObject table, MoveClaim claim)
    {
        table["occupancyVersion"] = ProjectedTableVersion(claim.Entry);
        table["status"] = claim.Payload.ResultingStatus;
        table["isOccupied"] = claim.Payload.ResultingStatus == "Occupied";
        table["occupyingOrderSyncId"] = claim.Payload.ResultingOccupyingOrderStableSyncId;
        table["localOperational"] = BuildLocalOperationalBinding(claim.Entry);
    }

    /// <summary>
    /// Merge form of the same table update.
    /// </summary>
    private void ApplyTableTransition(JsonObject table, MergeClaim claim)
    {
        table["occupancyVersion"] = ProjectedTableVersion(claim.Entry);
        table["status"] = claim.Payload.ResultingStatus;
        table["isOccupied"] = claim.Payload.ResultingStatus == "Occupied";
        table["occupyingOrderSyncId"] = claim.Payload.ResultingOccupyingOrderStableSyncId;
        table["localOperational"] = BuildLocalOperationalBinding(claim.Entry);
    }

    /// <summary>
    /// Drops every kitchen and delivery row for the order. Matches are copied first because
    /// removing nodes while enumerating the same JsonArray would fail.
    /// </summary>
    private void RemoveWorkflowOrder(string orderId)
    {
        foreach (var key in new[] { KitchenKey, DeliveryKey })
        {
            if (TryArrayBody(key) is not { } values) continue;
            foreach (var node in values.OfType<JsonObject>()
                                        .Where(item => StringValue(item, "orderSyncId") == orderId)
                                        .ToArray())
                values.Remove(node);
        }
    }

    /// <summary>
    /// The occupancy version a table shows after this entry: its resulting version, or a newer
    /// version the projection already holds for that table.
    /// </summary>
    private long ProjectedTableVersion(HybridEdgeAggregateOverlayEntryV2 entry) =>
        Versions.TryGetValue(new AggregateKey(entry.AggregateType, entry.AggregateId), out var current) &&
        current > entry.ResultingAggregateVersion
            ? current
            : entry.ResultingAggregateVersion;

    /// <summary>
    /// The three records of one move, split into the order record and the two table records;
    /// all must share the move's bundle binding.
    /// </summary>
    private static (MoveClaim Order, MoveClaim Source, MoveClaim Target) ReadTableMoveClaims(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> operation)
    {
        // Every entry is parsed and checked before any counting, so one malformed record rejects
        // the whole operation.
        var claims = operation.Select(ParseTableMoveClaim).ToArray();
        var orderClaims = claims.Where(static claim => claim.Entry.AggregateType == "order").ToArray();
        // A move needs exactly three records, and exactly one of them for the order.
        if (claims.Length != 3 || orderClaims.Length != 1)
            throw InvalidOverlay();
        var seed = orderClaims[0].Payload;
        // The order's payload serves as the reference, and every record, including the order's
        // own, must carry the same binding.
        if (claims.Any(claim => !SameMoveBinding(seed, claim.Payload)))
            throw InvalidOverlay();
        var source = claims.Where(claim => claim.Entry.AggregateType == "table" &&
            claim.Entry.AggregateId == seed.SourceTableStableSyncId).ToArray();
        var target = claims.Where(claim => claim.Entry.AggregateType == "table" &&
            claim.Entry.AggregateId == seed.TargetTableStableSyncId).ToArray();
        // If source and target share an id, both lookups find two records and the move is
        // rejected.
        if (source.Length != 1 || target.Length != 1)
            throw InvalidOverlay();
        return (orderClaims[0], source[0], target[0]);
    }

    /// <summary>
    /// Like a merge, a move counts as already canonical when every lane shows its acknowledged
    /// result; a move still at its base is not, and any other mix must be held by durable heads.
    /// </summary>
    private bool IsTableMoveAlreadyCanonical(IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries)
    {
        var (order, source, target) = ReadTableMoveClaims(entries);
        // Every lane must be known and exactly at its previous version; one missing lane makes the
        // move not "at base".
        var atBase = new[] { order, source, target }.All(claim =>
            Versions.TryGetValue(new AggregateKey(claim.Entry.AggregateType, claim.Entry.AggregateId),
                out var current) &&
            current == claim.Entry.PreviousAggregateVersion);
        if (atBase)
            return false;
        // Canonical only when all three records are acked and the board shows the exact result.
        if (new[] { order, source, target }.All(static claim => claim.Entry.TransportState == "acked") &&
            HasExactCanonicalMoveState(order.Payload, order, source, target))
        {
            return true;
        }
        // Anything between base and result is tolerated only when durable heads and the target
        // table's held state explain it.
        if (IsTableMoveHeldByDurableHeads(entries, FindBoardTable(order.Payload.TargetTableStableSyncId), target))
            return false;
        throw BaseMismatch("state-moved");
    }

    /// <summary>
    /// Moves the order to its target table on the board: the order's version and table, both
    /// tables' occupancy, and the table name on its kitchen and delivery rows.
    /// </summary>
    private void ApplyTableMove(IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> operation)
    {
        var (orderClaim, sourceClaim, targetClaim) = ReadTableMoveClaims(operation);
        var seed = orderClaim.Payload;
        // When the order lane does not advance, the whole move is skipped, including the table
        // lanes and the board.
        if (!AdvanceVersion("order", seed.OrderStableSyncId,
                orderClaim.Entry.PreviousAggregateVersion,
                orderClaim.Entry.ResultingAggregateVersion,
                orderClaim.Entry.TransportState))
        {
            return;
        }
        // Table lanes advance with allowMissingBase, and their results are not checked.
        AdvanceVersion("table", sourceClaim.Entry.AggregateId,
            sourceClaim.Entry.PreviousAggregateVersion, sourceClaim.Entry.ResultingAggregateVersion,
            sourceClaim.Entry.TransportState, allowMissingBase: true);
        AdvanceVersion("table", targetClaim.Entry.AggregateId,
            targetClaim.Entry.PreviousAggregateVersion, targetClaim.Entry.ResultingAggregateVersion,
            targetClaim.Entry.TransportState, allowMissingBase: true);
        // Versions stay advanced even when there is no table-board body to edit.
        if (TryObjectBody(TableBoardKey) is not { } board)
            return;
        // From here the order and both tables must exist on the board; a missing one is a base
        // mismatch, not a skip.
        var order = FindBoardOrder(seed.OrderStableSyncId) ?? throw BaseMismatch("base-missing");
        var source = FindBoardTable(seed.SourceTableStableSyncId) ?? throw BaseMismatch("base-missing");
        var target = FindBoardTable(seed.TargetTableStableSyncId) ?? throw BaseMismatch("base-missing");
        // All prior-state checks run before any write, so a mismatch leaves the board unchanged.
        if (!IsOrderBaseCovered(order, seed.OrderStableSyncId, orderClaim.Entry.PreviousAggregateVersion) ||
            !TableHeldAsClaimed(source, sourceClaim) || !TableHeldAsClaimed(target, targetClaim))
        {
            throw BaseMismatch("state-moved");
        }
        order["version"] = orderClaim.Entry.ResultingAggregateVersion;
        order["tableSyncId"] = seed.TargetTableStableSyncId;
        // The numeric table id is copied only when the target table has one; otherwise the order
        // keeps its old "tableId".
        if (ReadNullableInt32(target, "id") is { } targetTableId)
            order["tableId"] = targetTableId;
        order["localOperational"] = BuildLocalOperationalBinding(orderClaim.Entry);
        ApplyTableTransition(source, sourceClaim);
        ApplyTableTransition(target, targetClaim);
        // Kitchen and delivery rows follow the order: they take its resulting version and the
        // target's name, or an empty string.
        var targetName = ReadNullableString(target, "name") ?? string.Empty;
        foreach (var key in new[] { KitchenKey, DeliveryKey })
        {
            if (TryArrayBody(key) is not { } rows)
                continue;
            foreach (var row in rows.OfType<JsonObject>()
                         .Where(row => StringValue(row, "orderSyncId") == seed.OrderStableSyncId))
            {
                row["orderVersion"] = orderClaim.Entry.ResultingAggregateVersion;
                row["tableName"] = targetName;
            }
        }
        // RefreshAllTables runs once, after every edit to the order, the tables and the rows.
        RefreshAllTables(board);
    }

    /// <summary>
    /// Folds the source order into the target on the board: the target order takes its resulting
    /// state, the source order leaves the board, and both tables take their occupancy results.
    /// </summary>
    private void ApplyTableMerge(IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> operation)
    {
        // A merge carries exactly four records: two orders and two tables.
        var claims = operation.Select(ParseTableMergeClaim).ToArray();
        if (claims.Length != 4)
            throw InvalidOverlay();
        // The first record's payload is the reference for the shared binding.
        var seed = claims[0].Payload;
        if (claims.Any(claim => !SameMergeBinding(seed, claim.Payload)))
            throw InvalidOverlay();
        // Finds the one record for an aggregate; a missing record gives a default and then
        // InvalidOverlay.
        MergeClaim Single(string aggregateType, string aggregateId) =>
            claims.Where(claim => claim.Entry.AggregateType == aggregateType &&
                    claim.Entry.AggregateId == aggregateId)
                .DefaultIfEmpty()
                .Single() ?? throw InvalidOverlay();
        var sourceOrder = Single("order", seed.SourceOrderStableSyncId);
        var targetOrder = Single("order", seed.TargetOrderStableSyncId);
        var sourceTable = Single("table", seed.SourceTableStableSyncId);
        var targetTable = Single("table", seed.TargetTableStableSyncId);
        // The target order's record must carry its resulting order state, because that state
        // replaces the order on the board.
        var targetState = targetOrder.Payload.ResultingOrderState ?? throw InvalidOverlay();
        // The target order's lane decides whether the merge applies; the other three lanes advance
        // only after it does.
        if (!AdvanceVersion("order", seed.TargetOrderStableSyncId,
                targetOrder.Entry.PreviousAggregateVersion,
                targetOrder.Entry.ResultingAggregateVersion,
                targetOrder.Entry.TransportState))
        {
            return;
        }
        AdvanceVersion("order", seed.SourceOrderStableSyncId,
            sourceOrder.Entry.PreviousAggregateVersion, sourceOrder.Entry.ResultingAggregateVersion,
            sourceOrder.Entry.TransportState, allowMissingBase: true);
        AdvanceVersion("table", seed.SourceTableStableSyncId,
            sourceTable.Entry.PreviousAggregateVersion, sourceTable.Entry.ResultingAggregateVersion,
            sourceTable.Entry.TransportState, allowMissingBase: true);
        AdvanceVersion("table", seed.TargetTableStableSyncId,
            targetTable.Entry.PreviousAggregateVersion, targetTable.Entry.ResultingAggregateVersion,
            targetTable.Entry.TransportState, allowMissingBase: true);
        if (TryObjectBody(TableBoardKey) is not { } board)
            return;
        // Only the two tables are checked against their prior state; the orders themselves are not
        // compared before being replaced or removed.
        var sourceBoardTable = FindBoardTable(seed.SourceTableStableSyncId) ?? throw BaseMismatch("base-missing");
        var targetBoardTable = FindBoardTable(seed.TargetTableStableSyncId) ?? throw BaseMismatch("base-missing");
        if (!TableHeldAsClaimed(sourceBoardTable, sourceTable) ||
            !TableHeldAsClaimed(targetBoardTable, targetTable))
        {
            throw BaseMismatch("state-moved");
        }
        // The snapshot is projected before the source order is removed and before the tables
        // change.
        ProjectSnapshot(targetState.Order, targetOrder.Entry, targetState.Notes);
        RemoveBoardOrder(seed.SourceOrderStableSyncId);
        foreach (var key in new[] { KitchenKey, DeliveryKey })
        {
            if (TryArrayBody(key) is not { } rows)
                continue;
            // Source-order rows are copied before removal so the JsonArray is not changed while it
            // is enumerated.
            foreach (var stale in rows.OfType<JsonObject>()
                         .Where(row => StringValue(row, "orderSyncId") == seed.SourceOrderStableSyncId)
                         .ToArray())
            {
                rows.Remove(stale);
            }
        }
        ApplyTableTransition(sourceBoardTable, sourceTable);
        ApplyTableTransition(targetBoardTable, targetTable);
        RefreshAllTables(board);
    }

    /// <summary>
    /// A table's own operational state change (reserve, release, close) on the board.
    /// </summary>
    private void ApplyTableOperationalState(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosTableOperationalStateOverlayPayloadV2 payload)
    {
        // The payload must restate the entry's operation, table, both versions and both hashes. It
        // must also be a table entry of command type "table.operational-state-changed", or the
        // overlay is rejected.
        if (entry.AggregateType != "table" ||
            entry.CommandType != "table.operational-state-changed" ||
            !string.Equals(payload.OperationId, entry.OperationId, StringComparison.Ordinal) ||
            !string.Equals(payload.TableStableSyncId, entry.AggregateId, StringComparison.Ordinal) ||
            payload.PreviousTableVersion != entry.PreviousAggregateVersion ||
            payload.ResultingTableVersion != entry.ResultingAggregateVersion ||
            !FixedSha(payload.CommandSha256, entry.CommandSha256) ||
            !FixedSha(payload.KernelResultSha256, entry.ResultSha256))
        {
            throw InvalidOverlay();
        }
        // When the table lane does not advance, the board is left as it is.
        if (!AdvanceVersion("table", entry.AggregateId, entry.PreviousAggregateVersion,
                entry.ResultingAggregateVersion, entry.TransportState))
        {
            return;
        }
        if (TryObjectBody(TableBoardKey) is not { } board)
            return;
        // Unlike a move or merge, this writes "isClosed" and takes the occupied flag straight from
        // the payload instead of deriving it from the status.
        var table = FindBoardTable(entry.AggregateId) ?? throw BaseMismatch("base-missing");
        table["occupancyVersion"] = ProjectedTableVersion(entry);
        table["status"] = payload.ResultingStatus;
        table["isClosed"] = payload.ResultingIsClosed;
        table["isOccupied"] = payload.ResultingIsOccupied;
        table["occupyingOrderSyncId"] = payload.ResultingOccupyingOrderStableSyncId;
        table["localOperational"] = BuildLocalOperationalBinding(entry);
        RefreshAllTables(board);
    }
}
