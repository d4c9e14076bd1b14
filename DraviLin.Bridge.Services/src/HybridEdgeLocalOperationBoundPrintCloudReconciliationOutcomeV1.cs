/*
 * Outcome of a cloud reconciliation pass for operation-bound prints: no work, pending, reconciled,
 * or already reconciled.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1
{
    NoWork,
    Pending,
    Reconciled,
    AlreadyReconciled
}
