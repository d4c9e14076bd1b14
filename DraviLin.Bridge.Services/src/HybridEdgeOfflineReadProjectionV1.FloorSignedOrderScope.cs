/*
 * Builds, from an index of recorded POS screen read responses, a cross-checked scope of order
 * identities and versions for the Floor screens, or null when any read is malformed or disagrees
 * with another. TryCreateFloorSignedOrderScope requires a single successful table-board response.
 * It then passes table-board orders, table refs, kitchen, delivery, delivery-list, dashboard and
 * courier reads through validators that all mutate the same five collections: a
 * stable-ID-to-version map, a visible stable-ID set, two mirrored maps pairing stable IDs with
 * numeric order IDs, and a numeric-ID set. Each validator returns false at the first bad or
 * conflicting row, and the caller turns that into null. ReadFloorOperationalCanonicalOrderIds is a
 * separate, lenient pass over kitchen and delivery reads that skips bad rows instead of failing.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// Extracts the exact committed floor corpus required to verify a Floor
    /// order detail. The table board must be present; kitchen, delivery,
    /// delivery-list, dashboard and courier reads contribute when present.
    ///
    /// Every row shape read here is validated before it contributes to the
    /// offline-visible order scope: table board orders must carry a versioned
    /// stable ID, table refs must agree on their numeric order IDs, kitchen and
    /// delivery rows must be consistently versioned, delivery-list rows must
    /// carry matching stable IDs and versions, dashboard rows and courier rows
    /// must carry a numeric order ID. A malformed or partially correlated shape
    /// returns null.
    /// </summary>
    internal static HybridEdgeFloorSignedOrderScopeV1? TryCreateFloorSignedOrderScope(
        PosScreenReadResponseIndexV1 source)
    {
        // A null index throws; null is returned only for malformed or inconsistent response
        // content.
        ArgumentNullException.ThrowIfNull(source);
        // The table board must match exactly once, with status 200, an object body, and array
        // "orders" and "tables" properties. The optional reads succeed when their key is absent,
        // but fail when it is duplicated, non-200 or not an array.
        if (!TryReadExactFloorResponse(
                source,
                TableBoardKey,
                JsonValueKind.Object,
                out var tableBoard)
            || !tableBoard.TryGetProperty("orders", out var tableBoardOrders)
            || tableBoardOrders.ValueKind != JsonValueKind.Array
            || !tableBoard.TryGetProperty("tables", out var tableRefs)
            || tableRefs.ValueKind != JsonValueKind.Array
            || !TryReadOptionalFloorArrayResponse(source, KitchenKey, out var kitchenRows)
            || !TryReadOptionalFloorArrayResponse(source, DeliveryKey, out var deliveryRows)
            || !TryReadOptionalFloorArrayResponse(source, DeliveryListKey, out var deliveryListRows))
        {
            return null;
        }

        // Keyed by stable sync ID with ordinal comparison, so IDs that differ only by case are
        // separate entries. The first version recorded for an ID is the one every later sighting
        // must equal.
        Dictionary<string, long> versions = new(StringComparer.Ordinal);
        HashSet<string> visibleOrderStableSyncIds = new(StringComparer.Ordinal);
        // This map and the next mirror each other. TryAddFloorCanonicalOrderIdentity keeps them a
        // one-to-one pairing between stable IDs and numeric order IDs.
        Dictionary<string, int> canonicalOrderIdsByStableSyncId = new(StringComparer.Ordinal);
        Dictionary<int, string> stableSyncIdsByCanonicalOrderId = [];
        // Holds every numeric order ID seen, including IDs with no stable pairing: table refs
        // without an anchor, dashboard recent orders, courier rows without a sync ID, and payment
        // history.
        HashSet<int> numericOrderIds = [];

        // Every table-board order must carry a canonical syncId and a positive version. The
        // numeric id is optional. A non-object row fails inside TryReadExactFloorOrderVersion.
        foreach (var row in tableBoardOrders.EnumerateArray())
        {
            // A repeated syncId is accepted only with the same version. For example, rows (A, 3)
            // and (A, 3) pass, but (A, 3) followed by (A, 4) yields null.
            if (!TryReadExactFloorOrderVersion(
                    row,
                    "syncId",
                    "version",
                    out var orderSyncId,
                    out var orderVersion)
                || !TryAddFloorOrderVersion(
                    versions,
                    visibleOrderStableSyncIds,
                    orderSyncId,
                    orderVersion)
                || !TryReadOptionalPositiveFloorNumericId(row, "id", out var rowOrderId))
            {
                return null;
            }

            // When the row has an id, the pairing is recorded. For example, {syncId A, version 2,
            // id 7} pairs A with 7, so a later row pairing B with 7, or A with 8, yields null.
            if (rowOrderId is { } canonicalOrderId
                && !TryAddFloorCanonicalOrderIdentity(
                    canonicalOrderIdsByStableSyncId,
                    stableSyncIdsByCanonicalOrderId,
                    numericOrderIds,
                    orderSyncId,
                    canonicalOrderId))
            {
                return null;
            }
        }

        // Table refs are read after the board's orders, so occupied-table anchors are checked
        // against the pairings those orders already established.
        if (!TryReadFloorTableOrderPresence(
                tableRefs,
                visibleOrderStableSyncIds,
                canonicalOrderIdsByStableSyncId,
                stableSyncIdsByCanonicalOrderId,
                numericOrderIds))
        {
            return null;
        }
        // Kitchen and delivery rows share one validator and the same collections. A stable ID that
        // appears in both must repeat its version and numeric pairing.
        if (kitchenRows is { } kitchen
            && !TryReadExactFloorWorkflowVersions(
                kitchen,
                versions,
                visibleOrderStableSyncIds,
                canonicalOrderIdsByStableSyncId,
                stableSyncIdsByCanonicalOrderId,
                numericOrderIds))
        {
            return null;
        }
        if (deliveryRows is { } delivery
            && !TryReadExactFloorWorkflowVersions(
                delivery,
                versions,
                visibleOrderStableSyncIds,
                canonicalOrderIdsByStableSyncId,
                stableSyncIdsByCanonicalOrderId,
                numericOrderIds))
        {
            return null;
        }
        // Delivery-list rows are stricter than workflow rows: each needs a numeric id and a
        // versioned stable ID, and both are recorded.
        if (deliveryListRows is { } deliveryList
            && !TryReadExactFloorDeliveryListVersions(
                deliveryList,
                versions,
                visibleOrderStableSyncIds,
                canonicalOrderIdsByStableSyncId,
                stableSyncIdsByCanonicalOrderId,
                numericOrderIds))
        {
            return null;
        }
        // Dashboard and courier reads are checked last. They can add visible IDs and pairings but
        // never versions.
        if (!TryReadAdditionalFloorOrderPresence(
                source,
                visibleOrderStableSyncIds,
                canonicalOrderIdsByStableSyncId,
                stableSyncIdsByCanonicalOrderId,
                numericOrderIds))
        {
            return null;
        }

        // Snapshots keep the ordinal comparers, so lookups on the returned scope use the same
        // case-sensitive matching as the checks above.
        return new HybridEdgeFloorSignedOrderScopeV1(
            versions.ToImmutableDictionary(StringComparer.Ordinal),
            visibleOrderStableSyncIds.ToImmutableHashSet(StringComparer.Ordinal),
            canonicalOrderIdsByStableSyncId.ToImmutableDictionary(StringComparer.Ordinal),
            stableSyncIdsByCanonicalOrderId.ToImmutableDictionary(),
            numericOrderIds.ToImmutableHashSet());
    }

    /// <summary>
    /// Unlike the optional readers, zero matches is a failure here. Keys are compared ordinally,
    /// and more than one match, a non-200 status or a body of the wrong kind also fail.
    /// </summary>
    private static bool TryReadExactFloorResponse(
        PosScreenReadResponseIndexV1 source,
        string requestKey,
        JsonValueKind expectedKind,
        out JsonElement body)
    {
        body = default;
        var matches = source.Responses
            .Where(response => string.Equals(response.RequestKey, requestKey, StringComparison.Ordinal))
            .ToArray();
        if (matches.Length != 1
            || matches[0].Status != 200
            || matches[0].Body.ValueKind != expectedKind)
        {
            return false;
        }

        body = matches[0].Body;
        return true;
    }

    /// <summary>
    /// Returns true with a null body when the key is absent, and true with the body when exactly
    /// one 200 array response matches. Callers therefore tell "missing" from "invalid" by the
    /// return value, not by the body.
    /// </summary>
    private static bool TryReadOptionalFloorArrayResponse(
        PosScreenReadResponseIndexV1 source,
        string requestKey,
        out JsonElement? body)
    {
        body = null;
        var matches = source.Responses
            .Where(response => string.Equals(response.RequestKey, requestKey, StringComparison.Ordinal))
            .ToArray();
        if (matches.Length == 0)
        {
            return true;
        }

        if (matches.Length != 1
            || matches[0].Status != 200
            || matches[0].Body.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        body = matches[0].Body;
        return true;
    }

    /// <summary>
    /// Validates kitchen or delivery rows. The stable ID may appear as orderSyncId or
    /// orderStableSyncId, or both if they are equal. orderVersion must be present exactly when a
    /// stable ID is, and orderId may pair with the stable ID. Non-object rows fail.
    /// </summary>
    private static bool TryReadExactFloorWorkflowVersions(
        JsonElement items,
        IDictionary<string, long> versions,
        ISet<string> visibleOrderStableSyncIds,
        IDictionary<string, int> canonicalOrderIdsByStableSyncId,
        IDictionary<int, string> stableSyncIdsByCanonicalOrderId,
        ISet<int> numericOrderIds)
    {
        foreach (var row in items.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            var hasFinalField = row.TryGetProperty("orderSyncId", out _);
            var hasMigrationField = row.TryGetProperty("orderStableSyncId", out _);
            var hasVersion = row.TryGetProperty("orderVersion", out _);
            var hasOrderId = row.TryGetProperty("orderId", out _);
            // TryGetProperty counts a property even when its value is null. A row is skipped only
            // when none of the four keys exist at all; a row with "orderVersion": null is still
            // checked, and fails.
            if (!hasFinalField && !hasMigrationField && !hasVersion && !hasOrderId)
            {
                continue;
            }

            // Each read accepts a missing or null field, but a present field must be a canonical
            // GUID string or a positive Int32.
            if (!TryReadOptionalFloorStableId(row, "orderSyncId", out var finalId)
                || !TryReadOptionalFloorStableId(row, "orderStableSyncId", out var migrationId)
                || !TryReadOptionalPositiveFloorNumericId(row, "orderId", out var orderId))
            {
                return false;
            }
            if (finalId is not null
                && migrationId is not null
                && !string.Equals(finalId, migrationId, StringComparison.Ordinal))
            {
                return false;
            }

            // orderSyncId takes precedence when present; the check above guarantees the two agree
            // when both exist.
            var stableSyncId = finalId ?? migrationId;
            // For example, a row with orderVersion 5 but no stable ID fails, and so does a row
            // with a stable ID but no orderVersion.
            if (hasVersion != (stableSyncId is not null))
            {
                return false;
            }

            var orderVersion = 0L;
            if (hasVersion)
            {
                // The version is re-read together with whichever stable-ID property supplied the
                // ID, so the pair is validated as one unit.
                var expectedPropertyName = finalId is not null
                    ? "orderSyncId"
                    : "orderStableSyncId";
                if (!TryReadExactFloorOrderVersion(
                        row,
                        expectedPropertyName,
                        "orderVersion",
                        out var versionedOrderIdForRow,
                        out orderVersion)
                    || !string.Equals(stableSyncId, versionedOrderIdForRow, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            if (stableSyncId is not null)
            {
                // Records the stable ID as visible, then merges its version with any earlier
                // sighting from the board or another workflow read.
                visibleOrderStableSyncIds.Add(stableSyncId);
                if (hasVersion
                    && !TryAddFloorOrderVersion(
                        versions,
                        visibleOrderStableSyncIds,
                        stableSyncId,
                        orderVersion))
                {
                    return false;
                }
            }

            if (orderId is { } numericOrderId)
            {
                // A numeric ID already paired with a different stable ID fails. A row with only an
                // orderId just adds that numeric ID to the set without pairing it.
                if (!numericOrderIds.Add(numericOrderId)
                    && stableSyncIdsByCanonicalOrderId.TryGetValue(
                        numericOrderId,
                        out var existingCanonicalOrderStableSyncId)
                    && stableSyncId is not null
                    && !string.Equals(
                        existingCanonicalOrderStableSyncId,
                        stableSyncId,
                        StringComparison.Ordinal))
                {
                    return false;
                }

                if (stableSyncId is not null
                    && !TryAddFloorCanonicalOrderIdentity(
                        canonicalOrderIdsByStableSyncId,
                        stableSyncIdsByCanonicalOrderId,
                        numericOrderIds,
                        stableSyncId,
                        numericOrderId))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Each delivery-list row must be an object with a positive id, and with syncId and orderSyncId
    /// that are equal canonical GUIDs sharing the positive "version". The version is merged, and id
    /// is paired with syncId. An empty array passes.
    /// </summary>
    private static bool TryReadExactFloorDeliveryListVersions(
        JsonElement items,
        IDictionary<string, long> versions,
        ISet<string> visibleOrderStableSyncIds,
        IDictionary<string, int> canonicalOrderIdsByStableSyncId,
        IDictionary<int, string> stableSyncIdsByCanonicalOrderId,
        ISet<int> numericOrderIds)
    {
        foreach (var row in items.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object
                || !TryReadRequiredPositiveFloorNumericId(row, "id", out var rowId)
                || !TryReadExactFloorOrderVersion(
                    row,
                    "syncId",
                    "version",
                    out var syncId,
                    out var syncVersion)
                || !TryReadExactFloorOrderVersion(
                    row,
                    "orderSyncId",
                    "version",
                    out var orderSyncId,
                    out var orderVersion)
                || orderVersion != syncVersion
                || !string.Equals(syncId, orderSyncId, StringComparison.Ordinal)
                || !TryAddFloorOrderVersion(
                    versions,
                    visibleOrderStableSyncIds,
                    syncId,
                    syncVersion)
                || !TryAddFloorCanonicalOrderIdentity(
                    canonicalOrderIdsByStableSyncId,
                    stableSyncIdsByCanonicalOrderId,
                    numericOrderIds,
                    syncId,
                    rowId))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Every table entry must be an object whose order anchor is consistent. An empty array
    /// contributes nothing and passes. This method is reused for the dashboard's active tables.
    /// </summary>
    private static bool TryReadFloorTableOrderPresence(
        JsonElement tables,
        ISet<string> visibleOrderStableSyncIds,
        IDictionary<string, int> canonicalOrderIdsByStableSyncId,
        IDictionary<int, string> stableSyncIdsByCanonicalOrderId,
        ISet<int> numericOrderIds)
    {
        foreach (var table in tables.EnumerateArray())
        {
            if (table.ValueKind != JsonValueKind.Object
                || !TryReadFloorTableOrderAnchor(
                    table,
                    visibleOrderStableSyncIds,
                    canonicalOrderIdsByStableSyncId,
                    stableSyncIdsByCanonicalOrderId,
                    numericOrderIds))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A table row may carry a stable occupying order ID and numeric
    /// active/current order IDs. When both numeric forms are present, only the
    /// exact currentOrderId == activeOrderId pair is accepted. Without a stable
    /// anchor the numeric IDs are recorded as visible only; with one, the
    /// numeric ID is correlated to the stable ID.
    /// </summary>
    private static bool TryReadFloorTableOrderAnchor(
        JsonElement table,
        ISet<string> visibleOrderStableSyncIds,
        IDictionary<string, int> canonicalOrderIdsByStableSyncId,
        IDictionary<int, string> stableSyncIdsByCanonicalOrderId,
        ISet<int> numericOrderIds)
    {
        // Any present anchor field must be well formed. For example, activeOrderId 12 with
        // currentOrderId 13 fails, while 12 with 12 passes.
        if (!TryReadOptionalFloorStableId(table, "occupyingOrderSyncId", out var stableAnchor)
            || !TryReadOptionalPositiveFloorNumericId(table, "activeOrderId", out var activeOrderId)
            || !TryReadOptionalPositiveFloorNumericId(table, "currentOrderId", out var currentOrderId)
            || (activeOrderId is not null
                && currentOrderId is not null
                && activeOrderId.Value != currentOrderId.Value))
        {
            return false;
        }
        // An unoccupied table with none of the three fields contributes nothing.
        if (activeOrderId is null && currentOrderId is null && stableAnchor is null)
        {
            return true;
        }
        // Numeric IDs without a stable anchor are recorded only as present, with no pairing, so
        // they cannot conflict with existing pairings.
        if (stableAnchor is null)
        {
            if (activeOrderId is { } activeOrderAnchor)
            {
                numericOrderIds.Add(activeOrderAnchor);
            }
            if (currentOrderId is { } currentOrderAnchor)
            {
                numericOrderIds.Add(currentOrderAnchor);
            }
            return true;
        }

        // The occupying stable ID becomes visible even though this table row supplies no version
        // for it.
        visibleOrderStableSyncIds.Add(stableAnchor);
        // activeOrderId is preferred and currentOrderId is the fallback. They are equal whenever
        // both are present. For example, anchor A with activeOrderId 12 pairs A with 12.
        if ((activeOrderId ?? currentOrderId) is { } canonicalOrderAnchor
            && !TryAddFloorCanonicalOrderIdentity(
                canonicalOrderIdsByStableSyncId,
                stableSyncIdsByCanonicalOrderId,
                numericOrderIds,
                stableAnchor,
                canonicalOrderAnchor))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The reads short-circuit in order: dashboard, then active courier deliveries, then courier
    /// payment history. The first failure stops the rest.
    /// </summary>
    private static bool TryReadAdditionalFloorOrderPresence(
        PosScreenReadResponseIndexV1 source,
        ISet<string> visibleOrderStableSyncIds,
        IDictionary<string, int> canonicalOrderIdsByStableSyncId,
        IDictionary<int, string> stableSyncIdsByCanonicalOrderId,
        ISet<int> numericOrderIds)
        => TryReadFloorDashboardOrderPresence(
               source,
               visibleOrderStableSyncIds,
               canonicalOrderIdsByStableSyncId,
               stableSyncIdsByCanonicalOrderId,
               numericOrderIds)
           && TryReadFloorCourierActiveOrderPresence(
               source,
               visibleOrderStableSyncIds,
               canonicalOrderIdsByStableSyncId,
               stableSyncIdsByCanonicalOrderId,
               numericOrderIds)
           && TryReadFloorCourierPaymentHistoryOrderPresence(source, numericOrderIds);

    private static bool TryReadFloorDashboardOrderPresence(
        PosScreenReadResponseIndexV1 source,
        ISet<string> visibleOrderStableSyncIds,
        IDictionary<string, int> canonicalOrderIdsByStableSyncId,
        IDictionary<int, string> stableSyncIdsByCanonicalOrderId,
        ISet<int> numericOrderIds)
    {
        // The dashboard is matched by key prefix rather than exact key. Any number of prefixed
        // responses other than zero or one fails.
        var matches = source.Responses
            .Where(response => response.RequestKey.StartsWith(DashboardKeyPrefix, StringComparison.Ordinal))
            .ToArray();
        if (matches.Length == 0)
        {
            return true;
        }
        if (matches.Length != 1
            || matches[0].Status != 200
            || matches[0].Body.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var dashboard = matches[0].Body;
        // A missing or null "tables" is skipped. Otherwise it must be an object with an
        // activeTables array, validated with the same anchor rules as the table board.
        if (dashboard.TryGetProperty("tables", out var tableGroups)
            && tableGroups.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
        {
            if (tableGroups.ValueKind != JsonValueKind.Object
                || !tableGroups.TryGetProperty("activeTables", out var activeTables)
                || activeTables.ValueKind != JsonValueKind.Array
                || !TryReadFloorTableOrderPresence(
                    activeTables,
                    visibleOrderStableSyncIds,
                    canonicalOrderIdsByStableSyncId,
                    stableSyncIdsByCanonicalOrderId,
                    numericOrderIds))
            {
                return false;
            }
        }

        // A missing or null "orders" ends the dashboard read successfully, after any active tables
        // have been recorded.
        if (!dashboard.TryGetProperty("orders", out var orders)
            || orders.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return true;
        }

        if (orders.ValueKind != JsonValueKind.Object
            || !orders.TryGetProperty("recentOrders", out var recentOrders)
            || recentOrders.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        // Recent orders contribute only numeric IDs. Every row must be an object with a positive
        // Int32 id.
        foreach (var row in recentOrders.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object
                || !TryReadRequiredPositiveFloorNumericId(row, "id", out var orderId))
            {
                return false;
            }
            numericOrderIds.Add(orderId);
        }

        return true;
    }

    /// <summary>
    /// Each active courier row requires a positive orderId. syncId and orderSyncId are optional but
    /// must be equal: both missing or null passes, while A with null fails.
    /// </summary>
    private static bool TryReadFloorCourierActiveOrderPresence(
        PosScreenReadResponseIndexV1 source,
        ISet<string> visibleOrderStableSyncIds,
        IDictionary<string, int> canonicalOrderIdsByStableSyncId,
        IDictionary<int, string> stableSyncIdsByCanonicalOrderId,
        ISet<int> numericOrderIds)
    {
        if (!TryReadOptionalFloorArrayResponse(
                source,
                CourierActiveDeliveriesKey,
                out var rows))
        {
            return false;
        }
        if (rows is not { } activeRows)
        {
            return true;
        }

        foreach (var row in activeRows.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object
                || !TryReadRequiredPositiveFloorNumericId(row, "orderId", out var orderId)
                || !TryReadOptionalFloorStableId(row, "syncId", out var syncId)
                || !TryReadOptionalFloorStableId(
                    row,
                    "orderSyncId",
                    out var orderSyncId)
                || !string.Equals(syncId, orderSyncId, StringComparison.Ordinal))
            {
                return false;
            }

            // The numeric ID is recorded even without a sync ID. When a sync ID is present, it is
            // also marked visible and paired with the orderId.
            numericOrderIds.Add(orderId);
            if (syncId is not null)
            {
                visibleOrderStableSyncIds.Add(syncId);
                if (!TryAddFloorCanonicalOrderIdentity(
                        canonicalOrderIdsByStableSyncId,
                        stableSyncIdsByCanonicalOrderId,
                        numericOrderIds,
                        syncId,
                        orderId))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Payment history is optional. When present, it must be an object with a "payments" array
    /// whose entries each carry a positive orderId. It adds only numeric IDs.
    /// </summary>
    private static bool TryReadFloorCourierPaymentHistoryOrderPresence(
        PosScreenReadResponseIndexV1 source,
        ISet<int> numericOrderIds)
    {
        if (!TryReadOptionalFloorObjectResponse(
                source,
                CourierPaymentHistoryKey,
                out var history))
        {
            return false;
        }
        if (history is not { } historyBody)
        {
            return true;
        }

        if (!historyBody.TryGetProperty("payments", out var payments)
            || payments.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        foreach (var payment in payments.EnumerateArray())
        {
            if (payment.ValueKind != JsonValueKind.Object
                || !TryReadRequiredPositiveFloorNumericId(payment, "orderId", out var orderId))
            {
                return false;
            }

            numericOrderIds.Add(orderId);
        }

        return true;
    }

    /// <summary>
    /// Same contract as TryReadOptionalFloorArrayResponse, but the single 200 response must have an
    /// object body.
    /// </summary>
    private static bool TryReadOptionalFloorObjectResponse(
        PosScreenReadResponseIndexV1 source,
        string requestKey,
        out JsonElement? body)
    {
        body = null;
        var matches = source.Responses
            .Where(response => string.Equals(response.RequestKey, requestKey, StringComparison.Ordinal))
            .ToArray();
        if (matches.Length == 0)
        {
            return true;
        }
        if (matches.Length != 1
            || matches[0].Status != 200
            || matches[0].Body.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        body = matches[0].Body;
        return true;
    }

    /// <summary>
    /// A missing or null property yields true with a null ID. A present value must be a string that
    /// passes IsCanonicalGuid; for example, a number or an empty string returns false.
    /// </summary>
    private static bool TryReadOptionalFloorStableId(
        JsonElement owner,
        string property,
        out string? stableId)
    {
        stableId = null;
        if (!owner.TryGetProperty(property, out var value)
            || value.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (value.ValueKind != JsonValueKind.String
            || !IsCanonicalGuid(value.GetString()))
        {
            return false;
        }

        stableId = value.GetString();
        return true;
    }

    /// <summary>
    /// A missing or null property yields true with null. Zero, negatives, fractions such as 1.5,
    /// values beyond Int32 range and non-numbers all return false.
    /// </summary>
    private static bool TryReadOptionalPositiveFloorNumericId(
        JsonElement owner,
        string property,
        out int? numericId)
    {
        numericId = null;
        if (!owner.TryGetProperty(property, out var value)
            || value.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        if (value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt32(out var parsed)
            || parsed <= 0)
        {
            return false;
        }

        numericId = parsed;
        return true;
    }

    /// <summary>
    /// Unlike the optional reader, a missing or null property fails here, as do non-positive or
    /// non-Int32 values.
    /// </summary>
    private static bool TryReadRequiredPositiveFloorNumericId(
        JsonElement owner,
        string property,
        out int numericId)
    {
        numericId = 0;
        return owner.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out numericId)
            && numericId > 0;
    }

    /// <summary>
    /// The ID must be a canonical GUID string, and the version a positive Int64. orderId is
    /// assigned inside the condition as its last step, so it is set only once every other check has
    /// passed; the Length test then rejects a zero-length ID.
    /// </summary>
    private static bool TryReadExactFloorOrderVersion(
        JsonElement owner,
        string idProperty,
        string versionProperty,
        out string orderId,
        out long orderVersion)
    {
        orderId = string.Empty;
        orderVersion = 0;
        return owner.ValueKind == JsonValueKind.Object
               && owner.TryGetProperty(idProperty, out var idValue)
               && idValue.ValueKind == JsonValueKind.String
               && IsCanonicalGuid(idValue.GetString())
               && owner.TryGetProperty(versionProperty, out var versionValue)
               && versionValue.ValueKind == JsonValueKind.Number
               && versionValue.TryGetInt64(out orderVersion)
               && orderVersion > 0
               && (orderId = idValue.GetString()!).Length > 0;
    }

    /// <summary>
    /// The first version stored for an ID wins, and later sightings must repeat it. On success, the
    /// ID is always added to the visible set, whether or not it was already known.
    /// </summary>
    private static bool TryAddFloorOrderVersion(
        IDictionary<string, long> versions,
        ISet<string> visibleOrderStableSyncIds,
        string orderId,
        long orderVersion)
    {
        if (versions.TryGetValue(orderId, out var existingVersion))
        {
            if (existingVersion != orderVersion)
            {
                return false;
            }

            visibleOrderStableSyncIds.Add(orderId);
            return true;
        }

        versions.Add(orderId, orderVersion);
        visibleOrderStableSyncIds.Add(orderId);
        return true;
    }

    /// <summary>
    /// Keeps the pairing one-to-one. Because &amp;&amp; binds tighter than ||, each lookup and its
    /// mismatch test form one clause. For example, with A paired to 7, (A, 8) and (B, 7) fail,
    /// while (A, 7) passes and rewrites the same values.
    /// </summary>
    private static bool TryAddFloorCanonicalOrderIdentity(
        IDictionary<string, int> canonicalOrderIdsByStableSyncId,
        IDictionary<int, string> stableSyncIdsByCanonicalOrderId,
        ISet<int> numericOrderIds,
        string orderStableSyncId,
        int canonicalOrderId)
    {
        if (!IsCanonicalGuid(orderStableSyncId)
            || canonicalOrderId <= 0
            || canonicalOrderIdsByStableSyncId.TryGetValue(
                orderStableSyncId,
                out var existingCanonicalOrderId)
            && existingCanonicalOrderId != canonicalOrderId
            || stableSyncIdsByCanonicalOrderId.TryGetValue(
                canonicalOrderId,
                out var existingStableSyncId)
            && !string.Equals(
                existingStableSyncId,
                orderStableSyncId,
                StringComparison.Ordinal))
        {
            return false;
        }

        // Both maps and the numeric set are written only after all conflict checks pass, so a
        // failed call leaves the collections untouched.
        canonicalOrderIdsByStableSyncId[orderStableSyncId] = canonicalOrderId;
        stableSyncIdsByCanonicalOrderId[canonicalOrderId] = orderStableSyncId;
        numericOrderIds.Add(canonicalOrderId);
        return true;
    }

    /// <summary>
    /// Extracts the numeric order IDs of the committed kitchen and delivery
    /// workflow rows. Non-successful responses, non-array bodies and rows
    /// without a positive numeric order ID are skipped. More than 1024 IDs
    /// returns an empty scope.
    ///
    /// The second output is an in-memory observation of the minimum
    /// well-formed committed row version per order ID. It is not a trusted
    /// bound. An invalid version for an ID permanently removes that ID's
    /// observation for this committed state.
    /// </summary>
    internal static IReadOnlySet<int> ReadFloorOperationalCanonicalOrderIds(
        PosScreenReadResponseIndexV1 source,
        out IReadOnlyDictionary<int, long> minimumObservedOrderVersions)
    {
        // Unlike the strict scope builder, this pass never fails on content. Bad responses and
        // rows are skipped, and only the ID cap empties the result.
        ArgumentNullException.ThrowIfNull(source);
        var ids = ImmutableHashSet.CreateBuilder<int>();
        Dictionary<int, long> observedVersions = [];
        // Order IDs that have shown a malformed or missing version at least once; they keep their
        // place in the ID set but lose any version observation.
        HashSet<int> poisonedVersionLanes = [];

        // Keys are compared with ==, which is ordinal, and every kitchen or delivery response is
        // read, even when a key repeats.
        var relevantRows = source.Responses.Where(response =>
            response.RequestKey == KitchenKey || response.RequestKey == DeliveryKey);
        foreach (var row in relevantRows)
        {
            // Non-200 responses and non-array bodies are skipped rather than treated as failures.
            if (row.Status != 200)
            {
                continue;
            }
            if (row.Body.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var item in row.Body.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                // Rows without a positive Int32 orderId are skipped entirely and contribute
                // neither an ID nor a version.
                if (!item.TryGetProperty("orderId", out var orderId)
                    || orderId.ValueKind != JsonValueKind.Number
                    || !orderId.TryGetInt32(out var id)
                    || id <= 0)
                {
                    continue;
                }

                // The ID counts as operational even when its version turns out to be missing or
                // invalid.
                ids.Add(id);
                if (!item.TryGetProperty("orderVersion", out var version)
                    || version.ValueKind != JsonValueKind.Number
                    || !version.TryGetInt64(out var parsedVersion)
                    || parsedVersion <= 0)
                {
                    // Once malformed evidence appears for an order, a later
                    // valid sighting cannot restore its version observation.
                    poisonedVersionLanes.Add(id);
                    observedVersions.Remove(id);
                }
                else if (!poisonedVersionLanes.Contains(id))
                {
                    // Keeps the smallest valid version seen. For example, versions 5 and then 3
                    // for order 9 store 3, and a later 4 leaves 3.
                    observedVersions[id] = observedVersions.TryGetValue(
                        id,
                        out var current)
                        ? Math.Min(current, parsedVersion)
                        : parsedVersion;
                }

                // The cap is checked after each added ID, so the 1025th distinct ID empties both
                // outputs instead of truncating them.
                if (ids.Count > 1024)
                {
                    minimumObservedOrderVersions =
                        ImmutableDictionary<int, long>.Empty;
                    return ImmutableHashSet<int>.Empty;
                }
            }
        }

        // IDs that were poisoned, or never had a valid version, appear in the returned set but not
        // in this dictionary.
        minimumObservedOrderVersions =
            observedVersions.ToImmutableDictionary();
        return ids.ToImmutable();
    }
}
