using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DraviLin.Shared.Constants;

namespace DraviLin.Shared.Printing.Tickets;

/// <summary>
/// V1 (termal) makbuzun metin biçimlendirme ilkeleri. ESC/POS'a
/// bağımlı değildir; saf metin üretir ve test edilebilirdir.
/// </summary>
public static partial class TicketTextV1
{
    /// <summary>
    /// Türkiye saati (UTC+3). Sabit.
    /// </summary>
    public static readonly TimeSpan TurkeyOffset = TimeSpan.FromHours(3);

    /// <summary>
    /// Indexed by Month - 1, so the order must stay January to December and hold exactly twelve
    /// entries.
    /// </summary>
    private static readonly ImmutableArray<string> Months =
    [
        "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran",
        "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"
    ];

    /// <summary>
    /// Indexed by (int)DayOfWeek, which starts at Sunday; the list must start with "Pazar" to line
    /// up.
    /// </summary>
    private static readonly ImmutableArray<string> Days =
    [
        "Pazar", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi"
    ];

    /// <summary>Para: Tr hane ayırıcı, iki ondalık, ₺ sembolü.</summary>
    public static string Money(decimal amount)
    {
        // Rounding first means a value like 1.005 becomes 1.01 before the split, so the two
        // fraction digits never need rounding again.
        var rounded = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        var negative = rounded < 0;
        var absolute = Math.Abs(rounded);
        // Taking the absolute value before truncating keeps the fraction positive; the sign is
        // added back only as the "-₺" prefix.
        var whole = decimal.Truncate(absolute);
        // After rounding to two places this product is a whole number from 0 to 99, so the cast
        // loses nothing.
        var fraction = (int)((absolute - whole) * 100);

        // Tr hane ayırıcı: binliklerden, nokta ile.
        var digits = whole.ToString("0", CultureInfo.InvariantCulture);
        var grouped = new StringBuilder();
        for (var i = 0; i < digits.Length; i++)
        {
            // A dot goes before each digit whose remaining count is a multiple of three: "1234567"
            // becomes "1.234.567".
            if (i > 0 && (digits.Length - i) % 3 == 0)
                grouped.Append('.');
            grouped.Append(digits[i]);
        }

        // Example: -1234.5 gives "-₺1.234,50". Zero gives "₺0,00", because "0" formatting never
        // yields an empty digit string.
        return (negative ? "-₺" : "₺") + grouped + "," + fraction.ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>Miktar: en çok üç anlamlı ondalık, Tr ondalık virgülü.</summary>
    public static string Quantity(decimal quantity)
        => Math.Round(quantity, 3, MidpointRounding.AwayFromZero)
            .ToString("0.###", CultureInfo.InvariantCulture).Replace('.', ',');

    /// <summary>Vergi oranı: en fazla iki ondalık, Tr ondalık virgülü.</summary>
    public static string Rate(decimal rate)
        => Math.Round(rate, 2, MidpointRounding.AwayFromZero)
            .ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',');

    /// <summary>
    /// Tarih-saat: "17 Temmuz 2026 Cuma 18:47". UTC kayıt Türkiye
    /// saatine çevrilir (UTC+3, sabit).
    /// </summary>
    public static string Date(DateTimeOffset value)
    {
        // A fixed offset with no daylight saving, so every stored instant maps to the same wall
        // clock on every date.
        var local = value.ToOffset(TurkeyOffset);
        return local.Day.ToString("00", CultureInfo.InvariantCulture)
            + " " + Months[local.Month - 1]
            + " " + local.Year.ToString("0000", CultureInfo.InvariantCulture)
            + " " + Days[(int)local.DayOfWeek]
            + " " + local.Hour.ToString("00", CultureInfo.InvariantCulture)
            + ":" + local.Minute.ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>Kısa tarih-saat: "31.07.2026 08:54" (Türkiye saati, UTC+3).</summary>
    public static string ShortDate(DateTimeOffset value)
    {
        var local = value.ToOffset(TurkeyOffset);
        return local.Day.ToString("00", CultureInfo.InvariantCulture)
            + "." + local.Month.ToString("00", CultureInfo.InvariantCulture)
            + "." + local.Year.ToString("0000", CultureInfo.InvariantCulture)
            + " " + local.Hour.ToString("00", CultureInfo.InvariantCulture)
            + ":" + local.Minute.ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Metin olarak gelen bir saati çözer. Dilim bilgisi taşıyorsa o
    /// kullanılır; taşımıyorsa değer Türkiye saati (UTC+3) kabul edilir.
    /// </summary>
    public static DateTimeOffset? ParseTime(string? value)
    {
        // Null, empty or whitespace-only input gives null rather than throwing.
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = value.Trim();
        // Only a trailing Z or ±hh[:mm] after a time counts as a zone; anything else is read as
        // store-local time.
        if (OffsetSuffix().IsMatch(text))
        {
            // "...:ss.fffffffZ" gibi: saat zaten kendi dilimini taşır.
            return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var explicitOffset)
                ? explicitOffset
                : null;
        }
        // Hiç dilim bilgisi yok: olduğu gibi mağaza tarihi say.
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? new DateTimeOffset(DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified), TurkeyOffset)
            : null;
    }

