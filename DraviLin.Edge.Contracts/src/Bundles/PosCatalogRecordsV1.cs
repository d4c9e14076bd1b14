/*
 * Two immutable records for the v1 POS catalog bundle check every argument in their constructors,
 * so any instance that exists already meets the v1 bounds. Each constructor sends sync ids to
 * NormalizeSyncId, text to required or optional UTF-8 byte limits, and money or stock to
 * ValidateNonNegative. The explicit checks shown throw ArgumentOutOfRangeException or
 * ArgumentException on the first bad field. A variant points to its product through ProductSyncId,
 * and a product points to its category through CategorySyncId.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Disallow makes JSON deserialization fail on any property that does not map to this record,
/// instead of dropping it without notice.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCatalogVariantV1
{
    private const int MaximumVariantNameUtf8Bytes = 200;
    private const int MaximumCodeUtf8Bytes = 100;
    private const int MaximumAttributesUtf8Bytes = 2_000;
    private const int MaximumImageUrlUtf8Bytes = 2_048;
    /// <summary>
    /// The variant money cap is 999,999.99, three digits lower than the product cap of
    /// 999,999,999.99. A variant price of 1,000,000 is rejected even though a product could carry
    /// it.
    /// </summary>
    private const decimal MaximumMoney = 999_999.99m;
    private const decimal MaximumStock = 999_999_999.99m;

    /// <summary>
    /// This is the only public constructor, so System.Text.Json binds JSON properties to these
    /// parameters by name. The same validation therefore runs on deserialization.
    /// </summary>
    public PosCatalogVariantV1(
        string syncId,
        string productSyncId,
        string variantName,
        decimal? price,
        string? sku,
        string? barcode,
        string? attributes,
        decimal stockQuantity,
        decimal minStockAlert,
        bool isActive,
        string? imageUrl)
    {
        // The stored id is whatever NormalizeSyncId returns, so compare against SyncId rather than
        // the raw argument.
        SyncId = PosBundleContractGuardV1.NormalizeSyncId(syncId, nameof(syncId));
        ProductSyncId = PosBundleContractGuardV1.NormalizeSyncId(productSyncId, nameof(productSyncId));
        VariantName = PosBundleContractGuardV1.ValidateRequiredText(
            variantName,
            MaximumVariantNameUtf8Bytes,
            nameof(variantName));
        // A null price is stored as null and skips validation. Only a supplied value is checked
        // against zero and MaximumMoney.
        Price = price is null
            ? null
            : PosBundleContractGuardV1.ValidateNonNegative(price.Value, MaximumMoney, nameof(price));
        SKU = PosBundleContractGuardV1.ValidateOptionalText(sku, MaximumCodeUtf8Bytes, nameof(sku));
        Barcode = PosBundleContractGuardV1.ValidateOptionalText(barcode, MaximumCodeUtf8Bytes, nameof(barcode));
        Attributes = PosBundleContractGuardV1.ValidateOptionalText(
            attributes,
            MaximumAttributesUtf8Bytes,
            nameof(attributes));
        // Stock may be negative, within a symmetric bound. For example, -5 is accepted, while
        // 1,000,000,000 or -1,000,000,000 throws.
        if (stockQuantity < -999_999_999.99m || stockQuantity > MaximumStock)
        {
            throw new ArgumentOutOfRangeException(
                nameof(stockQuantity),
                "Variant stock is outside the v1 bound.");
        }

        StockQuantity = stockQuantity;
        // Unlike StockQuantity, the alert threshold goes through ValidateNonNegative, using the
        // same ceiling as stock.
        MinStockAlert = PosBundleContractGuardV1.ValidateNonNegative(
            minStockAlert,
            MaximumStock,
            nameof(minStockAlert));
        IsActive = isActive;
        ImageUrl = PosBundleContractGuardV1.ValidateOptionalText(
            imageUrl,
            MaximumImageUrlUtf8Bytes,
            nameof(imageUrl));
    }

    /// <summary>
    /// The properties are get-only, so values can only come through the validating constructor.
    /// </summary>
    public string SyncId { get; }
    public string ProductSyncId { get; }
    public string VariantName { get; }
    public decimal? Price { get; }
    public string? SKU { get; }
    public string? Barcode { get; }
    public string? Attributes { get; }
    public decimal StockQuantity { get; }
    public decimal MinStockAlert { get; }
    public bool IsActive { get; }
    public string? ImageUrl { get; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCatalogProductV1
{
    public const int MaximumNameUtf8Bytes = 200;
    /// <summary>
    /// These two limits are passed to PosCatalogNoteChipsV1.ValidateList when removable ingredients
    /// are supplied.
    /// </summary>
    public const int MaximumRemovableIngredientCount = 16;
    public const int MaximumRemovableIngredientUtf8Bytes = 100;
    /// <summary>
    /// This is the only non-null SystemKind the constructor accepts.
    /// </summary>
    public const string DeliveryFeeSystemKind = "DeliveryFee";

    private const int MaximumDescriptionUtf8Bytes = 2_000;
    private const int MaximumBarcodeUtf8Bytes = 100;
    private const int MaximumImageUrlUtf8Bytes = 2_048;
    private const int MaximumUnitOfMeasureUtf8Bytes = 20;
    private const decimal MaximumMoney = 999_999_999.99m;
    private const decimal MaximumStock = 999_999_999.99m;

    public PosCatalogProductV1(
        string syncId,
        string categorySyncId,
        string name,
        string description,
        decimal basePrice,
        decimal taxRate,
        int displayOrder,
        bool isActive,
        bool isFavorite,
        string? barcode,
        string? imageUrl,
        decimal takeAwayPrice,
        decimal deliveryPrice,
        decimal? virtualStockQuantity,
        bool stockTrackingEnabled,
        bool hasRecipe,
        bool hasOptions,
        bool hasVariants,
        string unitOfMeasure,
        bool isIngredient,
        bool showInQrMenu,
        ImmutableArray<string>? removableIngredients = null,
        string? systemKind = null)
    {
        SyncId = PosBundleContractGuardV1.NormalizeSyncId(syncId, nameof(syncId));
        CategorySyncId = PosBundleContractGuardV1.NormalizeSyncId(categorySyncId, nameof(categorySyncId));
        Name = PosBundleContractGuardV1.ValidateRequiredText(name, MaximumNameUtf8Bytes, nameof(name));
        Description = PosBundleContractGuardV1.ValidateOptionalText(
            description,
            MaximumDescriptionUtf8Bytes,
            nameof(description));
        BasePrice = PosBundleContractGuardV1.ValidateNonNegative(basePrice, MaximumMoney, nameof(basePrice));
        // The tax rate is bounded by 100m instead of the money cap.
        TaxRate = PosBundleContractGuardV1.ValidateNonNegative(taxRate, 100m, nameof(taxRate));
        // DisplayOrder is not checked, so any int, including a negative one, is stored.
        DisplayOrder = displayOrder;
        IsActive = isActive;
        IsFavorite = isFavorite;
        Barcode = PosBundleContractGuardV1.ValidateOptionalText(barcode, MaximumBarcodeUtf8Bytes, nameof(barcode));
        ImageUrl = PosBundleContractGuardV1.ValidateOptionalText(
            imageUrl,
            MaximumImageUrlUtf8Bytes,
            nameof(imageUrl));
        TakeAwayPrice = PosBundleContractGuardV1.ValidateNonNegative(
            takeAwayPrice,
            MaximumMoney,
            nameof(takeAwayPrice));
        DeliveryPrice = PosBundleContractGuardV1.ValidateNonNegative(
            deliveryPrice,
            MaximumMoney,
            nameof(deliveryPrice));
        // A null value matches neither relational pattern and passes unchanged. A value such as
        // 1,000,000,000 matches the second pattern and throws.
        if (virtualStockQuantity is < -MaximumStock or > MaximumStock)
        {
            throw new ArgumentOutOfRangeException(
                nameof(virtualStockQuantity),
                "Effective product stock is outside the v1 bound.");
        }

        VirtualStockQuantity = virtualStockQuantity;
        StockTrackingEnabled = stockTrackingEnabled;
        HasRecipe = hasRecipe;
        HasOptions = hasOptions;
        HasVariants = hasVariants;
        UnitOfMeasure = PosBundleContractGuardV1.ValidateRequiredText(
            unitOfMeasure,
            MaximumUnitOfMeasureUtf8Bytes,
            nameof(unitOfMeasure));
        IsIngredient = isIngredient;
        ShowInQrMenu = showInQrMenu;
        // A null list stays null and is left out of the JSON. A supplied array, even an empty one,
        // goes through ValidateList with at most 16 entries of 100 UTF-8 bytes each.
        RemovableIngredients = removableIngredients is null
            ? null
            : PosCatalogNoteChipsV1.ValidateList(
                removableIngredients.Value,
                MaximumRemovableIngredientCount,
                MaximumRemovableIngredientUtf8Bytes,
                nameof(removableIngredients));
        // The constant pattern compares strings by exact ordinal equality. For example,
        // "DeliveryFee" is accepted, while "deliveryfee" or an empty string throws
        // ArgumentException.
        SystemKind = systemKind switch
        {
            null => null,
            DeliveryFeeSystemKind => DeliveryFeeSystemKind,
            _ => throw new ArgumentException(
                "The catalog product's system kind is unsupported.",
                nameof(systemKind)),
        };
    }

    public string SyncId { get; }
    public string CategorySyncId { get; }
    public string Name { get; }
    public string? Description { get; }
    public decimal BasePrice { get; }
    public decimal TaxRate { get; }
    public int DisplayOrder { get; }
    public bool IsActive { get; }
    public bool IsFavorite { get; }
    public string? Barcode { get; }
    public string? ImageUrl { get; }
    public decimal TakeAwayPrice { get; }
    public decimal DeliveryPrice { get; }
    public decimal? VirtualStockQuantity { get; }
    public bool StockTrackingEnabled { get; }
    public bool HasRecipe { get; }
    public bool HasOptions { get; }
    public bool HasVariants { get; }
    public string UnitOfMeasure { get; }
    public bool IsIngredient { get; }
    public bool ShowInQrMenu { get; }

    /// <summary>
    /// WhenWritingNull drops this property from serialized output when it is null. On reading, an
    /// absent property reaches the constructor as its null default.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImmutableArray<string>? RemovableIngredients { get; }

    /// <summary>
    /// As with RemovableIngredients, a null SystemKind is not written, so an ordinary product
    /// serializes without this key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SystemKind { get; }
}
