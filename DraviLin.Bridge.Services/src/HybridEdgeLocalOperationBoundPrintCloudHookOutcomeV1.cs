/*
 * Outcomes of the cloud print hook for an operation-bound print. They range from not local,
 * suppressed or pending, through reconciled or already reconciled, to quarantined, source
 * cancelled, or rejected.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLocalOperationBoundPrintCloudHookOutcomeV1
{
    NotLocal,
    SuppressedUntilLocalTerminal,
    CloudPending,
    Reconciled,
    AlreadyReconciled,
    Quarantined,
    SourceOperationCancelled,
    RejectedByCloudPhysical,
    RejectedRetained
}
