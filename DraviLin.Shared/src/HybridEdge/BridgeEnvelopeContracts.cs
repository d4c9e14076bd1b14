/*
 * Immutable contract records for bridge envelopes: a struct reporting the outcome of reading order
 * numbering as a kind plus an optional value, and a report-day payload that nests commission rates
 * and per-day close facts, including a gift card prepayment breakdown.
 */
namespace DraviLin.Shared.HybridEdge;

public readonly record struct BridgeOrderNumberingReadV1(BridgeOrderNumberingReadKindV1 Kind, BridgeOrderNumberingV1? Value)
{
    public static BridgeOrderNumberingReadV1 Absent { get; } =
        new(BridgeOrderNumberingReadKindV1.Absent, null);
    public static BridgeOrderNumberingReadV1 Malformed { get; } =
        new(BridgeOrderNumberingReadKindV1.Malformed, null);
    /// <summary>
    /// True for Absent and Malformed, both of which carry a null Value; every other kind gives
    /// false.
    /// </summary>
    public bool KeepsLast => Kind is BridgeOrderNumberingReadKindV1.Absent or BridgeOrderNumberingReadKindV1.Malformed;
}

public sealed record BridgeReportDayV1(
    int BusinessDayCutoffMinutes,
    IReadOnlyList<BridgeReportCommissionRateV1> CommissionRates,
    IReadOnlyList<BridgeDayCloseFactsV1> Days,
    DateTimeOffset ComputedAtUtc)
{
    /// <summary>
    /// The record's constructor does not check its lists against these caps.
    /// </summary>
    public const int MaximumCommissionRates = 200;
    public const int MaximumDays = 2;
    public const int MaximumShifts = 50;
}

public sealed record BridgeReportCommissionRateV1(string Method, decimal Rate);

public sealed record BridgeDayCloseFactsV1(
    string BusinessDate,
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    BridgeGiftCardPrepaymentV1 GiftCardPrepayment,
    decimal CustomerAccountPaymentTotal,
    int CustomerAccountPaymentOrderCount,
    BridgeDayCashV1 Cash);

public sealed record BridgeGiftCardPrepaymentV1(
    decimal Total,
    int Count,
    decimal Cash,
    decimal Card,
    decimal BankTransfer,
    decimal Other,
    decimal Unrecorded,
    decimal Redeemed);
