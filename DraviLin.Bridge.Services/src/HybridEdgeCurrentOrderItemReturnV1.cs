/*
 * Immutable value holding an order item's sync ID, item version and returned quantity.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Equality compares all three fields by value.
/// </summary>
internal sealed record HybridEdgeCurrentOrderItemReturnV1(
    string OrderItemStableSyncId,
    long ItemVersion,
    decimal ReturnedQuantity);
