/*
 * Groups the source and target order states with both tables' occupancy snapshots and a floor
 * hash.
 */
using System.Text.Json.Serialization;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public sealed record PosOrderMergeOrderState(
    PosOpenOrderSnapshot Order,
    string Notes,
    string MergedIntoOrderStableSyncId)
{
    /// <summary>
    /// JsonIgnore leaves profile facts out of System.Text.Json output and input.
    /// </summary>
    [JsonIgnore]
    public PosOrderMergeProfileFacts? ProfileFacts { get; init; }
}

public sealed record PosOrderMergeSnapshot(
    string FloorSnapshotSha256,
    PosOrderMergeOrderState SourceOrder,
    PosOrderMergeOrderState TargetOrder,
    PosTableOccupancySnapshot SourceTable,
    PosTableOccupancySnapshot TargetTable);
