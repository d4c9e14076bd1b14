/*
 * Outcome of dispatching an operation-bound print, including printed but waiting for the cloud and
 * an uncertain print acknowledgement.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLocalOperationBoundPrintDispatchOutcomeV1
{
    NoWork,
    Deferred,
    Quarantined,
    PrintedWaitingCloud,
    PrintAckUncertain
}
