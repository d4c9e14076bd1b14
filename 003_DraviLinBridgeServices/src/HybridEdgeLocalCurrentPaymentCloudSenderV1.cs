using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Classifies local-current payment claims and checks the cloud receipt evidence of an applied
/// or replayed local-current payment response.
/// </summary>
internal static class HybridEdgeLocalCurrentPaymentCloudSenderV1
{
    internal static bool IsLocalCurrentReversalClaim(HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim) =>
        string.Equals(ReadCommandType(claim), "payment.reversed", StringComparison.Ordinal);

    internal static bool IsLocalCurrentRefundClaim(HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim) =>
        string.Equals(ReadCommandType(claim), "payment.refunded", StringComparison.Ordinal);

    /// <summary>
    /// Rebase codes of a created payment: the cloud applied it against a newer order revision.
    /// </summary>
    internal static bool IsRebasedPaymentReasonCode(string? reasonCode) =>
        reasonCode is HybridEdgeLocalCurrentPaymentIngestResponseV1.PaymentRebasedReasonCode
            or HybridEdgeLocalCurrentPaymentIngestResponseV1.PaymentOverpaidReasonCode
            or HybridEdgeLocalCurrentPaymentIngestResponseV1.PaymentCourierCollectedReasonCode;

    /// <summary>
    /// An applied or replayed response counts only with a cloud receipt for this exact operation,
    /// key and order that moves the order forward. Outside the rebase codes the receipt must start
    /// from the claim's own revision.
    /// </summary>
    internal static bool HasVerifiedCloudAppliedOrReplayedEvidence(
        HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim,
        HybridEdgeLocalCurrentPaymentIngestResponseV1 response)
    {
        ArgumentNullException.ThrowIfNull(claim);
        ArgumentNullException.ThrowIfNull(response);
        if (response.Disposition is not ("applied" or "replayed")
            || response.CloudReceipt is not { } receipt)
        {
            return false;
        }
        bool rebased = HybridEdgeLocalCurrentPaymentIngestResponseV1.IsRebasedReasonCode(
            response.ReasonCode);
        return string.Equals(receipt.OperationId, claim.OperationId, StringComparison.Ordinal)
            && string.Equals(receipt.IdempotencyKey, claim.IdempotencyKey, StringComparison.Ordinal)
            && string.Equals(receipt.OrderSyncId, claim.OrderStableSyncId, StringComparison.Ordinal)
            && Guid.TryParseExact(receipt.ReceiptId, "D", out Guid receiptId)
            && receiptId != Guid.Empty
            && (rebased || receipt.ExpectedOrderRevision == claim.ExpectedOrderRevision)
            && receipt.ResultingOrderRevision > receipt.ExpectedOrderRevision;
    }

    /// <summary>
    /// Created payments carry operationType at the root; returns carry the operational envelope's
    /// commandType.
    /// </summary>
    private static string? ReadCommandType(HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim)
    {
        ArgumentNullException.ThrowIfNull(claim);
        try
        {
            using JsonDocument document = JsonDocument.Parse(claim.CanonicalPaymentJsonUtf8);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            foreach (string name in (string[])["commandType", "operationType"])
            {
                if (root.TryGetProperty(name, out JsonElement value)
                    && value.ValueKind == JsonValueKind.String)
                {
                    return value.GetString();
                }
            }
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
