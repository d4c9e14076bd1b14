/*
 * Declares the readiness contract a bridge service uses to ensure point-of-sale commands such as
 * order create, cash shift and movement, refunds, campaigns, staff, inventory and purchase
 * operations have their data prefetched for an authenticated device lease. Only four members lack
 * a default body and must be implemented. Every other member defaults to one of three behaviours:
 * it reports not ready with a fixed snake_case reason, it returns an already completed task, or it
 * does nothing. Callers can therefore invoke any member on any implementation and treat
 * "unavailable" as a normal outcome rather than a failure.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Default bodies are C# default interface members, so they run only when the call goes through
/// this interface type; a class that does not redeclare a member does not expose it on its own
/// type.
/// </summary>
internal interface IHybridEdgePosOrderCreatePrefetchServiceV2
{
    /// <summary>
    /// One of the four members with no default, so every implementation must supply it; it receives
    /// only the lease, unlike PrefetchExactAsync, which also gets the intake request.
    /// </summary>
    Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken);

    /// <summary>
    /// Must be implemented. The optional values (no snapshot pin, preferLocalCache false,
    /// allowCloudFallback true) are bound at the call site from this declaration, so callers
    /// through the interface get these defaults even if an implementation declares different ones.
    /// </summary>
    Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchExactAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken,
        HybridEdgePosOrderCreateCatalogSnapshotPinV1? catalogSnapshotPin = null,
        bool preferLocalCache = false,
        bool allowCloudFallback = true);

    /// <summary>
    /// Must be implemented; together with PrefetchCashMovementAsync it covers the cash paths that
    /// have no fallback body.
    /// </summary>
    Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchCashShiftLifecycleAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken);

    /// <summary>
    /// Must be implemented, with the same lease-only shape as the cash shift lifecycle prefetch.
    /// </summary>
    Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchCashMovementAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken);

    /// <summary>
    /// The default returns an already completed result with Ready false, so awaiting it costs
    /// nothing; the reason string is what lets a caller tell which capability was missing.
    /// </summary>
    Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchCashCapabilitiesAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => Task.FromResult(new HybridEdgePosOrderCreatePrefetchResultV2(
            Ready: false,
            Reason: "cash_capability_prefetch_unavailable"));

    Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchOperationalCapabilitiesAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => Task.FromResult(new HybridEdgePosOrderCreatePrefetchResultV2(
            Ready: false,
            Reason: "operational_capability_prefetch_unavailable"));

    /// <summary>
    /// Returns nothing, so a caller cannot observe success or failure; the default is empty, and
    /// the descriptor is ignored unless an implementation overrides this.
    /// </summary>
    void QueueCapabilityWarmupAfterResponse(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
    }

    void QueueCashShiftWarmupAfterResponse(LocalNodeDeviceLeaseValidationResult authenticatedLease)
    {
    }

    /// <summary>
    /// Same not-ready default pattern, with a reason unique to inventory stock.
    /// </summary>
    Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchInventoryStockCapabilityAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => Task.FromResult(new HybridEdgePosOrderCreatePrefetchResultV2(
            Ready: false,
            Reason: "inventory_stock_capability_prefetch_unavailable"));

    /// <summary>
    /// Empty default; takes only the lease, so any warmup it schedules cannot depend on a command
    /// descriptor.
    /// </summary>
    void QueueInventoryStockCapabilityWarmupAfterResponse(
        LocalNodeDeviceLeaseValidationResult authenticatedLease)
    {
    }

    /// <summary>
    /// The default reports not ready, so a warmup path that relies on it stays unready until an
    /// implementation overrides it.
    /// </summary>
    Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchOrderCreateForWarmupAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => Task.FromResult(new HybridEdgePosOrderCreatePrefetchResultV2(
            Ready: false,
            Reason: "order_create_background_prefetch_unavailable"));

    /// <summary>
    /// Default readiness is not ready; a caller checking generic order create readiness must handle
    /// Ready false as the baseline.
    /// </summary>
    Task<HybridEdgePosOrderCreatePrefetchResultV2> ReadGenericOrderCreateReadinessAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => Task.FromResult(new HybridEdgePosOrderCreatePrefetchResultV2(
            Ready: false,
            Reason: "order_created_v2_generic_readiness_unavailable"));

    void QueueGenericOrderCreateWarmupAfterResponse(
        LocalNodeDeviceLeaseValidationResult authenticatedLease)
    {
    }

    Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchPurchaseOrderCapabilityAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => Task.FromResult(new HybridEdgePosOrderCreatePrefetchResultV2(
            Ready: false,
            Reason: "purchase_order_capability_prefetch_unavailable"));

    Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchPurchaseDocumentCapabilityAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => Task.FromResult(new HybridEdgePosOrderCreatePrefetchResultV2(
            Ready: false,
            Reason: "purchase_document_capability_prefetch_unavailable"));

    /// <summary>
    /// Unlike its neighbours, this returns a bundle acquisition result built by Unavailable; the
    /// default ignores the cashMovement flag and gives the same reason for both cash shift and cash
    /// movement requests.
    /// </summary>
    Task<HybridEdgeBundleAcquisitionResult> ReadCashShiftSnapshotAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        bool cashMovement,
        CancellationToken cancellationToken)
        => Task.FromResult(HybridEdgeBundleAcquisitionResult.Unavailable("cash_shift_exact_snapshot_unavailable"));

    Task<HybridEdgePosOrderCreatePrefetchResultV2> ReadCashMovementContextAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => Task.FromResult(new HybridEdgePosOrderCreatePrefetchResultV2(
            Ready: false,
            Reason: "cash_movement_context_unavailable"));

    Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchCustomerCapabilitiesAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => Task.FromResult(new HybridEdgePosOrderCreatePrefetchResultV2(
            Ready: false,
            Reason: "customer_capability_prefetch_unavailable"));

    /// <summary>
    /// The default ignores allowCloudFallback; its true default is still bound at call sites
    /// through this interface.
    /// </summary>
    Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchOrderRefundCapabilityAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken,
        bool allowCloudFallback = true)
        => Task.FromResult(new HybridEdgePosOrderCreatePrefetchResultV2(
            Ready: false,
            Reason: "order_refund_capability_prefetch_unavailable"));

    Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchOrderCampaignApplyCapabilityAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => Task.FromResult(new HybridEdgePosOrderCreatePrefetchResultV2(
            Ready: false,
            Reason: "order_campaign_apply_capability_prefetch_unavailable"));

    Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchOrderCampaignReverseCapabilityAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => Task.FromResult(new HybridEdgePosOrderCreatePrefetchResultV2(
            Ready: false,
            Reason: "order_campaign_reverse_capability_prefetch_unavailable"));

    Task<HybridEdgePosOrderCreatePrefetchResultV2> ReadOrderItemNoteCapabilityAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => Task.FromResult(new HybridEdgePosOrderCreatePrefetchResultV2(
            Ready: false,
            Reason: "order_item_note_readiness_unavailable"));

    /// <summary>
    /// Takes a warmup intent instead of a lease, so everything the warmup needs must be carried in
    /// that intent; the default is empty.
    /// </summary>
    void QueueOrderRefundCapabilityWarmupAfterResponse(
        HybridEdgePosOrderRefundCapabilityWarmupIntentV2 warmupIntent)
    {
    }

    /// <summary>
    /// Empty default; it receives both the warmup intent and the lease.
    /// </summary>
    void QueueOrderCreateWarmupAfterResponse(
        HybridEdgePosOrderCreateWarmupIntentV2 warmupIntent,
        LocalNodeDeviceLeaseValidationResult authenticatedLease)
    {
    }

    /// <summary>
    /// Returns a plain Task with no readiness result, so a caller learns nothing about the outcome
    /// beyond completion or an exception; the default completes immediately.
    /// </summary>
    Task PrefetchOrderItemQuantityCapabilitiesAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <summary>
    /// Same plain Task shape, with a default that completes immediately.
    /// </summary>
    Task PrefetchOrderItemAddCapabilityAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <summary>
    /// Same plain Task shape, with a default that completes immediately.
    /// </summary>
    Task PrefetchOrderItemCancelCapabilityAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <summary>
    /// Same not-ready default pattern, with a reason unique to staff commands.
    /// </summary>
    Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchStaffCommandCapabilitiesAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => Task.FromResult(new HybridEdgePosOrderCreatePrefetchResultV2(
            Ready: false,
            Reason: "staff_command_capability_prefetch_unavailable"));

    /// <summary>
    /// The default completes at once and ignores the descriptor, although an implementation can use
    /// it to narrow which item note capability to fetch.
    /// </summary>
    Task PrefetchOrderItemNoteCapabilityAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <summary>
    /// Plain Task whose default completes immediately; like the other Task-only prefetches, it
    /// reports no readiness result to the caller.
    /// </summary>
    Task PrefetchSavedOrderEditCapabilitiesAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => Task.CompletedTask;
}
