/*
 * Parses and validates a POS catalog bundle payload, and defines immutable menu and menu-item
 * records that check their own arguments. ParseAndValidate first enforces a byte cap. It then
 * hands the bytes to PosBundlePayloadParserV1 with selectors for the payload's Scope fields and a
 * callback that inspects the raw JSON shape. That callback only looks at the catalog and
 * paymentTypes sections whose state is "available", and it requires listed keys on every array
 * element. PosCatalogMenuV1 validates its fields through PosBundleContractGuardV1, checks that
 * items sharing a choice group agree with each other, and stores the items in a deterministic
 * order.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

public static class PosCatalogPayloadV1Validator
{
    /// <summary>
    /// 4 × 1024 × 1024 bytes; the bound is inclusive.
    /// </summary>
    private const int MaximumCanonicalPayloadBytes = 4_194_304;

    /// <summary>
    /// The size check runs before any JSON is parsed, so oversized input is rejected without being
    /// read; the expected scope values travel to the shared parser next to selectors that read the
    /// matching payload.Scope members.
    /// </summary>
    public static PosCatalogPayloadV1 ParseAndValidate(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int expectedBusinessId,
        string expectedUserScopeSha256,
        int expectedRoleVersion)
    {
        EnsureCanonicalPayloadSize(canonicalUtf8Json.Length);

        return PosBundlePayloadParserV1.ParseAndValidate<PosCatalogPayloadV1>(
            canonicalUtf8Json,
            expectedBusinessId,
            expectedUserScopeSha256,
            expectedRoleVersion,
            static payload => payload.Scope.BusinessId,
            static payload => payload.Scope.UserScopeSha256,
            static payload => payload.Scope.RoleVersion,
            ValidateRequiredCatalogShape);
    }

    /// <summary>
    /// Accepts 0 through 4,194,304: 4,194,304 passes, while 4,194,305 or any negative value throws,
    /// so a length can be checked on its own before any bytes are handed over.
    /// </summary>
    public static void EnsureCanonicalPayloadSize(int canonicalPayloadBytes)
    {
        if (canonicalPayloadBytes < 0 ||
            canonicalPayloadBytes > MaximumCanonicalPayloadBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(canonicalPayloadBytes),
                "The canonical POS catalog payload exceeds its byte bound.");
        }
    }

    /// <summary>
    /// A section that is absent, is not an object, or has a state other than "available" is skipped
    /// without inspection; for example, a catalog whose state is "unavailable" passes unchecked.
    /// </summary>
    private static void ValidateRequiredCatalogShape(JsonElement root)
    {
        if (TryGetAvailableSectionData(root, "catalog", out var catalog))
        {
            // Only key presence is tested, not value types, so an explicit JSON null satisfies a
            // required field.
            RequireArrayFields(catalog, "categories", "description", "color", "iconName", "imageUrl", "translations");
            RequireArrayFields(catalog, "products", "takeAwayPrice", "deliveryPrice", "virtualStockQuantity", "stockTrackingEnabled", "hasRecipe", "hasOptions", "hasVariants", "unitOfMeasure", "isIngredient", "showInQrMenu");
            RequireArrayFields(catalog, "variants", "price", "sku", "barcode", "attributes", "stockQuantity", "minStockAlert", "imageUrl");
            RequireArrayFields(catalog, "menus", "coverImageUrl");
            RequireArrayFields(catalog, "campaigns", "evaluationMode", "startAtUtc", "endAtUtc", "validIsoWeekDays", "validFromTime", "validToTime", "usageLimit", "usageCount", "usageLimitPerCustomer", "autoApply");
        }

        if (TryGetAvailableSectionData(root, "paymentTypes", out var paymentTypes))
        {
            // Payment type items need only the cash-equivalence key; other sections of the root
            // are never examined here.
            RequireArrayFields(paymentTypes, "items", "isCashEquivalent");
        }
    }

    /// <summary>
    /// A missing or non-array property returns silently and an empty array passes. An element that
    /// is not an object fails on the first required field, and the thrown JsonException names the
    /// first field found missing.
    /// </summary>
    private static void RequireArrayFields(
        JsonElement parent,
        string arrayPropertyName,
        params string[] requiredFields)
    {
        if (!parent.TryGetProperty(arrayPropertyName, out var array) ||
            array.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var item in array.EnumerateArray())
        {
            foreach (var requiredField in requiredFields)
            {
                if (item.ValueKind != JsonValueKind.Object ||
                    !item.TryGetProperty(requiredField, out _))
                {
                    throw new JsonException(
                        $"The POS catalog payload is missing required '{requiredField}' data.");
                }
            }
        }
    }

    /// <summary>
    /// data is reset first so the out value is defined on every false path. The state comparison is
    /// ordinal and case-sensitive, so "Available" does not count as available.
    /// </summary>
    private static bool TryGetAvailableSectionData(
        JsonElement root,
        string propertyName,
        out JsonElement data)
    {
        data = default;

        return root.TryGetProperty(propertyName, out var section) &&
               section.ValueKind == JsonValueKind.Object &&
               section.TryGetProperty("state", out var state) &&
               state.ValueKind == JsonValueKind.String &&
               state.GetString() == "available" &&
               section.TryGetProperty("data", out data) &&
               data.ValueKind == JsonValueKind.Object;
    }
}

/// <summary>
/// Disallow makes deserialization fail when the JSON carries a property this record does not map.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCatalogMenuV1
{
    /// <summary>
    /// Public, unlike the other limits, so code outside the record can see the item cap.
    /// </summary>
    public const int MaximumItemCount = 512;
    private const int MaximumNameUtf8Bytes = 200;
    private const int MaximumDescriptionUtf8Bytes = 2_000;
    private const int MaximumCoverImageUrlUtf8Bytes = 2_048;
    private const decimal MaximumMoney = 999_999_999.99m;

    /// <summary>
    /// Each string goes through a guard helper with its own UTF-8 byte cap; DisplayOrder and
    /// IsActive are stored without any check.
    /// </summary>
    public PosCatalogMenuV1(
        string syncId,
        string categorySyncId,
        string name,
        string description,
        string coverImageUrl,
        decimal price,
        int displayOrder,
        bool isActive,
        ImmutableArray<PosCatalogMenuItemV1> items)
    {
        SyncId = PosBundleContractGuardV1.NormalizeSyncId(syncId, nameof(syncId));
        CategorySyncId = PosBundleContractGuardV1.NormalizeOptionalSyncId(
            categorySyncId,
            nameof(categorySyncId));
        Name = PosBundleContractGuardV1.ValidateRequiredText(
            name,
            MaximumNameUtf8Bytes,
            nameof(name));
        Description = PosBundleContractGuardV1.ValidateOptionalText(
            description,
            MaximumDescriptionUtf8Bytes,
            nameof(description));
        CoverImageUrl = PosBundleContractGuardV1.ValidateOptionalText(
            coverImageUrl,
            MaximumCoverImageUrlUtf8Bytes,
            nameof(coverImageUrl));
        Price = PosBundleContractGuardV1.ValidateNonNegative(
            price,
            MaximumMoney,
            nameof(price));
        DisplayOrder = displayOrder;
        IsActive = isActive;

        // The items are bounded to 512 before the uniqueness and choice-group checks, so those
        // checks only ever run on the capped copy.
        var materializedItems = PosBundleContractGuardV1.MaterializeBounded(
            items,
            MaximumItemCount,
            nameof(items));

        PosBundleContractGuardV1.EnsureUnique(materializedItems, item => item.SyncId, nameof(items));
        // Items without a ChoiceGroupId are left out of the grouping; the item constructor keeps
        // the id null for every Included item, so only Choice items are grouped.
        foreach (var choiceGroup in materializedItems.Where(static item => item.ChoiceGroupId is not null)
                                                    .GroupBy(static item => item.ChoiceGroupId!.Value))
        {
            // Every item in one group must repeat the same selection limit; a mix of limits 1 and
            // 2 throws.
            if (choiceGroup.Select(static item => item.ChoiceGroupMaxSelections).Distinct().Count() != 1)
            {
                throw new ArgumentException(
                    "Choice group selection limits must be consistent.",
                    nameof(items));
            }

            if (choiceGroup.Select(static item => item.ChoiceGroupName)
                .Distinct(StringComparer.Ordinal)
                .Count() != 1)
            {
                throw new ArgumentException(
                    "Choice group names must be consistent.",
                    nameof(items));
            }

            // First() stands for the whole group because the limits were just shown to be equal.
            // Example: quantities 1 and 2 sum to 3, so a limit of 3 passes and a limit of 4
            // throws.
            if (choiceGroup.First().ChoiceGroupMaxSelections >
                choiceGroup.Sum(static item => item.Quantity))
            {
                throw new ArgumentException(
                    "Choice group selection limit exceeds available quantity.",
                    nameof(items));
            }
        }

        // SyncIds were made unique above, so ordering by SortOrder and then by ordinal SyncId is
        // total. Items "b" and "a" that both have SortOrder 1 come out as "a", "b" whatever their
        // input order.
        Items = materializedItems
            .OrderBy(static item => item.SortOrder)
            .ThenBy(static item => item.SyncId, StringComparer.Ordinal)
            .ToImmutableArray();
    }

    public string SyncId { get; }

    public string? CategorySyncId { get; }

    public string Name { get; }

    public string Description { get; }

    public string CoverImageUrl { get; }

    public decimal Price { get; }

    public int DisplayOrder { get; }

    public bool IsActive { get; }

    [JsonInclude]
    public ImmutableArray<PosCatalogMenuItemV1> Items { get; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCatalogMenuItemV1
{
    private const int MaximumQuantity = 10_000;
    private const int MaximumChoiceCount = 100;
    private const int MaximumChoiceGroupNameUtf8Bytes = 100;
    private const decimal MaximumMoney = 999_999_999.99m;
    /// <summary>
    /// Matching is ordinal, so "choice" or "included" in any other casing is rejected.
    /// </summary>
    private static readonly IReadOnlySet<string> SelectionTypes = new HashSet<string>(
        ["Included", "Choice"],
        StringComparer.Ordinal);

    public PosCatalogMenuItemV1(
        string syncId,
        string productSyncId,
        int quantity,
        decimal? overridePrice,
        string selectionType,
        int sortOrder,
        int? choiceGroupId = null,
        string? choiceGroupName = null,
        bool isDefaultChoice = false,
        int choiceGroupMaxSelections = 1)
    {
        // Quantity must lie between 1 and 10,000, and it is checked before any other argument.
        if (quantity <= 0 || quantity > MaximumQuantity)
        {
            throw new ArgumentOutOfRangeException(
                nameof(quantity),
                "Menu item quantity must be positive and bounded.");
        }

        SyncId = PosBundleContractGuardV1.NormalizeSyncId(syncId, nameof(syncId));
        ProductSyncId = PosBundleContractGuardV1.NormalizeSyncId(productSyncId, nameof(productSyncId));
        Quantity = quantity;
        OverridePrice = overridePrice is null
            ? null
            : PosBundleContractGuardV1.ValidateNonNegative(
                overridePrice.Value,
                MaximumMoney,
                nameof(overridePrice));
        // SelectionType holds the value returned by the guard, and the branch below compares that
        // stored value rather than the raw argument.
        SelectionType = PosBundleContractGuardV1.ValidateAllowlistedValue(
            selectionType,
            SelectionTypes,
            20,
            nameof(selectionType));

        if (SelectionType == "Choice")
        {
            // A group id of zero or a negative id is rejected along with a missing one.
            if (choiceGroupId is null || choiceGroupId.Value <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(choiceGroupId),
                    "Choice menu items require a positive group id.");
            }

            // The default of 1 satisfies this range, so a single-choice group needs no explicit
            // limit.
            if (choiceGroupMaxSelections is < 1 or > MaximumChoiceCount)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(choiceGroupMaxSelections),
                    $"Choice group selection limit must be within [1, {MaximumChoiceCount}].");
            }

            // Only Choice items require a group name; IsDefaultChoice is accepted either way.
            ChoiceGroupName = PosBundleContractGuardV1.ValidateRequiredText(
                choiceGroupName,
                MaximumChoiceGroupNameUtf8Bytes,
                nameof(choiceGroupName));
        }
        else if (choiceGroupId is not null ||
                 choiceGroupName is not null ||
                 isDefaultChoice ||
                 choiceGroupMaxSelections != 1)
        {
            throw new ArgumentException(
                "Included menu items cannot carry choice group metadata.",
                nameof(choiceGroupId));
        }
        else
        {
            ChoiceGroupName = null;
        }

        // For Included items these assignments store null, false and 1, the values the menu's
        // grouping relies on to exclude them.
        ChoiceGroupId = choiceGroupId;
        IsDefaultChoice = isDefaultChoice;
        ChoiceGroupMaxSelections = choiceGroupMaxSelections;
        SortOrder = sortOrder;
    }

    public string SyncId { get; }

    public string ProductSyncId { get; }

    public int Quantity { get; }

    public decimal? OverridePrice { get; }

    public string SelectionType { get; }

    public int? ChoiceGroupId { get; }

    public string? ChoiceGroupName { get; }

    public bool IsDefaultChoice { get; }

    public int ChoiceGroupMaxSelections { get; }

    public int SortOrder { get; }
}
