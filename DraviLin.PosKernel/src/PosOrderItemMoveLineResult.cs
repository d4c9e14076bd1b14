/*
 * Reports one moved item's quantity, total price and preparation status.
 */
namespace DraviLin.PosKernel;
public sealed record PosOrderItemMoveLineResult(
    string OrderItemStableSyncId,
    decimal Quantity,
    decimal TotalPrice,
    string PreparationStatus);
