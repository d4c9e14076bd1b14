/*
 * Immutable records hold one business day's payment summary for a business and node, with
 * per-method totals, refund and unconfirmed figures, day bounds and commission lines.
 */
using DraviLin.Shared.HybridEdge;
using DraviLin.Shared.Helpers;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Record equality compares PaymentTypes, Commissions and other reference members by reference, so
/// two summaries whose lists hold the same contents are still unequal.
/// </summary>
internal sealed record LocalDayPaymentSummary(
    int BusinessId,
    string NodeId,
    string BusinessDate,
    bool HistoryComplete,
    DateTimeOffset? CloudSyncedThroughUtc,
    IReadOnlyList<PaymentMethodAggregation> PaymentTypes,
    decimal CashTotal,
    decimal CardTotal,
    decimal OtherTotal,
    decimal NetTotal,
    int RefundCount,
    decimal RefundTotal,
    bool RefundsProven,
    int UnconfirmedCount,
    decimal UnconfirmedAmount,
    int UnverifiedOrderCount)
{
    /// <summary>
    /// The primary constructor does not set these init-only members, so any left out of an object
    /// initializer keep their defaults: zero, false, default(DateTimeOffset) or null.
    /// </summary>
    public int BusinessDayCutoffMinutes { get; init; }
    public bool BusinessDayCutoffKnown { get; init; }
    public DateTimeOffset BusinessDayStartUtc { get; init; }
    public DateTimeOffset BusinessDayEndUtc { get; init; }
    public DateTimeOffset? CloudFiguresAtUtc { get; init; }
    public int LocalWorkAfterCloudFiguresCount { get; init; }
    public IReadOnlyList<LocalDayPaymentCommission> Commissions { get; init; }
    public decimal TotalCommission { get; init; }
    public BridgeGiftCardPrepaymentV1? GiftCardPrepayment { get; init; }
    public decimal? CustomerAccountPaymentTotal { get; init; }
    public int? CustomerAccountPaymentOrderCount { get; init; }
    public LocalDayCashSection Cash { get; init; }
}

/// <summary>
/// Holds one commission line per payment method.
/// </summary>
internal sealed record LocalDayPaymentCommission(
    string Method,
    decimal GrossAmount,
    decimal CommissionRate,
    decimal CommissionAmount,
    decimal NetAmount);
