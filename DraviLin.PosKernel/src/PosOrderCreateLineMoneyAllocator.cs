/*
 * Splits an order's discount and tax totals across its lines in whole cents, so that the per-line
 * tax and final amounts add up exactly to the order totals. Every amount is first converted to
 * cents. The discount is then shared out by line total, capped at each line. Tax is shared either
 * per tax group or across all net lines, and each line's final amount is built from its net and
 * tax. Invalid amounts, mismatched sums, impossible splits and arithmetic overflow all end in
 * false.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

internal static class PosOrderCreateLineMoneyAllocator
{
    /// <summary>
    /// Returns true only when the line totals sum exactly to totalAmount and the allocated tax and
    /// final cents match taxAmount and finalAmount; the lines come back as copies with TaxAmount
    /// and FinalAmount filled in. When taxGroups is default or empty, tax is shared across all
    /// lines instead of by group.
    /// </summary>
    internal static bool TryAllocate(
        IReadOnlyList<PosOrderCreateLineResult> lines,
        decimal totalAmount,
        decimal discountAmount,
        decimal taxAmount,
        decimal finalAmount,
        bool taxIncludedInPrices,
        out ImmutableArray<PosOrderCreateLineResult> allocatedLines,
        ImmutableArray<PosOrderTaxGroup> taxGroups = default,
        decimal defaultTaxPercentage = 0)
    {
        // Set before any check so that every false return leaves the output empty rather than
        // partial.
        allocatedLines = ImmutableArray<PosOrderCreateLineResult>.Empty;
        try
        {
            // Each amount must be non-negative with at most two decimals, and the discount cannot
            // exceed the total, because it is capped per line.
            if (!TryToCents(totalAmount, out var totalCents) ||
                !TryToCents(discountAmount, out var discountCents) ||
                !TryToCents(taxAmount, out var taxCents) ||
                !TryToCents(finalAmount, out var finalCents) ||
                discountCents > totalCents)
            {
                return false;
            }

            // For example, lines of 3.00 and 1.00 give cents 300 and 100, and their sum of 400
            // must equal totalCents.
            var lineTotalCents = new long[lines.Count];
            long summedLineCents = 0;
            for (var index = 0; index < lines.Count; index++)
            {
                if (!TryToCents(lines[index].TotalPrice, out lineTotalCents[index])) return false;
                summedLineCents = checked(summedLineCents + lineTotalCents[index]);
            }

            // Allocate the discount to whole-cent line totals first, using a
            // largest-remainder allocation in cents capped at each line total.
            if (summedLineCents != totalCents ||
                !TryAllocateCents(discountCents, lineTotalCents, capAtWeight: true, out var lineDiscountCents))
            {
                return false;
            }

            // The discount cap keeps each net amount non-negative; 300 and 100 with a 1.00
            // discount become 225 and 75.
            var netLineCents = new long[lines.Count];
            for (var index = 0; index < lines.Count; index++)
            {
                netLineCents[index] = checked(lineTotalCents[index] - lineDiscountCents[index]);
                if (netLineCents[index] < 0) return false;
            }

            // Grouped path: tax is matched to lines by percentage, and a line that falls in no
            // group ends up with zero tax.
            if (!taxGroups.IsDefaultOrEmpty)
            {
                if (!TryAllocateGroupTaxCents(
                        lines,
                        taxGroups,
                        defaultTaxPercentage,
                        lineTotalCents,
                        netLineCents,
                        out var groupedLineTaxCents))
                {
                    return false;
                }

                var builder = ImmutableArray.CreateBuilder<PosOrderCreateLineResult>(lines.Count);
                long allocatedTaxCents = 0;
                long allocatedFinalCents = 0;
                for (var index = 0; index < lines.Count; index++)
                {
                    // Tax-inclusive prices already contain the tax, so the final amount is the net
                    // amount; otherwise the tax is added on top.
                    var lineFinalCents = taxIncludedInPrices
                        ? netLineCents[index]
                        : checked(netLineCents[index] + groupedLineTaxCents[index]);
                    if (lineFinalCents < 0) return false;

                    allocatedTaxCents = checked(allocatedTaxCents + groupedLineTaxCents[index]);
                    allocatedFinalCents = checked(allocatedFinalCents + lineFinalCents);
                    builder.Add(lines[index] with
                    {
                        TaxAmount = FromCents(groupedLineTaxCents[index]),
                        FinalAmount = FromCents(lineFinalCents),
                    });
                }

                // Catches inputs whose stated tax or final total disagrees with the per-line
                // amounts, for example tax that was not spread over every group.
                if (allocatedTaxCents != taxCents || allocatedFinalCents != finalCents) return false;
                allocatedLines = builder.MoveToImmutable();
                return true;
            }

            // Ungrouped path: tax is weighted by net cents, so a nonzero tax over lines whose net
            // amounts are all zero fails here.
            if (!TryAllocateCents(taxCents, netLineCents, capAtWeight: false, out var lineTaxCents))
            {
                return false;
            }

            var builderWithoutGrouping = ImmutableArray.CreateBuilder<PosOrderCreateLineResult>(lines.Count);
            long allocatedTaxCentsWithoutGrouping = 0;
            long allocatedFinalCentsWithoutGrouping = 0;
            for (var index = 0; index < lines.Count; index++)
            {
                var lineFinalCents = taxIncludedInPrices
                    ? netLineCents[index]
                    : checked(netLineCents[index] + lineTaxCents[index]);
                if (lineFinalCents < 0) return false;

                allocatedTaxCentsWithoutGrouping = checked(allocatedTaxCentsWithoutGrouping + lineTaxCents[index]);
                allocatedFinalCentsWithoutGrouping = checked(allocatedFinalCentsWithoutGrouping + lineFinalCents);
                builderWithoutGrouping.Add(lines[index] with
                {
                    TaxAmount = FromCents(lineTaxCents[index]),
                    FinalAmount = FromCents(lineFinalCents),
                });
            }

            if (allocatedTaxCentsWithoutGrouping != taxCents || allocatedFinalCentsWithoutGrouping != finalCents) return false;
            allocatedLines = builderWithoutGrouping.MoveToImmutable();
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Per-line working state; it is replaced through with-expressions as cents are handed out, and
    /// the remainder decides who receives leftover cents first.
    /// </summary>
    private sealed record AllocationRow(int LineIndex, long AllocatedCents, decimal FractionalRemainder, long CapCents);

    /// <summary>
    /// Fills a tax array indexed like lines. A line whose own TaxPercentage is null falls back to
    /// defaultTaxPercentage. A group that matches no lines is accepted only when its tax is zero,
    /// because an empty weight set fails for any nonzero target.
    /// </summary>
    private static bool TryAllocateGroupTaxCents(
        IReadOnlyList<PosOrderCreateLineResult> lines,
        ImmutableArray<PosOrderTaxGroup> taxGroups,
        decimal defaultTaxPercentage,
        long[] lineTotalCents,
        long[] netLineCents,
        out long[] lineTaxCents)
    {
        lineTaxCents = new long[lines.Count];
        foreach (var group in taxGroups)
        {
            if (!TryToCents(group.TaxAmount, out var targetCents)) return false;
            var indexes = Enumerable.Range(0, lines.Count)
                .Where(index => (lines[index].TaxPercentage ?? defaultTaxPercentage) == group.TaxPercentage)
                .ToArray();
            var weights = indexes.Select(index => netLineCents[index]).ToArray();
            // When discounts have brought every matched line to zero net, the tax is weighted by
            // the undiscounted line totals so the group's tax still lands somewhere.
            var effectiveWeights = weights.Sum() > 0
                ? weights
                : indexes.Select(index => lineTotalCents[index]).ToArray();

            if (!TryAllocateCents(targetCents, effectiveWeights, capAtWeight: false, out var groupAllocations))
            {
                return false;
            }

            for (var offset = 0; offset < indexes.Length; offset++)
            {
                lineTaxCents[indexes[offset]] = groupAllocations[offset];
            }
        }

        return true;
    }

    /// <summary>
    /// Largest-remainder split. Each line first gets the floor of its proportional share, then
    /// leftover cents go one at a time in order of descending fractional remainder. For example,
    /// target 10 over weights 1, 1, 1 gives raw shares of 3.33 each, baselines of 3, and one
    /// leftover cent; the tie is broken by the lowest index, so the result is 4, 3, 3.
    /// </summary>
    private static bool TryAllocateCents(
        long targetCents,
        IReadOnlyList<long> weights,
        bool capAtWeight,
        out long[] allocations)
    {
        allocations = new long[weights.Count];
        // A zero target needs no weights at all, so even an empty or all-zero weight list succeeds
        // with all zeros.
        if (targetCents == 0) return true;

        long totalWeight = 0;
        for (var index = 0; index < weights.Count; index++)
        {
            if (weights[index] < 0) return false;
            totalWeight = checked(totalWeight + weights[index]);
        }
        // With capping, the target cannot exceed the total weight, or the caps could never absorb
        // it.
        if (totalWeight <= 0 || (capAtWeight && targetCents > totalWeight)) return false;

        var rows = new List<AllocationRow>(weights.Count);
        for (var index = 0; index < weights.Count; index++)
        {
            var weight = weights[index];
            // Zero-weight lines get no row, so they always receive zero cents.
            if (weight == 0) continue;

            var raw = targetCents * ((decimal)weight / totalWeight);
            var baseline = (long)Math.Floor(raw);
            var cap = capAtWeight ? weight : long.MaxValue;
            rows.Add(new AllocationRow(index, Math.Min(baseline, cap), raw - baseline, cap));
        }

        var allocated = rows.Aggregate(0L, (current, row) => checked(current + row.AllocatedCents));
        var leftover = checked(targetCents - allocated);
        var orderedRows = rows
            .OrderByDescending(row => row.FractionalRemainder)
            .ThenBy(row => row.LineIndex)
            .ToArray();

        // Each pass gives at most one cent to every row that is still below its cap; uncapped rows
        // always accept one, so only capped allocations can stall.
        while (leftover > 0)
        {
            var progressed = false;
            for (var offset = 0; offset < orderedRows.Length && leftover > 0; offset++)
            {
                var row = orderedRows[offset];
                if (row.AllocatedCents >= row.CapCents) continue;
                orderedRows[offset] = row with { AllocatedCents = checked(row.AllocatedCents + 1) };
                leftover--;
                progressed = true;
            }

            // A pass without progress means the caps cannot absorb the leftover cents.
            if (!progressed) return false;
        }

        foreach (var row in orderedRows)
        {
            allocations[row.LineIndex] = row.AllocatedCents;
        }
        // A final check that the per-line allocations sum to exactly the target.
        return allocations.Aggregate(0L, (current, amount) => checked(current + amount)) == targetCents;
    }

    /// <summary>
    /// Rejects negative amounts and sub-cent precision: 12.30 becomes 1230, while 12.345 is
    /// refused. A value too large for long makes ToInt64 throw OverflowException, which TryAllocate
    /// turns into false.
    /// </summary>
    private static bool TryToCents(decimal amount, out long cents)
    {
        cents = 0;
        if (amount < 0m || amount != decimal.Round(amount, 2, MidpointRounding.AwayFromZero)) return false;
        cents = decimal.ToInt64(decimal.Round(amount * 100m, 0, MidpointRounding.AwayFromZero));
        return true;
    }

    /// <summary>
    /// The reverse conversion, for example 1230 to 12.30.
    /// </summary>
    private static decimal FromCents(long cents) => cents / 100m;
}
