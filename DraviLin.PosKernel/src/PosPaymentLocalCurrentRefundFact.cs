/*
 * Defines an immutable positional record for one refund, linking it to its source operation and
 * payment, with its amount, currency, status and time; all later parameters are optional.
 */
using System;
using System.Collections.Immutable;

namespace DraviLin.PosKernel
{
    /// <summary>
    /// PaymentAllocations defaults to an uninitialized ImmutableArray whose IsDefault is true, so
    /// reading Length or enumerating it throws unless callers check IsDefault or IsDefaultOrEmpty
    /// first.
    /// </summary>
    public sealed record PosPaymentLocalCurrentRefundFact(
        string RefundStableSyncId,
        string SourceOperationId,
        string PaymentSourceOperationId,
        decimal RefundAmount,
        string CurrencyCode,
        string Status,
        DateTimeOffset OccurredAtUtc,
        string? Reason = null,
        string? IdempotencyKey = null,
        string? ResultSha256 = null,
        PosPaymentLocalCurrentSourceKind? SourceKind = null,
        PosPaymentLocalCurrentRefundKind? RefundKind = null,
        string? HistoricalIdentity = null,
        string? PaymentSourceStableSyncId = null,
        string? PaymentSourceHistoricalIdentity = null,
        ImmutableArray<PosPaymentLocalCurrentRefundPaymentAllocation> PaymentAllocations = default);
}
