using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// One payment source a refund returns money to: the signed payment it came from, what was
/// captured and already returned, and the part of this refund allocated to it. Parameters are in
/// ordinal name order, the order the payload writes them.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record HybridEdgePosOrderRefundTenderV1(
    bool AffectsCashDrawer,
    decimal AllocationAmount,
    decimal AlreadyReturnedAmount,
    decimal CapturedAmount,
    int CollectionMode,
    string CurrencyCode,
    long ExpectedPaymentRevision,
    string OriginalPaymentReceiptId,
    string OriginalPaymentResultSha256,
    decimal PaymentAmount,
    string PaymentSourceOperationId,
    string PaymentTypeStableSyncId,
    decimal RemainingReturnCapacity);
