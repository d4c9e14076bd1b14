/*
 * Captures the floor hash and the state of both orders and both tables for an item move.
 */
namespace DraviLin.PosKernel;
public sealed record PosOrderItemMoveSnapshot(
    string FloorSnapshotSha256,
    PosOrderItemMoveOrderState SourceOrder,
    PosOrderItemMoveOrderState TargetOrder,
    PosTableOccupancySnapshot SourceTable,
    PosTableOccupancySnapshot TargetTable);
