/*
 * Three immutable records carry an edge POS order-create request, the runtime scope and snapshot
 * versions it is bound to, and evidence about an acquired bundle; each overrides ToString so logs
 * show only a few plain fields and mask the rest with fixed text.
 */
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using System;
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The offline-write arrays default to an uninitialized ImmutableArray, so readers must check
/// IsDefault before enumerating them.
/// </summary>
internal sealed record HybridEdgePosOrderCreateRuntimeRequest(
    HybridEdgeBundleAcquisitionRequest BundleRequest,
    string NodeId,
    string UserId,
    string OperationId,
    string IdempotencyKey,
    System.DateTimeOffset CreatedAtUtc,
    PosOrderCreateCommand Command,
    string OfflineWriteProfileId = "",
    string OfflineWriteCommandContractSetSha256 = "",
    ImmutableArray<string> OfflineWriteCommandTypes = default,
    ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> PreparedBundlePins = default)
{
    /// <summary>
    /// Only CreatedAtUtc is printed, in round-trip O format; the offline-write fields and bundle
    /// pins are left out entirely.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgePosOrderCreateRuntimeRequest)} {{ "
            + $"BundleRequest = [PROTECTED], CreatedAtUtc = {CreatedAtUtc:O}, "
            + "RuntimeIdentity = [PROTECTED], ReleaseProfile = [PROTECTED], "
            + "IdempotencyKey = [REDACTED], Command = [PROTECTED] }";
}

internal sealed record HybridEdgePosOrderCreateRuntimeBinding(
    int BusinessId,
    long? BranchId,
    string NodeId,
    string DeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion,
    string BootstrapSnapshotVersion,
    string BootstrapPayloadSha256,
    string CatalogSnapshotVersion,
    string CatalogPayloadSha256,
    string InventorySnapshotVersion,
    string InventoryPayloadSha256)
{
    /// <summary>
    /// A null BranchId interpolates as empty text, so an unscoped binding prints "BranchId = ,".
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgePosOrderCreateRuntimeBinding)} {{ "
            + $"BusinessId = {BusinessId}, BranchId = {BranchId}, "
            + $"RoleVersion = {RoleVersion}, RuntimeScope = [PROTECTED], "
            + "BootstrapSnapshot = [PROTECTED], CatalogSnapshot = [PROTECTED] }";
}

internal sealed record HybridEdgePosOrderCreateBundleEvidence(
    HybridEdgeBundleAcquisitionSource Source,
    HybridEdgeBundleFreshness Freshness,
    string ETag,
    string GenerationId,
    string SnapshotVersion,
    string PayloadSha256)
{
    /// <summary>
    /// Source and Freshness print as their enum member names.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgePosOrderCreateBundleEvidence)} {{ "
            + $"Source = {Source}, Freshness = {Freshness}, "
            + "ETag = [PROTECTED], GenerationId = [PROTECTED], Snapshot = [PROTECTED] }";
}
