/*
 * Puts selected item options in a fixed order and compares two option lists regardless of their
 * order, for both local current-order options and kernel order-create results. Canonical sorts
 * ordinally by option group id, then by option id. The Same methods treat two default arrays as
 * equal and reject length mismatches and null entries, then compare the canonical forms position
 * by position.
 */
using System.Collections.Immutable;
using System.Linq;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeOptionSetV1
{
    internal static ImmutableArray<LocalCurrentOrderItemOption> Canonical(
        ImmutableArray<LocalCurrentOrderItemOption> options)
        => options.IsDefault
               ? options
               : options.OrderBy(option => option.OptionGroupStableSyncId, StringComparer.Ordinal)
                        .ThenBy(option => option.OptionStableSyncId, StringComparer.Ordinal)
                        .ToImmutableArray();

    internal static ImmutableArray<PosOrderCreateSelectedOptionResult> Canonical(
        ImmutableArray<PosOrderCreateSelectedOptionResult> options)
        => options.IsDefault
               ? options
               : options.OrderBy(option => option.OptionGroupStableSyncId, StringComparer.Ordinal)
                        .ThenBy(option => option.OptionStableSyncId, StringComparer.Ordinal)
                        .ToImmutableArray();

    internal static bool SameLocalOptions(
        ImmutableArray<LocalCurrentOrderItemOption> left,
        ImmutableArray<LocalCurrentOrderItemOption> right)
    {
        // A default array and an empty array are unequal because their IsDefault values differ.
        // Two default arrays are equal below.
        if (left.IsDefault != right.IsDefault || !left.IsDefault && left.Length != right.Length)
        {
            return false;
        }

        if (left.IsDefault)
        {
            return true;
        }

        // Null entries are rejected before sorting, because the sort keys read properties of each
        // option.
        if (left.Any(option => option is null) || right.Any(option => option is null))
        {
            return false;
        }

        ImmutableArray<LocalCurrentOrderItemOption> leftCanonical = Canonical(left);
        ImmutableArray<LocalCurrentOrderItemOption> rightCanonical = Canonical(right);
        for (int index = 0; index < leftCanonical.Length; index++)
        {
            LocalCurrentOrderItemOption leftOption = leftCanonical[index];
            LocalCurrentOrderItemOption rightOption = rightCanonical[index];
            // Local options compare field by field, so differences in name or price count. OrderBy
            // is stable, so options with equal sort keys keep their input order, and duplicates
            // match only if they appear in the same order.
            if (leftOption.OptionGroupStableSyncId != rightOption.OptionGroupStableSyncId
                || leftOption.OptionStableSyncId != rightOption.OptionStableSyncId
                || leftOption.OptionGroupName != rightOption.OptionGroupName
                || leftOption.OptionName != rightOption.OptionName
                || leftOption.PriceDelta != rightOption.PriceDelta)
            {
                return false;
            }
        }

        return true;
    }

    internal static bool SameKernelOptions(
        ImmutableArray<PosOrderCreateSelectedOptionResult> left,
        ImmutableArray<PosOrderCreateSelectedOptionResult> right)
    {
        if (left.IsDefault != right.IsDefault || !left.IsDefault && left.Length != right.Length)
        {
            return false;
        }

        if (left.IsDefault)
        {
            return true;
        }

        if (left.Any(option => option is null) || right.Any(option => option is null))
        {
            return false;
        }

        return Canonical(left).SequenceEqual(Canonical(right));
    }
}
