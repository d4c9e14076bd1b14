using System.Globalization;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Shared.Orders;

/// <summary>
/// Günlük sipariş numarası metni tek üreticiden çıkar. İşletme tarihi
/// bugünden farklıysa numaraya gün etiketi eklenir ("ALT21 · 18 May");
/// bugünün numarası etiketsiz basılır.
/// </summary>
public static class DailyOrderNumberText
{
    /// <summary>
    /// Numara ile gün etiketi arasındaki ayırıcı.
    /// </summary>
    public const string DayTagSeparator = " · ";

    /// <summary>
    /// Indexed by Month - 1; it must keep twelve entries in calendar order.
    /// </summary>
    private static readonly string[] MonthAbbreviations =
    [
        "Oca", "Şub", "Mar", "Nis", "May", "Haz",
        "Tem", "Ağu", "Eyl", "Eki", "Kas", "Ara",
    ];

    /// <summary>
    /// A tag is added only when businessDate differs from currentBusinessDate; the same date gives
    /// the bare number.
    /// </summary>
    public static string Format(string lane, int seq, DateOnly businessDate, DateOnly currentBusinessDate)
        => WithDayTag(Number(lane, seq), businessDate, currentBusinessDate);

    /// <summary>
    /// Taşıma nesnesinden numara üretir; işletme tarihi çözülemezse etiketsiz döner.
    /// </summary>
    public static string Format(DraviLin.Edge.Contracts.Transport.HybridEdgeDailyOrderNumberV1 daily, DateOnly currentBusinessDate)
    {
        ArgumentNullException.ThrowIfNull(daily);

        var text = Number(daily.Lane, daily.Seq);
        return daily.TryGetBusinessDate(out var businessDate)
            ? WithDayTag(text, businessDate, currentBusinessDate)
            : text;
    }

    /// <summary>Etiketsiz ham numara ("ALT21").</summary>
    public static string Number(string lane, int seq)
        => (lane ?? string.Empty) + seq.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// "18 May": kültürden bağımsız sabit Türkçe ay kısaltması.
    /// </summary>
    public static string DayTag(DateOnly businessDate)
        => businessDate.Day.ToString(CultureInfo.InvariantCulture) + " " + MonthAbbreviations[businessDate.Month - 1];

    /// <summary>
    /// Var olan etiketi atıp, tarih bugünden farklıysa yeni gün etiketini ekler.
    /// </summary>
    public static string WithDayTag(string number, DateOnly businessDate, DateOnly currentBusinessDate)
    {
        ArgumentNullException.ThrowIfNull(number);

        // Any old tag is removed first, so applying the tag again never stacks " · " parts.
        var basic = WithoutDayTag(number);
        return businessDate == currentBusinessDate
            ? basic
            : basic + DayTagSeparator + DayTag(businessDate);
    }

    /// <summary>
    /// <paramref name="businessDate"/> metin olarak gelir; çözülemezse etiketsiz numara döner.
    /// </summary>
    public static string WithDayTag(string number, string? businessDate, DateOnly currentBusinessDate)
    {
        ArgumentNullException.ThrowIfNull(number);

        // An unparseable date still removes any existing tag, rather than leaving a stale one in
        // place.
        return DraviLin.Edge.Contracts.Transport.HybridEdgeDailyOrderNumberV1
                .TryParseBusinessDate(businessDate, out var parsed)
            ? WithDayTag(number, parsed, currentBusinessDate)
            : WithoutDayTag(number);
    }

    /// <summary>"ALT21 · 18 May" → "ALT21"; etiketsiz metin dokunulmaz.</summary>
    public static string WithoutDayTag(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var separator = text.IndexOf(DayTagSeparator, StringComparison.Ordinal);
        // Everything after the first separator is dropped, so a lane containing " · " would be cut
        // short.
        return separator < 0 ? text : text[..separator];
    }
}
