using System;

namespace DraviLin.PosKernel;

/// <summary>
/// Immutable, side-effect-free description of an order refund persist.
/// </summary>
/// <param name="SourceOperationId">Stable per-refund operation id.</param>
/// <param name="IdempotencyKey">The refund's own idempotency key.</param>
/// <param name="OrderStableSyncId">The stable sync id of the refunded order.</param>
/// <param name="PaymentSourceOperationId">The source payment's operation id.</param>
/// <param name="Amount">The refunded amount.</param>
/// <param name="CurrencyCode">The currency of the refunded amount.</param>
/// <param name="Reason">The refund reason.</param>
/// <param name="RefundedByUserId">The user who performed the refund.</param>
/// <param name="OccurredAtUtc">When the refund occurred.</param>
/// <param name="IsFullRefund">Whether the refund completes the order's refundable balance.</param>
/// <param name="ResultingOrderVersion">The order's version after the refund.</param>
public sealed record PosOrderRefundPersistIntent(
    string SourceOperationId,
    string IdempotencyKey,
    string OrderStableSyncId,
    string PaymentSourceOperationId,
    decimal Amount,
    string CurrencyCode,
    string Reason,
    string RefundedByUserId,
    DateTimeOffset OccurredAtUtc,
    bool IsFullRefund,
    long ResultingOrderVersion);
