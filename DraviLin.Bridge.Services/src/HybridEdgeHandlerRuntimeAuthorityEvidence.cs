namespace DraviLin.Bridge.Services;

/// <summary>
/// Runtime-only, handler-scoped auth enough to evaluate one PosOrderNote.
/// The bridge must supply the same identity key it used for signed bundle
/// acquisition; these fields are never inferred from endpoint, ETag, slot, or
/// child-store coordinates.
/// </summary>
internal sealed record HybridEdgePosOrderNoteRuntimeBinding(
    int BusinessId,
    long? BranchId,
    string NodeId,
    string DeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion);

/// <summary>
/// Exact immutable signed-bundle provenance supplied by the bundle client.
/// Freshness/source are typed so SnapshotVersion or HTTP 200 cannot become an
/// implicit current-authority claim.
/// </summary>
internal sealed record HybridEdgePosOrderNoteBundleEvidence(
    HybridEdgeBundleAcquisitionSource Source,
    HybridEdgeBundleFreshness Freshness,
    string ETag,
    string GenerationId,
    string SnapshotVersion,
    string PayloadSha256);

/// <summary>
/// Fail-closed result envelope. Kernel reason/posture are preserved only when a
/// pure PosKernel pass ran with separately verified bootstrap and floor
/// authority. Timeout/loss/native failure are mapped to kernel inputs before
/// this result is created, so they remain deterministic matrix cells.
/// </summary>
internal sealed record HybridEdgePosOrderNoteRuntimeResult(
    bool IsEvaluated,
    string Reason,
    DraviLin.PosKernel.PosOrderNoteResult? KernelResult,
    HybridEdgePosOrderNoteRuntimeBinding? Binding,
    HybridEdgePosOrderNoteBundleEvidence? BootstrapEvidence,
    HybridEdgePosOrderNoteBundleEvidence? FloorEvidence,
    HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation)
{
    /// <summary>
    /// Reason codes are fixed strings paired with IsEvaluated; EvaluatedReason is used only by
    /// Evaluated, the others are meant for NotEvaluated.
    /// </summary>
    internal const string EvaluatedReason = "edge_pos_order_note_evaluated";
    internal const string RequestInvalidReason = "edge_pos_order_note_request_invalid";
    internal const string BootstrapUnavailableReason = "edge_pos_order_note_bootstrap_unavailable";
    internal const string FloorUnavailableReason = "edge_pos_order_note_floor_unavailable";
    internal const string SnapshotBindingInvalidReason = "edge_pos_order_note_snapshot_binding_invalid";
    internal const string RuntimeInvalidReason = "edge_pos_order_note_runtime_invalid";

    /// <summary>
    /// The only path that sets IsEvaluated to true; every argument is non-nullable here, so an
    /// evaluated result always carries the kernel result, binding, both bundle evidences and a
    /// rotation.
    /// </summary>
    internal static HybridEdgePosOrderNoteRuntimeResult Evaluated(
        DraviLin.PosKernel.PosOrderNoteResult kernelResult,
        HybridEdgePosOrderNoteRuntimeBinding binding,
        HybridEdgePosOrderNoteBundleEvidence bootstrap,
        HybridEdgePosOrderNoteBundleEvidence floor,
        HybridEdgePrincipalLeaseRotation rotation) =>
        new(true, EvaluatedReason, kernelResult, binding, bootstrap, floor, rotation);

    /// <summary>
    /// Rejection carries only the reason and an optional rotation; kernel result, binding and both
    /// evidence slots are always null, so callers must check IsEvaluated before reading them. A
    /// rotation can still be returned so a refreshed principal lease is not lost when evaluation
    /// fails.
    /// </summary>
    internal static HybridEdgePosOrderNoteRuntimeResult NotEvaluated(
        string reason,
        HybridEdgePrincipalLeaseRotation? rotation = null) =>
        new(false, reason, null, null, null, null, rotation);
}
