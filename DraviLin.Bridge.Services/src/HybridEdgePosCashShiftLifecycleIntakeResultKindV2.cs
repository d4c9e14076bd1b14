/*
 * Intake result of a POS cash shift lifecycle change: accepted, requires online, or rejected.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosCashShiftLifecycleIntakeResultKindV2
{
    Accepted,
    RequiresOnline,
    Rejected,
}
