/*
 * Maps stored order-type strings onto three canonical values and enforces two write-time rules on
 * them. TryNormalizePersisted is the shared entry point: OrderTypeTableInvariant.TryValidate uses
 * it before checking the table id, and IsAllowedForBusiness uses it before checking the POS switch
 * and the per-type business flags. Each validator returns false with a Turkish error message
 * rather than throwing.
 */
namespace DraviLin.Shared.Constants;

/// <summary>
/// Sipariş tipleri sabitleri
/// </summary>
public static class OrderTypes
{
    /// <summary>
    /// Accepted only as input and rewritten to TakeAway; it is not part of All.
    /// </summary>
    private const string LegacyTakeaway = "Takeaway";

    public const string DineIn = "DineIn";
    public const string TakeAway = "TakeAway";
    public const string Delivery = "Delivery";

    /// <summary>
    /// Yeni yazımlarda yalnızca kanonik sipariş tiplerini kabul eder. Boş değer geriye uyumlu varsayılan DineIn kabul edilir.
    /// </summary>
    public static bool TryNormalizePersisted(string? orderType, out string normalizedOrderType)
    {
        // The check does not trim, so a padded value such as " DineIn " is not whitespace-only,
        // matches none of the comparisons below and returns false.
        if (string.IsNullOrWhiteSpace(orderType))
        {
            normalizedOrderType = DineIn;
            return true;
        }

        if (string.Equals(orderType, DineIn, StringComparison.OrdinalIgnoreCase))
        {
            normalizedOrderType = DineIn;
            return true;
        }

        if (string.Equals(orderType, TakeAway, StringComparison.OrdinalIgnoreCase)
            || string.Equals(orderType, LegacyTakeaway, StringComparison.OrdinalIgnoreCase))
        {
            normalizedOrderType = TakeAway;
            return true;
        }

        if (string.Equals(orderType, Delivery, StringComparison.OrdinalIgnoreCase))
        {
            normalizedOrderType = Delivery;
            return true;
        }

        // On failure the out value is an empty string, not null.
        normalizedOrderType = string.Empty;
        return false;
    }
    
    public static readonly string[] All = { DineIn, TakeAway, Delivery };
}

/// <summary>
/// Masa varlığı beyaz listesi. Yalnız DineIn masa/table_session bağlanabilir;
/// masa gerektirmeyen geçerli tipler masasız kalır; geçersiz değer reddedilir.
/// </summary>
public static class OrderTypeTableInvariant
{
    public static bool TryValidate(
        string? orderType,
        int? tableId,
        out string normalizedOrderType,
        out string? error)
    {
        // An invalid type is rejected before any table check; a null type becomes DineIn here and
        // then needs a table.
        if (!OrderTypes.TryNormalizePersisted(orderType, out normalizedOrderType))
        {
            error = "Geçersiz sipariş tipi. Geçerli değerler: DineIn, TakeAway, Delivery.";
            return false;
        }

        if (normalizedOrderType == OrderTypes.DineIn)
        {
            // DineIn needs a positive table id; 0 or a negative id fails like a missing one.
            if (!tableId.HasValue || tableId.Value <= 0)
            {
                error = "Masa siparişi için geçerli bir masa zorunludur.";
                return false;
            }
        }
        else if (tableId.HasValue)
        {
            // Any table id, even 0, is rejected for TakeAway or Delivery.
            error = $"{normalizedOrderType} siparişinde masa kullanılamaz.";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Write-time bir sipariş tipinin güncel Business Settings izniyle uyumluluğunu doğrular.
    /// Mevcut siparişler yalnız gelecek düzenleme niyeti değiştiğinde yeniden doğrulanır; tarihsel
    /// fiş/rapor okuması bu yardımcıdan geçmez.
    /// </summary>
    public static bool IsAllowedForBusiness(
        string? orderType,
        bool posModuleEnabled,
        bool allowDineIn,
        bool allowTakeAway,
        bool allowDelivery,
        out string? error)
    {
        // The POS switch is checked first, so with the module off even an invalid type reports the
        // POS error.
        if (!posModuleEnabled)
        {
            error = "POS modülü kapalı olduğu için sipariş işlemi yapılamaz.";
            return false;
        }

        if (!OrderTypes.TryNormalizePersisted(orderType, out var normalized))
        {
            error = "Geçersiz sipariş tipi.";
            return false;
        }

        // The default arm cannot be reached after a successful normalization, but it keeps the
        // switch exhaustive.
        var allowed = normalized switch
        {
            OrderTypes.DineIn => allowDineIn,
            OrderTypes.TakeAway => allowTakeAway,
            OrderTypes.Delivery => allowDelivery,
            _ => false
        };
        // Delivery takes the default label, so allowDelivery false yields "Paket siparişi işletme
        // ayarlarında kapalı...".
        var label = normalized switch
        {
            OrderTypes.DineIn => "Masa siparişi",
            OrderTypes.TakeAway => "Gel al siparişi",
            _ => "Paket siparişi"
        };
        error = allowed
            ? null
            : $"{label} işletme ayarlarında kapalı. İşletme ayarlarındaki Servis türleri bölümünden açılabilir.";
        return allowed;
    }
}
