/*
 * States of an order discount overlay: active, discarded, or canonicalized.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosOrderDiscountOverlayStateV2
{
    Active,
    Discarded,
    Canonicalized,
}
