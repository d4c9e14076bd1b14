/*
 * Models the result of taking in a point-of-sale payment refund command: accepted, rejected, or
 * needing online handling. Only the Accepted factory fills the operation id, receipt id, local
 * sequence and result hash, and it validates each one first. Rejected and RequiresOnline carry
 * only a reason code and leave those fields null. Any factory can attach an action that this
 * record stores but never invokes.
 */
using System.Text.Json;

namespace DraviLin.Bridge.Services;
#nullable enable

internal sealed record HybridEdgePosPaymentRefundIntakeResult(
    HybridEdgePosPaymentRefundIntakeResultKind Kind,
    string Reason,
    string? OperationId,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256,
    HybridEdgePosPaymentAcceptedResultV2? AcceptedResult,
    Action? AfterResponseWarmup = null)
{
    /// <summary>
    /// Only AcceptedReason is applied by a factory here; the other codes are plain strings for
    /// callers to pass as the reason, and no factory checks which one is given.
    /// </summary>
    internal const string AcceptedReason = "edge_pos_payment_refund_command_accepted";
    internal const string DisabledReason = "edge_pos_payment_refund_offline_writes_disabled";
    internal const string UnsupportedReason = "edge_pos_payment_refund_operation_unsupported";
    internal const string BodyInvalidReason = "edge_pos_payment_refund_body_invalid";
    internal const string RuntimeUnavailableReason = "edge_pos_payment_refund_kernel_requires_online";
    internal const string CashAuthorityRequiredReason = "edge_pos_payment_refund_cash_authority_requires_online";
    internal const string JournalConflictReason = "edge_pos_payment_refund_journal_conflict";
    internal const string CloudRejectedCashShiftOnlineOnlyReason = "edge_pos_cash_shift_cloud_rejected_movement_online_only";
    /// <summary>
    /// Derived from Kind alone, so it ignores whether the optional fields happen to be set.
    /// </summary>
    internal bool IsAccepted => Kind == HybridEdgePosPaymentRefundIntakeResultKind.Accepted;

    internal static HybridEdgePosPaymentRefundIntakeResult Accepted(
        string operationId,
        string receiptId,
        long localSequence,
        string resultSha256,
        HybridEdgePosPaymentAcceptedResultV2? acceptedResult = null,
        Action? afterResponseWarmup = null)
    {
        // The checks run in order, so a bad operation id is reported before a bad receipt id,
        // sequence or hash.
        HybridEdgeCommandDispatchGuard.ValidateCanonicalUuid(operationId, nameof(operationId));
        HybridEdgeCommandDispatchGuard.ValidateBoundedIdentity(receiptId, 128, nameof(receiptId));
        // The sequence must be positive: 0 or -5 throws, while 1 passes.
        if (localSequence <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(localSequence));
        }

        HybridEdgeCommandDispatchGuard.ValidateSha256(resultSha256, nameof(resultSha256));
        // acceptedResult may still be null here, so an accepted result does not promise a detailed
        // payload.
        return new HybridEdgePosPaymentRefundIntakeResult(
            HybridEdgePosPaymentRefundIntakeResultKind.Accepted,
            AcceptedReason,
            operationId,
            receiptId,
            localSequence,
            resultSha256,
            acceptedResult,
            afterResponseWarmup);
    }

    /// <summary>
    /// The reason is not validated; every identity field is forced to null.
    /// </summary>
    internal static HybridEdgePosPaymentRefundIntakeResult Rejected(
        string reason,
        Action? afterResponseWarmup = null)
        => new(
            HybridEdgePosPaymentRefundIntakeResultKind.Rejected,
            reason,
            OperationId: null,
            ReceiptId: null,
            LocalSequence: null,
            ResultSha256: null,
            AcceptedResult: null,
            afterResponseWarmup);

    /// <summary>
    /// Same shape as Rejected; only Kind differs, so callers must branch on Kind rather than on the
    /// null fields.
    /// </summary>
    internal static HybridEdgePosPaymentRefundIntakeResult RequiresOnline(
        string reason,
        Action? afterResponseWarmup = null)
        => new(
            HybridEdgePosPaymentRefundIntakeResultKind.RequiresOnline,
            reason,
            OperationId: null,
            ReceiptId: null,
            LocalSequence: null,
            ResultSha256: null,
            AcceptedResult: null,
            afterResponseWarmup);
}
