namespace DraviLin.PosKernel;

internal static class PosDeliveryWorkflowBypass
{
    internal static bool IsSyntheticMarker(
        string orderType,
        string deliveryStatus,
        bool isDeliveryWorkflowBypassed,
        bool isActuallyDelivered)
    {
        // True only when the workflow was bypassed, nothing was actually delivered, and both
        // strings match exactly, case-sensitive.
        return isDeliveryWorkflowBypassed
            && !isActuallyDelivered
            && string.Equals(orderType, "Delivery", StringComparison.Ordinal)
            && string.Equals(deliveryStatus, "Delivered", StringComparison.Ordinal);
    }
}
