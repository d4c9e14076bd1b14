using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.Shared;
using Microsoft.Data.Sqlite;
using NuGet.Versioning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    // Operational commands are section-sharded so unrelated branches can work
    // independently, while every edge-wide authority/database transaction still
    // enters through LocalNodeDatabaseAccessGate below. Keep every
    // execution caller on one bounded backpressure timeline: the owning intake
    // service waits for any pre-activation execution generation, with no second
    // short admission clock and no terminal carrier rejected on its count.
    private readonly SemaphoreSlim[] _commandGates = Enumerable.Range(0, 256).Select(_ => new SemaphoreSlim(1, 1)).ToArray();
    // A cloud bundle retains its step-one admission permit until provider
    // lease + parent eligibility prove it the repetitive background flow
    // (one shared gate for both supervisors; see owner doc). Edge-local
    // public and LAN requests never enter this shared holder.
    private readonly HybridEdgeBundleRequestAdmission _edgeBundleRequestAdmission = new();
    private readonly object _lifecycleLock = new();
    /// <summary>
    /// Guards _acceptedClientTasks, a plain HashSet that is not safe for concurrent add and remove.
    /// </summary>
    private readonly object _acceptedClientTasksLock = new();
    private readonly HashSet<Task> _acceptedClientTasks = [];
    /// <summary>
    /// Caps concurrently accepted LAN connections at 192; a separate cap of 128 applies to realtime
    /// clients.
    /// </summary>
    private readonly SemaphoreSlim _acceptedClientAdmission = new(192, 192);
    /// <summary>
    /// A realtime client is limited by this cap of 128 independently of the general 192
    /// accepted-connection cap.
    /// </summary>
    private readonly SemaphoreSlim _realtimeClientAdmission = new(128, 128);
    /// <summary>
    /// Guards _pairingCompleteFailures, a plain Dictionary keyed ordinally, so case variants of a
    /// key count as separate entries.
    /// </summary>
    private readonly object _pairingRateLimitLock = new();
    private readonly Dictionary<string, PairingRateLimitEntry> _pairingCompleteFailures = new(StringComparer.Ordinal);
    private readonly ConfigurationService _configurationService;
    private readonly IHybridEdgeBundleClockHighWater? _edgeBundleClock;
    private readonly object _customerSettlementCacheGate = new();
    /// <summary>
    /// Per-key next eligible refresh tick; keys are compared ordinally.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _nextEarlierDayRefreshTick = new(StringComparer.Ordinal);
    // Monotonic stamp of the last wall-clock business-day scan, shared by both
    // warmup loops so they agree on when yesterday's last worker checkout is
    // safe to close. long.MinValue = the first eligible warmup run is never throttled.
    private long _cachedBusinessDayCutoffTick = long.MinValue;
    private readonly ConcurrentDictionary<string, string> _edgeBundleRepairOutcomes = new(StringComparer.Ordinal);
    /// <summary>
    /// The argument of 2 limits how many customer order history reads run at once; callers beyond
    /// that share an in-flight read instead of starting their own.
    /// </summary>
    private readonly LocalNodeSingleFlightReads<IReadOnlyList<HybridEdgeLocalOperationalOrderView>> _customerOrderHistoryReads = new(2);
    // Bundle REST, POS readiness, and the wake readiness stream each call
    // PrepareAsync; without a single-flight join they all recomputed independent
    // catalog/shift roster pulls concurrently, stalling 30-60s behind the lease
    // mutex priced by deep offline work, and the requests threw past the
    // freshness cache. One preparation now serves them all.
    private readonly ConcurrentDictionary<string, Task<bool>> _kitchenDeliveryRuntimePreparations = new(StringComparer.Ordinal);
    /// <summary>
    /// Each cached module view is stored with the millisecond time it was read, so that age can be
    /// checked against freshness when the view is reused.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long NowMs, HybridEdgeBootstrapModuleView Module)> _ownerBootstrapModules = new(StringComparer.Ordinal);
    // Coalesces the background revalidation kick: one resync per owner at a
    // time across requests, with the last completion time as a cool-down
    // (the guaranteed MinimumRevalidationInterval floor between cloud hits).
    private readonly Dictionary<string, long> _ownerBootstrapRevalidations = new(StringComparer.Ordinal);
    // Transient roster/core over-budget telemetry throttled to at most one
    // line per second via CompareExchange: expected races stay visible, but
    // a request storm cannot become a log storm.
    private long _kitchenReadPreparationWarnedAtMs = long.MinValue / 2;
    // Valid kitchen snapshots retained past the 300s freshness shelf: the WS
    // replay recovery treats a valid (key,degraded) acceptance inside the hard
    // replay age as ALREADY_CURRENT, so an idle-kitchen printer gap >= 300s
    // otherwise wrongfully escalated to a full snapshot resync. TTL-bounded and
    // capped so the retained age never exceeds SnapshotMaximumAgeMilliseconds.
    private readonly ConcurrentDictionary<string, (string PayloadJson, long CachedAtMs)> _bridgeKitchenSnapshots = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, long> _nextStalePaymentTypesRefreshTick = new(StringComparer.Ordinal);
    /// <summary>
    /// At most four operational reads run at once; further callers wait for a permit.
    /// </summary>
    private readonly SemaphoreSlim _operationalReadAdmission = new(4, 4);
    // Critical visible operations own this waitable gate. The closing panel's
    // idle pre-pass enters it non-blocking between bounded steps, so a row tap
    // through LAN `curl`, Desktop, or Web can outrank prefetch without
    // unsafely aborting a PostgreSQL, projection, WebSocket, or filesystem
    // operation already inside its own lifecycle. A bounded stalled item can
    // delay prefetch until operator critical work completes or the closing
    // panel closes; it cannot suppress the authenticated package.
    private readonly object _foregroundOperationGate = new();
    /// <summary>
    /// Guards _operationCompletions, a plain Dictionary that needs external locking.
    /// </summary>
    private readonly object _operationCompletionGate = new();
    private readonly Dictionary<OperationCompletionKey, OperationCompletion> _operationCompletions = new();
    // Cheap terminal negative (method-divergent evidence for one
    // scope+bundle): later finalize-resolution calls at the same cursor
    // answer not_applicable immediately instead of rebuilding four 25-row
    // cores and re-querying off-cursor payload truth per request.
    private readonly ConcurrentDictionary<(string Scope, string Bundle), HybridEdgeRosterReadRefusal> _rosterReadNotApplicable = new();

    // The non-zero outcomes are transient. Only the first one per (scope,
    // bundle) writes the Warning/Info diagnostic line; later occurrences stay
    // silent until this marker is retired with the same cadence as the cached
    // outcome above, so a 25-product catalog page never floods logs.
    private readonly ConcurrentDictionary<(string Scope, string Bundle), byte> _rosterReadGapReported = new();

    // Per-pair count of job-version rows carried while none of those rows has a
    // copiable payload, stamped with that pair's cursor. A pair evicted from the
    // bounded payload cache re-carries its still-uncopiable row WITHOUT a new
    // cursor advance, and no_copy_pending is deliberately throttled, so none of
    // the four in-round monotonic guards (192s shelf apply, pointer monotonic
    // advance, staleness maximum, cross-method divergence) sees the bundle for
    // up to 600s per cold backlog row. After RosterReadNoCopyRetryLimit carries
    // AND RosterReadNoCopyRetryInterval elapsed with the cursor still pinned on
    // that pair, the pair becomes a neutral publication race (stage_skip):
    // yielded, never divergence-demoted, so it cannot starve a healthy pair.
    private readonly ConcurrentDictionary<(string Pair, string Bundle), (int Carries, long FirstSeenMs)> _rosterReadNoCopyRetry = new();
    /// <summary>
    /// Stored as an int rather than a bool so it can be changed with Interlocked operations; it
    /// starts at 1.
    /// </summary>
    private int _rosterReadHeldStale = 1;

    // Transient edge/provider failure on a pair, recorded as (consecutive
    // count, first-seen UTC ms). A healthy catalog/shift answer clears it.
    // Once the pair fails RosterReadPairRetryLimit times with the cursor pinned
    // there, BOTH paths withdraw it as a neutral stage_skip race (the mirror
    // of the uncopiable-backlog suppression above): the farthest path then
    // advances to the newest well-formed epoch via the peer and the fresh pair
    // re-attempts there; the bundle fails closed not_finalizable only when the
    // edge peer cannot raise the cursor (stage_deadline_exhausted) and the
    // whole wait exceeds RosterReadPairRetryTimeout. Without this a pair that
    // 503s every attempt pinned a kitchen-critical bundle forever behind a
    // permanent, never-heartbeat-demoted wait.
    // Consecutive transient yields required before a pinned pair withdraws;
    // the age bound guarantees the count becomes observable past its own
    // fetch timeout. Count-only withdrawal starved a fresh roster record
    // perpetually: the round-2 farthest path (above), fail-closed bundle
    // refusal otherwise. Fetch exceptions from surfaces like the shifts
    // endpoint (contract/read failures) previously propagated out of
    // ResolveBundleRuntimeAcceptanceReadAsync and aborted the whole finalize
    // call instead of yielding.
    private readonly ConcurrentDictionary<(string Pair, string Bundle), (int Failures, long FirstSeenMs)> _rosterReadPairFailing = new();

    // The pair withdrew on this bundle because its method cursor crossed the
    // bundle/reconcile gate mid-read (stage_race): the bundle RE-ENTERS on a
    // coherent later cursor rather than freezing torn, so it gets no
    // not_applicable/divergence marker and no race log. A pinned pair raises
    // only a bounded gap diagnostic; fresh local truth takes that edge without
    // demoting the node or adopting another cloud's cursor. The reconcile loop
    // keeps advancing while
    // finalize keeps returning this race and no fresher snapshot follows, so
    // only the edge peer's own catch-up gap bounds whether the pinned bundle
    // finalizes; off-cursor divergence still refuses and terminalizes it.
    private readonly ConcurrentDictionary<(string Pair, string Bundle), byte> _rosterReadPairRaced = new();
    /// <summary>
    /// One permit, so only one roster read round runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _rosterReadRoundGate = new(1, 1);
    /// <summary>
    /// Each entry keeps its expiry alongside a claim id, so a later claim can be told apart from an
    /// earlier one under the same key.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long ExpiresAt, string ClaimId)> _operatorPreparations = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, long> _rosterPreparedAt = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, long> _rosterAttemptedAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Seeded with the construction timestamp, so the first held-copies log is measured from
    /// start-up rather than sent immediately.
    /// </summary>
    private long _rosterHeldCopiesLoggedAt = Stopwatch.GetTimestamp();
    private readonly ILogger<LocalNodeHostService> _logger;
    /// <summary>
    /// The operational warmup scan runs at most once every 15 seconds.
    /// </summary>
    private readonly TimeSpan _operationalWarmupScanInterval = TimeSpan.FromSeconds(15);
    private readonly HybridEdgeLocalOperationalOrderReadService? _hybridEdgeLocalOperationalOrderReadService;
    private readonly HybridEdgeLocalOperationalTableReadService? _hybridEdgeLocalOperationalTableReadService;
    private readonly HybridEdgeCloudOrderHeadPollerV1? _orderHeadPoller;
    private readonly HybridEdgeFullOfflineShiftAuthorityAdmissionV1? _hybridEdgeFullOfflineShiftAuthorityAdmissionV1;
    private readonly HybridEdgeFullOfflineAuthorityGateV1? _hybridEdgeFullOfflineAuthorityGateV1;
    private readonly HybridEdgeOperationalReadComposer? _hybridEdgeOperationalReadComposer;
    private readonly HybridEdgePosInventoryAvailabilityReadComposer? _hybridEdgePosInventoryAvailabilityReadComposer;
    private readonly IHybridEdgeFullOfflineShiftReadAuthorizationResolverV1? _hybridEdgeShiftReadAuthorizationResolver;
    private readonly HybridEdgeOfflineUserAuthenticationService? _hybridEdgeOfflineUserAuthenticationService;
    private readonly HybridEdgeCashShiftSecondApprovalService? _hybridEdgeCashShiftSecondApprovalService;
    private readonly HybridEdgeLocalOperationBoundPrintJobStoreV1? _hybridEdgeLocalOperationBoundPrintJobStoreV1;
    private readonly HybridEdgeLocalOperationBoundPrintDispatcherV1? _hybridEdgeLocalOperationBoundPrintDispatcherV1;
    private readonly HybridEdgeBranchReconciliationService? _hybridEdgeBranchReconciliationService;
    private readonly IHybridEdgePosOrderCreateCommandIntakeService? _hybridEdgePosOrderCreateCommandIntakeService;
    private readonly HybridEdgePosOrderItemAddCommandIntakeServiceV2? _hybridEdgePosOrderItemAddCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderItemCancelCommandIntakeServiceV2? _hybridEdgePosOrderItemCancelCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderItemQuantityCommandIntakeServiceV2? _hybridEdgePosOrderItemQuantityCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderItemOptionsCommandIntakeServiceV2? _hybridEdgePosOrderItemOptionsCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderOperationalStateCommandIntakeServiceV2? _hybridEdgePosOrderOperationalStateCommandIntakeServiceV2;
    private readonly HybridEdgePosCashMovementCommandIntakeServiceV2? _hybridEdgePosCashMovementCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderItemNoteCommandIntakeServiceV2? _hybridEdgePosOrderItemNoteCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderNoteCommandIntakeServiceV2? _hybridEdgePosOrderNoteCommandIntakeServiceV2;
    private readonly HybridEdgeCustomerCreateCommandIntakeServiceV2? _hybridEdgeCustomerCreateCommandIntakeServiceV2;
    private readonly HybridEdgeCustomerOperationalCommandIntakeServiceV2? _hybridEdgeCustomerOperationalCommandIntakeServiceV2;
    private readonly HybridEdgeCustomerBundleSnapshotProvider? _hybridEdgeCustomerBundleSnapshotProvider;
    private readonly HybridEdgePosReceiptPrintCommandIntakeServiceV2? _hybridEdgePosReceiptPrintCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderTableMoveCommandIntakeServiceV2? _hybridEdgePosOrderTableMoveCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderTableMergeCommandIntakeServiceV2? _hybridEdgePosOrderTableMergeCommandIntakeServiceV2;
    private readonly HybridEdgePosTableOperationalStateCommandIntakeServiceV2? _hybridEdgePosTableOperationalStateCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderDiscountCommandIntakeServiceV2? _hybridEdgePosOrderDiscountCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderCampaignCommandIntakeServiceV2? _hybridEdgePosOrderCampaignCommandIntakeServiceV2;
    private readonly HybridEdgePosPaymentCommandIntakeServiceV2? _hybridEdgePosPaymentCommandIntakeServiceV2;
    private readonly IHybridEdgePosPaymentArtifactAcquisitionServiceV2? _hybridEdgePosPaymentArtifactAcquisitionServiceV2;
    private readonly HybridEdgeLocalCurrentPaymentHostServiceV1? _hybridEdgeLocalCurrentPaymentHostServiceV1;
    private readonly HybridEdgePosPaymentRefundCommandIntakeService? _hybridEdgePosPaymentRefundCommandIntakeService;
    private readonly HybridEdgePosCashShiftLifecycleCommandIntakeServiceV2? _hybridEdgePosCashShiftLifecycleCommandIntakeServiceV2;
    private readonly HybridEdgePosKitchenItemWorkflowCommandIntakeServiceV2? _hybridEdgePosKitchenItemWorkflowCommandIntakeServiceV2;
    private readonly HybridEdgePosDeliveryLifecycleCommandIntakeServiceV2? _hybridEdgePosDeliveryLifecycleCommandIntakeServiceV2;
    private readonly HybridEdgePosInventoryStockMutationCommandIntakeServiceV2? _hybridEdgePosInventoryStockMutationCommandIntakeServiceV2;
    private readonly HybridEdgePosInventoryOrderLifecycleCommandIntakeServiceV2? _hybridEdgePosInventoryOrderLifecycleCommandIntakeServiceV2;
    private readonly HybridEdgePosPurchaseOrderLifecycleCommandIntakeServiceV2? _hybridEdgePosPurchaseOrderLifecycleCommandIntakeServiceV2;
    private readonly HybridEdgePurchaseDocumentIntake? _purchaseDocumentIntake;
    private readonly HybridEdgePosLowStockAcknowledgementCommandIntakeServiceV2? _hybridEdgePosLowStockAcknowledgementCommandIntakeServiceV2;
    private readonly HybridEdgePosProductSoldOutCommandIntakeServiceV2? _hybridEdgePosProductSoldOutCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderRefundCommandIntakeServiceV2? _hybridEdgePosOrderRefundCommandIntakeServiceV2;
    private readonly HybridEdgePosOrderRefundLocalIntentComposerV1? _hybridEdgePosOrderRefundLocalIntentComposerV1;
    private readonly HybridEdgePosOrderRefundReadinessPrefetchServiceV1? _hybridEdgePosOrderRefundReadinessPrefetchServiceV1;
    private readonly HybridEdgePosPaymentRefundLocalIntentComposer? _hybridEdgePosPaymentRefundLocalIntentComposer;
    private readonly HybridEdgePosPaymentCashContextServiceV2? _hybridEdgePosPaymentCashContextServiceV2;
    private readonly HybridEdgePosPaymentManualAuthorityContextServiceV2? _hybridEdgePosPaymentManualAuthorityContextServiceV2;
    private readonly HybridEdgePosPaymentReturnAuthorityContextServiceV2? _hybridEdgePosPaymentReturnAuthorityContextServiceV2;
    private readonly HybridEdgeCommandJournalV2CommandStatusService? _hybridEdgeCommandStatusService;
    private readonly HybridEdgeTechnicalConflictRedispatchServiceV1? _hybridEdgeTechnicalConflictRedispatchService;
    private readonly LocalNodeDurableRealtimeReader? _durableRealtimeReader;
    private readonly IHybridEdgePosOrderCreatePrefetchServiceV2? _hybridEdgePosOrderCreatePrefetchServiceV2;
    private readonly Func<LocalNodeRealtimeReplayFaultStage, CancellationToken, Task>? _realtimeReplayFaultInjector;
    private readonly IHybridEdgeLanPrincipalSessionResolver _lanPrincipalSessionResolver;
    private readonly HybridEdgeManagedLanGatewaySecret? _managedLanGatewaySecret;
    private readonly LocalNodeSupportExportService? _supportExportService;
    private readonly LocalNodeDeviceLeaseService? _deviceLeaseService;
    private readonly LocalNodePairingSessionService? _pairingSessionService;
    private readonly LocalNodeEventBroadcastService? _eventBroadcastService;
    private readonly IHybridEdgeAggregateOverlayCanonicalInclusionWakeSignalV1? _canonicalOrderHeadRefreshSignal;
    private readonly Action? _requestLocalCurrentHistoryRefresh;
    private readonly Action<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1>? _requestLocalCurrentOrderRefresh;
    private readonly LocalNodeDatabaseService? _localNodeDatabase;
    private readonly HybridEdgeOperationalReadCoalescer? _operationalReadCoalescer;
    private readonly bool _requireDeviceLeaseOnLoopback;
    /// <summary>
    /// Set only when the gate was created here; tells the owner which gates it is responsible for.
    /// </summary>
    private bool _ownsDatabaseAccessGate;
    private bool _ownsRealtimePublicationFence;
    private readonly LocalNodeRealtimePublicationFence _realtimePublicationFence;

    private readonly IHybridEdgeRuntimeAvailability? _runtimeAvailability;

    /// <summary>
    /// Apart from the configuration service, status provider and logger, every dependency is
    /// optional. A null service simply means the matching feature is not available on this node.
    /// </summary>
    internal LocalNodeHostService(
        ConfigurationService configurationService,
        LocalNodeStatusProvider statusProvider,
        ILogger<LocalNodeHostService> logger,
        LocalNodeSupportExportService? supportExportService = null,
        LocalNodeDeviceLeaseService? deviceLeaseService = null,
        LocalNodePairingSessionService? pairingSessionService = null,
        LocalNodeEventBroadcastService? eventBroadcastService = null,
        bool requireDeviceLeaseOnLoopback = false,
        IHybridEdgeRuntimeAvailability? runtimeAvailabilityService = null,
        Func<LocalNodeRealtimeReplayFaultStage, CancellationToken, Task>? realtimeReplayFaultInjector = null,
        LocalNodeRealtimePublicationFence? realtimePublicationFence = null,
        LocalNodeDatabaseAccessGate? databaseAccessGate = null,
        LocalNodeDatabaseService? localNodeDatabase = null,
        ILocalNodeEdgeBundleAcquisition? edgeBundleAcquisition = null,
        IHybridEdgeBundleClockHighWater? edgeBundleClock = null,
        IHybridEdgePosOrderCreateCommandIntakeService? hybridEdgePosOrderCreateCommandIntakeService = null,
        HybridEdgePosOrderItemAddCommandIntakeServiceV2? hybridEdgePosOrderItemAddCommandIntakeServiceV2 = null,
        HybridEdgePosOrderItemCancelCommandIntakeServiceV2? hybridEdgePosOrderItemCancelCommandIntakeServiceV2 = null,
        HybridEdgePosOrderItemQuantityCommandIntakeServiceV2? hybridEdgePosOrderItemQuantityCommandIntakeServiceV2 = null,
        HybridEdgePosOrderItemNoteCommandIntakeServiceV2? hybridEdgePosOrderItemNoteCommandIntakeServiceV2 = null,
        HybridEdgePosPaymentCommandIntakeServiceV2? hybridEdgePosPaymentCommandIntakeServiceV2 = null,
        HybridEdgePosPaymentRefundCommandIntakeService? hybridEdgePosPaymentRefundCommandIntakeService = null,
        HybridEdgePosCashShiftLifecycleCommandIntakeServiceV2? hybridEdgePosCashShiftLifecycleCommandIntakeServiceV2 = null,
        HybridEdgePosKitchenItemWorkflowCommandIntakeServiceV2? hybridEdgePosKitchenItemWorkflowCommandIntakeServiceV2 = null,
        HybridEdgePosDeliveryLifecycleCommandIntakeServiceV2? hybridEdgePosDeliveryLifecycleCommandIntakeServiceV2 = null,
        HybridEdgePosInventoryStockMutationCommandIntakeServiceV2? hybridEdgePosInventoryStockMutationCommandIntakeServiceV2 = null,
        HybridEdgePosInventoryOrderLifecycleCommandIntakeServiceV2? hybridEdgePosInventoryOrderLifecycleCommandIntakeServiceV2 = null,
        HybridEdgePosPurchaseOrderLifecycleCommandIntakeServiceV2? hybridEdgePosPurchaseOrderLifecycleCommandIntakeServiceV2 = null,
        HybridEdgePurchaseDocumentIntake? purchaseDocumentIntake = null,
        HybridEdgePosLowStockAcknowledgementCommandIntakeServiceV2? hybridEdgePosLowStockAcknowledgementCommandIntakeServiceV2 = null,
        HybridEdgePosProductSoldOutCommandIntakeServiceV2? hybridEdgePosProductSoldOutCommandIntakeServiceV2 = null,
        HybridEdgePosOrderRefundCommandIntakeServiceV2? hybridEdgePosOrderRefundCommandIntakeServiceV2 = null,
        HybridEdgePosPaymentCashContextServiceV2? hybridEdgePosPaymentCashContextServiceV2 = null,
        HybridEdgePosPaymentManualAuthorityContextServiceV2? hybridEdgePosPaymentManualAuthorityContextServiceV2 = null,
        HybridEdgePosPaymentReturnAuthorityContextServiceV2? hybridEdgePosPaymentReturnAuthorityContextServiceV2 = null,
        IHybridEdgeLanPrincipalSessionResolver? lanPrincipalSessionResolver = null,
        HybridEdgeManagedLanGatewaySecret? managedLanGatewaySecret = null,
        HybridEdgeCommandJournalV2CommandStatusService? hybridEdgeCommandStatusService = null,
        HybridEdgePosOrderNoteCommandIntakeServiceV2? hybridEdgePosOrderNoteCommandIntakeServiceV2 = null,
        HybridEdgeCustomerCreateCommandIntakeServiceV2? hybridEdgeCustomerCreateCommandIntakeServiceV2 = null,
        HybridEdgeCustomerOperationalCommandIntakeServiceV2? hybridEdgeCustomerOperationalCommandIntakeServiceV2 = null,
        HybridEdgeCustomerBundleSnapshotProvider? hybridEdgeCustomerBundleSnapshotProvider = null,
        HybridEdgePosReceiptPrintCommandIntakeServiceV2? hybridEdgePosReceiptPrintCommandIntakeServiceV2 = null,
        HybridEdgePosOrderDiscountCommandIntakeServiceV2? hybridEdgePosOrderDiscountCommandIntakeServiceV2 = null,
        HybridEdgePosOrderCampaignCommandIntakeServiceV2? hybridEdgePosOrderCampaignCommandIntakeServiceV2 = null,
        HybridEdgePosOrderTableMoveCommandIntakeServiceV2? hybridEdgePosOrderTableMoveCommandIntakeServiceV2 = null,
        HybridEdgePosOrderTableMergeCommandIntakeServiceV2? hybridEdgePosOrderTableMergeCommandIntakeServiceV2 = null,
        HybridEdgePosTableOperationalStateCommandIntakeServiceV2? hybridEdgePosTableOperationalStateCommandIntakeServiceV2 = null,
        LocalNodeDurableRealtimeReader? durableRealtimeReader = null,
        IHybridEdgePosOrderCreatePrefetchServiceV2? hybridEdgePosOrderCreatePrefetchServiceV2 = null,
        HybridEdgeLocalOperationalOrderReadService? hybridEdgeLocalOperationalOrderReadService = null,
        HybridEdgeFullOfflineShiftAuthorityAdmissionV1? hybridEdgeFullOfflineShiftAuthorityAdmissionV1 = null,
        HybridEdgeFullOfflineRegisterOpenAuthorityAdmissionV1? hybridEdgeFullOfflineRegisterOpenAuthorityAdmissionV1 = null,
        HybridEdgeOperationalReadComposer? hybridEdgeOperationalReadComposer = null,
        IHybridEdgeFullOfflineShiftReadAuthorizationResolverV1? hybridEdgeShiftReadAuthorizationResolver = null,
        HybridEdgeOfflineUserAuthenticationService? hybridEdgeOfflineUserAuthenticationService = null,
        HybridEdgeCashShiftSecondApprovalService? hybridEdgeCashShiftSecondApprovalService = null,
        HybridEdgeBranchReconciliationService? hybridEdgeBranchReconciliationService = null,
        HybridEdgePosOrderRefundLocalIntentComposerV1? hybridEdgePosOrderRefundLocalIntentComposerV1 = null,
        HybridEdgePosOrderRefundReadinessPrefetchServiceV1? hybridEdgePosOrderRefundReadinessPrefetchServiceV1 = null,
        HybridEdgePosPaymentRefundLocalIntentComposer? hybridEdgePosPaymentRefundLocalIntentComposer = null,
        HybridEdgePosOrderItemOptionsCommandIntakeServiceV2? hybridEdgePosOrderItemOptionsCommandIntakeServiceV2 = null,
        HybridEdgePosCashMovementCommandIntakeServiceV2? hybridEdgePosCashMovementCommandIntakeServiceV2 = null,
        HybridEdgePosOrderOperationalStateCommandIntakeServiceV2? hybridEdgePosOrderOperationalStateCommandIntakeServiceV2 = null,
        HybridEdgeOperationalHealthSnapshotReader? operationalHealthSnapshotReader = null,
        HybridEdgeLocalOperationBoundPrintJobStoreV1? hybridEdgeLocalOperationBoundPrintJobStoreV1 = null,
        HybridEdgeLocalOperationBoundPrintDispatcherV1? hybridEdgeLocalOperationBoundPrintDispatcherV1 = null,
        HybridEdgePosInventoryAvailabilityReadComposer? hybridEdgePosInventoryAvailabilityReadComposer = null,
        HybridEdgeTechnicalConflictRedispatchServiceV1? hybridEdgeTechnicalConflictRedispatchService = null,
        HybridEdgePreActivationRecoveryState? hybridEdgePreActivationRecoveryState = null,
        HybridEdgeLegacyOperationDiscardService? hybridEdgeLegacyOperationDiscardService = null,
        IHybridEdgeAggregateOverlayCanonicalInclusionWakeSignalV1? canonicalOrderHeadRefreshSignal = null,
        IHybridEdgePosPaymentArtifactAcquisitionServiceV2? hybridEdgePosPaymentArtifactAcquisitionServiceV2 = null,
        HybridEdgeLocalCurrentPaymentHostServiceV1? hybridEdgeLocalCurrentPaymentHostServiceV1 = null,
        HybridEdgePosOrderItemNoteRuntimeService? orderItemNoteReadinessRuntime = null,
        HybridEdgeLocalOperationalTableReadService? hybridEdgeLocalOperationalTableReadService = null,
        Action? requestLocalCurrentHistoryRefresh = null,
        Action<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1>? requestLocalCurrentOrderRefresh = null,
        LocalManualPrintService? manualPrint = null,
        LocalInventoryCountStore? inventoryCounts = null,
        BridgeUpdateQuietTime? updateQuietTime = null,
        HybridEdgePosOrderMenuAmendCommandIntakeServiceV2? hybridEdgePosOrderMenuAmendCommandIntakeServiceV2 = null,
        HybridEdgeOfflineRosterLeaseService? hybridEdgeOfflineRosterLeaseService = null,
        Func<IBridgeWaitingUpdate>? bridgeUpdate = null,
        Func<int?>? bridgeUpdateDowntimeSeconds = null,
        LocalCashStore? localCash = null,
        IHybridEdgeCommandDispatchWakeSignal? localCashWake = null,
        HybridEdgePosOrderItemComplimentaryCommandIntakeServiceV2? hybridEdgePosOrderItemComplimentaryCommandIntakeServiceV2 = null,
        HybridEdgePosOrderGuestCountCommandIntakeServiceV2? hybridEdgePosOrderGuestCountCommandIntakeServiceV2 = null,
        BridgeSubscriptionStanding? subscriptionStanding = null,
        BridgeGuestServiceStore? guestServiceStore = null,
        BridgeGuestServiceFollower? guestServiceFollower = null,
        IHybridEdgeCommandDispatchWakeSignal? guestServiceWake = null,
        HybridEdgePosOrderItemMoveCommandIntakeServiceV2? hybridEdgePosOrderItemMoveCommandIntakeServiceV2 = null,
        HybridEdgePosOrderItemFireCommandIntakeServiceV2? hybridEdgePosOrderItemFireCommandIntakeServiceV2 = null,
        HybridEdgePosBootstrapKernelSnapshotProvider? bootstrapSnapshotProvider = null,
        HybridEdgeCloudBehindOrderMarksV1? cloudBehindMarks = null,
        HybridEdgeCommandJournalV2Store? cloudBehindTraceStore = null,
        HybridEdgeCloudOrderHeadPollerV1? orderHeadPoller = null)
    {
        _configurationService = configurationService;
        _cloudBehindMarks = cloudBehindMarks;
        _cloudBehindTraceStore = cloudBehindTraceStore;
        _orderHeadPoller = orderHeadPoller;
        // Both bootstrap delegates are null when no snapshot provider is given. Callers must
        // therefore treat a null delegate as "no bootstrap module cache available" rather than as
        // an error.
        _readBootstrapModulesAsync = bootstrapSnapshotProvider is null
            ? null
            : (request, ct) => bootstrapSnapshotProvider.ReadCachedModuleViewAsync(request, ct);
        // Revalidation is queued as a detached warmup, so the request that triggers it never waits
        // on the cloud.
        _queueBootstrapRevalidation = bootstrapSnapshotProvider is null
            ? null
            : (request => bootstrapSnapshotProvider.QueueDetachedWarmup(request));
        _hybridEdgePosOrderItemFireCommandIntakeServiceV2 = hybridEdgePosOrderItemFireCommandIntakeServiceV2;
        _hybridEdgePosOrderItemMoveCommandIntakeServiceV2 = hybridEdgePosOrderItemMoveCommandIntakeServiceV2;
        _guestServiceStore = guestServiceStore;
        _guestServiceFollower = guestServiceFollower;
        _guestServiceWake = guestServiceWake;
        _subscriptionStanding = subscriptionStanding;
        _hybridEdgePosOrderItemComplimentaryCommandIntakeServiceV2 = hybridEdgePosOrderItemComplimentaryCommandIntakeServiceV2;
        _hybridEdgePosOrderGuestCountCommandIntakeServiceV2 = hybridEdgePosOrderGuestCountCommandIntakeServiceV2;
        _bridgeUpdate = bridgeUpdate;
        _bridgeUpdateDowntimeSeconds = bridgeUpdateDowntimeSeconds;
        _localCash = localCash;
        _localCashWake = localCashWake;
        _hybridEdgeOfflineRosterLeaseService = hybridEdgeOfflineRosterLeaseService;
        _hybridEdgePosOrderMenuAmendCommandIntakeServiceV2 = hybridEdgePosOrderMenuAmendCommandIntakeServiceV2;
        _updateQuietTime = updateQuietTime;
        _manualPrint = manualPrint;
        _inventoryCounts = inventoryCounts;
        _orderItemNoteReadinessRuntime = orderItemNoteReadinessRuntime;
        _statusProvider = statusProvider;
        _operationalHealthSnapshotReader = operationalHealthSnapshotReader;
        _logger = logger;
        _supportExportService = supportExportService;
        _deviceLeaseService = deviceLeaseService;
        _pairingSessionService = pairingSessionService;
        _eventBroadcastService = eventBroadcastService;
        _localNodeDatabase = localNodeDatabase;
        // The coalescer exists only when a local database is supplied and opens connections
        // through that database, so it is null exactly when _localNodeDatabase is null.
        _operationalReadCoalescer = localNodeDatabase is null ? null : new HybridEdgeOperationalReadCoalescer(localNodeDatabase.OpenConnectionAsync);
        _requireDeviceLeaseOnLoopback = requireDeviceLeaseOnLoopback;
        _runtimeAvailability = runtimeAvailabilityService;
        _realtimeReplayFaultInjector = realtimeReplayFaultInjector;
        // Same ownership rule as the database gate: a fence created here is owned by this
        // instance, and a fence passed in stays with whoever supplied it.
        _realtimePublicationFence = realtimePublicationFence ?? new LocalNodeRealtimePublicationFence();
        _ownsRealtimePublicationFence = realtimePublicationFence is null;
        // When no gate is injected the service creates and owns its own gate, and
        // _ownsDatabaseAccessGate records that ownership. Only an owned gate belongs to this
        // instance; a shared gate passed in stays with its caller.
        _databaseAccessGate = databaseAccessGate ?? new LocalNodeDatabaseAccessGate();
        _ownsDatabaseAccessGate = databaseAccessGate is null;
        _edgeBundleAcquisition = edgeBundleAcquisition;
        _canonicalOrderHeadRefreshSignal = canonicalOrderHeadRefreshSignal;
        _requestLocalCurrentHistoryRefresh = requestLocalCurrentHistoryRefresh;
        _requestLocalCurrentOrderRefresh = requestLocalCurrentOrderRefresh;
        _edgeBundleClock = edgeBundleClock;
        // A missing resolver falls back to a fail-closed resolver instead of null, so every LAN
        // principal lookup has a resolver to call.
        _lanPrincipalSessionResolver = lanPrincipalSessionResolver
            ?? new FailClosedHybridEdgeLanPrincipalSessionResolver();
        _managedLanGatewaySecret = managedLanGatewaySecret;
        _hybridEdgeShiftReadAuthorizationResolver = hybridEdgeShiftReadAuthorizationResolver;
        _hybridEdgeOfflineUserAuthenticationService = hybridEdgeOfflineUserAuthenticationService;
        _hybridEdgeCashShiftSecondApprovalService = hybridEdgeCashShiftSecondApprovalService;
        _hybridEdgeLocalOperationBoundPrintJobStoreV1 = hybridEdgeLocalOperationBoundPrintJobStoreV1;
        _hybridEdgeLocalOperationBoundPrintDispatcherV1 = hybridEdgeLocalOperationBoundPrintDispatcherV1;
        _hybridEdgeBranchReconciliationService = hybridEdgeBranchReconciliationService;
        _hybridEdgePosOrderCreateCommandIntakeService = hybridEdgePosOrderCreateCommandIntakeService;
        _hybridEdgePosOrderItemAddCommandIntakeServiceV2 = hybridEdgePosOrderItemAddCommandIntakeServiceV2;
        _hybridEdgePosOrderItemCancelCommandIntakeServiceV2 = hybridEdgePosOrderItemCancelCommandIntakeServiceV2;
        _hybridEdgePosOrderItemQuantityCommandIntakeServiceV2 = hybridEdgePosOrderItemQuantityCommandIntakeServiceV2;
        _hybridEdgePosOrderItemOptionsCommandIntakeServiceV2 = hybridEdgePosOrderItemOptionsCommandIntakeServiceV2;
        _hybridEdgePosOrderOperationalStateCommandIntakeServiceV2 =
            hybridEdgePosOrderOperationalStateCommandIntakeServiceV2;
        _hybridEdgePosCashMovementCommandIntakeServiceV2 =
            hybridEdgePosCashMovementCommandIntakeServiceV2;
        _hybridEdgePosOrderItemNoteCommandIntakeServiceV2 = hybridEdgePosOrderItemNoteCommandIntakeServiceV2;
        _hybridEdgePosOrderNoteCommandIntakeServiceV2 = hybridEdgePosOrderNoteCommandIntakeServiceV2;
        _hybridEdgeCustomerCreateCommandIntakeServiceV2 = hybridEdgeCustomerCreateCommandIntakeServiceV2;
        _hybridEdgeCustomerOperationalCommandIntakeServiceV2 = hybridEdgeCustomerOperationalCommandIntakeServiceV2;
        _hybridEdgeCustomerBundleSnapshotProvider = hybridEdgeCustomerBundleSnapshotProvider;
        _hybridEdgePosReceiptPrintCommandIntakeServiceV2 = hybridEdgePosReceiptPrintCommandIntakeServiceV2;
        _hybridEdgePosOrderTableMoveCommandIntakeServiceV2 = hybridEdgePosOrderTableMoveCommandIntakeServiceV2;
        _hybridEdgePosOrderTableMergeCommandIntakeServiceV2 = hybridEdgePosOrderTableMergeCommandIntakeServiceV2;
        _hybridEdgePosTableOperationalStateCommandIntakeServiceV2 = hybridEdgePosTableOperationalStateCommandIntakeServiceV2;
        _hybridEdgePosOrderDiscountCommandIntakeServiceV2 = hybridEdgePosOrderDiscountCommandIntakeServiceV2;
        _hybridEdgePosOrderCampaignCommandIntakeServiceV2 = hybridEdgePosOrderCampaignCommandIntakeServiceV2;
        _hybridEdgePosPaymentCommandIntakeServiceV2 = hybridEdgePosPaymentCommandIntakeServiceV2;
        _hybridEdgePosPaymentArtifactAcquisitionServiceV2 = hybridEdgePosPaymentArtifactAcquisitionServiceV2;
        _hybridEdgeLocalCurrentPaymentHostServiceV1 = hybridEdgeLocalCurrentPaymentHostServiceV1;
        _hybridEdgePosPaymentRefundCommandIntakeService = hybridEdgePosPaymentRefundCommandIntakeService;
        _hybridEdgePosCashShiftLifecycleCommandIntakeServiceV2 = hybridEdgePosCashShiftLifecycleCommandIntakeServiceV2;
        _hybridEdgePosKitchenItemWorkflowCommandIntakeServiceV2 = hybridEdgePosKitchenItemWorkflowCommandIntakeServiceV2;
        _hybridEdgePosDeliveryLifecycleCommandIntakeServiceV2 = hybridEdgePosDeliveryLifecycleCommandIntakeServiceV2;
        _hybridEdgePosInventoryStockMutationCommandIntakeServiceV2 = hybridEdgePosInventoryStockMutationCommandIntakeServiceV2;
        _hybridEdgePosInventoryOrderLifecycleCommandIntakeServiceV2 = hybridEdgePosInventoryOrderLifecycleCommandIntakeServiceV2;
        _hybridEdgePosPurchaseOrderLifecycleCommandIntakeServiceV2 = hybridEdgePosPurchaseOrderLifecycleCommandIntakeServiceV2;
        _purchaseDocumentIntake = purchaseDocumentIntake;
        _hybridEdgePosLowStockAcknowledgementCommandIntakeServiceV2 = hybridEdgePosLowStockAcknowledgementCommandIntakeServiceV2;
        _hybridEdgePosProductSoldOutCommandIntakeServiceV2 = hybridEdgePosProductSoldOutCommandIntakeServiceV2;
        _hybridEdgePosOrderRefundCommandIntakeServiceV2 = hybridEdgePosOrderRefundCommandIntakeServiceV2;
        _hybridEdgePosOrderRefundLocalIntentComposerV1 =
            hybridEdgePosOrderRefundLocalIntentComposerV1;
        _hybridEdgePosOrderRefundReadinessPrefetchServiceV1 =
            hybridEdgePosOrderRefundReadinessPrefetchServiceV1;
        _hybridEdgePosPaymentRefundLocalIntentComposer =
            hybridEdgePosPaymentRefundLocalIntentComposer;
        _hybridEdgePosPaymentCashContextServiceV2 = hybridEdgePosPaymentCashContextServiceV2;
        _hybridEdgePosPaymentManualAuthorityContextServiceV2 = hybridEdgePosPaymentManualAuthorityContextServiceV2;
        _hybridEdgePosPaymentReturnAuthorityContextServiceV2 = hybridEdgePosPaymentReturnAuthorityContextServiceV2;
        _hybridEdgeCommandStatusService = hybridEdgeCommandStatusService;
        _hybridEdgeTechnicalConflictRedispatchService = hybridEdgeTechnicalConflictRedispatchService;
        _durableRealtimeReader = durableRealtimeReader;
        _hybridEdgePosOrderCreatePrefetchServiceV2 = hybridEdgePosOrderCreatePrefetchServiceV2;
        _hybridEdgeLocalOperationalOrderReadService = hybridEdgeLocalOperationalOrderReadService;
        _hybridEdgeLocalOperationalTableReadService = hybridEdgeLocalOperationalTableReadService;
        _hybridEdgeOperationalReadComposer = hybridEdgeOperationalReadComposer;
        _hybridEdgePosInventoryAvailabilityReadComposer = hybridEdgePosInventoryAvailabilityReadComposer;
        _hybridEdgeFullOfflineShiftAuthorityAdmissionV1 = hybridEdgeFullOfflineShiftAuthorityAdmissionV1;
        // The full-offline authority gate is always constructed, even when both admissions are
        // null, so this field is never null after construction. The shift admission argument is
        // also stored on its own in the previous field.
        _hybridEdgeFullOfflineAuthorityGateV1 = new HybridEdgeFullOfflineAuthorityGateV1(
            hybridEdgeFullOfflineShiftAuthorityAdmissionV1,
            hybridEdgeFullOfflineRegisterOpenAuthorityAdmissionV1);
        _hybridEdgePreActivationRecoveryState = hybridEdgePreActivationRecoveryState;
        _hybridEdgeLegacyOperationDiscardService = hybridEdgeLegacyOperationDiscardService;
    }

    /// <summary>
    /// IsRunning, BaseUri and BindAddress are only set inside the class.
    /// </summary>
    public bool IsRunning { get; private set; }
    public Uri? BaseUri { get; private set; }
    public IPAddress? BindAddress { get; private set; }

    /// <summary>
    /// Created lazily and at most once even under concurrent first access; later readers all share
    /// the instance built from this service's logger.
    /// </summary>
    internal HybridEdgeLocalReadWarmupLog LocalReadWarmup => LazyInitializer.EnsureInitialized(
        ref _localReadWarmupLog,
        () => new HybridEdgeLocalReadWarmupLog(_logger));

    /// <summary>
    /// Cancellation can stop the node before it begins accepting any requests.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Load the durable behind set and general reconcile cursor BEFORE
        // the listener begins routing real order writes. The start-time writer
        // purge then sees a current in-memory truth; interleaved listener,
        // WebSocket intake and worker paths never load first and overwrite a
        // routed durable row.
        await LoadCloudBehindMarksBeforeIntakeAsync(cancellationToken).ConfigureAwait(false);
        // Runs only after the cloud-behind marks have loaded, so no listener, WebSocket intake or
        // worker path can observe an empty in-memory set and overwrite a durable row. If the load
        // throws or is cancelled, StartCore is never reached and the node does not start
        // listening.
        StartCore(cancellationToken);
    }
}
