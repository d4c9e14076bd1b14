/*
 * Runs a small HTTP/1.1 server on a TcpListener for paired devices and routes each request to a
 * handler by method and path. StartCore binds the listener and starts AcceptLoopAsync. That loop
 * takes a slot from an admission semaphore before each accept and hands every connection to
 * HandleClientAsync, which releases the slot when the connection ends. HandleClientAsync reads
 * requests under a 30 second deadline, sets per-request AsyncLocal state for keep-alive and CORS,
 * and calls RouteRequestAsync, which applies global refusals and the lease check before picking a
 * handler. POST /local-node/operations shares in-flight answers between repeats of one operation,
 * runs one operation per entity gate, and offers the operation to a chain of intakes. StopAsync
 * cancels the shared host token, stops the listener and waits for the accept loop, the startup
 * warmup and every open connection.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Local-node API host for paired devices: Hybrid Edge command intake and
/// command status, edge bundle reads, operational reads, cash, inventory,
/// printing and realtime event routes.
/// </summary>
public sealed partial class LocalNodeHostService : IDisposable
{
    /// <summary>
    /// Both suffixes are tested by IsHybridEdgeCommandStatusRequest and
    /// TryMapHybridEdgeCommandStatusRequest, and the recovery suffix also switches the status
    /// handler into its purchase-order-only mode.
    /// </summary>
    private const string HybridEdgeCommandStatusPathSuffix = "/status";
    private const string PurchaseOrderRecoveryPathSuffix = "/purchase-order-recovery";
    /// <summary>
    /// This path begins with the commands prefix below but ends in neither status suffix, so only
    /// the POST branch of IsHybridEdgeCommandStatusRequest matches it; a GET here is not taken as a
    /// status request.
    /// </summary>
    private const string HybridEdgeOperationalIdentityStatusPath = "/local-node/hybrid-edge/commands/status-by-identity";
    /// <summary>
    /// RouteGuestServiceAsync checks this permission name. Holding it stands in for the
    /// order-realtime permissions and also turns on the customer card, in place of
    /// CanViewCustomerAccounts.
    /// </summary>
    private const string LocalNodeRoleOverridePermission = "__local_node_role_override__";
    /// <summary>
    /// The header is listed in CorsAllowedHeaders, so a browser preflight may ask to send it with
    /// the support export request.
    /// </summary>
    private const string SupportExportConsentHeader = "X-Local-Node-Support-Export-Consent";
    private const string BridgeUpdateApplyPath = "/local-node/bridge-update/apply";
    internal const string CloudBehindPath = "/local-node/hybrid-edge/orders/cloud-behind";
    internal const string CloudBehindRefusalReason = "order-cloud-version-pending";
    private const string CloudBehindOptInQuery = "cloudBehind=v1";
    private const int MaximumCloudBehindNoticeOrders = 3;
    /// <summary>
    /// 9,007,199,254,740,991 is 2^53 - 1, the largest integer a JSON number read as an IEEE double
    /// holds exactly. Values above it could lose precision in clients that parse JSON numbers as
    /// doubles.
    /// </summary>
    private const long MaximumSafeInteger = 9_007_199_254_740_991;
    private readonly HybridEdgeCloudBehindOrderMarksV1 _cloudBehindMarks;
    private readonly HybridEdgeCommandJournalV2Store? _cloudBehindTraceStore;
    /// <summary>
    /// A new source is made on each start, because the previous stop cancelled the old one. Its
    /// token reaches the accept loop, each connection, the order-head poller, the startup warmup,
    /// and the background shift-authority refresh, so cancelling it in StopCoreAsync ends all of
    /// them.
    /// </summary>
    private CancellationTokenSource _cts;
    private readonly LocalNodeStatusProvider _statusProvider;
    private readonly HybridEdgeOperationalHealthSnapshotReader _operationalHealthSnapshotReader;
    private readonly HybridEdgePosOrderMenuAmendCommandIntakeServiceV2 _hybridEdgePosOrderMenuAmendCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderItemComplimentaryCommandIntakeServiceV2 _hybridEdgePosOrderItemComplimentaryCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderGuestCountCommandIntakeServiceV2 _hybridEdgePosOrderGuestCountCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderItemFireCommandIntakeServiceV2 _hybridEdgePosOrderItemFireCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderItemMoveCommandIntakeServiceV2 _hybridEdgePosOrderItemMoveCommandIntakeServiceV2;
    private readonly ILocalNodeEdgeBundleAcquisition _edgeBundleAcquisition;
    private readonly HybridEdgeOfflineRosterLeaseService _hybridEdgeOfflineRosterLeaseService;
    private readonly BridgeUpdateQuietTime _updateQuietTime;
    private readonly Func<IBridgeWaitingUpdate?> _bridgeUpdate;
    private readonly Func<int?> _bridgeUpdateDowntimeSeconds;
    private readonly BridgeSubscriptionStanding _subscriptionStanding;
    private readonly LocalNodeDatabaseAccessGate _databaseAccessGate;
    /// <summary>
    /// Cleared by StopCoreAsync before the listener is stopped, so nothing later picks up a
    /// listener that is shutting down.
    /// </summary>
    private TcpListener? _listener;
    private Task? _acceptLoop;
    /// <summary>
    /// Holds the one stop in progress. StartCore resets it to null, so a stop after a restart runs
    /// StopCoreAsync again instead of handing back the earlier finished task.
    /// </summary>
    private Task? _stopTask;
    /// <summary>
    /// StartCore throws ObjectDisposedException when this is set, so a disposed host cannot listen
    /// again.
    /// </summary>
    private bool _disposed;
    private const string HybridEdgeCommandStatusRealtimeStream =
        "command-status";

    private const string HybridEdgeCommandStatusRealtimeEventName =
        "hybrid-edge-command-status";

    /// <summary>
    /// The prefix below ends in '/', so this exact queue path never matches that prefix and the two
    /// can be told apart.
    /// </summary>
    private const string HybridEdgeConflictRepairQueuePath =
        "/local-node/hybrid-edge/conflict-repairs";

    private const string HybridEdgeConflictRepairPathPrefix =
        "/local-node/hybrid-edge/conflict-repairs/";

    private const string HybridEdgeConflictRepairResolvePathSuffix =
        "/resolve";

    private const string HybridEdgeConflictRepairRedispatchPathSuffix =
        "/redispatch";

    private const string CourierActiveDeliveriesRequestKey = "GET /api/v1/courier-payment/my-active-deliveries";
    /// <summary>
    /// The request header block is capped at 64 * 1024 = 65,536 bytes.
    /// </summary>
    private const int MaxHeaderBytes = 64 * 1024;
    /// <summary>
    /// The request body is capped at 1024 * 1024 = 1,048,576 bytes. Handlers check
    /// request.BodyTooLarge rather than reading a partial body.
    /// </summary>
    private const int MaxRequestBodyBytes = 1024 * 1024;
    /// <summary>
    /// This field is static, so the timing-log throttle is shared by every instance in the process,
    /// not kept per host.
    /// </summary>
    private static long _edgeBundleHostTimingNextLogAt;
    /// <summary>
    /// Instance fields, unlike the static timing throttle above, so each host keeps its own
    /// floor-screen drop count and next log time.
    /// </summary>
    private long _floorScreenRefreshDropNextLogAt;
    private int _floorScreenRefreshDropsSinceLastLine;

    /// <summary>
    /// Upper bound on concurrently established realtime clients.
    /// </summary>
    private const int MaximumConcurrentRealtimeClients = 128;
    /// <summary>
    /// Accepted-connection slots reserved for normal (non-realtime) requests
    /// on top of <see cref="MaximumConcurrentRealtimeClients"/>.
    /// </summary>
    private const int MinimumReservedNormalRequestClients = 64;
    /// <summary>
    /// 128 realtime slots plus 64 reserved slots gives 192 accepted connections in total. Even with
    /// every realtime slot taken, 64 connections stay open for ordinary requests.
    /// </summary>
    private const int MaximumConcurrentAcceptedClients =
        MaximumConcurrentRealtimeClients + MinimumReservedNormalRequestClients;
    /// <summary>
    /// Failure threshold for rate limiting the pairing-complete route.
    /// </summary>
    private const int PairingCompleteRateLimitThreshold = 5;
    /// <summary>
    /// Realtime replay sends stored events in batches of at most 256.
    /// </summary>
    private const int LocalNodeRealtimeReplayBatchSize = 256;
    /// <summary>
    /// RouteRequestAsync sends only a GET on this exact path, compared case-insensitively, to the
    /// realtime handler; any other method falls through to later routes.
    /// </summary>
    private const string LocalNodeRealtimeEventsPath = "/local-node/events/stream";
    /// <summary>
    /// Listed in CorsAllowedHeaders so browser clients may send it on the realtime stream request.
    /// </summary>
    private const string LocalNodeRealtimeClientSessionHeader =
        "X-Local-Node-Realtime-Client-Session";
    /// <summary>
    /// StartCore assigns it and StopCoreAsync adds it to the tasks it waits on, so stopping also
    /// waits for the operator warmup to notice cancellation.
    /// </summary>
    private Task _startupOperationalWarmupTask;
    private HybridEdgeLocalReadWarmupLog _localReadWarmupLog;
    /// <summary>
    /// The whole tuple is nullable, so having no cache entry is distinct from an entry whose
    /// Settlements is null.
    /// </summary>
    private (string Key, DateTime ExpiresAtUtc, IReadOnlyDictionary<string, HybridEdgeCustomerCollectionSettlementV1>? Settlements)? _customerSettlementCache;
    /// <summary>
    /// Starts at DateTime.MinValue, so no skip window is in force until something sets a later
    /// time.
    /// </summary>
    private DateTime _customerSettlementSkipUntilUtc = DateTime.MinValue;
    private const string HybridEdgeLanReadinessPath =
        "/local-node/readiness";

    private const string HybridEdgeOperationalAuthorityPath =
        "/local-node/hybrid-edge/operational-authority/current";

    private const string HybridEdgePosPaymentCashContextPath =
        "/local-node/hybrid-edge/payments/cash-context";
    private const string HybridEdgePosPaymentManualAuthorityContextPath =
        "/local-node/hybrid-edge/payments/manual-authority-context";
    private const string HybridEdgePosOrderCreatePrefetchPath =
        "/local-node/operations/order-created/prefetch";
    private const string HybridEdgePosCashShiftPrefetchPath =
        "/local-node/operations/cash-shift-lifecycle/prefetch";
    private const string HybridEdgePosCashMovementPrefetchPath =
        "/local-node/operations/cash-movement/prefetch";
    private const string HybridEdgePosCashMovementContextPath =
        "/local-node/operations/cash-movement/context";
    private const string HybridEdgeCustomerCapabilityPrefetchPath =
        "/local-node/operations/customer-capabilities/prefetch";

    /// <summary>
    /// Ends in '/', so the status routes only match paths with at least one segment after commands.
    /// </summary>
    private const string HybridEdgeCommandStatusPathPrefix =
        "/local-node/hybrid-edge/commands/";

    private const string HybridEdgeOfflineWriteNotEnabledReason =
        "edge_v2_offline_write_not_enabled";

    private const string HybridEdgeBranchAuthorityNotWritableReason =
        "branch_authority_write_not_owned";

    /// <summary>
    /// Headers a browser preflight may request.
    /// </summary>
    private const string CorsAllowedHeaders =
        "Content-Type, Authorization, X-Requested-With, " +
        "X-Correlation-ID, X-Client-Platform, " +
        "X-Local-Node-Access-Token, X-Local-Node-Pairing-Proof, " +
        "X-Local-Node-Route, X-Local-Node-Route-Reason, X-Local-Node-Candidate, " +
        (SupportExportConsentHeader + ", ") +
        (LocalNodeRealtimeClientSessionHeader + ", ") +
        "X-Hybrid-Edge-Payment-Prepared-Authority, " +
        "X-Hybrid-Edge-Order-Prepared-Generation, " +
        "If-None-Match, " +
        "X-Hybrid-Edge-Bundle-Refresh, " +
        (CanonicalOrderHeadTargetsHeader + ", ") +
        (CanonicalOrderHeadRecoveryHeader + ", ") +
        "Last-Event-ID, baggage, sentry-trace";

    private const string HybridEdgeCustomerContactsPath = "/local-node/hybrid-edge/customers";
    /// <summary>
    /// Search text length, search result count and contact page size all share a ceiling of 100.
    /// </summary>
    private const int MaximumCustomerSearchLength = 100;
    private const int MaximumCustomerSearchResults = 100;
    private const int MaximumCustomerContactPageSize = 100;
    private const string LocalNodeDomainRealtimeEventName = "local-node-event";
    internal const string EarlierBusinessDayWarmupKey = "pos-floor-screen-read-v1#today";
    internal const string EarlierBusinessDayReason = "copy_of_an_earlier_business_day";
    /// <summary>
    /// 360 minutes is 6 hours, the latest business-day cutoff accepted after midnight.
    /// </summary>
    private const int MaximumBusinessDayCutoffMinutes = 360;
    private int? _cachedBusinessDayCutoff;
    /// <summary>
    /// Each edge bundle kind is served on its own fixed path under /local-node/bundles.
    /// </summary>
    private const string PosBootstrapEdgeBundlePath = "/local-node/bundles/pos-bootstrap";
    private const string PosCatalogEdgeBundlePath = "/local-node/bundles/pos-catalog";
    private const string PosFloorV3EdgeBundlePath = "/local-node/bundles/pos-floor";
    private const string PosFloorScreenReadV1EdgeBundlePath = "/local-node/bundles/pos-floor-screen";
    private const string PosPaymentPolicyEdgeBundlePath = "/local-node/bundles/pos-payment-policy";
    private const string PosPaymentOpenOrdersEdgeBundlePath = "/local-node/bundles/pos-payment-open-orders";
    private const string PosInventoryAuthorityEdgeBundlePath = "/local-node/bundles/pos-inventory-authority";
    private const string PosInventoryOrderLifecycleCatalogEdgeBundlePath = "/local-node/bundles/pos-inventory-order-lifecycle-catalog";
    private const string EdgeBundleFreshnessHeader = "X-Edge-Bundle-Freshness";
    private const string EdgeBundleAuthorizationBasisHeader = "X-Edge-Bundle-Authorization-Basis";
    private const string EdgeBundleValidUntilUtcHeader = "X-Edge-Bundle-Valid-Until-Utc";
    private const string BundleCacheReadyOperationType = "bundle.cache.ready";
    private const string BundleCacheReadyOperationIdPrefix = "cloud:bundle-cache-ready:";
    private const string LocalBundleUnavailableReason = "edge_bundle_local_unavailable";
    internal const string CanonicalOrderHeadTargetsHeader = "X-Hybrid-Edge-Canonical-Order-Head-Targets";
    internal const string CanonicalOrderHeadRecoveryHeader = "X-Hybrid-Edge-Canonical-Order-Head-Recovery";
    /// <summary>
    /// At most 16 targets may be named in one request; the character cap below limits the raw
    /// header on its own.
    /// </summary>
    private const int MaximumCanonicalOrderHeadTargetsPerRequest = 16;
    /// <summary>
    /// This is a hard cap on the raw header length in characters. It is checked separately from the
    /// per-request count of 16 targets.
    /// </summary>
    internal const int MaximumCanonicalOrderHeadTargetsHeaderCharacters = 591;
    /// <summary>
    /// An If-None-Match value longer than 72 characters is not treated as a usable entity tag.
    /// </summary>
    private const int MaximumConditionalETagCharacters = 72;
    internal const string FloorReservationsPath = "/local-node/hybrid-edge/floor-reservations";
    internal const string CustomerOrderHistoryPath = "/local-node/hybrid-edge/customers/order-history";
    internal const string CustomerCardPath = "/local-node/hybrid-edge/customers/card";
    /// <summary>
    /// Appended to a reservation path for POST seating; RouteGuestServiceAsync sends every
    /// guest-service POST to the seat handler.
    /// </summary>
    private const string FloorReservationSeatSuffix = "/seat";
    /// <summary>
    /// Order history pages take at most 50 rows and skip at most 1000.
    /// </summary>
    private const int MaximumCustomerOrderHistoryTake = 50;
    private const int MaximumCustomerOrderHistorySkip = 1000;
    /// <summary>
    /// RouteGuestServiceAsync answers 503 guest_service_unavailable while either the store or the
    /// follower is null.
    /// </summary>
    private readonly BridgeGuestServiceStore _guestServiceStore;
    private readonly BridgeGuestServiceFollower _guestServiceFollower;
    private readonly IHybridEdgeCommandDispatchWakeSignal _guestServiceWake;
    private const string PendingSeatMessage = "İnternet yok; rezervasyon Bridge'de \"Geldi\" olarak işaretlendi. İnternet gelince Rezervasyonlar ekranına da yazılır.";
    private const string HybridEdgePosPaymentReturnAuthorityContextPath = "/local-node/hybrid-edge/payments/return-authority-context";
    private const string HybridEdgePosInventoryAvailabilityPath = "/local-node/hybrid-edge/inventory/availability";
    private const string InventoryAvailabilityLocalUnavailableReason = "inventory-availability-local-unavailable";
    private const long InventoryForcedRefreshOverflowLogInterval = 300_000;
    private long _inventoryForcedRefreshOverflowLoggedAt;
    private const string InventoryCountPath = "/local-node/inventory/count-sessions";
    private readonly LocalInventoryCountStore _inventoryCounts;
    /// <summary>
    /// Delegate that reads the bootstrap modules for an acquisition request; paired with the 2
    /// second reuse window below.
    /// </summary>
    private readonly Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgeBootstrapModuleView>> _readBootstrapModulesAsync;
    /// <summary>
    /// 2,000 ms: bootstrap modules read within the last 2 seconds are reused instead of read again.
    /// </summary>
    private const long OwnerBootstrapModulesReuseMs = 2_000;
    /// <summary>
    /// Queues a background revalidation of the bootstrap modules for the given request, on the 5
    /// minute interval below.
    /// </summary>
    private readonly Action<HybridEdgeBundleAcquisitionRequest> _queueBootstrapRevalidation;
    /// <summary>
    /// 300,000 ms is 5 minutes between background revalidations of the bootstrap modules.
    /// </summary>
    private const long OwnerBootstrapRevalidationIntervalMs = 300_000;
    private int _kitchenEvidenceFromBridgeFloor;
    /// <summary>
    /// This path begins with the operational orders path below, which is why RouteRequestAsync
    /// excludes it by name from the generic order read route.
    /// </summary>
    private const string LocalKitchenOrderStaffPath = "/local-node/hybrid-edge/operational-read/orders/kitchen-staff";
    /// <summary>
    /// Kitchen staff reads accept at most 200 staff ids, and waiter names are capped at 80
    /// characters.
    /// </summary>
    private const int MaximumKitchenOrderStaffIds = 200;
    private const int MaximumKitchenWaiterNameLength = 80;
    /// <summary>
    /// Cash routes share this root; the more specific paths below all start with it.
    /// </summary>
    private const string LocalCashPath = "/local-node/cash";
    private const string LocalCashStatePath = "/local-node/cash/state";
    private const string LocalCashOpenPath = "/local-node/cash/shift/open";
    private const string LocalCashClosePath = "/local-node/cash/shift/close";
    private const string LocalCashMovementPath = "/local-node/cash/movements";
    private const string LocalCashCouriersPath = "/local-node/cash/couriers";
    private const string LocalCashHandoverPath = "/local-node/cash/shift/handover";
    private const string LocalCashHandoverCandidatesPath = "/local-node/cash/handover-candidates";
    private const string LocalCashHandoversPath = "/local-node/cash/handovers";
    private const string LocalCashTipRecipientsPath = "/local-node/cash/tip-recipients";
    /// <summary>
    /// Store behind the /local-node/cash routes, with a wake signal used to prompt command
    /// dispatch.
    /// </summary>
    private readonly LocalCashStore _localCash;
    private readonly IHybridEdgeCommandDispatchWakeSignal _localCashWake;
    private long _drawerMismatchPolicyRefreshedAt;
    private const string HybridEdgeLocalOperationalOrdersPath = "/local-node/hybrid-edge/operational-read/orders";
    private const string HybridEdgeLocalOperationalTerminalReceiptOrderPath = "/local-node/hybrid-edge/operational-read/orders/terminal";
    private const string HybridEdgeLocalOperationalOrderPaymentsPath = "/local-node/hybrid-edge/operational-read/orders/payments";
    private const string LocalPaymentHistoryPagePath = "/local-node/hybrid-edge/operational-read/orders/payment-history";
    private const string LocalClosedOrdersPath = "/local-node/hybrid-edge/operational-read/orders/closed";
    private const string LocalDayPaymentSummaryPath = "/local-node/hybrid-edge/operational-read/orders/day-payment-summary";
    private const string LocalUnsyncedMoneyWorkPath = "/local-node/hybrid-edge/operational-read/orders/unsynced-money-work";
    /// <summary>
    /// Terminal receipt reads take the order either by sync id or by numeric id, using these query
    /// keys.
    /// </summary>
    private const string HybridEdgeLocalOperationalTerminalReceiptOrderQuery = "orderSyncId=";
    private const string HybridEdgeLocalOperationalTerminalReceiptOrderIdQuery = "orderId=";
    /// <summary>
    /// Query opt-ins; a client that leaves them out keeps the older response shape.
    /// </summary>
    private const string ComplimentaryOptInQuery = "complimentary=v1";
    private const string OrderExtrasOptInQuery = "orderExtras=v1";
    private const int MaximumScopeFailureNotes = 256;
    private const string LocalOrdersStockRepresentation = "application/vnd.renbevex.local-orders.v4+json";
    /// <summary>
    /// Table reads take either tableSyncId or tableId in the query.
    /// </summary>
    internal const string HybridEdgeLocalOperationalTableReadPath = "/local-node/hybrid-edge/operational-read/table";
    private const string HybridEdgeLocalOperationalTableSyncIdQuery = "tableSyncId=";
    private const string HybridEdgeLocalOperationalTableIdQuery = "tableId=";
    private const string ManualPrintPath = "/local-node/manual-print";
    private readonly LocalManualPrintService _manualPrint;
    /// <summary>
    /// Operational read answers carry the source headers below, describing which bundle, generation
    /// and payload hash the read was built from and which deltas were or were not projected.
    /// </summary>
    private const string HybridEdgeOperationalReadPath = "/local-node/hybrid-edge/operational-read";
    private const string HybridEdgeOperationalReadAuthorityHeader = "X-Hybrid-Edge-Read-Authority";
    private const string HybridEdgeOperationalReadBundleTypeHeader = "X-Hybrid-Edge-Source-Bundle-Type";
    private const string HybridEdgeOperationalReadGenerationHeader = "X-Hybrid-Edge-Source-Generation";
    private const string HybridEdgeOperationalReadPayloadHeader = "X-Hybrid-Edge-Source-Payload-Sha256";
    private const string HybridEdgeOperationalReadDeltaHeader = "X-Hybrid-Edge-Unprojected-Deltas";
    private const string HybridEdgeOperationalReadProjectedDeltaHeader = "X-Hybrid-Edge-Projected-Deltas";
    private const string HybridEdgeOperationalReadOrderScopeHeader = "X-Hybrid-Edge-Order-Scope";
    /// <summary>
    /// Counted under _foregroundOperationGate by EnterForegroundOperation and
    /// LeaveForegroundOperation; the drain source is completed when the count returns to zero.
    /// </summary>
    private int _foregroundOperationCount;
    private TaskCompletionSource? _foregroundOperationsDrained;
    private const string OrderCampaignReadinessPath = "/local-node/operations/order-campaign/readiness";
    private readonly HybridEdgePosOrderItemNoteRuntimeService _orderItemNoteReadinessRuntime;
    private const string OrderItemNoteReadinessPath = "/local-node/operations/order-item-note/readiness";
    private const string HybridEdgePosOrderRefundCapabilityPrefetchPath = "/local-node/operations/order-refund/capability-prefetch";
    private const string AutomaticLocalOnlyMarkerProperty = "automaticLocalOnly";
    private const string HybridEdgePosOrderRefundIntentPath = "/local-node/hybrid-edge/refund-intents/order";
    internal const string HybridEdgePosOrderRefundPreviewPath = "/local-node/hybrid-edge/refund-intents/order/preview";
    /// <summary>
    /// Follow state for the payment policy: the last follow time and a digest of the payment type
    /// list last seen.
    /// </summary>
    private PaymentPolicyFill? _paymentPolicyFill;
    private long _paymentPolicyFollowedAt;
    private string? _followedPaymentTypeListDigest;
    private const string HybridEdgePosPaymentRefundIntentPath = "/local-node/hybrid-edge/refund-intents/payment";
    internal const string HybridEdgePreActivationDiscardPath = "/local-node/recovery/hybrid-edge/legacy-operation-discard";
    /// <summary>
    /// RouteRequestAsync compares IsRecoveryOnly with true, so a null state counts as not
    /// recovery-only and normal routing applies.
    /// </summary>
    private HybridEdgePreActivationRecoveryState? _hybridEdgePreActivationRecoveryState;
    /// <summary>
    /// HandlePreActivationDiscardAsync answers 503 while this service is null.
    /// </summary>
    private HybridEdgeLegacyOperationDiscardService? _hybridEdgeLegacyOperationDiscardService;
    private const string LocalNodePrinterJobsPath = "/local-node/printer-jobs";
    private const string LocalNodePrinterJobDispositionSuffix = "/disposition";
    private const string PurchaseDocumentPreviewPath = "/local-node/purchase-documents/preview";
    private const string HybridEdgeBranchReconciliationPath = "/local-node/hybrid-edge/branch-authority/reconcile";
    private HybridEdgeFailedRefreshRetry? _failedRefreshRetry;
    private HybridEdgeReconnectRefresh? _reconnectRefresh;
    internal const string RosterReadGapMessage = "Roster read preparation left a staff member without a usable copy.";
    private const string RosterReadScopePrefix = "reads:";
    /// <summary>
    /// One roster read attempt fetches for at most 8 staff members.
    /// </summary>
    internal const int RosterReadMaximumFetchesPerAttempt = 8;
    /// <summary>
    /// Roster read state: the principals and a staff fingerprint, the set of held reads with their
    /// read time, and a cloud pause with its failure count.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlySet<string>>? _rosterReadPrincipals;
    private string? _rosterReadStaffFingerprint;
    private ConcurrentDictionary<string, byte>? _rosterReadHeld;
    private long _rosterReadHeldReadAt;
    private long _rosterReadCloudPausedUntil;
    private int _rosterReadCloudFailures;
    private long _rosterReadNoGapsAt;
    private long _slowRequestNextLogAt;
    private int _slowRequestsSinceLastLine;
    private HybridEdgeOperationalWarmupCoordinator? _operationalWarmupCoordinator;
    /// <summary>
    /// At most 128 terminals are kept warm.
    /// </summary>
    private const int MaximumWarmTerminalCount = 128;
    private int _rosterLeaseRefreshRunning;
    private long _rosterBusySkipLoggedAt;

    /// <summary>
    /// This matches a GET under the commands prefix that ends in "/status" or
    /// "/purchase-order-recovery". It also matches the POST identity-status route. Any other method
    /// on these paths is not treated as a status request.
    /// </summary>
    private static bool IsHybridEdgeCommandStatusRequest(LocalNodeHttpRequest request)
    {
        // The GET branch only checks the prefix and suffix, so a nested path such as
        // commands/a/b/status still counts as a status request here;
        // TryMapHybridEdgeCommandStatusRequest then rejects it and the router answers 404
        // command_status_receipt_invalid.
        return IsHybridEdgeOperationalIdentityStatusRequest(request) ||
            (request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
             request.Path.StartsWith(HybridEdgeCommandStatusPathPrefix, StringComparison.OrdinalIgnoreCase) &&
             (request.Path.EndsWith(PurchaseOrderRecoveryPathSuffix, StringComparison.OrdinalIgnoreCase) ||
              request.Path.EndsWith(HybridEdgeCommandStatusPathSuffix, StringComparison.OrdinalIgnoreCase)));
    }

    private static bool IsHybridEdgeOperationalIdentityStatusRequest(LocalNodeHttpRequest request)
    {
        // The path must match exactly, ignoring case; a trailing slash or extra segment does not
        // match.
        return request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
            request.Path.Equals(HybridEdgeOperationalIdentityStatusPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This extracts the single path segment between the commands prefix and the suffix. The
    /// recovery suffix is tried first because both suffixes share the same prefix.
    /// </summary>
    private static bool TryMapHybridEdgeCommandStatusRequest(string path, out string receiptId)
    {
        // The out value stays empty on every false return, so callers never see a partial segment.
        receiptId = string.Empty;
        // The suffix is picked before the full check so that the length arithmetic below subtracts
        // the right suffix length.
        var suffix = path.EndsWith(PurchaseOrderRecoveryPathSuffix, StringComparison.OrdinalIgnoreCase)
            ? PurchaseOrderRecoveryPathSuffix
            : HybridEdgeCommandStatusPathSuffix;
        // A path that ends in neither suffix falls back to "/status" above and then fails this
        // EndsWith test, so it returns false here.
        if (!path.StartsWith(HybridEdgeCommandStatusPathPrefix, StringComparison.OrdinalIgnoreCase) ||
            !path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // For "/local-node/hybrid-edge/commands/abc/status", the length is 43. The prefix is 33
        // and the suffix is 7, so the receipt length is 43 - 33 - 7 = 3 and the receipt is "abc".
        // A path that is only the prefix and suffix gives 0. A path where the prefix and suffix
        // overlap gives a negative number. Both are rejected.
        var receiptLength = path.Length - HybridEdgeCommandStatusPathPrefix.Length - suffix.Length;
        if (receiptLength <= 0)
        {
            return false;
        }

        // Taken from the original path, so the receipt keeps its own letter case even though the
        // prefix and suffix were matched ignoring case.
        var candidate = path.Substring(HybridEdgeCommandStatusPathPrefix.Length, receiptLength);
        // A slash or backslash means more than one segment, so nested paths never map to a receipt
        // id.
        if (candidate.Contains('/') || candidate.Contains('\\'))
        {
            return false;
        }

        // The segment is returned untrimmed; trimming and the ':' check happen in the status
        // handler.
        receiptId = candidate;
        return true;
    }

    /// <summary>
    /// This writes a command's status, looked up by receipt id and scoped to the paired device's
    /// tenant and branch. It writes 400 for a blank receipt id or one containing ':'. It writes 404
    /// when nothing matches.
    /// </summary>
    private async Task HandleHybridEdgeCommandStatusAsync(
        Stream stream,
        string receiptId,
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken,
        bool purchaseOrderRecovery = false)
    {
        // A blank id and an id containing ':' both get the same 400, so callers cannot tell the
        // two apart.
        if (string.IsNullOrWhiteSpace(receiptId) ||
            receiptId.Contains(':', StringComparison.Ordinal))
        {
            // The error body uses the errorMessage key, the same key as the 404 body below, and is
            // written with CORS disabled.
            await WriteCommandStatusErrorAsync(
                stream,
                StatusCodes.BadRequest,
                "Bad Request",
                "receiptId is required",
                cancellationToken);
            return;
        }

        // The id is trimmed only here, after the blank check, so padding around a real id still
        // resolves.
        var status = await _runtimeAvailability.QueryCommandStatusAsync(
            receiptId.Trim(),
            lease.TenantId,
            lease.BranchId).ConfigureAwait(false);
        // The recovery route reveals only purchase-order create and update commands. Any other
        // operation type is reported as not found, exactly as if it did not exist, rather than
        // being exposed through this path.
        if (purchaseOrderRecovery &&
            status?.OperationType is not CloudCommandResultReceiptMapV2.PosPurchaseOrderCreateOperationType
                and not CloudCommandResultReceiptMapV2.PosPurchaseOrderUpdateOperationType)
        {
            // Clearing the status, rather than writing here, sends a hidden operation type through
            // the same 404 branch as a missing receipt.
            status = null;
        }
        // A null status covers both an unknown receipt and one filtered out above.
        if (status is null)
        {
            // The 404 message depends on which route was asked, so recovery callers get a message
            // that names recovery.
            await WriteResponseAsync(
                stream,
                StatusCodes.NotFound,
                HttpReasons.NotFound,
                JsonSerializer.Serialize(new
                {
                    errorMessage = purchaseOrderRecovery
                        ? "Purchase order recovery not found"
                        : "Hybrid Edge command status not found",
                }, JsonOptions),
                cancellationToken,
                corsAllowed: false);
            return;
        }

        // The handoff submission is derived from the receipt and its observed time. It is sent
        // along with the raw status fields.
        var statusHandoffSubmission = HybridEdgeCommandStatusHandoff.SubmissionOrDefault(
            status.Receipt,
            status.ObservedUtc);

        // This response shape is duplicated in the identity-status handler. Both must change
        // together, or clients get different fields from the two routes.
        await WriteResponseAsync(
            stream,
            StatusCodes.Ok,
            HttpReasons.Ok,
            JsonSerializer.Serialize(new
            {
                receiptId = status.ReceiptId,
                receiptToken = status.ReceiptToken,
                status = status.Status,
                safeMessage = status.SafeMessage,
                nextRetryAtUtc = status.NextRetryAtUtc,
                observedUtc = status.ObservedUtc,
                updatedUtc = status.UpdatedUtc,
                attemptCount = status.AttemptCount,
                isTerminal = status.IsTerminal,
                syncProjectionReceipt = status.SyncProjectionReceipt,
                businessReceipt = status.BusinessReceipt,
                statusHandoffSubmission,
            }, JsonOptions),
            cancellationToken,
            corsAllowed: false);
    }

    /// <summary>
    /// Status errors always go out with CORS disabled, the same as the successful status responses.
    /// </summary>
    private static Task WriteCommandStatusErrorAsync(
        Stream stream,
        int statusCode,
        string reason,
        string error,
        CancellationToken cancellationToken)
    {
        // The body is {"errorMessage": error}, serialized with the shared web options.
        var body = JsonSerializer.Serialize(new { errorMessage = error }, JsonOptions);
        return WriteResponseAsync(
            stream,
            statusCode,
            reason,
            body,
            cancellationToken,
            corsAllowed: false);
    }

    /// <summary>
    /// This looks up command status by operational identity rather than by receipt id. Checks run
    /// in this order: body size, then content type, then protocol version header, then schema
    /// header, then body parsing. The first one that fails decides the error the client sees.
    /// </summary>
    private async Task HandleHybridEdgeOperationalIdentityStatusAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken)
    {
        // Size is checked first, so an oversized body gets 413 even if its other headers are also
        // wrong.
        if (request.BodyTooLarge)
        {
            // Oversized bodies are refused before any header is inspected, so the header checks
            // below never see a truncated body.
            await WriteCommandStatusErrorAsync(
                stream,
                StatusCodes.RequestEntityTooLarge,
                HttpReasons.RequestEntityTooLarge,
                "body too large",
                cancellationToken);
            return;
        }

        // Only the media type before ';' is compared, case-insensitively, so parameters such as
        // charset are ignored. A missing Content-Type is rejected with 415.
        if (string.IsNullOrWhiteSpace(request.ContentType) ||
            !string.Equals(
                request.ContentType.Split(';', StringSplitOptions.TrimEntries)[0],
                HybridEdgeOperationalIdentityCommandStatusContractV6.ContentType,
                StringComparison.OrdinalIgnoreCase))
        {
            // For example "application/json; charset=utf-8" is compared by "application/json"
            // alone, and an empty first part fails the comparison.
            await WriteCommandStatusErrorAsync(
                stream,
                StatusCodes.UnsupportedContentType,
                HttpReasons.UnsupportedContentType,
                "invalid content type",
                cancellationToken);
            return;
        }

        // The version header must parse as an exact non-negative integer and equal the contract
        // version. A missing, padded or different value gets 400.
        if (!DesktopProtocolIntegerParser.TryReadExactNonNegative(
                request.GetHeader(HybridEdgeOperationalIdentityCommandStatusContractV6.RequestProtocolVersionHeader),
                out var protocolVersion) ||
            protocolVersion != HybridEdgeOperationalIdentityCommandStatusContractV6.ProtocolVersion)
        {
            // The parse is exact, so a value such as " 6" or "+6" fails even when the number would
            // match the contract.
            await WriteCommandStatusErrorAsync(
                stream,
                StatusCodes.BadRequest,
                HttpReasons.BadRequest,
                "invalid protocol version",
                cancellationToken);
            return;
        }

        // The schema header is compared ordinally, so case differences are rejected.
        if (!string.Equals(
                request.GetHeader(HybridEdgeOperationalIdentityCommandStatusContractV6.RequestSchemaHeader),
                HybridEdgeOperationalIdentityCommandStatusContractV6.RequestSchema,
                StringComparison.Ordinal))
        {
            // A missing schema header is null and never equals the contract schema, so it also
            // ends here.
            await WriteCommandStatusErrorAsync(
                stream,
                StatusCodes.BadRequest,
                HttpReasons.BadRequest,
                "invalid request schema",
                cancellationToken);
            return;
        }

        // Declared outside the try and assigned only on its success path; every catch returns, so
        // the lookup below always has a value.
        HybridEdgeOperationalCommandStatusIdentityV6 identity;
        // Everything from parsing to the receipt read sits in this try, so any throw inside is
        // turned into a 400 by the catches below rather than reaching the connection loop.
        try
        {
            // A deserialization failure or a null result does not return here. It either fails the
            // tenant check below or is caught by the general handler as a malformed identity.
            var raw = JsonSerializer.Deserialize<HybridEdgeOperationalCommandStatusIdentityJson>(
                request.Body,
                LocalNodeJsonOptions.StrictConvenienceObject);

            // Strict trimmed-exact binding for the tenant-of-record: the
            // parsed value must already be trimmed with no
            // leading/trailing whitespace.
            if (string.IsNullOrEmpty(raw?.TenantId) ||
                !string.Equals(raw.TenantId.Trim(), raw.TenantId, StringComparison.Ordinal))
            {
                // For example a TenantId of " t1" fails, because trimming gives "t1" and the
                // ordinal comparison sees a difference.
                await WriteCommandStatusErrorAsync(
                    stream,
                    StatusCodes.BadRequest,
                    HttpReasons.BadRequest,
                    "malformed_operational_identity",
                    cancellationToken);
                return;
            }
            // The status path always binds the paired device's branch.
            var normalized = HybridEdgeOperationalIdentityCommandStatusContractV6.NormalizeAndIngestIdentity(
                raw?.ToIdentity(),
                // The route's scope is already the paired device's branch,
                // so no authority branch is passed.
                authorityTenantId: raw.TenantId,
                authorityBranchId: null,
                routeScopeBranchId: lease.BranchId);
            // Duplicate keys among unmapped JSON members are rejected. Otherwise the same identity
            // could be read with different values depending on which duplicate wins.
            if (DictionaryContainsDuplicateKeys(raw.Identity.ExtensionData))
            {
                // This check runs after NormalizeAndIngestIdentity, so a binding mismatch thrown
                // there is reported before a duplicate-key problem.
                await WriteCommandStatusErrorAsync(
                    stream,
                    StatusCodes.BadRequest,
                    HttpReasons.BadRequest,
                    "malformed_operational_identity",
                    cancellationToken);
                return;
            }
            // A tenant id of 1 to 128 characters uses the V6 normalization directly. A longer one
            // goes through V7 normalization and is mapped back to a V6-compatible identity. Zero
            // length cannot reach this point because of the earlier check.
            identity = raw.TenantId.Length is >= 1 and <= 128
                ? HybridEdgeOperationalCommandStatusIdentityV6.Normalize(normalized)
                : HybridEdgeOperationalIdentityCommandStatusContractV6.CompatibilityIdentity(
                    HybridEdgeOperationalIdentityCommandStatusContractV7.Normalize(normalized).Current);
            // The raw body is parsed a second time as a receipt. A body that passes identity
            // binding but not receipt parsing is still rejected with the same malformed reason.
            if (!HybridEdgeOperationalIdentityMounts.Current.TryReadReceipt(
                    request.Body,
                    out _))
            {
                // The receipt read happens last, so the first three errors take precedence over a
                // receipt that does not parse.
                await WriteCommandStatusErrorAsync(
                    stream,
                    StatusCodes.BadRequest,
                    HttpReasons.BadRequest,
                    "malformed_operational_identity",
                    cancellationToken);
                return;
            }
        }
        catch (HybridEdgeOperationalIdentityBindingMismatchException)
        {
            // A binding mismatch gets the contract's own reason code, so clients can tell it apart
            // from a malformed body.
            await WriteCommandStatusErrorAsync(
                stream,
                StatusCodes.BadRequest,
                HttpReasons.BadRequest,
                HybridEdgeOperationalIdentityCommandStatusContractV6.BindingMismatchReason,
                cancellationToken);
            return;
        }
        catch (Exception)
        {
            // Every other exception, such as a JsonException from invalid JSON, becomes this 400;
            // its message has spaces, unlike the underscored reason code used inside the try.
            await WriteCommandStatusErrorAsync(
                stream,
                StatusCodes.BadRequest,
                HttpReasons.BadRequest,
                "malformed operational identity",
                cancellationToken);
            return;
        }

        // The lookup is scoped to the lease's tenant and branch, not to the tenant given in the
        // body.
        var status = await _runtimeAvailability.QueryCommandStatusByOperationalIdentityAsync(
            identity,
            lease.TenantId!,
            lease.BranchId).ConfigureAwait(false);

        // Unlike the receipt route, this route has one 404 message with no recovery variant.
        if (status is null)
        {
            await WriteResponseAsync(
                stream,
                StatusCodes.NotFound,
                HttpReasons.NotFound,
                JsonSerializer.Serialize(new
                {
                    errorMessage = "Hybrid Edge command status not found",
                }, JsonOptions),
                cancellationToken,
                corsAllowed: false);
            return;
        }

        // The submission value is derived exactly as in the receipt route, so both routes report
        // it the same way.
        var statusHandoffSubmission = HybridEdgeCommandStatusHandoff.SubmissionOrDefault(
            status.Receipt,
            status.ObservedUtc);

        await WriteResponseAsync(
            stream,
            StatusCodes.Ok,
            HttpReasons.Ok,
            JsonSerializer.Serialize(new
            {
                receiptId = status.ReceiptId,
                receiptToken = status.ReceiptToken,
                status = status.Status,
                safeMessage = status.SafeMessage,
                nextRetryAtUtc = status.NextRetryAtUtc,
                observedUtc = status.ObservedUtc,
                updatedUtc = status.UpdatedUtc,
                attemptCount = status.AttemptCount,
                isTerminal = status.IsTerminal,
                syncProjectionReceipt = status.SyncProjectionReceipt,
                businessReceipt = status.BusinessReceipt,
                statusHandoffSubmission,
            }, JsonOptions),
            cancellationToken,
            corsAllowed: false);
    }

    /// <summary>
    /// Local-node API bodies: web (camelCase) names; non-ASCII text such as Turkish messages is
    /// written as is.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Browser origins outside loopback that may call this node over https.
    /// </summary>
    private static readonly IReadOnlySet<string> AllowedProductionCorsHosts =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "pos-cloud.example",
            "www.pos-cloud.example",
        };

    /// <summary>
    /// Normal responses get 10 seconds to be written, while edge bundle responses get 15.
    /// </summary>
    private static readonly TimeSpan LocalNodeResponseWriteTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan EdgeBundleResponseWriteTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// HandleClientAsync applies this as a fresh deadline to every request read, including the wait
    /// for the next request on a kept-alive connection.
    /// </summary>
    private static readonly TimeSpan LocalNodeRequestReadTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Realtime frames must be written within 5 seconds. Heartbeats default to 15 seconds within
    /// the 5 to 60 second bounds, and authorization is checked again every 30 seconds.
    /// </summary>
    private static readonly TimeSpan LocalNodeRealtimeFrameWriteTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan LocalNodeRealtimeHeartbeatInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan LocalNodeRealtimeMinimumHeartbeatInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan LocalNodeRealtimeMaximumHeartbeatInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan LocalNodeRealtimeAuthorizationRevalidationInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The approved CORS origin of the request being served, or null. Set per request by the
    /// connection loop, read by the response writers.
    /// </summary>
    private static readonly AsyncLocal<string?> CurrentCorsAllowOrigin = new();
    /// <summary>
    /// Set only when an allowed origin was resolved and the request is a private-network access
    /// preflight; otherwise it is false.
    /// </summary>
    private static readonly AsyncLocal<bool> CurrentCorsAllowPrivateNetwork = new();

    /// <summary>
    /// Per-request connection state: a response writer records whether the connection stays open
    /// for another request.
    /// </summary>
    private static readonly AsyncLocal<LocalNodeConnectionState?> CurrentConnection = new();

    /// <summary>
    /// One instance is made per request, so a keep-alive decision never carries over to the next
    /// request on the same connection.
    /// </summary>
    private sealed class LocalNodeConnectionState
    {
        /// <summary>
        /// Defaults to false, so HandleClientAsync closes the connection after any response whose
        /// writer did not set it.
        /// </summary>
        internal bool KeepAlive { get; set; }
    }

    /// <summary>
    /// Binds the listener to the configured host and port and starts accepting requests. The host
    /// goes through ResolveBindAddress, so any non-loopback host still binds loopback.
    /// </summary>
    private void StartCore(CancellationToken cancellationToken)
    {
        // Cancellation is checked before taking the lock, so an already cancelled start does
        // nothing.
        cancellationToken.ThrowIfCancellationRequested();
        // StopAsync takes the same lock, so a start and a stop never interleave their field
        // updates.
        lock (_lifecycleLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A second start while running changes nothing and returns quietly.
            if (IsRunning)
            {
                return;
            }

            // A configuration with no LocalNode section gets a default LocalNodeConfiguration,
            // whose Enabled flag decides the next step.
            var node = _configurationService.GetConfiguration().LocalNode ?? new LocalNodeConfiguration();
            if (!node.Enabled)
            {
                _logger.LogInformation("Local Node host is disabled in the configuration.");
                return;
            }

            var bindAddress = ResolveBindAddress(node.Host, node.AllowLanAccess);
            var listener = new TcpListener(bindAddress, node.Port);
            // The listen backlog is set to 192, the same total as the accepted-client limit.
            listener.Start(MaximumConcurrentAcceptedClients);
            // The port is read back from the bound endpoint, so a configured port of 0 ends up in
            // BaseUri as the port the system picked.
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The old source is replaced without being reused, since a previous stop has already
            // cancelled it.
            _cts = new CancellationTokenSource();
            var hostToken = _cts.Token;
            _listener = listener;
            // Clearing the stored stop lets a later StopAsync stop this run rather than return the
            // earlier completed task.
            _stopTask = null;
            BindAddress = bindAddress;
            BaseUri = new UriBuilder(Uri.UriSchemeHttp, ResolveClientHost(bindAddress), port).Uri;
            // Set only after listener, token and BaseUri are in place, so anything that sees
            // IsRunning also sees those values.
            IsRunning = true;
            // Task.Run is given CancellationToken.None so the loop always starts; the loop watches
            // the host token itself.
            _acceptLoop = Task.Run(() => AcceptLoopAsync(listener, hostToken), CancellationToken.None);
            StartOrderHeadPoller(hostToken);
            // The warmup also runs under the host token and is awaited by StopCoreAsync, so
            // stopping waits for it to end.
            _startupOperationalWarmupTask = Task.Run(
                () => PrewarmCurrentLocalOperatorsAsync(hostToken),
                CancellationToken.None);
            _logger.LogInformation("Local Node host is listening on {BaseUri}.", BaseUri);
        }
    }

    /// <summary>
    /// Stops accepting, cancels every open request and waits for them to end. Concurrent callers
    /// share one stop.
    /// </summary>
    public Task StopAsync()
    {
        // The lock makes the ??= atomic, so concurrent callers all get the same task.
        lock (_lifecycleLock)
        {
            // StopCoreAsync runs synchronously up to its first await, so clearing the listener,
            // cancelling and stopping the listener all happen while the lock is held.
            return _stopTask ??= StopCoreAsync();
        }
    }

    private async Task StopCoreAsync()
    {
        // The current source and listener are captured before fields are cleared, so the cancel
        // and stop below act on the running instance.
        var cts = _cts;
        var listener = _listener;
        _listener = null;
        IsRunning = false;
        // Cancelling first lets the accept loop and connections see cancellation before the
        // listener is stopped under them.
        cts?.Cancel();
        // Stopping the listener ends a pending AcceptTcpClientAsync, which the accept loop treats
        // as a reason to exit.
        listener?.Stop();
        var pending = new List<Task>();
        if (_acceptLoop is { } acceptLoop)
        {
            pending.Add(acceptLoop);
        }

        if (_startupOperationalWarmupTask is { } warmup)
        {
            pending.Add(warmup);
        }

        // A snapshot taken under the lock; connections that finish later remove themselves from
        // the live list without changing this copy.
        lock (_acceptedClientTasksLock)
        {
            pending.AddRange(_acceptedClientTasks);
        }

        try
        {
            // Cancellation and disposal are the expected endings of a stop and are ignored; any
            // other failure is logged as a warning and the stop still completes.
            await Task.WhenAll(pending).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
        {
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Local Node host work ended with an error while stopping.");
        }

        // Cleared only after all work has ended, so handlers still running during the stop keep
        // seeing the bound address.
        BaseUri = null;
        BindAddress = null;
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken cancellationToken)
    {
        // The loop ends on host cancellation or when the stopped listener throws.
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // A slot is taken before accepting, so no more than the admission limit of
                // connections are accepted at once; HandleClientAsync gives the slot back when its
                // connection ends.
                await _acceptedClientAdmission.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    // If accepting fails, no client task will ever release the slot, so it is
                    // returned here before the exception moves on.
                    client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    _acceptedClientAdmission.Release();
                    throw;
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation of the host token ends the loop; a cancellation from any other
                // source does not match this filter.
                break;
            }
            catch (ObjectDisposedException)
            {
                // The listener was stopped under the loop, which StopCoreAsync does on purpose.
                break;
            }
            catch (SocketException exception)
            {
                // A socket error caused by stopping ends the loop instead of being logged.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // Other socket errors only cost that one connection; the loop keeps accepting, and
                // the slot was already returned in the inner catch.
                _logger.LogDebug(exception, "Local Node host could not accept a connection.");
                continue;
            }

            // Task.Run with CancellationToken.None always starts the handler, so its finally
            // always runs and releases the admission slot.
            var clientTask = Task.Run(() => HandleClientAsync(client, cancellationToken), CancellationToken.None);
            lock (_acceptedClientTasksLock)
            {
                // Recorded so StopCoreAsync can wait for connections that are still open.
                _acceptedClientTasks.Add(clientTask);
            }

            // Attached after the task is recorded, so the removal always follows the add.
            _ = clientTask.ContinueWith(
                completed =>
                {
                    // The continuation is attached after the add, so the removal can never run
                    // before the task is in the list.
                    lock (_acceptedClientTasksLock)
                    {
                        _acceptedClientTasks.Remove(completed);
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Serves one connection: one request, or several while each response keeps it alive.
    /// </summary>
    private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        try
        {
            using (client)
            {
                // Disabling Nagle's algorithm sends small responses at once instead of holding
                // them back.
                client.NoDelay = true;
                // The remote address is null when the endpoint is not an IPEndPoint; it is passed
                // to ReadRequestAsync as is.
                var remoteAddress = (client.Client.RemoteEndPoint as IPEndPoint)?.Address;
                var stream = client.GetStream();
                await using (stream.ConfigureAwait(false))
                {
                    // Serves requests one after another on the same connection while each response
                    // asks for keep-alive.
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        // Taken before the read, so the slow-request report covers the time spent
                        // reading the request as well as handling it.
                        var acceptedAt = Stopwatch.GetTimestamp();
                        LocalNodeHttpRequest? request;
                        using (var readDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                        {
                            // A fresh 30 second deadline per request, linked to the host token so
                            // a stop also ends a waiting read.
                            readDeadline.CancelAfter(LocalNodeRequestReadTimeout);
                            try
                            {
                                request = await ReadRequestAsync(stream, remoteAddress, readDeadline.Token)
                                    .ConfigureAwait(false);
                            }
                            catch (LocalNodeHttpRequestRejectedException rejected)
                            {
                                // A request the reader refused gets the status and {error} body
                                // carried by the exception, and the connection closes afterwards.
                                await WriteResponseAsync(
                                        stream,
                                        rejected.StatusCode,
                                        rejected.Reason,
                                        JsonSerializer.Serialize(new { error = rejected.Error }, JsonOptions),
                                        cancellationToken)
                                    .ConfigureAwait(false);
                                return;
                            }
                            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                            {
                                // An idle or too slow client is dropped.
                                return;
                            }
                        }

                        // A null request ends the connection without writing anything.
                        if (request is null)
                        {
                            return;
                        }

                        // Set before routing so every response writer in this request records its
                        // keep-alive choice here.
                        var connection = new LocalNodeConnectionState();
                        CurrentConnection.Value = connection;
                        // Resolved fresh for each request, so an origin approved for one request
                        // is not used for the next.
                        CurrentCorsAllowOrigin.Value = ResolveCorsAllowOrigin(request.Headers);
                        CurrentCorsAllowPrivateNetwork.Value = CurrentCorsAllowOrigin.Value is not null &&
                            IsPrivateNetworkAccessPreflight(request.Headers);
                        LocalNodeRequestPhases.Begin();
                        // A second timestamp, so ReportSlowRequest can separate time spent reading
                        // from time spent in the handler.
                        var handlerStartedAt = Stopwatch.GetTimestamp();
                        await RouteRequestAsync(stream, request, cancellationToken).ConfigureAwait(false);
                        ReportSlowRequest(request, acceptedAt, handlerStartedAt);
                        // The response writers decide this; a handler that never asked for
                        // keep-alive closes the connection.
                        if (!connection.KeepAlive)
                        {
                            return;
                        }
                    }
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException or SocketException or ObjectDisposedException ||
            (exception is OperationCanceledException && cancellationToken.IsCancellationRequested))
        {
            // The client went away or the host is stopping.
        }
        catch (Exception exception)
        {
            // Anything other than a lost client or shutdown is logged as a warning for this
            // connection only; the accept loop keeps running.
            _logger.LogWarning(exception, "Local Node request failed.");
        }
        finally
        {
            // Pairs with the admission wait in AcceptLoopAsync and runs on every exit path,
            // including a rejected or empty request.
            _acceptedClientAdmission.Release();
        }
    }

    /// <summary>
    /// Ends one foreground operation; the last one out wakes whoever waits for the drain.
    /// </summary>
    private void LeaveForegroundOperation()
    {
        TaskCompletionSource? drained = null;
        lock (_foregroundOperationGate)
        {
            // The count is only lowered while above zero, so an extra leave cannot push it below
            // zero; only the step to zero takes the drain source.
            if (_foregroundOperationCount > 0 && --_foregroundOperationCount == 0)
            {
                drained = _foregroundOperationsDrained;
                // Cleared together with the count reaching zero, so the next drain waits on a new
                // source.
                _foregroundOperationsDrained = null;
            }
        }

        // Completed after the lock is released, so a waiter resumed by it never runs while the
        // gate is held.
        drained?.TrySetResult();
    }

    private ForegroundOperationLease EnterForegroundOperation()
    {
        lock (_foregroundOperationGate)
        {
            // The count goes up under the same gate that LeaveForegroundOperation uses.
            _foregroundOperationCount++;
        }

        // RouteRequestAsync holds this lease in a using, so it is disposed when the request's
        // routing ends.
        return new ForegroundOperationLease(this);
    }

    /// <summary>
    /// Work an intake asks to run after its reply: an operational response stream keeps it until
    /// the captured reply is delivered; a socket reply has already been written, so it runs now.
    /// </summary>
    private void RunAfterOperationResponse(Stream stream, Action? afterResponse)
    {
        // No callback means there is nothing to run after the reply.
        if (afterResponse is null)
        {
            return;
        }

        if (stream is OperationalResponseStream operationalStream)
        {
            operationalStream.AfterResponse(afterResponse);
            return;
        }

        // A socket reply has already been written, so the callback runs at once on this thread.
        RunAfterResponseCallback(afterResponse);
    }

    private void RunAfterResponseCallback(Action callback)
    {
        try
        {
            // A failing callback is logged as a warning and not rethrown, so it cannot change a
            // reply that has already been sent; OutOfMemoryException still propagates.
            callback();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _logger.LogWarning(exception, "Work queued after a Local Node response failed.");
        }
    }

    /// <summary>
    /// The trusted bundle clock's current time, or null while the clock is unavailable.
    /// </summary>
    private async Task<DateTimeOffset?> TryGetTrustedEdgeBundleUtcNowAsync(CancellationToken cancellationToken)
    {
        // Without a bundle clock there is no time to offer, so callers get null.
        if (_edgeBundleClock is null)
        {
            return null;
        }

        try
        {
            var now = await _edgeBundleClock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            // A default value or any offset other than zero yields null, so callers only see UTC
            // readings; for example 12:00+03:00 is refused even though it names a real instant.
            return now == default || now.Offset != TimeSpan.Zero ? null : now;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The caller's own cancellation is passed on rather than turned into a null time.
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any other failure of the clock reads as unavailable and is logged at debug level.
            _logger.LogDebug(exception, "The trusted edge bundle clock is unavailable.");
            return null;
        }
    }

    /// <summary>
    /// Builds the bundle acquisition request the lease is entitled to at the trusted time.
    /// </summary>
    private bool TryCreateEdgeBundleAcquisitionRequest(
        LocalNodeDeviceLeaseValidationResult lease,
        DateTimeOffset trustedNowUtc,
        out HybridEdgeBundleAcquisitionRequest? request,
        out string failureReason)
    {
        // A factory is built for each call and reads the current configuration through the
        // configuration service.
        var result = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService)
            .Create(lease, null, trustedNowUtc);
        // The request is null when the result was not created or carries no binding.
        request = result.IsCreated ? result.Binding?.AcquisitionRequest : null;
        // The reason is copied from the result on success as well as on failure.
        failureReason = result.Reason;
        // Success depends only on a request being present.
        return request is not null;
    }

    /// <summary>
    /// True when two keys differ only in letter case, so one identity field could be read from
    /// either copy.
    /// </summary>
    private static bool DictionaryContainsDuplicateKeys<TValue>(IReadOnlyDictionary<string, TValue>? values)
    {
        if (values is null)
        {
            return false;
        }

        // For example keys "tenantId" and "TenantId": the second Add returns false, so the method
        // returns true and Any stops at that first repeat.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return values.Keys.Any(key => !seen.Add(key));
    }

    /// <summary>
    /// Sends one parsed request to its handler: recovery-only routing first, then health and
    /// CORS preflight, then the lease check for protected routes, then the route itself. Each
    /// handler writes its own response; an unknown route gets 404.
    /// </summary>
    private async Task RouteRequestAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(request);
        // Checked before every other rule, so even preflights and health checks with ambiguous
        // security headers are refused.
        if (await TryRejectAmbiguousSecurityHeadersAsync(stream, request, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        if (request.Method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
        {
            // Preflights are answered with an empty 204 before the size and lease checks, so they
            // never need a lease, and the connection stays open.
            await WriteResponseAsync(stream, 204, "No Content", string.Empty, cancellationToken, keepAlive: true)
                .ConfigureAwait(false);
            return;
        }

        // One 413 for every route after this point, so no handler below is given a truncated body.
        if (request.BodyTooLarge)
        {
            await WriteRouteErrorAsync(stream, 413, "Payload Too Large", "request_body_too_large", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // The recovery classification is made before health, so in recovery-only mode only the
        // routes it does not reject are served.
        var recoveryRoute = HybridEdgePreActivationDiscardHttpContract.Classify(
            _hybridEdgePreActivationRecoveryState?.IsRecoveryOnly == true,
            request.Method,
            request.Path);
        // In recovery-only mode every rejected route gets 503 with a reason naming that mode.
        if (recoveryRoute == HybridEdgePreActivationRecoveryRoute.Reject)
        {
            await WriteRouteErrorAsync(stream, 503, "Service Unavailable", "hybrid_edge_pre_activation_recovery_only", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Health is answered before the update drain and lease checks, so it works while an update
        // drains and without a lease.
        if (IsGetOrHead(request) &&
            (request.Path.Equals("/local-node/health", StringComparison.OrdinalIgnoreCase) ||
             request.Path.Equals("/healthz", StringComparison.OrdinalIgnoreCase)))
        {
            await WriteHealthAsync(stream, cancellationToken).ConfigureAwait(false);
            return;
        }

        // While an update drains, the quiet-time rules decide which methods and paths are refused
        // with 503.
        if (_updateQuietTime?.RefusesWhileDraining(request.Method, request.Path) == true)
        {
            await WriteRouteErrorAsync(stream, 503, "Service Unavailable", "bridge_update_draining", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // The tracked activity lasts until routing returns; with no quiet-time service nothing is
        // tracked.
        using var quietTimeActivity = _updateQuietTime?.TrackRequest(request.Method, request.Path);
        LocalNodeDeviceLeaseValidationResult? lease = null;
        // On failure the authorizer has already written its reply, so routing only returns; routes
        // that are not protected keep a null lease and check it themselves.
        if (RequiresProtectedLocalNodeRoute(request))
        {
            var authorization = await AuthorizeProtectedLocalNodeRequestAsync(stream, request, cancellationToken)
                .ConfigureAwait(false);
            if (!authorization.IsAuthorized)
            {
                return;
            }

            lease = authorization.Lease;
        }

        // Only capability-lease requests count as foreground work, and the capability foreground
        // scope is begun only when that count was entered.
        using var foreground = IsCapabilityLeaseForegroundRequest(request) ? EnterForegroundOperation() : null;
        using var capabilityLeaseForeground = foreground is null ? null : HybridEdgeCapabilityLeaseForeground.Begin();
        // Recovery routes are handled after authorization, so the discard handler receives the
        // lease when one was presented.
        if (recoveryRoute is HybridEdgePreActivationRecoveryRoute.IssueDiscardChallenge or HybridEdgePreActivationRecoveryRoute.AcceptDiscard)
        {
            await HandlePreActivationDiscardAsync(stream, request, lease, recoveryRoute, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (IsHybridEdgeTechnicalConflictRedispatchRequest(request))
        {
            await HandleHybridEdgeTechnicalConflictRedispatchAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (IsHybridEdgeConflictRepairRequest(request))
        {
            await HandleHybridEdgeConflictRepairAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Status reads always need a lease; the identity route and the receipt route then split
        // here.
        if (IsHybridEdgeCommandStatusRequest(request))
        {
            if (lease is null)
            {
                await WriteLeaseRequiredAsync(stream, cancellationToken).ConfigureAwait(false);
            }
            else if (IsHybridEdgeOperationalIdentityStatusRequest(request))
            {
                await HandleHybridEdgeOperationalIdentityStatusAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            }
            else if (TryMapHybridEdgeCommandStatusRequest(request.Path, out var receiptId))
            {
                await HandleHybridEdgeCommandStatusAsync(
                        stream,
                        receiptId,
                        lease,
                        cancellationToken,
                        request.Path.EndsWith(PurchaseOrderRecoveryPathSuffix, StringComparison.OrdinalIgnoreCase))
                    .ConfigureAwait(false);
            }
            else
            {
                // A status-looking path whose receipt segment is empty or nested ends here with
                // 404.
                await WriteRouteErrorAsync(stream, 404, "Not Found", "command_status_receipt_invalid", cancellationToken)
                    .ConfigureAwait(false);
            }

            return;
        }

        if (request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
            request.Path.Equals(LocalNodeRealtimeEventsPath, StringComparison.OrdinalIgnoreCase))
        {
            // The realtime route is given a possibly null lease; RouteRealtimeEventsAsync replaces
            // null with an invalid lease.
            await RouteRealtimeEventsAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (IsEdgeBundleRequest(request))
        {
            // Edge bundles need a lease even if the route was not among the protected ones.
            if (lease is null)
            {
                await WriteLeaseRequiredAsync(stream, cancellationToken).ConfigureAwait(false);
                return;
            }

            await HandleEdgeBundleAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Inventory count, cash, printing and guest-service handlers receive the lease as it is,
        // possibly null, and apply their own checks.
        if (IsInventoryCountRequest(request))
        {
            await HandleInventoryCountAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (IsLocalCashRequest(request))
        {
            await HandleLocalCashAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (IsManualPrintRequest(request))
        {
            await HandleManualPrintAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (IsLocalNodePrinterJobsRequest(request))
        {
            await HandlePrinterJobsAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (IsGuestServiceRequest(request))
        {
            await RouteGuestServiceAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The cash context answers GET only; other methods on this path fall through and end as
        // 404.
        if (request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
            request.Path.Equals(HybridEdgePosPaymentCashContextPath, StringComparison.OrdinalIgnoreCase))
        {
            await HandleHybridEdgePosPaymentCashContextAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The manual authority context accepts GET, HEAD or POST.
        if (request.Path.Equals(HybridEdgePosPaymentManualAuthorityContextPath, StringComparison.OrdinalIgnoreCase) &&
            (IsGetOrHead(request) || IsPost(request)))
        {
            await HandleHybridEdgePosPaymentManualAuthorityContextAsync(stream, request, lease, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (IsHybridEdgePosPaymentRefundIntentRequest(request) ||
            IsHybridEdgePosOrderRefundIntentRequest(request) ||
            IsHybridEdgePosOrderRefundPreviewRequest(request))
        {
            await HandleHybridEdgePosRefundIntentAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (IsHybridEdgePosPaymentReturnAuthorityContextRequest(request))
        {
            await HandleHybridEdgePosPaymentReturnAuthorityContextAsync(stream, request, lease, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (IsHybridEdgePosInventoryAvailabilityRequest(request))
        {
            await HandleHybridEdgePosInventoryAvailabilityRequestAsync(stream, request, lease, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (IsHybridEdgeLocalOperationalTableReadRequest(request))
        {
            // Operational reads wait for a slot from the shared read admission rather than being
            // refused, and the admission lease returns the slot when its using block ends.
            await _operationalReadAdmission.WaitAsync(cancellationToken).ConfigureAwait(false);
            using (new OperationalReadAdmissionLease(_operationalReadAdmission))
            {
                await HandleHybridEdgeLocalOperationalTableReadRequestAsync(stream, request, lease, cancellationToken)
                    .ConfigureAwait(false);
            }

            return;
        }

        // The kitchen staff read shares the same read admission as the other operational reads.
        if (IsLocalKitchenOrderStaffRequest(request))
        {
            await _operationalReadAdmission.WaitAsync(cancellationToken).ConfigureAwait(false);
            using (new OperationalReadAdmissionLease(_operationalReadAdmission))
            {
                await HandleLocalKitchenOrderStaffReadAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            }

            return;
        }

        // The kitchen-staff path begins with the orders path, so it is excluded by name here; a
        // request on that path that the kitchen-staff check above did not take falls through to
        // later routes.
        if ((IsHybridEdgeLocalOperationalOrderReadRequest(request) ||
             IsHybridEdgeLocalOperationalTerminalReceiptOrderReadRequest(request)) &&
            !request.Path.Equals(LocalKitchenOrderStaffPath, StringComparison.OrdinalIgnoreCase))
        {
            await _operationalReadAdmission.WaitAsync(cancellationToken).ConfigureAwait(false);
            using (new OperationalReadAdmissionLease(_operationalReadAdmission))
            {
                await HandleHybridEdgeLocalOperationalOrderReadRequestAsync(stream, request, lease, cancellationToken)
                    .ConfigureAwait(false);
            }

            return;
        }

        // The generic operational read is tried only after the narrower read routes above.
        if (IsHybridEdgeOperationalReadRequest(request))
        {
            await _operationalReadAdmission.WaitAsync(cancellationToken).ConfigureAwait(false);
            using (new OperationalReadAdmissionLease(_operationalReadAdmission))
            {
                await HandleHybridEdgeOperationalReadRequestAsync(stream, request, lease, cancellationToken)
                    .ConfigureAwait(false);
            }

            return;
        }

        if (IsHybridEdgeCustomerContactRequest(request))
        {
            await HandleHybridEdgeCustomerContactsAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (IsBridgeUpdateApplyRequest(request))
        {
            await HandleBridgeUpdateApplyAsync(stream, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (IsOrderItemNoteReadinessRequest(request))
        {
            await HandleOrderItemNoteReadinessAsync(stream, request.Body, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        // These routes all need a lease; RouteLeasedRequestAsync tests the same predicates again
        // to pick the handler.
        if (IsHybridEdgeBranchReconciliationRequest(request) ||
            IsHybridEdgeCashShiftSecondApprovalRequest(request) ||
            IsPurchaseDocumentPreviewRequest(request) ||
            IsOrderCampaignReadinessRequest(request) ||
            IsHybridEdgePosOrderRefundCapabilityPrefetchRequest(request) ||
            IsPrefetchRequest(request) ||
            (request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
             (request.Path.Equals(HybridEdgePosCashMovementContextPath, StringComparison.OrdinalIgnoreCase) ||
              request.Path.Equals("/local-node/support/export", StringComparison.OrdinalIgnoreCase))))
        {
            // The lease is checked once for the whole group, so each route inside it gets the same
            // 401.
            if (lease is null)
            {
                await WriteLeaseRequiredAsync(stream, cancellationToken).ConfigureAwait(false);
                return;
            }

            await RouteLeasedRequestAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The cloud-behind read is matched only for GET.
        if (request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) && IsCloudBehindRequest(request))
        {
            await HandleCloudBehindReadAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
            request.Path.Equals(HybridEdgeOperationalAuthorityPath, StringComparison.OrdinalIgnoreCase))
        {
            await HandleHybridEdgeOperationalAuthorityCurrentAsync(stream, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
            request.Path.Equals(HybridEdgeLanReadinessPath, StringComparison.OrdinalIgnoreCase))
        {
            await WriteLanReadinessAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        // LAN session and pairing routes take no lease, since they run before a device holds one.
        if (IsLocalNodeLanSessionRequest(request))
        {
            await HandleLocalNodeLanSessionAsync(stream, request, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (IsLocalNodePairingRequest(request))
        {
            await HandleLocalNodePairingAsync(stream, request, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (IsHybridEdgeOfflineUserAuthenticationRequest(request))
        {
            await HandleHybridEdgeOfflineUserAuthenticationAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The intake takes a possibly null lease; DispatchOperationAsync decides which intakes may
        // run without one.
        if (IsPost(request) && request.Path.Equals("/local-node/operations", StringComparison.OrdinalIgnoreCase))
        {
            await HandleOperationIntakeAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Any request no route above took ends here with 404.
        await WriteRouteErrorAsync(stream, 404, "Not Found", "local_node_route_not_found", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The four POST prefetch paths; the order-refund capability prefetch is matched by its own
    /// predicate.
    /// </summary>
    private static bool IsPrefetchRequest(LocalNodeHttpRequest request)
        => IsPost(request) &&
           (request.Path.Equals(HybridEdgePosOrderCreatePrefetchPath, StringComparison.OrdinalIgnoreCase) ||
            request.Path.Equals(HybridEdgePosCashShiftPrefetchPath, StringComparison.OrdinalIgnoreCase) ||
            request.Path.Equals(HybridEdgePosCashMovementPrefetchPath, StringComparison.OrdinalIgnoreCase) ||
            request.Path.Equals(HybridEdgeCustomerCapabilityPrefetchPath, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Routes that cannot run without an authenticated device lease.
    /// </summary>
    private async Task RouteLeasedRequestAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken)
    {
        // The checks follow the same order as the predicates that sent the request here.
        if (IsHybridEdgeBranchReconciliationRequest(request))
        {
            await HandleHybridEdgeBranchReconciliationAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (IsHybridEdgeCashShiftSecondApprovalRequest(request))
        {
            await HandleHybridEdgeCashShiftSecondApprovalAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (IsPurchaseDocumentPreviewRequest(request))
        {
            await HandlePurchaseDocumentPreviewAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (IsOrderCampaignReadinessRequest(request))
        {
            // Readiness is always written as 200 with no-store; its content tells the client the
            // outcome.
            var readiness = await ReadOrderCampaignReadinessAsync(request, lease, cancellationToken).ConfigureAwait(false);
            await WriteResponseAsync(
                    stream,
                    200,
                    "OK",
                    JsonSerializer.Serialize(readiness, JsonOptions),
                    cancellationToken,
                    noStore: true)
                .ConfigureAwait(false);
            return;
        }

        // The GET method was already required by the router's group test, so only the path is
        // compared here.
        if (request.Path.Equals("/local-node/support/export", StringComparison.OrdinalIgnoreCase))
        {
            await HandleSupportExportAsync(stream, request, lease, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Every route from here on, including the cash movement context, needs the prefetch
        // service, so all of them get 503 while it is null.
        var prefetch = _hybridEdgePosOrderCreatePrefetchServiceV2;
        if (prefetch is null)
        {
            await WriteRouteErrorAsync(stream, 503, "Service Unavailable", "capability_prefetch_unavailable", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        HybridEdgePosOrderCreatePrefetchResultV2 result;
        if (IsHybridEdgePosOrderRefundCapabilityPrefetchRequest(request))
        {
            // With a body, the readiness variant runs and writes its own reply; an empty body asks
            // for plain refund capability.
            if (request.Body.Length > 0)
            {
                await HandleOrderRefundReadinessPrefetchAsync(stream, request.Body, lease, prefetch, cancellationToken).ConfigureAwait(false);
                return;
            }

            result = await prefetch.PrefetchOrderRefundCapabilityAsync(lease, cancellationToken).ConfigureAwait(false);
        }
        else if (request.Path.Equals(HybridEdgePosCashMovementContextPath, StringComparison.OrdinalIgnoreCase))
        {
            result = await prefetch.ReadCashMovementContextAsync(lease, cancellationToken).ConfigureAwait(false);
        }
        else if (request.Path.Equals(HybridEdgePosCashShiftPrefetchPath, StringComparison.OrdinalIgnoreCase))
        {
            result = await prefetch.PrefetchCashShiftLifecycleAsync(lease, cancellationToken).ConfigureAwait(false);
        }
        else if (request.Path.Equals(HybridEdgePosCashMovementPrefetchPath, StringComparison.OrdinalIgnoreCase))
        {
            result = await prefetch.PrefetchCashMovementAsync(lease, cancellationToken).ConfigureAwait(false);
        }
        else if (request.Path.Equals(HybridEdgeCustomerCapabilityPrefetchPath, StringComparison.OrdinalIgnoreCase))
        {
            result = await prefetch.PrefetchCustomerCapabilitiesAsync(lease, cancellationToken).ConfigureAwait(false);
        }
        else if (request.Body.Length > 0 &&
                 TryReadOrderCreateExactPrefetchRequest(request.Body) is { } exact)
        {
            // A body whose operation is null asks for the plain prefetch; AllowCloudFallback
            // defaults to true when the body leaves it out.
            result = exact.Operation is null
                ? await prefetch.PrefetchAsync(lease, cancellationToken).ConfigureAwait(false)
                : await prefetch.PrefetchExactAsync(
                        exact.Operation,
                        lease,
                        cancellationToken,
                        exact.CatalogSnapshotPin,
                        exact.PreferLocalCache,
                        exact.AllowCloudFallback ?? true)
                    .ConfigureAwait(false);
        }
        else if (request.Body.Length > 0)
        {
            // A body that is not valid JSON, or is the JSON literal null, gets 400 rather than a
            // plain prefetch.
            await WriteRouteErrorAsync(stream, 400, "Bad Request", "order_create_prefetch_body_invalid", cancellationToken)
                .ConfigureAwait(false);
            return;
        }
        else
        {
            // An empty body asks for plain order-create readiness.
            result = await prefetch.PrefetchAsync(lease, cancellationToken).ConfigureAwait(false);
        }

        // Every prefetch kind goes out through the same 200 writer, whatever the result says.
        await WriteOrderRefundCapabilityPrefetchResponseAsync(stream, 200, "OK", result, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The order-create prefetch body: the operation the terminal is about to send, with an
    /// optional catalog snapshot pin; an empty object asks for readiness alone.
    /// </summary>
    private static HybridEdgePosOrderCreateExactPrefetchRequestV2? TryReadOrderCreateExactPrefetchRequest(byte[] body)
    {
        try
        {
            // The web options read property names without regard to letter case.
            return JsonSerializer.Deserialize<HybridEdgePosOrderCreateExactPrefetchRequestV2>(body, JsonOptions);
        }
        catch (JsonException)
        {
            // Only JSON errors become null; the caller answers 400 for a non-empty body that
            // yields null.
            return null;
        }
    }

    private async Task WriteHealthAsync(Stream stream, CancellationToken cancellationToken)
    {
        // Captured once, so the host and port below come from the same value even if a stop clears
        // BaseUri meanwhile.
        var baseUri = BaseUri;
        var operational = await ReadOperationalHealthAsync(cancellationToken).ConfigureAwait(false);
        // Health reads availability without authorizing a lease, since health needs none.
        var availability = await GetRuntimeAvailabilityAsync(cancellationToken, authorizeLease: false)
            .ConfigureAwait(false);
        var health = _statusProvider.GetHealth(
            baseUri?.Host ?? BindAddress?.ToString() ?? "127.0.0.1",
            baseUri?.Port ?? 0,
            IsRunning,
            operational?.PendingCommandCount ?? 0,
            operational?.CommandStatusCounts,
            operational?.PrintJobStatusCounts,
            availability);
        // The update state and sync outcomes are added to the health record with a with-expression
        // after it is built.
        health = health with
        {
            BridgeUpdate = ReadBridgeUpdateForHealth(),
            SyncOutcomes = operational?.SyncOutcomes,
            StalledSync = operational?.StalledSync,
        };
        // Health keeps the connection open and forbids caching.
        await WriteResponseAsync(
                stream,
                200,
                "OK",
                JsonSerializer.Serialize(health, JsonOptions),
                cancellationToken,
                noStore: true,
                keepAlive: true)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Readiness answers 503 while the branch authority is lost or the LAN cannot serve, with the
    /// body saying why.
    /// </summary>
    private async Task WriteLanReadinessAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        var availability = await GetRuntimeAvailabilityAsync(cancellationToken, authorizeLease: false)
            .ConfigureAwait(false);
        var operational = await ReadOperationalHealthAsync(cancellationToken).ConfigureAwait(false);
        // Readiness is computed with no operation admissions and a null fifth argument; the
        // optional "operation" query value narrows it to one operation.
        var readiness = _statusProvider.GetReadiness(
            lease?.ManagedLanSessionBinding,
            Array.Empty<HybridEdgeOperationAdmissionV1>(),
            operational?.PendingCommandCount ?? 0,
            operational?.CommandStatusCounts,
            null,
            availability,
            TryGetQueryValue(request.Query, "operation"));
        // The resolved state picks the status code and reason phrase, so readiness may answer
        // other codes than 200.
        var state = HybridEdgeLocalNodeReadinessStateService.Resolve(readiness, availability);
        await WriteResponseAsync(
                stream,
                state.StatusCode,
                state.ReasonPhrase,
                JsonSerializer.Serialize(state.Readiness, JsonOptions),
                cancellationToken,
                noStore: true,
                keepAlive: true)
            .ConfigureAwait(false);
    }

    /// <summary>The journal's and print jobs' counts; null while the node database cannot be read.</summary>
    private async Task<HybridEdgeOperationalHealthSnapshot?> ReadOperationalHealthAsync(CancellationToken cancellationToken)
    {
        if (_operationalHealthSnapshotReader is null)
        {
            // Without a snapshot reader, health simply reports no counts.
            return null;
        }

        try
        {
            return await _operationalHealthSnapshotReader.ReadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
            // SQLite and invalid-operation failures read as unknown counts, so health still
            // answers while the database cannot be read.
            _logger.LogDebug(exception, "The local node's pending sync counts could not be read for health.");
            return null;
        }
    }

    /// <summary>
    /// The support export needs explicit consent in a header and an owner, administrator or
    /// business-settings permission.
    /// </summary>
    private async Task HandleSupportExportAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken)
    {
        // Checks run as service availability (503), then consent (428), then permission (403), and
        // the first failing one answers.
        if (_supportExportService is null)
        {
            await WriteRouteErrorAsync(stream, 503, "Service Unavailable", "support_export_unavailable", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (!HasExplicitSupportExportConsent(request.Headers))
        {
            await WriteRouteErrorAsync(stream, 428, "Precondition Required", "support_export_consent_required", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // A permission snapshot that cannot be resolved is treated as lacking permission and gets
        // 403.
        var snapshot = await ResolveAuthoritativePermissionSnapshotAsync(lease, cancellationToken).ConfigureAwait(false);
        if (snapshot is null || !CanCreateSupportExport(snapshot))
        {
            await WriteRouteErrorAsync(stream, 403, "Forbidden", "support_export_permission_required", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // The export goes out as a binary response carrying its own content type and file name.
        var export = await _supportExportService.CreateExportAsync(cancellationToken).ConfigureAwait(false);
        await WriteBinaryResponseAsync(stream, 200, "OK", export.Content, export.ContentType, export.FileName, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// One realtime stream holds a realtime slot and a database reader lease; the handler lets
    /// the lease go once its first cursor is written.
    /// </summary>
    private async Task RouteRealtimeEventsAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        // Wait(0) never blocks: with every realtime slot taken the client gets 503 at once instead
        // of queuing.
        if (!_realtimeClientAdmission.Wait(0))
        {
            await WriteRouteErrorAsync(stream, 503, "Service Unavailable", "local_realtime_capacity_reached", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        try
        {
            // The reader lease is taken after the realtime slot; if taking it throws, the finally
            // still returns the slot.
            var databaseAccessLease = await _databaseAccessGate.AcquireReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (databaseAccessLease.ConfigureAwait(false))
            {
                await HandleLocalNodeRealtimeEventsAsync(
                        stream,
                        request,
                        lease ?? LocalNodeDeviceLeaseValidationResult.Invalid("device_lease_not_presented"),
                        databaseAccessLease,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            // Returned on every exit path, so a failed or finished stream frees its realtime slot.
            _realtimeClientAdmission.Release();
        }
    }

    /// <summary>
    /// Floor reservations, seating and the customer card read the node's own guest-service copy
    /// for the lease's business and node.
    /// </summary>
    private async Task RouteGuestServiceAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        if (_guestServiceStore is null || _guestServiceFollower is null)
        {
            await WriteGuestServiceErrorAsync(stream, 503, "Service Unavailable", "guest_service_unavailable", null, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Guest service needs a valid lease with a positive business id and a non-blank node id.
        if (lease is not { IsValid: true, BusinessId: > 0 } || string.IsNullOrWhiteSpace(lease.NodeId))
        {
            await WriteGuestServiceErrorAsync(stream, 401, "Unauthorized", "guest_service_session_required", null, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (!HasExactLocalOperationalOrderReadScope(lease))
        {
            await WriteGuestServiceErrorAsync(stream, 403, "Forbidden", "guest_service_scope_mismatch", null, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var snapshot = await ResolveAuthoritativePermissionSnapshotAsync(lease, cancellationToken).ConfigureAwait(false);
        // The role override is honoured only when a snapshot exists.
        var roleOverride = snapshot is not null && HasExplicitPermission(snapshot, LocalNodeRoleOverridePermission);
        // A missing snapshot, or one without override or any order-realtime permission, gets 403.
        if (snapshot is null ||
            (!roleOverride && !HasAnyExplicitPermission(snapshot, OrderRealtimePermissionNames)))
        {
            await WriteGuestServiceErrorAsync(stream, 403, "Forbidden", "guest_service_permission_required", null, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Not null here, because the lease pattern above required a positive business id.
        var businessId = lease.BusinessId!.Value;
        var nodeId = lease.NodeId!;
        // Every POST goes to seating; the return value of the id parse is ignored, so the seat
        // handler receives whatever the parse leaves in the out value.
        if (IsPost(request))
        {
            TryReadFloorReservationSeatId(request.Path, out var reservationId);
            await HandleFloorReservationSeatAsync(stream, businessId, nodeId, reservationId, lease.UserId, cancellationToken)
                .ConfigureAwait(false);
        }
        else if (request.Path.Equals(FloorReservationsPath, StringComparison.Ordinal))
        {
            await HandleFloorReservationsAsync(stream, businessId, nodeId, cancellationToken).ConfigureAwait(false);
        }
        else if (request.Path.Equals(CustomerCardPath, StringComparison.Ordinal))
        {
            // The card itself is included only with the override or CanViewCustomerAccounts;
            // without them the handler is told to leave it out.
            var includeCard = roleOverride || HasExplicitPermission(snapshot, "CanViewCustomerAccounts");
            await HandleCustomerCardAsync(stream, request, businessId, nodeId, includeCard, cancellationToken)
                .ConfigureAwait(false);
        }
        else if (request.Path.Equals(CustomerOrderHistoryPath, StringComparison.Ordinal))
        {
            await HandleCustomerOrderHistoryAsync(stream, request, businessId, nodeId, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await WriteGuestServiceErrorAsync(stream, 404, "Not Found", "guest_service_route_unavailable", null, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    private async Task HandlePreActivationDiscardAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? lease,
        HybridEdgePreActivationRecoveryRoute route,
        CancellationToken cancellationToken)
    {
        // The service is read once into a local, so the whole request uses the same instance.
        var discard = _hybridEdgeLegacyOperationDiscardService;
        if (discard is null)
        {
            await WriteRouteErrorAsync(stream, 503, "Service Unavailable", "hybrid_edge_pre_activation_discard_unavailable", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (lease is null)
        {
            await WriteLeaseRequiredAsync(stream, cancellationToken).ConfigureAwait(false);
            return;
        }

        // A challenge is answered 200 when authorized and 403 otherwise, with the challenge result
        // as the body either way.
        if (route == HybridEdgePreActivationRecoveryRoute.IssueDiscardChallenge)
        {
            var challenge = await discard.IssueChallengeAsync(lease, cancellationToken).ConfigureAwait(false);
            await WriteResponseAsync(
                    stream,
                    challenge.IsAuthorized ? 200 : 403,
                    challenge.IsAuthorized ? "OK" : "Forbidden",
                    JsonSerializer.Serialize(challenge, JsonOptions),
                    cancellationToken,
                    noStore: true)
                .ConfigureAwait(false);
            return;
        }

        // A body that does not parse, or parses to null, gets 400.
        if (!HybridEdgePreActivationDiscardHttpContract.TryParseRequest(request.Body, out var discardRequest) ||
            discardRequest is null)
        {
            await WriteRouteErrorAsync(stream, 400, "Bad Request", "hybrid_edge_pre_activation_discard_request_invalid", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // A refused discard is reported as 409 with the result as its body.
        var result = await discard.DiscardAsync(discardRequest, lease, cancellationToken).ConfigureAwait(false);
        await WriteResponseAsync(
                stream,
                result.Accepted ? 200 : 409,
                result.Accepted ? "OK" : "Conflict",
                JsonSerializer.Serialize(result, JsonOptions),
                cancellationToken,
                noStore: true)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// POST /local-node/operations: one operation per request. A repeat of an operation that is
    /// still running waits for it and gets the same answer; the same operation id with another
    /// body is refused. Operations on one entity run one at a time.
    /// </summary>
    private async Task HandleOperationIntakeAsync(
        Stream stream,
        LocalNodeHttpRequest httpRequest,
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        var adaptation = AdaptOperationIntakeBody(httpRequest.Body, lease);
        // A body that is not recognized gets 400 operation_request_invalid; a recognized refusal
        // keeps its own code and reason, and codes other than 403, 409 and 422 get the phrase "Bad
        // Request".
        if (adaptation.Request is not { } parsed)
        {
            await WriteRouteErrorAsync(
                    stream,
                    adaptation.Recognized ? adaptation.StatusCode : 400,
                    adaptation.StatusCode switch
                    {
                        403 => "Forbidden",
                        409 => "Conflict",
                        422 => "Unprocessable Entity",
                        _ => "Bad Request",
                    },
                    adaptation.Recognized ? adaptation.Reason : "operation_request_invalid",
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // The lease identity is stamped onto the request before the key is built, so the key uses
        // the stamped device and user.
        var request = StampProtectedLeaseIdentity(parsed, lease);
        // Without a lease the business id is 0 and the node id empty; two requests that differ
        // only in role version get separate keys.
        var key = new OperationCompletionKey(
            lease?.BusinessId ?? 0,
            lease?.NodeId ?? string.Empty,
            request.DeviceId ?? string.Empty,
            request.UserId ?? string.Empty,
            lease?.RoleVersion ?? 0,
            request.OperationId);
        // The hash covers the raw bytes, so the same JSON with other whitespace or key order
        // counts as another body.
        var envelopeSha256 = Convert.ToHexString(SHA256.HashData(httpRequest.Body));
        OperationCompletion? running;
        // Made before the lock so the lock only guards the dictionary lookup and insert.
        var own = new OperationCompletion(envelopeSha256);
        // Only the first request for a key inserts its completion; later ones find it and become
        // duplicates.
        lock (_operationCompletionGate)
        {
            if (!_operationCompletions.TryGetValue(key, out running))
            {
                _operationCompletions[key] = own;
            }
        }

        if (running is not null)
        {
            // The same operation id with a different body is refused with 409 rather than
            // replayed.
            if (!string.Equals(running.EnvelopeSha256, envelopeSha256, StringComparison.Ordinal))
            {
                await WriteRouteErrorAsync(stream, 409, "Conflict", "operation_id_reused_with_other_body", cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            OperationalResponseStream replay;
            try
            {
                // A duplicate waits for the first copy's captured reply, bounded by its own
                // request token.
                replay = await running.Completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The first copy was cut off by shutdown; its outcome is unknown here.
                await WriteRouteErrorAsync(stream, 503, "Service Unavailable", "operation_interrupted", cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            // The duplicate gets the same captured reply; the follow-up work runs only for the
            // first copy.
            await WriteCapturedOperationResponseAsync(stream, replay, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The operation writes into a capture rather than the socket, so the same reply can be
        // replayed to duplicates.
        var captured = new OperationalResponseStream();
        try
        {
            // For example, a hash of -7 cast to uint is 4294967289, and with 8 gates that gives
            // index 1; the cast keeps negative hashes in range, and the "\n" separator keeps
            // ("ab","c") apart from ("a","bc").
            var gate = _commandGates[(int)((uint)StringComparer.Ordinal.GetHashCode(request.EntityType + "\n" + request.EntityId) % (uint)_commandGates.Length)];
            // Operations mapped to the same gate run one at a time; different entities may share a
            // gate.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Dispatch writes into the capture, so nothing reaches the client until the gate
                // is released.
                await DispatchOperationAsync(captured, httpRequest, request, lease, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // The gate is released even when dispatch throws.
                gate.Release();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancelling the completion makes waiting duplicates throw, and they answer 503
            // operation_interrupted.
            own.Completion.TrySetCanceled(cancellationToken);
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _logger.LogError(exception, "Hybrid edge operation {OperationType} failed.", request.OperationType);
            // Other failures become a captured 500, so duplicates replay the same 500 instead of
            // failing on their own.
            captured.Capture(
                500,
                "Internal Server Error",
                JsonSerializer.Serialize(new { error = "operation_intake_failed" }, JsonOptions));
        }
        finally
        {
            // The entry is removed only if it is still this request's; completions are kept only
            // while running, so a repeat after this point runs the operation again.
            lock (_operationCompletionGate)
            {
                if (_operationCompletions.TryGetValue(key, out var current) && ReferenceEquals(current, own))
                {
                    _operationCompletions.Remove(key);
                }
            }
        }

        // Set after the removal; duplicates already waiting still get this reply.
        own.Completion.TrySetResult(captured);
        try
        {
            await WriteCapturedOperationResponseAsync(stream, captured, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The operation ran whether or not the reply reached the client, so its follow-up
            // work runs either way.
            captured.RunAfterResponse(RunAfterResponseCallback);
        }
    }

    private static Task WriteCapturedOperationResponseAsync(
        Stream stream,
        OperationalResponseStream captured,
        CancellationToken cancellationToken)
    {
        // When the capture is known not to have committed and carries a status for that case, that
        // pair replaces the captured one.
        var (statusCode, reason) = captured.KnownNotCommitted && captured.StatusAfterNoCommitProof is { } afterProof
            ? afterProof
            : (captured.StatusCode, captured.Reason);
        // A status of 0 means the intake captured nothing, which is reported as 500
        // operation_response_missing.
        return statusCode == 0
            ? WriteRouteErrorAsync(stream, 500, "Internal Server Error", "operation_response_missing", cancellationToken)
            : WriteResponseAsync(stream, statusCode, reason, captured.Body, cancellationToken, noStore: true);
    }

    /// <summary>
    /// The body is either a canonical operational envelope, whose actor must be the lease's, or
    /// a plain intake request.
    /// </summary>
    private static OperationalEnvelopeAdaptation AdaptOperationIntakeBody(
        byte[] body,
        LocalNodeDeviceLeaseValidationResult? lease)
    {
        HybridEdgeOperationalCommandEnvelope? envelope = null;
        try
        {
            // Parse throws InvalidDataException for a body that is not an envelope, and the body
            // is then read as a plain request below.
            envelope = HybridEdgeOperationalCommandEnvelope.Parse(body);
        }
        catch (InvalidDataException)
        {
        }

        if (envelope is not null)
        {
            // The actor check runs only with a valid lease; without one, or with an invalid one,
            // the envelope is accepted as sent.
            if (lease is { IsValid: true } &&
                (envelope.Actor.BusinessId != lease.BusinessId ||
                 !string.Equals(envelope.Actor.NodeId, lease.NodeId, StringComparison.Ordinal) ||
                 !string.Equals(envelope.Actor.DeviceId, lease.DeviceId, StringComparison.Ordinal) ||
                 !string.Equals(envelope.Actor.UserId, lease.UserId, StringComparison.Ordinal)))
            {
                return OperationalEnvelopeAdaptation.Rejected(403, "operational_actor_mismatch");
            }

            // Aggregate type and id become the entity fields, and the expected version is
            // formatted with the invariant culture so the text never depends on the machine's
            // locale.
            return OperationalEnvelopeAdaptation.Accepted(new HybridEdgeOperationIntakeRequestV2(
                envelope.OperationId,
                envelope.Actor.BranchId,
                envelope.Actor.DeviceId,
                envelope.Actor.UserId,
                envelope.AggregateType,
                envelope.AggregateId,
                envelope.CommandType,
                envelope.ExpectedAggregateVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
                envelope.Payload,
                envelope.IdempotencyKey,
                envelope.PayloadSchemaVersion,
                envelope.CreatedAtUtc)
            {
                OperationalEnvelope = envelope
            });
        }

        try
        {
            // A plain request missing an operation id, entity type or operation type gets a
            // recognized 400.
            var request = JsonSerializer.Deserialize<HybridEdgeOperationIntakeRequestV2>(body, JsonOptions);
            return request is null ||
                   string.IsNullOrWhiteSpace(request.OperationId) ||
                   string.IsNullOrWhiteSpace(request.EntityType) ||
                   string.IsNullOrWhiteSpace(request.OperationType)
                ? OperationalEnvelopeAdaptation.Rejected(400, "operation_request_invalid")
                : OperationalEnvelopeAdaptation.Accepted(request);
        }
        catch (JsonException)
        {
            // JSON that does not parse is marked as not recognized; the intake then answers 400
            // operation_request_invalid.
            return OperationalEnvelopeAdaptation.NotRecognized;
        }
    }

    /// <summary>
    /// Offers the operation to each intake in turn; the first that recognises it answers.
    /// Intakes that need a device lease are skipped without one.
    /// </summary>
    private async Task DispatchOperationAsync(
        Stream stream,
        LocalNodeHttpRequest httpRequest,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        // The calls short-circuit, so the first that returns true has answered. Subscription-end
        // and full-offline refusals come before any intake, and the intakes in this group run with
        // or without a lease.
        if (await TryRefuseNewOrderWorkAfterSubscriptionEndAsync(stream, request, cancellationToken).ConfigureAwait(false) ||
            await TryRefuseUnadmittedFullOfflineOperationAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
            await TryHandleHybridEdgePosOrderCreateAsync(
                    stream,
                    request,
                    lease,
                    httpRequest.GetHeader("X-Hybrid-Edge-Order-Prepared-Generation"),
                    cancellationToken)
                .ConfigureAwait(false) ||
            await TryHandleHybridEdgePosDeliveryLifecycleAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
            await TryHandleHybridEdgePosCashMovementAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
            await TryHandleHybridEdgePosLowStockAcknowledgementAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
            await TryHandleHybridEdgePosOrderGuestCountAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
            await TryHandleHybridEdgePosOrderItemComplimentaryAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
            await TryHandleHybridEdgePosOrderItemFireAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
            await TryHandleHybridEdgePosOrderItemMoveAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
            await TryHandleHybridEdgeCustomerCreateAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
            await TryHandleHybridEdgeCustomerOperationalAsync(stream, request, lease, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        // Payment, refund, order, table, inventory, cash shift, kitchen, purchase and receipt
        // intakes are offered only when a lease is present.
        if (lease is not null &&
            (await TryStepLocalCurrentPaymentHostAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosPaymentAsync(
                     stream,
                     request,
                     lease,
                     httpRequest.GetHeader("X-Hybrid-Edge-Payment-Prepared-Authority"),
                     cancellationToken)
                 .ConfigureAwait(false) ||
             await TryHandleHybridEdgePosPaymentRefundAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosOrderRefundAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosOrderNoteAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosOrderDiscountAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosOrderTableMoveAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosOrderTableMergeAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosTableOperationalStateAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosOrderItemNoteAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosOrderItemCancelAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosOrderItemAddAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosOrderItemQuantityAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosOrderMenuAmendAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosOrderItemOptionsAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosOrderCampaignAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosOrderOperationalStateAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosInventoryOrderLifecycleAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosCashShiftLifecycleAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosKitchenItemWorkflowAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosProductSoldOutAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosInventoryStockMutationAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandlePurchaseDocumentAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosPurchaseOrderLifecycleAsync(stream, request, lease, cancellationToken).ConfigureAwait(false) ||
             await TryHandleHybridEdgePosReceiptPrintAsync(stream, request, lease, cancellationToken).ConfigureAwait(false)))
        {
            return;
        }

        // With no lease, an operation that no lease-free intake took gets 401 rather than 422.
        if (lease is null)
        {
            await WriteLeaseRequiredAsync(stream, cancellationToken).ConfigureAwait(false);
            return;
        }

        // With a lease, no intake recognized the operation type.
        await WriteRouteErrorAsync(stream, 422, "Unprocessable Entity", "operation_type_not_supported", cancellationToken)
            .ConfigureAwait(false);
    }

    private static Task WriteLeaseRequiredAsync(Stream stream, CancellationToken cancellationToken)
        => WriteRouteErrorAsync(stream, 401, "Unauthorized", "device_lease_required", cancellationToken);

    /// <summary>
    /// Route errors share the {"error": ...} body shape and are never cached.
    /// </summary>
    private static Task WriteRouteErrorAsync(
        Stream stream,
        int statusCode,
        string reason,
        string error,
        CancellationToken cancellationToken)
        => WriteResponseAsync(
            stream,
            statusCode,
            reason,
            JsonSerializer.Serialize(new { error }, JsonOptions),
            cancellationToken,
            noStore: true);
}
