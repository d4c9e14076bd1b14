/*
 * Intake kind of a POS table operational state change: accepted, requires online, or rejected.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosTableOperationalStateIntakeKindV2
{
    Accepted,
    RequiresOnline,
    Rejected
}
