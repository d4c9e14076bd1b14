/*
 * Immutable tally of what one retention pass over command and print operations considered, wrote
 * and pruned.
 */
namespace DraviLin.Bridge.Services;

internal readonly record struct HybridEdgeBridgeOperationRetentionResult(
    int OperationCandidates,
    int PrintCandidates,
    int CommandReceiptsWritten,
    int PrintReceiptsWritten,
    int CommandDetailsPruned,
    int PrintDetailsPruned,
    int CommandReceiptsPruned,
    int PrintReceiptsPruned);
