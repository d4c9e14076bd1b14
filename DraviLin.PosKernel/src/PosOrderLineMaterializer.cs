/*
 * Turns one requested order line into a priced line from a product catalog snapshot, or into a
 * rejection carrying a code and a message. Materialize resolves the product, then the optional
 * variant, then each option. It then checks the per-group selection bounds, and only after that
 * prices the line for the given order type. Each failure returns an outcome whose Value is null,
 * so Accepted is false, and decimal overflow during pricing also becomes a rejection.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

internal sealed record PosOrderLineMaterializationRequest(
    string ProductStableSyncId,
    decimal Quantity,
    string? VariantStableSyncId,
    ImmutableArray<string> OptionStableSyncIds,
    decimal ExtraCharge);

internal sealed record PosOrderLineMaterialization(
    PosCatalogProductSnapshot Product,
    PosCatalogVariantSnapshot? Variant,
    ImmutableArray<PosOrderCreateSelectedOptionResult> SelectedOptions,
    decimal UnitPrice,
    decimal OptionsExtraPerUnit,
    decimal ExtraCharge,
    decimal TotalPrice);

/// <summary>
/// Accepted and rejected results share this record: Value is set on success, and the two rejection
/// fields are set on failure.
/// </summary>
internal sealed record PosOrderLineMaterializationOutcome(
    PosOrderLineMaterialization? Value,
    string? RejectionCode,
    string? RejectionMessage)
{
    internal bool Accepted => Value is not null;
    internal static PosOrderLineMaterializationOutcome Reject(string code, string message) =>
        new(null, code, message);
}

internal static class PosOrderLineMaterializer
{
    internal static PosOrderLineMaterializationOutcome Materialize(
        string orderType,
        PosOrderLineMaterializationRequest request,
        IReadOnlyDictionary<string, PosCatalogProductSnapshot> productsByStableId)
    {
        if (!productsByStableId.TryGetValue(request.ProductStableSyncId, out var product))
            return PosOrderLineMaterializationOutcome.Reject(
                "catalog-product-missing",
                "Product is missing from the signed catalog snapshot.");

        PosCatalogVariantSnapshot? variant = null;
        if (request.VariantStableSyncId is not null)
        {
            // Variant ids are matched ordinally, so a difference in letter case is a miss; a null
            // variant id skips this lookup, and the channel price is used.
            variant = product.Variants.FirstOrDefault(
                candidate => string.Equals(
                    candidate.StableSyncId,
                    request.VariantStableSyncId,
                    StringComparison.Ordinal));

            if (variant is null)
                return PosOrderLineMaterializationOutcome.Reject(
                    "catalog-variant-missing",
                    "Variant is missing from the signed product snapshot.");
        }

        var selectedBuilder = ImmutableArray.CreateBuilder<PosOrderCreateSelectedOptionResult>(
            request.OptionStableSyncIds.Length);
        // Flattens all option groups into one ordinal lookup keyed by option id, keeping each
        // option's group id and name; ToDictionary throws if two options share an id, and this
        // runs before the try block.
        var optionsById = product.OptionGroups
            .SelectMany(group => group.Options.Select(option => new PosOrderCreateSelectedOptionResult(
                group.StableSyncId,
                group.Name,
                option.StableSyncId,
                option.Name,
                option.PriceDelta)))
            .ToDictionary(option => option.OptionStableSyncId, StringComparer.Ordinal);

        decimal optionsExtra;
        try
        {
            optionsExtra = 0m;
            // Options are taken in request order, and the first unknown id rejects the whole line.
            foreach (var optionStableId in request.OptionStableSyncIds)
            {
                if (!optionsById.TryGetValue(optionStableId, out var option))
                    return PosOrderLineMaterializationOutcome.Reject(
                        "catalog-option-missing",
                        "Option is missing from the signed product snapshot.");

                optionsExtra += option.PriceDelta;
                selectedBuilder.Add(option);
            }

            // Bounds are checked only after every id has resolved, so an unknown id is reported
            // before a bound failure.
            if (!HasValidOptionGroupSelection(product, request.OptionStableSyncIds))
                return PosOrderLineMaterializationOutcome.Reject(
                    "option-selection-invalid",
                    "Selected options do not satisfy the signed option-group bounds.");

            var effectiveUnitPrice = PosChannelPriceResolver.ResolveProductUnitPrice(
                product.UnitPrice,
                product.TakeAwayPrice,
                product.DeliveryPrice,
                orderType);
            // A variant override replaces the channel price rather than adding to it.
            var variantUnitPrice = variant?.UnitPriceOverride ?? effectiveUnitPrice;
            // Example: a unit price of 10.00, options of 1.50 and an extra charge of 0.25 at
            // quantity 3 give 11.75 * 3 = 35.25; rounding is applied once to the total, not per
            // unit.
            var lineTotal = RoundMoney(
                (variantUnitPrice + optionsExtra + request.ExtraCharge) * request.Quantity);
            // Negative totals get their own code, while totals above the stored maximum share the
            // out-of-range code with overflow.
            if (lineTotal < 0m || lineTotal > MaxPersistedMoney)
                return PosOrderLineMaterializationOutcome.Reject(
                    lineTotal < 0m ? "negative-line-total" : "catalog-price-out-of-range",
                    "The signed catalog produces an invalid line total.");

            return new PosOrderLineMaterializationOutcome(
                new PosOrderLineMaterialization(
                    product,
                    variant,
                    selectedBuilder.ToImmutable(),
                    RoundMoney(variantUnitPrice),
                    RoundMoney(optionsExtra),
                    RoundMoney(request.ExtraCharge),
                    lineTotal),
                null,
                null);
        }
        catch (OverflowException)
        {
            // Decimal addition or multiplication beyond decimal's range throws OverflowException,
            // which maps to the same out-of-range code.
            return PosOrderLineMaterializationOutcome.Reject(
                "catalog-price-out-of-range",
                "The signed catalog produces a monetary overflow.");
        }
    }

    private static bool HasValidOptionGroupSelection(
        PosCatalogProductSnapshot product,
        ImmutableArray<string> selectedOptionStableSyncIds)
    {
        // Because ids are gathered into a set, a repeated id counts once toward a group's bounds.
        var selected = selectedOptionStableSyncIds.ToHashSet(StringComparer.Ordinal);
        // A group with no selected option must still meet its minimum, so a group with a minimum
        // above zero that is left empty fails.
        return product.OptionGroups.All(group =>
        {
            var selectedCount = group.Options.Count(option => selected.Contains(option.StableSyncId));
            return selectedCount >= group.MinimumSelections
                && selectedCount <= group.MaximumSelections;
        });
    }

    /// <summary>
    /// Rounds to two places with midpoints away from zero, so 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35.
    /// </summary>
    private static decimal RoundMoney(decimal value) =>
        decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Largest line total this materializer accepts.
    /// </summary>
    private const decimal MaxPersistedMoney = 999_999_999_999_999.99m;
}
