/*
 * Intake result of a POS order note command: accepted, requires online, or rejected.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosOrderNoteCommandIntakeResultKindV2
{
    Accepted,
    RequiresOnline,
    Rejected
}
