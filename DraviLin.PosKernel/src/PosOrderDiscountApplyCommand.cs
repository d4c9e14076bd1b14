namespace DraviLin.PosKernel;

/// <summary>
/// A command that applies an order-level discount, either as an amount or as a percentage.
/// PercentValue is the whole percent (5 for %5).
/// </summary>
public sealed record PosOrderDiscountApplyCommand(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    string DiscountType,
    decimal Amount,
    decimal? PercentValue,
    string Reason);
