/*
 * Describes a request to move the listed order items from one order and table to another, with the
 * versions and floor hash the caller expects for each.
 */
using System.Collections.Immutable;
namespace DraviLin.PosKernel;
public sealed record PosOrderItemMoveCommand(
    string SourceOrderStableSyncId,
    long ExpectedSourceOrderVersion,
    string TargetOrderStableSyncId,
    long ExpectedTargetOrderVersion,
    string SourceTableStableSyncId,
    long ExpectedSourceTableOccupancyVersion,
    string TargetTableStableSyncId,
    long ExpectedTargetTableOccupancyVersion,
    string ExpectedFloorSha256,
    ImmutableArray<string> OrderItemStableSyncIds);
