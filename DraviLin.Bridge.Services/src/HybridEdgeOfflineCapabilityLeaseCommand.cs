/*
 * Declares two immutable records: evidence for an offline capability lease command, carrying
 * canonical payload bytes and exact bundle pins, and a cloud request for moving an order between
 * tables, with expected versions for the order and both tables' occupancy plus an expected floor
 * hash.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeOfflineCapabilityLeaseCommandEvidenceV2(
    string SourceOperationId,
    string CommandType,
    int CommandContractVersion,
    string EngineVersion,
    int BusinessId,
    string NodeId,
    string DeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion,
    string AggregateId,
    long ExpectedAggregateVersion,
    ImmutableArray<byte> CanonicalPayload,
    ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> ExactPins)
{
    /// <summary>
    /// A record's generated ToString would print every member, including user, device and scope
    /// identifiers; this override prints only the command type and version fields and replaces the
    /// rest with a fixed redaction marker.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeOfflineCapabilityLeaseCommandEvidenceV2)} {{ " +
        $"CommandType = {CommandType}, " +
        $"CommandContractVersion = {CommandContractVersion}, " +
        $"EngineVersion = {EngineVersion}, Evidence = [REDACTED] }}";
}

/// <summary>
/// Each stable sync identifier is paired with the version it is expected to have, so the request
/// records the order and table state it was built against.
/// </summary>
internal sealed record HybridEdgeOrderTableMoveCapabilityLeaseCloudRequestV2(
    int ContractVersion,
    string CommandType,
    int CommandContractVersion,
    string EngineVersion,
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    string SourceTableStableSyncId,
    long ExpectedSourceTableOccupancyVersion,
    string TargetTableStableSyncId,
    long ExpectedTargetTableOccupancyVersion,
    string ExpectedFloorSha256);
