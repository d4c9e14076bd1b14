namespace DraviLin.PosKernel;

/// <summary>
/// Türkiye iş saat dilimi; tüm takvim ve sınır kuralları
/// UTC değil işletme yerel zamanında değerlendirilir.
/// </summary>
public static class PosBusinessLocalTime
{
    /// <summary>
    /// A fixed offset with no daylight saving rules, so the same UTC instant always maps to the
    /// same local date and time.
    /// </summary>
    public static readonly TimeSpan TurkeyOffset = TimeSpan.FromHours(3);

    /// <summary>
    /// Example: 21:30 UTC on Sunday becomes 00:30 on Monday local time, so the weekday and calendar
    /// day change.
    /// </summary>
    public static DateTimeOffset FromUtc(DateTimeOffset utc)
        => utc.ToOffset(TurkeyOffset);

    // ISO: Pazartesi=1..Pazar=7. DayOfWeek için Pazar=0.
    public static int IsoDayOfWeek(DateTimeOffset local)
        => local.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)local.DayOfWeek;
}
