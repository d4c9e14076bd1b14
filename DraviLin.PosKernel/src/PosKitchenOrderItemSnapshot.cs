using System.Text.Json.Serialization;

namespace DraviLin.PosKernel;

/// <summary>
/// Immutable item-level contract projecting quantities and status states.
/// </summary>
public sealed record PosKitchenOrderItemSnapshot(
    string OrderItemStableSyncId,
    long Version,
    decimal Quantity,
    decimal QuantityPaid,
    string Status,
    string PreparationStatus,
    bool IsPreparationWorkflowBypassed,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool IsHeld = false);
