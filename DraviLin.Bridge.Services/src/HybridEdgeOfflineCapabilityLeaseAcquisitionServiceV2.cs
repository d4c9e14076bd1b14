using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Services;

/// Cloud-authorized, Bridge-held offline capability lease. Later exact-command
/// evaluators read only the active, verified, unexpired state; this service
/// negotiates renewal with Cloud and never forwards, evaluates or answers a
/// business command.
internal sealed partial class HybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 :
    IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2
{
    /// <summary>
    /// Minimum gap, in Environment.TickCount64 milliseconds, between two managed-LAN miss log lines
    /// for the same key. A key logged at tick 1,000,000 stays quiet until tick 1,060,000.
    /// </summary>
    private const long ManagedLanLeaseMissLogIntervalMs = 60_000;
    /// <summary>
    /// Upper bound on distinct keys in the miss-log table. When the count reaches it, the whole
    /// table is cleared before the next key is stored, so the 4097th distinct key logs and every
    /// earlier key may log again at once.
    /// </summary>
    private const int MaximumManagedLanLeaseMissLogKeys = 4096;
    /// <summary>
    /// Reason used whenever request fields, the built identity, the Cloud scope or the managed-LAN
    /// window fail to bind to one another, as opposed to the store or Cloud being unreachable.
    /// </summary>
    private const string BindingInvalidReason =
        "offline_capability_lease_v2_binding_invalid";
    /// <summary>
    /// Reason used when the stored lease, the trusted clock, the cash fence store or the final
    /// persist step cannot be read or fails with an exception.
    /// </summary>
    private const string StateUnavailableReason =
        "offline_capability_lease_v2_state_unavailable";
    /// <summary>
    /// Reason used after Cloud has issued a lease but the post-persist checks (current parent,
    /// saved slot equality, active lifetime) do not confirm it. Each such case is also reported to
    /// the call governor.
    /// </summary>
    private const string StateReadbackInvalidReason =
        "offline_capability_lease_v2_state_readback_invalid";
    /// <summary>
    /// Reason returned to a warmup caller when no current parent authority exists for the identity,
    /// before any Cloud call or slot write.
    /// </summary>
    private const string ParentAuthorityNotCurrentReason =
        "offline_capability_lease_v2_parent_authority_not_current";
    /// <summary>
    /// A stored lease satisfies a non-active-only request only while more than this much remains
    /// before ExpiresAtUtc. With trusted now 10:03:30 and expiry 10:05:00, 90 seconds remain, so
    /// the request goes to Cloud for renewal instead of reusing the slot.
    /// </summary>
    internal static readonly TimeSpan RenewalWindow = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Web defaults with unmapped members disallowed, so a signed cash read payload carrying an
    /// unknown property throws JsonException during deserialization. That exception is caught in
    /// HasNoNewerSignedCashReadBaseAsync, which then accepts the composed state rather than
    /// comparing against the signed base.
    /// </summary>
    private static readonly JsonSerializerOptions StrictWebJson = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 64,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    private readonly IHybridEdgeOfflineCapabilityLeaseCloudClientV2 _cloudClient;
    /// <summary>
    /// Resolved on each principal or managed-LAN acquisition rather than once at construction. A
    /// factory that throws or returns null therefore turns into a verification_unavailable result
    /// for that call only.
    /// </summary>
    private readonly Func<HybridEdgeOfflineCapabilityLeaseTokenVerifierV2> _tokenVerifierFactory;
    private readonly HybridEdgeOfflineCapabilityLeaseStateStoreV2 _stateStore;
    private readonly IHybridEdgeBundleClockHighWater _protectedClock;
    private readonly IHybridEdgeOfflineCapabilityLeaseRetentionServiceV2 _retentionService;
    private readonly HybridEdgeBundleVerifier _bundleVerifier;
    private readonly HybridEdgeOfflineCashRegisterFenceStateStoreV2 _cashFenceStore;
    /// <summary>
    /// Optional. When absent, persisting a cash-shift artifact returns false and cached snapshot
    /// reads return null, so cash-shift and fenced payment descriptors cannot be acquired or served
    /// from the slot.
    /// </summary>
    private readonly IHybridEdgeBundleCacheAccess? _bundleCache;
    /// <summary>
    /// Never null after construction: when no reader is supplied, the shared
    /// HybridEdgeUnavailableCurrentParentAuthorityReader instance is used.
    /// </summary>
    private readonly IHybridEdgeOfflineCapabilityCurrentParentAuthorityReader _currentParentAuthorityReader;
    private readonly HybridEdgeCurrentCashShiftStateResolver? _currentCashShiftResolver;
    private readonly ILogger<HybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2> _logger;
    /// <summary>
    /// When present and IsActive, IsCurrentParentAuthorityAsync also accepts a parent authority
    /// that only matches as the same tenant, in addition to an exact match.
    /// </summary>
    private readonly HybridEdgeSimpleTrustPolicy? _simpleTrust;
    /// <summary>
    /// Holds per-key admission state for Cloud lease calls: remembered refusals, rate-limit pauses,
    /// the Bridge budget and verification-failure holds. Outcomes are recorded here after each
    /// Cloud call.
    /// </summary>
    private readonly HybridEdgeCapabilityLeaseCallGovernor _callGovernor;
    /// <summary>
    /// Invoked with the ParentPrincipalLeaseId when Cloud refuses with code "principal" or reports
    /// the call as unauthenticated. A non-fatal exception from it is logged at debug level and does
    /// not change the acquisition result.
    /// </summary>
    private readonly Action<Guid>? _principalRefused;
    /// <summary>
    /// One SemaphoreSlim(1, 1) per OfflineLeaseScopeKey, created on first use by GetOrAdd and kept
    /// for later requests. Ordinal comparison means keys that differ only in case get separate
    /// gates.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _cloudAcquisitionGates
        = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a device, command type and failure class key to the TickCount64 value at which it was
    /// last logged. It is read and written only by IsFirstManagedLanLeaseMissLogThisMinute.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _managedLanLeaseMissLoggedAt = new(StringComparer.Ordinal);

    /// <summary>
    /// Reads the stored cash-shift lifecycle lease for the request's principal without any Cloud
    /// traffic and returns it only when it is active at the trusted time reported by the same read.
    /// A principal that cannot be located, an unavailable store or a lease that is not active all
    /// give null.
    /// </summary>
    public async Task<HybridEdgeOfflineCapabilityLeaseStateV2?> TryReadRegisterOpenSourceLeaseAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        // Any parse failure returns null here instead of a Rejected result, since this method only
        // reports whether a lease is present.
        var parsedPrincipal = HybridEdgePrincipalLeaseLocatorParser.TryLocate(
            request.CloudAuthority.PrincipalLease,
            request.PrincipalExpectation);
        if (!parsedPrincipal.IsLocated || parsedPrincipal.Locator is null)
        {
            return null;
        }

        var principal = parsedPrincipal.Locator;
        // The descriptor is fixed to the cash-shift lifecycle contract, so the identity carries no
        // quantity, inventory or low-stock binding.
        var descriptor = HybridEdgePosCommandRegistryV2.Require(
            "cash-shift.lifecycle",
            2,
            "pos-cash-shift-lifecycle-kernel-v1");
        var identity = CreateIdentity(principal, descriptor);
        // No lower bound on trusted time is passed, so only the store's own trusted reading
        // decides whether the lease is active.
        var stateRead = await TryReadActiveAsync(
                identity,
                principal,
                existingTrustedNowUtc: null,
                cancellationToken)
            .ConfigureAwait(false);
        // IsActiveAt is used instead of the renewal window, so a lease in its last two minutes
        // still counts here.
        return stateRead.IsAvailable &&
               stateRead.State is { } active &&
               HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(
                   active,
                   stateRead.TrustedNowUtc)
            ? active
            : null;
    }

    /// <summary>
    /// Convenience constructor that wraps a single verifier instance in a factory. The lambda is
    /// not run during construction, so the null check in the body is what throws
    /// ArgumentNullException for a null verifier.
    /// </summary>
    internal HybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2(
        IHybridEdgeOfflineCapabilityLeaseCloudClientV2 cloudClient,
        HybridEdgeOfflineCapabilityLeaseTokenVerifierV2 tokenVerifier,
        HybridEdgeOfflineCapabilityLeaseStateStoreV2 stateStore,
        IHybridEdgeBundleClockHighWater protectedClock,
        IHybridEdgeOfflineCapabilityLeaseRetentionServiceV2 retentionService,
        HybridEdgeBundleVerifier bundleVerifier,
        HybridEdgeOfflineCashRegisterFenceStateStoreV2 cashFenceStore,
        IHybridEdgeBundleCacheAccess? bundleCache = null,
        IHybridEdgeOfflineCapabilityCurrentParentAuthorityReader? currentParentAuthorityReader = null,
        HybridEdgeCurrentCashShiftStateResolver? currentCashShiftResolver = null,
        ILogger<HybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2>? logger = null,
        HybridEdgeSimpleTrustPolicy? simpleTrust = null,
        HybridEdgeCapabilityLeaseCallGovernor? callGovernor = null)
        : this(
            cloudClient,
            () => tokenVerifier ?? throw new ArgumentNullException(nameof(tokenVerifier)),
            stateStore,
            protectedClock,
            retentionService,
            bundleVerifier,
            cashFenceStore,
            bundleCache,
            currentParentAuthorityReader,
            currentCashShiftResolver,
            logger,
            simpleTrust,
            callGovernor)
    {
        ArgumentNullException.ThrowIfNull(tokenVerifier);
    }

    /// <summary>
    /// Required collaborators throw ArgumentNullException when null. Optional ones are stored as
    /// given or replaced by defaults: an unavailable parent reader, a null logger and a fresh call
    /// governor.
    /// </summary>
    internal HybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2(
        IHybridEdgeOfflineCapabilityLeaseCloudClientV2 cloudClient,
        Func<HybridEdgeOfflineCapabilityLeaseTokenVerifierV2> tokenVerifierFactory,
        HybridEdgeOfflineCapabilityLeaseStateStoreV2 stateStore,
        IHybridEdgeBundleClockHighWater protectedClock,
        IHybridEdgeOfflineCapabilityLeaseRetentionServiceV2 retentionService,
        HybridEdgeBundleVerifier bundleVerifier,
        HybridEdgeOfflineCashRegisterFenceStateStoreV2 cashFenceStore,
        IHybridEdgeBundleCacheAccess? bundleCache = null,
        IHybridEdgeOfflineCapabilityCurrentParentAuthorityReader? currentParentAuthorityReader = null,
        HybridEdgeCurrentCashShiftStateResolver? currentCashShiftResolver = null,
        ILogger<HybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2>? logger = null,
        HybridEdgeSimpleTrustPolicy? simpleTrust = null,
        HybridEdgeCapabilityLeaseCallGovernor? callGovernor = null,
        Action<Guid>? principalRefused = null)
    {
        _cloudClient = cloudClient ?? throw new ArgumentNullException(nameof(cloudClient));
        _tokenVerifierFactory = tokenVerifierFactory
            ?? throw new ArgumentNullException(nameof(tokenVerifierFactory));
        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        _protectedClock = protectedClock
                          ?? throw new ArgumentNullException(nameof(protectedClock));
        _retentionService = retentionService
                            ?? throw new ArgumentNullException(nameof(retentionService));
        _bundleVerifier = bundleVerifier ?? throw new ArgumentNullException(nameof(bundleVerifier));
        _cashFenceStore = cashFenceStore
                          ?? throw new ArgumentNullException(nameof(cashFenceStore));
        _bundleCache = bundleCache;
        _currentParentAuthorityReader = currentParentAuthorityReader ??
                                        HybridEdgeUnavailableCurrentParentAuthorityReader.Instance;
        _currentCashShiftResolver = currentCashShiftResolver;
        _logger = logger ?? NullLogger<HybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2>.Instance;
        _simpleTrust = simpleTrust;
        // A governor built here is private to this instance, so its budgets and remembered
        // refusals are not shared with any other service instance.
        _callGovernor = callGovernor ?? new HybridEdgeCapabilityLeaseCallGovernor();
        _principalRefused = principalRefused;
    }

    /// <summary>
    /// Warmup entry point; the activation gate is mandatory. Passing it changes AcquireCoreAsync in
    /// three ways: cash-shift lifecycle requests are serialized too, a current parent authority
    /// must exist before Cloud is asked, and the gate is reserved around persist and readback.
    /// </summary>
    public Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> AcquireForWarmupAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgePosCommandDescriptorV2 descriptor,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate activationGate,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(activationGate);
        return AcquireCoreAsync(
            request,
            descriptor,
            quantityBinding: null,
            inventoryLifecycleBinding: null,
            lowStockAcknowledgementBinding: null,
            cancellationToken,
            activeLeaseOnly: false,
            forceRenewal: false,
            activationGate);
    }

    /// <summary>
    /// Acquires for the fixed order item-added descriptor with no extra binding, without a gate.
    /// </summary>
    public Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> AcquireOrderItemAddAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        return AcquireCoreAsync(
            request,
            ItemAddDescriptor(),
            quantityBinding: null,
            inventoryLifecycleBinding: null,
            lowStockAcknowledgementBinding: null,
            cancellationToken,
            activeLeaseOnly: false,
            forceRenewal: false,
            activationGate: null);
    }

    /// <summary>
    /// The cancellation check runs synchronously, so an already cancelled token throws to the
    /// caller directly instead of returning a faulted task.
    /// </summary>
    public Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> AcquireAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return AcquireCoreAsync(
            request,
            descriptor,
            quantityBinding: null,
            inventoryLifecycleBinding: null,
            lowStockAcknowledgementBinding: null,
            cancellationToken,
            activeLeaseOnly: false,
            forceRenewal: false,
            activationGate: null);
    }

    /// <summary>
    /// Forces a Cloud renewal for a fenced payment or cash-shift descriptor by ignoring the stored
    /// lease. Because the stored lease is discarded, a Cloud failure here has no stored lease to
    /// fall back on. Any other descriptor, or one the registry does not support, is rejected before
    /// any work.
    /// </summary>
    public Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2>
        RefreshCashFencedReadBaseAsync(
            HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
            HybridEdgePosCommandDescriptorV2 descriptor,
            CancellationToken cancellationToken,
            IHybridEdgeOfflineCapabilityLeaseRetentionGate? activationGate = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!TryRequireSupportedDescriptor(descriptor, out var registeredDescriptor) ||
            (!RequiresCashRegisterFence(registeredDescriptor) &&
             !IsCashShiftDescriptor(registeredDescriptor)))
        {
            return Task.FromResult(Rejected(
                "offline_capability_lease_v2_cash_read_base_refresh_unsupported"));
        }

        return AcquireCoreAsync(
            request,
            registeredDescriptor,
            quantityBinding: null,
            inventoryLifecycleBinding: null,
            lowStockAcknowledgementBinding: null,
            cancellationToken,
            activeLeaseOnly: false,
            forceRenewal: true,
            activationGate);
    }

    /// <summary>
    /// Active-only: answers from the stored slot or returns unavailable, never calling Cloud. The
    /// request's TrustedRequestUtc becomes the lower bound the store's trusted time must reach.
    /// </summary>
    public Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> TryAcquireActiveAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return AcquireCoreAsync(
            request,
            descriptor,
            quantityBinding: null,
            inventoryLifecycleBinding: null,
            lowStockAcknowledgementBinding: null,
            cancellationToken,
            activeLeaseOnly: true,
            forceRenewal: false,
            activationGate: null);
    }

    /// <summary>
    /// Require throws ArgumentOutOfRangeException for a direction it does not accept; that becomes
    /// a request_invalid result rather than an exception.
    /// </summary>
    public Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> TryAcquireActiveAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgeOrderItemQuantityLeaseDirectionV2 direction,
        CancellationToken cancellationToken)
    {
        HybridEdgeOrderItemQuantityLeaseBindingV2 binding;
        try
        {
            binding = HybridEdgeOrderItemQuantityLeaseBindingV2.Require(direction);
        }
        catch (ArgumentOutOfRangeException)
        {
            return Task.FromResult(Rejected("offline_capability_lease_v2_request_invalid"));
        }

        return AcquireCoreAsync(
            request,
            HybridEdgePosCommandRegistryV2.Require(
                "order.item-quantity-updated",
                1,
                "pos-kernel-v8"),
            binding,
            inventoryLifecycleBinding: null,
            lowStockAcknowledgementBinding: null,
            cancellationToken,
            activeLeaseOnly: true,
            forceRenewal: false,
            activationGate: null);
    }

    /// <summary>
    /// Re-verifies the cached cash-shift snapshot for a lease at the current trusted time.
    /// Cancellation propagates; any other non-fatal exception, including a clock failure, gives
    /// null.
    /// </summary>
    public async Task<HybridEdgeExactCashShiftSnapshotArtifactV2?>
        TryReadExactCachedCashShiftSnapshotAsync(
            HybridEdgeOfflineCapabilityLeaseStateV2 lease,
            HybridEdgeOfflineCashRegisterFenceStateV2? cashFence,
            bool requireFresh,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(lease);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var trustedNow = await _protectedClock.GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
            return await TryReadExactCashShiftSnapshotArtifactAsync(
                    lease,
                    cashFence,
                    trustedNow,
                    requireFresh,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (!BridgeTrayFaults.IsFatal(exception))
        {
            return null;
        }
    }

    /// <summary>
    /// Same direction handling as the active-only overload, but may call Cloud and accepts an
    /// optional activation gate.
    /// </summary>
    public Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> AcquireOrderItemQuantityAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgeOrderItemQuantityLeaseDirectionV2 direction,
        CancellationToken cancellationToken,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate? activationGate = null)
    {
        HybridEdgeOrderItemQuantityLeaseBindingV2 binding;
        try
        {
            binding = HybridEdgeOrderItemQuantityLeaseBindingV2.Require(direction);
        }
        catch (ArgumentOutOfRangeException)
        {
            return Task.FromResult(Rejected("offline_capability_lease_v2_request_invalid"));
        }

        return AcquireCoreAsync(
            request,
            HybridEdgePosCommandRegistryV2.Require(
                "order.item-quantity-updated",
                1,
                "pos-kernel-v8"),
            binding,
            inventoryLifecycleBinding: null,
            lowStockAcknowledgementBinding: null,
            cancellationToken,
            activeLeaseOnly: false,
            forceRenewal: false,
            activationGate);
    }

    /// <summary>
    /// The action string selects the inventory lifecycle binding; an unrecognised action becomes
    /// request_invalid.
    /// </summary>
    public Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2>
        AcquireInventoryOrderLifecycleAsync(
            HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
            string action,
            CancellationToken cancellationToken,
            IHybridEdgeOfflineCapabilityLeaseRetentionGate? activationGate = null)
    {
        HybridEdgePosInventoryOrderLifecycleLeaseBindingV2 binding;
        try
        {
            binding = HybridEdgePosInventoryOrderLifecycleLeaseBindingV2.Require(action);
        }
        catch (ArgumentOutOfRangeException)
        {
            return Task.FromResult(Rejected("offline_capability_lease_v2_request_invalid"));
        }

        return AcquireCoreAsync(
            request,
            HybridEdgePosCommandRegistryV2.Require(
                "inventory.order-stock-lifecycle",
                2,
                "pos-inventory-order-lifecycle-kernel-v2"),
            quantityBinding: null,
            binding,
            lowStockAcknowledgementBinding: null,
            cancellationToken,
            activeLeaseOnly: false,
            forceRenewal: false,
            activationGate);
    }

    /// <summary>
    /// Active-only variant of the inventory lifecycle acquisition: no Cloud call and no gate.
    /// </summary>
    public Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2>
        TryAcquireActiveInventoryOrderLifecycleAsync(
            HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
            string action,
            CancellationToken cancellationToken)
    {
        HybridEdgePosInventoryOrderLifecycleLeaseBindingV2 binding;
        try
        {
            binding = HybridEdgePosInventoryOrderLifecycleLeaseBindingV2.Require(action);
        }
        catch (ArgumentOutOfRangeException)
        {
            return Task.FromResult(Rejected("offline_capability_lease_v2_request_invalid"));
        }

        return AcquireCoreAsync(
            request,
            HybridEdgePosCommandRegistryV2.Require(
                "inventory.order-stock-lifecycle",
                2,
                "pos-inventory-order-lifecycle-kernel-v2"),
            quantityBinding: null,
            binding,
            lowStockAcknowledgementBinding: null,
            cancellationToken,
            activeLeaseOnly: true,
            forceRenewal: false,
            activationGate: null);
    }

    /// <summary>
    /// The action string selects the low-stock acknowledgement binding; this variant may call Cloud
    /// but takes no gate.
    /// </summary>
    public Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2>
        AcquireLowStockAcknowledgementAsync(
            HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
            string action,
            CancellationToken cancellationToken)
    {
        HybridEdgePosLowStockAcknowledgementLeaseBindingV1 binding;
        try
        {
            binding = HybridEdgePosLowStockAcknowledgementLeaseBindingV1.Require(action);
        }
        catch (ArgumentOutOfRangeException)
        {
            return Task.FromResult(Rejected("offline_capability_lease_v2_request_invalid"));
        }

        return AcquireCoreAsync(
            request,
            HybridEdgePosCommandRegistryV2.Require(
                "low-stock.acknowledgement",
                1,
                "low-stock-acknowledgement-kernel-v1"),
            quantityBinding: null,
            inventoryLifecycleBinding: null,
            binding,
            cancellationToken,
            activeLeaseOnly: false,
            forceRenewal: false,
            activationGate: null);
    }

    /// <summary>
    /// Active-only variant of the low-stock acknowledgement acquisition.
    /// </summary>
    public Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2>
        TryAcquireActiveLowStockAcknowledgementAsync(
            HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
            string action,
            CancellationToken cancellationToken)
    {
        HybridEdgePosLowStockAcknowledgementLeaseBindingV1 binding;
        try
        {
            binding = HybridEdgePosLowStockAcknowledgementLeaseBindingV1.Require(action);
        }
        catch (ArgumentOutOfRangeException)
        {
            return Task.FromResult(Rejected("offline_capability_lease_v2_request_invalid"));
        }

        return AcquireCoreAsync(
            request,
            HybridEdgePosCommandRegistryV2.Require(
                "low-stock.acknowledgement",
                1,
                "low-stock-acknowledgement-kernel-v1"),
            quantityBinding: null,
            inventoryLifecycleBinding: null,
            binding,
            cancellationToken,
            activeLeaseOnly: true,
            forceRenewal: false,
            activationGate: null);
    }

    /// <summary>
    /// Applies per-scope-key serialization and forwards every argument unchanged to
    /// AcquireCoreUncoalescedAsync. An unsupported descriptor skips the gate here and is rejected
    /// by the uncoalesced method's own validation.
    /// </summary>
    private async Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> AcquireCoreAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeOrderItemQuantityLeaseBindingV2? quantityBinding,
        HybridEdgePosInventoryOrderLifecycleLeaseBindingV2? inventoryLifecycleBinding,
        HybridEdgePosLowStockAcknowledgementLeaseBindingV1? lowStockAcknowledgementBinding,
        CancellationToken cancellationToken,
        bool activeLeaseOnly = false,
        bool forceRenewal = false,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate? activationGate = null)
    {
        // Preparation traffic for one registered scope key runs one at a time
        // across its read-through, cloud round trip, and slot persist so a burst
        // coalesces into one cloud call. Active-only reads (they ask nothing of
        // Cloud) and an ungated cash-shift lifecycle request stay concurrent.
        if (!activeLeaseOnly &&
            (activationGate is not null ||
             descriptor.CommandType != "cash-shift.lifecycle") &&
            TryRequireSupportedDescriptor(descriptor, out var registered))
        {
            // Descriptors that share an OfflineLeaseScopeKey share one gate, so they also wait for
            // each other.
            var gate = _cloudAcquisitionGates.GetOrAdd(
                registered.OfflineLeaseScopeKey,
                _ => new SemaphoreSlim(1, 1));
            // A waiter cancelled while queued throws before entering the try block, so it never
            // releases a gate it did not take.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await AcquireCoreUncoalescedAsync(
                        request,
                        registered,
                        quantityBinding,
                        inventoryLifecycleBinding,
                        lowStockAcknowledgementBinding,
                        cancellationToken,
                        activeLeaseOnly,
                        forceRenewal,
                        activationGate)
                    .ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        // The caller's descriptor is forwarded as given; the uncoalesced method resolves it
        // against the registry again.
        return await AcquireCoreUncoalescedAsync(
                request,
                descriptor,
                quantityBinding,
                inventoryLifecycleBinding,
                lowStockAcknowledgementBinding,
                cancellationToken,
                activeLeaseOnly,
                forceRenewal,
                activationGate)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Principal-path acquisition. It validates the request, hands managed-LAN requests off, builds
    /// the identity, and decides between reusing the stored lease and asking Cloud. An issued lease
    /// is persisted and read back before it is returned. Cancellation propagates from most awaited
    /// steps; store, clock and persist failures become Unavailable results.
    /// </summary>
    private async Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> AcquireCoreUncoalescedAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeOrderItemQuantityLeaseBindingV2? quantityBinding,
        HybridEdgePosInventoryOrderLifecycleLeaseBindingV2? inventoryLifecycleBinding,
        HybridEdgePosLowStockAcknowledgementLeaseBindingV1? lowStockAcknowledgementBinding,
        CancellationToken cancellationToken,
        bool activeLeaseOnly = false,
        bool forceRenewal = false,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate? activationGate = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Every binding must match its descriptor exactly in both directions. A quantity
        // descriptor without a quantity binding is invalid, and so is a quantity binding with any
        // other descriptor. The same holds for the inventory lifecycle and low-stock pairs. Asking
        // for active-only and forced renewal together is also invalid.
        if ((activeLeaseOnly && forceRenewal) ||
            !TryRequireSupportedDescriptor(descriptor, out var registeredDescriptor) ||
            request is null || request.CloudAuthority is null || request.PrincipalExpectation is null ||
            IsQuantityDescriptor(registeredDescriptor) != (quantityBinding is not null) ||
            IsInventoryOrderLifecycleDescriptor(registeredDescriptor) != (inventoryLifecycleBinding is not null) ||
            IsLowStockAcknowledgementDescriptor(registeredDescriptor) != (lowStockAcknowledgementBinding is not null) ||
            // A courier marker is only valid on the delivery lifecycle descriptor.
            (request.DeliveryCourier && !IsDeliveryLifecycleDescriptor(registeredDescriptor)))
        {
            return Rejected("offline_capability_lease_v2_request_invalid");
        }

        // Command evidence is accepted only for order-table descriptors. TryPrepare turns it into
        // the request that later selects the order-table Cloud call, and any failure there is
        // request_invalid.
        HybridEdgeOfflineCapabilityLeaseOrderTableRequestV2? orderTableRequest = null;
        var orderTableDescriptor =
            HybridEdgeOfflineCapabilityLeaseOrderTableEvidenceV2.IsOrderTableDescriptor(
                registeredDescriptor);
        if (request.CommandEvidence is not null)
        {
            if (!orderTableDescriptor ||
                !HybridEdgeOfflineCapabilityLeaseOrderTableEvidenceV2.TryPrepare(
                    request,
                    registeredDescriptor,
                    out orderTableRequest))
            {
                return Rejected("offline_capability_lease_v2_request_invalid");
            }
        }

        // A managed-LAN session id and a managed-LAN expectation must come together. Exactly one
        // of them gives binding_invalid; both send the request down the managed-LAN path, which
        // skips the principal-only steps below.
        if (request.CloudAuthority.ManagedLanSessionId is not null ||
            request.ManagedLanExpectation is not null)
        {
            return request.CloudAuthority.ManagedLanSessionId is null ||
                   request.ManagedLanExpectation is null
                ? Rejected(BindingInvalidReason)
                : await AcquireManagedLanAsync(
                        request,
                        registeredDescriptor,
                        quantityBinding,
                        inventoryLifecycleBinding,
                        lowStockAcknowledgementBinding,
                        cancellationToken,
                        activeLeaseOnly,
                        forceRenewal,
                        activationGate)
                    .ConfigureAwait(false);
        }

        var parsedPrincipal = HybridEdgePrincipalLeaseLocatorParser.TryLocate(
            request.CloudAuthority.PrincipalLease,
            request.PrincipalExpectation);
        if (!parsedPrincipal.IsLocated || parsedPrincipal.Locator is null)
        {
            return Rejected("offline_capability_lease_v2_principal_invalid");
        }

        var principal = parsedPrincipal.Locator;
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity;
        // The identity fixes which slot is read and what a Cloud scope must match. CreateIdentity
        // signalling bad input through these two exception types becomes binding_invalid.
        try
        {
            identity = CreateIdentity(
                principal,
                registeredDescriptor,
                quantityBinding,
                inventoryLifecycleBinding,
                lowStockAcknowledgementBinding,
                request.DeliveryCourier);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException)
        {
            return Rejected(BindingInvalidReason);
        }

        // The verifier is resolved before any state read or Cloud call, so a missing verifier
        // stops the request early with verification_unavailable.
        HybridEdgeOfflineCapabilityLeaseTokenVerifierV2 verifier;
        try
        {
            verifier = _tokenVerifierFactory()
                       ?? throw new InvalidOperationException(
                           "The V2 offline capability verifier is unavailable.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return Unavailable("offline_capability_lease_v2_verification_unavailable");
        }

        // For active-only requests the caller's TrustedRequestUtc is passed as a lower bound. A
        // store clock reading behind it makes the whole read unavailable.
        var stateRead = await TryReadActiveAsync(
                identity,
                principal,
                activeLeaseOnly ? request.TrustedRequestUtc : null,
                cancellationToken)
            .ConfigureAwait(false);
        if (!stateRead.IsAvailable)
        {
            return Unavailable(StateUnavailableReason);
        }
        // Forced renewal discards the stored lease. Every reuse check below then fails, and the
        // transient-failure fallback receives null.
        var active = forceRenewal ? null : stateRead.State;
        // Classifies the descriptor. Cash-shift covers cash-shift.lifecycle and
        // cash-movement.created, and the fence applies only to the three payment types that list
        // the fence bundle. Protected cash proof covers cash-movement.created plus fenced
        // payments. A payment.refunded descriptor without the fence bundle therefore needs no
        // fence, snapshot or signed read base.
        var isCashShift = IsCashShiftDescriptor(registeredDescriptor);
        var requiresCashFence = RequiresCashRegisterFence(registeredDescriptor);
        var requiresCashShiftSnapshot = isCashShift || requiresCashFence;
        var usesProtectedCashPaymentProof = registeredDescriptor.CommandType ==
            "cash-movement.created" ||
            (requiresCashFence && registeredDescriptor.CommandType is
                "payment.cash-created" or
                "payment.reversed" or
                "payment.refunded");
        // Foreground commands execute against the live Cloud aggregate. Cash
        // movement may additionally bind to its current open cash shift.
        var requiresFreshCashShiftSnapshot =
            requiresCashShiftSnapshot &&
            !usesProtectedCashPaymentProof &&
            !activeLeaseOnly;
        // The fence is read only when required and a stored lease exists; otherwise the result is
        // available with no state, so this step cannot fail for other descriptors.
        var activeCashFence = requiresCashFence && active is not null
            ? await TryReadActiveCashFenceAsync(identity, active, cancellationToken)
                .ConfigureAwait(false)
            : CashFenceReadResult.AvailableWithoutState;
        if (!activeCashFence.IsAvailable)
        {
            return Unavailable(StateUnavailableReason);
        }
        // Foreground non-proof cash requests require a Fresh snapshot; protected cash proof and
        // active-only requests accept any snapshot that verifies.
        PosCashShiftLifecycleSnapshotPayloadV1? exactActiveCashShiftSnapshot = null;
        if (requiresCashShiftSnapshot && active is not null)
        {
            exactActiveCashShiftSnapshot = await TryReadExactCashShiftSnapshotAsync(
                    active,
                    activeCashFence.State,
                    stateRead.TrustedNowUtc,
                    requireFresh: requiresFreshCashShiftSnapshot,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        // The snapshot check passes trivially when none is needed or no lease is stored. Otherwise
        // the snapshot must exist, show a single active shift and carry no untrusted movement
        // history.
        var activeCashShiftSnapshotAvailable = !requiresCashShiftSnapshot ||
            active is null ||
            (exactActiveCashShiftSnapshot is not null &&
             !exactActiveCashShiftSnapshot.HasMultipleActiveShifts &&
             !exactActiveCashShiftSnapshot.HasUntrustedCashMovementHistory);
        // The signed read base is compared only for protected cash proof and only once a usable
        // snapshot exists; a null result later counts as current.
        SignedCashReadBaseCheckV1? activeCashReadBase = null;
        if (usesProtectedCashPaymentProof &&
            activeCashShiftSnapshotAvailable &&
            active is not null &&
            exactActiveCashShiftSnapshot is not null)
        {
            activeCashReadBase = await HasNoNewerSignedCashReadBaseAsync(
                    active,
                    activeCashFence.State,
                    exactActiveCashShiftSnapshot,
                    stateRead.TrustedNowUtc,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        var activeCashReadBaseCurrent = activeCashReadBase?.IsCurrent ?? true;
        var activeStatePresent = stateRead.State is not null;
        var activeExactBinding = active is not null;
        // Active-only requests need the lease active now; all others need more than RenewalWindow
        // left, so a lease valid for one more minute is renewed instead of reused.
        var lifetimeOrRenewalWindowValid = active is not null && (activeLeaseOnly
            ? HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(
                active,
                stateRead.TrustedNowUtc)
            : active.ExpiresAtUtc - stateRead.TrustedNowUtc > RenewalWindow);
        var cashFencePresent = activeCashFence.State is not null;
        var activeCashFenceValid = !requiresCashFence || cashFencePresent;
        var activeProofCoreValid = activeStatePresent && activeExactBinding &&
            lifetimeOrRenewalWindowValid && activeCashFenceValid &&
            activeCashShiftSnapshotAvailable && activeCashReadBaseCurrent;
        // Parent authority is queried only after every local check passes. That is why null
        // reaches the miss log as not_evaluated.
        bool? activeParentAuthorityCurrent = null;
        if (activeProofCoreValid && active is not null)
        {
            activeParentAuthorityCurrent =
                await IsCurrentParentAuthorityAsync(active, cancellationToken)
                    .ConfigureAwait(false);
        }
        // Reuse needs an exact match: a stored lease, every local check, and a parent authority
        // that is confirmed current rather than merely not refuted.
        if (active is not null &&
            activeProofCoreValid &&
            activeParentAuthorityCurrent == true)
        {
            // Shift details from the signed read base are attached only for active-only protected
            // cash requests whose composed current shift was resolved; every other reuse returns
            // null here.
            var activeCashShiftState =
                activeLeaseOnly &&
                usesProtectedCashPaymentProof &&
                activeCashReadBaseCurrent &&
                activeCashFence.State is { } protectedCashFence &&
                activeCashReadBase?.CurrentShift is { } activeCurrentShift
                    ? new HybridEdgeAcquiredCashShiftStateV2(
                        active.LeaseId,
                        active.FencingEpoch,
                        protectedCashFence.EnvelopeSha256,
                        protectedCashFence.RegisterEpoch,
                        activeCurrentShift)
                    : null;
            return HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Acquired(
                active,
                activeLeaseOnly
                    ? "offline_capability_lease_v2_active_cached"
                    : "offline_capability_lease_v2_active",
                activeCashFence.State,
                activeCashShiftState);
        }
        // Every miss on the protected cash path is logged with the first failed stage; other
        // descriptors miss silently.
        if (usesProtectedCashPaymentProof)
        {
            LogProtectedCashActiveProofMiss(
                "regular",
                registeredDescriptor,
                activeStatePresent,
                activeExactBinding,
                lifetimeOrRenewalWindowValid,
                cashFencePresent,
                activeCashShiftSnapshotAvailable,
                activeCashReadBaseCurrent,
                activeParentAuthorityCurrent,
                activeLeaseOnly,
                forceRenewal);
        }
        // Active-only requests end here without Cloud traffic. Their demand is reported to the
        // governor so that foreground need can be taken into account.
        if (activeLeaseOnly)
        {
            NoteForegroundLeaseDemand(identity, principal, managedLanSessionId: null,
                request.DeliveryCourier);
            return Unavailable("offline_capability_lease_v2_active_unavailable");
        }

        // A warmup preparation first checks that a current parent authority
        // exists; without one it stops before any cloud issue or slot write.
        if (activationGate is not null &&
            !await CanActivateWarmupLeaseAsync(identity, cancellationToken).ConfigureAwait(false))
        {
            return Unavailable(ParentAuthorityNotCurrentReason);
        }

        // Any exception while preparing the Cloud call, including cancellation, is treated as
        // Cloud being unavailable and may be answered by a stored lease that is still active.
        HybridEdgeOfflineCapabilityLeaseCloudPreparation preparation;
        try
        {
            preparation = request.DeliveryCourier
                ? _cloudClient.PrepareDeliveryCourier(request.CloudAuthority)
                : _cloudClient.Prepare(request.CloudAuthority, registeredDescriptor);
        }
        catch (Exception)
        {
            return await UseActiveForTransientFailureAsync(
                    active,
                    identity,
                    requiresCashFence,
                    isCashShift,
                    Unavailable("offline_capability_cloud_v2_unavailable"),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        // A refused preparation is passed back as Rejected with its own reason and no fallback to
        // a stored lease.
        if (!preparation.IsPrepared || preparation.Authority is null)
        {
            return Rejected(preparation.Reason);
        }
        // The prepared authority must name the same local device as the principal lease; an
        // ordinal comparison makes case differences fail.
        if (!string.Equals(
                preparation.Authority.LocalDeviceId,
                principal.LocalDeviceId,
                StringComparison.Ordinal))
        {
            return Rejected(BindingInvalidReason);
        }

        // One cloud round trip per capability, cooling after a refusal.
        // Background calls spend this Bridge's budget. When the call is not
        // admitted, a still-valid stored lease may serve; otherwise fail closed.
        var leaseCallKey = HybridEdgeCapabilityLeaseCallKey.Create(
            identity,
            principal,
            managedLanSessionId: null,
            request.DeliveryCourier);
        // A non-null admission result is the answer in place of a Cloud call. It may still be
        // replaced by a stored lease that passes the fallback checks.
        var admission = AdmitCloudLeaseCall(leaseCallKey, identity);
        if (admission is not null)
        {
            return await UseActiveForTransientFailureAsync(
                    active,
                    identity,
                    requiresCashFence,
                    isCashShift,
                    admission,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        HybridEdgeOfflineCapabilityLeaseCloudResultV2 cloudResult;
        try
        {
            // Picks the Cloud request by the first binding present: order-table evidence, then
            // quantity, inventory lifecycle, low-stock acknowledgement, delivery courier, and
            // finally the plain descriptor request.
            cloudResult = orderTableRequest is not null
                ? await _cloudClient.RequestOrderTableLeaseAsync(
                        preparation.Authority,
                        orderTableRequest,
                        cancellationToken)
                    .ConfigureAwait(false)
                : quantityBinding is not null
                    ? await _cloudClient.RequestOrderItemQuantityLeaseAsync(
                            preparation.Authority,
                            quantityBinding.Direction,
                            cancellationToken)
                        .ConfigureAwait(false)
                : inventoryLifecycleBinding is not null
                    ? await _cloudClient.RequestInventoryOrderLifecycleLeaseAsync(
                            preparation.Authority,
                            inventoryLifecycleBinding.Action,
                            cancellationToken)
                        .ConfigureAwait(false)
                : lowStockAcknowledgementBinding is not null
                    ? await _cloudClient.RequestLowStockAcknowledgementLeaseAsync(
                            preparation.Authority,
                            lowStockAcknowledgementBinding.Action,
                            cancellationToken)
                        .ConfigureAwait(false)
                : request.DeliveryCourier
                    ? await _cloudClient.RequestDeliveryCourierLeaseAsync(
                            preparation.Authority,
                            cancellationToken)
                        .ConfigureAwait(false)
                : await _cloudClient.RequestLeaseAsync(
                        preparation.Authority,
                        registeredDescriptor,
                        cancellationToken)
                    .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return await UseActiveForTransientFailureAsync(
                    active,
                    identity,
                    requiresCashFence,
                    isCashShift,
                    Unavailable("offline_capability_cloud_v2_unavailable"),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // The outcome is recorded before the result is examined, so refusals and rate limits shape
        // admission for later calls even when this call falls back to a stored lease.
        RecordCloudLeaseOutcome(leaseCallKey, identity, principal, cloudResult);
        // Only Rejected and Unavailable may fall back to a stored lease. AuthorizationDenied and
        // RateLimited are not Issued either, so they reach MapCloudFailure directly with no
        // fallback.
        if (cloudResult.Kind is
            HybridEdgeOfflineCapabilityLeaseCloudResultKind.Rejected or
            HybridEdgeOfflineCapabilityLeaseCloudResultKind.Unavailable)
        {
            return await UseActiveForTransientFailureAsync(
                    active,
                    identity,
                    requiresCashFence,
                    isCashShift,
                    MapCloudFailure(cloudResult),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        if (cloudResult.Kind != HybridEdgeOfflineCapabilityLeaseCloudResultKind.Issued)
        {
            return MapCloudFailure(cloudResult);
        }
        // The response must be contract version 2 with a scope that matches the locator and
        // identity. That scope is then turned into the expectation the token is verified against.
        if (!TryCreateExpectation(cloudResult.Response, principal, identity,
                out var expectation) || cloudResult.Response is null)
        {
            return Rejected(BindingInvalidReason);
        }

        HybridEdgeOfflineCapabilityLeaseTokenVerificationResultV2 verification;
        try
        {
            verification = await verifier.VerifyAsync(
                    new HybridEdgeOfflineCapabilityLeaseTokenVerificationRequestV2(
                        cloudResult.Response.Token,
                        expectation),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return Unavailable("offline_capability_lease_v2_verification_unavailable");
        }
        if (!verification.IsVerified || verification.State is null)
        {
            return Rejected(verification.Reason);
        }

        HybridEdgeOfflineCapabilityLeaseStateV2 verifiedState;
        try
        {
            // The state is rebuilt from the raw token and scope and must equal the verifier's
            // state, which ties the returned scope to the signed token. A scope that Create
            // refuses is binding_invalid.
            verifiedState = HybridEdgeOfflineCapabilityLeaseStateV2.Create(
                cloudResult.Response.Token,
                cloudResult.Response.Scope);
        }
        catch (ArgumentException)
        {
            return Rejected(BindingInvalidReason);
        }
        if (verification.State != verifiedState ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.MatchesIdentity(
                verification.State,
                identity))
        {
            return Rejected(BindingInvalidReason);
        }
        // Artifact presence must agree with the descriptor. Cash-shift and fenced descriptors need
        // ExactArtifact, and only fenced descriptors also get a lifecycle snapshot. A
        // cash-movement.created answer must therefore carry ExactArtifact and no snapshot.
        if ((isCashShift || requiresCashFence) != (cloudResult.ExactArtifact is not null) ||
            (requiresCashFence) != (cloudResult.CashShiftLifecycleSnapshot is not null))
        {
            return Rejected(BindingInvalidReason);
        }
        // For cash-shift descriptors the exact artifact is itself the lifecycle snapshot. For
        // fenced payments the exact artifact is the fence, and the separate snapshot is what gets
        // persisted.
        var cashShiftArtifact = isCashShift
            ? cloudResult.ExactArtifact
            : cloudResult.CashShiftLifecycleSnapshot;

        // Hold the retention gate across validate -> persist -> readback to the
        // slot, so a warmup invalidation cannot interleave and tear it stale. The
        // cloud round trip - the slow part - stays outside.
        await using var activationReservation = activationGate is null
            ? null
            : await activationGate
                .ReserveAsync(
                    HybridEdgeOfflineCapabilityLeaseRetentionGateKey.From(identity),
                    cancellationToken)
                .ConfigureAwait(false);
        // The Activate handle is disposed when the method returns, after the readback checks
        // below.
        using var _retentionReadback = activationReservation?.Activate();
        if (activationGate is not null)
        {
            // The slot is re-read under the reservation so that a write made during the Cloud
            // round trip is seen before anything is overwritten.
            var reevaluated = await TryReadActiveAsync(
                    identity,
                    principal,
                    null,
                    cancellationToken)
                .ConfigureAwait(false);
            if (!reevaluated.IsAvailable)
            {
                return Unavailable(StateUnavailableReason);
            }
            // A changed slot discards this Cloud-issued lease and answers from the slot. The
            // recursive call is active-only, so AcquireCoreAsync does not wait on the scope
            // semaphore this call already holds, which SemaphoreSlim would not allow it to
            // re-enter.
            if (!SameActiveLease(reevaluated.State, stateRead.State))
            {
                // The slot changed while this fetch was outside the gate: keep
                // the slot and answer from it.
                return await AcquireCoreAsync(
                        request, registeredDescriptor, quantityBinding,
                        inventoryLifecycleBinding, lowStockAcknowledgementBinding,
                        cancellationToken, activeLeaseOnly: true)
                    .ConfigureAwait(false);
            }
            // Under a gate, the newly verified lease's parent must be current before it is
            // persisted; otherwise the failure is charged to the call key at the current_parent
            // stage.
            if (await IsCurrentParentAuthorityAsync(verification.State, cancellationToken)
                       .ConfigureAwait(false) != true)
            {
                RecordActivationVerificationFailure(
                    leaseCallKey,
                    verification.State.CommandType,
                    "current_parent");
                return Unavailable(StateReadbackInvalidReason);
            }
        }

        // The cash-shift artifact is saved to the bundle cache before the lease, so a saved fenced
        // or cash-shift lease can always find its snapshot on readback.
        if (cashShiftArtifact is not null &&
            !await TryPersistExactCashShiftArtifactAsync(
                    cashShiftArtifact,
                    principal.BusinessId,
                    principal.UserId,
                    principal.RoleVersion,
                    principal.LocalDeviceId,
                    cancellationToken)
                .ConfigureAwait(false))
        {
            return Unavailable("offline_capability_lease_v2_artifact_unavailable");
        }

        // The protected clock must reach the lease's window before it is saved. A lease issued
        // with a NotBefore slightly ahead of the clock is given a chance through the observer.
        if (!await TryActivateVerifiedLeaseClockAsync(
                    verification.State,
                    cancellationToken)
                .ConfigureAwait(false))
        {
            return Unavailable(StateUnavailableReason);
        }

        try
        {
            // The fence is built from the exact artifact plus the snapshot's register binding. The
            // null-forgiving operators rely on the artifact presence check above, which guarantees
            // both artifacts whenever a fence is required.
            var preparedCashFence = requiresCashFence
                ? await TryCreateExactCashFenceArtifactAsync(
                        cloudResult.ExactArtifact!,
                        cashShiftArtifact!,
                        verification.State,
                        cancellationToken)
                    .ConfigureAwait(false)
                : null;
            if (requiresCashFence && preparedCashFence is null)
            {
                return Unavailable("offline_capability_lease_v2_cash_fence_unavailable");
            }
            // The save method depends on what the lease carries: a fence, a quantity binding, or
            // neither.
            if (preparedCashFence is not null)
            {
                await _retentionService.SaveRenewedCashAsActiveAsync(
                        verification.State,
                        preparedCashFence,
                        identity,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            else if (quantityBinding is not null)
            {
                await _retentionService.SaveRenewedQuantityAsActiveAsync(
                        verification.State,
                        identity,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                await _retentionService.SaveRenewedAsActiveAsync(
                        verification.State,
                        identity,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            // The slot is read back through the store and must equal the verified state.
            // Permissions are compared element by element, since ImmutableArray equality alone
            // compares references.
            var readback = await _stateStore.LoadActiveAsync(
                    identity,
                    principal.ParentPrincipalLeaseId,
                    cancellationToken)
                .ConfigureAwait(false);
            if (readback is null || !LeaseStatesEqual(readback, verification.State))
            {
                RecordActivationVerificationFailure(
                    leaseCallKey,
                    verification.State.CommandType,
                    "saved_state");
                return Unavailable(StateReadbackInvalidReason);
            }

            // The slot only counts from the moment the clock reads inside its
            // window, so a slot that arrived already expired is no acquisition.
            var trustedAfterCloudUtc = await _protectedClock
                .GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
            // Trusted time must be strict UTC, and the saved lease must be active at that later
            // reading.
            if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(trustedAfterCloudUtc) ||
                !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(
                    readback,
                    trustedAfterCloudUtc))
            {
                RecordActivationVerificationFailure(
                    leaseCallKey,
                    verification.State.CommandType,
                    "active_lifetime");
                return Unavailable(StateReadbackInvalidReason);
            }

            HybridEdgeOfflineCashRegisterFenceStateV2? cashFence = null;
            // The stored fence must equal the prepared one, and the cached snapshot must still
            // name the same register sync id and epoch. Freshness is not required at this point.
            if (requiresCashFence)
            {
                cashFence = await _cashFenceStore.LoadActiveAsync(
                        identity,
                        readback,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (cashFence is null || cashFence != preparedCashFence)
                {
                    return Unavailable("offline_capability_lease_v2_cash_fence_unavailable");
                }
                if (!await HasExactCashShiftSnapshotAsync(
                        readback,
                        cashFence,
                        trustedAfterCloudUtc,
                        requireFresh: false,
                        cancellationToken)
                    .ConfigureAwait(false))
                {
                    return Unavailable("offline_capability_lease_v2_cash_shift_parent_mismatch");
                }
            }

            // A newly issued lease carries no composed cash shift; only active-only reuse attaches
            // one.
            return HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Acquired(
                readback,
                "offline_capability_lease_v2_acquired",
                cashFence,
                acquiredCashShift: null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return Unavailable(StateUnavailableReason);
        }
    }

    /// <summary>
    /// Managed-LAN acquisition. It follows the principal path with stricter binding: the request
    /// must satisfy IsExactManagedLanRequest, and the LAN window is checked three times on the
    /// trusted clock. A reused or issued lease must not outlive the LAN session, and a fenced
    /// register epoch must equal the LAN fencing epoch. Command evidence is not used on this path.
    /// </summary>
    private async Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> AcquireManagedLanAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeOrderItemQuantityLeaseBindingV2? quantityBinding,
        HybridEdgePosInventoryOrderLifecycleLeaseBindingV2? inventoryLifecycleBinding,
        HybridEdgePosLowStockAcknowledgementLeaseBindingV1? lowStockAcknowledgementBinding,
        CancellationToken cancellationToken,
        bool activeLeaseOnly,
        bool forceRenewal,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate? activationGate)
    {
        // Repeats the contradiction check because this method validates its own flags.
        if (activeLeaseOnly && forceRenewal)
        {
            return Rejected("offline_capability_lease_v2_request_invalid");
        }
        var authority = request.CloudAuthority;
        var principalExpectation = request.PrincipalExpectation;
        var managedLanExpectation = request.ManagedLanExpectation;
        // Checks non-empty ids, a LAN window of at most 24 hours, agreement between the principal
        // and LAN expectations, and that the descriptor is the registry's own instance.
        if (!IsExactManagedLanRequest(authority, principalExpectation,
                managedLanExpectation, descriptor))
        {
            return Rejected(BindingInvalidReason);
        }

        var parsedPrincipal = HybridEdgePrincipalLeaseLocatorParser.TryLocate(
            authority.PrincipalLease,
            principalExpectation);
        if (!parsedPrincipal.IsLocated || parsedPrincipal.Locator is null)
        {
            return Rejected("offline_capability_lease_v2_principal_invalid");
        }
        var principal = parsedPrincipal.Locator;

        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity;
        try
        {
            identity = CreateIdentity(
                principal,
                descriptor,
                quantityBinding,
                inventoryLifecycleBinding,
                lowStockAcknowledgementBinding,
                request.DeliveryCourier);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException)
        {
            return Rejected(BindingInvalidReason);
        }

        // The managed-LAN window is checked against the protected clock now,
        // again at the stored-state read and again after the cloud round trip,
        // so a just-expired managed-LAN credential cannot win an acquisition race.
        DateTimeOffset trustedNowUtc;
        try
        {
            trustedNowUtc = await _protectedClock.GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return Unavailable(StateUnavailableReason);
        }
        // A LAN session that has not started is rejected. One that has ended is rejected only when
        // its fencing epoch is not durable. For example, a session expiring at 12:00 with trusted
        // now 12:01 passes only with a durable epoch.
        if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(trustedNowUtc) ||
            managedLanExpectation.IssuedAtUtc > trustedNowUtc ||
            (trustedNowUtc >= managedLanExpectation.ExpiresAtUtc &&
             !HybridEdgeDurableWriterLifetimeV1.IsDurableEpoch(
                 managedLanExpectation.FencingEpoch)))
        {
            return Rejected(BindingInvalidReason);
        }

        var stateRead = await TryReadActiveAsync(
                identity,
                principal,
                existingTrustedNowUtc: null,
                cancellationToken)
            .ConfigureAwait(false);
        if (!stateRead.IsAvailable)
        {
            return Unavailable(StateUnavailableReason);
        }
        // The same window test is repeated with the store's trusted time, which may be later than
        // the first reading.
        if (managedLanExpectation.IssuedAtUtc > stateRead.TrustedNowUtc ||
            (stateRead.TrustedNowUtc >= managedLanExpectation.ExpiresAtUtc &&
             !HybridEdgeDurableWriterLifetimeV1.IsDurableEpoch(
                 managedLanExpectation.FencingEpoch)))
        {
            return Rejected(BindingInvalidReason);
        }
        // Exact reuse requires the stored lease to end no later than the LAN session. Forced
        // renewal skips reuse entirely.
        var exactActive = !forceRenewal && IsExactManagedLanActiveLease(
            stateRead.State,
            principal,
            identity,
            managedLanExpectation,
            stateRead.TrustedNowUtc);
        // An active-only request may also be served by a stored lease that
        // outlives the LAN session, as long as every other managed-LAN check
        // passes. Force renewal never takes this path.
        var pairedPathLease = !exactActive && activeLeaseOnly &&
            ManagedLanActiveLeaseMiss(
                stateRead.State,
                principal,
                identity,
                managedLanExpectation,
                stateRead.TrustedNowUtc,
                requireManagedLanBoundExpiry: false) is null;
        // Any stored lease accepted by either test becomes the candidate; every later cash and
        // parent check runs against it.
        var active = exactActive || pairedPathLease ? stateRead.State : null;
        var isCashShift = IsCashShiftDescriptor(descriptor);
        var requiresCashFence = RequiresCashRegisterFence(descriptor);
        var requiresCashShiftSnapshot = isCashShift || requiresCashFence;
        // Same classification as the principal path: cash-shift, fenced payment, and protected
        // cash proof.
        var usesProtectedCashPaymentProof = descriptor.CommandType ==
            "cash-movement.created" ||
            (requiresCashFence && descriptor.CommandType is
                "payment.cash-created" or
                "payment.reversed" or
                "payment.refunded");
        var requiresFreshCashShiftSnapshot =
            requiresCashShiftSnapshot &&
            !usesProtectedCashPaymentProof &&
            !activeLeaseOnly;
        var activeCashFence = requiresCashFence && active is not null
            ? await TryReadActiveCashFenceAsync(identity, active, cancellationToken)
                .ConfigureAwait(false)
            : CashFenceReadResult.AvailableWithoutState;
        if (!activeCashFence.IsAvailable)
        {
            return Unavailable(StateUnavailableReason);
        }
        PosCashShiftLifecycleSnapshotPayloadV1? exactActiveCashShiftSnapshot = null;
        if (requiresCashShiftSnapshot && active is not null)
        {
            exactActiveCashShiftSnapshot = await TryReadExactCashShiftSnapshotAsync(
                    active,
                    activeCashFence.State,
                    stateRead.TrustedNowUtc,
                    requireFresh: requiresFreshCashShiftSnapshot,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        var activeCashShiftSnapshotAvailable = !requiresCashShiftSnapshot ||
            active is null ||
            (exactActiveCashShiftSnapshot is not null &&
             !exactActiveCashShiftSnapshot.HasMultipleActiveShifts &&
             !exactActiveCashShiftSnapshot.HasUntrustedCashMovementHistory);
        SignedCashReadBaseCheckV1? activeCashReadBase = null;
        if (usesProtectedCashPaymentProof &&
            activeCashShiftSnapshotAvailable &&
            active is not null &&
            exactActiveCashShiftSnapshot is not null)
        {
            activeCashReadBase = await HasNoNewerSignedCashReadBaseAsync(
                    active,
                    activeCashFence.State,
                    exactActiveCashShiftSnapshot,
                    stateRead.TrustedNowUtc,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        var activeCashReadBaseCurrent = activeCashReadBase?.IsCurrent ?? true;
        var activeStatePresent = stateRead.State is not null;
        var activeExactBinding = active is not null;
        // Active-only requests accept the lifetime here without another IsActiveAt check. Both the
        // exact and the paired test already ended with IsActiveAt at the same trusted time.
        var lifetimeOrRenewalWindowValid = active is not null && (activeLeaseOnly ||
            active.ExpiresAtUtc - stateRead.TrustedNowUtc > RenewalWindow);
        var cashFencePresent = activeCashFence.State is not null;
        var activeCashFenceValid = !requiresCashFence || cashFencePresent;
        var activeProofCoreValid = activeStatePresent && activeExactBinding &&
            lifetimeOrRenewalWindowValid && activeCashFenceValid &&
            activeCashShiftSnapshotAvailable && activeCashReadBaseCurrent;
        bool? activeParentAuthorityCurrent = null;
        if (activeProofCoreValid && active is not null)
        {
            activeParentAuthorityCurrent =
                await IsCurrentParentAuthorityAsync(active, cancellationToken)
                    .ConfigureAwait(false);
        }
        if (active is not null &&
            activeProofCoreValid &&
            activeParentAuthorityCurrent == true)
        {
            var activeCashShiftState =
                activeLeaseOnly &&
                usesProtectedCashPaymentProof &&
                activeCashReadBaseCurrent &&
                activeCashFence.State is { } protectedCashFence &&
                activeCashReadBase?.CurrentShift is { } activeCurrentShift
                    ? new HybridEdgeAcquiredCashShiftStateV2(
                        active.LeaseId,
                        active.FencingEpoch,
                        protectedCashFence.EnvelopeSha256,
                        protectedCashFence.RegisterEpoch,
                        activeCurrentShift)
                    : null;
            // Three reasons tell apart a renewal-window reuse, an exact active-only reuse, and an
            // active-only reuse whose lease outlives the LAN session.
            return HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Acquired(
                active,
                activeLeaseOnly
                    ? pairedPathLease
                        ? "offline_capability_lease_v2_active_cached_outlives_lan_session"
                        : "offline_capability_lease_v2_active_cached"
                    : "offline_capability_lease_v2_active",
                activeCashFence.State,
                activeCashShiftState);
        }
        if (usesProtectedCashPaymentProof)
        {
            LogProtectedCashActiveProofMiss(
                "managed_lan",
                descriptor,
                activeStatePresent,
                activeExactBinding,
                lifetimeOrRenewalWindowValid,
                cashFencePresent,
                activeCashShiftSnapshotAvailable,
                activeCashReadBaseCurrent,
                activeParentAuthorityCurrent,
                activeLeaseOnly,
                forceRenewal);
        }
        if (activeLeaseOnly)
        {
            // Diagnostic only: which stage missed, so an intermittent field miss
            // names its cause. Logs only the command type and the failed stage,
            // never a lease id, token or user id.
            if (!usesProtectedCashPaymentProof)
            {
                // Names the first failed stage. With a candidate lease it checks fence, snapshot,
                // read base, then parent. With no stored state it reports only if a state file
                // exists. Otherwise it asks ManagedLanActiveLeaseMiss without the LAN-bound
                // expiry. A null result, meaning no state and no file, suppresses the log line.
                var failedCheck = active is not null
                    ? !activeCashFenceValid
                        ? "cash_fence"
                        : !activeCashShiftSnapshotAvailable
                            ? "cash_shift_snapshot"
                            : !activeCashReadBaseCurrent
                                ? "cash_read_base"
                                : activeParentAuthorityCurrent != true
                                    ? "parent_authority"
                                    : "unknown"
                    : stateRead.State is null
                        ? HasStoredLeaseFile(identity)
                            ? "stored_lease_not_current_for_principal"
                            : null
                        : ManagedLanActiveLeaseMiss(
                            stateRead.State,
                            principal,
                            identity,
                            managedLanExpectation,
                            stateRead.TrustedNowUtc,
                            requireManagedLanBoundExpiry: false) ?? "unknown";
                // The key joins device, command type and failed check with the unit separator, so
                // a field value cannot run into its neighbour and collide with another key.
                if (failedCheck is not null)
                {
                    // One INFO line per device, command and failure class per
                    // minute keeps the diagnosis without flooding the log.
                    var missKey = string.Concat(
                        principal.LocalDeviceId,
                        "\u001f",
                        descriptor.CommandType,
                        "\u001f",
                        failedCheck);
                    if (IsFirstManagedLanLeaseMissLogThisMinute(missKey))
                    {
                        _logger.LogInformation(
                            "Managed-LAN command admission found a stored capability lease but used none. CommandType={CommandType}, FailedCheck={FailedCheck}",
                            descriptor.CommandType,
                            failedCheck);
                    }
                }
            }
            // The managed-LAN session id is passed into the demand key, unlike the principal path,
            // which passes null.
            NoteForegroundLeaseDemand(
                identity,
                principal,
                authority.ManagedLanSessionId,
                request.DeliveryCourier);
            return Unavailable("offline_capability_lease_v2_active_unavailable");
        }

        // A warmup preparation first checks that a current parent authority
        // exists; without one it stops before any cloud issue or slot write.
        if (activationGate is not null &&
            !await CanActivateWarmupLeaseAsync(identity, cancellationToken).ConfigureAwait(false))
        {
            return Unavailable(ParentAuthorityNotCurrentReason);
        }

        HybridEdgeOfflineCapabilityLeaseCloudPreparation preparation;
        try
        {
            preparation = request.DeliveryCourier
                ? _cloudClient.PrepareDeliveryCourier(authority)
                : _cloudClient.Prepare(authority, descriptor);
        }
        catch (Exception)
        {
            return await UseManagedLanActiveForTransientFailureAsync(
                    active,
                    identity,
                    principal,
                    managedLanExpectation,
                    requiresCashFence,
                    isCashShift,
                    Unavailable("offline_capability_cloud_v2_unavailable"),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        // The prepared authority must echo the same session id, principal lease and local device
        // id; any difference is binding_invalid with no fallback.
        if (!preparation.IsPrepared || preparation.Authority is null ||
            preparation.Authority.ManagedLanSessionId != authority.ManagedLanSessionId ||
            !string.Equals(
                preparation.Authority.PrincipalLease,
                authority.PrincipalLease,
                StringComparison.Ordinal) ||
            !string.Equals(
                preparation.Authority.LocalDeviceId,
                principalExpectation.LocalDeviceId,
                StringComparison.Ordinal))
        {
            return Rejected(BindingInvalidReason);
        }

        // See the principal path: one cloud round trip per capability, cooling
        // after a refusal; background calls spend this Bridge's budget.
        var leaseCallKey = HybridEdgeCapabilityLeaseCallKey.Create(
            identity,
            principal,
            authority.ManagedLanSessionId,
            request.DeliveryCourier);
        // Admission uses a key that includes the managed-LAN session id. A refusal falls back only
        // to a stored lease that passes the exact managed-LAN test.
        var admission = AdmitCloudLeaseCall(leaseCallKey, identity);
        if (admission is not null)
        {
            return await UseManagedLanActiveForTransientFailureAsync(
                    active,
                    identity,
                    principal,
                    managedLanExpectation,
                    requiresCashFence,
                    isCashShift,
                    admission,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        HybridEdgeOfflineCapabilityLeaseCloudResultV2 cloudResult;
        try
        {
            // No order-table branch exists here, so the choice starts with the quantity binding
            // and falls through to the plain descriptor request.
            cloudResult = quantityBinding is not null
                ? await _cloudClient.RequestOrderItemQuantityLeaseAsync(
                        preparation.Authority,
                        quantityBinding.Direction,
                        cancellationToken)
                    .ConfigureAwait(false)
                : inventoryLifecycleBinding is not null
                    ? await _cloudClient.RequestInventoryOrderLifecycleLeaseAsync(
                            preparation.Authority,
                            inventoryLifecycleBinding.Action,
                            cancellationToken)
                        .ConfigureAwait(false)
                    : lowStockAcknowledgementBinding is not null
                        ? await _cloudClient.RequestLowStockAcknowledgementLeaseAsync(
                                preparation.Authority,
                                lowStockAcknowledgementBinding.Action,
                                cancellationToken)
                            .ConfigureAwait(false)
                    : request.DeliveryCourier
                        ? await _cloudClient.RequestDeliveryCourierLeaseAsync(
                                preparation.Authority,
                                cancellationToken)
                            .ConfigureAwait(false)
                    : await _cloudClient.RequestLeaseAsync(
                            preparation.Authority,
                            descriptor,
                            cancellationToken)
                        .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return await UseManagedLanActiveForTransientFailureAsync(
                    active,
                    identity,
                    principal,
                    managedLanExpectation,
                    requiresCashFence,
                    isCashShift,
                    Unavailable("offline_capability_cloud_v2_unavailable"),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        RecordCloudLeaseOutcome(leaseCallKey, identity, principal, cloudResult);
        if (cloudResult.Kind is
            HybridEdgeOfflineCapabilityLeaseCloudResultKind.Rejected or
            HybridEdgeOfflineCapabilityLeaseCloudResultKind.Unavailable)
        {
            return await UseManagedLanActiveForTransientFailureAsync(
                    active,
                    identity,
                    principal,
                    managedLanExpectation,
                    requiresCashFence,
                    isCashShift,
                    MapCloudFailure(cloudResult),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        if (cloudResult.Kind != HybridEdgeOfflineCapabilityLeaseCloudResultKind.Issued)
        {
            return MapCloudFailure(cloudResult);
        }
        // Besides the expectation checks, the Cloud scope must lie within the LAN window. With a
        // LAN session from 10:00 to 18:00, a scope starting at 09:59 or ending at 18:01 is
        // binding_invalid.
        if (!TryCreateExpectation(cloudResult.Response, principal, identity,
                out var expectation) || cloudResult.Response is null ||
            cloudResult.Response.Scope is null ||
            cloudResult.Response.Scope.IssuedAtUtc < managedLanExpectation.IssuedAtUtc ||
            cloudResult.Response.Scope.ExpiresAtUtc > managedLanExpectation.ExpiresAtUtc)
        {
            return Rejected(BindingInvalidReason);
        }

        HybridEdgeOfflineCapabilityLeaseTokenVerificationResultV2 verification;
        try
        {
            // Unlike the principal path, the verifier is resolved only now, after the Cloud call.
            // A missing verifier therefore discards an issued answer with
            // verification_unavailable.
            verification = await (_tokenVerifierFactory()
                    ?? throw new InvalidOperationException(
                        "The V2 offline capability verifier is unavailable."))
                .VerifyAsync(
                    new HybridEdgeOfflineCapabilityLeaseTokenVerificationRequestV2(
                        cloudResult.Response.Token,
                        expectation),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return Unavailable("offline_capability_lease_v2_verification_unavailable");
        }
        if (!verification.IsVerified || verification.State is null)
        {
            return Rejected(verification.Reason);
        }

        HybridEdgeOfflineCapabilityLeaseStateV2 verifiedState;
        try
        {
            verifiedState = HybridEdgeOfflineCapabilityLeaseStateV2.Create(
                cloudResult.Response.Token,
                cloudResult.Response.Scope);
        }
        catch (ArgumentException)
        {
            return Rejected(BindingInvalidReason);
        }
        if (verification.State != verifiedState ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.MatchesIdentity(
                verification.State,
                identity))
        {
            return Rejected(BindingInvalidReason);
        }
        // Artifact presence must match the descriptor, exactly as on the principal path.
        if ((isCashShift || requiresCashFence) != (cloudResult.ExactArtifact is not null) ||
            (requiresCashFence) != (cloudResult.CashShiftLifecycleSnapshot is not null))
        {
            return Rejected(BindingInvalidReason);
        }
        var cashShiftArtifact = isCashShift
            ? cloudResult.ExactArtifact
            : cloudResult.CashShiftLifecycleSnapshot;

        // Hold the retention gate across validate -> persist -> readback to the
        // slot (the cloud round trip stays outside): a warmup invalidation must
        // not land between the state write and the slot readback and tear it
        // stale.
        await using var activationReservation = activationGate is null
            ? null
            : await activationGate
                .ReserveAsync(
                    HybridEdgeOfflineCapabilityLeaseRetentionGateKey.From(identity),
                    cancellationToken)
                .ConfigureAwait(false);
        using var _retentionReadback = activationReservation?.Activate();
        if (activationGate is not null)
        {
            var reevaluated = await TryReadActiveAsync(
                    identity,
                    principal,
                    null,
                    cancellationToken)
                .ConfigureAwait(false);
            if (!reevaluated.IsAvailable)
            {
                return Unavailable(StateUnavailableReason);
            }
            // A slot change during the Cloud round trip is answered by an active-only call. That
            // call skips the scope semaphore still held by this call, and the new Cloud lease is
            // discarded.
            if (!SameActiveLease(reevaluated.State, stateRead.State))
            {
                // The slot changed while this fetch was outside the gate: keep
                // the slot and answer from it.
                return await AcquireCoreAsync(
                        request, descriptor, quantityBinding,
                        inventoryLifecycleBinding, lowStockAcknowledgementBinding,
                        cancellationToken, activeLeaseOnly: true)
                    .ConfigureAwait(false);
            }
            if (await IsCurrentParentAuthorityAsync(verification.State, cancellationToken)
                       .ConfigureAwait(false) != true)
            {
                RecordActivationVerificationFailure(
                    leaseCallKey,
                    verification.State.CommandType,
                    "current_parent");
                return Unavailable(StateReadbackInvalidReason);
            }
        }

        if (cashShiftArtifact is not null &&
            !await TryPersistExactCashShiftArtifactAsync(
                    cashShiftArtifact,
                    principal.BusinessId,
                    principal.UserId,
                    principal.RoleVersion,
                    principal.LocalDeviceId,
                    cancellationToken)
                .ConfigureAwait(false))
        {
            return Unavailable("offline_capability_lease_v2_artifact_unavailable");
        }

        if (!await TryActivateVerifiedLeaseClockAsync(
                    verification.State,
                    cancellationToken)
                .ConfigureAwait(false))
        {
            return Unavailable(StateUnavailableReason);
        }

        try
        {
            var preparedCashFence = requiresCashFence
                ? await TryCreateExactCashFenceArtifactAsync(
                        cloudResult.ExactArtifact!,
                        cashShiftArtifact!,
                        verification.State,
                        cancellationToken)
                    .ConfigureAwait(false)
                : null;
            if (requiresCashFence && preparedCashFence is null)
            {
                return Unavailable("offline_capability_lease_v2_cash_fence_unavailable");
            }
            if (preparedCashFence is not null)
            {
                await _retentionService.SaveRenewedCashAsActiveAsync(
                        verification.State,
                        preparedCashFence,
                        identity,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            else if (quantityBinding is not null)
            {
                await _retentionService.SaveRenewedQuantityAsActiveAsync(
                        verification.State,
                        identity,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                await _retentionService.SaveRenewedAsActiveAsync(
                        verification.State,
                        identity,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            var readback = await _stateStore.LoadActiveAsync(
                    identity,
                    principal.ParentPrincipalLeaseId,
                    cancellationToken)
                .ConfigureAwait(false);
            if (readback is null || !LeaseStatesEqual(readback, verification.State))
            {
                RecordActivationVerificationFailure(
                    leaseCallKey,
                    verification.State.CommandType,
                    "saved_state");
                return Unavailable(StateReadbackInvalidReason);
            }

            // The saved slot must still be an exact, active managed-LAN lease at
            // the trusted time read after the cloud round trip.
            var trustedAfterCloudUtc = await _protectedClock
                .GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
            // The saved slot must pass the exact managed-LAN test at the trusted time read after
            // the Cloud call, including the rule that it may not outlive the LAN session.
            if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(trustedAfterCloudUtc) ||
                !IsExactManagedLanActiveLease(
                    readback,
                    principal,
                    identity,
                    managedLanExpectation,
                    trustedAfterCloudUtc))
            {
                RecordActivationVerificationFailure(
                    leaseCallKey,
                    verification.State.CommandType,
                    "active_lifetime");
                return Unavailable(StateReadbackInvalidReason);
            }

            HybridEdgeOfflineCashRegisterFenceStateV2? cashFence = null;
            if (requiresCashFence)
            {
                cashFence = await _cashFenceStore.LoadActiveAsync(
                        identity,
                        readback,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (cashFence is null || cashFence != preparedCashFence)
                {
                    return Unavailable("offline_capability_lease_v2_cash_fence_unavailable");
                }
                // Besides matching the prepared fence and the snapshot, the fence's register epoch
                // must equal the LAN session's fencing epoch.
                if (cashFence.RegisterEpoch != managedLanExpectation.FencingEpoch ||
                    !await HasExactCashShiftSnapshotAsync(
                        readback,
                        cashFence,
                        trustedAfterCloudUtc,
                        requireFresh: false,
                        cancellationToken)
                    .ConfigureAwait(false))
                {
                    return Unavailable("offline_capability_lease_v2_cash_shift_parent_mismatch");
                }
            }
            return HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Acquired(
                readback,
                "offline_capability_lease_v2_acquired",
                cashFence,
                acquiredCashShift: null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return Unavailable(StateUnavailableReason);
        }
    }

    /// <summary>
    /// Returns true when the verified lease is active at trusted now. If its NotBefore lies ahead
    /// of the clock and the clock can observe verified time, the NotBefore is passed to the
    /// observer and the lease is re-tested at the time it returns. Any non-cancellation exception
    /// gives false.
    /// </summary>
    private async Task<bool> TryActivateVerifiedLeaseClockAsync(
        HybridEdgeOfflineCapabilityLeaseStateV2 state,
        CancellationToken cancellationToken)
    {
        try
        {
            var trustedNow = await _protectedClock.GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
            if (HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(state, trustedNow))
            {
                return true;
            }

            return state.NotBeforeUtc > trustedNow &&
                   _protectedClock is IHybridEdgeBundleClockVerifiedTimeObserver observer &&
                   HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(
                       state,
                       await observer.ObserveVerifiedUtcAsync(
                               state.NotBeforeUtc,
                               cancellationToken)
                           .ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Loads the stored lease together with the store's trusted time. The read counts as
    /// unavailable when either time is not strict UTC, when the store time is behind the supplied
    /// lower bound, or when a stored lease fails identity or principal continuity. A missing lease
    /// is still available. For example, a lower bound of 10:00:05 against a store reading of
    /// 10:00:03 is unavailable.
    /// </summary>
    private async Task<StateReadResult> TryReadActiveAsync(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        HybridEdgePrincipalLeaseLocator principal,
        DateTimeOffset? existingTrustedNowUtc,
        CancellationToken cancellationToken)
    {
        try
        {
            if (existingTrustedNowUtc is { } providedTrustedNowUtc &&
                !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(
                    providedTrustedNowUtc))
            {
                return StateReadResult.Unavailable;
            }

            var (state, trustedNowUtc) = await _stateStore.LoadActiveWithTrustedNowAsync(
                    identity,
                    principal.ParentPrincipalLeaseId,
                    cancellationToken,
                    principal)
                .ConfigureAwait(false);
            if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(trustedNowUtc) ||
                existingTrustedNowUtc is { } authenticatedTrustedNowUtc &&
                trustedNowUtc < authenticatedTrustedNowUtc)
            {
                return StateReadResult.Unavailable;
            }

            if (state is not null &&
                (!HybridEdgeOfflineCapabilityLeaseStateContractV2.MatchesIdentity(
                     state,
                     identity) ||
                 !HybridEdgeOfflineCapabilityPrincipalContinuity.Matches(
                     state,
                     principal)))
            {
                return StateReadResult.Unavailable;
            }

            return new StateReadResult(true, trustedNowUtc, state);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return StateReadResult.Unavailable;
        }
    }

    /// <summary>
    /// Replaces a Cloud or admission failure with the stored lease when that lease is still usable.
    /// The parent must be current and the lease active at a new trusted reading, not merely outside
    /// the renewal window. The fence must load when required, and the snapshot must match when a
    /// fence or the fifth flag asks for it. Callers pass isCashShift as that flag.
    /// </summary>
    private async Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2>
        UseActiveForTransientFailureAsync(
            HybridEdgeOfflineCapabilityLeaseStateV2? active,
            HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
            bool requiresCashFence,
            bool requiresFreshCashShiftSnapshot,
            HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 failure,
            CancellationToken cancellationToken)
    {
        if (active is null)
        {
            return failure;
        }

        try
        {
            if (!await IsCurrentParentAuthorityAsync(active, cancellationToken)
                    .ConfigureAwait(false))
            {
                return failure;
            }

            var trustedNowUtc = await _protectedClock.GetTrustedUtcNowAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(trustedNowUtc) ||
                !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(active, trustedNowUtc))
            {
                return failure;
            }

            HybridEdgeOfflineCashRegisterFenceStateV2? cashFence = null;
            if (requiresCashFence)
            {
                cashFence = await _cashFenceStore.LoadActiveAsync(
                        identity,
                        active,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (cashFence is null)
                {
                    return failure;
                }
            }

            // With a fence, the snapshot must name the fenced register. When the flag is set the
            // snapshot must also be Fresh, which is the only case here that requires freshness.
            if ((requiresCashFence || requiresFreshCashShiftSnapshot) &&
                !await HasExactCashShiftSnapshotAsync(
                        active,
                        cashFence,
                        trustedNowUtc,
                        requiresFreshCashShiftSnapshot,
                        cancellationToken)
                    .ConfigureAwait(false))
            {
                return failure;
            }

            // The distinct reason tells the caller the stored lease served because renewal did not
            // happen.
            return HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Acquired(
                active,
                "offline_capability_lease_v2_active_renewal_deferred",
                cashFence,
                acquiredCashShift: null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return failure;
        }
    }

    /// <summary>
    /// Managed-LAN version of the fallback. It requires the exact managed-LAN lease test at a new
    /// trusted time, and a fence whose register epoch equals the LAN fencing epoch.
    /// </summary>
    private async Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2>
        UseManagedLanActiveForTransientFailureAsync(
            HybridEdgeOfflineCapabilityLeaseStateV2? active,
            HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
            HybridEdgePrincipalLeaseLocator principal,
            HybridEdgeManagedLanAuthorizationExpectation managedLanExpectation,
            bool requiresCashFence,
            bool requiresFreshCashShiftSnapshot,
            HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 failure,
            CancellationToken cancellationToken)
    {
        if (active is null)
        {
            return failure;
        }

        try
        {
            if (!await IsCurrentParentAuthorityAsync(active, cancellationToken)
                    .ConfigureAwait(false))
            {
                return failure;
            }

            var trustedNowUtc = await _protectedClock.GetTrustedUtcNowAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            if (!IsExactManagedLanActiveLease(
                    active,
                    principal,
                    identity,
                    managedLanExpectation,
                    trustedNowUtc))
            {
                return failure;
            }

            HybridEdgeOfflineCashRegisterFenceStateV2? cashFence = null;
            if (requiresCashFence)
            {
                cashFence = await _cashFenceStore.LoadActiveAsync(
                        identity,
                        active,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (cashFence is null ||
                    cashFence.RegisterEpoch != managedLanExpectation.FencingEpoch)
                {
                    return failure;
                }
            }

            if ((requiresCashFence || requiresFreshCashShiftSnapshot) &&
                !await HasExactCashShiftSnapshotAsync(
                        active,
                        cashFence,
                        trustedNowUtc,
                        requiresFreshCashShiftSnapshot,
                        cancellationToken)
                    .ConfigureAwait(false))
            {
                return failure;
            }

            return HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Acquired(
                active,
                "offline_capability_lease_v2_active_renewal_deferred",
                cashFence,
                acquiredCashShift: null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return failure;
        }
    }

    /// <summary>
    /// Exact form of the managed-LAN test: the lease may not expire after the LAN session.
    /// </summary>
    private static bool IsExactManagedLanActiveLease(
        HybridEdgeOfflineCapabilityLeaseStateV2? active,
        HybridEdgePrincipalLeaseLocator principal,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        HybridEdgeManagedLanAuthorizationExpectation managedLanExpectation,
        DateTimeOffset trustedNowUtc)
    {
        return ManagedLanActiveLeaseMiss(
                   active,
                   principal,
                   identity,
                   managedLanExpectation,
                   trustedNowUtc,
                   requireManagedLanBoundExpiry: true) is null;
    }

    /// <summary>
    /// Rate-limits miss logging per key by monotonic tick count. Returns false while the last log
    /// for the key is under 60,000 ms old; otherwise it records now and returns true. The table is
    /// cleared once it holds 4096 keys.
    /// </summary>
    private bool IsFirstManagedLanLeaseMissLogThisMinute(string key)
    {
        var now = Environment.TickCount64;
        if (_managedLanLeaseMissLoggedAt.TryGetValue(key, out var lastLoggedAt) &&
            now - lastLoggedAt < ManagedLanLeaseMissLogIntervalMs)
        {
            return false;
        }

        if (_managedLanLeaseMissLoggedAt.Count >= MaximumManagedLanLeaseMissLogKeys)
        {
            _managedLanLeaseMissLoggedAt.Clear();
        }

        _managedLanLeaseMissLoggedAt[key] = now;
        return true;
    }

    /// <summary>
    /// Diagnostic only: tells a missing slot apart from a slot that exists but was not accepted for
    /// this principal. Non-fatal IO or path failures count as no file.
    /// </summary>
    private bool HasStoredLeaseFile(HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity)
    {
        try
        {
            return System.IO.File.Exists(_stateStore.GetStatePath(identity));
        }
        catch (Exception exception) when (!BridgeTrayFaults.IsFatal(exception))
        {
            return false;
        }
    }

    // Diagnostic twin of the acquisition predicates: names the first stage that
    // misses, by code only, so the managed-LAN command path can say which of its
    // checks failed. One name per miss (no detail strings, no lease data) keeps
    // the line safe to log.
    private static string? ManagedLanActiveLeaseMiss(
        HybridEdgeOfflineCapabilityLeaseStateV2? active,
        HybridEdgePrincipalLeaseLocator principal,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        HybridEdgeManagedLanAuthorizationExpectation managedLanExpectation,
        DateTimeOffset trustedNowUtc,
        bool requireManagedLanBoundExpiry)
    {
        // Checks run in a fixed order, and the first failure names the result: presence, clock,
        // identity, principal continuity, LAN-bound expiry, LAN start, LAN or principal expiry,
        // then activity.
        if (active is null)
        {
            return "no_stored_lease";
        }
        if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(trustedNowUtc))
        {
            return "clock";
        }
        if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.MatchesIdentity(active, identity))
        {
            return "identity";
        }
        if (!HybridEdgeOfflineCapabilityPrincipalContinuity.Matches(active, principal))
        {
            return "principal_continuity";
        }
        // Applied only in exact mode. A lease ending at 18:30 against a LAN session ending at
        // 18:00 misses as outlives_lan_session; the paired path skips this check.
        if (requireManagedLanBoundExpiry && active.ExpiresAtUtc > managedLanExpectation.ExpiresAtUtc)
        {
            return "outlives_lan_session";
        }
        if (managedLanExpectation.IssuedAtUtc > trustedNowUtc)
        {
            return "lan_session_not_started";
        }
        // An ended LAN session or principal lease is tolerated only when both the lease's parent
        // authority and the LAN fencing epoch are durable; if either is not, the miss is named.
        if ((trustedNowUtc >= managedLanExpectation.ExpiresAtUtc ||
             trustedNowUtc >= principal.ExpiresAtUtc) &&
            (!HybridEdgeDurableWriterLifetimeV1.IsDurableParent(active.ParentBranchAuthority) ||
             !HybridEdgeDurableWriterLifetimeV1.IsDurableEpoch(managedLanExpectation.FencingEpoch)))
        {
            return "lan_session_or_principal_expired";
        }
        // Null means every check passed and the lease is active at the given trusted time.
        return HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(active, trustedNowUtc)
            ? null
            : "lease_not_active";
    }

    /// <summary>
    /// Warmup precondition. Any non-null current parent for the identity's business, branch and
    /// cloud device passes, since no issued lease exists yet to compare against. Reader failures
    /// other than cancellation give false.
    /// </summary>
    private async Task<bool> CanActivateWarmupLeaseAsync(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _currentParentAuthorityReader.ReadCurrentAsync(
                    identity.BusinessId,
                    identity.BranchId,
                    identity.CloudDeviceId,
                    cancellationToken)
                .ConfigureAwait(false) is not null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// True when the lease's parent binding is accepted against the current parent authority for
    /// its business, branch and bridge device. With simple trust active, a same-tenant parent also
    /// passes. A null current authority or a reader failure gives false.
    /// </summary>
    public async Task<bool> IsCurrentParentAuthorityAsync(
        HybridEdgeOfflineCapabilityLeaseStateV2 active,
        CancellationToken cancellationToken)
    {
        try
        {
            var current = await _currentParentAuthorityReader.ReadCurrentAsync(
                    active.BusinessId,
                    active.BranchId,
                    active.CloudBridgeDeviceId,
                    cancellationToken)
                .ConfigureAwait(false);
            return ParentAuthorityMatchesCurrent(
                       current,
                       active.ParentBranchAuthority,
                       active.BusinessId,
                       active.BranchId,
                       active.CloudBridgeDeviceId) ||
                   ((_simpleTrust?.IsActive) == true &&
                    IsSameTenantCurrentParent(current, active));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Logs one line per protected cash miss, holding booleans and the name of the first failed
    /// stage in a fixed order. Only the path label and the command type are text; no lease or user
    /// data is written.
    /// </summary>
    private void LogProtectedCashActiveProofMiss(
        string path,
        HybridEdgePosCommandDescriptorV2 descriptor,
        bool statePresent,
        bool activeExactBinding,
        bool lifetimeOrRenewalWindowValid,
        bool cashFencePresent,
        bool exactCashShiftSnapshotAvailable,
        bool signedCashReadBaseCurrent,
        bool? parentAuthorityCurrent,
        bool activeLeaseOnly,
        bool forceRenewal)
    {
        var firstFailedStage = !statePresent
            ? "state"
            : !activeExactBinding
                ? "active_binding"
                : !lifetimeOrRenewalWindowValid
                    ? "lifetime_or_renewal_window"
                    : !cashFencePresent
                        ? "cash_fence"
                        : !exactCashShiftSnapshotAvailable
                            ? "exact_cash_shift_snapshot"
                            : !signedCashReadBaseCurrent
                                ? "signed_cash_read_base"
                                : parentAuthorityCurrent != true
                                    ? "parent_authority"
                                    : "unknown";
        var parentAuthorityOutcome = parentAuthorityCurrent switch
        {
            true => "matched",
            false => "mismatch",
            null => "not_evaluated"
        };

        _logger.LogInformation(
            "Protected cash active-proof miss. Path={Path}, CommandType={CommandType}, StatePresent={StatePresent}, ActiveExactBinding={ActiveExactBinding}, LifetimeOrRenewalWindowValid={LifetimeOrRenewalWindowValid}, CashFencePresent={CashFencePresent}, ExactCashShiftSnapshotAvailable={ExactCashShiftSnapshotAvailable}, SignedCashReadBaseCurrent={SignedCashReadBaseCurrent}, ParentAuthorityOutcome={ParentAuthorityOutcome}, FirstFailedStage={FirstFailedStage}, ActiveLeaseOnly={ActiveLeaseOnly}, ForceRenewal={ForceRenewal}",
            path,
            descriptor.CommandType,
            statePresent,
            activeExactBinding,
            lifetimeOrRenewalWindowValid,
            cashFencePresent,
            exactCashShiftSnapshotAvailable,
            signedCashReadBaseCurrent,
            parentAuthorityOutcome,
            firstFailedStage,
            activeLeaseOnly,
            forceRenewal);
    }

    /// <summary>
    /// Same-tenant test used only under simple trust. The current observation must name the lease's
    /// business, branch and bridge device, and the command journal must classify the lease's parent
    /// as the same tenant.
    /// </summary>
    internal static bool IsSameTenantCurrentParent(
        HybridEdgeOfflineCapabilityCurrentParentAuthorityV2? current,
        HybridEdgeOfflineCapabilityLeaseStateV2 active)
    {
        return current is { } observation &&
               observation.BusinessId == active.BusinessId &&
               observation.BranchId == active.BranchId &&
               observation.CloudBridgeDeviceId == active.CloudBridgeDeviceId &&
               HybridEdgeCommandJournalV2Store.IsSameTenantParent(
                   active.ParentBranchAuthority,
                   active.BusinessId,
                   active.BranchId is { } branchId
                       ? branchId
                       : null);
    }

    /// <summary>
    /// Exact test. The observation must name the same business, branch and bridge device, and the
    /// relation helper must accept the stored parent binding against the observation's authority
    /// id, epoch, digest, contract version and expiry.
    /// </summary>
    internal static bool ParentAuthorityMatchesCurrent(
        HybridEdgeOfflineCapabilityCurrentParentAuthorityV2? current,
        HybridEdgeOfflineCapabilityParentAuthorityBindingV2 parent,
        int businessId,
        int? branchId,
        Guid cloudBridgeDeviceId)
    {
        return current is { } observation &&
               observation.BusinessId == businessId &&
               observation.BranchId == branchId &&
               observation.CloudBridgeDeviceId == cloudBridgeDeviceId &&
               HybridEdgeBridgeParentAuthorityLeaseRelationHelperV2.IsAccepted(
                   HybridEdgeBridgeParentAuthorityLeaseRelationHelperV2.Classify(
                       parent,
                       observation.BusinessId,
                       observation.BranchId,
                       observation.CloudBridgeDeviceId,
                       observation.AuthorityId,
                       observation.AuthorityEpoch,
                       observation.AuthorityDigestSha256,
                       observation.AuthorityContractVersion,
                       observation.ExpiresAtUtc));
    }

    /// <summary>
    /// Builds the slot identity from the locator. Branch is always null, and the user scope is the
    /// SHA-256 of the user id. The delivery-courier flag takes precedence and uses the courier
    /// permission set. Otherwise the first binding present supplies its binding or required
    /// permissions, and with none the descriptor supplies them.
    /// </summary>
    private static HybridEdgeOfflineCapabilityLeaseStateIdentityV2 CreateIdentity(
        HybridEdgePrincipalLeaseLocator locator,
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeOrderItemQuantityLeaseBindingV2? quantityBinding = null,
        HybridEdgePosInventoryOrderLifecycleLeaseBindingV2? inventoryLifecycleBinding = null,
        HybridEdgePosLowStockAcknowledgementLeaseBindingV1? lowStockAcknowledgementBinding = null,
        bool deliveryCourier = false) =>
        !deliveryCourier
            ? quantityBinding is not null
                ? HybridEdgeOfflineCapabilityLeaseStateIdentityV2.FromDescriptor(
                    descriptor,
                    quantityBinding,
                    locator.BusinessId,
                    branchId: null,
                    locator.NodeId,
                    locator.LocalDeviceId,
                    locator.CloudBridgeDeviceId,
                    locator.BridgeTokenId,
                    locator.UserId,
                    EdgeUserScopeV1.ComputeSha256(locator.UserId),
                    locator.RoleVersion)
                : inventoryLifecycleBinding is not null
                    ? HybridEdgeOfflineCapabilityLeaseStateIdentityV2.FromDescriptor(
                        descriptor,
                        inventoryLifecycleBinding.RequiredUserPermissions,
                        locator.BusinessId,
                        branchId: null,
                        locator.NodeId,
                        locator.LocalDeviceId,
                        locator.CloudBridgeDeviceId,
                        locator.BridgeTokenId,
                        locator.UserId,
                        EdgeUserScopeV1.ComputeSha256(locator.UserId),
                        locator.RoleVersion)
                : lowStockAcknowledgementBinding is not null
                    ? HybridEdgeOfflineCapabilityLeaseStateIdentityV2.FromDescriptor(
                        descriptor,
                        lowStockAcknowledgementBinding.RequiredUserPermissions,
                        locator.BusinessId,
                        branchId: null,
                        locator.NodeId,
                        locator.LocalDeviceId,
                        locator.CloudBridgeDeviceId,
                        locator.BridgeTokenId,
                        locator.UserId,
                        EdgeUserScopeV1.ComputeSha256(locator.UserId),
                        locator.RoleVersion)
                : HybridEdgeOfflineCapabilityLeaseStateIdentityV2.FromDescriptor(
                    descriptor,
                    locator.BusinessId,
                    branchId: null,
                    locator.NodeId,
                    locator.LocalDeviceId,
                    locator.CloudBridgeDeviceId,
                    locator.BridgeTokenId,
                    locator.UserId,
                    EdgeUserScopeV1.ComputeSha256(locator.UserId),
                    locator.RoleVersion)
            : HybridEdgeOfflineCapabilityLeaseStateIdentityV2.FromDescriptor(
                descriptor,
                HybridEdgePosDeliveryCourierLeaseV1.RequiredUserPermissions,
                locator.BusinessId,
                branchId: null,
                locator.NodeId,
                locator.LocalDeviceId,
                locator.CloudBridgeDeviceId,
                locator.BridgeTokenId,
                locator.UserId,
                EdgeUserScopeV1.ComputeSha256(locator.UserId),
                locator.RoleVersion);

    /// <summary>
    /// Produces the token expectation from a Cloud response. It requires contract version 2, a
    /// scope, and a scope that matches locator and identity. A scope that FromScope refuses leaves
    /// the expectation null and returns false.
    /// </summary>
    private static bool TryCreateExpectation(
        HybridEdgeOfflineCapabilityLeaseResponseV2? response,
        HybridEdgePrincipalLeaseLocator locator,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        out HybridEdgeOfflineCapabilityLeaseTokenExpectationV2? expectation)
    {
        expectation = null;
        if (response is not { ContractVersion: 2 } ||
            response.Scope is not { } scope ||
            !ScopeMatchesLocatorAndIdentity(scope, locator, identity))
        {
            return false;
        }

        try
        {
            expectation = HybridEdgeOfflineCapabilityLeaseTokenExpectationV2
                .FromScope(scope);
            return true;
        }
        catch (ArgumentException)
        {
            expectation = null;
            return false;
        }
    }

    /// <summary>
    /// A scope must pass contract validation and then match the locator and identity field by
    /// field. Hashes use fixed-time comparison and permissions use ordinal sequence equality. The
    /// scope must also lie within the principal lease's window and not exceed MaximumLifetime; a
    /// scope from 10:00 to 10:30 under a principal lease ending 10:20 fails.
    /// </summary>
    private static bool ScopeMatchesLocatorAndIdentity(
        HybridEdgeOfflineCapabilityLeaseScopeV2 scope,
        HybridEdgePrincipalLeaseLocator locator,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity)
    {
        try
        {
            HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateScope(scope);
        }
        catch (ArgumentException)
        {
            return false;
        }

        return scope.BusinessId == locator.BusinessId &&
               scope.BusinessId == identity.BusinessId &&
               scope.BranchId is null &&
               scope.CloudBridgeDeviceId == locator.CloudBridgeDeviceId &&
               scope.BridgeTokenId == locator.BridgeTokenId &&
               scope.UserId == locator.UserId &&
               scope.RoleVersion == locator.RoleVersion &&
               scope.ParentPrincipalLeaseId == locator.ParentPrincipalLeaseId &&
               string.Equals(scope.NodeId, locator.NodeId, StringComparison.Ordinal) &&
               string.Equals(scope.LocalDeviceId, locator.LocalDeviceId, StringComparison.Ordinal) &&
               HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                   scope.UserScopeSha256,
                   identity.UserScopeSha256) &&
               scope.RequiredUserPermissions.SequenceEqual(
                   identity.RequiredUserPermissions,
                   StringComparer.Ordinal) &&
               HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                   scope.RequiredUserPermissionsSha256,
                   identity.RequiredUserPermissionsSha256) &&
               scope.IssuedAtUtc >= locator.IssuedAtUtc &&
               scope.ExpiresAtUtc <= locator.ExpiresAtUtc &&
               scope.ExpiresAtUtc - scope.IssuedAtUtc <=
               HybridEdgeOfflineCapabilityLeaseStateContractV2.MaximumLifetime;
    }

    /// <summary>
    /// Static shape check for a managed-LAN request. Ids must be non-empty and positive, and times
    /// strict UTC with the LAN window at most 24 hours. The local device id must already be in
    /// normalized form and equal across principal, authority and LAN. Principal and LAN must agree
    /// on business, user, role version and node.
    /// </summary>
    private static bool IsExactManagedLanRequest(
        HybridEdgeOfflineCapabilityLeaseCloudAuthority authority,
        HybridEdgePrincipalLeaseLocatorExpectation principal,
        HybridEdgeManagedLanAuthorizationExpectation? managedLan,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        if (authority.ManagedLanSessionId is not { } sessionId ||
            sessionId == Guid.Empty ||
            string.IsNullOrWhiteSpace(authority.PrincipalLease) ||
            managedLan is null ||
            managedLan.SessionId != sessionId ||
            managedLan.BusinessId <= 0 ||
            managedLan.UserId == Guid.Empty ||
            managedLan.RoleVersion <= 0 ||
            managedLan.FencingEpoch <= 0 ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(managedLan.IssuedAtUtc) ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(managedLan.ExpiresAtUtc) ||
            managedLan.IssuedAtUtc >= managedLan.ExpiresAtUtc ||
            managedLan.ExpiresAtUtc - managedLan.IssuedAtUtc > TimeSpan.FromHours(24) ||
            principal.CloudBridgeDeviceId == Guid.Empty ||
            principal.BusinessId <= 0 ||
            principal.UserId == Guid.Empty ||
            principal.RoleVersion <= 0 ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(
                principal.ExpiresAtUtc) ||
            string.IsNullOrWhiteSpace(principal.NodeId) ||
            !HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(
                principal.LocalDeviceId,
                out var localDeviceId) ||
            !string.Equals(principal.LocalDeviceId, localDeviceId, StringComparison.Ordinal) ||
            !string.Equals(authority.LocalDeviceId, localDeviceId, StringComparison.Ordinal) ||
            principal.BusinessId != managedLan.BusinessId ||
            principal.UserId != managedLan.UserId ||
            principal.RoleVersion != managedLan.RoleVersion ||
            !string.Equals(principal.NodeId, managedLan.NodeId, StringComparison.Ordinal) ||
            !string.Equals(
                localDeviceId,
                managedLan.LocalDeviceId,
                StringComparison.Ordinal))
        {
            return false;
        }

        // The registry's instance itself must be passed, checked by reference, which is stricter
        // than the equality used in TryRequireSupportedDescriptor.
        return TryRequireSupportedDescriptor(descriptor, out var registered) &&
               ReferenceEquals(registered, descriptor);
    }

    /// <summary>
    /// Fixed descriptor used by AcquireOrderItemAddAsync.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2 ItemAddDescriptor() =>
        HybridEdgePosCommandRegistryV2.Require(
            "order.item-added",
            1,
            "pos-kernel-v13");

    /// <summary>
    /// These predicates compare only the command type, with ordinal comparison, so a contract or
    /// engine version does not affect them.
    /// </summary>
    private static bool IsQuantityDescriptor(HybridEdgePosCommandDescriptorV2 descriptor) =>
        string.Equals(
            descriptor.CommandType,
            "order.item-quantity-updated",
            StringComparison.Ordinal);

    private static bool IsInventoryOrderLifecycleDescriptor(
        HybridEdgePosCommandDescriptorV2 descriptor) =>
        string.Equals(
            descriptor.CommandType,
            "inventory.order-stock-lifecycle",
            StringComparison.Ordinal);

    private static bool IsDeliveryLifecycleDescriptor(
        HybridEdgePosCommandDescriptorV2 descriptor) =>
        string.Equals(
            descriptor.CommandType,
            "delivery.lifecycle",
            StringComparison.Ordinal);

    private static bool IsLowStockAcknowledgementDescriptor(
        HybridEdgePosCommandDescriptorV2 descriptor) =>
        string.Equals(
            descriptor.CommandType,
            "low-stock.acknowledgement",
            StringComparison.Ordinal);

    /// <summary>
    /// Resolves the registry's own descriptor for the caller's contract. Only an offline-admitted
    /// descriptor with a lease scope is supported; an unknown contract gives false.
    /// </summary>
    private static bool TryRequireSupportedDescriptor(
        HybridEdgePosCommandDescriptorV2? descriptor,
        out HybridEdgePosCommandDescriptorV2 registered)
    {
        registered = null!;
        if (descriptor is null)
        {
            return false;
        }
        try
        {
            registered = HybridEdgePosCommandRegistryV2.Require(
                descriptor.CommandType,
                descriptor.CommandContractVersion,
                descriptor.EngineVersion);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException)
        {
            return false;
        }
        // Even when the registry knows the contract, the descriptor must allow offline admission,
        // carry a non-empty lease scope key and compare equal to the caller's descriptor.
        return registered.OfflineAdmissionEnabled
            && !string.IsNullOrEmpty(registered.OfflineLeaseScopeKey)
            && registered == descriptor;
    }

    /// <summary>
    /// Both lifecycle and cash movement count as cash-shift descriptors; each needs an exact
    /// lifecycle snapshot artifact from Cloud.
    /// </summary>
    internal static bool IsCashShiftDescriptor(HybridEdgePosCommandDescriptorV2 descriptor) =>
        descriptor.CommandType is "cash-shift.lifecycle" or
            "cash-movement.created";

    /// <summary>
    /// The pattern binds tighter than &amp;&amp;, so this reads as "one of the three payment types,
    /// and the descriptor lists the fence bundle"; a payment type without that bundle needs no
    /// fence.
    /// </summary>
    internal static bool RequiresCashRegisterFence(
        HybridEdgePosCommandDescriptorV2 descriptor) =>
        descriptor.CommandType is
            "payment.cash-created" or
            "payment.reversed" or
            "payment.refunded" &&
        descriptor.RequiredBundleTypes.Contains(
            "pos-cash-register-fence-v2",
            StringComparer.Ordinal);

    /// <summary>
    /// Wraps the fence store read. The listed exception types become an unavailable result;
    /// cancellation and any other exception type propagate to the caller.
    /// </summary>
    private async Task<CashFenceReadResult> TryReadActiveCashFenceAsync(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        CancellationToken cancellationToken)
    {
        try
        {
            return new CashFenceReadResult(
                true,
                await _cashFenceStore.LoadActiveAsync(identity, lease, cancellationToken)
                    .ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or
                InvalidOperationException or CryptographicException or IOException or
                UnauthorizedAccessException)
        {
            return CashFenceReadResult.Unavailable;
        }
    }

    /// <summary>
    /// Verifies the Cloud fence envelope at trusted time against the lease's business, branch, user
    /// scope and role version. It takes the register sync id and epoch from the cash-shift snapshot
    /// and builds the fence state from both. Listed failures and a non-UTC clock give null, and the
    /// response buffer is zeroed afterwards.
    /// </summary>
    private async Task<HybridEdgeOfflineCashRegisterFenceStateV2?> TryCreateExactCashFenceArtifactAsync(
        EdgeBundleEnvelopeV1 envelope,
        EdgeBundleEnvelopeV1 cashShiftLifecycleSnapshot,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        CancellationToken cancellationToken)
    {
        var responseBody = Array.Empty<byte>();
        try
        {
            var trustedNowUtc = await _protectedClock.GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
            if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(trustedNowUtc))
            {
                return null;
            }

            responseBody = envelope.GetCanonicalResponseJsonUtf8();
            var verification = _bundleVerifier.VerifyAt(
                responseBody,
                new HybridEdgeBundleVerificationContext(
                    "pos-cash-register-fence-v2",
                    lease.BusinessId,
                    lease.BranchId is { } fenceBranchId ? fenceBranchId : null,
                    lease.UserScopeSha256,
                    lease.RoleVersion,
                    PosCashRegisterFencePayloadV2.MaximumLifetime,
                    PosCashRegisterFencePayloadV2.MaximumLifetime),
                trustedNowUtc);
            var parent = RequireExactCashShiftParent(cashShiftLifecycleSnapshot, lease);
            return HybridEdgeOfflineCashRegisterFenceStateV2.CreateVerified(
                lease,
                verification,
                parent.RegisterSyncId,
                parent.RegisterEpoch);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or
                InvalidOperationException or CryptographicException or JsonException or
                IOException or UnauthorizedAccessException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(responseBody);
        }
    }

    /// <summary>
    /// Decodes and validates the snapshot for the lease, then requires its scope and authority to
    /// name this lease. The lease must be unrevoked with an open active shift. The register sync id
    /// must parse as the bridge device id and the register epoch lie between 1 and long.MaxValue -
    /// 1; an epoch of 0 or long.MaxValue throws InvalidDataException.
    /// </summary>
    private static CashRegisterParentBinding RequireExactCashShiftParent(
        EdgeBundleEnvelopeV1 snapshotEnvelope,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease)
    {
        ArgumentNullException.ThrowIfNull(snapshotEnvelope);
        var payloadBytes = Array.Empty<byte>();
        try
        {
            payloadBytes = snapshotEnvelope.DecodeCanonicalPayloadUtf8();
            var snapshot = PosCashShiftLifecycleSnapshotPayloadV1Validator.ParseAndValidate(
                payloadBytes,
                lease.BusinessId,
                lease.UserScopeSha256,
                lease.RoleVersion);
            var scopeMatches = snapshot.Scope.BranchId == lease.BranchId &&
                               string.Equals(
                                   snapshot.Scope.NodeId,
                                   lease.NodeId,
                                   StringComparison.Ordinal) &&
                               string.Equals(
                                   snapshot.Scope.LocalDeviceId,
                                   lease.LocalDeviceId,
                                   StringComparison.Ordinal) &&
                               string.Equals(
                                   snapshot.Scope.CloudBridgeDeviceId,
                                   lease.CloudBridgeDeviceId.ToString("D"),
                                   StringComparison.Ordinal);
            var authorityMatches = string.Equals(
                                       snapshot.Authority.LeaseId,
                                       lease.LeaseId.ToString("D"),
                                       StringComparison.Ordinal) &&
                                   snapshot.Authority.FencingEpoch ==
                                   lease.FencingEpoch &&
                                   !snapshot.Authority.IsRevoked;
            if (!scopeMatches ||
                !authorityMatches ||
                snapshot.ActiveShift is not { IsOpen: true } ||
                !Guid.TryParseExact(
                    snapshot.Register.RegisterStableSyncId,
                    "D",
                    out var registerSyncId) ||
                registerSyncId != lease.CloudBridgeDeviceId ||
                snapshot.Register.RegisterEpoch is <= 0 or long.MaxValue)
            {
                throw new InvalidDataException(
                    "The signed cash-shift parent binding is invalid.");
            }
            return new CashRegisterParentBinding(
                registerSyncId,
                snapshot.Register.RegisterEpoch);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Verifies the Cloud cash-shift lifecycle snapshot at trusted time and checks that its payload
    /// version matches the manifest. It then stores it in the bundle cache under the principal's
    /// scope and local device. A missing cache, a non-UTC clock, a failed verification or any
    /// non-fatal exception gives false, and both buffers are zeroed.
    /// </summary>
    private async Task<bool> TryPersistExactCashShiftArtifactAsync(
        EdgeBundleEnvelopeV1 envelope,
        int businessId,
        Guid userId,
        int roleVersion,
        string localDeviceId,
        CancellationToken cancellationToken)
    {
        if (_bundleCache is null)
        {
            return false;
        }
        var responseBody = Array.Empty<byte>();
        var payloadBytes = Array.Empty<byte>();
        try
        {
            var trustedNowUtc = await _protectedClock.GetTrustedUtcNowAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(trustedNowUtc))
            {
                return false;
            }

            // The cash-shift lifecycle snapshot is cloud-branch scoped, so the
            // artifact's branch is left null here.
            responseBody = envelope.GetCanonicalResponseJsonUtf8();
            var verification = _bundleVerifier.VerifyAt(
                responseBody,
                new HybridEdgeBundleVerificationContext(
                    "pos-cash-shift-lifecycle-snapshot-v1",
                    businessId,
                    BranchId: null,
                    EdgeUserScopeV1.ComputeSha256(userId),
                    roleVersion,
                    PosCashShiftLifecycleSnapshotPayloadV1.MaximumLifetime,
                    PosCashShiftLifecycleSnapshotPayloadV1.MaximumLifetime),
                trustedNowUtc);
            // Every output of verification must be present, because the cache artifact is built
            // from the verified envelope, its response copy, ETag and verification time.
            if (!verification.IsValid ||
                verification.Envelope is not { } verifiedEnvelope ||
                verification.ResponseBody is not { } responseBodyCopy ||
                verification.ETag is not { } eTag ||
                verification.VerifiedAtUtc is not { } verifiedAtUtc)
            {
                _logger?.LogWarning(
                    "Cash-shift artifact verification failed. Reason={Reason}",
                    verification.Reason);
                return false;
            }

            payloadBytes = verifiedEnvelope.DecodeCanonicalPayloadUtf8();
            var snapshot = PosCashShiftLifecycleSnapshotPayloadV1Validator.ParseAndValidate(
                payloadBytes,
                businessId,
                EdgeUserScopeV1.ComputeSha256(userId),
                roleVersion);
            if (!SnapshotVersionMatches(verifiedEnvelope, snapshot))
            {
                _logger?.LogWarning(
                    "Cash-shift artifact snapshot version did not match its manifest.");
                return false;
            }

            // The cache key matches the one TryReadExactCashShiftSnapshotArtifactAsync reads, so a
            // later read for this lease finds this artifact.
            var artifact = LocalNodeEdgeBundleCacheArtifact.Create(
                new LocalNodeEdgeBundleCacheKey(
                    "pos-cash-shift-lifecycle-snapshot-v1",
                    businessId,
                    branchId: null,
                    EdgeUserScopeV1.ComputeSha256(userId),
                    roleVersion,
                    localDeviceId),
                verifiedEnvelope.Manifest.ContractVersion,
                verifiedEnvelope.Manifest.SnapshotVersion,
                verifiedEnvelope.Manifest.IssuedAtUtc,
                verifiedEnvelope.Manifest.FreshUntilUtc,
                verifiedEnvelope.Manifest.StaleUntilUtc,
                verifiedEnvelope.Manifest.PayloadSha256,
                verifiedEnvelope.Manifest.SigningKeyId,
                eTag,
                responseBodyCopy,
                verifiedAtUtc);
            await _bundleCache.SaveVerifiedAsync(artifact, cancellationToken)
                .ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (!BridgeTrayFaults.IsFatal(exception))
        {
            _logger?.LogWarning(
                exception,
                "Cash-shift artifact could not be retained.");
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(responseBody);
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Boolean form of the snapshot read, used when only the presence of a matching snapshot
    /// matters.
    /// </summary>
    private async Task<bool> HasExactCashShiftSnapshotAsync(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCashRegisterFenceStateV2? cashFence,
        DateTimeOffset trustedNowUtc,
        bool requireFresh,
        CancellationToken cancellationToken)
    {
        return await TryReadExactCashShiftSnapshotAsync(
                lease,
                cashFence,
                trustedNowUtc,
                requireFresh,
                cancellationToken)
            .ConfigureAwait(false) is not null;
    }

    /// <summary>
    /// Reads the retained cash-shift lifecycle snapshot of the lease's scope back from the bundle
    /// cache, verifies it again at trusted time and checks it names the lease (and, when given, the
    /// fenced register). Any miss or mismatch gives null.
    /// </summary>
    private async Task<HybridEdgeExactCashShiftSnapshotArtifactV2?> TryReadExactCashShiftSnapshotArtifactAsync(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCashRegisterFenceStateV2? cashFence,
        DateTimeOffset trustedNowUtc,
        bool requireFresh,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(lease);
        if (_bundleCache is null
            || !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(trustedNowUtc))
        {
            return null;
        }
        const string bundleType = "pos-cash-shift-lifecycle-snapshot-v1";
        var responseBody = Array.Empty<byte>();
        var payloadBytes = Array.Empty<byte>();
        try
        {
            var artifact = await _bundleCache.TryGetAsync(
                    new LocalNodeEdgeBundleCacheKey(
                        bundleType,
                        lease.BusinessId,
                        branchId: null,
                        lease.UserScopeSha256,
                        lease.RoleVersion,
                        lease.LocalDeviceId),
                    cancellationToken)
                .ConfigureAwait(false);
            if (artifact is null)
            {
                return null;
            }
            responseBody = artifact.CopyResponseBodyUtf8();
            // Cached verification also receives the artifact's original verification time along
            // with trusted now. With requireFresh set, a snapshot that verifies but is not Fresh
            // is rejected.
            var verification = _bundleVerifier.VerifyCachedAt(
                HybridEdgeBundleResponseBody.CopyFrom(responseBody),
                new HybridEdgeBundleVerificationContext(
                    bundleType,
                    lease.BusinessId,
                    BranchId: null,
                    lease.UserScopeSha256,
                    lease.RoleVersion,
                    PosCashShiftLifecycleSnapshotPayloadV1.MaximumLifetime,
                    PosCashShiftLifecycleSnapshotPayloadV1.MaximumLifetime),
                trustedNowUtc,
                artifact.VerifiedAtUtc);
            if (!verification.IsValid
                || verification.Envelope is not { } envelope
                || (requireFresh && verification.Freshness != HybridEdgeBundleFreshness.Fresh))
            {
                return null;
            }
            var parent = RequireExactCashShiftParent(envelope, lease);
            // A null fence skips the register comparison, so callers that pass no fence get a
            // snapshot checked only against the lease.
            if (cashFence is not null
                && (parent.RegisterSyncId != cashFence.RegisterSyncId
                    || parent.RegisterEpoch != cashFence.RegisterEpoch))
            {
                return null;
            }
            payloadBytes = envelope.DecodeCanonicalPayloadUtf8();
            var snapshot = PosCashShiftLifecycleSnapshotPayloadV1Validator.ParseAndValidate(
                payloadBytes,
                lease.BusinessId,
                lease.UserScopeSha256,
                lease.RoleVersion);
            if (!SnapshotVersionMatches(envelope, snapshot))
            {
                return null;
            }
            // The pin records the cached response hash and the manifest's snapshot version and
            // payload hash, so a later command dispatch can name the exact snapshot it relied on.
            return new HybridEdgeExactCashShiftSnapshotArtifactV2(
                snapshot,
                new HybridEdgeCommandDispatchBundlePinV2(
                    bundleType,
                    lease.BusinessId,
                    null,
                    lease.UserScopeSha256,
                    lease.RoleVersion,
                    lease.NodeId,
                    lease.LocalDeviceId,
                    artifact.ResponseSha256,
                    envelope.Manifest.SnapshotVersion,
                    envelope.Manifest.PayloadSha256));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or
                InvalidOperationException or CryptographicException or JsonException or
                IOException or UnauthorizedAccessException or HybridEdgeBundleCacheUnavailableException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(responseBody);
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    private async Task<PosCashShiftLifecycleSnapshotPayloadV1?> TryReadExactCashShiftSnapshotAsync(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCashRegisterFenceStateV2? cashFence,
        DateTimeOffset trustedNowUtc,
        bool requireFresh,
        CancellationToken cancellationToken)
    {
        return (await TryReadExactCashShiftSnapshotArtifactAsync(
                lease,
                cashFence,
                trustedNowUtc,
                requireFresh,
                cancellationToken)
            .ConfigureAwait(false))?.Snapshot;
    }

    /// <summary>
    /// Checks that the signed cash read base in the bundle cache is not ahead of the composed
    /// current cash shift. A missing cache, resolver or fence, or a non-UTC clock, accepts without
    /// a shift. Resolver failures reject, as does a composed shift that is closed or names a
    /// different register epoch, register or active shift. A missing or unreadable read base
    /// accepts with the composed shift.
    /// </summary>
    private async Task<SignedCashReadBaseCheckV1> HasNoNewerSignedCashReadBaseAsync(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCashRegisterFenceStateV2? cashFence,
        PosCashShiftLifecycleSnapshotPayloadV1 lifecycleSnapshot,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        if (_bundleCache is null || _currentCashShiftResolver is null ||
            cashFence is null ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(trustedNowUtc))
        {
            return SignedCashReadBaseCheckV1.Accepted();
        }
        HybridEdgeCurrentCashShiftState? current;
        try
        {
            current = await _currentCashShiftResolver.ResolveAsync(
                    lease.BusinessId,
                    lease.NodeId,
                    lifecycleSnapshot,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (!BridgeTrayFaults.IsFatal(exception))
        {
            _logger.LogInformation(
                "Protected cash aggregate composition failed. ErrorType={ErrorType}",
                exception.GetType().Name);
            return SignedCashReadBaseCheckV1.Rejected;
        }
        // Compose any durable local writer state over the gateway's current
        // state. A refused composition leaves current null, which fails the
        // check below.
        try
        {
            current = await _currentCashShiftResolver.ResolveWithDurableLocalCurrentAsync(
                    lease,
                    cashFence,
                    current,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (!BridgeTrayFaults.IsFatal(exception))
        {
            // A failed durable-local composition fails closed; only cancellation
            // and fatal runtime failures propagate.
            _logger.LogInformation(
                "Protected cash durable-local composition failed. ErrorType={ErrorType}, Error={Error}",
                exception.GetType().Name,
                exception.Message);
            return SignedCashReadBaseCheckV1.Rejected;
        }
        // The composed shift must be open, with the fence's register epoch and register sync id
        // and the snapshot's active shift id; otherwise the fields are logged as booleans and the
        // check rejects.
        if (current is not { IsOpen: true } ||
            current.RegisterEpoch != cashFence.RegisterEpoch ||
            !string.Equals(
                current.RegisterStableSyncId,
                cashFence.RegisterSyncId.ToString("D"),
                StringComparison.Ordinal) ||
            !string.Equals(
                current.CashShiftStableSyncId,
                lifecycleSnapshot.ActiveShift?.CashShiftStableSyncId,
                StringComparison.Ordinal))
        {
            _logger.LogInformation(
                "Protected cash composed state is not fence-compatible. StatePresent={StatePresent}, IsOpen={IsOpen}, Version={Version}, Amount={Amount}, EpochMatches={EpochMatches}, RegisterMatches={RegisterMatches}, ShiftMatches={ShiftMatches}",
                current is not null,
                current?.IsOpen,
                current?.Version,
                current?.ExpectedClosingAmount,
                current?.RegisterEpoch == cashFence.RegisterEpoch,
                current is not null && string.Equals(
                    current.RegisterStableSyncId,
                    cashFence.RegisterSyncId.ToString("D"),
                    StringComparison.Ordinal),
                current is not null && string.Equals(
                    current.CashShiftStableSyncId,
                    lifecycleSnapshot.ActiveShift?.CashShiftStableSyncId,
                    StringComparison.Ordinal));
            return SignedCashReadBaseCheckV1.Rejected;
        }

        var payloadBytes = Array.Empty<byte>();
        try
        {
            var artifact = await _bundleCache.TryGetAsync(
                    new LocalNodeEdgeBundleCacheKey(
                        "pos-cash-read-v1",
                        lease.BusinessId,
                        lease.BranchId,
                        lease.UserScopeSha256,
                        lease.RoleVersion,
                        lease.LocalDeviceId),
                    cancellationToken)
                .ConfigureAwait(false);
            if (artifact is null)
            {
                return SignedCashReadBaseCheckV1.Accepted(current);
            }

            // The cash read base is verified with a 60-second and a 24-hour bound, while the
            // cash-shift snapshot uses its payload's MaximumLifetime.
            var verification = _bundleVerifier.VerifyCachedAt(
                artifact.ResponseBody,
                new HybridEdgeBundleVerificationContext(
                    "pos-cash-read-v1",
                    lease.BusinessId,
                    lease.BranchId,
                    lease.UserScopeSha256,
                    lease.RoleVersion,
                    TimeSpan.FromSeconds(60),
                    TimeSpan.FromHours(24)),
                trustedNowUtc,
                artifact.VerifiedAtUtc);
            if (!verification.IsValid ||
                verification.Envelope is null)
            {
                return SignedCashReadBaseCheckV1.Accepted(current);
            }

            payloadBytes = verification.Envelope.DecodeCanonicalPayloadUtf8();
            var cashRead = JsonSerializer.Deserialize<PosOperationalReadModelPayloadV1>(
                payloadBytes,
                StrictWebJson);
            if (cashRead is null ||
                !string.Equals(cashRead.BundleType, "pos-cash-read-v1", StringComparison.Ordinal) ||
                cashRead.Scope.BusinessId != lease.BusinessId ||
                cashRead.Scope.BranchId != lease.BranchId ||
                cashRead.Scope.RoleVersion != lease.RoleVersion ||
                !HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                    cashRead.Scope.UserScopeSha256,
                    lease.UserScopeSha256) ||
                !TryReadSignedCashBase(
                    cashRead,
                    current,
                    out var cloudVersion,
                    out var cloudExpectedClosingAmount))
            {
                return SignedCashReadBaseCheckV1.Accepted(current);
            }

            // The signed read base must not be ahead of the composed state: an
            // older version, or the same version with the same expected closing
            // amount, is accepted; anything else is a fork and loses.
            if (cloudVersion < current.Version ||
                cloudVersion == current.Version &&
                cloudExpectedClosingAmount == current.ExpectedClosingAmount)
            {
                return SignedCashReadBaseCheckV1.Accepted(current);
            }

            _logger.LogInformation(
                "Protected cash signed read base differs from composed state. CloudVersion={CloudVersion}, CloudAmount={CloudAmount}, CurrentVersion={CurrentVersion}, CurrentAmount={CurrentAmount}",
                cloudVersion,
                cloudExpectedClosingAmount,
                current.Version,
                current.ExpectedClosingAmount);
            return SignedCashReadBaseCheckV1.Rejected;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (!BridgeTrayFaults.IsFatal(exception))
        {
            // Any non-fatal failure while reading the signed base accepts with the composed shift,
            // so only a readable base that is ahead can reject here.
            return SignedCashReadBaseCheckV1.Accepted(current);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Extracts the signed version and expected closing amount from the cached cash read. It needs
    /// exactly one "responses" resource with one active-shift response of status 200 for this
    /// business and composed shift, closedAt null and a valid cash amount. It also needs one
    /// first-page movements response with an x-total-count header. The version is that count plus
    /// one: a count of 7 gives version 8.
    /// </summary>
    private static bool TryReadSignedCashBase(
        PosOperationalReadModelPayloadV1 cash,
        HybridEdgeCurrentCashShiftState current,
        out long version,
        out decimal expectedClosingAmount)
    {
        version = 0;
        expectedClosingAmount = 0m;
        // SingleOrDefault throws when the name appears twice. That exception propagates to the
        // caller's general catch, which accepts the composed state.
        var responses = cash.Resources.SingleOrDefault(resource =>
            string.Equals(resource.Name, "responses", StringComparison.Ordinal));
        if (responses is null)
        {
            return false;
        }
        var index = JsonSerializer.Deserialize<PosScreenReadResponseIndexV1>(
            responses.Data,
            StrictWebJson);
        if (index is null)
        {
            return false;
        }
        var activeShift = index.Responses.SingleOrDefault(response =>
            string.Equals(
                response.RequestKey,
                "GET /api/v1/cashshifts/active",
                StringComparison.Ordinal));
        if (activeShift is null ||
            activeShift.Status != 200 ||
            activeShift.Body.ValueKind != JsonValueKind.Object ||
            !activeShift.Body.TryGetProperty("businessId", out var businessElement) ||
            !businessElement.TryGetInt32(out var businessId) ||
            businessId != cash.Scope.BusinessId ||
            !activeShift.Body.TryGetProperty("syncId", out var shiftElement) ||
            shiftElement.ValueKind != JsonValueKind.String ||
            !string.Equals(
                shiftElement.GetString(),
                current.CashShiftStableSyncId,
                StringComparison.Ordinal) ||
            !activeShift.Body.TryGetProperty("closedAt", out var closedElement) ||
            closedElement.ValueKind != JsonValueKind.Null ||
            !activeShift.Body.TryGetProperty("expectedClosingAmount", out var amountElement) ||
            !amountElement.TryGetDecimal(out expectedClosingAmount) ||
            !IsCashAmount(expectedClosingAmount))
        {
            return false;
        }
        var movementsKey = "GET /api/v1/cashshifts/by-sync/" + current.CashShiftStableSyncId +
                 "/movements?page=1&pageSize=50";
        var movements = index.Responses.SingleOrDefault(response =>
            string.Equals(
                response.RequestKey,
                movementsKey,
                StringComparison.Ordinal));
        if (movements is null ||
            movements.Status != 200 ||
            movements.Body.ValueKind != JsonValueKind.Array ||
            !TryReadTotalCount(movements.Headers, out var movementCount))
        {
            return false;
        }
        try
        {
            // A count of long.MaxValue would overflow; checked arithmetic turns that into false
            // instead of a negative version.
            version = checked(movementCount + 1);
            return version > 0;
        }
        catch (OverflowException)
        {
            version = 0;
            return false;
        }
    }

    /// <summary>
    /// The headers object must hold exactly one property named x-total-count whose string value
    /// parses with NumberStyles.None. "12" gives 12, while "+12", " 12" or "1,2" fail.
    /// </summary>
    private static bool TryReadTotalCount(JsonElement headers, out long count)
    {
        count = 0;
        if (headers.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        var properties = headers.EnumerateObject().ToArray();
        if (properties.Length != 1 ||
            !string.Equals(properties[0].Name, "x-total-count", StringComparison.Ordinal) ||
            properties[0].Value.ValueKind != JsonValueKind.String ||
            !long.TryParse(
                properties[0].Value.GetString(),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out count))
        {
            return false;
        }
        return count >= 0;
    }

    /// <summary>
    /// Allows 0 to 9,999,999.99 with at most two decimal places, read from the scale bits of the
    /// decimal. For example, 10.50 passes but 10.500 fails, because its scale is 3 even though the
    /// value is equal.
    /// </summary>
    private static bool IsCashAmount(decimal value) =>
        value >= 0m &&
        value <= 9999999.99m &&
        (decimal.GetBits(value)[3] >> 16 & 0x7f) <= 2;

    /// <summary>
    /// The manifest's snapshot version string must equal the payload's version formatted with
    /// invariant culture.
    /// </summary>
    private static bool SnapshotVersionMatches(
        EdgeBundleEnvelopeV1 envelope,
        PosCashShiftLifecycleSnapshotPayloadV1 snapshot) =>
        string.Equals(
            envelope.Manifest.SnapshotVersion,
            snapshot.SnapshotVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
            StringComparison.Ordinal);

    /// <summary>
    /// Two absent slots count as the same; an absent and a present slot do not.
    /// </summary>
    private static bool SameActiveLease(
        HybridEdgeOfflineCapabilityLeaseStateV2? left,
        HybridEdgeOfflineCapabilityLeaseStateV2? right)
    {
        return left is null ? right is null : right is not null && LeaseStatesEqual(left, right);
    }

    private static bool LeaseStatesEqual(
        HybridEdgeOfflineCapabilityLeaseStateV2 left,
        HybridEdgeOfflineCapabilityLeaseStateV2 right)
    {
        // Permissions are compared by content first and then blanked on both sides, because record
        // equality on ImmutableArray compares the underlying array reference, not its elements.
        if (!left.RequiredUserPermissions.AsSpan().SequenceEqual(right.RequiredUserPermissions.AsSpan(), StringComparer.Ordinal))
        {
            return false;
        }

        return left with { RequiredUserPermissions = ImmutableArray<string>.Empty } ==
               right with { RequiredUserPermissions = ImmutableArray<string>.Empty };
    }

    /// <summary>
    /// Admits a cloud capability-lease round trip for this call's key, or
    /// returns the result to use instead of one: a remembered refusal answers
    /// as denied, a cloud pause answers as rate limited, and a spent Bridge
    /// budget answers as rate limited.
    /// </summary>
    private HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2? AdmitCloudLeaseCall(
        HybridEdgeCapabilityLeaseCallKey key,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity)
    {
        var decision = _callGovernor.Admit(
            key,
            HybridEdgeCapabilityLeaseForeground.IsActive,
            out var refusalRemembered,
            out var bridgeBudgetSpent);
        // The first two skip decisions map to denied and paused. Any other non-Call decision falls
        // through to the budget result below.
        switch (decision)
        {
            case HybridEdgeCapabilityLeaseCallDecision.Call:
                return null;
            case HybridEdgeCapabilityLeaseCallDecision.SkipRemembered:
                return HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.AuthorizationDenied(
                    "offline_capability_lease_v2_cloud_refusal_remembered");
            case HybridEdgeCapabilityLeaseCallDecision.SkipPaused:
                return HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.RateLimited(
                    "offline_capability_lease_v2_bridge_rate_limit_pause");
        }

        // The budget figure in the log message is a constant of this method, not read from the
        // governor.
        if (bridgeBudgetSpent)
        {
            _logger.LogInformation(
                "Background capability lease calls reached this Bridge's budget of {Budget} a minute; the rest wait for their next turn. Capability={Capability}",
                300,
                identity.Capability);
        }
        return HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.RateLimited(
            "offline_capability_lease_v2_bridge_budget");
    }

    /// <summary>
    /// Reports a post-issue activation failure to the governor, which returns the background hold
    /// for the key, whether the failure escalated and how many failures it has counted. The line is
    /// logged at warning level when escalated or at the saved_state stage, and at debug level
    /// otherwise.
    /// </summary>
    private void RecordActivationVerificationFailure(
        HybridEdgeCapabilityLeaseCallKey key,
        string commandType,
        string stage)
    {
        // Cloud admitted the capability and the signed answer came back, but this
        // Bridge could not commit it as its one authority.
        var backgroundHold = _callGovernor.RecordVerificationFailure(
            key,
            stage,
            out var escalated,
            out var failureCount);
        _logger.Log(
            escalated || stage == "saved_state" ? LogLevel.Warning : LogLevel.Debug,
            "Capability activation verification failed. CommandType={CommandType}, Stage={Stage}, Count={Count}, BackgroundHoldMinutes={BackgroundHoldMinutes}",
            commandType,
            stage,
            failureCount,
            (long)backgroundHold.TotalMinutes);
    }

    /// <summary>
    /// Feeds the governor with Cloud's answer. Issued clears or records success.
    /// AuthorizationDenied records a refusal, logs the first of a series and may report the
    /// principal. RateLimited records a pause that is logged when one is set. Other kinds record
    /// nothing.
    /// </summary>
    private void RecordCloudLeaseOutcome(
        HybridEdgeCapabilityLeaseCallKey key,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        HybridEdgePrincipalLeaseLocator locator,
        HybridEdgeOfflineCapabilityLeaseCloudResultV2 cloudResult)
    {
        switch (cloudResult.Kind)
        {
            case HybridEdgeOfflineCapabilityLeaseCloudResultKind.Issued:
                _callGovernor.RecordIssued(key);
                break;
            case HybridEdgeOfflineCapabilityLeaseCloudResultKind.AuthorizationDenied:
                var refusalHold = _callGovernor.RecordRefused(
                    key,
                    cloudResult.RefusalCode,
                    out var firstInSeries);
                if (firstInSeries)
                {
                    _logger.LogInformation(
                        "Cloud refused an offline capability lease for this operator; background preparation leaves it for {Minutes} min, and a command still asks Cloud. Capability={Capability}, Refusal={Refusal}",
                        (long)refusalHold.TotalMinutes,
                        identity.Capability,
                        cloudResult.RefusalCode ?? "unnamed");
                }
                // Cloud's own proof that this install's principal lease is
                // expired or revoked: report it for the roster.
                if (cloudResult.RefusalCode == "principal" ||
                    cloudResult.Unauthenticated)
                {
                    try
                    {
                        _principalRefused?.Invoke(locator.ParentPrincipalLeaseId);
                    }
                    catch (Exception exception) when (!BridgeTrayFaults.IsFatal(exception))
                    {
                        _logger.LogDebug(
                            exception,
                            "A refused principal could not be noted for the roster.");
                    }
                }
                break;
            case HybridEdgeOfflineCapabilityLeaseCloudResultKind.RateLimited:
                var pause = _callGovernor.RecordRateLimited(cloudResult.RetryAfter);
                if (pause is { } pausedFor)
                {
                    _logger.LogInformation(
                        "Cloud rate-limited offline capability leases; background lease calls of this Bridge pause for {Seconds} s, commands still ask. RetryAfter={RetryAfter}",
                        (long)Math.Ceiling(pausedFor.TotalSeconds),
                        cloudResult.RetryAfter is null ? "none" : "sent");
                }
                break;
        }
    }

    /// <summary>
    /// Tells the governor about unmet foreground demand, only while the foreground flag is set;
    /// background active-only misses are not reported.
    /// </summary>
    private void NoteForegroundLeaseDemand(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        HybridEdgePrincipalLeaseLocator locator,
        Guid? managedLanSessionId,
        bool deliveryCourier)
    {
        if (!HybridEdgeCapabilityLeaseForeground.IsActive)
        {
            return;
        }
        _callGovernor.NoteForegroundDemand(HybridEdgeCapabilityLeaseCallKey.Create(
            identity,
            locator,
            managedLanSessionId,
            deliveryCourier));
    }

    /// <summary>
    /// Maps a non-issued Cloud result to the acquisition result of the same kind, treating every
    /// other kind as unavailable with Cloud's reason.
    /// </summary>
    private static HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 MapCloudFailure(
        HybridEdgeOfflineCapabilityLeaseCloudResultV2 result) =>
        result.Kind switch
        {
            HybridEdgeOfflineCapabilityLeaseCloudResultKind.Rejected => Rejected(result.Reason),
            HybridEdgeOfflineCapabilityLeaseCloudResultKind.AuthorizationDenied =>
                HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.AuthorizationDenied(result.Reason),
            HybridEdgeOfflineCapabilityLeaseCloudResultKind.RateLimited =>
                HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.RateLimited(result.Reason),
            _ => Unavailable(result.Reason)
        };

    private static HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 Rejected(string? reason) =>
        HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Rejected(reason);

    private static HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 Unavailable(string? reason) =>
        HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Unavailable(reason);

    /// <summary>
    /// Result of TryReadActiveAsync. An unavailable read carries the default time and no state, and
    /// callers read the state only after checking IsAvailable.
    /// </summary>
    private sealed record StateReadResult(
        bool IsAvailable,
        DateTimeOffset TrustedNowUtc,
        HybridEdgeOfflineCapabilityLeaseStateV2? State)
    {
        internal static StateReadResult Unavailable { get; } = new(false, default,
            null);
    }

    /// <summary>
    /// Fence read result. AvailableWithoutState stands for "no fence needed or no lease yet" and
    /// lets the caller proceed, while Unavailable stops it.
    /// </summary>
    private sealed record CashFenceReadResult(
        bool IsAvailable,
        HybridEdgeOfflineCashRegisterFenceStateV2? State)
    {
        internal static CashFenceReadResult AvailableWithoutState { get; } = new(
            true,
            null);
        internal static CashFenceReadResult Unavailable { get; } = new(
            false,
            null);
    }

    /// <summary>
    /// Register sync id and epoch from the signed cash-shift snapshot, compared against the fence
    /// and used to build it.
    /// </summary>
    private sealed record CashRegisterParentBinding(
        Guid RegisterSyncId,
        long RegisterEpoch);

    /// <summary>
    /// Outcome of the signed read base check. Accepted may carry the composed current shift, which
    /// active-only protected cash reuse attaches to its result; Rejected carries none.
    /// </summary>
    private sealed record SignedCashReadBaseCheckV1(
        bool IsCurrent,
        HybridEdgeCurrentCashShiftState? CurrentShift)
    {
        internal static SignedCashReadBaseCheckV1 Accepted(
            HybridEdgeCurrentCashShiftState? currentShift = null) =>
            new(true, currentShift);

        internal static SignedCashReadBaseCheckV1 Rejected { get; } = new(
            false,
            null);
    }
}
