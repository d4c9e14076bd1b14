/*
 * Intake result of a POS order item cancel command: accepted, requires online, or rejected.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosOrderItemCancelCommandIntakeResultKindV2
{
    Accepted,
    RequiresOnline,
    Rejected
}
