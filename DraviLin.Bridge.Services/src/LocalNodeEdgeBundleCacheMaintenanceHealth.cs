/*
 * Immutable cache maintenance health snapshot, with separate nullable attempt and success times
 * plus the count of deletions.
 */
namespace DraviLin.Bridge.Services;

public sealed record LocalNodeEdgeBundleCacheMaintenanceHealth(
    string State,
    DateTimeOffset? LastAttemptUtc,
    DateTimeOffset? LastSuccessUtc,
    int DeletedCount,
    string ReasonCode);
