/*
 * Holds the data that goes into and comes out of an edge-side evaluation of a POS order-item-note
 * command: the request, the snapshot binding it was checked against, evidence for the bootstrap
 * and floor bundles, and the outcome. The outcome can only be built through two factories.
 * Evaluated requires the kernel result, binding and both evidence records. NotEvaluated accepts
 * only a fixed set of failure reasons and leaves those fields null. Each record replaces its
 * default ToString so that identity, hash, key and command values print as placeholders instead of
 * real data.
 */
using DraviLin.Edge.Contracts;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosOrderItemNoteRuntimeRequest(
    HybridEdgeBundleAcquisitionRequest BundleRequest,
    string NodeId,
    string UserId,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosOrderItemNoteCommand Command)
{
    /// <summary>
    /// No field value is printed, not even NodeId, UserId, OperationId or CreatedAtUtc, so logging
    /// a request writes none of them.
    /// </summary>
    public override string ToString() =>
        "HybridEdgePosOrderItemNoteRuntimeRequest { " +
        "BundleRequest = [PROTECTED], RuntimeIdentity = [PROTECTED], " +
        "IdempotencyKey = [REDACTED], Command = [PROTECTED] }";
}

internal sealed record HybridEdgePosOrderItemNoteRuntimeBinding(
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
    string FloorPayloadSha256)
{
    /// <summary>
    /// Only the numeric BusinessId, BranchId and RoleVersion are printed; a null BranchId
    /// interpolates as empty text. Node, device, user, scope hash and both snapshot version/hash
    /// pairs stay hidden.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgePosOrderItemNoteRuntimeBinding)} {{ " +
        $"{nameof(BusinessId)} = {BusinessId}, {nameof(BranchId)} = {BranchId}, " +
        $"{nameof(RoleVersion)} = {RoleVersion}, RuntimeScope = [PROTECTED], " +
        "BootstrapSnapshot = [PROTECTED], FloorSnapshot = [PROTECTED] }";
}

internal sealed record HybridEdgePosOrderItemNoteBundleEvidence(
    HybridEdgeBundleAcquisitionSource Source,
    HybridEdgeBundleFreshness Freshness,
    string ETag,
    string GenerationId,
    string SnapshotVersion,
    string PayloadSha256)
{
    /// <summary>
    /// Source and Freshness are printed, while ETag, GenerationId, SnapshotVersion and
    /// PayloadSha256 are masked.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgePosOrderItemNoteBundleEvidence)} {{ " +
        $"{nameof(Source)} = {Source}, {nameof(Freshness)} = {Freshness}, " +
        "ETag = [PROTECTED], GenerationId = [PROTECTED], Snapshot = [PROTECTED] }";
}

internal sealed class HybridEdgePosOrderItemNoteRuntimeResult
{
    internal const string EvaluatedReason = "edge_pos_order_item_note_evaluated";
    internal const string RequestInvalidReason = "edge_pos_order_item_note_request_invalid";
    internal const string BootstrapUnavailableReason =
        "edge_pos_order_item_note_bootstrap_unavailable";
    internal const string FloorUnavailableReason =
        "edge_pos_order_item_note_floor_unavailable";
    internal const string SnapshotBindingInvalidReason =
        "edge_pos_order_item_note_snapshot_binding_invalid";
    internal const string RuntimeInvalidReason = "edge_pos_order_item_note_runtime_invalid";

    /// <summary>
    /// Private so that instances come only from Evaluated or NotEvaluated, which keeps IsEvaluated,
    /// Reason and the payload fields consistent with each other.
    /// </summary>
    private HybridEdgePosOrderItemNoteRuntimeResult(
        bool isEvaluated,
        string reason,
        PosOrderItemNoteResult? kernelResult,
        HybridEdgePosOrderItemNoteRuntimeBinding? binding,
        HybridEdgePosOrderItemNoteBundleEvidence? bootstrapEvidence,
        HybridEdgePosOrderItemNoteBundleEvidence? floorEvidence,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation)
    {
        IsEvaluated = isEvaluated;
        Reason = reason;
        KernelResult = kernelResult;
        Binding = binding;
        BootstrapEvidence = bootstrapEvidence;
        FloorEvidence = floorEvidence;
        PrincipalLeaseRotation = principalLeaseRotation;
    }

    /// <summary>
    /// True only for results from Evaluated, where Reason is always EvaluatedReason.
    /// </summary>
    internal bool IsEvaluated { get; }

    internal string Reason { get; }

    internal PosOrderItemNoteResult? KernelResult { get; }

    internal HybridEdgePosOrderItemNoteRuntimeBinding? Binding { get; }

    internal HybridEdgePosOrderItemNoteBundleEvidence? BootstrapEvidence { get; }

    internal HybridEdgePosOrderItemNoteBundleEvidence? FloorEvidence { get; }

    internal HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation { get; }

    internal static HybridEdgePosOrderItemNoteRuntimeResult Evaluated(
        PosOrderItemNoteResult kernelResult,
        HybridEdgePosOrderItemNoteRuntimeBinding binding,
        HybridEdgePosOrderItemNoteBundleEvidence bootstrapEvidence,
        HybridEdgePosOrderItemNoteBundleEvidence floorEvidence,
        HybridEdgePrincipalLeaseRotation principalLeaseRotation)
    {
        // These checks guarantee that an evaluated result carries the kernel result, binding and
        // both evidence records, so callers can read them once IsEvaluated is true.
        ArgumentNullException.ThrowIfNull(kernelResult);
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(bootstrapEvidence);
        ArgumentNullException.ThrowIfNull(floorEvidence);

        return new HybridEdgePosOrderItemNoteRuntimeResult(
            isEvaluated: true,
            reason: EvaluatedReason,
            kernelResult: kernelResult,
            binding: binding,
            bootstrapEvidence: bootstrapEvidence,
            floorEvidence: floorEvidence,
            principalLeaseRotation: principalLeaseRotation);
    }

    internal static HybridEdgePosOrderItemNoteRuntimeResult NotEvaluated(
        string reason,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation = null)
    {
        // EvaluatedReason is left out of this allowlist, so a failure cannot report the success
        // reason. Any other string, including null, matches none of the constants and throws.
        if (reason is not (RequestInvalidReason
            or BootstrapUnavailableReason
            or FloorUnavailableReason
            or SnapshotBindingInvalidReason
            or RuntimeInvalidReason))
        {
            throw new ArgumentOutOfRangeException(
                nameof(reason),
                "The POS order-item-note runtime reason is not allowlisted.");
        }

        // Every evaluation payload is null here; only the reason and an optional lease rotation
        // survive, so consumers must check IsEvaluated before reading KernelResult or Binding.
        return new HybridEdgePosOrderItemNoteRuntimeResult(
            isEvaluated: false,
            reason: reason,
            kernelResult: null,
            binding: null,
            bootstrapEvidence: null,
            floorEvidence: null,
            principalLeaseRotation: principalLeaseRotation);
    }
}
