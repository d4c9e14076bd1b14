/*
 * Computes order tax for point-of-sale totals, either at one rate or split across several line
 * rates. Calculate does the single-rate math. CalculateBreakdown groups positive line totals by
 * rate, divides the order subtotal among those groups in whole cents, and taxes each group through
 * the single-rate Calculate. ReceiptVatLines works backwards from stored totals: it rebuilds
 * per-rate breakdowns and keeps one only when its tax matches the stored amount. Money is rounded
 * to two decimals with midpoints away from zero.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

public static class PosOrderTaxCalculator
{
    /// <summary>
    /// Accepts stored totals only when neither the discounted subtotal nor the tax is negative, and
    /// the final amount equals that subtotal (tax included in prices) or that subtotal plus tax
    /// (tax added on top).
    /// </summary>
    internal static bool HasConsistentStoredTotals(PosOpenOrderSnapshot order)
    {
        var subtotal = RoundMoney(order.TotalAmount - order.DiscountAmount);
        var tax = RoundMoney(order.TaxAmount);
        var final = RoundMoney(order.FinalAmount);

        return subtotal >= 0m
            && tax >= 0m
            && tax <= final
            && (final == subtotal || final == RoundMoney(subtotal + tax));
    }

    public static PosOrderTaxResult Calculate(
        decimal totalAmount,
        decimal taxPercentage,
        bool taxIncludedInPrices)
    {
        // A zero or negative rate or total yields no tax and leaves the total unchanged.
        if (taxPercentage <= 0m || totalAmount <= 0m)
            return new PosOrderTaxResult(0m, totalAmount);

        // Included tax is extracted from the gross amount: 121.00 at 21% gives 121 × 21/121 =
        // 21.00 tax, and the final stays 121.00.
        if (taxIncludedInPrices)
            return new PosOrderTaxResult(
                RoundMoney(totalAmount * (taxPercentage / (100m + taxPercentage))),
                totalAmount);

        // Added tax goes on top: 100.00 at 21% gives 21.00 tax and a final of 121.00.
        var tax = RoundMoney(totalAmount * (taxPercentage / 100m));
        return new PosOrderTaxResult(tax, RoundMoney(totalAmount + tax));
    }

    public static PosOrderTaxResult Calculate(
        decimal totalAmount,
        IEnumerable<PosOrderTaxLine> lines,
        decimal defaultTaxPercentage,
        bool taxIncludedInPrices)
    {
        var breakdown = CalculateBreakdown(
            totalAmount,
            lines,
            defaultTaxPercentage,
            taxIncludedInPrices);
        return new PosOrderTaxResult(breakdown.TaxAmount, breakdown.FinalAmount);
    }

    public static PosOrderTaxBreakdown CalculateBreakdown(
        decimal totalAmount,
        IEnumerable<PosOrderTaxLine> lines,
        decimal defaultTaxPercentage,
        bool taxIncludedInPrices)
    {
        ArgumentNullException.ThrowIfNull(lines);

        // Sorted so the returned groups appear in ascending rate order; lines without their own
        // rate fall under the default.
        var netByRate = new SortedDictionary<decimal, decimal>();
        foreach (var line in lines)
        {
            // Zero and negative lines carry no weight in the split.
            if (line.TotalAmount <= 0m)
                continue;
            var rate = line.TaxPercentage ?? defaultTaxPercentage;
            netByRate[rate] = netByRate.GetValueOrDefault(rate) + line.TotalAmount;
        }
        // With one rate, or a non-positive subtotal, no split is needed: the whole amount is taxed
        // at that rate (or the default), and no groups are returned.
        if (netByRate.Count <= 1 || totalAmount <= 0m)
        {
            var fallbackRate = netByRate.Count == 1
                ? netByRate.Keys.First()
                : defaultTaxPercentage;
            var fallback = Calculate(
                totalAmount,
                fallbackRate,
                taxIncludedInPrices);
            return new PosOrderTaxBreakdown(
                fallback.TaxAmount,
                fallback.FinalAmount,
                ImmutableArray<PosOrderTaxGroup>.Empty);
        }

        // The subtotal can differ from the line sum, for example after a discount. It is spread
        // over the rates in proportion to each rate's line net, working in cents: each share is
        // floored and its remainder kept.
        var subtotalCents = ToCents(totalAmount);
        var lineNetCents = netByRate.Values.Sum(ToCents);
        var shares = new List<(decimal Rate, decimal Cents, decimal Remainder)>(netByRate.Count);
        foreach (var (rate, net) in netByRate)
        {
            var numerator = subtotalCents * ToCents(net);
            var quotient = decimal.Floor(numerator / lineNetCents);
            shares.Add((rate, quotient, numerator - quotient * lineNetCents));
        }

        // Largest-remainder step: the cents lost to flooring go one each to the shares with the
        // biggest remainders, with the lower rate first on ties. Example: 10.00 split over 5.00 at
        // 10% and 10.00 at 20% floors to 333 and 666 cents, with remainders 500 and 1000. The
        // single leftover cent therefore goes to 20%, giving 3.33 and 6.67.
        var leftover = subtotalCents -
            shares.Sum(share => share.Cents);
        var winners = shares
            .OrderByDescending(share => share.Remainder)
            .ThenBy(share => share.Rate)
            .Select(share => share.Rate)
            .ToList();
        var winnerSet = new HashSet<decimal>();
        for (var i = 0; i < leftover && i < winners.Count; i += 1)
            winnerSet.Add(winners[i]);

        var groups = ImmutableArray.CreateBuilder<PosOrderTaxGroup>(shares.Count);
        var tax = 0m;
        foreach (var share in shares)
        {
            var net = (share.Cents + (winnerSet.Contains(share.Rate) ? 1m : 0m)) / 100m;
            // Each group is taxed on its own cent-exact net, so the order tax is the sum of the
            // per-group rounded amounts.
            var groupTax = Calculate(net, share.Rate, taxIncludedInPrices).TaxAmount;
            tax += groupTax;
            groups.Add(new PosOrderTaxGroup(share.Rate, net, groupTax));
        }

        // Included prices already contain the tax, so the final stays the subtotal.
        var final = taxIncludedInPrices
            ? totalAmount
            : RoundMoney(totalAmount + tax);
        return new PosOrderTaxBreakdown(tax, final, groups.MoveToImmutable());
    }

    /// <summary>
    /// Returns the one rate shared by every positive line, null as soon as two rates differ, or the
    /// default when no line is positive.
    /// </summary>
    public static decimal? SingleRate(
        IEnumerable<PosOrderTaxLine> lines,
        decimal defaultTaxPercentage)
    {
        ArgumentNullException.ThrowIfNull(lines);
        decimal? rate = null;
        foreach (var line in lines)
        {
            if (line.TotalAmount <= 0m)
                continue;
            var candidate = line.TaxPercentage ?? defaultTaxPercentage;
            if (rate is { } resolved && resolved != candidate)
                return null;
            rate = candidate;
        }
        return rate ?? defaultTaxPercentage;
    }

    public static IEnumerable<PosOrderTaxLine> Lines(
        IEnumerable<PosOpenOrderItemSnapshot> items)
    {
        // Each item's total price becomes a line amount; its rate is kept as is, with null meaning
        // the default applies.
        return items.Select(item => new PosOrderTaxLine(
            item.TotalPrice,
            item.TaxPercentage));
    }

    public static ImmutableArray<PosOrderVatLine>? ReceiptVatLines(
        decimal totalAmount,
        decimal discountAmount,
        decimal taxAmount,
        decimal finalAmount,
        IReadOnlyCollection<PosOrderTaxLine> lines,
        decimal? defaultTaxPercentage = null)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var subtotal = RoundMoney(totalAmount - discountAmount);
        // No receipt VAT lines are produced without positive tax, a positive subtotal and at least
        // one positive line.
        if (taxAmount <= 0m || subtotal <= 0m
            || !lines.Any(line => line.TotalAmount > 0m))
        {
            return null;
        }
        bool included;
        // Whether tax was included is inferred from which of the two stored final forms matches;
        // anything else cannot be reconciled.
        if (RoundMoney(finalAmount) == subtotal)
            included = true;
        else if (RoundMoney(finalAmount) == RoundMoney(subtotal + taxAmount))
            included = false;
        else
            return null;

        // The default rate only matters for positive lines without their own rate; when it is not
        // supplied, every whole percentage from 0 to 100 is tried.
        var ratesToTry = lines.Any(line => line.TotalAmount > 0m && line.TaxPercentage is null)
            ? defaultTaxPercentage is { } fallbackRate
                ? new[] { fallbackRate }
                : Enumerable.Range(0, 101).Select(rate => (decimal)rate).ToArray()
            : new[] { 0m };
        ImmutableArray<PosOrderTaxGroup>? reconciled = null;
        foreach (var rate in ratesToTry)
        {
            // Candidates that leave a single rate are skipped, since they produce no groups to
            // print.
            if (SingleRate(lines, rate) is not null)
                continue;
            var breakdown = CalculateBreakdown(
                subtotal,
                lines,
                rate,
                included);
            // A candidate counts only if its recomputed tax matches the stored tax exactly.
            if (breakdown.Groups.IsDefaultOrEmpty || breakdown.TaxAmount != taxAmount)
                continue;
            // Two matching candidates with different groups make the result ambiguous, so nothing
            // is returned.
            if (reconciled is { } expected
                && !expected.SequenceEqual(breakdown.Groups))
            {
                return null;
            }
            reconciled = breakdown.Groups;
        }
        if (reconciled is null)
            return null;

        // Zero-tax groups are dropped. With included tax the group net is gross, so the tax is
        // subtracted to get the base.
        return reconciled.Value
            .Where(group => group.TaxAmount > 0m)
            .Select(group => new PosOrderVatLine(
                group.TaxPercentage,
                group.TaxAmount,
                included
                    ? group.NetAmount - group.TaxAmount
                    : group.NetAmount))
            .ToImmutableArray();
    }

    internal static bool HasValidLineRates(
        IEnumerable<PosOpenOrderItemSnapshot> items) =>
        items.All(item => IsValidRate(item.TaxPercentage));

    /// <summary>
    /// A rate is valid when absent or within 0 to 100 inclusive.
    /// </summary>
    internal static bool IsValidRate(decimal? taxPercentage) =>
        taxPercentage is null or >= 0m and <= 100m;
    private static decimal ToCents(decimal value) => RoundMoney(value) * 100m;

    /// <summary>
    /// Rounds to cents with midpoints away from zero, so 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35.
    /// </summary>
    private static decimal RoundMoney(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);
}

public sealed record PosOrderTaxResult(decimal TaxAmount, decimal FinalAmount);
public sealed record PosOrderTaxLine(decimal TotalAmount, decimal? TaxPercentage);
public sealed record PosOrderTaxGroup(decimal TaxPercentage, decimal NetAmount, decimal TaxAmount);
public sealed record PosOrderVatLine(decimal Rate, decimal Amount, decimal TaxBase);
