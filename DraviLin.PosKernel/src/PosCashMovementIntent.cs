/*
 * Immutable positional record for one cash movement tied to a payment, order, register and cash
 * shift, with before-and-after versions and expected closing amounts.
 */
namespace DraviLin.PosKernel;

public sealed record PosCashMovementIntent(
    string PaymentStableSyncId,
    string OrderStableSyncId,
    string RegisterStableSyncId,
    string CashShiftStableSyncId,
    long RegisterEpoch,
    long PreviousVersion,
    long ResultingVersion,
    decimal PreviousExpectedClosingAmount,
    decimal ResultingExpectedClosingAmount,
    decimal Amount,
    string CurrencyCode,
    string Direction,
    DateTimeOffset OccurredAtUtc);
