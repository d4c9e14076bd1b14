/*
 * Holds the outcome of one POS order-create evaluation, in one of two shapes. An evaluated result
 * carries the kernel result, the binding, per-bundle evidence, the print policy and the lease
 * rotation. A not-evaluated result carries only an allowlisted failure reason and an optional
 * lease rotation. The two static factories are the only way to build a result, so they enforce
 * those shapes. Both types override ToString, so printing them shows only flags and reason codes
 * and masks everything else.
 */
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Pairs the auto-print flag for kernel orders with the SHA-256 of the snapshot payload it was read
/// from.
/// </summary>
internal sealed record HybridEdgePosOrderCreatePrintPolicy(
    bool AutoPrintKitchenOrdersEnabled,
    string SnapshotPayloadSha256)
{
    /// <summary>
    /// Replaces the record's default ToString so the snapshot hash is never printed, while the
    /// boolean flag stays visible.
    /// </summary>
    public override string ToString()
        => nameof(HybridEdgePosOrderCreatePrintPolicy) + " { "
            + $"AutoPrintKitchenOrdersEnabled = {AutoPrintKitchenOrdersEnabled}, "
            + "SnapshotPayloadSha256 = [PROTECTED] }";
}

/// <summary>
/// Immutable result of the POS order-create authority runtime. Values are
/// process-local decisions only; callers must never log bindings, snapshots,
/// leases, payment material, or response bodies.
/// </summary>
internal sealed class HybridEdgePosOrderCreateRuntimeResult
{
    /// <summary>
    /// Only Evaluated sets this reason, and NotEvaluated rejects it, so this value always means
    /// IsEvaluated is true.
    /// </summary>
    internal const string EvaluatedReason = "edge_pos_order_create_evaluated";
    /// <summary>
    /// Each failure reason below must also appear in NotEvaluated's allowlist pattern, or passing
    /// it there throws.
    /// </summary>
    internal const string RequestInvalidReason = "edge_pos_order_create_request_invalid";
    internal const string BootstrapUnavailableReason = "edge_pos_order_create_bootstrap_unavailable";
    internal const string CatalogUnavailableReason = "edge_pos_order_create_catalog_unavailable";
    internal const string InventoryUnavailableReason = "edge_pos_order_create_inventory_unavailable";
    internal const string CustomerUnavailableReason = "edge_pos_order_create_customer_unavailable";
    internal const string FloorUnavailableReason = "edge_pos_order_create_floor_unavailable";
    internal const string IdentitySettingsUnavailableReason = "edge_pos_order_create_identity_settings_unavailable";
    internal const string IdentitySettingsInvalidReason = "edge_pos_order_create_identity_settings_invalid";
    internal const string PrintAuthorityUnavailableReason = "edge_pos_order_create_print_authority_unavailable";
    internal const string SnapshotBindingInvalidReason = "edge_pos_order_create_snapshot_binding_invalid";
    internal const string RuntimeInvalidReason = "edge_pos_order_create_runtime_invalid";

    /// <summary>
    /// Private, so every instance comes from Evaluated or NotEvaluated and no caller can mix a
    /// failure reason with payload fields.
    /// </summary>
    private HybridEdgePosOrderCreateRuntimeResult(
        bool isEvaluated,
        string reason,
        PosOrderCreateResult? kernelResult,
        HybridEdgePosOrderCreateRuntimeBinding? binding,
        HybridEdgePosOrderCreateBundleEvidence? bootstrapEvidence,
        HybridEdgePosOrderCreateBundleEvidence? catalogEvidence,
        HybridEdgePosOrderCreateBundleEvidence? identitySettingsEvidence,
        HybridEdgePosOrderCreateBundleEvidence? inventoryEvidence,
        HybridEdgePosOrderCreateBundleEvidence? customerEvidence,
        HybridEdgePosOrderCreateBundleEvidence? floorEvidence,
        HybridEdgePosOrderCreatePrintPolicy? printPolicy,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation)
    {
        IsEvaluated = isEvaluated;
        Reason = reason;
        KernelResult = kernelResult;
        Binding = binding;
        BootstrapEvidence = bootstrapEvidence;
        CatalogEvidence = catalogEvidence;
        IdentitySettingsEvidence = identitySettingsEvidence;
        InventoryEvidence = inventoryEvidence;
        CustomerEvidence = customerEvidence;
        FloorEvidence = floorEvidence;
        PrintPolicy = printPolicy;
        PrincipalLeaseRotation = principalLeaseRotation;
    }

    /// <summary>
    /// True only for results built by Evaluated, and then Reason equals EvaluatedReason.
    /// </summary>
    internal bool IsEvaluated { get; }

    internal string Reason { get; }

    /// <summary>
    /// Non-null only when IsEvaluated is true, because NotEvaluated passes null for this and every
    /// other payload field.
    /// </summary>
    internal PosOrderCreateResult? KernelResult { get; }

