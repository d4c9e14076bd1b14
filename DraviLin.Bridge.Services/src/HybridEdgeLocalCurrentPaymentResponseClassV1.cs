/*
 * Response classes for a local current payment: applied or replayed, deferred, conflict, or
 * rejected.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLocalCurrentPaymentResponseClassV1
{
    AppliedOrReplayed,
    Deferred,
    Conflict,
    Rejected
}
