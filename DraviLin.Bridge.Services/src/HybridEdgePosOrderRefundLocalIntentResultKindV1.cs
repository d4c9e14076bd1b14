/*
 * Result of an order refund local intent. It has the intake result's three names, but Rejected is
 * 1 and RequiresOnline is 2, the reverse of the intake result's numbers.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosOrderRefundLocalIntentResultKindV1
{
    Accepted,
    Rejected,
    RequiresOnline
}
