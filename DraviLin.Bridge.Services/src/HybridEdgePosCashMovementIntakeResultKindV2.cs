/*
 * Intake result of a POS cash movement: accepted, requires online, or rejected.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosCashMovementIntakeResultKindV2
{
    Accepted,
    RequiresOnline,
    Rejected
}
