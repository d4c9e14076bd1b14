/*
 * Result of warming up the delivery lifecycle runtime: ready, not applicable, or unavailable.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosDeliveryLifecycleRuntimeWarmupResultV2
{
    Ready,
    NotApplicable,
    Unavailable
}
