/*
 * Declares the seams for admitting POS commands. An admission strategy carries a descriptor and
 * evaluates a request against a bundle authority binding, and an intake core accepts a request
 * using a given strategy. Separate intake services exist for order create, item cancel, item note,
 * item quantity and payment. Capability lease acquisition is split per command kind. Each floor
 * source, for item moves, table merges and table operational state, pairs a bundle acquisition
 * request with a kernel command and returns evidence for that command.
 */
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services
{
    internal interface IHybridEdgePosCommandAdmissionStrategyV2
    {
        /// <summary>
        /// The descriptor is a property, so a strategy exposes the command it describes without any
        /// call.
        /// </summary>
        HybridEdgePosCommandDescriptorV2 Descriptor { get; }

        Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
            HybridEdgeOperationIntakeRequestV2 request,
            HybridEdgeBundleAcquisitionAuthorityBinding binding,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgePosCommandIntakeCoreV2
    {
        /// <summary>
        /// The core receives the strategy as an argument, so one intake path can serve different
        /// command kinds.
        /// </summary>
        Task<HybridEdgePosCommandIntakeCoreResultV2> TryAcceptAsync(
            HybridEdgeOperationIntakeRequestV2 request,
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            IHybridEdgePosCommandAdmissionStrategyV2 strategy,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgePosOrderCreateCommandIntakeService
    {
        Task<HybridEdgePosOrderCreateCommandIntakeResult> TryAcceptAsync(
            HybridEdgeOperationIntakeRequestV2 request,
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            CancellationToken cancellationToken);

        /// <summary>
        /// This overload adds preparedGenerationContextId and returns the same result type as the
        /// one above.
        /// </summary>
        Task<HybridEdgePosOrderCreateCommandIntakeResult> TryAcceptAsync(
            HybridEdgeOperationIntakeRequestV2 request,
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            string preparedGenerationContextId,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgePosOrderItemCancelCapabilityLeaseAcquisitionV2
    {
        Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> TryAcquireActiveAsync(
            HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgePosOrderItemCancelCommandIntakeCoreServiceV2
    {
        Task<HybridEdgePosOrderItemCancelCommandIntakeResultV2> TryAcceptAsync(
            HybridEdgeOperationIntakeRequestV2 request,
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgePosOrderItemMoveFloorSourceV3
    {
        Task<HybridEdgePosOrderItemMoveFloorEvidenceV3> AcquireAsync(
            HybridEdgeBundleAcquisitionRequest request,
            PosOrderItemMoveCommand command,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgePosOrderItemNoteCapabilityLeaseAcquisitionV2
    {
        Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> TryAcquireActiveAsync(
            HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgePosOrderItemNoteCommandIntakeCoreServiceV2
    {
        Task<HybridEdgePosOrderItemNoteCommandIntakeResultV2> TryAcceptAsync(
            HybridEdgeOperationIntakeRequestV2 request,
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgePosOrderItemQuantityCapabilityLeaseAcquisitionV2
    {
        /// <summary>
        /// Unlike the cancel and note acquisitions, this one also takes a quantity lease direction.
        /// </summary>
        Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> TryAcquireActiveAsync(
            HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
            HybridEdgeOrderItemQuantityLeaseDirectionV2 direction,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgePosOrderItemQuantityCommandIntakeCoreServiceV2
    {
        Task<HybridEdgePosOrderItemQuantityCommandIntakeResultV2> TryAcceptAsync(
            HybridEdgeOperationIntakeRequestV2 request,
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgePosOrderTableMergeFloorSourceV3
    {
        Task<HybridEdgePosOrderTableMergeFloorEvidenceV3> AcquireAsync(
            HybridEdgeBundleAcquisitionRequest request,
            PosOrderMergeCommand command,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgePosPaymentCommandIntakePath
    {
        /// <summary>
        /// Takes a prepared authority context id in addition to the request and the authenticated
        /// lease.
        /// </summary>
        Task<HybridEdgePosPaymentCommandIntakeResultV2> TryAcceptPostAdmissionAsync(
            HybridEdgeOperationIntakeRequestV2 request,
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            string preparedAuthorityContextId,
            CancellationToken cancellationToken);

        /// <summary>
        /// Both warmup methods return void, so the caller cannot await or observe the queued work.
        /// </summary>
        void QueueCustomerReadWarmupAfterResponse(HybridEdgePosPaymentCustomerValueLedgerWarmupIntentV1 warmupIntent);

        void QueueGiftCardWarmupAfterResponse(HybridEdgePosPaymentGiftCardWarmupIntentV1 warmupIntent);
    }

    internal interface IHybridEdgePosTableOperationalStateFloorSourceV3
    {
        Task<HybridEdgePosTableOperationalStateFloorEvidenceV3> AcquireAsync(
            HybridEdgeBundleAcquisitionRequest request,
            PosTableOperationalStateCommand command,
            CancellationToken cancellationToken);
    }
}
