/*
 * Describes the outcome of taking in a delivery lifecycle command. Accepted fills the receipt id,
 * local sequence and result hash, while Rejected and RequiresOnline leave all three null and carry
 * only the caller's reason. The constants hold the fixed reason strings.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosDeliveryLifecycleIntakeResultV2(
    HybridEdgePosDeliveryLifecycleIntakeResultKindV2 Kind,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256)
{
    internal const string AcceptedReason = "edge_pos_delivery_lifecycle_command_accepted";
    internal const string DisabledReason = "edge_pos_delivery_lifecycle_offline_writes_disabled";
    internal const string UnsupportedReason = "edge_pos_delivery_lifecycle_operation_unsupported";
    internal const string BodyInvalidReason = "edge_pos_delivery_lifecycle_body_invalid";
    internal const string RuntimeUnavailableReason = "edge_pos_delivery_kernel_requires_online";
    internal const string JournalConflictReason = "edge_pos_delivery_lifecycle_journal_conflict";

    /// <summary>
    /// This is derived from Kind alone, so a RequiresOnline result is not accepted even though it
    /// is not a rejection.
    /// </summary>
    internal bool IsAccepted => Kind == HybridEdgePosDeliveryLifecycleIntakeResultKindV2.Accepted;
    /// <summary>
    /// No factory here sets this, so it stays false unless a caller sets it through an initializer
    /// or a with expression.
    /// </summary>
    internal bool MissingRuntime { get; init; }

    internal static HybridEdgePosDeliveryLifecycleIntakeResultV2 Accepted(
        string receiptId,
        long localSequence,
        string resultSha256)
    {
        return new(
            HybridEdgePosDeliveryLifecycleIntakeResultKindV2.Accepted,
            AcceptedReason,
            receiptId,
            localSequence,
            resultSha256);
    }

    /// <summary>
    /// Any reason string is taken here; it is not checked against the constants above.
    /// </summary>
    internal static HybridEdgePosDeliveryLifecycleIntakeResultV2 Rejected(string reason)
    {
        return new(
            HybridEdgePosDeliveryLifecycleIntakeResultKindV2.Rejected,
            reason,
            ReceiptId: null,
            LocalSequence: null,
            ResultSha256: null);
    }

    internal static HybridEdgePosDeliveryLifecycleIntakeResultV2 RequiresOnline(string reason)
    {
        return new(
            HybridEdgePosDeliveryLifecycleIntakeResultKindV2.RequiresOnline,
            reason,
            ReceiptId: null,
            LocalSequence: null,
            ResultSha256: null);
    }
}
