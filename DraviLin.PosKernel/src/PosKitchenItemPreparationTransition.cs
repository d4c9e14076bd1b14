namespace DraviLin.PosKernel;

/// <summary>
/// Transition record capturing preparation-state changes for individual items.
/// </summary>
public sealed record PosKitchenItemPreparationTransition(
    string OrderItemStableSyncId,
    long PreviousItemVersion,
    long ResultingItemVersion,
    string PreviousPreparationStatus,
    string ResultingPreparationStatus,
    bool PreviousPreparationWorkflowBypassed,
    bool ResultingPreparationWorkflowBypassed);
