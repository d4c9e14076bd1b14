/*
 * Holds the outcome of an order-create intake: either an accepted receipt with its local sequence
 * and result hash, or a rejection carrying one reason from a fixed set of strings. The factory
 * methods enforce this shape. Acceptance validates the receipt fields, and rejection throws for
 * any reason outside the allowlist or for the accepted reason. ToString keeps receipt data out of
 * logs.
 */
namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderCreateCommandIntakeResult
{
    internal const string AcceptedReason = "edge_pos_order_command_accepted";
    internal const string DisabledReason = "edge_pos_order_offline_writes_disabled";
    internal const string UnsupportedOperationReason = "edge_pos_order_operation_unsupported";
    internal const string AcquisitionBindingRejectedReason = "edge_pos_order_acquisition_binding_rejected";
    internal const string RuntimeUnavailableReason = "edge_pos_order_runtime_unavailable";
    internal const string KernelRejectedReason = "edge_pos_order_kernel_rejected";
    internal const string BodyInvalidReason = "edge_pos_order_body_invalid";
    internal const string CapabilityLeaseUnavailableReason = "edge_pos_order_capability_lease_unavailable";
    internal const string CapabilityLeaseRejectedReason = "edge_pos_order_capability_lease_rejected";
    internal const string JournalConflictReason = "edge_pos_order_journal_conflict";
    internal const string JournalUnavailableReason = "edge_pos_order_journal_unavailable";
    internal const string PreparedGenerationRequiredReason = "edge_pos_order_prepared_generation_required";
    internal const string PreparedGenerationRejectedReason = "edge_pos_order_prepared_generation_rejected";
    internal const string PreparedGenerationMissingReason = "edge_pos_order_prepared_generation_missing";
    internal const string PreparedGenerationUnavailableReason = "edge_pos_order_prepared_generation_unavailable";
    internal const string InventoryCatalogPendingReason = "edge_pos_order_inventory_catalog_pending";
    internal const string MenuVariantProductReason = "edge_pos_order_menu_variant_product_unsupported";

    private HybridEdgePosOrderCreateCommandIntakeResult(
        bool isAccepted,
        string reason,
        string? receiptId,
        long? localSequence,
        string? resultSha256)
    {
        IsAccepted = isAccepted;
        Reason = reason;
        ReceiptId = receiptId;
        LocalSequence = localSequence;
        ResultSha256 = resultSha256;
    }

    internal bool IsAccepted { get; }
    internal string Reason { get; }
    internal string? ReceiptId { get; }
    internal long? LocalSequence { get; }
    internal string? ResultSha256 { get; }

    /// <summary>Work the intake asks to run once the response is written (a capability warmup).</summary>
    internal Action? AfterResponse { get; private init; }

    /// <summary>
    /// Validates before constructing: the receipt id goes through the bounded identity check with a
    /// limit of 128, the local sequence must be at least 1, and the result hash goes through the
    /// SHA-256 check.
    /// </summary>
    internal static HybridEdgePosOrderCreateCommandIntakeResult Accepted(
        string receiptId,
        long localSequence,
        string resultSha256)
    {
        HybridEdgeCommandDispatchGuard.ValidateBoundedIdentity(receiptId, 128, nameof(receiptId));
        if (localSequence <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(localSequence));
        }

        HybridEdgeCommandDispatchGuard.ValidateSha256(resultSha256, nameof(resultSha256));
        return new HybridEdgePosOrderCreateCommandIntakeResult(
            true,
            AcceptedReason,
            receiptId,
            localSequence,
            resultSha256);
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException for a reason outside the allowlist and for the accepted
    /// reason itself. Only rejections carry the after-response action.
    /// </summary>
    internal static HybridEdgePosOrderCreateCommandIntakeResult Rejected(string reason, Action? afterResponse = null)
    {
        if (!IsAllowlistedReason(reason) || reason == AcceptedReason)
        {
            throw new ArgumentOutOfRangeException(nameof(reason), "The hybrid edge order intake reason is not allowlisted.");
        }

        return new HybridEdgePosOrderCreateCommandIntakeResult(false, reason, null, null, null) { AfterResponse = afterResponse };
    }

    /// <summary>
    /// Every reason constant declared above appears here. A newly added constant must be added here
    /// as well, or Rejected will throw for it. Null is never allowlisted.
    /// </summary>
    internal static bool IsAllowlistedReason(string? reason)
    {
        return reason is AcceptedReason
            or JournalConflictReason
            or DisabledReason
            or UnsupportedOperationReason
            or AcquisitionBindingRejectedReason
            or CapabilityLeaseUnavailableReason
            or PreparedGenerationRequiredReason
            or PreparedGenerationRejectedReason
            or RuntimeUnavailableReason
            or JournalUnavailableReason
            or KernelRejectedReason
            or BodyInvalidReason
            or CapabilityLeaseRejectedReason
            or InventoryCatalogPendingReason
            or PreparedGenerationMissingReason
            or PreparedGenerationUnavailableReason
            or MenuVariantProductReason;
    }

    /// <summary>
    /// Prints only the acceptance flag and the reason; the receipt id, sequence and result hash are
    /// left out.
    /// </summary>
    public override string ToString()
    {
        return $"{nameof(HybridEdgePosOrderCreateCommandIntakeResult)} {{ " +
            $"IsAccepted = {IsAccepted}, Reason = {Reason}, " +
            "Receipt = [REDACTED] }";
    }
}
