/*
 * Carries the outcome of one POS order-item-add attempt. An evaluated outcome holds the kernel
 * result, the runtime binding, four bundle evidence records, a principal lease rotation and an
 * optional campaign ledger snapshot. A not-evaluated outcome holds only a reason code and an
 * optional lease rotation. Instances come only from the two static factories, which decide which
 * fields are filled. ToString shows only the flag and the reason as values.
 */
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderItemAddRuntimeResult
{
    /// <summary>
    /// Only results from Evaluated carry this reason. The six constants below are the allowlist
    /// that NotEvaluated accepts.
    /// </summary>
    internal const string EvaluatedReason = "edge_pos_order_item_add_evaluated";
    internal const string RequestInvalidReason = "edge_pos_order_item_add_request_invalid";
    internal const string BootstrapUnavailableReason = "edge_pos_order_item_add_bootstrap_unavailable";
    internal const string CatalogUnavailableReason = "edge_pos_order_item_add_catalog_unavailable";
    internal const string FloorUnavailableReason = "edge_pos_order_item_add_floor_unavailable";
    internal const string SnapshotBindingInvalidReason = "edge_pos_order_item_add_snapshot_binding_invalid";
    internal const string RuntimeInvalidReason = "edge_pos_order_item_add_runtime_invalid";

    /// <summary>
    /// The constructor is private, so every instance comes from Evaluated or NotEvaluated.
    /// campaignLedger defaults to null, and NotEvaluated also passes null for it explicitly.
    /// </summary>
    private HybridEdgePosOrderItemAddRuntimeResult(
        bool isEvaluated,
        string reason,
        PosOrderItemAddResult? kernelResult,
        HybridEdgePosOrderItemAddRuntimeBinding? binding,
        HybridEdgePosOrderItemAddBundleEvidence? bootstrapEvidence,
        HybridEdgePosOrderItemAddBundleEvidence? catalogEvidence,
        HybridEdgePosOrderItemAddBundleEvidence? floorEvidence,
        HybridEdgePosOrderItemAddBundleEvidence? inventoryEvidence,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation,
        PosOrderCampaignLedgerSnapshot? campaignLedger = null)
    {
        CampaignLedger = campaignLedger;
        IsEvaluated = isEvaluated;
        Reason = reason;
        KernelResult = kernelResult;
        Binding = binding;
        BootstrapEvidence = bootstrapEvidence;
        CatalogEvidence = catalogEvidence;
        FloorEvidence = floorEvidence;
        InventoryEvidence = inventoryEvidence;
        PrincipalLeaseRotation = principalLeaseRotation;
    }

    /// <summary>
    /// This is true only for results built by Evaluated. When it is false, KernelResult, Binding,
    /// all four evidence properties and CampaignLedger are null.
    /// </summary>
    internal bool IsEvaluated { get; }

    internal string Reason { get; }

    internal PosOrderItemAddResult? KernelResult { get; }

    internal HybridEdgePosOrderItemAddRuntimeBinding? Binding { get; }

    internal HybridEdgePosOrderItemAddBundleEvidence? BootstrapEvidence { get; }

    internal HybridEdgePosOrderItemAddBundleEvidence? CatalogEvidence { get; }

    internal HybridEdgePosOrderItemAddBundleEvidence? FloorEvidence { get; }

    internal HybridEdgePosOrderItemAddBundleEvidence? InventoryEvidence { get; }

    internal HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation { get; }

    internal PosOrderCampaignLedgerSnapshot? CampaignLedger { get; }

    /// <summary>
    /// A null kernel result, binding or any of the four evidence records throws
    /// ArgumentNullException, so an evaluated result always holds them. principalLeaseRotation and
    /// campaignLedger are passed through without a null check.
    /// </summary>
    internal static HybridEdgePosOrderItemAddRuntimeResult Evaluated(
        PosOrderItemAddResult kernelResult,
        HybridEdgePosOrderItemAddRuntimeBinding binding,
        HybridEdgePosOrderItemAddBundleEvidence bootstrapEvidence,
        HybridEdgePosOrderItemAddBundleEvidence catalogEvidence,
        HybridEdgePosOrderItemAddBundleEvidence floorEvidence,
        HybridEdgePosOrderItemAddBundleEvidence inventoryEvidence,
        HybridEdgePrincipalLeaseRotation principalLeaseRotation,
        PosOrderCampaignLedgerSnapshot? campaignLedger = null)
    {
        ArgumentNullException.ThrowIfNull(kernelResult);
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(bootstrapEvidence);
        ArgumentNullException.ThrowIfNull(catalogEvidence);
        ArgumentNullException.ThrowIfNull(floorEvidence);
        ArgumentNullException.ThrowIfNull(inventoryEvidence);
        return new HybridEdgePosOrderItemAddRuntimeResult(
            true,
            EvaluatedReason,
            kernelResult,
            binding,
            bootstrapEvidence,
            catalogEvidence,
            floorEvidence,
            inventoryEvidence,
            principalLeaseRotation,
            campaignLedger);
    }

    /// <summary>
    /// Any reason outside the six failure constants throws ArgumentOutOfRangeException, and that
    /// includes EvaluatedReason. For example, CatalogUnavailableReason is accepted, while the
    /// evaluated reason string or an arbitrary text throws. Only the lease rotation, which may be
    /// null, is kept alongside the reason.
    /// </summary>
    internal static HybridEdgePosOrderItemAddRuntimeResult NotEvaluated(
        string reason,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation = null)
        => reason is not (RequestInvalidReason or BootstrapUnavailableReason or CatalogUnavailableReason or FloorUnavailableReason or SnapshotBindingInvalidReason or RuntimeInvalidReason)
            ? throw new ArgumentOutOfRangeException(nameof(reason), "The POS order-item-add runtime reason is not allowlisted.")
            : new HybridEdgePosOrderItemAddRuntimeResult(
                false,
                reason,
                null,
                null,
                null,
                null,
                null,
                null,
                principalLeaseRotation,
                null);

    /// <summary>
    /// The IsEvaluated and Reason values are written, and fixed placeholder text stands in for the
    /// object fields named here. Logging a result therefore never prints those fields' contents.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgePosOrderItemAddRuntimeResult)} {{ "
            + $"IsEvaluated = {IsEvaluated}, Reason = {Reason}, "
            + "KernelResult = [PROTECTED], Binding = [PROTECTED], BootstrapEvidence = [PROTECTED], CatalogEvidence = [PROTECTED], FloorEvidence = [PROTECTED], PrincipalLeaseRotation = [REDACTED] }";
}
