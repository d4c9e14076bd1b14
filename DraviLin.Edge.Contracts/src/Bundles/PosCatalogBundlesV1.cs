/*
 * Defines two immutable catalog payload records whose constructors check their input before
 * storing it. The catalog record caps each collection, rejects duplicate keys and checks
 * cross-references: products point to categories, while variants, option relations, menu items and
 * campaign rules point to products or categories. It then requires product option flags to agree
 * with the relations and stores every collection in a fixed sort order, so two inputs with the
 * same items give the same output. The payment-type record does the same caps, key check and
 * ordering for one list. Constructor parameter names match the properties, so JSON deserialization
 * binds through these checks.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Disallow makes deserialization fail on any JSON property that does not map to a member, instead
/// of dropping it silently.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCatalogDataV1
{
    /// <summary>
    /// Each cap is passed to MaterializeBounded with its argument name for the matching collection.
    /// </summary>
    public const int MaximumCategoryCount = 4_096;
    public const int MaximumProductCount = 20_000;
    public const int MaximumVariantCount = 40_000;
    public const int MaximumEffectiveOptionRelationCount = 20_000;
    public const int MaximumMenuCount = 4_096;
    public const int MaximumCampaignCount = 4_096;

    public PosCatalogDataV1(ImmutableArray<PosCatalogCategoryV1> categories,
        ImmutableArray<PosCatalogProductV1> products, ImmutableArray<PosCatalogVariantV1> variants,
        ImmutableArray<PosCatalogEffectiveOptionRelationV1> effectiveOptionRelations,
        ImmutableArray<PosCatalogMenuV1> menus, ImmutableArray<PosCatalogCampaignV1> campaigns,
        ImmutableArray<string>? quickNotes = null)
    {
        var cats = PosBundleContractGuardV1.MaterializeBounded(
            categories, MaximumCategoryCount, nameof(categories));
        var prods = PosBundleContractGuardV1.MaterializeBounded(products, MaximumProductCount, nameof(products));
        var vars = PosBundleContractGuardV1.MaterializeBounded(
            variants, MaximumVariantCount, nameof(variants));
        var relations = PosBundleContractGuardV1.MaterializeBounded(
            effectiveOptionRelations, MaximumEffectiveOptionRelationCount,
            nameof(effectiveOptionRelations));
        var menuList = PosBundleContractGuardV1.MaterializeBounded(menus, MaximumMenuCount, nameof(menus));
        var campList = PosBundleContractGuardV1.MaterializeBounded(campaigns, MaximumCampaignCount, nameof(campaigns));
        // Sync ids must be unique within each collection, but the same id may appear in two
        // different collections.
        PosBundleContractGuardV1.EnsureUnique(cats, static item => item.SyncId, nameof(categories));
        PosBundleContractGuardV1.EnsureUnique(prods, static item => item.SyncId, nameof(products));
        PosBundleContractGuardV1.EnsureUnique(vars, static item => item.SyncId, nameof(variants));
        PosBundleContractGuardV1.EnsureUnique(relations,
            static item => item.StableReadKey, nameof(effectiveOptionRelations));
        PosBundleContractGuardV1.EnsureUnique(relations,
            static item => item.ProductSyncId + '\u001F' + item.OptionGroupSyncId, nameof(effectiveOptionRelations));
        PosBundleContractGuardV1.EnsureUnique(menuList, static item => item.SyncId, nameof(menus));
        PosBundleContractGuardV1.EnsureUnique(campList, static item => item.SyncId, nameof(campaigns));
        // These sets use ordinal comparison, so a reference that differs from its target only in
        // letter case counts as missing.
        var categoryIds = cats.Select(static item => item.SyncId).ToHashSet(StringComparer.Ordinal);
        var productIds = prods.Select(static item => item.SyncId).ToHashSet(StringComparer.Ordinal);
        PosBundleContractGuardV1.EnsureReferencesExist(prods.Select(static item => item.CategorySyncId),
            categoryIds, nameof(products));
        PosBundleContractGuardV1.EnsureReferencesExist(vars.Select(static item => item.ProductSyncId),
            productIds, nameof(variants));
        PosBundleContractGuardV1.EnsureReferencesExist(relations.Select(static item => item.ProductSyncId),
            productIds, nameof(effectiveOptionRelations));
        var productIdsWithOptions = relations.Select(static item => item.ProductSyncId)
            .ToHashSet(StringComparer.Ordinal);
        // HasOptions must be true exactly when at least one relation names the product. A product
        // flagged false with a relation to it fails, and so does a product flagged true with no
        // relation.
        if (prods.Any(product => product.HasOptions != productIdsWithOptions.Contains(product.SyncId)))
        {
            throw new ArgumentException(
                "Product option flags must match effective option relations.",
                nameof(effectiveOptionRelations));
        }

        PosBundleContractGuardV1.EnsureReferencesExist(menuList.Select(static item => item.CategorySyncId),
            categoryIds, nameof(menus));
        PosBundleContractGuardV1.EnsureReferencesExist(menuList.SelectMany(
            static menu => menu.Items.Select(static item => item.ProductSyncId)), productIds, nameof(menus));
        // Only rules whose Kind is exactly "Product" or "Category" are resolved against ids. Rules
        // of any other kind are not checked here.
        PosBundleContractGuardV1.EnsureReferencesExist(campList.SelectMany(
            static campaign => campaign.Rules).Where(static rule => rule.Kind == "Product")
            .Select(static rule => rule.EntitySyncId), productIds, nameof(campaigns));
        PosBundleContractGuardV1.EnsureReferencesExist(campList.SelectMany(
            static campaign => campaign.Rules).Where(static rule => rule.Kind == "Category")
            .Select(static rule => rule.EntitySyncId), categoryIds, nameof(campaigns));
        // Unique SyncIds make the last tie-break decisive. For example, two categories with
        // DisplayOrder 1 and Name "Drinks" always sort by SyncId, whatever order they arrived in.
        Categories = [.. cats.OrderBy(static item => item.DisplayOrder)
            .ThenBy(static item => item.Name, StringComparer.Ordinal).ThenBy(static item => item.SyncId, StringComparer.Ordinal)];
        Products = [.. prods.OrderBy(static item => item.DisplayOrder)
            .ThenBy(static item => item.Name, StringComparer.Ordinal).ThenBy(static item => item.SyncId, StringComparer.Ordinal)];
        // Variants are grouped by owning product id instead of display order, then sorted by
        // variant name within each product.
        Variants = [.. vars.OrderBy(static item => item.ProductSyncId, StringComparer.Ordinal)
            .ThenBy(static item => item.VariantName, StringComparer.Ordinal).ThenBy(static item => item.SyncId, StringComparer.Ordinal)];
        // The StableReadKey tie-break can never decide, because the product and option-group pair
        // is already unique.
        EffectiveOptionRelations = [.. relations.OrderBy(static item => item.ProductSyncId, StringComparer.Ordinal)
            .ThenBy(static item => item.OptionGroupSyncId, StringComparer.Ordinal)
            .ThenBy(static item => item.StableReadKey, StringComparer.Ordinal)];
        Menus = [.. menuList.OrderBy(static item => item.DisplayOrder)
            .ThenBy(static item => item.Name, StringComparer.Ordinal).ThenBy(static item => item.SyncId, StringComparer.Ordinal)];
        // Campaigns sort by ascending Priority, so a lower number comes first.
        Campaigns = [.. campList.OrderBy(static item => item.Priority)
            .ThenBy(static item => item.Name, StringComparer.Ordinal).ThenBy(static item => item.SyncId, StringComparer.Ordinal)];
        // A null list stays null and is left out when written (see the property below). A supplied
        // list, even an empty one, goes through ValidateQuickNotes, so an absent list and an empty
        // list stay different.
        QuickNotes = quickNotes is null
            ? null
            : PosCatalogNoteChipsV1.ValidateQuickNotes(quickNotes.Value, nameof(quickNotes));
    }

    [JsonInclude]
    public ImmutableArray<PosCatalogCategoryV1> Categories { get; }

    [JsonInclude]
    public ImmutableArray<PosCatalogProductV1> Products { get; }

    [JsonInclude]
    public ImmutableArray<PosCatalogVariantV1> Variants { get; }

    [JsonInclude]
    public ImmutableArray<PosCatalogEffectiveOptionRelationV1> EffectiveOptionRelations { get; }

    [JsonInclude]
    public ImmutableArray<PosCatalogMenuV1> Menus { get; }

    [JsonInclude]
    public ImmutableArray<PosCatalogCampaignV1> Campaigns { get; }

    [JsonInclude]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImmutableArray<string>? QuickNotes { get; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCatalogPaymentTypesDataV1
{
    public const int MaximumPaymentTypeCount = 256;

    public PosCatalogPaymentTypesDataV1(ImmutableArray<PosCatalogPaymentTypeV1> items)
    {
        // The 256 cap and the SyncId uniqueness rule match the catalog record. Payment types carry
        // no references, so nothing else is checked.
        var materialized = PosBundleContractGuardV1.MaterializeBounded(
            items, MaximumPaymentTypeCount, nameof(items));
        PosBundleContractGuardV1.EnsureUnique(materialized, static item => item.SyncId, nameof(items));
        Items = [.. materialized.OrderBy(static item => item.DisplayOrder)
            .ThenBy(static item => item.Name, StringComparer.Ordinal).ThenBy(static item => item.SyncId, StringComparer.Ordinal)];
    }
    [JsonInclude] public ImmutableArray<PosCatalogPaymentTypeV1> Items { get; }
}
