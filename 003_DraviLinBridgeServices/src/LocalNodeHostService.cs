using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using DraviLin.Bridge.Helpers;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Local-node API host for paired devices: Hybrid Edge command intake and
/// command status, edge bundle reads, operational reads, cash, inventory,
/// printing and realtime event routes.
/// </summary>
public sealed partial class LocalNodeHostService : IDisposable
{
    private const string HybridEdgeCommandStatusPathSuffix = "/status";
    private const string PurchaseOrderRecoveryPathSuffix = "/purchase-order-recovery";
    private const string HybridEdgeOperationalIdentityStatusPath = "/local-node/hybrid-edge/commands/status-by-identity";
    private const string LocalNodeRoleOverridePermission = "__local_node_role_override__";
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
    private readonly HybridEdgeCloudOrderHeadPollerV1? _orderHeadPoller;
    private CancellationTokenSource _cts;
    private readonly ConfigurationService _configurationService;
    private readonly LocalNodeStatusProvider _statusProvider;
    private readonly HybridEdgeOperationalHealthSnapshotReader _operationalHealthSnapshotReader;
    private readonly LocalNodeDurableRealtimeReader _durableRealtimeReader;
    private readonly IHybridEdgePosOrderCreateCommandIntakeService _hybridEdgePosOrderCreateCommandIntakeService;
    private readonly HybridEdgePosOrderItemAddCommandIntakeServiceV2 _hybridEdgePosOrderItemAddCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderItemCancelCommandIntakeServiceV2 _hybridEdgePosOrderItemCancelCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderItemQuantityCommandIntakeServiceV2 _hybridEdgePosOrderItemQuantityCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderItemOptionsCommandIntakeServiceV2 _hybridEdgePosOrderItemOptionsCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderMenuAmendCommandIntakeServiceV2 _hybridEdgePosOrderMenuAmendCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderItemComplimentaryCommandIntakeServiceV2 _hybridEdgePosOrderItemComplimentaryCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderGuestCountCommandIntakeServiceV2 _hybridEdgePosOrderGuestCountCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderItemFireCommandIntakeServiceV2 _hybridEdgePosOrderItemFireCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderOperationalStateCommandIntakeServiceV2 _hybridEdgePosOrderOperationalStateCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderItemNoteCommandIntakeServiceV2 _hybridEdgePosOrderItemNoteCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderNoteCommandIntakeServiceV2 _hybridEdgePosOrderNoteCommandIntakeServiceV2;
    private readonly HybridEdgeCustomerCreateCommandIntakeServiceV2 _hybridEdgeCustomerCreateCommandIntakeServiceV2;
    private readonly HybridEdgeCustomerOperationalCommandIntakeServiceV2 _hybridEdgeCustomerOperationalCommandIntakeServiceV2;
    private readonly HybridEdgeCustomerBundleSnapshotProvider _hybridEdgeCustomerBundleSnapshotProvider;
    private readonly HybridEdgePosReceiptPrintCommandIntakeServiceV2 _hybridEdgePosReceiptPrintCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderTableMoveCommandIntakeServiceV2 _hybridEdgePosOrderTableMoveCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderTableMergeCommandIntakeServiceV2 _hybridEdgePosOrderTableMergeCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderItemMoveCommandIntakeServiceV2 _hybridEdgePosOrderItemMoveCommandIntakeServiceV2;
    private readonly HybridEdgePosTableOperationalStateCommandIntakeServiceV2 _hybridEdgePosTableOperationalStateCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderDiscountCommandIntakeServiceV2 _hybridEdgePosOrderDiscountCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderCampaignCommandIntakeServiceV2 _hybridEdgePosOrderCampaignCommandIntakeServiceV2;
    private readonly HybridEdgePosPaymentCommandIntakeServiceV2 _hybridEdgePosPaymentCommandIntakeServiceV2;
    private readonly HybridEdgeLocalCurrentPaymentHostServiceV1 _hybridEdgeLocalCurrentPaymentHostServiceV1;
    private readonly IHybridEdgePosPaymentArtifactAcquisitionServiceV2 _hybridEdgePosPaymentArtifactAcquisitionServiceV2;
    private readonly HybridEdgePosPaymentRefundCommandIntakeService _hybridEdgePosPaymentRefundCommandIntakeService;
    private readonly HybridEdgePosCashShiftLifecycleCommandIntakeServiceV2 _hybridEdgePosCashShiftLifecycleCommandIntakeServiceV2;
    private readonly HybridEdgePosCashMovementCommandIntakeServiceV2 _hybridEdgePosCashMovementCommandIntakeServiceV2;
    private readonly HybridEdgePosKitchenItemWorkflowCommandIntakeServiceV2 _hybridEdgePosKitchenItemWorkflowCommandIntakeServiceV2;
    private readonly HybridEdgePosDeliveryLifecycleCommandIntakeServiceV2 _hybridEdgePosDeliveryLifecycleCommandIntakeServiceV2;
    private readonly HybridEdgePosInventoryStockMutationCommandIntakeServiceV2 _hybridEdgePosInventoryStockMutationCommandIntakeServiceV2;
    private readonly HybridEdgePosInventoryOrderLifecycleCommandIntakeServiceV2 _hybridEdgePosInventoryOrderLifecycleCommandIntakeServiceV2;
    private readonly HybridEdgePosPurchaseOrderLifecycleCommandIntakeServiceV2 _hybridEdgePosPurchaseOrderLifecycleCommandIntakeServiceV2;
    private readonly HybridEdgePosLowStockAcknowledgementCommandIntakeServiceV2 _hybridEdgePosLowStockAcknowledgementCommandIntakeServiceV2;
    private readonly HybridEdgePosProductSoldOutCommandIntakeServiceV2 _hybridEdgePosProductSoldOutCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderRefundCommandIntakeServiceV2 _hybridEdgePosOrderRefundCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderRefundReadinessPrefetchServiceV1 _hybridEdgePosOrderRefundReadinessPrefetchServiceV1;
    private readonly HybridEdgePosPaymentCashContextServiceV2 _hybridEdgePosPaymentCashContextServiceV2;
    private readonly HybridEdgePosPaymentManualAuthorityContextServiceV2 _hybridEdgePosPaymentManualAuthorityContextServiceV2;
    private readonly IHybridEdgePosOrderCreatePrefetchServiceV2 _hybridEdgePosOrderCreatePrefetchServiceV2;
    private readonly HybridEdgeFullOfflineShiftAuthorityAdmissionV1 _hybridEdgeFullOfflineShiftAuthorityAdmissionV1;
    private readonly HybridEdgeFullOfflineAuthorityGateV1 _hybridEdgeFullOfflineAuthorityGateV1;
    private readonly HybridEdgeCommandJournalV2CommandStatusService _hybridEdgeCommandStatusService;
    private readonly HybridEdgeTechnicalConflictRedispatchServiceV1 _hybridEdgeTechnicalConflictRedispatchService;
    private readonly LocalNodeSupportExportService _supportExportService;
    private readonly LocalNodeDeviceLeaseService _deviceLeaseService;
    private readonly LocalNodePairingSessionService _pairingSessionService;
    private readonly LocalNodeEventBroadcastService _eventBroadcastService;
    private readonly LocalNodeDatabaseService _localNodeDatabase;
    private readonly IHybridEdgeRuntimeAvailability _runtimeAvailability;
    private readonly ILocalNodeEdgeBundleAcquisition _edgeBundleAcquisition;
    private readonly IHybridEdgeAggregateOverlayCanonicalInclusionWakeSignalV1 _canonicalOrderHeadRefreshSignal;
    private readonly IHybridEdgeBundleClockHighWater _edgeBundleClock;
    private readonly IHybridEdgeLanPrincipalSessionResolver _lanPrincipalSessionResolver;
    private readonly HybridEdgeManagedLanGatewaySecret _managedLanGatewaySecret;
    private readonly IHybridEdgeFullOfflineShiftReadAuthorizationResolverV1 _hybridEdgeShiftReadAuthorizationResolver;
    private readonly HybridEdgeOfflineUserAuthenticationService _hybridEdgeOfflineUserAuthenticationService;
    private readonly HybridEdgeOfflineRosterLeaseService _hybridEdgeOfflineRosterLeaseService;
    private readonly HybridEdgeCashShiftSecondApprovalService _hybridEdgeCashShiftSecondApprovalService;
    private readonly HybridEdgeLocalOperationBoundPrintJobStoreV1 _hybridEdgeLocalOperationBoundPrintJobStoreV1;
    private readonly HybridEdgeLocalOperationBoundPrintDispatcherV1 _hybridEdgeLocalOperationBoundPrintDispatcherV1;
    private readonly BridgeUpdateQuietTime _updateQuietTime;
    private readonly Func<IBridgeWaitingUpdate?> _bridgeUpdate;
    private readonly Func<int?> _bridgeUpdateDowntimeSeconds;
    private readonly BridgeSubscriptionStanding _subscriptionStanding;
    private readonly ILogger<LocalNodeHostService> _logger;
    private readonly Func<LocalNodeRealtimeReplayFaultStage, CancellationToken, Task>? _realtimeReplayFaultInjector;
    private readonly LocalNodeRealtimePublicationFence _realtimePublicationFence;
    private readonly bool _ownsRealtimePublicationFence;
    private readonly LocalNodeDatabaseAccessGate _databaseAccessGate;
    private readonly bool _ownsDatabaseAccessGate;
    private readonly bool _requireDeviceLeaseOnLoopback;
    private TcpListener? _listener;
    private Task? _acceptLoop;
    private Task? _stopTask;
    private bool _disposed;
    private const string HybridEdgeCommandStatusRealtimeStream =
        "command-status";

