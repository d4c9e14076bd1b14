using System.Collections.Generic;

namespace DraviLin.Shared.DTOs.QrMenu;

/// <summary>
/// Merchant-facing online-ordering settings.
/// </summary>
public sealed record OnlineOrderingSettingsDto(
    bool Enabled,
    bool TakeawayEnabled,
    bool DeliveryEnabled,
    decimal? MinimumOrderAmount,
    int PrepMinutes,
    string Slug,
    bool HoursSet,
    IReadOnlyList<OnlineOrderingHoursDayDto> Hours,
    bool OpenNow,
    string OpenText,
    IReadOnlyList<string> Problems,
    string Version);

/// <summary>
/// Current remote request plus optimistic concurrency token.
/// </summary>
public sealed record UpdateOnlineOrderingSettingsRequest(
    bool Enabled,
    bool TakeawayEnabled,
    bool DeliveryEnabled,
    decimal? MinimumOrderAmount,
    int PrepMinutes,
    string ExpectedVersion);

/// <summary>
/// Per-product online-order prices for takeaway and delivery.
/// </summary>
public sealed record OnlineOrderProductPriceDto(
    int ProductId,
    decimal TakeawayPrice,
    decimal DeliveryPrice);
