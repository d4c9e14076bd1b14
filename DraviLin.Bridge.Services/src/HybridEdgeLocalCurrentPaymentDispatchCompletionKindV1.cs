/*
 * Records how dispatch of a local current payment ended: acked, retry, rejected, or quarantined.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLocalCurrentPaymentDispatchCompletionKindV1
{
    Acked,
    Retry,
    Rejected,
    Quarantined
}
