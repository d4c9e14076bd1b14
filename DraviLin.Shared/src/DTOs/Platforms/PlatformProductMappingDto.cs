namespace DraviLin.Shared.DTOs.Platforms;

/// <summary>
/// Platform listings ile gercek menu urunu arasindaki merkez eslestirme kaydi. External options
/// seçenek adı -> seçenek değeri sözlüğüdür; OptionMap bu değeri Product.OptionsJson'daki option.Id
/// değerine çevirir. Sadece mapping alanı kullanılır; ad, fiyat, SKU ve operasyon alanları
/// listingden değiştirilmez.
/// </summary>
public sealed record PlatformProductMappingDto(
    int Id,
    int ConnectionId,
    string ExternalProductId,
    string ExternalName,
    decimal LastSeenPrice,
    DateTime LastSeenAtUtc,
    int? ProductId,
    string? ProductName,
    int? VariantId,
    IReadOnlyDictionary<string, string> ExternalOptions,
    IReadOnlyDictionary<string, int> OptionMap,
    bool Mapped,
    int WaitingOrderCount);
