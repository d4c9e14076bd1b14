namespace DraviLin.Bridge.Services;

/// <summary>
/// Effective current shift evidence after synchronized authority is combined
/// with immutable durable local current-code authority.
/// </summary>
internal sealed record HybridEdgeCurrentCashShiftState(
    string CashShiftStableSyncId,
    string RegisterStableSyncId,
    long RegisterEpoch,
    long Version,
    string CurrencyCode,
    decimal ExpectedClosingAmount,
    bool IsOpen)
{
    /// <summary>
    /// This is true when the local current-code record was part of the combined result. It defaults
    /// to false because the positional constructor does not set it.
    /// </summary>
    internal bool IncludesDurableLocalCurrent { get; init; }
}
