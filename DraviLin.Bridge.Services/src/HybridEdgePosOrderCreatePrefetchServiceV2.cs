/*
 * Prepares point-of-sale commands for a terminal's authenticated device lease. Each path first
 * checks the lease and the permissions in its integrity-checked role snapshot, then builds a
 * bundle acquisition binding stamped with the trusted clock, then fetches the signed bundles the
 * command's descriptor requires. A readiness result expires at the earliest of three times: the
 * bundles' stale-until times, the principal lease's end, and any managed LAN session's end. For an
 * exact order creation, the pinned bundles, canonical payload hash and idempotency key are
 * registered in the prepared generation store, and its id is returned. Capability leases need both
 * the optional lease acquisition service and the retention gate. Background warmups run through a
 * queue that is disposed with the service.
 */
using System.Collections.Immutable;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Prepares register commands against an authenticated device lease: acquires the signed bundles a
/// command is evaluated from through the bundle acquisition service and, for an exact order
/// creation, registers the pinned generation the order must be created from. The static members
/// are the rules the host shares: which leases can prepare, which signed bundles an order needs,
/// and how long prepared inputs stay usable.
/// </summary>
internal sealed partial class HybridEdgePosOrderCreatePrefetchServiceV2 : IHybridEdgePosOrderCreatePrefetchServiceV2, IDisposable
{
    /// <summary>
    /// Resolved once when the type initializes. Its RequiredPermission gates every order-create
    /// path, and its RequiredBundleTypes are the starting list the exact order extends.
    /// </summary>
    private static readonly HybridEdgePosCommandDescriptorV2 OrderCreateDescriptor =
        HybridEdgePosCommandRegistryV2.Require("order.created", 2, "pos-kernel-v12");

    /// <summary>
    /// Its required bundles may include the cash-shift lifecycle snapshot, which
    /// PrepareBundlesAsync hands back in the result as CashShiftSnapshot.
    /// </summary>
    private static readonly HybridEdgePosCommandDescriptorV2 CashShiftLifecycleDescriptor =
        HybridEdgePosCommandRegistryV2.Require("cash-shift.lifecycle", 2, "pos-cash-shift-lifecycle-kernel-v1");

    /// <summary>
    /// Used only by PrefetchCashMovementAsync, with the "cash_movement" reason prefix.
    /// </summary>
    private static readonly HybridEdgePosCommandDescriptorV2 CashMovementDescriptor =
        HybridEdgePosCommandRegistryV2.Require("cash-movement.created", 1, "pos-cash-movement-kernel-v1");

    /// <summary>
    /// Read on every lease request for the cloud DeviceId and ApiUrl. It is also handed to a new
    /// bundle acquisition request factory on each binding.
    /// </summary>
    private readonly ConfigurationService _configurationService;
    /// <summary>
    /// The only source of "now" here. Every readiness window, not-before time and expiry check is
    /// measured against its value rather than the machine clock.
    /// </summary>
    private readonly IHybridEdgeBundleClockHighWater _trustedClock;
    /// <summary>
    /// Fetches signed bundles from the cache, the cloud, a pinned catalog snapshot, or detached in
    /// the background. The choice depends on the caller.
    /// </summary>
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;
    /// <summary>
    /// Holds the exact order registrations made by PrefetchExactAsync. TryPrepare may refuse a
    /// registration or report its own expiry, and both outcomes are checked.
    /// </summary>
    private readonly HybridEdgePosOrderPreparedGenerationStoreV2 _preparedGenerations;
    /// <summary>
    /// Optional. Every capability lease step also needs _retentionGate; if either is null, those
    /// steps return false, report not ready, or do nothing.
    /// </summary>
    private readonly IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2? _leaseAcquisition;
    private readonly IHybridEdgeOfflineCapabilityLeaseRetentionGate? _retentionGate;
    /// <summary>
    /// Runs the Queue* warmups after a response has been sent, under a string key built from the
    /// command kind and the device and user. Disposed in Dispose.
    /// </summary>
    private readonly HybridEdgeCapabilityWarmupQueue _warmups = new();
    private readonly ILogger<HybridEdgePosOrderCreatePrefetchServiceV2> _logger;

    /// <summary>
    /// Only the lease acquisition service and retention gate may be left null. The four services
    /// before the logger throw ArgumentNullException when null, and a missing logger becomes the
    /// null logger, so _logger is never null.
    /// </summary>
    public HybridEdgePosOrderCreatePrefetchServiceV2(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater trustedClock,
        ILocalNodeEdgeBundleAcquisition acquisition,
        HybridEdgePosOrderPreparedGenerationStoreV2 preparedGenerations,
        ILogger<HybridEdgePosOrderCreatePrefetchServiceV2>? logger = null,
        IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2? leaseAcquisition = null,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate? retentionGate = null)
    {
        _leaseAcquisition = leaseAcquisition;
        _retentionGate = retentionGate;
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
        _trustedClock = trustedClock ?? throw new ArgumentNullException(nameof(trustedClock));
        _acquisition = acquisition ?? throw new ArgumentNullException(nameof(acquisition));
        _preparedGenerations = preparedGenerations ?? throw new ArgumentNullException(nameof(preparedGenerations));
        _logger = logger ?? NullLogger<HybridEdgePosOrderCreatePrefetchServiceV2>.Instance;
    }

    /// <summary>
    /// Order-create readiness without a specific order. Reason strings carry the "order_create"
    /// prefix, for example "order_create_prefetch_ready". The warmup and readiness-read methods
    /// below delegate here.
    /// </summary>
    public Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => PrepareBundlesAsync(authenticatedLease, OrderCreateDescriptor, "order_create", cancellationToken);

    /// <summary>
    /// Same bundle preparation as order creation, but under the cash-shift descriptor's permission
    /// and bundle list.
    /// </summary>
    public Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchCashShiftLifecycleAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => PrepareBundlesAsync(authenticatedLease, CashShiftLifecycleDescriptor, "cash_shift", cancellationToken);

