/*
 * Intake kind of a POS order operational state change: accepted, requires online, or rejected.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosOrderOperationalStateIntakeKindV2
{
    Accepted,
    RequiresOnline,
    Rejected
}
