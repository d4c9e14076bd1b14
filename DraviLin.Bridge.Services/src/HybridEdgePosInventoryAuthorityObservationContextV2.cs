/*
 * Immutable record bundling one observation's business, branch, node, device, user, role-version,
 * generation, ETag, freshness and authorization-time values.
 */
using System;

namespace DraviLin.Bridge.Services;


/// <summary>
/// Value equality spans all eleven members, and BranchId may be null.
/// </summary>
internal sealed record HybridEdgePosInventoryAuthorityObservationContextV2(
    int BusinessId,
    long? BranchId,
    string NodeId,
    string DeviceId,
    string UserStableSyncId,
    string UserScopeSha256,
    int RoleVersion,
    string GenerationId,
    string ETag,
    HybridEdgeBundleFreshness Freshness,
    DateTimeOffset AuthorizationTimeUtc);
