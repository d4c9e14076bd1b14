/*
 * Intake result of a POS kitchen item workflow change: accepted, requires online, or rejected.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosKitchenItemWorkflowIntakeResultKindV2
{
    Accepted,
    RequiresOnline,
    Rejected
}