    public Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchCashMovementAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => PrepareBundlesAsync(authenticatedLease, CashMovementDescriptor, "cash_movement", cancellationToken);

    /// <summary>
    /// Every customer command is evaluated from the same two signed bundles as a customer create.
    /// </summary>
    public Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchCustomerCapabilitiesAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => PrepareBundlesAsync(
            authenticatedLease,
            HybridEdgePosCommandRegistryV2.Require("customer.created", 1, "pos-customer-create-kernel-v1"),
            "customer",
            cancellationToken);

    /// <summary>After a valid purchase-document preview: the posting's signed inputs and its capability lease.</summary>
    public Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchPurchaseDocumentCapabilityAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => PrepareCapabilityAsync(
            authenticatedLease,
            HybridEdgePosCommandRegistryV2.Require("purchase-document.post", 1, "purchase-document-posting-v1"),
            "purchase_document",
            cancellationToken);

    /// <summary>
    /// Pins the bundles this exact order is evaluated from and registers them as a prepared
    /// generation bound to the operation, its idempotency key, its canonical payload and the lease's
    /// authority. The generation's id is what the terminal sends back with the command.
    /// </summary>
    public async Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchExactAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken,
        HybridEdgePosOrderCreateCatalogSnapshotPinV1? catalogSnapshotPin = null,
        bool preferLocalCache = false,
        bool allowCloudFallback = true)
    {
        // Checks run from cheapest to costliest: request shape, then lease and permission, then
        // payload parsing, then the trusted clock and bundle fetches. A rejected request therefore
        // never touches the network.
        ArgumentNullException.ThrowIfNull(request);
        if (!HybridEdgePosOrderCreateAdmissionStrategyV2.IsSupportedRequest(request))
        {
            return NotReady("order_create_prefetch_request_unsupported");
        }

        // LeaseRefusal returns null when the lease may prepare and the role grants the
        // order-create permission. Otherwise it returns the ready-to-send not-ready result.
        if (LeaseRefusal(authenticatedLease, OrderCreateDescriptor, "order_create") is { } refused)
        {
            return refused;
        }

        // The parsed command decides which extra bundles the order needs: a customer-read bundle
        // when a customer is attached, and the floor bundle for DineIn.
        var parsed = HybridEdgePosOrderCreateCommandParser.Parse(request.Payload, request.OperationId);
        // Any of three failures is a body error: a snapshot pin that is not canonical, a payload
        // that does not parse into a command, or a payload whose canonical SHA-256 cannot be
        // computed. That hash later binds the prepared generation to these exact bytes.
        if (catalogSnapshotPin is { IsCanonical: false } ||
            parsed.Command is not { } command ||
            !HybridEdgePosOrderCreateAdmissionStrategyV2.TryComputeCanonicalPayloadSha256(request, out var payloadSha256))
        {
            return NotReady("order_create_prefetch_body_invalid");
        }

        // Null when the trusted clock fails or is not strict UTC, or when the factory cannot build
        // a binding for this lease.
        if (await TryCreateBindingAsync(authenticatedLease, cancellationToken).ConfigureAwait(false) is not
            { } prepared)
        {
            return NotReady("order_create_prefetch_binding_unavailable");
        }

        var (binding, trustedNowUtc) = prepared;
        // A copy, so the additions below never change the shared descriptor. For example, a DineIn
        // order with a customer ends up with the descriptor's list plus "pos-customer-read-v1" and
        // then "pos-floor-v3".
        var bundleTypes = OrderCreateDescriptor.RequiredBundleTypes.ToList();
        if (command.CustomerStableSyncId is not null)
        {
            bundleTypes.Add("pos-customer-read-v1");
        }

        if (string.Equals(command.OrderType, "DineIn", StringComparison.Ordinal))
        {
            bundleTypes.Add("pos-floor-v3");
        }

        // Results are filled index for index with bundleTypes. TryResolveOfflineReadyBundleExpiry,
        // the catalog check and the pin loop all rely on that pairing.
        var results = new HybridEdgeBundleAcquisitionResult[bundleTypes.Count];
        for (var index = 0; index < bundleTypes.Count; index++)
        {
            // Only the catalog bundle, and only when a pin was given, is fetched as the exact
            // pinned generation with its payload hash. Every other bundle honours the caller's
            // cache-first and cloud-fallback flags.
            results[index] = catalogSnapshotPin is not null &&
                             string.Equals(bundleTypes[index], "pos-catalog-v1", StringComparison.Ordinal)
                ? await _acquisition.AcquireCatalogSnapshotAsync(
                    catalogSnapshotPin.GenerationId,
                    catalogSnapshotPin.PayloadSha256,
                    binding.AcquisitionRequest,
                    cancellationToken).ConfigureAwait(false)
                : await AcquireAsync(bundleTypes[index], binding.AcquisitionRequest, preferLocalCache, allowCloudFallback,
                    cancellationToken).ConfigureAwait(false);
        }

        // Succeeds only if every bundle is available, verified and valid for this request.
        // staleUntilUtc is then the earliest stale-until among them.
        if (!TryResolveOfflineReadyBundleExpiry(bundleTypes, results, binding.AcquisitionRequest, out var staleUntilUtc))
        {
            return NotReady(FirstUnavailableReason(results, "order_create_prefetch_bundles_unavailable"));
        }

        // Even with a pin, the verified catalog manifest's snapshot version must equal the pinned
        // version. Otherwise the order would be evaluated from a different menu than the pinned
        // one.
        if (catalogSnapshotPin is not null &&
            !string.Equals(
                results[bundleTypes.IndexOf("pos-catalog-v1")].VerifiedEnvelope!.Manifest.SnapshotVersion,
                catalogSnapshotPin.SnapshotVersion,
                StringComparison.Ordinal))
        {
            return NotReady("order_create_prefetch_catalog_snapshot_changed");
        }

        // One pin per bundle, in bundleTypes order. Each pin repeats the binding's business,
        // branch, user scope, role version, node and device, so a pin cannot be reused under
        // another authority.
        var pins = ImmutableArray.CreateBuilder<HybridEdgeCommandDispatchBundlePinV2>(bundleTypes.Count);
        for (var index = 0; index < bundleTypes.Count; index++)
        {
            // VerifiedEnvelope is non-null here because TryResolveOfflineReadyBundleExpiry
            // returned false for any result without a verified manifest.
            var manifest = results[index].VerifiedEnvelope!.Manifest;
            pins.Add(new HybridEdgeCommandDispatchBundlePinV2(
                bundleType: bundleTypes[index],
                businessId: binding.BusinessId,
                branchId: binding.BranchId,
                userScopeSha256: binding.UserScopeSha256,
                roleVersion: binding.RoleVersion,
                nodeId: binding.NodeId,
                deviceId: binding.DeviceId,
                generationId: results[index].GenerationId!,
                snapshotVersion: manifest.SnapshotVersion,
                payloadSha256: manifest.PayloadSha256));
        }

        // The command may be created from the earlier of its own creation time and now; it must be
        // claimed before its inputs, the principal lease or a managed LAN session end.
        var createdAtUtc = request.CreatedAtUtc!.Value;
        // For example, created at 10:05 with trusted now at 10:03 gives notBeforeUtc 10:03.
        // Created at 09:58 gives 09:58.
        var notBeforeUtc = createdAtUtc < trustedNowUtc ? createdAtUtc : trustedNowUtc;
        // For example, stale-until 12:00, principal lease 11:30 and LAN session 11:45 give 11:30.
        // Without a managed LAN session only the first two are compared.
        var expiresAtUtc = Earliest(staleUntilUtc, binding.PrincipalLeaseExpiresAtUtc, binding.ManagedLanExpectation?.ExpiresAtUtc);
        // Three failures share one reason: the window has already closed, the store refuses the
        // registration, or the expiry the store reports (which is what the result carries) is not
        // after trusted now.
        if (expiresAtUtc <= trustedNowUtc ||
            !_preparedGenerations.TryPrepare(
                new HybridEdgePosOrderPreparedGenerationRegistrationV2(
                    request.OperationId,
                    request.IdempotencyKey,
                    payloadSha256,
                    OrderCreateDescriptor,
                    binding,
                    pins.MoveToImmutable(),
                    notBeforeUtc,
                    expiresAtUtc),
                out var preparedGenerationContextId,
                out var preparedExpiresAtUtc) ||
            preparedExpiresAtUtc <= trustedNowUtc)
        {
            return NotReady("order_create_prefetch_generation_unavailable");
        }

        // The warmup intent is set only for a pinned catalog. QueueOrderCreateWarmupAfterResponse
        // can then prepare the same operation again with the same pin.
        return new HybridEdgePosOrderCreatePrefetchResultV2(
            true,
            "order_create_prefetch_ready",
            preparedExpiresAtUtc,
            notBeforeUtc,
            preparedGenerationContextId,
            OrderCreateWarmupIntent: catalogSnapshotPin is null
                ? null
                : new HybridEdgePosOrderCreateWarmupIntentV2(request, catalogSnapshotPin));
    }

    /// <summary>
    /// After a command found no current capability lease, acquires one from the cloud in the
    /// background under the retention gate, so the terminal's retry finds it held.
    /// </summary>
    public void QueueCapabilityWarmupAfterResponse(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        // A null descriptor skips this branch and is then rejected by the null-conditional check
        // below.
        if (descriptor is not null &&
            HybridEdgeOfflineCapabilityLeaseOrderTableEvidenceV2.IsOrderTableDescriptor(descriptor) &&
            CanPrepareOrderCreate(authenticatedLease))
        {
            // A table command's lease is bound to the command's own evidence, which its intake
            // acquires; what can be prepared ahead is the signed inputs it reads.
            _warmups.Queue(
                string.Join('\n', descriptor.CommandType, "inputs", authenticatedLease.DeviceId, authenticatedLease.UserId),
                cancellationToken => WarmBundlesAsync(authenticatedLease, descriptor.RequiredBundleTypes, cancellationToken),
                exception => _logger.LogDebug(exception, "Input warmup for {CommandType} failed.", descriptor.CommandType));
            // Table commands never fall through to the capability lease warmup below.
            return;
        }

        // Descriptors without an offline lease scope key have no capability lease to warm, so
        // nothing is queued for them.
        if (_leaseAcquisition is null || _retentionGate is null || descriptor?.OfflineLeaseScopeKey is null ||
            !CanPrepareOrderCreate(authenticatedLease))
        {
            return;
        }

        // This key omits the "inputs" segment that the table branch adds, so an input warmup and a
        // lease warmup for the same command, device and user are queued under different keys.
        _warmups.Queue(
            string.Join('\n', descriptor.CommandType, authenticatedLease.DeviceId, authenticatedLease.UserId),
            cancellationToken => WarmCapabilityLeaseAsync(authenticatedLease, descriptor, cancellationToken),
            exception => _logger.LogDebug(exception, "Capability lease warmup for {CommandType} failed.", descriptor.CommandType));
    }

    /// <summary>
    /// After an order item or note command found its runtime inputs missing, fetches the order
    /// inputs and the open-order floor view those commands read from the cache, in the
    /// background, so the terminal's retry finds them held.
    /// </summary>
    public void QueueGenericOrderCreateWarmupAfterResponse(LocalNodeDeviceLeaseValidationResult authenticatedLease)
    {
        // Without a usable lease there is no binding to fetch under, so nothing is queued.
        if (!CanPrepareOrderCreate(authenticatedLease))
        {
            return;
        }

        // Keyed by device and user only: every order command that triggers this warmup shares one
        // key for the same terminal user.
        _warmups.Queue(
            string.Join('\n', "order-inputs", authenticatedLease.DeviceId, authenticatedLease.UserId),
            cancellationToken => WarmOrderInputsAsync(authenticatedLease, cancellationToken),
            exception => _logger.LogDebug(exception, "Order input warmup failed."));
    }

    /// <summary>The background preparation of order creation: the same signed inputs as a terminal's prefetch.</summary>
    public Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchOrderCreateForWarmupAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => PrefetchAsync(authenticatedLease, cancellationToken);

    /// <summary>Whether order creation's signed inputs are held (or fetched) for this lease.</summary>
    public Task<HybridEdgePosOrderCreatePrefetchResultV2> ReadGenericOrderCreateReadinessAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => PrefetchAsync(authenticatedLease, cancellationToken);

    /// <summary>
    /// After an order creation was prepared from a pinned menu snapshot, prepares the same
    /// operation again in the background so the pinned inputs stay held until it is sent.
    /// </summary>
    public void QueueOrderCreateWarmupAfterResponse(
        HybridEdgePosOrderCreateWarmupIntentV2 warmupIntent,
        LocalNodeDeviceLeaseValidationResult authenticatedLease)
    {
        // A null intent, or an intent without an operation, queues nothing.
        if (warmupIntent?.Operation is not { } request || !CanPrepareOrderCreate(authenticatedLease))
        {
            return;
        }

        // The re-preparation uses PrefetchExactAsync's default flags, so bundles other than the
        // pinned catalog are fetched without cache preference and may come from the cloud.
        _warmups.Queue(
            string.Join('\n', "order-create", request.OperationId, authenticatedLease.DeviceId),
            cancellationToken => PrefetchExactAsync(request, authenticatedLease, cancellationToken, warmupIntent.CatalogSnapshotPin),
            exception => _logger.LogDebug(exception, "Order create warmup failed."));
    }

    /// <summary>
    /// Every operational command the user's role allows (manifest): its capability lease, or for a
    /// table command the signed inputs it reads. Ready once every lease is held.
    /// </summary>
    public async Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchOperationalCapabilitiesAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        // Permission is not checked here as a whole; each descriptor is filtered by its own
        // RequiredPermission inside the loop.
        if (!CanPrepareOrderCreate(authenticatedLease))
        {
            return NotReady("operational_capability_prefetch_lease_invalid");
        }

        // Stays true when no descriptor qualifies, so a role with no operational permissions
        // reports ready.
        var ready = true;
        // Each descriptor is handled in turn, awaited one after another, so one slow acquisition
        // delays the rest.
        foreach (var descriptor in HybridEdgeCapabilityPreparationManifestV1.OperationalDescriptors)
        {
            if (descriptor.OfflineLeaseScopeKey is null || !HasRolePermission(authenticatedLease, descriptor.RequiredPermission))
            {
                continue;
            }

            // A table command's bundle warmup does not affect readiness. Only capability lease
            // acquisitions below can turn ready false.
            if (HybridEdgeOfflineCapabilityLeaseOrderTableEvidenceV2.IsOrderTableDescriptor(descriptor))
            {
                await WarmBundlesAsync(authenticatedLease, descriptor.RequiredBundleTypes, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // The non-short-circuiting &= keeps acquiring the remaining leases after one fails.
            ready &= await WarmCapabilityLeaseAsync(authenticatedLease, descriptor, cancellationToken).ConfigureAwait(false);
        }

        return ready
            ? new HybridEdgePosOrderCreatePrefetchResultV2(true, "operational_capability_prefetch_ready")
            : NotReady("operational_capability_prefetch_pending");
    }

    public Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchOrderCampaignApplyCapabilityAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => PrepareCapabilityAsync(authenticatedLease, CampaignApplyDescriptor, "order_campaign_apply", cancellationToken);

    public Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchOrderCampaignReverseCapabilityAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => PrepareCapabilityAsync(authenticatedLease, CampaignReverseDescriptor, "order_campaign_reverse", cancellationToken);

    /// <summary>Whether the item-note command's signed inputs and capability lease are held.</summary>
    public Task<HybridEdgePosOrderCreatePrefetchResultV2> ReadOrderItemNoteCapabilityAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => PrepareCapabilityAsync(authenticatedLease, OrderItemNoteDescriptor, "order_item_note", cancellationToken);

    /// <summary>
    /// Unlike its neighbours, this takes the descriptor from the caller. The true/false lease
    /// outcome is discarded; the Task completes either way.
    /// </summary>
    public Task PrefetchOrderItemNoteCapabilityAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
        => CanPrepareOrderCreate(authenticatedLease)
            ? WarmCapabilityLeaseAsync(authenticatedLease, descriptor, cancellationToken)
            : Task.CompletedTask;

    public Task PrefetchOrderItemAddCapabilityAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => CanPrepareOrderCreate(authenticatedLease)
            ? WarmCapabilityLeaseAsync(authenticatedLease, OrderItemAddDescriptor, cancellationToken)
            : Task.CompletedTask;

    public Task PrefetchOrderItemCancelCapabilityAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => CanPrepareOrderCreate(authenticatedLease)
            ? WarmCapabilityLeaseAsync(authenticatedLease, OrderItemCancelDescriptor, cancellationToken)
            : Task.CompletedTask;

    /// <summary>
    /// The quantity lease comes in directions (more, fewer, both), each granted on its own
    /// permission; every direction the user's role allows is acquired.
    /// </summary>
    public async Task PrefetchOrderItemQuantityCapabilitiesAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        // One lease request is built and reused for every direction. Without it, or without the
        // lease service and gate, nothing is acquired.
        if (_leaseAcquisition is null || _retentionGate is null || !CanPrepareOrderCreate(authenticatedLease) ||
            await TryCreateLeaseRequestAsync(authenticatedLease, cancellationToken).ConfigureAwait(false) is not { } request)
        {
            return;
        }

        // For example, a role granting only the increase permission acquires just the Increase
        // lease. Granting both acquires Increase, Decrease and Mixed.
        var increase = HasRolePermission(authenticatedLease, OrderItemQuantityDescriptor.IncreaseRequiredPermission!);
        var decrease = HasRolePermission(authenticatedLease, OrderItemQuantityDescriptor.DecreaseRequiredPermission!);
        foreach (var (direction, allowed) in new[]
                 {
                     (HybridEdgeOrderItemQuantityLeaseDirectionV2.Increase, increase),
                     (HybridEdgeOrderItemQuantityLeaseDirectionV2.Decrease, decrease),
                     (HybridEdgeOrderItemQuantityLeaseDirectionV2.Mixed, increase && decrease),
                 })
        {
            // A direction that ends without a lease is logged by Acquired and does not stop the
            // later directions.
            if (allowed)
            {
                Acquired(
                    await _leaseAcquisition.AcquireOrderItemQuantityAsync(request, direction, cancellationToken, _retentionGate)
                        .ConfigureAwait(false),
                    OrderItemQuantityDescriptor.CommandType);
            }
        }
    }

    /// <summary>
    /// The commands an operator runs on someone's order (item cancel, campaigns): each one's
    /// capability lease; ready once all the role allows are held.
    /// </summary>
    public async Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchStaffCommandCapabilitiesAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        // Lease validity is checked once here; each descriptor's permission is filtered below.
        if (!CanPrepareOrderCreate(authenticatedLease))
        {
            return NotReady("staff_command_capability_prefetch_lease_invalid");
        }

        var ready = true;
        // Only descriptors whose permission the role grants are attempted. If none is granted,
        // ready stays true.
        foreach (var descriptor in new[] { OrderItemCancelDescriptor, CampaignApplyDescriptor, CampaignReverseDescriptor }
                     .Where(descriptor => HasRolePermission(authenticatedLease, descriptor.RequiredPermission)))
        {
            // As in the operational loop, &= keeps going after a failed acquisition so every
            // allowed lease is still attempted.
            ready &= await WarmCapabilityLeaseAsync(authenticatedLease, descriptor, cancellationToken).ConfigureAwait(false);
        }

        return ready
            ? new HybridEdgePosOrderCreatePrefetchResultV2(true, "staff_command_capability_prefetch_ready")
            : NotReady("staff_command_capability_prefetch_pending");
    }

    /// <summary>Editing a saved order adds, changes, cancels and annotates its items.</summary>
    public async Task PrefetchSavedOrderEditCapabilitiesAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        // Run in order, one after another. Each step checks the lease itself, and a step that ends
        // without a lease does not stop the next.
        await PrefetchOrderItemAddCapabilityAsync(authenticatedLease, cancellationToken).ConfigureAwait(false);
        await PrefetchOrderItemQuantityCapabilitiesAsync(authenticatedLease, cancellationToken).ConfigureAwait(false);
        await PrefetchOrderItemCancelCapabilityAsync(authenticatedLease, cancellationToken).ConfigureAwait(false);
        await PrefetchOrderItemNoteCapabilityAsync(authenticatedLease, OrderItemNoteDescriptor, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A command kind's signed inputs (as <see cref="PrepareBundlesAsync"/>) and its capability
    /// lease; ready until the earlier of the inputs' and the lease's end.
    /// </summary>
    private async Task<HybridEdgePosOrderCreatePrefetchResultV2> PrepareCapabilityAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        HybridEdgePosCommandDescriptorV2 descriptor,
        string scope,
        CancellationToken cancellationToken)
    {
        // The bundles come first. If they are not ready, their result, with its scope-prefixed
        // reason, is returned unchanged and no lease is requested.
        var bundles = await PrepareBundlesAsync(authenticatedLease, descriptor, scope, cancellationToken).ConfigureAwait(false);
        if (!bundles.Ready)
        {
            return bundles;
        }

        // With no lease service, no gate, or no buildable request, the result is not ready even
        // though the bundles are held.
        if (_leaseAcquisition is null || _retentionGate is null ||
            await TryCreateLeaseRequestAsync(authenticatedLease, cancellationToken).ConfigureAwait(false) is not { } request)
        {
            return NotReady(scope + "_prefetch_capability_lease_unavailable");
        }

        var lease = await _leaseAcquisition.AcquireForWarmupAsync(request, descriptor, _retentionGate, cancellationToken)
            .ConfigureAwait(false);
        // Ready only when a lease was acquired and carries state. The expiry becomes the earlier
        // of the two ends: bundles expiring at 12:00 with a lease ending at 11:20 give 11:20.
        return Acquired(lease, descriptor.CommandType) && lease.State is { } state
            ? bundles with { ExpiresAtUtc = state.ExpiresAtUtc < bundles.ExpiresAtUtc ? state.ExpiresAtUtc : bundles.ExpiresAtUtc }
            : NotReady(scope + "_prefetch_capability_lease_unavailable");
    }

    /// <summary>
    /// These descriptors must stay above OrderCommandInputBundleTypes, whose initializer reads
    /// them. Static initializers run in textual order, so a field placed below it would still be
    /// null there.
    /// </summary>
    private static readonly HybridEdgePosCommandDescriptorV2 OrderItemAddDescriptor =
        HybridEdgePosCommandRegistryV2.Require("order.item-added", 1, "pos-kernel-v13");

    private static readonly HybridEdgePosCommandDescriptorV2 OrderItemCancelDescriptor =
        HybridEdgePosCommandRegistryV2.Require("order.item-cancelled", 1, "pos-kernel-v7");

    private static readonly HybridEdgePosCommandDescriptorV2 OrderItemNoteDescriptor =
        HybridEdgePosCommandRegistryV2.Require("order.item-note-updated", 1, "pos-kernel-v9");

    private static readonly HybridEdgePosCommandDescriptorV2 OrderItemQuantityDescriptor =
        HybridEdgePosCommandRegistryV2.Require("order.item-quantity-updated", 1, "pos-kernel-v8");

    private static readonly HybridEdgePosCommandDescriptorV2 CampaignApplyDescriptor =
        HybridEdgePosCommandRegistryV2.Require("order.campaign-applied", 1, "pos-order-campaign-kernel-v3");

    private static readonly HybridEdgePosCommandDescriptorV2 CampaignReverseDescriptor =
        HybridEdgePosCommandRegistryV2.Require("order.campaign-reversed", 1, "pos-order-campaign-kernel-v3");

    /// <summary>
    /// The inputs of the order commands that queue this warmup (order note, item add, quantity,
    /// note and cancel, table move and merge): every bundle their descriptors require, each once.
    /// </summary>
    private static readonly string[] OrderCommandInputBundleTypes =
        new[]
        {
            OrderCreateDescriptor,
            OrderItemAddDescriptor,
            OrderItemQuantityDescriptor,
            OrderItemNoteDescriptor,
            OrderItemCancelDescriptor,
            HybridEdgePosCommandRegistryV2.Require("order.note-updated", 1, "pos-kernel-v10"),
            HybridEdgePosCommandRegistryV2.Require("order.table-move-requested", 1, "pos-order-table-move-kernel-v1"),
            HybridEdgePosCommandRegistryV2.Require("order.table-merge-requested", 1, "pos-order-merge-kernel-v1"),
        }
        .SelectMany(descriptor => descriptor.RequiredBundleTypes)
        .Distinct(StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// Warms the de-duplicated union of the order commands' required bundles.
    /// </summary>
    private Task WarmOrderInputsAsync(LocalNodeDeviceLeaseValidationResult lease, CancellationToken cancellationToken)
        => WarmBundlesAsync(lease, OrderCommandInputBundleTypes, cancellationToken);

    /// <summary>
    /// Best effort: if no binding can be built, nothing is fetched and the method returns without
    /// signalling.
    /// </summary>
    private async Task WarmBundlesAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        IEnumerable<string> bundleTypes,
        CancellationToken cancellationToken)
    {
        if (await TryCreateBindingAsync(lease, cancellationToken).ConfigureAwait(false) is not { } prepared)
        {
            return;
        }

        // Bundle types the request is not valid for are skipped rather than failing the warmup.
        foreach (var bundleType in bundleTypes.Where(prepared.Binding.AcquisitionRequest.IsValidForBundleType))
        {
            // Detached acquisitions are awaited one after another with a no-op callback. Their
            // outcomes are not inspected here.
            await _acquisition.AcquireDetachedAsync(bundleType, prepared.Binding.AcquisitionRequest, static _ => { }, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns whether a lease was acquired; false also covers a missing service, a missing gate,
    /// or an unbuildable request.
    /// </summary>
    private async Task<bool> WarmCapabilityLeaseAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
    {
        if (_leaseAcquisition is null || _retentionGate is null ||
            await TryCreateLeaseRequestAsync(lease, cancellationToken).ConfigureAwait(false) is not { } request)
        {
            return false;
        }

        var result = await _leaseAcquisition.AcquireForWarmupAsync(request, descriptor, _retentionGate, cancellationToken)
            .ConfigureAwait(false);
        return Acquired(result, descriptor.CommandType);
    }

    /// <summary>
    /// Only the Acquired kind counts. Every other kind is logged at debug level with its reason and
    /// reported as false.
    /// </summary>
    private bool Acquired(HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 result, string commandType)
    {
        if (result.Kind == HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
        {
            return true;
        }

        _logger.LogDebug(
            "Capability lease warmup for {CommandType} ended without a lease. Reason={Reason}",
            commandType,
            result.Reason);
        return false;
    }

    /// <summary>
    /// The cloud lease request of a terminal's user under this Bridge's pairing; null without a
    /// cloud device, an API address, a trusted time or a canonical user id.
    /// </summary>
    private async Task<HybridEdgeOfflineCapabilityLeaseAcquisitionRequest?> TryCreateLeaseRequestAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken)
    {
        // Configuration is read fresh on each call, so a changed pairing or API address takes
        // effect on the next request.
        var configuration = _configurationService.GetConfiguration();
        // The user id must be in the hyphenated "D" form. For example,
        // "3f2504e0-4f89-11d3-9a0c-0305e82c3301" parses, while the same digits in braces or
        // without hyphens do not, and the request is then null.
        if (await TryCreateBindingAsync(lease, cancellationToken).ConfigureAwait(false) is not { } prepared ||
            configuration.DeviceId is not { } cloudDeviceId || cloudDeviceId == Guid.Empty ||
            string.IsNullOrWhiteSpace(configuration.ApiUrl) ||
            !Guid.TryParseExact(prepared.Binding.UserId, "D", out var userId))
        {
            return null;
        }

        var binding = prepared.Binding;
        // The cloud authority carries the device token, principal lease and LAN session from the
        // binding. The locator expectation pins the cloud device, business, node, device, user,
        // role version and lease end the cloud must match.
        return new HybridEdgeOfflineCapabilityLeaseAcquisitionRequest(
            new HybridEdgeOfflineCapabilityLeaseCloudAuthority(
                configuration.ApiUrl, binding.AcquisitionRequest.DeviceToken, binding.DeviceId,
                binding.AcquisitionRequest.PrincipalLease, binding.AcquisitionRequest.ManagedLanSessionId),
            new HybridEdgePrincipalLeaseLocatorExpectation(
                cloudDeviceId, binding.BusinessId, binding.NodeId, binding.DeviceId, userId,
                binding.RoleVersion, binding.PrincipalLeaseExpiresAtUtc),
            null,
            binding.ManagedLanExpectation);
    }

    /// <summary>
    /// Readiness of a command kind: every bundle its descriptor requires is held (or fetched) and
    /// verified for this lease; the result expires with the earliest of them or the lease.
    /// </summary>
    private async Task<HybridEdgePosOrderCreatePrefetchResultV2> PrepareBundlesAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        HybridEdgePosCommandDescriptorV2 descriptor,
        string scope,
        CancellationToken cancellationToken)
    {
        // Checked before the trusted clock is read, so a refused lease costs no clock or network
        // call.
        if (LeaseRefusal(authenticatedLease, descriptor, scope) is { } refused)
        {
            return refused;
        }

        if (await TryCreateBindingAsync(authenticatedLease, cancellationToken).ConfigureAwait(false) is not
            { } prepared)
        {
            return NotReady(scope + "_prefetch_binding_unavailable");
        }

        var (binding, trustedNowUtc) = prepared;
        // Unlike the exact order, every required bundle is fetched at once, never cache-first, and
        // always with cloud fallback.
        var results = await Task.WhenAll(descriptor.RequiredBundleTypes.Select(bundleType =>
            AcquireAsync(bundleType, binding.AcquisitionRequest, false, true, cancellationToken))).ConfigureAwait(false);
        if (!TryResolveOfflineReadyBundleExpiry(descriptor.RequiredBundleTypes, results, binding.AcquisitionRequest,
                out var staleUntilUtc))
        {
            // The reason is the first unavailable result's own reason, falling back to the
            // scope-prefixed bundle reason.
            return NotReady(FirstUnavailableReason(results, scope + "_prefetch_bundles_unavailable"));
        }

        var expiresAtUtc = Earliest(staleUntilUtc, binding.PrincipalLeaseExpiresAtUtc, binding.ManagedLanExpectation?.ExpiresAtUtc);
        // A window that has already closed is not ready, even when every bundle was fetched.
        if (expiresAtUtc <= trustedNowUtc)
        {
            return NotReady(scope + "_prefetch_window_expired");
        }

        // The lifecycle snapshot result is returned only when the descriptor requires that bundle.
        // For other commands it is null.
        var snapshotIndex = descriptor.RequiredBundleTypes.IndexOf("pos-cash-shift-lifecycle-snapshot-v1");
        return new HybridEdgePosOrderCreatePrefetchResultV2(
            true,
            scope + "_prefetch_ready",
            expiresAtUtc,
            trustedNowUtc,
            CashShiftSnapshot: snapshotIndex < 0 ? null : results[snapshotIndex]);
    }

    /// <summary>
    /// Null means the lease may prepare this command. Otherwise the result carries the scope
    /// prefix, for example "cash_shift_prefetch_lease_invalid" or
    /// "cash_shift_prefetch_permission_denied".
    /// </summary>
    private static HybridEdgePosOrderCreatePrefetchResultV2? LeaseRefusal(
        LocalNodeDeviceLeaseValidationResult? lease,
        HybridEdgePosCommandDescriptorV2 descriptor,
        string scope)
    {
        if (!CanPrepareOrderCreate(lease))
        {
            return NotReady(scope + "_prefetch_lease_invalid");
        }

        // The null-forgiving operator holds because CanPrepareOrderCreate has just returned true,
        // which requires a non-null lease.
        return HasRolePermission(lease!, descriptor.RequiredPermission)
            ? null
            : NotReady(scope + "_prefetch_permission_denied");
    }

    /// <summary>
    /// Pairs the binding with the trusted instant it was built at. Callers compare every expiry
    /// with that same instant rather than reading the clock again.
    /// </summary>
    private async Task<(HybridEdgeBundleAcquisitionAuthorityBinding Binding, DateTimeOffset TrustedNowUtc)?>
        TryCreateBindingAsync(LocalNodeDeviceLeaseValidationResult lease, CancellationToken cancellationToken)
    {
        DateTimeOffset trustedNowUtc;
        try
        {
            // Cancellation and out-of-memory still propagate. Any other clock failure is logged at
            // debug level and turns into a null binding.
            trustedNowUtc = await _trustedClock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
        {
            _logger.LogDebug(exception, "The trusted bundle clock is unavailable for command preparation.");
            return null;
        }

        // A trusted time that is not strict UTC is treated the same as an unavailable clock.
        if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(trustedNowUtc))
        {
            return null;
        }

        // A new factory is built per call from the current configuration, with null as its second
        // argument.
        var created = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService)
            .Create(lease, null, trustedNowUtc);
        // The acquisition request is stamped with the same trusted instant, so bundle validity is
        // judged at the time the windows are computed from.
        return created is { IsCreated: true, Binding: { } binding }
            ? (binding with { AcquisitionRequest = binding.AcquisitionRequest.WithTrustedRequestUtc(trustedNowUtc) },
                trustedNowUtc)
            : null;
    }

    /// <summary>
    /// Three outcomes are possible. With cache preference and cloud fallback, the cache is tried
    /// first and the cloud only if nothing is cached. Without fallback, the cached result is
    /// returned whether available or not. Without cache preference but with fallback, the cloud is
    /// used directly.
    /// </summary>
    private async Task<HybridEdgeBundleAcquisitionResult> AcquireAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        bool preferLocalCache,
        bool allowCloudFallback,
        CancellationToken cancellationToken)
    {
        if (preferLocalCache || !allowCloudFallback)
        {
            var cached = await _acquisition.AcquireCachedAsync(bundleType, request, cancellationToken).ConfigureAwait(false);
            if (cached.IsAvailable || !allowCloudFallback)
            {
                return cached;
            }
        }

        return await _acquisition.AcquireAsync(bundleType, request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The fallback is also used when every result is available but the readiness check failed for
    /// another reason, such as a bundle type the request is not valid for, or when the first
    /// unavailable result has no reason.
    /// </summary>
    private static string FirstUnavailableReason(IEnumerable<HybridEdgeBundleAcquisitionResult> results, string fallback)
        => results.FirstOrDefault(result => !result.IsAvailable)?.Reason ?? fallback;

    /// <summary>
    /// For example, 12:00, 11:30 and null give 11:30. 12:00, 11:30 and 11:10 give 11:10.
    /// </summary>
    private static DateTimeOffset Earliest(DateTimeOffset first, DateTimeOffset second, DateTimeOffset? third)
    {
        var earliest = first < second ? first : second;
        return third is { } value && value < earliest ? value : earliest;
    }

    /// <summary>
    /// Only readiness and reason are set. Expiry, not-before and generation id keep their defaults.
    /// </summary>
    private static HybridEdgePosOrderCreatePrefetchResultV2 NotReady(string reason) => new(false, reason);

    /// <summary>
    /// Disposing the queue is the only cleanup; the injected services are left to their owner.
    /// </summary>
    public void Dispose() => _warmups.Dispose();

    /// <summary>
    /// A local-first command must still have this much capability time left when it starts.
    /// </summary>
    internal static readonly TimeSpan LocalFirstCommandStartSafetyWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The signed bundles an order is built from: the bootstrap, the menu, the floor and the stock
    /// list.
    /// </summary>
    internal static readonly IReadOnlyList<string> OrderCreateInputBundleTypes =
    [
        "pos-bootstrap-v1",
        "pos-catalog-v1",
        "pos-floor-v3",
        "pos-inventory-authority-v1",
    ];

    /// <summary>
    /// Only a valid, undenied lease with a business, node, device and user can prepare orders.
    /// </summary>
    internal static bool CanPrepareOrderCreate(LocalNodeDeviceLeaseValidationResult? lease)
        => lease is { IsValid: true, BusinessId: > 0, PrincipalLeaseDenyReason: null }
           && !string.IsNullOrWhiteSpace(lease.NodeId)
           && !string.IsNullOrWhiteSpace(lease.DeviceId)
           && !string.IsNullOrWhiteSpace(lease.UserId);

    /// <summary>
    /// On top of order creation's lease rules, the role must grant "CanAdjustInventory".
    /// </summary>
    internal static bool CanPrepareInventoryStock(LocalNodeDeviceLeaseValidationResult? lease)
        => CanPrepareOrderCreate(lease) && HasRolePermission(lease!, "CanAdjustInventory");

    /// <summary>
    /// A courier sees deliveries without managing them.
    /// </summary>
    internal static bool UsesDeliveryCourierLease(LocalNodeDeviceLeaseValidationResult? lease)
        => lease is { IsValid: true }
           && HasRolePermission(lease, "CanViewDelivery")
           && !HasRolePermission(lease, "CanManageDelivery");

    /// <summary>
    /// Succeeds only when every bundle type has an available, verified copy valid for the request;
    /// the result is the earliest stale-until time among them.
    /// </summary>
    internal static bool TryResolveOfflineReadyBundleExpiry(
        IReadOnlyList<string> bundleTypes,
        IReadOnlyList<HybridEdgeBundleAcquisitionResult> results,
        HybridEdgeBundleAcquisitionRequest request,
        out DateTimeOffset expiresAtUtc)
    {
        // Null arguments throw. An empty list or mismatched counts return false with a default
        // expiry instead.
        ArgumentNullException.ThrowIfNull(bundleTypes);
        ArgumentNullException.ThrowIfNull(results);
        ArgumentNullException.ThrowIfNull(request);
        expiresAtUtc = default;
        if (bundleTypes.Count == 0 || bundleTypes.Count != results.Count)
        {
            return false;
        }

        // For example, stale-until times of 12:00, 11:00 and 13:00 resolve to 11:00.
        DateTimeOffset? earliest = null;
        for (var index = 0; index < bundleTypes.Count; index++)
        {
            var result = results[index];
            // One bundle that is invalid for the request, unavailable or unverified fails the
            // whole set. Partial readiness is never reported.
            if (!request.IsValidForBundleType(bundleTypes[index]) ||
                result is not { IsAvailable: true } ||
                result.VerifiedEnvelope?.Manifest is not { } manifest)
            {
                return false;
            }

            if (earliest is null || manifest.StaleUntilUtc < earliest)
            {
                earliest = manifest.StaleUntilUtc;
            }
        }

        // Safe to unwrap: the list is non-empty, and every pass through the loop either returned
        // false or set earliest.
        expiresAtUtc = earliest!.Value;
        return true;
    }

    /// <summary>
    /// Denies everything unless the role snapshot, its hash and the user id are present and the
    /// snapshot validates against the lease's business, user and role version. No permission is
    /// read from an unvalidated snapshot.
    /// </summary>
    private static bool HasRolePermission(LocalNodeDeviceLeaseValidationResult lease, string permission)
    {
        if (lease.RoleSnapshotJson is null ||
            lease.PermissionsHash is null ||
            lease.UserId is null ||
            !LocalNodeRoleSnapshotIntegrity.TryValidate(
                lease.RoleSnapshotJson,
                lease.PermissionsHash,
                lease.BusinessId,
                lease.UserId,
                lease.RoleVersion,
                out var snapshot) ||
            snapshot is null)
        {
            return false;
        }

        // A business-owner flag in either casing grants every permission, whatever the permissions
        // list holds.
        if (IsTrue(snapshot["isBusinessOwner"]) || IsTrue(snapshot["IsBusinessOwner"]))
        {
            return true;
        }

        // Permissions may be an array of names, matched ordinally and case-sensitively, or an
        // object of boolean flags. Any other shape grants nothing.
        return snapshot["permissions"] switch
        {
            JsonArray names => names.Any(node =>
                node is JsonValue value && value.TryGetValue<string>(out var name) &&
                string.Equals(name, permission, StringComparison.Ordinal)),
            JsonObject flags => flags.TryGetPropertyValue(permission, out var flag) && IsTrue(flag),
            _ => false,
        };
    }

    /// <summary>
    /// Only a JSON boolean true counts. The string "true", the number 1 or a missing node read as
    /// false.
    /// </summary>
    private static bool IsTrue(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;
}
