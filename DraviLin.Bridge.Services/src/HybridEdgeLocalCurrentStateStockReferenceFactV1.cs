using System;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Sipariş item'ıyla bağlı, current-state kökü olmayan stok referansı fact'ı.
///
/// <para>
/// Bu tür ürün/ingredient envanter çözünürlüğü iddia etmez; signed quantity'yi
/// ürün ID eklemeden taşır.
/// </para>
///
/// <para>
/// Equality benzersiz referans anahtarı ve izlenebilirlik fingerprint'ini kapsar.
/// </para>
/// </summary>
internal sealed record HybridEdgeLocalCurrentStateStockReferenceFactV1(
    string PersistentReferenceId,
    string SourceOperationId,
    string OrderItemStableSyncId,
    string MovementStableSyncId,
    decimal QuantityDelta,
    string Reason,
    DateTimeOffset OccurredAtUtc,
    string SourceKind,
    string? ResultSha256 = null);
