/*
 * Carries a tenant-scoped identity and version summary of one realtime change, and recognizes one
 * special control shape of that event. The check below is true only when every field matches that
 * fixed shape.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Loopback admin hattina tasinan durumsuz bir realtime rehberi.
/// Payload yalnizca projection/replay yenileme kararina yeterli tenant scoped identity/version ozetidir.
/// </summary>
public sealed record LocalNodeRealtimeEvent(
    string StreamName,
    string EntityType,
    string EntityId,
    string OperationId,
    int BusinessId,
    int? BranchId,
    string NodeId,
    string? DeviceId,
    string? UserId,
    string OperationType,
    string? BaseVersion,
    long LocalSequence,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    long EventId = 0)
{
    /// <summary>
    /// For example, EntityId "p1" needs OperationId "projection.reconciled:p1". StreamName matches
    /// case-insensitively, but the other strings must match exactly. BranchId, DeviceId, UserId and
    /// BaseVersion must all be null, LocalSequence must be zero, and both timestamps must be equal.
    /// EventId defaults to 0, so an event built without one never qualifies.
    /// </summary>
    internal bool IsProjectionReconciledControl =>
        EventId > 0 &&
        string.Equals(StreamName, "operation", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(EntityType, "projection", StringComparison.Ordinal) &&
        !string.IsNullOrWhiteSpace(EntityId) &&
        string.Equals(OperationType, "projection.reconciled", StringComparison.Ordinal) &&
        string.Equals(OperationId, "projection.reconciled:" + EntityId, StringComparison.Ordinal) &&
        BusinessId > 0 &&
        !string.IsNullOrWhiteSpace(NodeId) &&
        BranchId == null &&
        DeviceId == null &&
        UserId == null &&
        BaseVersion == null &&
        LocalSequence == 0 &&
        CreatedAtUtc == UpdatedAtUtc;
}
