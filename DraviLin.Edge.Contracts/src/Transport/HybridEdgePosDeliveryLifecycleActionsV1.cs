/*
 * PascalCase delivery lifecycle actions: assigning a courier, updating status, marking or undoing
 * delivered items, and customer delivery.
 */
namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgePosDeliveryLifecycleActionsV1
{
    public const string AssignCourier = "AssignCourier";
    public const string UpdateStatus = "UpdateStatus";
    public const string MarkItemsDelivered = "MarkItemsDelivered";
    public const string UndoDeliveredItems = "UndoDeliveredItems";
    public const string CustomerDelivered = "CustomerDelivered";
}
