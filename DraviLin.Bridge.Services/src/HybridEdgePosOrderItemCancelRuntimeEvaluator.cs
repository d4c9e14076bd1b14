/*
 * Defines the data passed into and out of an edge-side POS order-item cancel evaluation: a request
 * with the bundle acquisition request, runtime identity, idempotency key and kernel command; a
 * binding that records tenant, scope and snapshot versions and hashes; per-bundle evidence; and a
 * result. The result can only be built through two factories. Evaluated requires the kernel
 * result, the binding and all three evidence records. NotEvaluated accepts only listed reason
 * codes and leaves everything except the lease rotation null. Each record overrides ToString so
 * that identifiers, hashes and keys print as placeholders instead of values.
 */
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Derives from InvalidOperationException with a fixed message, so any handler that catches
/// InvalidOperationException also catches this one.
/// </summary>
internal sealed class HybridEdgeOrderItemCancelStockUnboundException
    : InvalidOperationException
{
    public HybridEdgeOrderItemCancelStockUnboundException()
        : base("The cancelled line's inventory lifecycle is not on this Bridge.")
    {
    }
}

internal sealed record HybridEdgePosOrderItemCancelRuntimeRequest(
    HybridEdgeBundleAcquisitionRequest BundleRequest,
    string NodeId,
    string UserId,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosOrderItemCancelCommand Command)
{
    /// <summary>
    /// Replaces the generated record printout, which would list every positional property. NodeId,
    /// UserId and OperationId collapse into one RuntimeIdentity placeholder, and CreatedAtUtc is
    /// not printed at all.
    /// </summary>
    public override string ToString() =>
        "HybridEdgePosOrderItemCancelRuntimeRequest { BundleRequest = [PROTECTED], RuntimeIdentity = [PROTECTED], IdempotencyKey = [REDACTED], Command = [PROTECTED] }";
}

internal sealed record HybridEdgePosOrderItemCancelRuntimeBinding(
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
    string FloorPayloadSha256,
    string InventorySnapshotVersion,
    string InventoryPayloadSha256)
{
    /// <summary>
    /// Only BusinessId, BranchId and RoleVersion print as values; the inventory snapshot version
    /// and hash do not appear in the output.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgePosOrderItemCancelRuntimeBinding)} {{ " +
        $"BusinessId = {BusinessId}, BranchId = {BranchId}, " +
        $"RoleVersion = {RoleVersion}, RuntimeScope = [PROTECTED], " +
        "BootstrapSnapshot = [PROTECTED], FloorSnapshot = [PROTECTED] }";
}

internal sealed record HybridEdgePosOrderItemCancelBundleEvidence(
    HybridEdgeBundleAcquisitionSource Source,
    HybridEdgeBundleFreshness Freshness,
    string ETag,
    string GenerationId,
    string SnapshotVersion,
    string PayloadSha256)
{
    /// <summary>
    /// Source and Freshness print as values; ETag, GenerationId and the snapshot fields print as
    /// placeholders.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgePosOrderItemCancelBundleEvidence)} {{ " +
        $"Source = {Source}, Freshness = {Freshness}, " +
        "ETag = [PROTECTED], GenerationId = [PROTECTED], Snapshot = [PROTECTED] }";
}

internal sealed class HybridEdgePosOrderItemCancelRuntimeResult
{
    /// <summary>
    /// Only Evaluated sets this code. NotEvaluated rejects it because it is not in that method's
    /// list.
    /// </summary>
    internal const string EvaluatedReason =
        "edge_pos_order_item_cancel_evaluated";
    internal const string RequestInvalidReason =
        "edge_pos_order_item_cancel_request_invalid";
    internal const string BootstrapUnavailableReason =
        "edge_pos_order_item_cancel_bootstrap_unavailable";
    internal const string FloorUnavailableReason =
        "edge_pos_order_item_cancel_floor_unavailable";
    internal const string SnapshotBindingInvalidReason =
        "edge_pos_order_item_cancel_snapshot_binding_invalid";
    internal const string RuntimeInvalidReason =
        "edge_pos_order_item_cancel_runtime_invalid";
    internal const string CurrentStateUnboundReason =
        "edge_pos_order_item_cancel_current_state_unbound";
    internal const string OrderVersionConflictReason =
        "edge_pos_order_item_cancel_order_version_conflict";

