/*
 * Intake result of a POS order discount command: accepted, requires online, or rejected.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosOrderDiscountCommandIntakeResultKindV2
{
    Accepted,
    RequiresOnline,
    Rejected,
}
