namespace DraviLin.Bridge.Services;

/// <summary>
/// The cash shift a lease currently works under and whether its lifecycle leaves it open.
/// </summary>
internal sealed record HybridEdgeFullOfflineCurrentCashShiftV1(
    Guid CashShiftSyncId,
    bool IsOpen);
