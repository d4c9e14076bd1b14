namespace DraviLin.Bridge.Services;

/// <summary>
/// Outcome of one discount intake. Receipt, sequence and result hash are set only on acceptance;
/// AfterResponse, when set, runs once the response has been written.
/// </summary>
internal sealed record HybridEdgePosOrderDiscountCommandIntakeResultV2(
    HybridEdgePosOrderDiscountCommandIntakeResultKindV2 Kind,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256,
    Action? AfterResponse = null)
{
    internal const string AcceptedReason = "edge_pos_order_discount_command_accepted";

    internal bool IsAccepted => Kind == HybridEdgePosOrderDiscountCommandIntakeResultKindV2.Accepted;

    /// <summary>
    /// An accepted result needs a bounded receipt id and a positive sequence; anything else throws.
    /// </summary>
    internal static HybridEdgePosOrderDiscountCommandIntakeResultV2 Accepted(
        string receiptId,
        long localSequence,
        string? resultSha256)
    {
        HybridEdgeCommandDispatchGuard.ValidateBoundedIdentity(receiptId, 128, nameof(receiptId));
        if (localSequence <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(localSequence));
        }

        return new(
            HybridEdgePosOrderDiscountCommandIntakeResultKindV2.Accepted,
            AcceptedReason,
            receiptId,
            localSequence,
            resultSha256);
    }

    internal static HybridEdgePosOrderDiscountCommandIntakeResultV2 RequiresOnline(
        string reason,
        Action? afterResponse = null) =>
        new(HybridEdgePosOrderDiscountCommandIntakeResultKindV2.RequiresOnline, reason, null, null, null, afterResponse);

    internal static HybridEdgePosOrderDiscountCommandIntakeResultV2 Rejected(
        string reason,
        Action? afterResponse = null) =>
        new(HybridEdgePosOrderDiscountCommandIntakeResultKindV2.Rejected, reason, null, null, null, afterResponse);
}
