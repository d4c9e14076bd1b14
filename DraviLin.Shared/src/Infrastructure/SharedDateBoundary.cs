namespace DraviLin.Shared.Infrastructure;

/// <summary>
/// Türkiye saat dilimine göre bugünün tarihini veren ortak iş-tarih sınırı.
/// </summary>
public static class SharedDateBoundary
{
    /// <summary>
    /// Lazy resolves the zone once, on first use, and shares it across threads.
    /// </summary>
    private static readonly Lazy<TimeZoneInfo> TurkeyTimeZone = new(ResolveTurkeyTimeZone);

    /// <summary>
    /// The date flips at Turkish midnight, so 21:30 UTC already gives the next day (00:30 local).
    /// </summary>
    public static DateTime TodayInTurkey()
        => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TurkeyTimeZone.Value).Date;

    private static TimeZoneInfo ResolveTurkeyTimeZone()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time");
        }
        catch (TimeZoneNotFoundException)
        {
            // Windows ICU modunda "Turkey Standard Time" bulunamayabilir; IANA ID'sine düş.
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");
            }
            catch (TimeZoneNotFoundException)
            {
                // ICU/tzdata bulunamazsa bile çalışsın diye UTC+3 özel zone'a düşülür.
                return TimeZoneInfo.CreateCustomTimeZone(
                    "Turkey",
                    TimeSpan.FromHours(3),
                    "Turkey Time",
                    "Turkey Time");
            }
        }
    }
}
