using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Local-only refund intent proposal request for modern PosKernel payments.
/// This targets payment rows rather than core's per-item refund flags.
/// </summary>
internal sealed record HybridEdgePosPaymentRefundLocalIntentRequest(
    string AuthorizationProofSha256,
    long ExpectedOrderVersion,
    string OrderStableSyncId,
    int PaymentId,
    string? PaymentSourceOperationId,
    string Reason,
    decimal? RequestedAmount);

/// <summary>
/// RequiresOnline differs from Rejected: the request was not refused, it just cannot be decided on
/// the local machine.
/// </summary>
internal enum HybridEdgePosPaymentRefundLocalIntentResultKind
{
    Accepted,
    Rejected,
    RequiresOnline
}

/// <summary>
/// Local-only Hybrid Edge transport envelope result for refund proposal.
/// This is not a kernel snapshot and is not core's Stage B audit contract.
/// </summary>
internal sealed record HybridEdgePosPaymentRefundLocalIntentResult(
    HybridEdgePosPaymentRefundLocalIntentResultKind Kind,
    string Reason,
    HybridEdgePosPaymentRefundPayloadV1? RefundIntent)
{
    /// <summary>
    /// Accepted alone is not enough: a result built with Kind Accepted but no RefundIntent reports
    /// false, so callers reading IsAccepted always have an intent to use.
    /// </summary>
    internal bool IsAccepted => Kind == HybridEdgePosPaymentRefundLocalIntentResultKind.Accepted
        && RefundIntent is not null;

    /// <summary>
    /// Rejected and RequiresOnline results never carry a RefundIntent; the reason text is the only
    /// detail returned.
    /// </summary>
    internal static HybridEdgePosPaymentRefundLocalIntentResult Rejected(string reason) =>
        new(HybridEdgePosPaymentRefundLocalIntentResultKind.Rejected, reason, null);

    internal static HybridEdgePosPaymentRefundLocalIntentResult RequiresOnline(string reason) =>
        new(HybridEdgePosPaymentRefundLocalIntentResultKind.RequiresOnline, reason, null);

    /// <summary>
    /// A composed intent is accepted and carries the canonical refund payload to submit.
    /// </summary>
    internal static HybridEdgePosPaymentRefundLocalIntentResult Composed(HybridEdgePosPaymentRefundPayloadV1 refundIntent)
    {
        ArgumentNullException.ThrowIfNull(refundIntent);
        return new(HybridEdgePosPaymentRefundLocalIntentResultKind.Accepted, "local-refund-intent-composed", refundIntent);
    }
}
