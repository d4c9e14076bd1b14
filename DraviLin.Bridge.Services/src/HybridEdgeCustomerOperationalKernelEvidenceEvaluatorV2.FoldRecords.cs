/*
 * Declares the private and internal record shapes that the partial evaluator uses for folding.
 * Aggregate overlay entries and stored discount overlays are both turned into one fold event type,
 * so they can be handled together. A protected base pairs an order state with a customer sync id
 * and an overlay tail. Two records carry customer-account charge state and settlement-payment
 * transitions.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared.DTOs;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    private sealed partial record OrderCustomerSignedBaseResolutionV2;

    private sealed record ProtectedLocalOrderBaseV2(
        HybridEdgeCurrentOrderStateV1 Base,
        string CustomerStableSyncId,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> Tail);

    private sealed record OrderCustomerFoldEventV2(
        long LocalSequence,
        string OperationId,
        string OrderStableSyncId,
        long PreviousVersion,
        long ResultingVersion,
        long? TerminalAckResultingVersion,
        string TransportState,
        HybridEdgeAggregateOverlayEntryV2? AggregateEntry)
    {
        /// <summary>
        /// The aggregate id becomes the order sync id. The terminal-ack version is null when the
        /// entry has no ack, and the entry itself is kept.
        /// </summary>
        internal static OrderCustomerFoldEventV2 ForAggregate(HybridEdgeAggregateOverlayEntryV2 entry)
            => new(
                entry.LocalSequence,
                entry.OperationId,
                entry.AggregateId,
                entry.PreviousAggregateVersion,
                entry.ResultingAggregateVersion,
                entry.TerminalAck?.ResultingAggregateVersion,
                entry.TransportState,
                entry);

        /// <summary>
        /// Discount events never carry a terminal-ack version or an aggregate entry, so a null
        /// AggregateEntry marks them.
        /// </summary>
        internal static OrderCustomerFoldEventV2 ForDiscount(HybridEdgePosOrderDiscountStoredOverlayV2 entry)
            => new(
                entry.LocalSequence,
                entry.Payload.OperationId,
                entry.Payload.OrderStableSyncId,
                entry.Payload.PreviousOrderVersion,
                entry.Payload.ResultingOrderVersion,
                null,
                entry.TransportState,
                null);
    }

    /// <summary>
    /// The active-charge flag is nullable, so it can stay unset beside true and false.
    /// </summary>
    internal sealed record CustomerAccountChargeStateV2(
        bool? HasActiveCustomerAccountCharge,
        ImmutableHashSet<string> CustomerAccountSettlementPaymentSourceOperationIds,
        bool HasLocalChargeSettlementCandidate = false);

    internal sealed record CustomerAccountSettlementPaymentTransitionV2(
        string PaymentSourceOperationId,
        bool IsCreated,
        bool ReopensCharge,
        bool SettlesCharge);
}
