using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

/// <summary>
/// Request context for a prepared refund: business, node, device, and user identity,
/// operation identity, and authority flags.
/// </summary>
public sealed record PosOrderRefundOperationalContext(
    int BusinessId,
    string NodeId,
    string DeviceId,
    string UserId,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    bool IsRefundAuthorityVerified,
    bool IsCanonicalCloudWriter,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool SupportsLocalGiftCardLedger = false);

/// <summary>
/// Stable retained-order item identity and refundable quantity.
/// </summary>
public sealed record PosOrderRefundOperationalItem(
    long ExpectedItemVersion,
    string OrderItemStableSyncId,
    decimal Quantity);

/// <summary>
/// Current ledger value and stable payment/tender identity for one requested refund allocation.
/// </summary>
public sealed record PosOrderRefundOperationalTender(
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
    string? PaymentSourceOperationId,
    string PaymentTypeStableSyncId,
    decimal RemainingReturnCapacity);
