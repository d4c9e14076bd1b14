/*
 * Captures an order's before-and-after order status, delivery status and delivery-workflow bypass
 * flag.
 */
namespace DraviLin.PosKernel;

/// <summary>
/// Statuses are plain strings, so this record does not restrict their values.
/// </summary>
public sealed record PosDeliveryStatusTransition(string PreviousOrderStatus, string ResultingOrderStatus,
    string PreviousDeliveryStatus, string ResultingDeliveryStatus, bool PreviousDeliveryWorkflowBypassed,
    bool ResultingDeliveryWorkflowBypassed);
