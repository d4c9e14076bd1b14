/*
 * Carries the outcome of refund command intake as one of three kinds with a reason code. Only the
 * Accepted factory fills in the receipt id, local sequence and optional result hash; Rejected and
 * RequiresOnline leave all three null. Reasons are plain strings, so Rejected and RequiresOnline
 * accept any code, not just the constants declared here.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Exact, non-sensitive typed-command dispositions. Unsupported and offline-disabled operations remain
/// distinct from malformed inputs or online/runtime-unavailable application outcomes.
/// </summary>
internal sealed record HybridEdgePosOrderRefundIntakeResultV2(
    HybridEdgePosOrderRefundIntakeResultKindV2 Kind,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256 = null)
{
    /// <summary>
    /// Accepted always uses this reason; the other constants are passed in by callers of Rejected
    /// or RequiresOnline.
    /// </summary>
    internal const string AcceptedReason = "edge_pos_order_refund_command_accepted";
    internal const string DisabledReason = "edge_pos_order_refund_offline_writes_disabled";
    internal const string UnsupportedReason = "edge_pos_order_refund_operation_unsupported";
    internal const string BodyInvalidReason = "edge_pos_order_refund_body_invalid";
    internal const string RuntimeUnavailableReason = "edge_pos_order_refund_kernel_requires_online";
    internal const string RuntimeDependencyMissingReason = "edge_pos_order_refund_runtime_dependency_missing";
    internal const string JournalConflictReason = "edge_pos_order_refund_journal_conflict";
    internal const string CashShiftRequiredReason = "edge_pos_order_refund_cash_shift_required";
    internal const string CloudRejectedCashShiftOnlineOnlyReason =
        "edge_pos_cash_shift_cloud_rejected_movement_online_only";

    /// <summary>
    /// Depends only on Kind, not on Reason, so a record built directly with the Accepted kind and
    /// another reason still counts as accepted.
    /// </summary>
    internal bool IsAccepted => Kind == HybridEdgePosOrderRefundIntakeResultKindV2.Accepted;

    internal static HybridEdgePosOrderRefundIntakeResultV2 Accepted(
        string receiptId, long localSequence, string? resultSha256 = null)
        => new(HybridEdgePosOrderRefundIntakeResultKindV2.Accepted,
            AcceptedReason, receiptId, localSequence, resultSha256);

    /// <summary>
    /// Rejected and RequiresOnline differ only in Kind; both leave ReceiptId, LocalSequence and
    /// ResultSha256 null.
    /// </summary>
    internal static HybridEdgePosOrderRefundIntakeResultV2 Rejected(string reason)
        => new(HybridEdgePosOrderRefundIntakeResultKindV2.Rejected, reason, null, null);

    internal static HybridEdgePosOrderRefundIntakeResultV2 RequiresOnline(string reason)
        => new(HybridEdgePosOrderRefundIntakeResultKindV2.RequiresOnline, reason, null, null);
}
