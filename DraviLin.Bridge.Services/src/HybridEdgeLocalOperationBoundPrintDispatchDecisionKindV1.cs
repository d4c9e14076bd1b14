/*
 * Decision on dispatching an operation-bound print: allowed, deferred, or quarantined.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLocalOperationBoundPrintDispatchDecisionKindV1
{
    Allowed,
    Deferred,
    Quarantined
}
