/*
 * Recognizes order table-merge intake requests and turns their intake results into host responses
 * carrying an HTTP status and reason phrase.
 */
namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosOrderTableMergeHostAdapterV2
{
    /// <summary>
    /// Both comparisons are ordinal, so casing must match exactly.
    /// </summary>
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request) =>
        string.Equals(
                request.EntityType,
                "order",
                StringComparison.Ordinal)
            && string.Equals(
                request.OperationType,
                "order.table-merge-requested",
                StringComparison.Ordinal);

    internal static HybridEdgePosOrderTableMoveHostResponseV2 CreateResponse(
        HybridEdgePosOrderTableMergeIntakeResultV2 result)
    {
        // Accepted results give 202. Invalid or unsupported bodies give 400; kernel, journal,
        // discount, customer, QR-binding and unsynced-money refusals give 409; both
        // online-required reasons give 422. Any reason not listed above falls to 503.
        var (status, reasonPhrase) = result.IsAccepted
            ? (202, "Accepted")
            : result.Reason switch
            {
                HybridEdgePosOrderTableMergeIntakeResultV2.BodyInvalidReason or
                HybridEdgePosOrderTableMergeIntakeResultV2.UnsupportedReason => (400, "Bad Request"),
                HybridEdgePosOrderTableMergeIntakeResultV2.KernelRejectedReason or
                HybridEdgePosOrderTableMergeIntakeResultV2.JournalConflictReason or
                HybridEdgePosOrderTableMergeIntakeResultV2.ManualDiscountsReason or
                HybridEdgePosOrderTableMergeIntakeResultV2.MoneyUnsyncedReason or
                HybridEdgePosOrderTableMergeIntakeResultV2.QrAccessBoundReason or
                HybridEdgePosOrderTableMergeIntakeResultV2.MoneyUnsyncedOfflineReason or
                HybridEdgePosOrderTableMergeIntakeResultV2.CustomerMismatchReason => (409, "Conflict"),
                HybridEdgePosOrderTableMergeIntakeResultV2.RequiresOnlineReason or
                HybridEdgePosOrderTableMergeIntakeResultV2.RefundRequiresOnlineReason
                    => (422, "Unprocessable Entity"),
                _ => (503, "Service Unavailable"),
            };
        // The response also carries the intake result's receipt id, local sequence and result
        // hash.
        return new HybridEdgePosOrderTableMoveHostResponseV2(
            status,
            reasonPhrase,
            result.IsAccepted,
            result.Reason,
            result.ReceiptId,
            result.LocalSequence,
            result.ResultSha256);
    }
}
