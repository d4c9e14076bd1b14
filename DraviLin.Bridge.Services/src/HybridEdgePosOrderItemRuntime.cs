/*
 * Immutable records carry a hybrid-edge order-item add request, the identity and snapshot versions
 * and hashes it is bound to, and evidence about the acquired bundle. Each replaces the default
 * record ToString so logs show only harmless members and fixed placeholders.
 */
using System;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosOrderItemAddRuntimeRequest(
    HybridEdgeBundleAcquisitionRequest BundleRequest,
    string NodeId,
    string UserId,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosOrderItemAddCommand Command)
{
    public override string ToString()
    {
        // Only the creation time prints, in round-trip ISO 8601 form via the O format; the node,
        // user and operation ids share one placeholder.
        return
            $"{nameof(HybridEdgePosOrderItemAddRuntimeRequest)} {{ " +
            $"BundleRequest = [PROTECTED], " +
            $"CreatedAtUtc = {CreatedAtUtc:O}, " +
            $"RuntimeIdentity = [PROTECTED], " +
            $"IdempotencyKey = [REDACTED], " +
            $"Command = [PROTECTED] }}";
    }
}

internal sealed record HybridEdgePosOrderItemAddRuntimeBinding(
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
    string FloorSnapshotVersion,
    string FloorPayloadSha256,
    string InventorySnapshotVersion,
    string InventoryPayloadSha256)
{
    public override string ToString()
    {
        // Node, device, user and scope hash share one placeholder, and the inventory snapshot
        // fields are left out entirely.
        return
            $"{nameof(HybridEdgePosOrderItemAddRuntimeBinding)} {{ " +
            $"BusinessId = {BusinessId}, BranchId = {BranchId}, " +
            $"RoleVersion = {RoleVersion}, RuntimeScope = [PROTECTED], " +
            $"BootstrapSnapshot = [PROTECTED], CatalogSnapshot = [PROTECTED], " +
            $"FloorSnapshot = [PROTECTED] }}";
    }
}

internal sealed record HybridEdgePosOrderItemAddBundleEvidence(
    HybridEdgeBundleAcquisitionSource Source,
    HybridEdgeBundleFreshness Freshness,
    string ETag,
    string GenerationId,
    string SnapshotVersion,
    string PayloadSha256)
{
    public override string ToString()
    {
        // Source and freshness print as-is; the remaining strings are masked.
        return
            $"{nameof(HybridEdgePosOrderItemAddBundleEvidence)} {{ " +
            $"Source = {Source}, Freshness = {Freshness}, " +
            $"ETag = [PROTECTED], GenerationId = [PROTECTED], Snapshot = [PROTECTED] }}";
    }
}
