/*
 * Outcome of a manual disposition of an operation-bound print. Its last two names match the
 * dispatch outcome's names but not its numeric values.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLocalOperationBoundPrintManualDispositionOutcomeV1
{
    NotEligible,
    PrintedWaitingCloud,
    PrintAckUncertain,
}
