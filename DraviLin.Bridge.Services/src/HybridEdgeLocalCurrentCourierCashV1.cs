namespace DraviLin.Bridge.Services;

/// <summary>
/// One courier's line in the courier cash list: the cash the courier holds and how many
/// collections it counts.
/// </summary>
internal sealed record HybridEdgeLocalCurrentCourierCashV1(
    string CourierStableSyncId,
    string Name,
    bool IsActive,
    decimal Amount,
    int CollectionCount,
    string? UserStableSyncId = null);
