/*
 * Declares the delivery lifecycle actions, from courier assignment to customer delivery, and the
 * three outcomes an action can receive.
 */
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public enum PosDeliveryLifecycleAction
{
    AssignCourier = 0,
    UpdateStatus = 1,
    MarkItemsDelivered = 2,
    UndoDeliveredItems = 3,
    CustomerDelivered = 4,
}

public enum PosDeliveryLifecycleDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnline = 2,
}
