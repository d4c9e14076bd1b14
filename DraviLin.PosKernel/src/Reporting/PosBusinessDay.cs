/*
 * Maps between business dates and UTC instants for an operating day that starts at local midnight,
 * at the Turkey offset, plus a cutoff. Out-of-range cutoffs are normalized to zero.
 */
using DraviLin.Determinism;

namespace DraviLin.PosKernel.Reporting;

/// <summary>Pure operating-day projection.</summary>
public static class PosBusinessDay
{
    public const int CutoffStepMinutes = 30;
    public const int MaximumCutoffMinutes = 360;
    /// <summary>
    /// Valid cutoffs run from 0 to 360 in steps of 30, so 90 passes and 45 does not.
    /// </summary>
    public static bool IsValidCutoff(int cutoffMinutes) => cutoffMinutes is >= 0 and <= MaximumCutoffMinutes &&
        cutoffMinutes % CutoffStepMinutes == 0;
    public static int NormalizeCutoff(int? cutoffMinutes) => cutoffMinutes is { } value && IsValidCutoff(value) ? value : 0;

    public static (DateTimeOffset Start, DateTimeOffset End) Window(DateOnly businessDate, int cutoffMinutes)
    {
        var cutoff = NormalizeCutoff(cutoffMinutes);
        // With a cutoff of 120, the window starts at 02:00 local time on businessDate, converted
        // to UTC, and ends exactly one day later.
        var start = new DateTimeOffset(businessDate.ToDateTime(TimeOnly.MinValue), PosBusinessLocalTime.TurkeyOffset)
            .AddMinutes(cutoff).ToUniversalTime();
        return (start, start.AddDays(1));
    }

    public static DateOnly DateOf(DateTimeOffset instant, int cutoffMinutes)
    {
        // Shifting local time back by the cutoff assigns early hours to the previous day: 01:00
        // local with a cutoff of 120 belongs to the prior date.
        var local = PosBusinessLocalTime.FromUtc(instant.ToUniversalTime()).AddMinutes(-NormalizeCutoff(cutoffMinutes));
        return DateOnly.FromDateTime(local.DateTime);
    }

    public static DateOnly DateOfUtc(DateTime utc, int cutoffMinutes) =>
        DateOf(new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)), cutoffMinutes);

    public static string FormatCutoff(int cutoffMinutes)
    {
        var value = NormalizeCutoff(cutoffMinutes);
        // For example, 90 formats as "01.30".
        return $"{value / 60:00}.{value % 60:00}";
    }
}
