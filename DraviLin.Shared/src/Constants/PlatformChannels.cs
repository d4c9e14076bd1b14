/*
 * Canonicalizes delivery-platform channel names and maps each canonical channel to its order
 * source, order-number prefix and Turkish display forms. Normalize returns the exact casing held
 * in All, while the mappers match case-sensitive constant patterns, so lowercase "getir" would
 * throw in OrderSource unless it is normalized first. OrderSource and OrderNumberPrefix throw for
 * anything else, while the display methods fall back to the raw channel text.
 */
namespace DraviLin.Shared.Constants;

/// <summary>
/// Gerçekçi platform simülatörü kanalları.
/// </summary>
public static class PlatformChannels
{
    public const string Simulator = "Simulator";
    public const string Getir = "Getir";
    public const string TrendyolGo = "TrendyolGo";
    public const string YemekSepeti = "YemekSepeti";
    public const string MigrosYemek = "MigrosYemek";
    public const string OnlineOrder = "OnlineOrder";
    /// <summary>
    /// Not in All; Normalize maps it to TrendyolGo, and the mappers treat it as an unknown channel.
    /// </summary>
    public const string LegacyUberEats = "UberEats";

    /// <summary>Dağınık istemci/etiket girdilerini tek güvenli kanal adına çevirir.</summary>
    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Trimming lets " Getir " match the canonical Getir.
        var normalized = value.Trim();
        foreach (var channel in All)
        {
            if (string.Equals(channel, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return channel;
            }
        }

        // The legacy name is tested only after the canonical list misses, so "ubereats" yields
        // TrendyolGo; any other text yields null.
        return string.Equals(normalized, LegacyUberEats, StringComparison.OrdinalIgnoreCase)
            ? TrendyolGo
            : null;
    }

    /// <summary>
    /// Simulator is the only channel whose source differs from its name.
    /// </summary>
    public static string OrderSource(string channel) => channel switch
    {
        Simulator => "PlatformSimulator",
        Getir => Getir,
        TrendyolGo => TrendyolGo,
        YemekSepeti => YemekSepeti,
        MigrosYemek => MigrosYemek,
        OnlineOrder => OnlineOrder,
        _ => throw new ArgumentOutOfRangeException(nameof(channel))
    };

    public static string OrderNumberPrefix(string channel) => channel switch
    {
        Simulator => "DNM-",
        Getir => "GTR-",
        TrendyolGo => "TY-",
        YemekSepeti => "YS-",
        MigrosYemek => "MGR-",
        OnlineOrder => "WEB-",
        _ => throw new ArgumentOutOfRangeException(nameof(channel))
    };

    public static string DisplayName(string channel) => channel switch
    {
        Simulator => "Deneme platformu",
        Getir => Getir,
        TrendyolGo => "Trendyol Go",
        YemekSepeti => "Yemeksepeti",
        MigrosYemek => "Migros Yemek",
        OnlineOrder => "Online sipariş",
        _ => channel
    };

    public static string DisplayNameTo(string channel) => channel switch
    {
        Simulator => "Deneme platformuna",
        Getir => "Getir'e",
        TrendyolGo => "Trendyol Go'ya",
        YemekSepeti => "Yemeksepeti'ne",
        MigrosYemek => "Migros Yemek'e",
        OnlineOrder => "Online siparişe",
        _ => $"{channel} platformuna"
    };

    public static string DisplayNameIn(string channel) => channel switch
    {
        Simulator => "Deneme platformunda",
        Getir => "Getir'de",
        TrendyolGo => "Trendyol Go'da",
        YemekSepeti => "Yemeksepeti'nde",
        MigrosYemek => "Migros Yemek'te",
        OnlineOrder => "Online siparişte",
        _ => $"{channel} platformunda"
    };

    /// <summary>
    /// Excludes LegacyUberEats, so Normalize never returns that name as a canonical value.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Simulator,
        TrendyolGo,
        Getir,
        YemekSepeti,
        MigrosYemek,
        OnlineOrder
    ];
}
