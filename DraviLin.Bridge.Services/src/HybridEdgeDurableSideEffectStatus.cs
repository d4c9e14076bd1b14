namespace DraviLin.Bridge.Services;

/// <summary>
/// Where a durable side effect of a payment stands. Missing means no record exists.
/// </summary>
internal enum HybridEdgeDurableSideEffectStatus
{
    Missing,
    Pending,
    Emitted,
    Failed,
}