    /// <summary>
    /// Anchored at the end and needs a time part before the suffix, so a bare date such as
    /// "2026-07-17" takes the local branch.
    /// </summary>
    [GeneratedRegex(@"[T ]\d{1,2}:\d{2}(:\d{2}(\.\d+)?)?\s*(Z|[+-]\d{2}(:?\d{2})?)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OffsetSuffix();

    /// <summary>
    /// Tr büyük harf: i→İ, ı→I.
    /// </summary>
    public static string Upper(string value)
    {
        // Invariant upper-casing would turn 'i' into 'I'; the Turkish dotted capital needs this
        // explicit mapping.
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
            sb.Append(ch switch
            {
                'i' => 'İ',
                'ı' => 'I',
                _ => char.ToUpperInvariant(ch),
            });
        return sb.ToString();
    }

    /// <summary>Tr küçük harf: I→ı, İ→i.</summary>
    public static string Lower(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
            sb.Append(ch switch
            {
                'I' => 'ı',
                'İ' => 'i',
                _ => char.ToLowerInvariant(ch),
            });
        return sb.ToString();
    }

    /// <summary>Büyük/küçük harf duyarsız kelime karşılaştırması (Tr).</summary>
    public static bool SameWord(string a, string b)
        => string.Equals(Lower(a), Lower(b), StringComparison.Ordinal);

    /// <summary>
    /// Satış noktası alanı + masa: "Masa 10" + "Masa 10" → "Masa 10".
    /// Alan boşsa ya da alan bilgisi kapalıysa masa adı doğrudan verilir.
    /// </summary>
    public static string? AreaAndTable(string? area, string? table, bool showAreaInfo)
    {
        if (string.IsNullOrWhiteSpace(table)) return null;
        var tableText = table.Trim();
        if (!showAreaInfo || string.IsNullOrWhiteSpace(area)) return tableText;

        // Both sides are split on spaces with empty words removed, so repeated spaces don't break
        // the overlap match.
        var areaWords = Words(area);
        var tableWords = Words(tableText);

        // Alan adı masa adının başındaki kelimelerle bitiyorsa o kısmı alandan ayıkla:
        // "Kapıdan İçeri Masa 2" + "Masa 2" → "Kapıdan İçeri Masa 2".
        var shared = 0;
        // The longest overlap is tried first. The area's last n words must equal the table's first
        // n words, ignoring Turkish case.
        for (var n = Math.Min(areaWords.Length, tableWords.Length); n > 0; n--)
        {
            var match = true;
            for (var i = 0; i < n; i++)
                if (!SameWord(areaWords[areaWords.Length - n + i], tableWords[i])) { match = false; break; }
            if (match) { shared = n; break; }
        }

        // If the whole area is the overlap, only the table name is left, so "Masa 10" + "Masa 10"
        // gives "Masa 10".
        var prefix = areaWords.Take(areaWords.Length - shared).ToArray();
        return prefix.Length == 0
            ? tableText
            : string.Join(' ', prefix) + " " + tableText;
    }

    private static string[] Words(string value)
        => value.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Sipariş tipi kodundan fişte basılan Türkçe etiket.</summary>
    public static string OrderTypeWord(string? orderType)
        => orderType?.Trim() switch
        {
            null or "" => "SİPARİŞ",
            "TakeAway" => "GEL AL",
            "Delivery" => "PAKET",
            "DineIn" => "MASA SERVİSİ",
            var other => Upper(other),
        };

    /// <summary>
    /// Ödeme yönteminin fiş üzerindeki Türkçe karşılığı. Tanınmayan
    /// kodlar olduğu gibi döner.
    /// </summary>
    public static string Tender(string? method)
        => method?.Trim() switch
        {
            null or "" => null!,
            "Cash" => "Nakit",
            "CreditCard" => "Kredi kartı",
            "DebitCard" => "Banka kartı",
            "Card" => "Kart",
            "Provider" => "Kart",
            "GiftCard" => "Hediye kartı",
            "Voucher" => "Kupon",
            "DigitalWallet" => "Dijital cüzdan",
            "Digital" => "Dijital ödeme",
            "BankTransfer" => "Havale/EFT",
            "Check" => "Çek",
            "CustomerAccount" or "CustomerCredit" or "Credit" => "Müşteri hesabı",
            "MealCard" => "Yemek kartı",
            "Other" => "Diğer",
            var other => other,
        };

    /// <summary>
    /// "Mola Çayı (Küçük, Portakal)": varyant ada parantez içinde eklenir;
    /// ad zaten bu ekle bitiyorsa tekrar eklenmez.
    /// </summary>
    public static string WithVariant(string name, string? variant)
    {
        // The check is ordinal, so a suffix that differs only in case or spacing is added a second
        // time.
        if (string.IsNullOrWhiteSpace(variant)) return name;
        var suffix = " (" + variant!.Trim() + ")";
        return name.EndsWith(suffix, StringComparison.Ordinal) ? name : name + suffix;
    }

    /// <summary>
    /// İptal gerekçesi kodlanmış biçimden çözülür.
    /// </summary>
    public static string? CancelReason(string? value)
    {
        var text = value?.Trim();
        if (string.IsNullOrEmpty(text)) return null;

        // Gerekçe kaydı "Diğer; Not." biçimindedir: "Diğer" kendi başına bilgi değil.
        if (SameWord(text, "Diğer")) return null;
        var semi = text.IndexOf(';');
        // semi > 0 requires text before the ';'; for "Diğer; Not" the note after it is returned,
        // or null if it is blank.
        if (semi > 0 && SameWord(text[..semi].Trim(), "Diğer"))
        {
            var note = text[(semi + 1)..].Trim();
            return note.Length == 0 ? null : note;
        }

        // Yalnız harflerden oluşan uzun ham iç kodlar fişe basılmaz.
        return text.Length > 12 && InternalCode().IsMatch(text) ? null : text;
    }

    [GeneratedRegex("^[A-Za-z]+$", RegexOptions.CultureInvariant)]
    private static partial Regex InternalCode();

    /// <summary>Personel adı: önce tam ad, yoksa kullanıcı adı; e-posta biçimindekiler atlanır.</summary>
    public static string? StaffName(string? fullName, string? username)
    {
        foreach (var candidate in new[] { fullName, username })
        {
            var value = candidate?.Trim();
            // Values that look like e-mail addresses are skipped, so an e-mail full name falls
            // through to the username.
            if (!string.IsNullOrEmpty(value) && !value.Contains('@')) return value;
        }
        return null;
    }

    /// <summary>
    /// Garson satırı: tamamen küçük harfle kayıtlı adı kelime başları büyük
    /// gösterir ("örnek garson" → "Örnek Garson"). Diğer adlara dokunulmaz.
    /// </summary>
    public static string Waiter(string? name)
    {
        // Returns null despite the non-null type. Whitespace and e-mail names give no waiter line.
        if (string.IsNullOrWhiteSpace(name) || name.Contains('@')) return null!;
        var value = name.Trim();
        // Only all-lowercase names are recapitalised. Mixed-case names keep their casing and
        // spacing as given.
        if (string.Equals(value, Lower(value), StringComparison.Ordinal))
            value = string.Join(' ', value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(word => Upper(word[..1]) + word[1..]));
        return "Garson: " + value;
    }

    /// <summary>
    /// Sipariş kanalının fişte basılan etiketi; tanınmayan kanal için null.
    /// </summary>
    public static string? Channel(string? orderSource)
    {
        var value = orderSource?.Trim();
        if (string.IsNullOrEmpty(value)) return null;

        // These fixed sources are checked before platform normalisation, so they always get their
        // own label.
        if (string.Equals(value, "QrMenu", StringComparison.OrdinalIgnoreCase))
            return "Kanal: QR Menü";
        if (string.Equals(value, "Kiosk", StringComparison.OrdinalIgnoreCase))
            return "Kanal: Kiosk";
        if (string.Equals(value, "PlatformSimulator", StringComparison.OrdinalIgnoreCase))
            return "Kanal: " + PlatformChannels.DisplayName("Simulator");

        var platform = PlatformChannels.Normalize(value);
        if (platform != null)
            return "Kanal: " + PlatformChannels.DisplayName(platform);

        return null;
    }

    /// <summary>
    /// Sipariş kaynağı bir yemek platformu mu (simülatör dahil, online
    /// sipariş hariç).
    /// </summary>
    public static bool IsFoodPlatform(string? orderSource)
    {
        var value = orderSource?.Trim();
        if (string.IsNullOrEmpty(value)) return false;
        if (string.Equals(value, "PlatformSimulator", StringComparison.OrdinalIgnoreCase))
            return true;
        var normalized = PlatformChannels.Normalize(value);
        // A normalised "OnlineOrder" has a channel label but does not count as a food platform.
        return normalized != null && normalized != "OnlineOrder";
    }
}
