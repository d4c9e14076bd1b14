/*
 * Builds an offline read projection for one bundle type over a source index of cached screen read
 * responses, holding the responses and version maps in one immutable state record that is replaced
 * as a whole on each change. The constructor checks its arguments, turns the optional local
 * evidence into immutable collections limited by bundle type and business, copies every source
 * response under its request key, then runs a fixed chain of setup calls. The cash movement
 * helpers find the numeric movements key of the active shift, build a movement row and upsert it
 * into a movements array by its source operation id. When a row is new, a cached response's
 * x-total-count header can be raised by one, and that header is checked strictly first.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// Gives the numeric movements request key only when the cached active-shift body belongs to
    /// the given stable shift id and has a positive numeric id. For example, id 42 gives "GET
    /// /api/v1/cashshifts/42/movements" with shiftId 42.
    /// </summary>
    private bool TryNumericMovementKeyForActiveShift(string cashShiftStableSyncId, out string key, out int shiftId)
    {
        // Both out values are set before any return, so a false result leaves an empty key and
        // shift id 0.
        key = string.Empty;
        shiftId = 0;
        JsonObject? active = TryObjectBody(CashShiftActiveKey);
        // A missing active-shift body, or one whose syncId names another shift, is a plain miss
        // and not an error.
        if (active is null || StringValue(active, "syncId") != cashShiftStableSyncId) return false;
        try
        {
            // A missing id reads as 0 and returns false below, but an id that GetValue<int> cannot
            // read becomes the overlay error.
            int id = active["id"]?.GetValue<int>() ?? 0;
            if (id <= 0) return false;
            key = "GET /api/v1/cashshifts/" + id.ToString(CultureInfo.InvariantCulture) + "/movements";
            shiftId = id;
            return true;
        }
        catch (InvalidOperationException)
        {
            throw InvalidOverlay();
        }
    }

    /// <summary>
    /// Builds a movement row from the persist intent alone: id, businessId and cashShiftId start at
    /// 0, sourceId and createdByUserName are null, and createdAt uses the round-trip "O" format.
    /// </summary>
    private static JsonObject BuildCashMovement(
        string commandType,
        PosCashMovementPersistIntent intent) =>
        new()
        {
            ["id"] = 0,
            ["sourceOperationId"] = intent.SourceOperationId,
            ["businessId"] = 0,
            ["cashShiftId"] = 0,
            ["cashShiftSyncId"] = intent.CashShiftStableSyncId,
            ["sourceType"] = CashMovementSourceType(commandType),
            ["sourceId"] = null,
            ["type"] = intent.MovementType,
            ["paymentMethod"] = intent.PaymentMethod,
            ["amount"] = intent.Amount,
            ["description"] = intent.Description,
            ["createdByUserId"] = intent.UserId,
            ["createdByUserName"] = null,
            ["createdAt"] = intent.OccurredAtUtc.ToString("O")
        };

    /// <summary>
    /// Finds an existing row by comparing the sourceOperationId string values; the first match is
    /// replaced in place and false is returned. With no match the row goes in at the front and true
    /// is returned, so only a new row leads to a higher total count.
    /// </summary>
    private bool UpsertCashMovement(JsonArray movements, JsonObject row)
    {
        // The projection's business id is written before the search, so the row carries it on both
        // the replace and the insert path.
        row["businessId"] = _businessId;
        for (int i = 0; i < movements.Count; i++)
        {
            if (movements[i] is JsonObject existing
                && StringValue(existing, "sourceOperationId")
                    == StringValue(row, "sourceOperationId"))
            {
                movements[i] = row;
                return false;
            }
        }
        movements.Insert(0, row);
        return true;
    }

    /// <summary>
    /// Raises the x-total-count header of a cached response by one after RequireExactTotalCount has
    /// confirmed the old value is at least minimumPreviousCount. For example, "7" becomes "8". The
    /// new headers object holds only x-total-count.
    /// </summary>
    private void IncrementCashMovementTotalCount(string requestKey, int minimumPreviousCount)
    {
        if (!Responses.TryGetValue(requestKey, out ResponseState? response))
        {
            // A missing response cannot be counted, so this throws instead of creating one.
            throw InvalidOverlay();
        }
        long previous = RequireExactTotalCount(response, minimumPreviousCount);
        // Rejecting long.MaxValue here means the checked addition below cannot overflow.
        if (previous == long.MaxValue)
        {
            throw InvalidOverlay();
        }
        JsonObject headers = new() { ["x-total-count"] = checked(previous + 1L).ToString(CultureInfo.InvariantCulture) };
        // The response is replaced in a new state record with only its headers changed; status,
        // key and body stay as they were.
        _state = _state with
        {
            Responses = Responses.SetItem(
            requestKey,
            response with
            {
                Headers = JsonSerializer.SerializeToElement(headers, WebJson)
            })
        };
    }

    /// <summary>
    /// Reads x-total-count as a string of plain digits, because NumberStyles.None allows no sign,
    /// whitespace or separators, so "12" passes while "+12", " 12" and "-1" throw. A headers value
    /// that is not an object, a missing or non-string header, a negative minimum, or a count below
    /// the minimum also throws. For example, minimum 1 with "0" throws.
    /// </summary>
    private static long RequireExactTotalCount(ResponseState response, int minimumCount)
    {
        if (minimumCount < 0
            || response.Headers.ValueKind != JsonValueKind.Object
            || !response.Headers.TryGetProperty("x-total-count", out JsonElement total)
            || total.ValueKind != JsonValueKind.String
            || !long.TryParse(
                total.GetString(),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out long count)
            || count < minimumCount)
        {
            throw InvalidOverlay();
        }
        return count;
    }

    /// <summary>
    /// Stores a 200 response for the key, replacing any cached one unless replace is false.
    /// </summary>
    private void AddResponse(string requestKey, JsonNode body, bool counted = false, bool replace = true)
    {
        // Without replace an already cached response is kept as it is.
        if (!replace && Responses.ContainsKey(requestKey))
            return;
        // Counted responses start with x-total-count "0" so later increments find a valid header;
        // others get an empty headers object.
        JsonObject headers = counted
            ? new() { ["x-total-count"] = "0" }
            : new();
        _state = _state with
        {
            Responses = Responses.SetItem(requestKey, new ResponseState(
            requestKey,
            200,
            JsonSerializer.SerializeToElement(headers, WebJson),
            body)),
        };
    }

    /// <summary>
    /// Builds the stable-id movements key by joining the prefix constant, the shift sync id and the
    /// suffix constant.
    /// </summary>
    private static string StableMovementsKey(string cashShiftStableSyncId) =>
        StableCashShiftMovementsKeyPrefix + cashShiftStableSyncId + StableCashShiftMovementsKeySuffix;

    /// <summary>
    /// These views read the current _state on each access, so they always reflect the latest state
    /// record.
    /// </summary>
    private ImmutableSortedDictionary<string, ResponseState> Responses => _state.Responses;
    private ImmutableDictionary<AggregateKey, long> Versions => _state.Versions;
    private ImmutableDictionary<string, long> WorkflowItemVersions => _state.WorkflowItemVersions;
    private ImmutableDictionary<string, JsonObject> WorkflowItemTemplates => _state.WorkflowItemTemplates;
    private ImmutableDictionary<string, string> WorkflowItemScreens => _state.WorkflowItemScreens;
    private bool HasTrustedKitchenSnapshot => _trustedKitchenSnapshotSha256 is not null;
    /// <summary>
    /// Throws the overlay error when no trusted kitchen snapshot hash was set in the constructor;
    /// check HasTrustedKitchenSnapshot first.
    /// </summary>
    private string TrustedKitchenSnapshotSha256 => _trustedKitchenSnapshotSha256 ?? throw InvalidOverlay();

    /// <summary>
    /// Set at the end of the constructor to the versions present after source and base versions are
    /// registered.
    /// </summary>
    private ImmutableDictionary<AggregateKey, long> _signedSourceVersions =
        ImmutableDictionary<AggregateKey, long>.Empty;

    private ImmutableHashSet<string> _skippedReplayedTableSteps =
        ImmutableHashSet<string>.Empty.WithComparer(StringComparer.Ordinal);
    private ImmutableDictionary<LifecycleEvidenceKey, StockLifecyclePrefixCoverage>
        _stockCoveredLifecycleEntries =
        ImmutableDictionary<LifecycleEvidenceKey, StockLifecyclePrefixCoverage>.Empty;
    private int _initialStateAvailable = 1;

    private ImmutableDictionary<string, QuarantineCandidate> _quarantineRoots =
        ImmutableDictionary<string, QuarantineCandidate>.Empty;

    /// <summary>
    /// These builders and mutable collections are filled in place, unlike the immutable fields
    /// above that are reassigned.
    /// </summary>
    private readonly Dictionary<AggregateKey, string> _quarantinedAggregates = [];
    private readonly HashSet<string> _unsupportedOperations = new(StringComparer.Ordinal);
    private readonly ImmutableArray<HybridEdgeOfflineReadQuarantineV1>.Builder _quarantined =
        ImmutableArray.CreateBuilder<HybridEdgeOfflineReadQuarantineV1>();
    private readonly Dictionary<int, string> _sharedTables = [];

    private readonly List<HybridEdgeOfflineReadIsolationV1> _isolated = [];
    private ImmutableDictionary<string, HybridEdgeOfflineReadIsolationV1> _excludedOrders =
        ImmutableDictionary<string, HybridEdgeOfflineReadIsolationV1>.Empty;
    private ImmutableHashSet<string> _seededLocalCustomerStableIds =
        ImmutableHashSet<string>.Empty.WithComparer(StringComparer.Ordinal);
    private readonly Dictionary<(string RequestKey, string StableSyncId), HashSet<string>> _cloudWorkflowItemOwners = [];
    private readonly HashSet<string> _cloudBoardOrderIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _ordersWithAppliedLocalWork = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by JsonArray instances; JsonNode does not override Equals, so lookups match the same
    /// array object and not equal contents.
    /// </summary>
    private readonly Dictionary<JsonArray, LocalPaymentAliasIndex> _localPaymentAliases = [];
    /// <summary>
    /// Table move origins use case-insensitive keys, unlike the ordinal string keys used elsewhere.
    /// </summary>
    private readonly Dictionary<string, TableMoveOrigin> _tableMoveOrigins = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, PosDeliveryOrderSnapshot> _deliveryCouriers = new(StringComparer.Ordinal);

    /// <summary>
    /// Every optional collection may be null and is treated as empty, and each one is turned into
    /// an immutable copy before any state is built.
    /// </summary>
    internal HybridEdgeOfflineReadProjectionV1(
        string bundleType,
        PosScreenReadResponseIndexV1 source,
        int businessId,
        string nodeId,
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>? baseVersions = null,
        IReadOnlyList<HybridEdgeLocalCustomerContactV1>? localCustomerContacts = null,
        IReadOnlyList<HybridEdgeLocalCustomerCreateReadProvenanceV1>? localCustomerCreateProvenances = null,
        IReadOnlyDictionary<string, HybridEdgeLocalCustomerCreateDependencyV1>? localCustomerCreateDependencies = null,
        IReadOnlyList<HybridEdgeRetainedCurrentOperationalOrderV1>? retainedCurrentOperationalOrders = null,
        IReadOnlyList<HybridEdgePosInventoryActiveLifecycleEvidenceV2>? inventoryLifecycleEvidence = null,
        IReadOnlyList<HybridEdgeFloorOutOfScopeFinancialEvidenceV1>? floorOutOfScopeFinancialEvidence = null,
        IReadOnlyList<PosOpenOrderSnapshot>? durableLocalCurrentFloorHeads = null,
        IReadOnlyDictionary<string, HybridEdgeExactProtectedLocalOrderCustomerBaseV1>? localOrderCustomerBases = null,
        IReadOnlyList<HybridEdgeLocalCurrentCashProjectionV1>? localCashProjections = null,
        IReadOnlyList<LocalCurrentPaymentHistoryOrder>? localPaymentHistory = null,
        IReadOnlyList<LocalCurrentOrderDisplayIdentity>? durableOrderDisplayIdentities = null,
        IReadOnlyDictionary<string, string>? durableLocalOrderNumbers = null,
        IReadOnlyList<HybridEdgeCurrentOrderItemReturnsV1>? durableItemReturns = null,
        IReadOnlyList<HybridEdgeLocalCourierAssignmentV1>? localCourierAssignments = null,
        string? courierUserId = null,
        IReadOnlyList<HybridEdgeLocalOperationalOrderNoteSnapshot>? missingOrderNotes = null,
        IReadOnlyDictionary<string, string>? localTableNames = null,
        IReadOnlyCollection<string>? customerAccountTransferredOrders = null,
        bool cloudReconcilesCash = false,
        string? bridgeKitchenSnapshotSha256 = null,
        IReadOnlyCollection<string>? acknowledgedWithoutCanonicalEffect = null,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>? tableMoveHistory = null,
        bool simpleTrustTableSteps = false,
        IReadOnlyCollection<string>? replayedCanonicalTableSteps = null,
        IReadOnlyCollection<string>? retiredStockOperations = null,
        IReadOnlyCollection<string>? retiredStockRowsDropped = null,
        IReadOnlyDictionary<string, long>? inventoryStockCloudVersions = null)
    {
        // Rejects an unsupported bundle type, a null source, a business id of zero or less, or a
        // node id that fails IsBounded with 128.
        if (!IsSupportedBundle(bundleType) || source is null || businessId <= 0 || !IsBounded(nodeId, 128))
        {
            throw InvalidOverlay();
        }

        _bundleType = bundleType;
        _businessId = businessId;
        _nodeId = nodeId;
        _courierUserId = courierUserId;
        // Assignments for other businesses are dropped, and the rest are keyed by order stable
        // sync id; two kept assignments for one order make ToImmutableDictionary throw.
        _localCourierAssignments = (localCourierAssignments ?? Array.Empty<HybridEdgeLocalCourierAssignmentV1>())
            .Where(value => value.Assignment.BusinessId == businessId)
            .ToImmutableDictionary(value => value.Assignment.OrderStableSyncId, StringComparer.Ordinal);
        _source = source;
        _localTableNames = (localTableNames ?? new Dictionary<string, string>()).ToImmutableDictionary(StringComparer.Ordinal);
        _localPaymentHistory = SnapshotLocalPaymentHistory(
            localPaymentHistory ?? Array.Empty<LocalCurrentPaymentHistoryOrder>());
        // Each cash projection is kept with its Movements turned into an ImmutableArray.
        _localCashProjections = (localCashProjections ?? Array.Empty<HybridEdgeLocalCurrentCashProjectionV1>())
            .Select(value => value with
            {
                Movements = value.Movements.ToImmutableArray()
            })
            .ToImmutableArray();
        _localCustomerContacts = SnapshotLocalCustomerContacts(localCustomerContacts ?? Array.Empty<HybridEdgeLocalCustomerContactV1>());
        _localCustomerCreateProvenances = SnapshotLocalCustomerCreateProvenances(localCustomerCreateProvenances ?? Array.Empty<HybridEdgeLocalCustomerCreateReadProvenanceV1>());
        _localCustomerCreateDependencies = SnapshotLocalCustomerCreateDependencies(localCustomerCreateDependencies ?? new Dictionary<string, HybridEdgeLocalCustomerCreateDependencyV1>(StringComparer.Ordinal));
        _retainedCurrentOperationalOrders = SnapshotRetainedCurrentOperationalOrders(retainedCurrentOperationalOrders ?? Array.Empty<HybridEdgeRetainedCurrentOperationalOrderV1>());
        _inventoryLifecycleEvidence = SnapshotInventoryLifecycleEvidence(inventoryLifecycleEvidence ?? Array.Empty<HybridEdgePosInventoryActiveLifecycleEvidenceV2>());
        _floorOutOfScopeFinancialEvidence = SnapshotFloorOutOfScopeFinancialEvidence(
            floorOutOfScopeFinancialEvidence ?? Array.Empty<HybridEdgeFloorOutOfScopeFinancialEvidenceV1>());
        _durableLocalCurrentFloorHeads = SnapshotDurableLocalCurrentFloorHeads(
            durableLocalCurrentFloorHeads ?? Array.Empty<PosOpenOrderSnapshot>());
        // A display identity is kept only when it is valid for this business, node and its own
        // order id; duplicate order ids among the kept ones throw.
        _durableOrderDisplayIdentities = (durableOrderDisplayIdentities ?? Array.Empty<LocalCurrentOrderDisplayIdentity>())
            .Where(value => value.IsValidFor(new LocalCurrentOrderKey(
                businessId, nodeId, value.OrderStableSyncId)))
            .ToImmutableDictionary(value => value.OrderStableSyncId, StringComparer.Ordinal);
        _durableLocalOrderNumbers = (durableLocalOrderNumbers ?? new Dictionary<string, string>())
            .ToImmutableDictionary(StringComparer.Ordinal);
        _customerAccountTransferredOrders = (customerAccountTransferredOrders ?? Array.Empty<string>())
            .ToImmutableHashSet(StringComparer.Ordinal);
        _acknowledgedWithoutCanonicalEffect = (acknowledgedWithoutCanonicalEffect ?? Array.Empty<string>())
            .ToImmutableHashSet(StringComparer.Ordinal);
        // Table move history is used only for the floor bundle and is ordered by LocalSequence,
        // then ordinal OperationId, so replay order does not depend on input order.
        _tableMoveHistory = bundleType == FloorBundle
            ? (tableMoveHistory ?? Array.Empty<HybridEdgeAggregateOverlayEntryV2>())
                .OrderBy(entry => entry.LocalSequence).ThenBy(entry => entry.OperationId, StringComparer.Ordinal)
                .ToImmutableArray()
            : ImmutableArray<HybridEdgeAggregateOverlayEntryV2>.Empty;
        // Each flag takes effect only for its own bundle type, whatever the caller passes.
        _cloudReconcilesCash = cloudReconcilesCash && bundleType == CashBundle;
        _simpleTrustTableSteps = simpleTrustTableSteps && bundleType == FloorBundle;
        _replayedCanonicalTableSteps = bundleType == FloorBundle
            ? (replayedCanonicalTableSteps ?? Array.Empty<string>())
                .ToImmutableHashSet(StringComparer.Ordinal)
            : ImmutableHashSet<string>.Empty.WithComparer(StringComparer.Ordinal);
        _retiredStockOperations = bundleType == StockBundle
            ? (retiredStockOperations ?? Array.Empty<string>())
                .ToImmutableHashSet(StringComparer.Ordinal)
            : ImmutableHashSet<string>.Empty.WithComparer(StringComparer.Ordinal);
        _inventoryStockCloudVersions = (inventoryStockCloudVersions
                ?? ImmutableDictionary<string, long>.Empty)
            .ToImmutableDictionary(StringComparer.Ordinal);
        // Unlike the retired operation set, the dropped-row set is emptied for the stock bundle
        // and kept for every other bundle.
        _retiredStockRowsDropped = bundleType == StockBundle
            ? ImmutableHashSet<string>.Empty.WithComparer(StringComparer.Ordinal)
            : (retiredStockRowsDropped ?? Array.Empty<string>()).ToImmutableHashSet(StringComparer.Ordinal);
        // Floor heads are indexed by order stable sync id; duplicate ids make ToDictionary throw.
        Dictionary<string, PosOpenOrderSnapshot> headsById =
            _durableLocalCurrentFloorHeads.ToDictionary(value => value.OrderStableSyncId);
        // A note is kept only when its order has a floor head, its version is between 1 and the
        // head version, and its text is canonical. For example, with head version 5, note versions
        // 1 to 5 stay while 0 and 6 are dropped.
        _missingOrderNotes = (missingOrderNotes ?? Array.Empty<HybridEdgeLocalOperationalOrderNoteSnapshot>())
            .Where(note => headsById.TryGetValue(note.OrderStableSyncId, out PosOpenOrderSnapshot? head)
                && note.Version > 0
                && note.Version <= head.Version
                && PosNoteTextV1.IsCanonical(note.Notes))
            .ToImmutableArray();
        // Two kept notes for the same order make ToDictionary throw.
        _resolvedMissingOrderNotes = _missingOrderNotes
            .ToDictionary(note => note.OrderStableSyncId, StringComparer.Ordinal);
        // Item returns are kept only for orders with a floor head and only when IsExactFor accepts
        // that head.
        _durableItemReturns = (durableItemReturns ?? Array.Empty<HybridEdgeCurrentOrderItemReturnsV1>())
            .Where(value => headsById.TryGetValue(value.OrderStableSyncId, out PosOpenOrderSnapshot? head)
                && value.IsExactFor(head))
            .ToImmutableDictionary(value => value.OrderStableSyncId, StringComparer.Ordinal);
        _localOrderCustomerBases = (localOrderCustomerBases
                ?? new Dictionary<string, HybridEdgeExactProtectedLocalOrderCustomerBaseV1>(StringComparer.Ordinal))
            .ToImmutableDictionary(StringComparer.Ordinal);
        // The bridge hash can stand in only for the floor bundle, only when the source lacks a
        // kitchen snapshot, and only when the bridge value passes IsSha256.
        _kitchenSnapshotFromBridgeFloor = bundleType == FloorBundle
            && LacksKitchenSnapshot(source)
            && IsSha256(bridgeKitchenSnapshotSha256);
        // A valid source hash wins; otherwise the bridge hash is used when the fallback above
        // holds; otherwise the result is null and HasTrustedKitchenSnapshot is false.
        _trustedKitchenSnapshotSha256 = bundleType == FloorBundle
            && IsSha256(source.KitchenSnapshotSha256)
                ? source.KitchenSnapshotSha256
                : _kitchenSnapshotFromBridgeFloor
                    ? bridgeKitchenSnapshotSha256
                    : null;
        _sourceBaseVersions = SnapshotBaseVersions(baseVersions ?? Array.Empty<HybridEdgeOfflineReadBaseVersionV1>());

        // Responses are sorted by ordinal request key, and each body goes through CloneNode before
        // it is stored.
        ImmutableSortedDictionary<string, ResponseState>.Builder responses =
            ImmutableSortedDictionary.CreateBuilder<string, ResponseState>(StringComparer.Ordinal);
        foreach (PosScreenReadResponseV1 response in source.Responses)
        {
            // A request key that appears twice in the source throws instead of letting one
            // response hide the other.
            if (!responses.TryAdd(response.RequestKey, new ResponseState(
                    response.RequestKey,
                    response.Status,
                    response.Headers,
                    CloneNode(response.Body))))
            {
                throw InvalidOverlay();
            }
        }

        // The first state holds only the copied responses; versions, workflow maps and tombstones
        // all start empty.
        _state = new ProjectionState(
            responses.ToImmutable(),
            ImmutableDictionary<AggregateKey, long>.Empty,
            ImmutableDictionary<string, long>.Empty.WithComparers(StringComparer.Ordinal),
            ImmutableDictionary<string, JsonObject>.Empty.WithComparers(StringComparer.Ordinal),
            ImmutableDictionary<string, string>.Empty.WithComparers(StringComparer.Ordinal),
            ImmutableArray<HybridEdgeOfflineReadTombstoneV1>.Empty);
        // Signed order sources are read once the responses are in state, and before the version
        // registration steps that follow.
        _signedOrderSources = ReadSignedOrderSources();
        EnrichSignedCustomerCreateDependencies();
        ReadStockLifecycleScope();
        RegisterSourceVersions();
        RegisterExplicitBaseVersions();
        // Captures the versions as they stand after both registration calls and before
        // SeedLocalCustomerViews runs.
        _signedSourceVersions = _state.Versions;
        SeedLocalCustomerViews();
    }
}
