/*
 * Defines immutable records for a POS table-merge evaluation: a binding that carries business,
 * node, device and user identity with bootstrap and floor snapshot versions and hash strings, and
 * a result that pairs it with the kernel merge outcome and evidence.
 */
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosOrderTableMergeRuntimeBindingV2(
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

internal sealed record HybridEdgePosOrderTableMergeRuntimeResultV2(
    bool IsEvaluated,
    PosOrderMergeResult? KernelResult,
    HybridEdgePosOrderTableMergeRuntimeBindingV2? Binding,
    HybridEdgePosOrderItemNoteBundleEvidence? BootstrapEvidence,
    HybridEdgePosOrderTableMergeFloorEvidenceV3? FloorEvidence,
    HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation,
    PosOrderMergeCommand? EffectiveCommand = null)
{
    /// <summary>
    /// Builds a not-evaluated result with every field null except an optional lease rotation, which
    /// is passed through.
    /// </summary>
    internal static HybridEdgePosOrderTableMergeRuntimeResultV2 Unavailable(
        HybridEdgePrincipalLeaseRotation? rotation = null)
        => new(false, null, null, null, null, rotation, null);
}
