using System;
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Current-state kökü olmadan kullanılan yerel refund tarihçe fact'ı.
///
/// <para>
/// Bu tür yönetici onayı, sunucu action'ı, cashflow raporu veya stok raporu
/// üretmez. Yalnızca refund ve item allocation geçmişini payment-kökenli
/// current-state satırı olarak anlatır.
/// </para>
///
/// <para>
/// Equality benzersiz refund anahtarı ve izlenebilirlik fingerprint'ini kapsar.
/// Kısmi dönüş için aynı ödeme üzerinde farklı refund kayıtları ayrı kalır.
/// </para>
/// </summary>
internal sealed record HybridEdgeLocalCurrentStateRefundHistoryFactV1(
    string PersistentRefundId,
    string RefundStableSyncId,
    string SourceOperationId,
    string PersistentPaymentId,
    string PaymentSourceOperationId,
    decimal Amount,
    string CurrencyCode,
    string Status,
    DateTimeOffset OccurredAtUtc,
    string SourceKind,
    ImmutableArray<HybridEdgeLocalCurrentStateItemAllocationV1>
        ItemAllocations = default,
    string? Reason = null,
    string? IdempotencyKey = null,
    string? ResultSha256 = null);
