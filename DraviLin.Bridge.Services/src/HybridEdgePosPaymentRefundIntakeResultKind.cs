/*
 * Intake result of a POS payment refund: accepted, requires online, or rejected.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgePosPaymentRefundIntakeResultKind
{
    Accepted,
    RequiresOnline,
    Rejected
}
