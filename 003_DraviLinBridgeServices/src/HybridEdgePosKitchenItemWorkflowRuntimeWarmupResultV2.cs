namespace DraviLin.Bridge.Services;

/// <summary>
/// Same three outcomes as the delivery lifecycle warmup result.
/// </summary>
enum HybridEdgePosKitchenItemWorkflowRuntimeWarmupResultV2
{
    Ready,
    NotApplicable,
    Unavailable
}