    internal HybridEdgePosOrderCreateRuntimeBinding? Binding { get; }

    internal HybridEdgePosOrderCreateBundleEvidence? BootstrapEvidence { get; }

    internal HybridEdgePosOrderCreateBundleEvidence? CatalogEvidence { get; }

    internal HybridEdgePosOrderCreateBundleEvidence? IdentitySettingsEvidence { get; }

    internal HybridEdgePosOrderCreateBundleEvidence? InventoryEvidence { get; }

    internal HybridEdgePosOrderCreateBundleEvidence? CustomerEvidence { get; }

    internal HybridEdgePosOrderCreateBundleEvidence? FloorEvidence { get; }

    internal HybridEdgePosOrderCreatePrintPolicy? PrintPolicy { get; }

    /// <summary>
    /// Lease rotation evidence is attached for evaluated and safe post-load
    /// fail-closed results.
    /// </summary>
    internal HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation { get; }

    /// <summary>
    /// Only kernelResult, binding, bootstrap, catalog and inventory evidence are null-checked.
    /// Identity-settings, customer and floor evidence may be null for an evaluated result.
    /// </summary>
    internal static HybridEdgePosOrderCreateRuntimeResult Evaluated(
        PosOrderCreateResult kernelResult,
        HybridEdgePosOrderCreateRuntimeBinding binding,
        HybridEdgePosOrderCreateBundleEvidence bootstrapEvidence,
        HybridEdgePosOrderCreateBundleEvidence catalogEvidence,
        HybridEdgePosOrderCreateBundleEvidence? identitySettingsEvidence,
        HybridEdgePosOrderCreateBundleEvidence inventoryEvidence,
        HybridEdgePosOrderCreateBundleEvidence? customerEvidence,
        HybridEdgePosOrderCreateBundleEvidence? floorEvidence,
        HybridEdgePosOrderCreatePrintPolicy printPolicy,
        HybridEdgePrincipalLeaseRotation principalLeaseRotation)
    {
        // Each check throws ArgumentNullException naming the parameter before any instance is
        // created.
        ArgumentNullException.ThrowIfNull(kernelResult);
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(bootstrapEvidence);
        ArgumentNullException.ThrowIfNull(catalogEvidence);
        ArgumentNullException.ThrowIfNull(inventoryEvidence);

        return new HybridEdgePosOrderCreateRuntimeResult(
            isEvaluated: true,
            EvaluatedReason,
            kernelResult,
            binding,
            bootstrapEvidence,
            catalogEvidence,
            identitySettingsEvidence,
            inventoryEvidence,
            customerEvidence,
            floorEvidence,
            printPolicy,
            principalLeaseRotation);
    }

    /// <summary>
    /// Builds a fail-closed result that carries no payload, only the reason and, when supplied, the
    /// lease rotation.
    /// </summary>
    internal static HybridEdgePosOrderCreateRuntimeResult NotEvaluated(
        string reason,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation = null)
    {
        // The constant pattern compares strings by exact value, and a null reason matches no
        // constant. For example, "edge_pos_order_create_evaluated" or any misspelled reason falls
        // through to the throw, so no caller can invent a reason code.
        if (reason is not (RequestInvalidReason
            or RuntimeInvalidReason
            or BootstrapUnavailableReason
            or InventoryUnavailableReason
            or CatalogUnavailableReason
            or CustomerUnavailableReason
            or FloorUnavailableReason
            or IdentitySettingsUnavailableReason
            or IdentitySettingsInvalidReason
            or PrintAuthorityUnavailableReason
            or SnapshotBindingInvalidReason))
        {
            // Rejecting here means a typo in a reason fails loudly at the call site instead of
            // producing an unrecognised reason.
            throw new ArgumentOutOfRangeException(nameof(reason), "The POS order-create runtime reason is not allowlisted.");
        }

        // Every payload field is forced to null, so consumers can rely on IsEvaluated alone to
        // know whether payload exists.
        return new HybridEdgePosOrderCreateRuntimeResult(
            isEvaluated: false,
            reason,
            kernelResult: null,
            binding: null,
            bootstrapEvidence: null,
            catalogEvidence: null,
            identitySettingsEvidence: null,
            inventoryEvidence: null,
            customerEvidence: null,
            floorEvidence: null,
            printPolicy: null,
            principalLeaseRotation);
    }

    /// <summary>
    /// Only IsEvaluated and Reason are printed, and Reason is always one of the fixed constants.
    /// All payload, including the lease rotation, is masked even when it is null.
    /// </summary>
    public override string ToString()
        => nameof(HybridEdgePosOrderCreateRuntimeResult) + " { "
            + $"IsEvaluated = {IsEvaluated}, Reason = {Reason}, "
            + "KernelResult = [PROTECTED], Binding = [PROTECTED], BundleEvidence = [PROTECTED], " +
              "PrintPolicy = [PROTECTED], PrincipalLeaseRotation = [REDACTED] }";
}
