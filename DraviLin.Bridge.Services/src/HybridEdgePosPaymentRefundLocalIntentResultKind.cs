/*
 * Result of a payment refund local intent. As with the order refund intent, Rejected and
 * RequiresOnline are numbered the reverse of the intake result.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosPaymentRefundLocalIntentResultKind
{
    Accepted,
    Rejected,
    RequiresOnline
}
