/*
 * Result of capturing an order discount: captured, held newer, held otherwise, or not held.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosOrderDiscountCaptureKindV1
{
    Captured,
    HeldNewer,
    HeldOtherwise,
    NotHeld
}
