/*
 * Intake result of a POS delivery lifecycle change: accepted, requires online, or rejected.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosDeliveryLifecycleIntakeResultKindV2
{
    Accepted,
    RequiresOnline,
    Rejected,
}
