/*
 * Carries the outcome of taking in a kitchen item workflow command: accepted with a receipt id,
 * local sequence and result hash, rejected, or requiring an online path. Each outcome also carries
 * a reason code, and the factory methods fill in the fields for each kind.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosKitchenItemWorkflowIntakeResultV2(
    HybridEdgePosKitchenItemWorkflowIntakeResultKindV2 Kind,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256)
{
    internal const string AcceptedReason = "edge_pos_kitchen_item_workflow_command_accepted";
    internal const string DisabledReason = "edge_pos_kitchen_item_workflow_offline_writes_disabled";
    internal const string UnsupportedReason = "edge_pos_kitchen_item_workflow_operation_unsupported";
    internal const string BodyInvalidReason = "edge_pos_kitchen_item_workflow_body_invalid";
    internal const string RuntimeUnavailableReason = "edge_pos_kitchen_item_workflow_runtime_unavailable";
    internal const string PreAppendUnavailableReason = "edge_pos_kitchen_item_workflow_pre_append_unavailable";
    internal const string JournalConflictReason = "edge_pos_kitchen_item_workflow_journal_conflict";

    internal bool IsAccepted => Kind == HybridEdgePosKitchenItemWorkflowIntakeResultKindV2.Accepted;

    /// <summary>
    /// Only acceptance sets LocalSequence; the receipt id and result hash may still be null.
    /// </summary>
    internal static HybridEdgePosKitchenItemWorkflowIntakeResultV2 Accepted(string? receiptId, long localSequence, string? resultSha256)
        => new(HybridEdgePosKitchenItemWorkflowIntakeResultKindV2.Accepted, AcceptedReason, receiptId, localSequence, resultSha256);

    /// <summary>
    /// The reason is stored as given and is not checked against the constants above; the receipt,
    /// sequence and hash stay null.
    /// </summary>
    internal static HybridEdgePosKitchenItemWorkflowIntakeResultV2 Rejected(string reason)
        => new(HybridEdgePosKitchenItemWorkflowIntakeResultKindV2.Rejected, reason, null, null, null);

    internal static HybridEdgePosKitchenItemWorkflowIntakeResultV2 RequiresOnline(string reason)
        => new(HybridEdgePosKitchenItemWorkflowIntakeResultKindV2.RequiresOnline, reason, null, null, null);

    /// <summary>
    /// No factory sets this flag, so it stays false unless a caller sets it through an initializer
    /// or a with expression.
    /// </summary>
    internal bool MissingRuntime { get; init; }
}
