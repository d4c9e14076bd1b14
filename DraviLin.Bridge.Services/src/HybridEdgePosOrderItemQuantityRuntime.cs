/*
 * Defines the request, the snapshot binding, the per-bundle evidence and the outcome of evaluating
 * a POS order-item quantity command on an edge node. The request carries a bundle acquisition
 * request, the runtime identity, an idempotency key and the kernel command. An evaluated outcome
 * pairs the kernel result with a binding of business, branch, user scope, role version and
 * snapshot version/hash pairs. It also holds evidence records for the bootstrap, floor and
 * inventory bundles, with catalog and ledger evidence optional. The records override ToString so
 * that logs show placeholders instead of identifiers, hashes, keys and commands. The result class
 * can be built only through its two factories: one for evaluated outcomes and one for a fixed set
 * of failure reasons.
 */
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosOrderItemQuantityRuntimeRequest(
    HybridEdgeBundleAcquisitionRequest BundleRequest,
    string NodeId,
    string UserId,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosOrderItemQuantityCommand Command)
{
    /// <summary>
    /// A record's generated ToString would print every member, including the idempotency key and
    /// the command. This override prints only fixed placeholders, so no member value reaches a log.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgePosOrderItemQuantityRuntimeRequest)} {{ " +
        "BundleRequest = [PROTECTED], RuntimeIdentity = [PROTECTED], " +
        "IdempotencyKey = [REDACTED], Command = [PROTECTED] }";
}

internal sealed record HybridEdgePosOrderItemQuantityRuntimeBinding(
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
    /// Only BusinessId, BranchId and RoleVersion are printed. Node, device, user, scope hash and
    /// the bootstrap and floor snapshots are masked, and the inventory snapshot fields are left out
    /// of the text entirely.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgePosOrderItemQuantityRuntimeBinding)} {{ " +
        $"BusinessId = {BusinessId}, BranchId = {BranchId}, " +
        $"RoleVersion = {RoleVersion}, RuntimeScope = [PROTECTED], " +
        "BootstrapSnapshot = [PROTECTED], FloorSnapshot = [PROTECTED] }";
}

internal sealed record HybridEdgePosOrderItemQuantityBundleEvidence(
    HybridEdgeBundleAcquisitionSource Source,
    HybridEdgeBundleFreshness Freshness,
    string ETag,
    string GenerationId,
    string SnapshotVersion,
    string PayloadSha256)
{
    /// <summary>
    /// Source and Freshness are printed as their enum names; the ETag, generation id, snapshot
    /// version and payload hash are hidden.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgePosOrderItemQuantityBundleEvidence)} {{ " +
        $"Source = {Source}, Freshness = {Freshness}, " +
        "ETag = [PROTECTED], GenerationId = [PROTECTED], Snapshot = [PROTECTED] }";
}

/// <summary>
/// Immutable once built. The private constructor forces callers through Evaluated or NotEvaluated,
/// which keep Reason, IsEvaluated and the nullable payload members consistent.
/// </summary>
internal sealed class HybridEdgePosOrderItemQuantityRuntimeResult
{
    /// <summary>
    /// Used only by Evaluated. NotEvaluated's allowlist excludes it, so a result that was not
    /// evaluated can never carry this reason.
    /// </summary>
    internal const string EvaluatedReason = "edge_pos_order_item_quantity_evaluated";
    internal const string RequestInvalidReason = "edge_pos_order_item_quantity_request_invalid";
    internal const string BootstrapUnavailableReason = "edge_pos_order_item_quantity_bootstrap_unavailable";
    internal const string FloorUnavailableReason = "edge_pos_order_item_quantity_floor_unavailable";
    internal const string SnapshotBindingInvalidReason = "edge_pos_order_item_quantity_snapshot_binding_invalid";
    internal const string RuntimeInvalidReason = "edge_pos_order_item_quantity_runtime_invalid";

