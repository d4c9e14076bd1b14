/*
 * Projects offline cash-shift state onto the cached API responses held in the projection state.
 * RegisterCashVersions registers one version per shift, derived from its movement count plus an
 * open or closed step. ApplyCashShift and ApplyCashMovement check each overlay entry against the
 * cached list, active-shift, payment-status and movement responses. They then advance the
 * aggregate version and rewrite those responses so they agree, each write going through
 * SetResponseBody into the immutable _state. ProjectCashMovementPage separately caps oversized
 * movement pages at 50 rows.
 */
using System.Collections.Immutable;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using System.Linq;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// Request keys for cached responses; Responses is looked up with these strings as given, so
    /// page and pageSize are part of each key.
    /// </summary>
    private const string CashShiftListKey = "GET /api/v1/cashshifts?page=1&pageSize=25";
    private const string CashShiftActiveKey = "GET /api/v1/cashshifts/active";
    private const string CashShiftPaymentStatusKey = "GET /api/v1/payments/cash-shift-status";
    /// <summary>
    /// ProjectCashMovementPage treats a key as a stable movement key when it starts with this
    /// prefix and ends with the suffix below.
    /// </summary>
    private const string StableCashShiftMovementsKeyPrefix = "GET /api/v1/cashshifts/by-sync/";
    private const string StableCashShiftMovementsKeySuffix = "/movements?page=1&pageSize=50";
    private const int MaximumBaseVersions = 5_000;
    private const int MaximumCanonicalPayloadBytes = 1_048_576;
    private const int MaximumQuarantinedRoots = 16;
    private const string LocalCashMovementCommandType = "local-cash-movement";
    private const string FloorBundle = "pos-floor-screen-read-v1";
    private const string CashBundle = "pos-cash-read-v1";
    private const string PaymentStateBundle = "pos-payment-state-read-v1";
    private const string StockBundle = "pos-stock-recipe-read-v1";
    private readonly string _bundleType;
    private readonly int _businessId;
    private readonly string _nodeId;
    private readonly PosScreenReadResponseIndexV1 _source;
    private readonly ImmutableArray<HybridEdgeLocalCustomerContactV1> _localCustomerContacts;
    private readonly ImmutableArray<HybridEdgeLocalCustomerCreateReadProvenanceV1> _localCustomerCreateProvenances;
    private readonly ImmutableDictionary<string, HybridEdgeLocalCustomerCreateDependencyV1>
        _localCustomerCreateDependencies;
    private readonly ImmutableArray<HybridEdgeRetainedCurrentOperationalOrderV1>
        _retainedCurrentOperationalOrders;
    private readonly ImmutableArray<HybridEdgePosInventoryActiveLifecycleEvidenceV2>
        _inventoryLifecycleEvidence;
    private readonly ImmutableDictionary<string, HybridEdgeFloorOutOfScopeFinancialEvidenceV1>
        _floorOutOfScopeFinancialEvidence;
    private readonly ImmutableArray<PosOpenOrderSnapshot> _durableLocalCurrentFloorHeads;
    private readonly ImmutableDictionary<string, LocalCurrentOrderDisplayIdentity> _durableOrderDisplayIdentities;
    private readonly ImmutableDictionary<string, string> _durableLocalOrderNumbers;
    private readonly ImmutableDictionary<string, string> _localTableNames;
    private readonly ImmutableHashSet<string> _customerAccountTransferredOrders;
    private readonly ImmutableHashSet<string> _acknowledgedWithoutCanonicalEffect;
    private readonly bool _cloudReconcilesCash;
    private readonly bool _simpleTrustTableSteps;
    private readonly ImmutableHashSet<string> _replayedCanonicalTableSteps;
    private readonly ImmutableHashSet<string> _retiredStockOperations;
    private readonly ImmutableDictionary<string, long> _inventoryStockCloudVersions;
    private readonly ImmutableHashSet<string> _retiredStockRowsDropped;
    private readonly ImmutableDictionary<string, HybridEdgeCurrentOrderItemReturnsV1> _durableItemReturns;
    private readonly ImmutableDictionary<string, HybridEdgeLocalCourierAssignmentV1> _localCourierAssignments;
    private readonly string _courierUserId;
    private readonly ImmutableArray<HybridEdgeLocalOperationalOrderNoteSnapshot> _missingOrderNotes;
    private readonly Dictionary<string, HybridEdgeLocalOperationalOrderNoteSnapshot> _resolvedMissingOrderNotes;
    private readonly ImmutableDictionary<string, HybridEdgeExactProtectedLocalOrderCustomerBaseV1>
        _localOrderCustomerBases;
    private readonly string _trustedKitchenSnapshotSha256;
    private readonly bool _kitchenSnapshotFromBridgeFloor;
    private readonly ImmutableDictionary<string, string> _signedOrderSources;
    private readonly ImmutableArray<HybridEdgeOfflineReadBaseVersionV1> _sourceBaseVersions;
    private readonly ImmutableArray<HybridEdgeLocalCurrentCashProjectionV1> _localCashProjections;
    private readonly ImmutableArray<LocalCurrentPaymentHistoryOrder> _localPaymentHistory;
    /// <summary>
    /// Current projection state; SetResponseBody installs a modified copy through a with-expression
    /// instead of mutating it in place.
    /// </summary>
    private ProjectionState _state;
    private bool _currentOperationReprojected;
    private bool _currentOperationOmittedFromFloor;
    private string _currentOperationQuarantineReason;
    private bool _isolateFaults;
    private HybridEdgeReadFaultIsolationV1 _isolation;
    private bool _cloudOwnsAcknowledged;
    private const string CustomerTransactionsRequestSuffix = "/transactions?page=1&pageSize=20";
    private const string DiscountPayloadKind = "pos-order-discount-state-v2";
    private static long _itemOwnershipLogAt;
    private const string LocalCurrentPaymentPayloadKind = "pos-payment-local-current-v1";
    internal const string PaymentStateKey = "GET /api/v1/payments?operationalHistoryDays=30";
    internal const string ActiveOrderPaymentsKey = "GET /api/v1/payments/operational-active";
    private const string PurchaseCatalogKey = "GET /api/v1/purchase-documents/catalog";
    private const string TableBoardKey = "GET /api/v1/tables/board";
    private const string KitchenKey = "GET /api/v1/kitchen/pending-items?includeTakeaway=true";
    private const string DeliveryKey = "GET /api/v1/delivery/ready-items?includeOnboardingTestOrders=false";
    private const string DeliveryListKey = "GET /api/v1/delivery";
    private const string CourierActiveDeliveriesKey = "GET /api/v1/courier-payment/my-active-deliveries";
    private const string CourierPaymentHistoryKey = "GET /api/v1/courier-payment/my-history";
    private const string DashboardKeyPrefix = "GET /api/v1/dashboard/overview?date=";
    private const string CustomerListKey = "GET /api/v1/customers?page=1&pageSize=100&sortBy=Name";
    private const string CustomerDetailKeyPrefix = "GET /api/v1/customers/";
    internal const string IngredientsKey = "GET /api/v1/ingredients";
    internal const string ProductStockKey = "GET /api/v1/inventory/products-stock?page=1&pageSize=100";
    internal const string InventoryOrderLifecycleKey = "GET /api/v1/inventory/order-item-lifecycles";
    private Dictionary<string, (JsonObject Body, int Total)> _stockLifecycleRows = new(StringComparer.Ordinal);
    private Dictionary<StockLifecycleSourceHead, long> _stockCoveredLocalVersions = [];
    private PosStockLifecycleReadScopeV1? _stockLifecycleReadScope;
    private HashSet<string> _stockLifecycleReadScopeIds = new(StringComparer.Ordinal);
    private HybridEdgeOfflineReadProjectionV1.SignedBoardSeats _signedBoardSeats;
    private const string MovedFromNameField = "lastMovedFromTableName";
    private const string MovedAtField = "lastMovedAt";
    private bool _notingRecord;
    private readonly ImmutableArray<HybridEdgeAggregateOverlayEntryV2> _tableMoveHistory;
    /// <summary>
    /// Caps a movement page at 50 rows only when the body is an array of more than 50 entries and
    /// the key is a stable movement key or the numeric form with a positive integer shift id.
    /// Example: 60 rows under GET /api/v1/cashshifts/42/movements give a new array of the first 50
    /// clones. The same rows under .../abc/movements, or any page of 50 rows or fewer, come back as
    /// the original body.
    /// </summary>
    private static JsonNode ProjectCashMovementPage(ResponseState response)
    {
        if (response.Body is not JsonArray page || page.Count <= 50)
        {
            return response.Body;
        }
        var requestKey = response.RequestKey;
        var stable = requestKey.StartsWith(
                StableCashShiftMovementsKeyPrefix,
                StringComparison.Ordinal)
             && requestKey.EndsWith(
                StableCashShiftMovementsKeySuffix,
                StringComparison.Ordinal);
        // The length check keeps the span length non-negative: for GET
        // /api/v1/cashshifts/movements the prefix and suffix share a slash, and the computed
        // length would be -1. TryParse then requires an integer, and the > 0 test rejects 0 and
        // negatives.
        var legacy = requestKey.StartsWith("GET /api/v1/cashshifts/", StringComparison.Ordinal)
                     && requestKey.EndsWith("/movements", StringComparison.Ordinal)
                     && requestKey.Length > "GET /api/v1/cashshifts/".Length + "/movements".Length
                     && int.TryParse(
                         requestKey.AsSpan(
                             "GET /api/v1/cashshifts/".Length,
                             requestKey.Length - "GET /api/v1/cashshifts/".Length - "/movements".Length),
                         out var legacyShiftId)
                     && legacyShiftId > 0;
        if (!stable && !legacy)
        {
            return response.Body;
        }
        // Rows are deep-cloned because a JsonNode can have only one parent, so the original page
        // keeps its nodes.
        return new JsonArray(page.Take(50).Select(row => row?.DeepClone()).ToArray());
    }
    /// <summary>
    /// Before registering anything, requires the active-shift response to be a 200 with an object
    /// or null body, and the payment-status response to agree with it. A missing or disagreeing
    /// pair throws InvalidOverlay. Then each object in the shift list is registered, followed by
    /// the active shift, which is skipped when null.
    /// </summary>
    private void RegisterCashVersions()
    {
        if (!Responses.TryGetValue(CashShiftActiveKey, out var active)
            || active.Status != 200
            || active.Body is not null and not JsonObject
            || !HasExactCashShiftPaymentStatus(active.Body is JsonObject))
        {
            throw InvalidOverlay();
        }
        // A missing list registers nothing from it, but the active shift is still registered
        // below.
        if (TryArrayBody(CashShiftListKey) is { } shifts)
        {
            foreach (var shift in shifts.OfType<JsonObject>())
            {
                RegisterCashVersion(shift);
            }
        }
        RegisterCashVersion(active.Body as JsonObject);
    }
    /// <summary>
    /// Registers only shifts that carry a GUID syncId and a positive version. The registered value
    /// comes from the movements response; the version field is only checked, and its value is
    /// discarded.
    /// </summary>
    private void RegisterCashVersion(JsonObject? shift)
    {
        if (shift is null)
        {
            return;
        }
        if (TryGuid(shift, "syncId", out var stableSyncId)
            && TryPositiveInt64(shift, "version", out _))
        {
            RegisterVersion("cash-shift", stableSyncId,
                RequireCashAggregateVersion(stableSyncId, shift));
        }
    }
    /// <summary>
    /// Derives the aggregate version as total movement count plus 1 for an open shift or 2 for a
    /// closed one. Example: 3 movements on an open shift give 4, and after closing, 5. The stable
    /// movements response must exist with status 200 and an array body, else InvalidOverlay. The
    /// count comes from RequireExactTotalCount, given the response and its row count.
    /// </summary>
    private long RequireCashAggregateVersion(string cashShiftStableSyncId, JsonObject shift)
    {
        var movementKey = StableMovementsKey(cashShiftStableSyncId);
        if (!Responses.TryGetValue(movementKey, out var movements)
            || movements.Status != 200
            || movements.Body is not JsonArray rows)
        {
            throw InvalidOverlay();
        }
        var movementCount = RequireExactTotalCount(movements, rows.Count);
        // A closedAt that is missing or JSON null both read as null here, so either counts as
        // open.
        var status = shift["closedAt"] is null ? 1L : 2L;
        // Guards the addition: a count that would pass long.MaxValue throws instead of wrapping.
        if (movementCount > long.MaxValue - status)
        {
            throw InvalidOverlay();
        }
        return movementCount + status;
    }
    /// <summary>
    /// Projects an open or close lifecycle overlay onto the shift list, active-shift,
    /// payment-status and movement responses. The entry must match the overlay's command type,
    /// aggregate id, versions and hashes. Superseded acknowledged states are ignored, and nothing
    /// is written when AdvanceVersion declines the step. Opening inserts a new shift at the front
    /// of the list and makes it active; closing replaces the list row and clears the active shift.
    /// </summary>
    private void ApplyCashShift(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosCashShiftLifecycleOverlayV2 overlay)
    {
        var intent = overlay.Intent;
        if (entry.CommandType != "cash-shift.lifecycle"
            || entry.AggregateType != "cash-shift"
            || entry.AggregateId != intent.CashShiftStableSyncId
            || !MatchesEntry(
                entry,
                overlay.OperationId,
                intent.CashShiftStableSyncId,
                overlay.PreviousVersion,
                overlay.ResultingVersion,
                overlay.CommandSha256,
                overlay.KernelResultSha256))
        {
            throw InvalidOverlay();
        }
        // Runs before the canonical comparison, so a superseded acknowledged entry can never raise
        // a mismatch.
        if (IsSupersededAcknowledgedState(entry))
        {
            return;
        }
        // When the entry's resulting version is already the current state, the cached responses
        // must already show exactly this intent; a difference is reported as a base mismatch, not
        // rewritten.
        if (IsCurrentResultingState(entry) && !HasExactCanonicalCashState(intent))
        {
            throw BaseMismatch("acknowledged-state-differs");
        }
        // The sixth argument is true only for an open whose previous aggregate version is 0. A
        // false return leaves every response as it is.
        if (!AdvanceVersion(
                "cash-shift",
                entry.AggregateId,
                entry.PreviousAggregateVersion,
                entry.ResultingAggregateVersion,
                entry.TransportState,
                intent.IsOpen && entry.PreviousAggregateVersion == 0,
                null))
        {
            return;
        }
        var list = RequireArrayBody(CashShiftListKey);
        var existing = FindByGuid(list, "syncId", entry.AggregateId);
        if (intent.IsOpen)
        {
            // An open must start from version 0; any other previous version is invalid rather than
            // a moved state.
            if (intent.PreviousVersion != 0)
            {
                throw InvalidOverlay();
            }
            // Opening requires that no shift is active and no list row has this syncId; either one
            // means the cached state has already moved.
            if (TryObjectBody(CashShiftActiveKey) is not null || existing is not null)
            {
                throw BaseMismatch("state-moved");
            }
            var shift = BuildCashShift(intent, entry, false, null);
            // The list and the active response get separate clones because a node can have only
            // one parent, so later edits to one do not reach the other.
            list.Insert(0, shift.DeepClone());
            SetResponseBody(CashShiftActiveKey, shift.DeepClone());
            // Gives the new shift an empty movements response if none exists, so later movement
            // overlays and RequireCashAggregateVersion find one.
            EnsureStableMovementResponse(
                intent.CashShiftStableSyncId,
                new JsonArray());
            SetCashShiftPaymentStatus(true);
        }
        else
        {
            // Closing needs the shift both in the list and as the active shift. The message
            // carries operation, versions, transport state, existing closedAt and the current
            // active syncId.
            if (existing is null
                || TryObjectBody(CashShiftActiveKey) is not { } activeRoot
                || StringValue(activeRoot, "syncId") != entry.AggregateId)
            {
                throw BaseMismatch("state-moved", $"Cash close projection has no matching active shift. " +
                    $"Operation={entry.OperationId}, Shift={entry.AggregateId}, " +
                    $"Previous={entry.PreviousAggregateVersion}, Resulting={entry.ResultingAggregateVersion}, " +
                    $"Transport={entry.TransportState}, ExistingClosed={existing?["closedAt"]}, " +
                    $"Active={TryObjectBody(CashShiftActiveKey)?["syncId"]}.");
            }
            // Passing the existing row keeps its id, syncId, opening fields and transactions, and
            // overwrites only the fields BuildCashShift sets.
            var replacement = BuildCashShift(intent, entry, true, existing);
            Replace(list, existing, replacement);
            SetResponseBody(CashShiftActiveKey, null);
            SetCashShiftPaymentStatus(false);
            AddTombstone("cash-shift-active", entry.AggregateId, "closed", entry);
        }
        // Keeps the list's total-count header equal to its row count: opening raises it by one,
        // and closing leaves it unchanged.
        SetTotalCountHeader(CashShiftListKey, list.Count);
    }
    /// <summary>
    /// Projects a manual movement, cash payment, reversal or refund onto the active shift. It sets
    /// expectedClosingAmount, version and updatedAt on both the list row and the active response,
    /// then upserts the movement row. A state mismatch throws, unless SkipsCashCloudPlaces is true,
    /// in which case the method returns without writing.
    /// </summary>
    private void ApplyCashMovement(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosCashMovementOverlayV1 overlay)
    {
        var intent = overlay.Intent;
        if (entry.CommandType
                is not ("cash-movement.created"
                or "payment.cash-created"
                or "payment.reversed"
                or "payment.refunded")
            || entry.AggregateType != "cash-shift"
            || entry.AggregateId != intent.CashShiftStableSyncId
            || !MatchesEntry(
                entry,
                overlay.OperationId,
                intent.CashShiftStableSyncId,
                overlay.PreviousVersion,
                overlay.ResultingVersion,
                overlay.CommandSha256,
                overlay.KernelResultSha256))
        {
            throw InvalidOverlay();
        }
        // An acknowledged manual movement is skipped when no cash-shift version is registered or
        // its resulting version is behind the registered one. Example: with 7 registered, a result
        // of 6 is skipped, while 7 or 8 continues.
        if (entry.TransportState == "acked"
            && entry.CommandType == "cash-movement.created"
            && (!Versions.TryGetValue(
                    new AggregateKey("cash-shift", entry.AggregateId),
                    out var committedCashVersion)
                || entry.ResultingAggregateVersion < committedCashVersion))
        {
            return;
        }
        var list = RequireArrayBody(CashShiftListKey);
        var existing = FindByGuid(list, "syncId", entry.AggregateId);
        var active = TryObjectBody(CashShiftActiveKey);
        // The shift must be in the list, be the active shift and have no actualClosingAmount. When
        // the entry is the current state, the cached shift and movement must also already match
        // it.
        if (existing is null
            || active is null
            || StringValue(active, "syncId") != entry.AggregateId
            || NullableDecimalValue(active, "actualClosingAmount").HasValue
            || (IsCurrentResultingState(entry)
                && !CashMovementMatches(entry, existing, active, intent)))
        {
            if (SkipsCashCloudPlaces())
            {
                return;
            }
            throw BaseMismatch("state-moved");
        }
        // In skip mode the entry continues only in two cases. Either the registered version equals
        // its previous version, or the entry is acknowledged and the registered version has
        // reached the terminal ack's resulting version (the entry's own when there is no terminal
        // ack). Example: registered 5 with previous 5 continues; registered 9, acked with terminal
        // result 8, continues; registered 6 with previous 5 and not acked returns.
        if (SkipsCashCloudPlaces() && (!Versions.TryGetValue(
                new AggregateKey("cash-shift", entry.AggregateId), out var cashVersion)
            || (cashVersion != entry.PreviousAggregateVersion
                && !(entry.TransportState == "acked"
                    && cashVersion >= (entry.TerminalAck?.ResultingAggregateVersion ?? entry.ResultingAggregateVersion)))))
        {
            return;
        }
        if (!AdvanceVersion(
                "cash-shift",
                entry.AggregateId,
                entry.PreviousAggregateVersion,
                entry.ResultingAggregateVersion,
                entry.TransportState))
        {
            return;
        }
        // The clone is edited and swapped into the list, and a second clone goes to the active
        // response, so the two responses never share a node.
        var replacement = existing.DeepClone() as JsonObject
            ?? throw InvalidOverlay();
        replacement["expectedClosingAmount"] = intent.ResultingExpectedClosingAmount;
        replacement["version"] = intent.ResultingVersion;
        replacement["updatedAt"] = intent.OccurredAtUtc.ToString("O");
        Replace(list, existing, replacement);
        SetResponseBody(CashShiftActiveKey, replacement.DeepClone());
        ProjectCashMovementRow(entry, intent);
    }
    /// <summary>
    /// Holds only when the list and active rows agree on version, both show the intent's resulting
    /// expected closing amount, and the movements response has the exact evidence row.
    /// </summary>
    private bool CashMovementMatches(
        HybridEdgeAggregateOverlayEntryV2 entry,
        JsonObject listShift,
        JsonObject activeShift,
        PosCashMovementPersistIntent intent) =>
        RequirePositiveInt64(listShift, "version") == RequirePositiveInt64(activeShift, "version")
        && DecimalValue(listShift, "expectedClosingAmount") == intent.ResultingExpectedClosingAmount
        && DecimalValue(activeShift, "expectedClosingAmount") == intent.ResultingExpectedClosingAmount
        && HasExactCashMovementEvidence(entry, listShift, activeShift, intent);
    /// <summary>
    /// Looks in the stable movements response for exactly one row with the intent's source
    /// operation id; zero or several rows fail. That row must belong to this business and numeric
    /// shift id and carry the source type derived from the command. It must also match the intent's
    /// type, payment method, amount and user.
    /// </summary>
    private bool HasExactCashMovementEvidence(
        HybridEdgeAggregateOverlayEntryV2 entry,
        JsonObject listShift,
        JsonObject activeShift,
        PosCashMovementPersistIntent intent)
    {
        // An id of 0 or less, as BuildCashShift gives new shifts, fails here, as does an active
        // row with a different id.
        var shiftId = Int32Value(listShift, "id");
        if (shiftId <= 0 || Int32Value(activeShift, "id") != shiftId
            || TryArrayBody(StableMovementsKey(intent.CashShiftStableSyncId)) is not { } stable)
        {
            return false;
        }
        var matches = stable.OfType<JsonObject>()
            .Where(row => StringValue(row, "sourceOperationId") == intent.SourceOperationId)
            .ToArray();
        if (matches.Length != 1)
        {
            return false;
        }
        var row = matches[0];
        var expectedSourceType = CashMovementSourceType(entry.CommandType);
        var sourceId = ReadNullableInt32(row, "sourceId");
        // Manual movements must have no sourceId and are identified by description. Other types
        // need a positive sourceId, but its value is not compared.
        var sourceIdentityMatches = expectedSourceType == "Manual"
            ? sourceId is null && ReadNullableString(row, "description") == intent.Description
            : sourceId is > 0;
        return Int32Value(row, "businessId") == _businessId
            && Int32Value(row, "cashShiftId") == shiftId
            && StringValue(row, "sourceType") == expectedSourceType
            && sourceIdentityMatches
            && StringValue(row, "type") == intent.MovementType
            && StringValue(row, "paymentMethod") == intent.PaymentMethod
            && DecimalValue(row, "amount") == intent.Amount
            && StringValue(row, "createdByUserId") == intent.UserId;
    }
    /// <summary>
    /// Maps each accepted movement command type to the sourceType expected on its row; any other
    /// command type throws InvalidOverlay.
    /// </summary>
    private static string CashMovementSourceType(string commandType) => commandType switch
    {
        "cash-movement.created" => "Manual",
        "payment.cash-created" => "Payment",
        "payment.reversed" => "PaymentReversal",
        "payment.refunded" => "Refund",
        _ => throw InvalidOverlay(),
    };
    /// <summary>
    /// Reports whether the cached responses already show the lifecycle intent. The shift is matched
    /// through its per-id detail response when one is cached, otherwise through the list row, and
    /// the list row's amounts are compared too; an open intent needs actualClosingAmount null. The
    /// active response must be a 200 whose payment status agrees with it. For an open, the active
    /// shift must be this one; for a close, it must be empty or a different, still-open shift.
    /// </summary>
    private bool HasExactCanonicalCashState(PosCashShiftPersistIntent intent)
    {
        var list = RequireArrayBody(CashShiftListKey);
        var root = FindByGuid(list, "syncId", intent.CashShiftStableSyncId);
        if (root is null
            || !CashShiftMatches(
                    TryObjectBody($"GET /api/v1/cashshifts/{Int32Value(root, "id")}") ?? root,
                    intent)
            || DecimalValue(root, "openingAmount") != intent.OpeningAmount
            || DecimalValue(root, "expectedClosingAmount") != intent.ExpectedClosingAmount
            || NullableDecimalValue(root, "actualClosingAmount")
                != (intent.IsOpen ? null : intent.ActualClosingAmount))
        {
            return false;
        }
        return Responses.TryGetValue(CashShiftActiveKey, out var active)
               && active.Status == 200
               && HasExactCashShiftPaymentStatus(active.Body is JsonObject)
               && (intent.IsOpen
                   ? active.Body is JsonObject activeShift && CashShiftMatches(activeShift, intent)
                   : active.Body is null
                     || (active.Body is JsonObject otherShift
                         && StringValue(otherShift, "syncId") != intent.CashShiftStableSyncId
                         && otherShift["closedAt"] is null));
    }
    /// <summary>
    /// Accepts only a 200 body with exactly one property, hasActiveCashShift, whose boolean value
    /// equals the argument; any extra property fails.
    /// </summary>
    private bool HasExactCashShiftPaymentStatus(bool hasActiveCashShift) =>
        Responses.TryGetValue(CashShiftPaymentStatusKey, out var status)
        && status.Status == 200
        && status.Body is JsonObject body
        && body.Count == 1
        && body["hasActiveCashShift"] is JsonValue { } value
        && value.TryGetValue<bool>(out var current)
        && current == hasActiveCashShift;
    /// <summary>
    /// Amounts, syncId and a positive version are always compared, but registerSyncId and
    /// currencyCode only when present. An open intent needs closedAt, actualClosingAmount and
    /// difference present and null; ContainsKey is required because the indexer also returns null
    /// for missing properties. A close intent compares close time, closing user, actual amount and
    /// difference.
    /// </summary>
    private static bool CashShiftMatches(
        JsonObject shift,
        PosCashShiftPersistIntent intent)
    {
        if (RequirePositiveInt64(shift, "version") <= 0
            || StringValue(shift, "syncId") != intent.CashShiftStableSyncId
            || ((shift.ContainsKey("registerSyncId") && StringValue(shift, "registerSyncId") != intent.RegisterStableSyncId)
                || (shift.ContainsKey("currencyCode")
                    && StringValue(shift, "currencyCode") != intent.CurrencyCode)
                || DecimalValue(shift, "openingAmount") != intent.OpeningAmount
                || DecimalValue(shift, "expectedClosingAmount") != intent.ExpectedClosingAmount))
        {
            return false;
        }
        return intent.IsOpen
            ? HasExactInstant(shift, "openedAt", intent.OccurredAtUtc)
              && StringValue(shift, "openedByUserId") == intent.UserId
              && shift.ContainsKey("closedAt")
              && shift["closedAt"] is null
              && shift.ContainsKey("actualClosingAmount")
              && shift["actualClosingAmount"] is null
              && shift.ContainsKey("difference")
              && shift["difference"] is null
            : HasExactInstant(shift, "closedAt", intent.OccurredAtUtc)
              && StringValue(shift, "closedByUserId") == intent.UserId
              && NullableDecimalValue(shift, "actualClosingAmount") == intent.ActualClosingAmount
              && NullableDecimalValue(shift, "difference") == intent.DifferenceAmount;
    }
    /// <summary>
    /// Returns null for a missing property or a JSON null. A value that GetValue&lt;decimal&gt;
    /// rejects with InvalidOperationException becomes InvalidOverlay instead.
    /// </summary>
    private static decimal? NullableDecimalValue(JsonObject owner, string name)
    {
        if (owner[name] is null)
        {
            return null;
        }
        try
        {
            return owner[name]!.GetValue<decimal>();
        }
        catch (InvalidOperationException)
        {
            throw InvalidOverlay();
        }
    }
    /// <summary>
    /// Starts from a clone of the existing row, or from a new row with id 0, business, opening time
    /// and user, and an empty transactions array. It then overwrites version, register, currency,
    /// amounts and timestamps from the intent. When not closed, the close fields are set to JSON
    /// null rather than removed, which is what CashShiftMatches requires of an open shift.
    /// </summary>
    private JsonObject BuildCashShift(
        PosCashShiftPersistIntent intent,
        HybridEdgeAggregateOverlayEntryV2 entry,
        bool closed,
        JsonObject? existing)
    {
        var shift = existing?.DeepClone() as JsonObject ?? new JsonObject
        {
            ["id"] = 0,
            ["syncId"] = intent.CashShiftStableSyncId,
            ["businessId"] = _businessId,
            ["openedAt"] = intent.OccurredAtUtc.ToString("O"),
            ["openedByUserId"] = intent.UserId,
            ["createdAt"] = intent.OccurredAtUtc.ToString("O"),
            ["transactions"] = new JsonArray(),
        };
        shift["version"] = intent.ResultingVersion;
        shift["registerSyncId"] = intent.RegisterStableSyncId;
        shift["currencyCode"] = intent.CurrencyCode;
        shift["closedAt"] = closed ? intent.OccurredAtUtc.ToString("O") : null;
        shift["closedByUserId"] = closed ? intent.UserId : null;
        shift["openingAmount"] = intent.OpeningAmount;
        shift["expectedClosingAmount"] = intent.ExpectedClosingAmount;
        shift["actualClosingAmount"] = closed ? intent.ActualClosingAmount : null;
        shift["difference"] = closed ? intent.DifferenceAmount : null;
        shift["updatedAt"] = intent.OccurredAtUtc.ToString("O");
        shift["localOperational"] = BuildLocalOperationalBinding(entry);
        return shift;
    }
    /// <summary>
    /// Replaces only the body of an existing cached response and keeps its other members,
    /// installing the result by copying _state. An unknown key throws InvalidOverlay rather than
    /// creating a response.
    /// </summary>
    private void SetResponseBody(string requestKey, JsonNode body)
    {
        if (!Responses.TryGetValue(requestKey, out var response))
        {
            throw InvalidOverlay();
        }
        _state = _state with
        {
            Responses = Responses.SetItem(requestKey, response with { Body = body }),
        };
    }
    /// <summary>
    /// Writes the one-property shape that HasExactCashShiftPaymentStatus accepts.
    /// </summary>
    private void SetCashShiftPaymentStatus(bool hasActiveCashShift) => SetResponseBody(
        CashShiftPaymentStatusKey,
        new JsonObject { ["hasActiveCashShift"] = hasActiveCashShift });
    private void ProjectCashMovementRow(
        HybridEdgeAggregateOverlayEntryV2 entry,
        PosCashMovementPersistIntent intent) =>
        ProjectCashMovementRow(intent.CashShiftStableSyncId, BuildCashMovement(entry.CommandType, intent));
    /// <summary>
    /// Upserts the row into the stable movements response, created empty if absent. When the active
    /// shift has a numeric-id movements response cached, the row is upserted there as well. Each
    /// total-count header is raised only when UpsertCashMovement returns true, and is passed the
    /// array's count less one.
    /// </summary>
    private void ProjectCashMovementRow(string cashShiftStableSyncId, JsonObject row)
    {
        var movementKey = StableMovementsKey(cashShiftStableSyncId);
        var stable = EnsureStableMovementResponse(cashShiftStableSyncId, new JsonArray());
        if (UpsertCashMovement(stable, row)) IncrementCashMovementTotalCount(movementKey, stable.Count - 1);
        if (TryNumericMovementKeyForActiveShift(cashShiftStableSyncId, out var numericKey,
                out var activeShiftId) && TryArrayBody(numericKey) is { } numeric)
        {
            // The numeric copy is a separate clone with the active shift's numeric id in
            // cashShiftId, so the stable row is neither altered nor reparented.
            var numericRow = row.DeepClone() as JsonObject ?? throw InvalidOverlay();
            numericRow["cashShiftId"] = activeShiftId;
            if (UpsertCashMovement(numeric, numericRow)) IncrementCashMovementTotalCount(numericKey, numeric.Count - 1);
        }
    }
    /// <summary>
    /// Returns the cached array when present. Otherwise it stores the fallback with replace set and
    /// reads it back, so the caller gets the array exactly as held in the responses.
    /// </summary>
    private JsonArray EnsureStableMovementResponse(string cashShiftStableSyncId, JsonArray fallback)
    {
        var key = StableMovementsKey(cashShiftStableSyncId);
        if (TryArrayBody(key) is { } existing)
        {
            return existing;
        }
        AddResponse(key, fallback, replace: true);
        return RequireArrayBody(key);
    }
}
