/*
 * Intake kind of a POS order table move: accepted, requires online, or rejected.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosOrderTableMoveIntakeKindV2
{
    Accepted,
    RequiresOnline,
    Rejected
}