    private const string HybridEdgeCommandStatusRealtimeEventName =
        "hybrid-edge-command-status";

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
    private const string LocalNodeRealtimeEventsPath = "/local-node/events/stream";
    private const string LocalNodeRealtimeClientSessionHeader =
        "X-Local-Node-Realtime-Client-Session";
    private Task _startupOperationalWarmupTask;
    private HybridEdgeLocalReadWarmupLog _localReadWarmupLog;
    private (string Branch, DateTime At, IReadOnlyDictionary<string, HybridEdgeCustomerCollectionSettlementV1> Items)? _customerSettlementCache;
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
    private readonly Action _requestLocalCurrentHistoryRefresh;
    private readonly Action<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1> _requestLocalCurrentOrderRefresh;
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
    private const string FloorReservationSeatSuffix = "/seat";
    private const int MaximumCustomerOrderHistoryTake = 50;
    private const int MaximumCustomerOrderHistorySkip = 1000;
    private readonly BridgeGuestServiceStore _guestServiceStore;
    private readonly BridgeGuestServiceFollower _guestServiceFollower;
    private readonly IHybridEdgeCommandDispatchWakeSignal _guestServiceWake;
    private const string PendingSeatMessage = "İnternet yok; rezervasyon Bridge'de \"Geldi\" olarak işaretlendi. İnternet gelince Rezervasyonlar ekranına da yazılır.";
    private const string HybridEdgePosPaymentReturnAuthorityContextPath = "/local-node/hybrid-edge/payments/return-authority-context";
    private readonly HybridEdgePosPaymentReturnAuthorityContextServiceV2 _hybridEdgePosPaymentReturnAuthorityContextServiceV2;
    private const string HybridEdgePosInventoryAvailabilityPath = "/local-node/hybrid-edge/inventory/availability";
    private const string InventoryAvailabilityLocalUnavailableReason = "inventory-availability-local-unavailable";
    private readonly HybridEdgePosInventoryAvailabilityReadComposer _hybridEdgePosInventoryAvailabilityReadComposer;
    private const long InventoryForcedRefreshOverflowLogInterval = 300_000;
    private long _inventoryForcedRefreshOverflowLoggedAt;
    private const string InventoryCountPath = "/local-node/inventory/count-sessions";
    private readonly LocalInventoryCountStore _inventoryCounts;
    private readonly Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgeBootstrapModuleView>> _readBootstrapModulesAsync;
    /// <summary>
    /// 2,000 ms: bootstrap modules read within the last 2 seconds are reused instead of read again.
    /// </summary>
    private const long OwnerBootstrapModulesReuseMs = 2_000;
    private readonly Action<HybridEdgeBundleAcquisitionRequest> _queueBootstrapRevalidation;
    /// <summary>
    /// 300,000 ms is 5 minutes between background revalidations of the bootstrap modules.
    /// </summary>
    private const long OwnerBootstrapRevalidationIntervalMs = 300_000;
    private int _kitchenEvidenceFromBridgeFloor;
    private const string LocalKitchenOrderStaffPath = "/local-node/hybrid-edge/operational-read/orders/kitchen-staff";
    private const int MaximumKitchenOrderStaffIds = 200;
    private const int MaximumKitchenWaiterNameLength = 80;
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
    private const string HybridEdgeLocalOperationalTerminalReceiptOrderQuery = "orderSyncId=";
    private const string HybridEdgeLocalOperationalTerminalReceiptOrderIdQuery = "orderId=";
    private readonly HybridEdgeLocalOperationalOrderReadService _hybridEdgeLocalOperationalOrderReadService;
    private const string ComplimentaryOptInQuery = "complimentary=v1";
    private const string OrderExtrasOptInQuery = "orderExtras=v1";
    private const int MaximumScopeFailureNotes = 256;
    private const string LocalOrdersStockRepresentation = "application/vnd.renbevex.local-orders.v4+json";
    internal const string HybridEdgeLocalOperationalTableReadPath = "/local-node/hybrid-edge/operational-read/table";
    private const string HybridEdgeLocalOperationalTableSyncIdQuery = "tableSyncId=";
    private const string HybridEdgeLocalOperationalTableIdQuery = "tableId=";
    private readonly HybridEdgeLocalOperationalTableReadService _hybridEdgeLocalOperationalTableReadService;
    private const string ManualPrintPath = "/local-node/manual-print";
    private readonly LocalManualPrintService _manualPrint;
    private const string HybridEdgeOperationalReadPath = "/local-node/hybrid-edge/operational-read";
    private const string HybridEdgeOperationalReadAuthorityHeader = "X-Hybrid-Edge-Read-Authority";
    private const string HybridEdgeOperationalReadBundleTypeHeader = "X-Hybrid-Edge-Source-Bundle-Type";
    private const string HybridEdgeOperationalReadGenerationHeader = "X-Hybrid-Edge-Source-Generation";
    private const string HybridEdgeOperationalReadPayloadHeader = "X-Hybrid-Edge-Source-Payload-Sha256";
    private const string HybridEdgeOperationalReadDeltaHeader = "X-Hybrid-Edge-Unprojected-Deltas";
    private const string HybridEdgeOperationalReadProjectedDeltaHeader = "X-Hybrid-Edge-Projected-Deltas";
    private const string HybridEdgeOperationalReadOrderScopeHeader = "X-Hybrid-Edge-Order-Scope";
    private readonly HybridEdgeOperationalReadComposer _hybridEdgeOperationalReadComposer;
    private readonly HybridEdgeOperationalReadCoalescer _operationalReadCoalescer;
    private int _foregroundOperationCount;
    private TaskCompletionSource? _foregroundOperationsDrained;
    private const string OrderCampaignReadinessPath = "/local-node/operations/order-campaign/readiness";
    private readonly HybridEdgePosOrderItemNoteRuntimeService _orderItemNoteReadinessRuntime;
    private const string OrderItemNoteReadinessPath = "/local-node/operations/order-item-note/readiness";
    private const string HybridEdgePosOrderRefundCapabilityPrefetchPath = "/local-node/operations/order-refund/capability-prefetch";
    private const string AutomaticLocalOnlyMarkerProperty = "automaticLocalOnly";
    private const string HybridEdgePosOrderRefundIntentPath = "/local-node/hybrid-edge/refund-intents/order";
    internal const string HybridEdgePosOrderRefundPreviewPath = "/local-node/hybrid-edge/refund-intents/order/preview";
    private readonly HybridEdgePosOrderRefundLocalIntentComposerV1 _hybridEdgePosOrderRefundLocalIntentComposerV1;
    private PaymentPolicyFill? _paymentPolicyFill;
    private long _paymentPolicyFollowedAt;
    private string? _followedPaymentTypeListDigest;
    private const string HybridEdgePosPaymentRefundIntentPath = "/local-node/hybrid-edge/refund-intents/payment";
    private readonly HybridEdgePosPaymentRefundLocalIntentComposer _hybridEdgePosPaymentRefundLocalIntentComposer;
    internal const string HybridEdgePreActivationDiscardPath = "/local-node/recovery/hybrid-edge/legacy-operation-discard";
    private HybridEdgePreActivationRecoveryState? _hybridEdgePreActivationRecoveryState;
    private HybridEdgeLegacyOperationDiscardService? _hybridEdgeLegacyOperationDiscardService;
    private const string LocalNodePrinterJobsPath = "/local-node/printer-jobs";
    private const string LocalNodePrinterJobDispositionSuffix = "/disposition";
    private readonly HybridEdgePurchaseDocumentIntake _purchaseDocumentIntake;
    private const string PurchaseDocumentPreviewPath = "/local-node/purchase-documents/preview";
    private const string HybridEdgeBranchReconciliationPath = "/local-node/hybrid-edge/branch-authority/reconcile";
    private readonly HybridEdgeBranchReconciliationService _hybridEdgeBranchReconciliationService;
    private HybridEdgeFailedRefreshRetry? _failedRefreshRetry;
    private HybridEdgeReconnectRefresh? _reconnectRefresh;
    internal const string RosterReadGapMessage = "Roster read preparation left a staff member without a usable copy.";
    private const string RosterReadScopePrefix = "reads:";
    internal const int RosterReadMaximumFetchesPerAttempt = 8;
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
        return IsHybridEdgeOperationalIdentityStatusRequest(request) ||
            (request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
             request.Path.StartsWith(HybridEdgeCommandStatusPathPrefix, StringComparison.OrdinalIgnoreCase) &&
             (request.Path.EndsWith(PurchaseOrderRecoveryPathSuffix, StringComparison.OrdinalIgnoreCase) ||
              request.Path.EndsWith(HybridEdgeCommandStatusPathSuffix, StringComparison.OrdinalIgnoreCase)));
    }

    private static bool IsHybridEdgeOperationalIdentityStatusRequest(LocalNodeHttpRequest request)
    {
        return request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
            request.Path.Equals(HybridEdgeOperationalIdentityStatusPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This extracts the single path segment between the commands prefix and the suffix. The
    /// recovery suffix is tried first because both suffixes share the same prefix.
    /// </summary>
    private static bool TryMapHybridEdgeCommandStatusRequest(string path, out string receiptId)
    {
        receiptId = string.Empty;
        // The suffix is picked before the full check so that the length arithmetic below subtracts
        // the right suffix length.
        var suffix = path.EndsWith(PurchaseOrderRecoveryPathSuffix, StringComparison.OrdinalIgnoreCase)
            ? PurchaseOrderRecoveryPathSuffix
            : HybridEdgeCommandStatusPathSuffix;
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

        var candidate = path.Substring(HybridEdgeCommandStatusPathPrefix.Length, receiptLength);
        // A slash or backslash means more than one segment, so nested paths never map to a receipt
        // id.
        if (candidate.Contains('/') || candidate.Contains('\\'))
        {
            return false;
        }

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
            status = null;
        }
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
            await WriteCommandStatusErrorAsync(
                stream,
                StatusCodes.BadRequest,
                HttpReasons.BadRequest,
                "invalid request schema",
                cancellationToken);
            return;
        }

        HybridEdgeOperationalCommandStatusIdentityV6 identity;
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
}
