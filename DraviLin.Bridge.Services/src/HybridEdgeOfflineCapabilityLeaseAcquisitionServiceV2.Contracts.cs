/*
 * Declares the edge-side contract for obtaining offline capability leases for POS commands, along
 * with a record that pairs a cash-shift snapshot with its dispatch bundle pin. Only
 * AcquireOrderItemAddAsync and IsCurrentParentAuthorityAsync lack a default body. Every other
 * member is a default interface method that returns a fixed Unavailable or Rejected result, or
 * null, so an implementation supports only the operations it overrides. AcquireAsync is the
 * descriptor-based entry point and forwards just the "order.item-added" command type to
 * AcquireOrderItemAddAsync.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Bundle defaults to null, so a snapshot and pin can be carried without an accompanying bundle
/// acquisition result.
/// </summary>
internal sealed record HybridEdgeExactCashShiftSnapshotArtifactV2(
    PosCashShiftLifecycleSnapshotPayloadV1 Snapshot,
    HybridEdgeCommandDispatchBundlePinV2 Pin,
    HybridEdgeBundleAcquisitionResult? Bundle = null);

internal interface IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2
{
    Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> AcquireOrderItemAddAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// One of the two members every implementation must supply, since it has no default body.
    /// </summary>
    Task<bool> IsCurrentParentAuthorityAsync(
        HybridEdgeOfflineCapabilityLeaseStateV2 state,
        CancellationToken cancellationToken);

    /// <summary>
    /// The default reports Unavailable rather than Rejected, unlike the non-warmup Acquire
    /// defaults, and it ignores the descriptor and activation gate.
    /// </summary>
    Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> AcquireForWarmupAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgePosCommandDescriptorV2 descriptor,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate? activationGate,
        CancellationToken cancellationToken)
        => Task.FromResult(HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Unavailable(
            "offline_capability_lease_v2_warmup_unavailable"));

    Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> AcquireAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
    {
        // Through the null-conditional access, a null descriptor yields a null command type that
        // fails this comparison, so it is rejected instead of throwing. The Ordinal comparison is
        // case-sensitive, so "Order.Item-Added" is also rejected.
        if (!string.Equals(descriptor?.CommandType, "order.item-added", StringComparison.Ordinal))
            return Task.FromResult(HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Rejected("offline_capability_lease_v2_command_unsupported"));
        // The request and cancellation token are passed through unchanged, so any implementation
        // that overrides AcquireOrderItemAddAsync automatically serves this command through the
        // generic path.
        return AcquireOrderItemAddAsync(request, cancellationToken);
    }

    /// <summary>
    /// The activation gate is the last, optional parameter and is ignored by the default, which
    /// rejects every refresh.
    /// </summary>
    Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> RefreshCashFencedReadBaseAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate? activationGate = null)
        => Task.FromResult(HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Rejected(
            "offline_capability_lease_v2_cash_read_base_refresh_unsupported"));

    /// <summary>
    /// Both TryAcquireActiveAsync overloads and the other TryAcquireActive defaults return the same
    /// reason code, so a caller cannot tell from the result which of them declined.
    /// </summary>
    Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> TryAcquireActiveAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
        => Task.FromResult(HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Unavailable(
            "offline_capability_lease_v2_active_unavailable"));

    /// <summary>
    /// Selected by a quantity direction instead of a command descriptor.
    /// </summary>
    Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> TryAcquireActiveAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgeOrderItemQuantityLeaseDirectionV2 direction,
        CancellationToken cancellationToken)
        => Task.FromResult(HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Unavailable(
            "offline_capability_lease_v2_active_unavailable"));

    Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> TryAcquireActiveInventoryOrderLifecycleAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        string action,
        CancellationToken cancellationToken)
        => Task.FromResult(HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Unavailable(
            "offline_capability_lease_v2_active_unavailable"));

    Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> TryAcquireActiveLowStockAcknowledgementAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        string action,
        CancellationToken cancellationToken)
        => Task.FromResult(HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Unavailable(
            "offline_capability_lease_v2_active_unavailable"));

    /// <summary>
    /// Null means no exact cached snapshot is available; the default returns null regardless of
    /// requireFresh or the fence state.
    /// </summary>
    Task<HybridEdgeExactCashShiftSnapshotArtifactV2?> TryReadExactCachedCashShiftSnapshotAsync(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCashRegisterFenceStateV2 cashFence,
        bool requireFresh,
        CancellationToken cancellationToken)
        => Task.FromResult<HybridEdgeExactCashShiftSnapshotArtifactV2?>(null);

    /// <summary>
    /// Like the inventory lifecycle overload, the activation gate is optional and unused by the
    /// default, which rejects with the same unsupported-command code that AcquireAsync uses.
    /// </summary>
    Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> AcquireOrderItemQuantityAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgeOrderItemQuantityLeaseDirectionV2 direction,
        CancellationToken cancellationToken,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate? activationGate = null)
        => Task.FromResult(HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Rejected(
            "offline_capability_lease_v2_command_unsupported"));

    Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> AcquireInventoryOrderLifecycleAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        string action,
        CancellationToken cancellationToken,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate? activationGate = null)
        => Task.FromResult(HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Rejected(
            "offline_capability_lease_v2_command_unsupported"));

    /// <summary>
    /// Unlike the quantity and inventory acquisitions, this one takes no activation gate.
    /// </summary>
    Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> AcquireLowStockAcknowledgementAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        string action,
        CancellationToken cancellationToken)
        => Task.FromResult(HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Rejected(
            "offline_capability_lease_v2_command_unsupported"));

    /// <summary>
    /// Null signals that no register-open source lease could be read.
    /// </summary>
    Task<HybridEdgeOfflineCapabilityLeaseStateV2?> TryReadRegisterOpenSourceLeaseAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        CancellationToken cancellationToken)
        => Task.FromResult<HybridEdgeOfflineCapabilityLeaseStateV2?>(null);
}
