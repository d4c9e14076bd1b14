/*
 * A stock-reversal proof names one kind from a fixed set and carries up to 256 entries. Composite
 * proofs first merge repeated ingredient rows by summing their quantities, then sort and
 * de-duplicate on kind, target and stock unit. The other kinds de-duplicate on the target id
 * alone. ValidateDisposition then checks that the entry shape fits the kind. Each entry checks its
 * own kind, its lowercase canonical ids, whether a stock unit may be present, and the range and
 * scale of its quantity.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorStockReversalProofV1
{
    public const int MaximumEntryCount = 256;

    private static readonly IReadOnlySet<string> Kinds =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "none", "direct", "recipe", "composite", "unsupported"
        };

    /// <summary>
    /// JSON input cannot choose a version: this constructor always passes 1, and ContractVersion is
    /// not serialized.
    /// </summary>
    [JsonConstructor]
    public PosFloorStockReversalProofV1(
        string kind,
        ImmutableArray<PosFloorStockReversalEntryV1> entries)
        : this(contractVersion: 1, kind, entries)
    {
    }

    private PosFloorStockReversalProofV1(
        int contractVersion,
        string kind,
        ImmutableArray<PosFloorStockReversalEntryV1> entries)
    {
        if (contractVersion != 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(contractVersion),
                "The stock-reversal proof contract version is unsupported.");
        }

        Kind = PosBundleContractGuardV1.ValidateAllowlistedValue(
            kind, Kinds, 16, nameof(kind));
        if (kind == "composite")
        {
            // Merging runs on the bounded array. Because the composite sort key includes kind and
            // stock unit, a product and an ingredient that share a sync id stay separate; a null
            // stock unit contributes an empty string, for example "product:p1:".
            var expandedEntries = PosBundleContractGuardV1.MaterializeBounded(
                entries, MaximumEntryCount, nameof(entries));
            Entries = PosBundleContractGuardV1.SortUnique(
                MergeIngredientEntries(expandedEntries),
                MaximumEntryCount,
                static entry =>
                    $"{entry.TargetKind}:{entry.TargetSyncId}:{entry.StockUnitSyncId ?? string.Empty}",
                nameof(entries));
        }
        else
        {
            // Here the sync id alone is the key, so two entries with the same target id collide
            // even if their kinds differ.
            Entries = PosBundleContractGuardV1.SortUnique(
                entries, MaximumEntryCount, static entry => entry.TargetSyncId,
                nameof(entries));
        }
        // The disposition is checked on the merged, sorted entries, not on the input.
        ValidateDisposition(Kind, Entries);
    }

    [JsonIgnore]
    public int ContractVersion => 1;

    public string Kind { get; }

    [JsonInclude]
    public ImmutableArray<PosFloorStockReversalEntryV1> Entries { get; }

    /// <summary>
    /// Rules by kind: none and unsupported must be empty. Direct needs exactly one product or
    /// variant. Recipe needs at least one entry, and all must be ingredients. Composite needs at
    /// least two entries, exactly one product or variant, and at least one ingredient.
    /// </summary>
    private static void ValidateDisposition(
        string kind,
        ImmutableArray<PosFloorStockReversalEntryV1> entries)
    {
        var empty = entries.IsEmpty;
        var direct = kind == "direct";
        var recipe = kind == "recipe";
        var composite = kind == "composite";
        if ((kind is "none" or "unsupported") && !empty)
        {
            throw new ArgumentException(
                "This stock-reversal disposition cannot contain entries.",
                nameof(entries));
        }

        if (direct && (entries.Length != 1 ||
            entries[0].TargetKind is not ("product" or "variant")))
        {
            throw new ArgumentException(
                "A direct stock-reversal proof requires one product or variant entry.",
                nameof(entries));
        }

        if (recipe && (empty || entries.Any(
            static entry => entry.TargetKind != "ingredient")))
        {
            throw new ArgumentException(
                "A recipe stock-reversal proof requires ingredient entries.",
                nameof(entries));
        }

        // Merging has already run, so two rows for the same ingredient count once here. Product
        // plus ingredient passes; product plus variant plus ingredient fails the count of one.
        if (composite && (entries.Length < 2 ||
            entries.Count(static entry => entry.TargetKind is "product" or "variant") != 1 ||
                entries.All(static entry => entry.TargetKind != "ingredient")))
        {
            throw new ArgumentException(
                "A composite stock-reversal proof requires one direct product or variant entry and at least one ingredient entry.",
                nameof(entries));
        }
    }

    /// <summary>
    /// Entries are grouped by kind and sync id. A single-row group is kept unchanged, and repeated
    /// ingredient rows are collapsed into one entry whose quantity is the sum.
    /// </summary>
    private static ImmutableArray<PosFloorStockReversalEntryV1>
        MergeIngredientEntries(
            ImmutableArray<PosFloorStockReversalEntryV1> entries)
    {
        var merged = ImmutableArray.CreateBuilder<
            PosFloorStockReversalEntryV1>();
        foreach (var group in entries.GroupBy(
            static entry => (entry.TargetKind, entry.TargetSyncId)))
        {
            var first = group.First();
            // All rows of one target must name the same stock unit; a null on one row and a value
            // on another also fails.
            if (group.Any(entry => entry.StockUnitSyncId != first.StockUnitSyncId))
            {
                throw new ArgumentException(
                    "Stock-reversal entries for one target must use one stock unit.",
                    nameof(entries));
            }

            if (group.Count() == 1)
            {
                merged.Add(first);
                continue;
            }

            // Only ingredient rows may repeat; a repeated product or variant row is rejected.
            if (first.TargetKind != "ingredient")
            {
                throw new ArgumentException(
                    "Direct stock-reversal entries must be unique.",
                    nameof(entries));
            }

            decimal quantity;
            try
            {
                // Decimal addition throws OverflowException when the sum exceeds the decimal
                // range, and that is rethrown here as an ArgumentException. For example, rows of
                // 0.5 and 0.25 merge to 0.75.
                quantity = group.Aggregate(
                    0m, static (total, entry) => total + entry.QuantityPerSoldUnit);
            }
            catch (OverflowException exception)
            {
                throw new ArgumentException(
                    "Merged stock-reversal quantity is outside its canonical bound.",
                    nameof(entries),
                    exception);
            }

            // The merged entry goes back through the entry constructor, so the sum must still fit
            // the quantity ceiling. Rows of 600000 and 500000 sum to 1,100,000 and throw
            // ArgumentOutOfRangeException.
            merged.Add(new PosFloorStockReversalEntryV1(
                first.TargetKind,
                first.TargetSyncId,
                first.StockUnitSyncId,
                quantity));
        }

        return merged.ToImmutable();
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorStockReversalEntryV1
{
    // Six exact decimal places are the supported operational resolution.
    // Reject below-floor and above-ceiling values instead of rounding.
    private const decimal MinimumQuantityPerSoldUnit = 0.000001m;
    private const decimal MaximumQuantityPerSoldUnit = 999_999.999999m;
    private static readonly IReadOnlySet<string> TargetKinds =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "product", "variant", "ingredient"
        };

    [JsonConstructor]
    public PosFloorStockReversalEntryV1(
        string targetKind,
        string targetSyncId,
        string? stockUnitSyncId,
        decimal quantityPerSoldUnit)
    {
        // Kinds compare ordinally and are lowercase; "Product" is rejected.
        TargetKind = PosBundleContractGuardV1.ValidateAllowlistedValue(
            targetKind, TargetKinds, 16, nameof(targetKind));
        TargetSyncId = NormalizeCanonicalSyncId(
            targetSyncId, nameof(targetSyncId));
        // Only ingredients carry a stock unit and must have one. Product and variant entries must
        // leave it null.
        var requiresStockUnit = TargetKind == "ingredient";
        if (requiresStockUnit)
        {
            StockUnitSyncId = NormalizeCanonicalSyncId(
                stockUnitSyncId ?? throw new ArgumentNullException(nameof(stockUnitSyncId)),
                nameof(stockUnitSyncId));
        }
        else if (stockUnitSyncId is not null)
        {
            throw new ArgumentException(
                "Direct product and variant entries cannot carry a stock unit.",
                nameof(stockUnitSyncId));
        }
        else
        {
            StockUnitSyncId = null;
        }

        // Scale counts trailing zeros too: 1.5000000m has scale 7 and is rejected, while 1.500000m
        // passes. A value of 0.0000005 is below the floor.
        if (quantityPerSoldUnit < MinimumQuantityPerSoldUnit ||
            quantityPerSoldUnit > MaximumQuantityPerSoldUnit ||
            GetScale(quantityPerSoldUnit) > 6)
        {
            throw new ArgumentOutOfRangeException(
                nameof(quantityPerSoldUnit),
                "The stock-reversal quantity is outside its canonical bound.");
        }

        // 1.000000m equals 1m, so that spelling passes for product and variant entries.
        if (!requiresStockUnit && quantityPerSoldUnit != 1m)
        {
            throw new ArgumentException(
                "A direct product or variant entry must reverse one stock unit per sold unit.",
                nameof(quantityPerSoldUnit));
        }

        QuantityPerSoldUnit = quantityPerSoldUnit;
    }

    public string TargetKind { get; }
    public string TargetSyncId { get; }
    public string? StockUnitSyncId { get; }
    public decimal QuantityPerSoldUnit { get; }

    private static string NormalizeCanonicalSyncId(
        string value, string parameterName)
    {
        // The input is accepted only if it already equals its normalized form; the normalized
        // value is then returned.
        var normalized = PosBundleContractGuardV1.NormalizeSyncId(
            value, parameterName);
        if (!string.Equals(value, normalized, StringComparison.Ordinal))
        {
            // An equivalent GUID in another spelling is rejected, not reformatted.
            throw new ArgumentException(
                "The stock-reversal sync id must use lowercase UUID-D form.",
                parameterName);
        }

        return normalized;
    }

    /// <summary>
    /// The fourth element of GetBits holds the scale in bits 16 to 23, so shifting right by 16 and
    /// masking gives it; 1.50m yields 2.
    /// </summary>
    private static int GetScale(decimal value) =>
        (decimal.GetBits(value)[3] >> 16) & 0x7F;
}
