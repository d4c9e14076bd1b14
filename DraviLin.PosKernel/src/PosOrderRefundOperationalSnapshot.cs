using System.Collections.Immutable;
using System.Runtime;

namespace DraviLin.PosKernel;

/// <summary>
/// Evidence of an order's operational state at the moment of control.
/// </summary>
public sealed record PosOrderRefundOperationalSnapshot(
    string SnapshotSha256,
    string OrderStableSyncId,
    long OrderVersion,
    string OrderStatus,
    string OrderType,
    string CurrencyCode,
    decimal TotalAmount,
    decimal FinalAmount,
    decimal AmountPaid,
    decimal AmountDue,
    decimal ChangeAmount,
    decimal RefundDueAmount,
    decimal ActiveManualDiscountAmount,
    decimal ActiveCampaignDiscountAmount,
    string DeliveryStatus,
    bool IsDeliveryWorkflowBypassed,
    bool IsActuallyDelivered,
    ImmutableArray<PosOrderRefundOperationalItemEvidence> Items,
    ImmutableArray<PosOrderRefundOperationalTenderEvidence> Tenders);
