/*
 * Records one order item's change as paired previous and resulting values for version, preparation
 * status and workflow-bypass flag.
 */
namespace DraviLin.PosKernel;

/// <summary>
/// Value equality compares all seven members, so two transitions with identical values are equal.
/// </summary>
public sealed record PosDeliveryItemTransition(string OrderItemStableSyncId, long PreviousItemVersion,
    long ResultingItemVersion, string PreviousPreparationStatus, string ResultingPreparationStatus,
    bool PreviousPreparationWorkflowBypassed, bool ResultingPreparationWorkflowBypassed);
