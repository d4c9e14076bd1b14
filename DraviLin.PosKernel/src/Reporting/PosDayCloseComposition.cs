using System;
using System.Collections.Generic;

namespace DraviLin.PosKernel.Reporting;

/// <summary>
/// Gün kapanış PURE KURALLARI — ödeme komisyonu ve kasa vardiyası gün kesiti.
/// </summary>
public static class PosDayCloseRules
{
    /// <summary>
    /// Ödeme yöntemi komisyon-oranı ÇÖZÜMÜ (null/whitespace → 0; exact ordinal;
    /// OrdinalIgnoreCase fallback; 0..100 clamp).
    /// </summary>
    public static decimal CommissionRateFor(
        System.Collections.Generic.IReadOnlyDictionary<string, decimal> ratesByName, string? method)
    {
        ArgumentNullException.ThrowIfNull(ratesByName);
        if (string.IsNullOrWhiteSpace(method)) return 0m;
        // An exact ordinal key wins over a key that differs only in case.
        if (ratesByName.TryGetValue(method, out decimal exact)) return Math.Clamp(exact, 0m, 100m);
        // With several keys equal ignoring case, the first one in dictionary enumeration order is
        // used.
        foreach (var kv in ratesByName)
            if (string.Equals(kv.Key, method, StringComparison.OrdinalIgnoreCase))
                return Math.Clamp(kv.Value, 0m, 100m);
        return 0m;
    }

    /// <summary>
    /// Komisyon tutarı (rate ≤ 0 → 0; min(rate,100); MidpointRounding.ToEven round 2).
    /// </summary>
    public static decimal CommissionOn(decimal amount, decimal rate)
        => rate <= 0m ? 0m : Math.Round((amount * Math.Min(rate, 100m) / 100m), 2, MidpointRounding.ToEven);

    /// <summary>
    /// Aktif vardiyanın gün-kesit türevi. Hareket zamanı vardiya aralığına clamp edilir;
    /// gün başından önceki hareketler açılış tutarına, gün içindekiler giriş/çıkış toplamlarına
    /// katılır. <c>DayClosingAmount == DayOpeningAmount + CashInTotal − CashOutTotal</c>.
    /// </summary>
    public static PosCashShiftDayPart CashShiftDayPart(
        DateTimeOffset openedAtUtc,
        DateTimeOffset? closedAtUtc,
        decimal openingAmount,
        IEnumerable<PosCashShiftDayMovement> movements,
        DateTimeOffset dayStartUtc,
        DateTimeOffset dayEndUtc)
    {
        ArgumentNullException.ThrowIfNull(movements);

        decimal openingMovements = 0m, cashInTotal = 0m, cashOutTotal = 0m;
        int count = 0;
        foreach (var row in movements)
        {
            bool increase = IsIncrease(row.Type), decrease = IsDecrease(row.Type);
            // Type names are matched case-sensitively, so "cashin" falls in neither set and is
            // skipped.
            if (!increase && !decrease) continue; // diğer hareket tipleri hiçbir kümeye
            // A movement stamped before the shift opened counts as at opening, and one after a
            // known close counts as at close; with no close time only the lower bound applies.
            DateTimeOffset clamped = row.AtUtc < openedAtUtc ? openedAtUtc : (closedAtUtc.HasValue && row.AtUtc > closedAtUtc.Value ? closedAtUtc.Value : row.AtUtc);
            // Clamped times before the day start fold into the day's opening amount, times in
            // [dayStart, dayEnd) count as day movements, and times at or after dayEnd are dropped.
            if (clamped < dayStartUtc)
            {
                // Example: shift opens with 100, a 30 CashIn and a 10 Expense before the day start
                // give a day opening of 120.
                openingMovements += increase ? row.Amount : -row.Amount;
            }
            else if (clamped < dayEndUtc)
            {
                // Only in-day movements are counted; those folded into the opening amount are not.
                count++;
                if (increase) cashInTotal += row.Amount; else cashOutTotal += row.Amount;
            }
        }

        // The opening amount can come out negative when earlier outflows exceed the float.
        decimal dayOpening = openingAmount + openingMovements;          // negatif/sıfır'a clamp YOK (trial)
        decimal dayClosing = dayOpening + cashInTotal - cashOutTotal;   // negatif/sıfır'a clamp YOK (trial)
        bool openedInDay = openedAtUtc >= dayStartUtc;
        // A shift still open has no close time, so it never counts as closed in the day.
        bool closedInDay = closedAtUtc.HasValue && closedAtUtc.Value >= dayStartUtc && closedAtUtc.Value < dayEndUtc;
        return new PosCashShiftDayPart(dayOpening, cashInTotal, cashOutTotal, dayClosing, count, openedInDay, closedInDay);
    }

    /// <summary>Para girişi hareket tipleri ("Income"/"CashIn").</summary>
    public static bool IsIncrease(string type) => type == "Income" || type == "CashIn";

    /// <summary>Para çıkışı hareket tipleri ("Expense"/"CashOut").</summary>
    public static bool IsDecrease(string type) => type == "Expense" || type == "CashOut";
}

/// <summary>
/// Kasa-hareketi satırı (tür/tutar/zaman). Yalnız giriş ve çıkış tipleri gün kesitine katılır.
/// </summary>
public readonly record struct PosCashShiftDayMovement(string Type, decimal Amount, DateTimeOffset AtUtc);

/// <summary>
/// Vardiyanın gün kesiti. OpenedInDay/ClosedInDay vardiyanın gün içinde açılıp
/// kapandığını belirtir.
/// </summary>
public sealed record PosCashShiftDayPart(
    decimal DayOpeningAmount,
    decimal CashInTotal,
    decimal CashOutTotal,
    decimal DayClosingAmount,
    int MovementCount,
    bool OpenedInDay,
    bool ClosedInDay);
