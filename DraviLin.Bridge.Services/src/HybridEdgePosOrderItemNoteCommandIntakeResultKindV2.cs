/*
 * Intake result of a POS order item note command: accepted, requires online, or rejected.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosOrderItemNoteCommandIntakeResultKindV2
{
    Accepted,
    RequiresOnline,
    Rejected
}