    /// <summary>
    /// Catalog and ledger evidence default to null, which is what NotEvaluated relies on when it
    /// omits them.
    /// </summary>
    private HybridEdgePosOrderItemQuantityRuntimeResult(
        bool isEvaluated,
        string reason,
        PosOrderItemQuantityResult? kernelResult,
        HybridEdgePosOrderItemQuantityRuntimeBinding? binding,
        HybridEdgePosOrderItemQuantityBundleEvidence? bootstrapEvidence,
        HybridEdgePosOrderItemQuantityBundleEvidence? floorEvidence,
        HybridEdgePosOrderItemQuantityBundleEvidence? inventoryEvidence,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation,
        HybridEdgePosOrderItemQuantityBundleEvidence? catalogEvidence = null,
        HybridEdgePosOrderItemQuantityBundleEvidence? ledgerEvidence = null)
    {
        IsEvaluated = isEvaluated;
        Reason = reason;
        KernelResult = kernelResult;
        Binding = binding;
        BootstrapEvidence = bootstrapEvidence;
        FloorEvidence = floorEvidence;
        InventoryEvidence = inventoryEvidence;
        PrincipalLeaseRotation = principalLeaseRotation;
        CatalogEvidence = catalogEvidence;
        LedgerEvidence = ledgerEvidence;
    }

    internal bool IsEvaluated { get; }

    internal string Reason { get; }

    /// <summary>
    /// Through the factories, this is non-null exactly when IsEvaluated is true, and the same holds
    /// for Binding and the bootstrap, floor and inventory evidence.
    /// </summary>
    internal PosOrderItemQuantityResult? KernelResult { get; }

    internal HybridEdgePosOrderItemQuantityRuntimeBinding? Binding { get; }

    internal HybridEdgePosOrderItemQuantityBundleEvidence? CatalogEvidence { get; }

    internal HybridEdgePosOrderItemQuantityBundleEvidence? LedgerEvidence { get; }

    internal HybridEdgePosOrderItemQuantityBundleEvidence? BootstrapEvidence { get; }

    internal HybridEdgePosOrderItemQuantityBundleEvidence? FloorEvidence { get; }

    internal HybridEdgePosOrderItemQuantityBundleEvidence? InventoryEvidence { get; }

    /// <summary>
    /// Can accompany either outcome; NotEvaluated takes it as an optional argument.
    /// </summary>
    internal HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation { get; }

    internal static HybridEdgePosOrderItemQuantityRuntimeResult Evaluated(
        PosOrderItemQuantityResult kernelResult,
        HybridEdgePosOrderItemQuantityRuntimeBinding binding,
        HybridEdgePosOrderItemQuantityBundleEvidence bootstrapEvidence,
        HybridEdgePosOrderItemQuantityBundleEvidence floorEvidence,
        HybridEdgePosOrderItemQuantityBundleEvidence inventoryEvidence,
        HybridEdgePrincipalLeaseRotation principalLeaseRotation,
        HybridEdgePosOrderItemQuantityBundleEvidence? catalogEvidence = null,
        HybridEdgePosOrderItemQuantityBundleEvidence? ledgerEvidence = null)
    {
        // Each of the five core members throws ArgumentNullException on null before construction.
        // Catalog and ledger evidence stay optional.
        ArgumentNullException.ThrowIfNull(kernelResult);
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(bootstrapEvidence);
        ArgumentNullException.ThrowIfNull(floorEvidence);
        ArgumentNullException.ThrowIfNull(inventoryEvidence);

        return new HybridEdgePosOrderItemQuantityRuntimeResult(
            isEvaluated: true,
            EvaluatedReason,
            kernelResult,
            binding,
            bootstrapEvidence,
            floorEvidence,
            inventoryEvidence,
            principalLeaseRotation,
            catalogEvidence,
            ledgerEvidence);
    }

    internal static HybridEdgePosOrderItemQuantityRuntimeResult NotEvaluated(
        string reason,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation = null)
    {
        // Constant patterns match only these exact strings. For example, passing EvaluatedReason,
        // any other text or null makes the not-pattern true, so the method throws.
        if (reason is not (RequestInvalidReason or
            BootstrapUnavailableReason or
            FloorUnavailableReason or
            SnapshotBindingInvalidReason or
            RuntimeInvalidReason))
        {
            throw new ArgumentOutOfRangeException(
                nameof(reason),
                "The POS order-item-quantity runtime reason is not allowlisted.");
        }

        // Every payload member is null here and only the reason and the optional lease rotation
        // are kept; catalog and ledger evidence fall back to their null defaults.
        return new HybridEdgePosOrderItemQuantityRuntimeResult(
            isEvaluated: false,
            reason,
            kernelResult: null,
            binding: null,
            bootstrapEvidence: null,
            floorEvidence: null,
            inventoryEvidence: null,
            principalLeaseRotation);
    }
}
