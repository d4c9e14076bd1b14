using System;

namespace DraviLin.PosKernel;

/// <summary>
/// The values of the order-refunded event raised for a refund.
/// </summary>
/// <param name="EventType">The event type.</param>
/// <param name="OrderStableSyncId">The stable sync id of the refunded order.</param>
/// <param name="UserId">The refunding user.</param>
/// <param name="Amount">The refunded amount.</param>
/// <param name="CurrencyCode">The currency of the refunded amount.</param>
/// <param name="IsFullRefund">Whether the refund is a full refund.</param>
/// <param name="OccurredAtUtc">When the refund occurred.</param>
public sealed record PosOrderRefundedEventIntent(
    string EventType,
    string OrderStableSyncId,
    string UserId,
    decimal Amount,
    string CurrencyCode,
    bool IsFullRefund,
    DateTimeOffset OccurredAtUtc);
