using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// Ảnh chụp bất biến của một đơn hàng đang mở, gồm các số tiền, trạng thái và các dòng hàng.
/// </summary>
public sealed record PosOpenOrderSnapshot(
    string SnapshotHash,
    string OrderStableSyncId,
    long Version,
    string? TableStableSyncId,
    string OrderType,
    string Status,
    string CurrencyCode,
    decimal TotalAmount,
    decimal DiscountAmount,
    decimal TaxAmount,
    decimal FinalAmount,
    decimal AmountPaid,
    decimal AmountDue,
    decimal ChangeAmount,
    bool IsPrePaid,
    string DeliveryStatus,
    bool IsDeliveryWorkflowBypassed,
    bool HasPaymentHistory,
    bool HasRefundHistory,
    bool HasCampaignHistory,
    ImmutableArray<PosOpenOrderItemSnapshot> Items,
    bool IsActuallyDelivered = false);
