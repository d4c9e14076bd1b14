/*
 * Intake result of a POS order refund: accepted, requires online, or rejected.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosOrderRefundIntakeResultKindV2
{
    Accepted,
    RequiresOnline,
    Rejected
}
