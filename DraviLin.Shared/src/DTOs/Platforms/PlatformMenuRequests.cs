/*
 * Immutable records for manual matching, accepting suggestions, editing single items, bulk pricing
 * and listing platform menu items, plus a record that carries a change result.
 */
using System.Collections.Generic;

namespace DraviLin.Shared.DTOs.Platforms;

/// <summary>Manuel eşleştirme.</summary>
public sealed record PlatformMenuMatchRequest(
    int ItemId,
    int? ProductId,
    int? VariantId,
    int? OptionId);

/// <summary>Toplu: verilen öğelerin önerilerini onayla.</summary>
public sealed record PlatformMenuAcceptSuggestionsRequest(IReadOnlyList<int> ItemIds);

/// <summary>Tek öğe için güncelleme.</summary>
public sealed record PlatformMenuItemUpdateRequest(
    int? ItemId,
    int? ProductId,
    int? VariantId,
    decimal? PriceOverride,
    bool ClearPrice,
    string? NameOverride,
    string? DescriptionOverride,
    string? ImageUrlOverride,
    bool? Listed);

/// <summary>Toplu fiyat ayarı.</summary>
public sealed record PlatformMenuBulkPriceRequest(
    string Mode,
    decimal? Value,
    decimal? Rounding,
    IReadOnlyList<string>? Keys);

/// <summary>Toplu liste sürümü / kaldır.</summary>
public sealed record PlatformMenuListRequest(IReadOnlyList<string>? Keys, bool Listed);

/// <summary>
/// Bundles a message, a Changed count and a PlatformMenuResponse; as a positional record it
/// compares by value across these three members.
/// </summary>
public sealed record PlatformMenuChangeResponse(
    string Message,
    int Changed,
    PlatformMenuResponse Menu);
