using System.Collections.Immutable;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Represents the bounded operational presets embedded in a POS bootstrap
/// bundle.
/// </summary>
public sealed record PosBootstrapBusinessListsV1
{
    /// <summary>
    /// Defines the maximum item count for each v1 preset list.
    /// </summary>
    public const int MaximumItemsPerList = 20;

    /// <summary>
    /// Initializes a business preset list with immutable arrays.
    /// </summary>
    /// <param name="discounts">The discount presets.</param>
    /// <param name="cancellationReasons">The cancellation reasons.</param>
    public PosBootstrapBusinessListsV1(
        ImmutableArray<PosBootstrapDiscountPresetV1> discounts,
        ImmutableArray<PosBootstrapCancellationReasonV1> cancellationReasons)
    {
        // Discounts and cancellation reasons are checked independently, so the same name may
        // appear in both lists without conflict.
        Discounts = ValidateList(discounts, item => item.Name, paramName: nameof(discounts));
        CancellationReasons = ValidateList(
            cancellationReasons,
            item => item.Name,
            paramName: nameof(cancellationReasons));
    }

    /// <summary>Gets the closed discount presets.</summary>
    public ImmutableArray<PosBootstrapDiscountPresetV1> Discounts { get; }

    /// <summary>Gets the closed cancellation reasons.</summary>
    public ImmutableArray<PosBootstrapCancellationReasonV1> CancellationReasons { get; }

    private static ImmutableArray<T> ValidateList<T>(
        ImmutableArray<T> items,
        Func<T, string> name,
        string paramName)
        where T : class
    {
        // A default (uninitialized) array, such as one from a missing JSON member, becomes an
        // empty list rather than failing, so callers never see IsDefault.
        if (items.IsDefault)
        {
            return ImmutableArray<T>.Empty;
        }
        // The bound is checked before the duplicate scan, so at most twenty names are ever hashed.
        if (items.Length > MaximumItemsPerList)
        {
            throw new ArgumentException(
                "A business list exceeds the v1 contract bound.",
                paramName);
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            // Names compare ordinally, so "Staff" and "staff" count as distinct items; a null
            // entry is rejected before its name selector runs.
            if (item is null || !seen.Add(name(item)))
            {
                throw new ArgumentException(
                    "A business list holds an empty or repeated item.",
                    paramName);
            }
        }
        return items;
    }
}
