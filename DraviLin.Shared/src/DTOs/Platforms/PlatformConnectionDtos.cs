using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraviLin.Shared.DTOs.Platforms;

// Platform bağlantı admin uçlarının istek/yanıt sözleşmeleri.

/// <summary>Bağlantı güncelleme isteği (PUT).</summary>
public sealed record UpdatePlatformConnectionRequest(
    string DisplayName,
    string ExternalStoreId,
    Dictionary<string, string> Credentials,
    bool? AutoAccept,
    int? DefaultPrepMinutes,
    decimal? CommissionPercent,
    bool ClearCommission = false,
    bool? CloseWhenUnreachable = null);

/// <summary>Platformdaki mağaza durumu isteği: açık/kapalı ve isteğe bağlı duraklatma süresi (dakika).</summary>
public sealed record PlatformStoreStateRequest(
    bool Open,
    int? PauseMinutes);

/// <summary>Test siparişi oluşturma isteği.</summary>
public sealed record PlatformTestOrderRequest(
    int? LineCount,
    bool IncludeUnmappedProduct,
    bool PrePaid = true,
    string Intake = null,
    bool PlatformCourier = false,
    string Fulfilment = null,
    string CollectedBy = null,
    decimal? CourierPaysAmount = null);

/// <summary>Test siparişi iptal isteği. ExternalOrderId, test siparişi oluşturulurken dönen değerdir.</summary>
public sealed record PlatformTestCancelRequest(
    string ExternalOrderId,
    string Reason)
{
    /// <summary>
    /// Silent is an init-only property rather than a positional parameter, so it is not part of the
    /// record's constructor and must be set with an object initializer. When the JSON body omits
    /// it, System.Text.Json leaves it at false. It is still part of the record's value equality.
    /// </summary>
    public bool Silent { get; init; }
}

/// <summary>Test siparişi oluşturma yanıtı.</summary>
public sealed record PlatformTestOrderResponse(
    string ExternalOrderId,
    int InboundOrderId,
    string State,
    string Message);
