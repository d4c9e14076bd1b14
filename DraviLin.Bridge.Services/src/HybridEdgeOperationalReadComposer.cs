/*
 * Builds the local operational read for a POS screen. It takes an acquired signed bundle, verifies
 * it, reads the local overlays that the bundle type needs, and folds them over the signed
 * responses through HybridEdgeOfflineReadProjectionV1. Floor reads first gather retained order
 * chains, durable local order heads, missing notes, table move history and table names, and feed
 * them all into that projection. The projected responses then pass through local cash (cash reads
 * only), loyalty spend, single-order narrowing and daily order numbers, in that order, before they
 * are wrapped in an Available view. Failures of the listed parse, data and SQLite kinds become an
 * Unavailable result, and some warnings are throttled through static tick deadlines or
 * per-instance de-duplication state.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using Microsoft.Extensions.Logging;
namespace DraviLin.Bridge.Services;
internal sealed partial class HybridEdgeOperationalReadComposer
{
    internal const string IsolatedReadMessage =
        "The operational read left out the local state of one order or stock source it could not merge";
    /// <summary>
    /// Serves two caps: the size of the table-move fault de-duplication set, and the number of
    /// order ids a floor heads read collects once the durable key scan begins.
    /// </summary>
    private const int MaximumReportedIsolations = 1024;

    internal const string QuarantineMessage =
        "A local operation is left out of the operational read";
    internal const string QuarantineNotListedMessage =
        "More local operations are left out of one operational read than Hata Takibi lists one by one";
    internal const int MaximumMonitoredQuarantinePerRead = 5;
    internal const string TableMoveHistoryLeftOutMessage =
        "The floor read left out this Bridge's records of table moves or merges Cloud has already taken";

    /// <summary>
    /// Tick value (Environment.TickCount64 milliseconds) before which no slow-compose message is
    /// logged. It is static, so one deadline covers every instance. It starts at zero and
    /// TickCount64 is not negative, so the first slow compose logs at once.
    /// </summary>
    private static long _timingNextLogAt;
    /// <summary>
    /// Same scheme as _timingNextLogAt, but for the acknowledged-operations warning, with a
    /// one-hour window instead of one minute.
    /// </summary>
    private static long _cloudOwnedAcknowledgedNextLogAt;
    /// <summary>
    /// Ids missing a daily number are split into chunks of this size, with a cancellation check
    /// between chunks. Inside a chunk, each id is still looked up on its own over the one open
    /// connection. Example: 450 ids give chunks of 200, 200 and 50.
    /// </summary>
    private const int DailyLookupBatch = 200;
    /// <summary>
    /// Type name plus message of the last daily-number failure that was logged. A successful lookup
    /// resets it to null, so a recurring failure logs again after any success in between. It is per
    /// instance and is written without a lock.
    /// </summary>
    private string? _lastDailyNumbersFault;

    private const string LocalCashActiveKey = "GET /api/v1/cashshifts/active";
    private const string LocalCashListKey = "GET /api/v1/cashshifts?page=1&pageSize=25";
    private const string LocalCashStatusKey = "GET /api/v1/payments/cash-shift-status";
    private const string LocalCashMovementsPrefix = "GET /api/v1/cashshifts/by-sync/";
    private const string LocalCashMovementsSuffix = "/movements?page=1&pageSize=50";
    private const int LocalCashListPageSize = 25;
    private const string LoyaltyBalanceKeyPrefix = "GET /api/v1/loyalty/customers/";
    private const string LoyaltyBalanceKeySuffix = "/balance";
    /// <summary>
    /// Request key of the table board response. A 200 response under this key with an object body
    /// is enough on its own to give the read a shared order scope.
    /// </summary>
    private const string NodeKnownBoardRequestKey = "GET /api/v1/tables/board";

    private readonly LocalCashStore? _localCash;
    private readonly LocalNodeDatabaseService? _localNodeDatabase;
    private readonly ConfigurationService? _configurationService;
    private readonly IHybridEdgeOperationalReadOverlayReader _reader;
    private readonly ILogger<HybridEdgeOperationalReadComposer> _logger;
    private readonly ILocalCurrentOrderStore? _localCurrentOrders;
    /// <summary>
    /// Optional. When null, ReadLocalTableNamesAsync returns null and the floor projection receives
    /// no local table names.
    /// </summary>
    private LocalNodeEdgeBundleCacheStore? bundleCache;
    /// <summary>
    /// Optional registry handed to the shared reporting helper with every quarantine report. It may
    /// be null, and the helper receives it as it is.
    /// </summary>
    private HybridEdgeReadProjectionQuarantineRegistry? quarantine;
    /// <summary>
    /// Lock object for the three verified-source fields below: the ordinal-keyed map of sources
    /// with their footprints, the queue of keys, and the running byte total.
    /// </summary>
    private readonly object _verifiedSourceGate = new();
    private readonly Dictionary<string, (
        VerifiedSource Source,
        int Footprint)> _verifiedSources = new(StringComparer.Ordinal);
    private readonly Queue<string> _verifiedSourceOrder = new();
    private int _verifiedSourceBytes;
    private const int MaximumVerifiedSources = 16;
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216 bytes.
    /// </summary>
    private const int MaximumVerifiedSourceBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Only the reader and the logger are required. Each optional dependency turns off its own step
    /// when null: no current-order store means no floor session and therefore no durable heads, no
    /// bundle cache means no table names, and no local database means no daily numbers.
    /// </summary>
    public HybridEdgeOperationalReadComposer(
        IHybridEdgeOperationalReadOverlayReader reader,
        ILogger<HybridEdgeOperationalReadComposer> logger,
        ILocalCurrentOrderStore? localCurrentOrders = null,
        LocalNodeEdgeBundleCacheStore? bundleCache = null,
        HybridEdgeReadProjectionQuarantineRegistry? quarantine = null,
        LocalCashStore? localCash = null,
        ConfigurationService? configurationService = null,
        LocalNodeDatabaseService? localNodeDatabase = null)
    {
        this.bundleCache = bundleCache;
        this.quarantine = quarantine;
        _localCash = localCash;
        _localNodeDatabase = localNodeDatabase;
        _configurationService = configurationService;
        // Reader and logger are checked after the optional fields are assigned. Passing null for
        // either throws ArgumentNullException, and no composer is returned.
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _localCurrentOrders = localCurrentOrders;
    }

    /// <summary>
    /// Table read of the floor bundle. It passes a selector but no single order and no kitchen
    /// snapshot callback. It returns the core task directly instead of awaiting it, so the caller
    /// receives ComposeCoreAsync's own task.
    /// </summary>
    internal Task<HybridEdgeOperationalReadResult> ComposeTableAsync(
        HybridEdgeBundleAcquisitionResult source,
        int businessId,
        string nodeId,
        Guid userId,
        int roleVersion,
        HybridEdgeLocalOperationalTableReadSelector selector,
        CancellationToken cancellationToken) =>
        ComposeCoreAsync(
            source,
            "pos-floor-screen-read-v1",
            businessId,
            nodeId,
            userId,
            roleVersion,
            cancellationToken,
            null,
            selector,
            null);

    /// <summary>
    /// Whole-floor read. It forwards to the general overload with the floor bundle type and with no
    /// order id and no kitchen snapshot callback.
    /// </summary>
    internal async Task<HybridEdgeOperationalReadResult> ComposeAsync(
        HybridEdgeBundleAcquisitionResult source,
        int businessId,
        string nodeId,
        Guid userId,
        int roleVersion,
        CancellationToken cancellationToken) =>
        await ComposeAsync(
                source,
                "pos-floor-screen-read-v1",
                businessId,
                nodeId,
                userId,
                roleVersion,
                cancellationToken,
                null,
                null)
            .ConfigureAwait(false);

    /// <summary>
    /// General entry point. An orderStableSyncId is accepted only with the floor bundle type and
    /// narrows the read to that one order. The kitchen snapshot callback is invoked only on floor
    /// reads whose kitchen evidence state is not Cloud.
    /// </summary>
    internal async Task<HybridEdgeOperationalReadResult> ComposeAsync(
        HybridEdgeBundleAcquisitionResult source,
        string bundleType,
        int businessId,
        string nodeId,
        Guid userId,
        int roleVersion,
        CancellationToken cancellationToken,
        string? orderStableSyncId = null,
        Func<HybridEdgeOfflineReadProjectionV1.KitchenEvidenceState, CancellationToken, Task<string>>? bridgeKitchenSnapshot = null) =>
        await ComposeCoreAsync(
                source,
                bundleType,
                businessId,
                nodeId,
                userId,
                roleVersion,
                cancellationToken,
                orderStableSyncId,
                null,
                bridgeKitchenSnapshot)
            .ConfigureAwait(false);

    private void ReportCloudOwnedAcknowledged(
        string bundleType,
        int businessId,
        ImmutableArray<HybridEdgeOfflineReadQuarantineV1> quarantined)
    {
        // Throttles this warning to at most one per hour across all instances. The field is
        // static; the compare-exchange lets only the caller that saw the old deadline move it, so
        // concurrent reads never log twice in one window.
        var now = Environment.TickCount64;
        var readAt = Volatile.Read(in _cloudOwnedAcknowledgedNextLogAt);
        // Environment.TickCount64 is monotonic milliseconds since start, so clock changes do not
        // shift the window. Example: a log at tick 1,000 sets the next allowed tick to 3,601,000.
        if (now < readAt
            || Interlocked.CompareExchange(
                ref _cloudOwnedAcknowledgedNextLogAt,
                now + (long)TimeSpan.FromHours(1).TotalMilliseconds,
                readAt) != readAt)
        {
            // Either the current window has not yet passed, or another caller won the
            // compare-exchange for it. In both cases the quarantined list is never examined.
            return;
        }
        // Only operations whose transport state is "acked" are listed; unacknowledged local work
        // is still shown by the read and is left out of this message.
        var acknowledgedPastStock = quarantined.Where(value => value.TransportState == "acked").ToArray();
        // Each operation is written as LocalSequence:CommandType:Reason, and the entries are
        // joined by commas. If no entry is acked, the warning still logs, with a count of 0 and an
        // empty list.
        _logger.LogWarning(
            "The stock read showed Cloud's signed stock for every acknowledged local operation: more of them differ from it than one read folds again for. Local work Cloud has not acknowledged is still shown. BundleType={BundleType}, BusinessId={BusinessId}, AcknowledgedLeftOut={AcknowledgedLeftOut}, Operations={Operations}",
            bundleType,
            businessId,
            acknowledgedPastStock.Length,
            string.Join(
                ",",
                acknowledgedPastStock.Select(value =>
                    $"{value.LocalSequence}:{value.CommandType}:{value.Reason}")));
    }

    /// <summary>
    /// Delegates to the shared reporting helper without any filtering here. The composer only
    /// supplies its logger.
    /// </summary>
    private void ReportIsolated(
        string bundleType,
        int businessId,
        ImmutableArray<HybridEdgeOfflineReadIsolationV1> isolated)
    {
        HybridEdgeReadProjectionReporting.ReportIsolated(
            _logger,
            bundleType,
            businessId,
            isolated);
    }

    private void ReportTableMoveHistoryLeftOut(
        int businessId,
        HybridEdgeTableMoveHistoryReadV1 history)
    {
        // A null Failure means the history read completely, so nothing is logged and the
        // de-duplication set is not touched.
        if (history.Failure is null)
        {
            return;
        }
        // The de-duplication set is capped at MaximumReportedIsolations keys. When full, it is
        // emptied in one step, so a fault already reported can be logged again once after the
        // reset.
        if (ReportedTableMoveHistoryFaults.Count >= MaximumReportedIsolations)
        {
            // Clear the whole score at once rather than retaining arbitrary leftover keys.
            ReportedTableMoveHistoryFaults.Clear();
        }
        // Key is business plus failure text. The same failure for the same business is logged once
        // until the set is cleared; a different failure or business logs again.
        if (!ReportedTableMoveHistoryFaults.TryAdd(
            $"{businessId}|{history.Failure}",
            byte.MinValue))
        {
            return;
        }
        // LeftOutRecords reports how many move or merge records this read dropped for the logged
        // failure.
        _logger.LogWarning(
            "The floor read left out this Bridge's records of table moves or merges Cloud has already taken; the floor is served and those cards show no moved-from label until the screen copy holds the move. BusinessId={BusinessId}, LeftOutRecords={LeftOutRecords}, Failure={Failure}",
            businessId,
            history.LeftOutRecords,
            history.Failure);
    }

    /// <summary>
    /// completeRead is true only when the read was narrowed neither to one order nor by a table
    /// selector. ComposeCoreAsync computes it that way before calling here.
    /// </summary>
    private void ReportQuarantine(
        string bundleType,
        int businessId,
        bool completeRead,
        ImmutableArray<HybridEdgeOfflineReadQuarantineV1> quarantined)
    {
        HybridEdgeReadProjectionReporting.Report(
            _logger,
            quarantine,
            bundleType,
            businessId,
            completeRead,
            quarantined);
    }

    /// <summary>
    /// Narrows the workflow responses to one order. Only the kitchen, delivery-ready, delivery and
    /// courier keys are kept; every other response is dropped from the result.
    /// </summary>
    private static ImmutableArray<HybridEdgeOperationalReadResponse> SelectOrderWorkflowResponses(
        ImmutableArray<HybridEdgeOperationalReadResponse> responses,
        string orderId)
    {
        var selected = ImmutableArray.CreateBuilder<HybridEdgeOperationalReadResponse>();
        foreach (var response in responses)
        {
            // Keys must match exactly, query strings included. The board response and every other
            // key fall to the continue below and are left out of the narrowed result.
            if (response.RequestKey !=
                    "GET /api/v1/kitchen/pending-items?includeTakeaway=true"
                && response.RequestKey !=
                    "GET /api/v1/delivery/ready-items?includeOnboardingTestOrders=false"
                && response.RequestKey !=
                    "GET /api/v1/delivery"
                && response.RequestKey !=
                    "GET /api/v1/courier-payment/my-active-deliveries")
            {
                continue;
            }
            // A non-200 or non-array response is passed through unchanged rather than filtered, so
            // the caller still sees the failure status or body shape.
            if (response.Status != StatusCodes.Status200OK
                || response.Body.ValueKind != JsonValueKind.Array)
            {
                selected.Add(response);
                continue;
            }

            // A row belongs to the order when orderSyncId, syncId or localOrderId equals the id
            // exactly. An empty match still produces a 200 response with an empty array.
            var rows = response.Body.EnumerateArray()
                .Where(row =>
                    TextEquals(row, "orderSyncId", orderId)
                    || TextEquals(row, "syncId", orderId)
                    || TextEquals(row, "localOrderId", orderId))
                .ToArray();
            // Rebuilt with the original key, status and headers, and a body holding only the
            // matching rows serialized with WebJson. Example: a 200 array of three rows in which
            // one row's syncId equals orderId becomes a 200 array of one row.
            selected.Add(new HybridEdgeOperationalReadResponse(
                response.RequestKey,
                response.Status,
                response.Headers,
                JsonSerializer.SerializeToElement(rows, WebJson)));
        }

        return selected.ToImmutable();
    }

    /// <summary>
    /// Adds orders that exist only in the durable local floor store and are missing from the cloud
    /// workflow lists and from active order.created entries. Without a shared order scope,
    /// retainedOrders comes back unchanged.
    /// </summary>
    private async Task<IReadOnlyList<HybridEdgeRetainedCurrentOperationalOrderV1>>
        IncludeDurableLocalMembershipAsync(
            PosScreenReadResponseIndexV1 source,
            IReadOnlyList<MembershipEntry> activeEntries,
            IReadOnlyList<HybridEdgeRetainedCurrentOperationalOrderV1> retainedOrders,
            IReadOnlySet<string> activeOperationIds,
            int businessId,
            string nodeId,
            FloorReadSession floorReads,
            CancellationToken cancellationToken)
    {
        // Also returns the input list unchanged when floorReads is null. In ComposeCoreAsync this
        // method runs only after membership is proven, which already requires a session.
        if (floorReads is null || !HasSharedOperationalOrderScope(source))
        {
            return retainedOrders;
        }

        // Ids already shown by the source or created by active operations count as known, so they
        // are never added twice.
        var known = HybridEdgeOfflineReadProjectionV1.ReadFloorWorkflowOrderStableSyncIds(source)
            .ToHashSet(StringComparer.Ordinal);
        known.UnionWith(activeEntries
            .Where(entry =>
                entry.AggregateType == "order" && entry.CommandType == "order.created")
            .Select(entry => entry.AggregateId));
        // Candidates are durable store keys that are not already known. Example: the source shows
        // A, an active order.created names B, and the store holds A, B and C, so only C is read.
        var candidates = (await floorReads.ReadKeysAsync().ConfigureAwait(false))
            .Select(key => key.OrderStableSyncId)
            .Where(id => !known.Contains(id))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (candidates.Length == 0)
        {
            return retainedOrders;
        }

        var durable = await floorReads.ReadManyAsync(candidates).ConfigureAwait(false);
        // The input list is copied, so the caller's retainedOrders is never mutated; the flagged
        // and added orders exist only in the returned list.
        var result = retainedOrders.ToList();
        foreach (var row in durable)
        {
            // Rows that cannot be projected, or whose status is terminal (Completed, Cancelled,
            // Refunded, Merged), never join the floor.
            if (!LocalCurrentOrderStore.TryCreateOperationalReadProjection(
                    row,
                    out var snapshot)
                || snapshot is null
                || snapshot.Status is "Completed" or "Cancelled" or "Refunded" or "Merged")
            {
                continue;
            }
            // Only rows without a display identity valid for their key go through this path. Rows
            // with a valid identity are skipped here.
            if (row.DisplayIdentity?.IsValidFor(row.Key) != true)
            {
                // If a retained order for the same stable id is at or below the durable version,
                // it is flagged instead of added, so each order appears once.
                var index = result.FindIndex(order =>
                    order.State.Order.OrderStableSyncId == snapshot.OrderStableSyncId
                    && order.State.Order.Version <= snapshot.Version);
                if (index >= 0)
                {
                    result[index] = result[index] with { HasDurableLocalMembership = true };
                    // Marking the id as known stops a later durable row with the same stable id
                    // from adding a second copy.
                    known.Add(snapshot.OrderStableSyncId);
                    continue;
                }
                try
                {
                    // Reads the local overlay chain for this one stable id. An
                    // InvalidDataException from this block is logged at Debug and the row is
                    // skipped. Any other exception propagates to ComposeCoreAsync, where the
                    // listed kinds make the whole read Unavailable.
                    var localOverlays = await _reader
                        .ReadCurrentLocalOrderOverlaySetForStableIdAsync(
                            businessId,
                            nodeId,
                            snapshot.OrderStableSyncId,
                            cancellationToken)
                        .ConfigureAwait(false);
                    // If no canonical local order id maps to the stable id, there is no chain to
                    // retain and the row is skipped.
                    if (!localOverlays.Overlays.CanonicalOrderIds.TryGetValue(
                            snapshot.OrderStableSyncId,
                            out var localOrderId))
                    {
                        continue;
                    }
                    var local = localOverlays;
                    foreach (var retained
                        in HybridEdgeOperationalReadOverlayStoreReader.CreateRetainedCurrentOperationalOrders(
                            local,
                            new HashSet<int> { localOrderId },
                            businessId,
                            nodeId,
                            activeOperationIds))
                    {
                        // known.Add returns false on a repeat, so at most one retained order is
                        // added per stable id even if the overlay yields several.
                        if (retained.State.Order.OrderStableSyncId
                                == snapshot.OrderStableSyncId
                            && retained.State.Order.Version <= snapshot.Version
                            && known.Add(snapshot.OrderStableSyncId))
                        {
                            result.Add(retained with { HasDurableLocalMembership = true });
                        }
                    }
                }
                catch (InvalidDataException exception)
                {
                    _logger.LogDebug(exception,
                        "Local floor membership has no retained order chain. BusinessId={BusinessId}, OrderStableSyncId={OrderStableSyncId}",
                        businessId,
                        snapshot.OrderStableSyncId);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Gathers local current order heads for the floor. Without a floor session, it returns empty
    /// collections and a null transferred-id list.
    /// </summary>
    private async Task<DurableFloorHeads> ReadDurableLocalCurrentFloorHeadsAsync(
        PosScreenReadResponseIndexV1 source,
        IReadOnlyList<MembershipEntry> activeEntries,
        IReadOnlyList<HybridEdgeRetainedCurrentOperationalOrderV1> retainedOrders,
        int businessId,
        string nodeId,
        DateTimeOffset floorCapturedAtUtc,
        FloorReadSession floorReads,
        CancellationToken cancellationToken)
    {
        if (floorReads is null)
        {
            return new DurableFloorHeads(
                Array.Empty<PosOpenOrderSnapshot>(),
                Array.Empty<LocalCurrentOrderDisplayIdentity>(),
                new Dictionary<string, string>(),
                Array.Empty<HybridEdgeCurrentOrderItemReturnsV1>(),
                Array.Empty<HybridEdgeLocalCourierAssignmentV1>(),
                null);
        }

        // Starts from the order ids that the signed workflow responses already show, then adds
        // active local order entries and retained orders according to scope.
        var candidates = HybridEdgeOfflineReadProjectionV1
            .ReadFloorWorkflowOrderStableSyncIds(source)
            .ToHashSet(StringComparer.Ordinal);
        var hasSharedOrderScope = HasSharedOperationalOrderScope(source);
        // Courier scope depends only on a 200 courier response; its body kind is not checked. It
        // allows the durable key scan and the courier assignment read.
        var hasCourierScope = source.Responses.Any(response =>
            response.Status == StatusCodes.Status200OK
            && response.RequestKey == "GET /api/v1/courier-payment/my-active-deliveries");
        // Active order entries count only for this business and node. Without a shared scope, an
        // entry counts only when its order is already in the source.
        foreach (var entry in activeEntries)
        {
            if (entry.BusinessId == businessId
                && string.Equals(entry.NodeId, nodeId, StringComparison.Ordinal)
                && string.Equals(entry.AggregateType, "order", StringComparison.Ordinal)
                && (hasSharedOrderScope || candidates.Contains(entry.AggregateId)))
            {
                candidates.Add(entry.AggregateId);
            }
        }
        foreach (var order in retainedOrders)
        {
            if (hasSharedOrderScope
                || candidates.Contains(order.State.Order.OrderStableSyncId))
            {
                candidates.Add(order.State.Order.OrderStableSyncId);
            }
        }
        // Snapshot of the ids before the durable keys are added. Heads outside this set are later
        // kept only through shared scope, a local-operation source, a valid identity or a courier
        // assignment.
        var sourceIds = candidates.ToHashSet(StringComparer.Ordinal);
        // The durable key scan runs only when some scope is present. Without one, heads can come
        // only from ids the source, active entries or retained orders named.
        if (hasSharedOrderScope || hasCourierScope)
        {
            foreach (var durableKey in await floorReads.ReadKeysAsync().ConfigureAwait(false))
            {
                // Caps the candidates at MaximumReportedIsolations. Keys past the cap are not
                // read, so a very large store yields a partial floor rather than an unbounded
                // read.
                if (candidates.Count >= MaximumReportedIsolations)
                {
                    break;
                }
                // Example: with 1,020 ids already collected and 50 durable keys, only keys are
                // added until the set holds 1,024 entries; new and repeated keys both stop the
                // loop at the cap.
                candidates.Add(durableKey.OrderStableSyncId);
            }
        }
        var heads = new List<PosOpenOrderSnapshot>();
        var identities = new List<LocalCurrentOrderDisplayIdentity>();
        var numbers = new Dictionary<string, string>();
        var itemReturns = new List<HybridEdgeCurrentOrderItemReturnsV1>();
        // Candidates are sorted ordinally, so the read order and the resulting head order are
        // stable between calls.
        foreach (var result in await floorReads.ReadManyAsync(candidates.OrderBy(
                value => value,
                StringComparer.Ordinal).ToArray()).ConfigureAwait(false))
        {
            // Cancellation is checked once per durable row. A cancellation exception is not among
            // the kinds ComposeCoreAsync catches, so it reaches the caller.
            cancellationToken.ThrowIfCancellationRequested();
            // A durable key pulled in only by the scan is used only if it came from a local
            // operation or carries a valid display identity.
            if (!sourceIds.Contains(result.Key.OrderStableSyncId)
                && result.SourceKind != "local-operation"
                && result.DisplayIdentity?.IsValidFor(result.Key) != true)
            {
                continue;
            }
            // The projected snapshot's own stable id must also be a candidate. A row whose
            // projection yields an id outside the set is dropped.
            if (!LocalCurrentOrderStore.TryCreateOperationalReadProjection(
                    result,
                    out var snapshot)
                || snapshot is null
                || !candidates.Contains(snapshot.OrderStableSyncId))
            {
                continue;
            }
            heads.Add(snapshot);
            // Item returns are recorded only for rows that became heads, so every return matches a
            // head in the list.
            if (HybridEdgeCurrentOrderItemReturnsV1.TryCreateDurableCurrent(
                    snapshot,
                    result)
                    is { } itemReturn)
            {
                itemReturns.Add(itemReturn);
            }
            // Keyed by stable id. If two rows project to the same id, the later number overwrites
            // the earlier one.
            if (result.LocalOrderNumber is { } orderNumber)
            {
                numbers[snapshot.OrderStableSyncId] = orderNumber;
            }
            if (result.DisplayIdentity?.IsValidFor(result.Key) == true)
            {
                identities.Add(result.DisplayIdentity);
            }
        }
        // Courier assignments are read only for non-terminal delivery heads, and only when the
        // courier response returned 200.
        var courierAssignments = hasCourierScope
            ? await _reader.ReadLocalCourierAssignmentsAsync(
                    businessId,
                    nodeId,
                    heads.Where(
                            order => order.OrderType == "Delivery"
                                && order.Status
                                    is not "Completed"
                                        and not "Cancelled"
                                        and not "Refunded"
                                        and not "Merged")
                        .ToArray(),
                    floorCapturedAtUtc,
                    cancellationToken)
                .ConfigureAwait(false)
            : Array.Empty<HybridEdgeLocalCourierAssignmentV1>();
        // Without a shared order scope, heads unrelated to the source survive only if a courier
        // assignment names them.
        if (!hasSharedOrderScope)
        {
            // Runs after the courier assignments are read. Without shared scope, a head that the
            // source never named survives only through a courier assignment for its stable id.
            heads.RemoveAll(order =>
                !sourceIds.Contains(order.OrderStableSyncId)
                && !courierAssignments.Any(assignment =>
                    assignment.Assignment.OrderStableSyncId == order.OrderStableSyncId));
        }
        // With no heads, the transfer lookup is skipped and an empty list is returned instead of
        // null.
        var customerAccountTransferredOrderIds = heads.Count == 0
            ? (IReadOnlyCollection<string>)Array.Empty<string>()
            : await _reader.ReadCustomerAccountTransferredOrderIdsAsync(
                    businessId,
                    nodeId,
                    heads.Select(order => order.OrderStableSyncId).ToArray(),
                    cancellationToken)
                .ConfigureAwait(false);
        // When heads exist, the transferred-id collection comes from the reader. Only a call
        // without a floor session returns null here.
        return new DurableFloorHeads(
            heads,
            identities,
            numbers,
            itemReturns,
            courierAssignments,
            customerAccountTransferredOrderIds);
    }

    /// <summary>
    /// Shared scope means any 200 response that is either the board as an object or one of the
    /// three workflow lists as an array. A 200 courier list alone does not count.
    /// </summary>
    private static bool HasSharedOperationalOrderScope(PosScreenReadResponseIndexV1 source) =>
        source.Responses.Any(response =>
            response.Status == StatusCodes.Status200OK
            && (response.RequestKey ==
                    NodeKnownBoardRequestKey
                && response.Body.ValueKind == JsonValueKind.Object
                || response.Body.ValueKind == JsonValueKind.Array
                    && response.RequestKey is
                        "GET /api/v1/kitchen/pending-items?includeTakeaway=true"
                        or
                        "GET /api/v1/delivery/ready-items?includeOnboardingTestOrders=false"
                        or
                        "GET /api/v1/delivery"));
    /// <summary>
    /// These bundle types choose the overlay read in ComposeCoreAsync's switch. Any other bundle
    /// type gets the plain active overlay read with no base versions.
    /// </summary>
    private const string FloorReadBundleType = "pos-floor-screen-read-v1";
    private const string CashReadBundleType = "pos-cash-read-v1";
    private const string PaymentStateReadBundleType = "pos-payment-state-read-v1";
    private const string StockReadBundleType = "pos-stock-recipe-read-v1";
    private const string CustomerReadBundleType = "pos-customer-read-v1";
    /// <summary>
    /// Compose time, in milliseconds, at or above which ReportSlowCompose considers logging.
    /// </summary>
    private const double SlowComposeMilliseconds = 1000d;

    /// <summary>
    /// Verifies the acquired source, reads the local overlays its bundle type needs, folds them
    /// over the signed responses and returns the local operational view. A source or overlay that
    /// cannot be verified or folded gives Unavailable; nothing is written.
    /// </summary>
    private async Task<HybridEdgeOperationalReadResult> ComposeCoreAsync(
        HybridEdgeBundleAcquisitionResult source,
        string bundleType,
        int businessId,
        string nodeId,
        Guid userId,
        int roleVersion,
        CancellationToken cancellationToken,
        string? orderStableSyncId,
        HybridEdgeLocalOperationalTableReadSelector? selector,
        Func<HybridEdgeOfflineReadProjectionV1.KitchenEvidenceState, CancellationToken, Task<string>>? bridgeKitchenSnapshot)
    {
        // Raw stopwatch timestamp. The finally block converts it into elapsed milliseconds whether
        // the compose succeeded, failed or was cancelled.
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            // The verified source supplies the response index, the base versions, the capture
            // time, the generation id and the payload and user-scope hashes used below.
            var verified = RequireVerifiedSource(source, bundleType, businessId, nodeId, userId, roleVersion);
            var index = verified.ResponseIndex;
            var isFloor = bundleType == FloorReadBundleType;
            // A single-order read must be a floor read and its id must pass StableId. Otherwise
            // InvalidSource() is thrown before any overlay is read.
            if (orderStableSyncId is not null && (!isFloor || !StableId(orderStableSyncId)))
            {
                throw InvalidSource();
            }

            HybridEdgeFloorSignedOrderScopeV1? floorScope = null;
            HybridEdgeSettledExclusionV1? settled = null;
            HybridEdgeOfflineReadOverlaySetV1 overlays;
            IReadOnlySet<string>? selectedOrderIds = null;
            switch (bundleType)
            {
                case FloorReadBundleType:
                    // The floor corpus must be well formed; a partial one is not folded.
                    floorScope = HybridEdgeOfflineReadProjectionV1.TryCreateFloorSignedOrderScope(index)
                        ?? throw InvalidSource();
                    if (orderStableSyncId is not null)
                    {
                        // SelectOneOrder narrows the order's workflow overlay set and returns,
                        // through selectedOrderIds, the ids that later restrict the retained and
                        // durable order reads.
                        overlays = SelectOneOrder(
                            await _reader.ReadOrderWorkflowOverlaySetAsync(
                                    businessId, nodeId, orderStableSyncId, floorScope, cancellationToken)
                                .ConfigureAwait(false),
                            orderStableSyncId,
                            out selectedOrderIds);
                    }
                    else
                    {
                        // The settled exclusion is built only for whole-floor reads, from the
                        // capture time. Its Membership is later merged into activeEntries and
                        // passed to the missing-notes read.
                        settled = CreateFloorSettledExclusion(verified.CapturedAtUtc);
                        overlays = await ReadFloorOverlaySetAsync(
                                businessId,
                                nodeId,
                                ReadServedBoardTableVersions(index),
                                floorScope,
                                cancellationToken,
                                settled)
                            .ConfigureAwait(false);
                    }
                    break;
                // Each bundle type passes different inputs to its reader. Cash uses the base
                // versions, payment uses the base versions and capture time, stock uses the
                // capture time, and customer uses the base versions.
                case CashReadBundleType:
                    overlays = await _reader.ReadCashOverlaySetAsync(
                            businessId, nodeId, verified.BaseVersions, cancellationToken)
                        .ConfigureAwait(false);
                    break;
                case PaymentStateReadBundleType:
                    overlays = await _reader.ReadPaymentOverlaySetAsync(
                            businessId, nodeId, verified.BaseVersions, verified.CapturedAtUtc, cancellationToken)
                        .ConfigureAwait(false);
                    break;
                case StockReadBundleType:
                    overlays = await _reader.ReadStockOverlaySetAsync(
                            businessId, nodeId, verified.CapturedAtUtc, cancellationToken)
                        .ConfigureAwait(false);
                    break;
                case CustomerReadBundleType:
                    overlays = await _reader.ReadActiveOverlaySetAsync(
                            businessId, nodeId, cancellationToken, verified.BaseVersions)
                        .ConfigureAwait(false);
                    break;
                default:
                    overlays = await _reader.ReadActiveOverlaySetAsync(businessId, nodeId, cancellationToken)
                        .ConfigureAwait(false);
                    break;
            }

            // Membership counts active overlay entries and the settled ones the floor read left
            // out, so a settled order still belongs to the floor.
            var activeEntries = overlays.AggregateEntries.Select(MembershipEntry.From)
                .Concat((settled?.Membership ?? []).Select(MembershipEntry.From))
                .ToArray();
            // Ordinal set of the operation ids behind every membership entry. It is handed to the
            // retained-order reads so that chains tied to active operations are recognized.
            var activeOperationIds = activeEntries.Select(static entry => entry.OperationId)
                .ToHashSet(StringComparer.Ordinal);

            IReadOnlyList<HybridEdgeRetainedCurrentOperationalOrderV1> retainedOrders = [];
            DurableFloorHeads? heads = null;
            IReadOnlyList<HybridEdgeLocalOperationalOrderNoteSnapshot> missingNotes = [];
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>? tableMoveHistory = null;
            IReadOnlyDictionary<string, string>? tableNames = null;
            if (isFloor)
            {
                if (orderStableSyncId is null && selector is { } tableSelector)
                {
                    // A table read that cannot name its orders falls back to the whole floor.
                    selectedOrderIds = await SelectTableOrdersAsync(
                            index, tableSelector, activeEntries, businessId, nodeId, cancellationToken)
                        .ConfigureAwait(false);
                }
                // A floor session exists only when a current-order store was injected. The
                // selected ids are copied into a fresh ordinal set, so the session does not share
                // the selection instance.
                var floorReads = _localCurrentOrders is null
                    ? null
                    : new FloorReadSession(
                        _localCurrentOrders,
                        businessId,
                        nodeId,
                        cancellationToken,
                        selectedOrderIds is null ? null : new HashSet<string>(selectedOrderIds, StringComparer.Ordinal));
                // Table reads seed the session with the current order ids found in the index
                // before any durable reads run.
                if (floorReads is not null && selector is not null)
                {
                    await floorReads.AddCurrentOrderIdsAsync(index).ConfigureAwait(false);
                }
                // Reads the canonical order ids shown on the signed floor and, through
                // minimumVersions, the lowest version each retained chain must reach.
                var canonicalOrderIds = HybridEdgeOfflineReadProjectionV1.ReadFloorOperationalCanonicalOrderIds(
                    index, out var minimumVersions);
                // The reader fills this set with orders whose chains it could not read. Only the
                // count is logged; those orders are simply absent from retainedOrders.
                var unreadable = new HashSet<string>(StringComparer.Ordinal);
                // The session's ResolveCurrentOrderIdsAsync is passed as a callback only when a
                // session exists; otherwise the reader receives null.
                retainedOrders = await _reader.ReadRetainedCurrentOperationalOrdersForFloorSourceAsync(
                        businessId,
                        nodeId,
                        canonicalOrderIds,
                        minimumVersions,
                        verified.CapturedAtUtc,
                        activeOperationIds,
                        cancellationToken,
                        floorReads is null ? null : floorReads.ResolveCurrentOrderIdsAsync,
                        selectedOrderIds,
                        unreadable)
                    .ConfigureAwait(false);
                if (unreadable.Count > 0)
                {
                    _logger.LogDebug(
                        "The floor read left out local order chains it could not read. BusinessId={BusinessId}, Orders={Orders}",
                        businessId,
                        unreadable.Count);
                }

                // Durable local heads join only when local membership is proven; otherwise the
                // signed floor is served as it is.
                var membership = floorReads is not null
                    && await floorReads.HasCurrentMembershipAsync(index, activeEntries).ConfigureAwait(false);
                if (membership)
                {
                    retainedOrders = await IncludeDurableLocalMembershipAsync(
                            index, activeEntries, retainedOrders, activeOperationIds,
                            businessId, nodeId, floorReads!, cancellationToken)
                        .ConfigureAwait(false);
                }
                // When membership is not proven, null is passed deliberately, and the heads read
                // returns empty collections with a null transferred-id list.
                heads = await ReadDurableLocalCurrentFloorHeadsAsync(
                        index, activeEntries, retainedOrders, businessId, nodeId,
                        verified.CapturedAtUtc, membership ? floorReads! : null!, cancellationToken)
                    .ConfigureAwait(false);
                missingNotes = await ReadMissingOrderNotesAsync(
                        index, overlays, heads.Heads, businessId, nodeId, cancellationToken, settled?.Membership)
                    .ConfigureAwait(false);
                // floorScope is not null here: the floor branch of the switch either set it or
                // threw. The history is bounded by the order versions of the signed scope.
                var history = await _reader.ReadCanonicalizedTableMoveHistoryAsync(
                        businessId, nodeId, floorScope!.OrderVersions, cancellationToken)
                    .ConfigureAwait(false);
                ReportTableMoveHistoryLeftOut(businessId, history);
                tableMoveHistory = history.Entries;
                tableNames = await ReadLocalTableNamesAsync(
                        overlays, heads.Heads, businessId, nodeId, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Only the payment-state read folds local payment history; the projection refuses it
            // for every other bundle (the floor shows a payment through the order's own chain).
            var paymentHistory = bundleType == PaymentStateReadBundleType
                ? await ReadLocalPaymentHistoryAsync(
                        verified.BaseVersions, overlays.AggregateEntries, businessId, nodeId, cancellationToken)
                    .ConfigureAwait(false)
                : [];
            // One ordinal set holds both aggregate and discount operations that Cloud acknowledged
            // without a canonical effect, so the projection checks a single set for both kinds.
            var acknowledgedWithoutEffect = (await _reader
                    .ReadAcknowledgedWithoutCanonicalEffectAsync(overlays.AggregateEntries, cancellationToken)
                    .ConfigureAwait(false))
                .Concat(await _reader
                    .ReadAcknowledgedDiscountsWithoutCanonicalEffectAsync(overlays.DiscountEntries, cancellationToken)
                    .ConfigureAwait(false))
                .ToHashSet(StringComparer.Ordinal);
            string? kitchenSnapshotSha256 = null;
            // The kitchen callback runs only for floor reads and only when the index's kitchen
            // evidence is not Cloud. Its hash is otherwise null.
            if (isFloor && bridgeKitchenSnapshot is not null)
            {
                var kitchenState = HybridEdgeOfflineReadProjectionV1.ReadKitchenEvidenceState(index);
                if (kitchenState != HybridEdgeOfflineReadProjectionV1.KitchenEvidenceState.Cloud)
                {
                    kitchenSnapshotSha256 = await bridgeKitchenSnapshot(kitchenState, cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // Read once, so the projection constructor and Apply receive the same simple-trust
            // value even if configuration changes during the compose.
            var simpleTrust = IsSimpleTrustActive();
            var projection = new HybridEdgeOfflineReadProjectionV1(
                bundleType,
                index,
                businessId,
                nodeId,
                baseVersions: bundleType == PaymentStateReadBundleType ? verified.BaseVersions : null,
                localCustomerContacts: overlays.LocalCustomerContacts,
                localCustomerCreateProvenances: overlays.LocalCustomerCreateProvenances,
                localCustomerCreateDependencies: overlays.LocalCustomerCreateDependencies,
                retainedCurrentOperationalOrders: retainedOrders,
                inventoryLifecycleEvidence: overlays.InventoryLifecycleEvidence,
                floorOutOfScopeFinancialEvidence: overlays.FloorOutOfScopeFinancialEvidence,
                durableLocalCurrentFloorHeads: heads?.Heads,
                localOrderCustomerBases: overlays.LocalOrderCustomerBases,
                localCashProjections: overlays.LocalCashProjections,
                localPaymentHistory: paymentHistory,
                durableOrderDisplayIdentities: heads?.Identities,
                durableLocalOrderNumbers: heads?.Numbers,
                durableItemReturns: heads?.ItemReturns,
                localCourierAssignments: heads?.CourierAssignments,
                courierUserId: userId.ToString("D"),
                missingOrderNotes: missingNotes,
                localTableNames: tableNames,
                customerAccountTransferredOrders: heads?.CustomerAccountTransferredOrders,
                cloudReconcilesCash: CloudReconcilesCash(),
                bridgeKitchenSnapshotSha256: kitchenSnapshotSha256,
                acknowledgedWithoutCanonicalEffect: acknowledgedWithoutEffect,
                tableMoveHistory: tableMoveHistory,
                simpleTrustTableSteps: simpleTrust,
                replayedCanonicalTableSteps: overlays.ReplayedCanonicalTableOperationIds,
                retiredStockOperations: overlays.RetiredStockPresentOperationIds,
                retiredStockRowsDropped: overlays.RetiredStockRowsDroppedOperationIds,
                inventoryStockCloudVersions: overlays.InventoryStockCloudVersions);
            var result = projection.Apply(
                overlays.AggregateEntries,
                overlays.DiscountEntries,
                cancellationToken,
                simpleTrust: simpleTrust);
            // Default (uninitialized) immutable arrays are replaced with empty ones, so the Length
            // and Any calls below do not throw.
            var quarantined = result.Quarantined.IsDefault ? [] : result.Quarantined;
            var isolated = result.Isolated.IsDefault ? [] : result.Isolated;
            ReportQuarantine(bundleType, businessId, orderStableSyncId is null && selector is null, quarantined);
            ReportIsolated(bundleType, businessId, isolated);
            if (result.CloudOwnsAcknowledged)
            {
                ReportCloudOwnedAcknowledged(bundleType, businessId, quarantined);
            }

            // Post-processing order matters. Cash overlays apply only to cash reads, loyalty spend
            // applies to every read, and single-order narrowing runs before daily numbers, so the
            // database is queried only for rows that remain.
            var responses = result.Responses;
            if (bundleType == CashReadBundleType)
            {
                responses = await ApplyLocalCashAsync(responses, businessId, nodeId, cancellationToken)
                    .ConfigureAwait(false);
            }
            responses = await ApplyLocalLoyaltySpendAsync(responses, businessId, cancellationToken)
                .ConfigureAwait(false);
            if (orderStableSyncId is not null)
            {
                responses = SelectOrderWorkflowResponses(responses, orderStableSyncId);
            }
            responses = await ApplyDailyNumbersAsync(responses, businessId, nodeId, cancellationToken)
                .ConfigureAwait(false);

            // The view's first flag is true when any lineage entry was applied. The second is true
            // when anything was quarantined or isolated, or when any lineage entry was not
            // applied.
            var lineage = result.Lineage.IsDefault ? [] : result.Lineage;
            var view = new HybridEdgeOperationalReadView(
                bundleType,
                verified.GenerationId,
                verified.PayloadSha256,
                new HybridEdgeOperationalReadScope(
                    businessId, nodeId, userId.ToString("D"), verified.UserScopeSha256, roleVersion),
                lineage.Any(static value => value.ProjectionDisposition == "applied"),
                quarantined.Length > 0
                    || isolated.Length > 0
                    || lineage.Any(static value => value.ProjectionDisposition != "applied"),
                responses,
                lineage,
                result.Tombstones.IsDefault ? [] : result.Tombstones)
            {
                OrderStableSyncId = orderStableSyncId
            };
            return HybridEdgeOperationalReadResult.Available(view.WithBoundedHistory());
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException or FormatException
            or OverflowException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Only the exception type name is logged, never its message.
            // OperationCanceledException and other kinds are not in the filter, so they propagate
            // to the caller.
            _logger.LogDebug(
                "The local operational read is unavailable. BundleType={BundleType}, BusinessId={BusinessId}, FailureType={FailureType}",
                bundleType,
                businessId,
                exception.GetType().Name);
            return HybridEdgeOperationalReadResult.Unavailable();
        }
        finally
        {
            // Runs on success, on handled failure and on propagated exceptions, so slow failing or
            // cancelled composes are timed and can be reported too.
            var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            LocalNodeRequestPhases.Current?.Add("compose." + bundleType, elapsed);
            ReportSlowCompose(bundleType, businessId, elapsed);
        }
    }

    /// <summary>
    /// Logs a slow compose at most once a minute across all instances.
    /// </summary>
    private void ReportSlowCompose(string bundleType, int businessId, double elapsedMilliseconds)
    {
        // Anything under one second returns before the shared deadline is read or changed.
        if (elapsedMilliseconds < SlowComposeMilliseconds)
        {
            return;
        }
        // Same throttle as the acknowledged-operations warning, with a one-minute window. Example:
        // a log at tick 5,000 moves the deadline to 65,000, and a slow compose at tick 30,000 is
        // silent.
        var now = Environment.TickCount64;
        var readAt = Volatile.Read(in _timingNextLogAt);
        if (now < readAt
            || Interlocked.CompareExchange(
                ref _timingNextLogAt,
                now + (long)TimeSpan.FromMinutes(1).TotalMilliseconds,
                readAt) != readAt)
        {
            return;
        }
        _logger.LogInformation(
            "The local operational read took long. BundleType={BundleType}, BusinessId={BusinessId}, ElapsedMs={ElapsedMs}",
            bundleType,
            businessId,
            Math.Round(elapsedMilliseconds, 1));
    }

    /// <summary>
    /// Reads the committed display names of the tables local work touches; empty when the bundle
    /// cache is absent or cannot be read.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>?> ReadLocalTableNamesAsync(
        HybridEdgeOfflineReadOverlaySetV1 overlays,
        IReadOnlyList<PosOpenOrderSnapshot> heads,
        int businessId,
        string nodeId,
        CancellationToken cancellationToken)
    {
        if (bundleCache is null)
        {
            return null;
        }
        // Table ids come from table aggregate overlays and from the durable heads' table ids.
        // Values failing StableId are dropped, and the ordinal set removes duplicates.
        var tableIds = overlays.AggregateEntries
            .Where(static entry => entry.AggregateType == "table")
            .Select(static entry => entry.AggregateId)
            .Concat(heads.Select(static head => head.TableStableSyncId).OfType<string>())
            .Where(StableId)
            .ToHashSet(StringComparer.Ordinal);
        // With no table to name, the cache is not touched and null is returned.
        if (tableIds.Count == 0)
        {
            return null;
        }
        try
        {
            // Cache failures other than cancellation are logged at Debug with only the type name,
            // and the read continues without table names.
            return await bundleCache.ReadNodeTableNamesAsync(businessId, nodeId, tableIds, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(
                "Local table names are not shown in this read. FailureType={FailureType}",
                exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Writes this node's local daily order numbers onto served order rows that lack one. A number
    /// already shown for an order elsewhere in the read is carried to its other rows first; the
    /// database is read only for the rest. Read faults leave the responses as they are.
    /// </summary>
    private async Task<ImmutableArray<HybridEdgeOperationalReadResponse>> ApplyDailyNumbersAsync(
        ImmutableArray<HybridEdgeOperationalReadResponse> responses,
        int businessId,
        string nodeId,
        CancellationToken cancellationToken)
    {
        // Without a local database, or with no responses at all, the responses are returned
        // unchanged and nothing is parsed.
        if (_localNodeDatabase is null || responses.IsDefaultOrEmpty)
        {
            return responses;
        }
        // Indexed like responses. A slot stays null for any response that is not a 200 with an
        // object or array body, and such responses are never rebuilt.
        var parsed = new JsonNode?[responses.Length];
        var pending = new List<(JsonObject Order, string OrderStableSyncId)>();
        var carried = new Dictionary<string, HybridEdgeLocalDailyOrderNumberV1.DisplayDaily>(StringComparer.Ordinal);
        for (var position = 0; position < responses.Length; position++)
        {
            var response = responses[position];
            // Only successful object or array bodies can hold order rows, so only those are
            // parsed.
            if (response.Status != StatusCodes.Status200OK
                || response.Body.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array))
            {
                continue;
            }
            // Parsed into a mutable JsonNode tree, so that SetOn can edit the order objects in
            // place before the tree is turned back into an element.
            parsed[position] = JsonNode.Parse(response.Body.GetRawText());
            // Fills pending with order objects lacking a number, and carried with numbers already
            // shown for an order elsewhere in this read.
            CollectDailyTargets(parsed[position], pending, carried);
        }
        if (pending.Count == 0)
        {
            return responses;
        }

        try
        {
            var resolved = new Dictionary<string, HybridEdgeLocalDailyOrderNumberV1.DisplayDaily?>(StringComparer.Ordinal);
            await using (var connection = await _localNodeDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Ids with a carried number skip the database. The rest are de-duplicated before
                // chunking, so each id is read at most once per compose.
                foreach (var batch in pending
                             .Select(static target => target.OrderStableSyncId)
                             .Where(id => !carried.ContainsKey(id))
                             .Distinct(StringComparer.Ordinal)
                             .Chunk(DailyLookupBatch))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    foreach (var id in batch)
                    {
                        // A lookup may yield null, meaning no daily number is recorded for that
                        // order; such orders are left as they are.
                        resolved[id] = await HybridEdgeLocalDailyOrderNumberV1
                            .ReadOrderDisplayAsync(connection, null, businessId, nodeId, id, cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
            }
            // Reference equality is used because two order objects with identical content in
            // different responses are still separate nodes; each must be tracked on its own.
            var applied = new HashSet<JsonObject>(ReferenceEqualityComparer.Instance);
            foreach (var (order, id) in pending)
            {
                // A carried number takes precedence over the database value for the same id.
                var daily = carried.GetValueOrDefault(id) ?? resolved.GetValueOrDefault(id);
                if (daily is null)
                {
                    continue;
                }
                HybridEdgeLocalDailyOrderNumberV1.SetOn(order, daily);
                applied.Add(order);
            }
            // Reaching this point means the lookups succeeded, so the next failure of any kind
            // will be logged again.
            _lastDailyNumbersFault = null;
            if (applied.Count == 0)
            {
                return responses;
            }
            var builder = ImmutableArray.CreateBuilder<HybridEdgeOperationalReadResponse>(responses.Length);
            for (var position = 0; position < responses.Length; position++)
            {
                var response = responses[position];
                // Only responses whose parsed tree contains an edited order are rebuilt from the
                // node. The others keep their original element untouched.
                builder.Add(parsed[position] is { } node && ContainsAny(node, applied)
                    ? new HybridEdgeOperationalReadResponse(
                        response.RequestKey,
                        response.Status,
                        response.Headers,
                        ToElement(node))
                    : response);
            }
            // The builder was created with capacity equal to responses.Length and receives exactly
            // one entry per position, which MoveToImmutable requires.
            return builder.MoveToImmutable();
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException
            or JsonException or FormatException or Microsoft.Data.Sqlite.SqliteException)
        {
            // The same fault is logged once until a read succeeds again.
            var fault = exception.GetType().Name + ":" + exception.Message;
            // The comparison uses the type name plus the message, but only the type name is
            // logged, so a changed message with the same type logs again.
            if (!string.Equals(_lastDailyNumbersFault, fault, StringComparison.Ordinal))
            {
                _lastDailyNumbersFault = fault;
                _logger.LogWarning(
                    "Local daily order numbers are not shown in this read. FailureType={FailureType}",
                    exception.GetType().Name);
            }
            // On failure, the original responses are returned whole, so no partially numbered body
            // is ever served.
            return responses;
        }
    }
}
