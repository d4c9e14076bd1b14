/*
 * Declares three vocabularies for order-driven inventory accounting: the lifecycle action
 * requested, the outcome of processing it, and the reservation state an order's stock can be in.
 */
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel.Inventory;

public enum PosInventoryOrderLifecycleActionV2
{
    ReconcileReservation = 0,
    Consume = 1,
    Release = 2,
    RecordAuthorizedWaste = 3,
    RestoreRefunded = 4,
}

public enum PosInventoryOrderLifecycleDispositionV2
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnline = 2,
}

public enum PosInventoryReservationStateV2
{
    None = 0,
    Reserved = 1,
    PartiallyConsumed = 2,
    Consumed = 3,
    Released = 4,
    WasteRecorded = 5,
}
