/*
 * Defines the product catalogue entities: products with per-channel prices, stock and soft-delete
 * fields, their variants, option groups and options with extra prices, join rows that attach
 * groups to products, per-product option exclusions, per-sale-type prices, ingredient quantities
 * per option and display positions. Most navigations are marked JsonIgnore, so serialized entities
 * carry foreign key ids rather than nested objects. Data-annotation attributes set column lengths
 * and validation ranges, which apply only when DataAnnotations validation runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models;

/// <summary>
/// Keeps three sale prices, Price for table/POS plus TakeAwayPrice and DeliveryPrice, each
/// validated to 0..999999.99, and flags removal through IsDeleted and DeletedAt.
/// </summary>
public class Product : IEntity, ILocalFirstSyncEntity
{
    /// <summary>
    /// One value for SystemKind, kept as a constant so comparisons share a single literal.
    /// </summary>
    public const string DeliveryFeeSystemKind = "DeliveryFee";

    public Guid? SyncId { get; set; } = Guid.NewGuid();

    /// <summary>
    /// When validation fails the Turkish ErrorMessage is reported; EF Core also uses MaxLength(200)
    /// as the column length.
    /// </summary>
    [MaxLength(200, ErrorMessage = "Ürün adı en fazla 200 karakter olabilir.")]
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public bool ShowInSalesScreen { get; set; } = true;

    // Yazdırma Durumu
    public bool ShouldPrint { get; set; } = true;
    public bool ShowInQrMenu { get; set; } = true;

    // SKT Uyarı Günü (kaç gün önceden uyarılsın — ürün başına kişiselleştirilebilir)
    public int ExpiryAlertDays { get; set; } = 30;

    // Birim (Adet, Kilogram, Litre vb.)
    [MaxLength(20)]
    public string UnitOfMeasure { get; set; } = "Adet"; // Varsayılan birim
    
    /// <summary>
    /// These collections are left out of JSON, so serializing a product does not pull in order
    /// lines, option-group links, recipes or variants.
    /// </summary>
    [JsonIgnore]
    public virtual ICollection<OrderItem> OrderItems { get; set; } = new List<OrderItem>();
    [JsonIgnore]
    public virtual ICollection<ProductToOptionGroup> ProductToOptionGroups { get; set; } = new List<ProductToOptionGroup>();
    [JsonIgnore]
    public virtual ICollection<Recipe> Recipes { get; set; } = new List<Recipe>();
    [JsonIgnore]
    public virtual ICollection<ProductVariant> ProductVariants { get; set; } = new List<ProductVariant>();
    public int Id { get; set; }

    /// <summary>
    /// [Timestamp] makes EF Core treat xmin as a concurrency token: an update sent with a stale
    /// value matches no row and SaveChanges throws DbUpdateConcurrencyException.
    /// </summary>
    [Timestamp]
    public uint xmin { get; set; }

    [MaxLength(1000, ErrorMessage = "Açıklama en fazla 1000 karakter olabilir.")]
    public string? Description { get; set; }
    /// <summary>
    /// RangeAttribute with double bounds converts the decimal before comparing, so 0 and 999999.99
    /// pass while 1000000 fails.
    /// </summary>
    [Range(0, 999999.99, ErrorMessage = "Fiyat 0 ile 999.999,99 arasında olmalıdır.")]
    public decimal Price { get; set; } // Masada/POS'ta
    public string? ImageUrl { get; set; }
    public int? ImageLibraryAssetId { get; set; }
    public string? ImageSource { get; set; }
    public DateTime? ImageAutoAssignedAt { get; set; }
    [JsonIgnore]
    public virtual Category Category { get; set; }
    public int CategoryId { get; set; }
    public int DisplayOrder { get; set; }
    public decimal StockQuantity { get; set; }
    public decimal MinStockAlert { get; set; }
    public int BusinessId { get; set; }
    public Guid? BatchId { get; set; }

    [JsonIgnore]
    public virtual Business Business { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public bool IsFavorite { get; set; } // POS'ta ilk sütunda gösterilmek için
    [Range(0, 999999.99, ErrorMessage = "Gel-Al fiyatı 0 ile 999.999,99 arasında olmalıdır.")]
    public decimal TakeAwayPrice { get; set; } // Gel-Al
    [Range(0, 999999.99, ErrorMessage = "Paket fiyatı 0 ile 999.999,99 arasında olmalıdır.")]
    public decimal DeliveryPrice { get; set; } // Paket/Kurye

    /// <summary>
    /// Unlike the collections above, PriceVariants has no JsonIgnore and is serialized with the
    /// product; it may be null or empty.
    /// </summary>
    public List<ProductPricing>? PriceVariants { get; set; }
    public bool HasRecipe { get; set; }
    public bool IsIngredient { get; set; }
    public bool StockTrackingEnabled { get; set; }
    public bool IsExplicitlySoldOut { get; set; }
    public string? SystemKind { get; set; }
    public int? Calories { get; set; }
    [MaxLength(4000)]
    public string? MenuIngredients { get; set; }
    [MaxLength(200)]
    public string? ServingInfo { get; set; }
    /// <summary>
    /// Stored as raw JSON text; nothing in this class parses or checks it.
    /// </summary>
    public string? Allergens { get; set; } // JSON string listesi ["Gluten", "Süt"]
    public bool? ContainsAlcoholIngredient { get; set; }
    public bool? ContainsPorkDerivedIngredient { get; set; }
    public int? PreparationTimeMinutes { get; set; }
    public string? Tags { get; set; } // JSON string listesi
    public string? Translations { get; set; } // JSON string (ProductTranslation listesi)

    [MaxLength(100)]
    public string? Barcode { get; set; }

    /// <summary>
    /// Null passes because RangeAttribute treats null as valid; only non-null rates outside 0..100,
    /// such as 120, fail.
    /// </summary>
    [Range(0, 100, ErrorMessage = "KDV oranı 0 ile 100 arasında olmalıdır.")]
    public decimal? TaxPercentage { get; set; }

    [Range(0, 999999.99, ErrorMessage = "Maliyet fiyatı 0 ile 999.999,99 arasında olmalıdır.")]
    public decimal? CostPrice { get; set; }

    public bool HasVariants { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public int? InventoryUnitId { get; set; }

    [JsonIgnore]
    public virtual ImageLibraryAsset? ImageLibraryAsset { get; set; }
    [JsonIgnore]
    public virtual Unit? InventoryUnit { get; set; }
    /// <summary>
    /// NotMapped keeps these two out of the database; they are still serialized, so any value must
    /// be set in memory after loading.
    /// </summary>
    [NotMapped]
    public decimal? VirtualStockQuantity { get; set; }
    [NotMapped]
    public bool HasOptions { get; set; } // UI'de maliyet ve diğer bilgileri korumak için
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }
}

/// <summary>
/// A variant belongs to one product and business and carries its own SKU, barcode, JSON attributes,
/// optional price and cost, stock counters and sold-out flag.
/// </summary>
public class ProductVariant : IEntity, ILocalFirstSyncEntity
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public int BusinessId { get; set; }

    public Guid? SyncId { get; set; } = Guid.NewGuid();

    [Required]
    [MaxLength(200)]
    public string VariantName { get; set; } = string.Empty; // "Kırmızı", "Mavi", "S Beden", "Black", "Red"

    [MaxLength(100)]
    public string? SKU { get; set; } // Stock Keeping Unit - Satıcının kendi stok kodu

    [MaxLength(100)]
    public string? Barcode { get; set; } // GTIN/Barkod numarası

    public string? Attributes { get; set; } // JSON: String dictionary "Color": "Black", "Endianness": "Big"

    /// <summary>
    /// Varyantın süreble satılmayacak izole fiyatı; null ise ana ürün fiyatı kullanılır.
    /// </summary>
    [Range(0, 999999.99)]
    public decimal? Price { get; set; }

    /// <summary>
    /// Same 0..999999.99 range as the product cost; null passes validation.
    /// </summary>
    [Range(0, 999999.99)]
    public decimal? CostPrice { get; set; }

    /// <summary>
    /// Stored separately from Product.StockQuantity.
    /// </summary>
    public decimal StockQuantity { get; set; }

    public decimal MinStockAlert { get; set; }

    public int? InventoryUnitId { get; set; }

    /// <summary>
    /// Boyut/renk varyantları null/true olmalı; paket ve menü seçenekleri false ile ayrı izlenir.
    /// Legacy false/default satırlar envanteri etkilememek için ürüne geri bağlanmaz.
    /// </summary>
    public bool? UsesProductStock { get; set; }
    /// <summary>
    /// Sold-out flag per variant, independent of the product's own IsExplicitlySoldOut.
    /// </summary>
    public bool IsExplicitlySoldOut { get; set; }

    public string? ImageUrl { get; set; }

    public bool IsActive { get; set; } = true;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? UpdatedAt { get; set; }

    [JsonIgnore]
    public virtual Product Product { get; set; } = null!;

    [JsonIgnore]
    public virtual Business Business { get; set; } = null!;

    [JsonIgnore]
    public virtual Unit? InventoryUnit { get; set; }
}

/// <summary>
/// Groups are defined per business and attached to products through ProductToOptionGroup rows;
/// Options and those links are excluded from JSON.
/// </summary>
public class ProductOptionGroup : ILocalFirstSyncEntity
{
    public Guid? SyncId { get; set; } = Guid.NewGuid();

    public string Title { get; set; } = string.Empty; // Grup 1, beden, boyut  ...
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Defaults to true, so a new group allows several options unless set otherwise; a per-product
    /// cap is held in ProductToOptionGroup.MaxSelections.
    /// </summary>
    public bool AllowsMultipleSelection { get; set; } = true;

    [JsonIgnore]
    public virtual ICollection<ProductOption> Options { get; set; } = new List<ProductOption>();
    
    [JsonIgnore]
    public virtual ICollection<ProductToOptionGroup> ProductToOptionGroups { get; set; } = new List<ProductToOptionGroup>();
    public int Id { get; set; }
    public bool IsCommon { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? UpdatedAt { get; set; }
    
    public int BusinessId { get; set; }

    [JsonIgnore]
    public virtual Business Business { get; set; } = null!;
}

/// <summary>
/// An option belongs to one group through GroupId and carries ExtraPrice, which defaults to 0.
/// </summary>
public class ProductOption : ILocalFirstSyncEntity
{
    public Guid? SyncId { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;  //   --0,5, --Bardak Su, iceberg bardak , bitter 200 ml
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public bool IsActive { get; set; } = true;

    [JsonIgnore]
    public virtual ICollection<OrderItemOption> OrderItemOptions { get; set; } = new List<OrderItemOption>();
    public int Id { get; set; }
    public int GroupId { get; set; }
    // Bu seçeneğin ekstra ücreti
    public decimal ExtraPrice { get; set; } = 0;
    public int DisplayOrder { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public bool IsExplicitlySoldOut { get; set; } = false;
    /// <summary>
    /// When set, ties the option to one product through ProductSpecificProduct; null leaves it
    /// unbound.
    /// </summary>
    public int? ProductSpecificProductId { get; set; }
    public bool IsDeleted { get; set; }
    public string? Translations { get; set; } // JSON string

    // --- TENANT ---
    public int BusinessId { get; set; }

    [JsonIgnore]
    public virtual Business Business { get; set; } = null!;

    [JsonIgnore]
    public virtual ProductOptionGroup Group { get; set; } = null!;
    [JsonIgnore]
    public virtual Product? ProductSpecificProduct { get; set; }
}

/// <summary>
/// Links one option to a quantity of an ingredient in a given unit. It implements none of the sync
/// interfaces the other classes use, and IsActive has no initialiser, so a new instance starts
/// inactive.
/// </summary>
public sealed class ProductOptionInventoryComponent
{
    public int Id { get; set; }
    public Guid SyncId { get; set; }
    public int BusinessId { get; set; }
    public int ProductOptionId { get; set; }
    public int IngredientId { get; set; }
    public int UnitId { get; set; }
    /// <summary>
    /// Quantity is read in the unit identified by UnitId.
    /// </summary>
    public decimal Quantity { get; set; }
    public long Revision { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    public ProductOption? ProductOption { get; set; }
    public Ingredient? Ingredient { get; set; }
    public Unit? Unit { get; set; }
}

/// <summary>
/// Join row between a product and an option group; IsRequired and MaxSelections live here, so the
/// same group can be required for one product and optional for another.
/// </summary>
public class ProductToOptionGroup
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public int OptionGroupId { get; set; }
    public bool IsRequired { get; set; }
    /// <summary>
    /// Null means no cap is stored for this assignment.
    /// </summary>
    public int? MaxSelections { get; set; }  //birden fazla grup atandığında özel hepsini seç hepsi zorunlu opsiyonlar olacak
    public DateTime? UpdatedAt { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public int BusinessId { get; set; }

    [JsonIgnore]
    public virtual Business Business { get; set; } = null!;
    [JsonIgnore]
    public virtual Product Product { get; set; }
    [JsonIgnore]
    public virtual ProductOptionGroup OptionGroup { get; set; }
}

/// <summary>
/// Belirli bir temel ürüne özel opsiyon yasakları. Menü şablonundaki opsiyon
/// grupları oluşturulduktan sonra yeniden düzenlenebilir; sonuçlar aynı sync
/// değişikliğinde client ve sunuculara taşınır.
/// </summary>
public class ProductOptionExclusion
{
    /// <summary>
    /// Each row forbids one option on one product; OptionGroupId is stored on the row beside the
    /// option's own GroupId.
    /// </summary>
    public int Id { get; set; }
    public int BusinessId { get; set; }
    public int ProductId { get; set; }
    public int OptionGroupId { get; set; }
    public int ProductOptionId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [JsonIgnore] public virtual Business Business { get; set; } = null!;
    [JsonIgnore] public virtual Product Product { get; set; } = null!;
    [JsonIgnore] public virtual ProductOptionGroup OptionGroup { get; set; } = null!;
    [JsonIgnore] public virtual ProductOption ProductOption { get; set; } = null!;
}

/// <summary>
/// One price per SaleType for a product, the row type listed by Product.PriceVariants.
/// </summary>
public class ProductPricing
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public SaleType SaleType { get; set; }
    public decimal Price { get; set; }
    public Product Product { get; set; }
}

/// <summary>
/// Has no Id of its own; each row pairs a business with a product and a Position.
/// </summary>
public class ProductDisplayOrder
{
    public int BusinessId { get; set; }
    public Business Business { get; set; }

    public int ProductId { get; set; }
    public Product Product { get; set; }

    // Menüde nerede görüneceği
    // 0 = "Tüm Ürünler" dizisindeki sırası
    // 1, 2, 3... = Market modundaki kategorilerin içindeki sırası
    public int Position { get; set; }
}
