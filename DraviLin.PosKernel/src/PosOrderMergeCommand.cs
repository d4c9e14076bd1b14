/*
 * Carries the sync ids of the source and target orders and tables, each paired with an expected
 * version, plus an expected floor hash.
 */
namespace DraviLin.PosKernel;

public sealed record PosOrderMergeCommand(
    string SourceOrderStableSyncId,
    long ExpectedSourceOrderVersion,
    string TargetOrderStableSyncId,
    long ExpectedTargetOrderVersion,
    string SourceTableStableSyncId,
    long ExpectedSourceTableOccupancyVersion,
    string TargetTableStableSyncId,
    long ExpectedTargetTableOccupancyVersion,
    string ExpectedFloorSha256);
