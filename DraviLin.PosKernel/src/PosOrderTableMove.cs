/*
 * Immutable records describe moving an order from one table to another: a command with expected
 * version values and a floor hash, snapshots of the order and both tables, and a per-table
 * before-and-after transition.
 */
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public sealed record PosOrderTableMoveCommand(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    string SourceTableStableSyncId,
    long ExpectedSourceTableOccupancyVersion,
    string TargetTableStableSyncId,
    long ExpectedTargetTableOccupancyVersion,
    string ExpectedFloorSha256);

/// <summary>
/// The occupying order id is nullable, so a snapshot can carry no occupying order.
/// </summary>
public sealed record PosTableOccupancySnapshot(
    string TableStableSyncId,
    long OccupancyVersion,
    bool IsActive,
    bool IsClosed,
    string Status,
    string? OccupyingOrderStableSyncId);

public sealed record PosOrderTableMoveSnapshot(
    string SnapshotHash,
    PosOpenOrderSnapshot SourceOrder,
    PosTableOccupancySnapshot SourceTable,
    PosTableOccupancySnapshot TargetTable);

/// <summary>
/// Pairs each previous value with its resulting value for one table.
/// </summary>
public sealed record PosTableOccupancyTransition(
    string TableStableSyncId,
    long PreviousOccupancyVersion,
    long ResultingOccupancyVersion,
    string? PreviousOccupyingOrderStableSyncId,
    string? ResultingOccupyingOrderStableSyncId,
    string PreviousStatus,
    string ResultingStatus);
