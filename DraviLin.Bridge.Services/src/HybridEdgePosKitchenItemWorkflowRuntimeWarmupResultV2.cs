namespace DraviLin.Bridge.Services;

/// <summary>
/// The delivery lifecycle warmup outcomes, plus AuthorizationDenied for a refused capability lease.
/// </summary>
enum HybridEdgePosKitchenItemWorkflowRuntimeWarmupResultV2
{
    Ready,
    NotApplicable,
    Unavailable,
    AuthorizationDenied
}
