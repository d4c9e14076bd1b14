/*
 * Classifies a delivery order as in its courier stage from its type, status and two flags.
 */
namespace DraviLin.PosKernel;

using System.Collections.Immutable;

public static class PosDeliveryCourierStage
{
    /// <summary>
    /// Matched case-insensitively, so "delivered" also counts.
    /// </summary>
    private static readonly ImmutableHashSet<string> CourierStageStatuses =
        ImmutableHashSet.Create(StringComparer.OrdinalIgnoreCase, [
            "PickedUp", "OnTheWay", "OutForDelivery", "HandedOver", "Delivered"
        ]);

    public static bool IsCourierStage(string orderType, string? deliveryStatus,
        bool isDeliveryWorkflowBypassed, bool isActuallyDelivered)
    {
        if (!string.Equals(orderType, "Delivery", StringComparison.OrdinalIgnoreCase))
            return false;
        // A delivered order qualifies even if bypassed or its status is null.
        if (isActuallyDelivered)
            return true;

        // Example: OnTheWay without bypass gives true; with bypass, false.
        return deliveryStatus is not null 
            && !isDeliveryWorkflowBypassed 
            && CourierStageStatuses.Contains(deliveryStatus);
    }
}
