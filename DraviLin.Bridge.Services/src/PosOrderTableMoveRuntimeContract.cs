/*
 * Defines the records and a source type for moving an order from one table to another. A floor
 * evidence record pairs a table-move snapshot with its generation, ETag and payload hash, and
 * Matches decides whether a move command still agrees with that snapshot. The unavailable source
 * checks its arguments and cancellation, then yields null evidence. The request and binding
 * records carry the identity, idempotency and snapshot-version data around a move.
 */
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosOrderTableMoveFloorEvidenceV3(
    PosOrderTableMoveSnapshot Snapshot,
    HybridEdgeBundleAcquisitionSource Source,
    HybridEdgeBundleFreshness Freshness,
    string ETag,
    string GenerationId,
    string SnapshotVersion,
    string PayloadSha256,
    HybridEdgePrincipalLeaseRotation PrincipalLeaseRotation,
    bool UsesLocalCurrentState = false,
    HybridEdgePosOrderTableQrAccessFactV3 QrAccess = default)
{
    /// <summary>
    /// Every clause must hold, so a null command, a malformed hash, or any stale order or table
    /// occupancy version gives false. The ETag must be the GenerationId wrapped in double quotes,
    /// for example GenerationId g gives ETag "g" with the quotes included.
    /// </summary>
    internal bool Matches(PosOrderTableMoveCommand command)
        => command is not null
           && IsSha(PayloadSha256) && IsSha(GenerationId)
           && string.Equals(ETag, "\"" + GenerationId + "\"", StringComparison.Ordinal)
           && string.Equals(Snapshot.SnapshotHash, command.ExpectedFloorSha256, StringComparison.Ordinal)
           && string.Equals(Snapshot.SourceOrder.OrderStableSyncId, command.OrderStableSyncId, StringComparison.Ordinal)
           && Snapshot.SourceOrder.Version == command.ExpectedOrderVersion
           && string.Equals(Snapshot.SourceTable.TableStableSyncId, command.SourceTableStableSyncId, StringComparison.Ordinal)
           && Snapshot.SourceTable.OccupancyVersion == command.ExpectedSourceTableOccupancyVersion
           && string.Equals(Snapshot.TargetTable.TableStableSyncId, command.TargetTableStableSyncId, StringComparison.Ordinal)
           && Snapshot.TargetTable.OccupancyVersion == command.ExpectedTargetTableOccupancyVersion;

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, so null, uppercase hex or a wrong length fails.
    /// </summary>
    private static bool IsSha(string value) =>
        value is { Length: 64 } && value.All(static character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}

internal sealed class HybridEdgePosOrderTableMoveUnavailableFloorSourceV3 : IHybridEdgePosOrderTableMoveFloorSourceV3
{
    public Task<HybridEdgePosOrderTableMoveFloorEvidenceV3?> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        PosOrderTableMoveCommand command,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(command);
        cancellationToken.ThrowIfCancellationRequested();
        // Null reports that no floor evidence is available, instead of throwing.
        return Task.FromResult<HybridEdgePosOrderTableMoveFloorEvidenceV3?>(null);
    }
}

internal sealed record HybridEdgePosOrderTableMoveRuntimeRequestV2(
    HybridEdgeBundleAcquisitionRequest BundleRequest,
    string NodeId,
    string UserId,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosOrderTableMoveCommand Command);

/// <summary>
/// Keeps the bootstrap and floor snapshot versions and payload hashes as separate pairs.
/// </summary>
internal sealed record HybridEdgePosOrderTableMoveRuntimeBindingV2(
    int BusinessId,
    long? BranchId,
    string NodeId,
    string DeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion,
    string BootstrapSnapshotVersion,
    string BootstrapPayloadSha256,
    string FloorSnapshotVersion,
    string FloorPayloadSha256);