    /// <summary>
    /// Stores its arguments unchecked. Because it is private, all validation lives in the Evaluated
    /// and NotEvaluated factories.
    /// </summary>
    private HybridEdgePosOrderItemCancelRuntimeResult(
        bool isEvaluated,
        string reason,
        PosOrderItemCancelResult? kernelResult,
        HybridEdgePosOrderItemCancelRuntimeBinding? binding,
        HybridEdgePosOrderItemCancelBundleEvidence? bootstrapEvidence,
        HybridEdgePosOrderItemCancelBundleEvidence? floorEvidence,
        HybridEdgePosOrderItemCancelBundleEvidence? inventoryEvidence,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation)
    {
        IsEvaluated = isEvaluated;
        Reason = reason;
        KernelResult = kernelResult;
        Binding = binding;
        BootstrapEvidence = bootstrapEvidence;
        FloorEvidence = floorEvidence;
        InventoryEvidence = inventoryEvidence;
        PrincipalLeaseRotation = principalLeaseRotation;
    }

    internal bool IsEvaluated { get; }
    internal string Reason { get; }
    internal PosOrderItemCancelResult? KernelResult { get; }
    internal HybridEdgePosOrderItemCancelRuntimeBinding? Binding { get; }
    internal HybridEdgePosOrderItemCancelBundleEvidence? BootstrapEvidence { get; }
    internal HybridEdgePosOrderItemCancelBundleEvidence? FloorEvidence { get; }
    internal HybridEdgePosOrderItemCancelBundleEvidence? InventoryEvidence { get; }
    internal HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation { get; }

    /// <summary>
    /// Throws ArgumentNullException if the kernel result, binding or any evidence is null. Only
    /// principalLeaseRotation may be null, so an evaluated result always carries all three bundles'
    /// evidence.
    /// </summary>
    internal static HybridEdgePosOrderItemCancelRuntimeResult Evaluated(
        PosOrderItemCancelResult kernelResult,
        HybridEdgePosOrderItemCancelRuntimeBinding binding,
        HybridEdgePosOrderItemCancelBundleEvidence bootstrapEvidence,
        HybridEdgePosOrderItemCancelBundleEvidence floorEvidence,
        HybridEdgePosOrderItemCancelBundleEvidence inventoryEvidence,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation)
    {
        ArgumentNullException.ThrowIfNull(kernelResult);
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(bootstrapEvidence);
        ArgumentNullException.ThrowIfNull(floorEvidence);
        ArgumentNullException.ThrowIfNull(inventoryEvidence);
        return new HybridEdgePosOrderItemCancelRuntimeResult(
            true,
            EvaluatedReason,
            kernelResult,
            binding,
            bootstrapEvidence,
            floorEvidence,
            inventoryEvidence,
            principalLeaseRotation);
    }

    /// <summary>
    /// Matches the reason against the constant codes by string value. Any other string, including
    /// EvaluatedReason or a misspelt code, throws ArgumentOutOfRangeException. For example,
    /// NotEvaluated(FloorUnavailableReason) gives IsEvaluated false, Reason set to that code, and
    /// null kernel result, binding and evidence, while any lease rotation passed in is kept. A new
    /// reason constant must be added to this list before NotEvaluated will accept it.
    /// </summary>
    internal static HybridEdgePosOrderItemCancelRuntimeResult NotEvaluated(
        string reason,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation = null) =>
        reason is RequestInvalidReason or
            RuntimeInvalidReason or
            BootstrapUnavailableReason or
            CurrentStateUnboundReason or
            FloorUnavailableReason or
            SnapshotBindingInvalidReason or
            OrderVersionConflictReason
            ? new HybridEdgePosOrderItemCancelRuntimeResult(
                false,
                reason,
                null,
                null,
                null,
                null,
                null,
                principalLeaseRotation)
            : throw new ArgumentOutOfRangeException(
                nameof(reason),
                "The POS order-item-cancel runtime reason is not allowlisted.");
}
