using System.ComponentModel.DataAnnotations;
using DraviLin.Shared.Enums;

namespace DraviLin.Shared.DTOs;

/// <summary>
/// Partial update of business settings; each property is optional.
/// </summary>
public class UpdateBusinessDto
{
    /// <summary>
    /// Every setting is nullable so a null can mean "leave unchanged"; only supplied values are
    /// checked against these length limits.
    /// </summary>
    [MaxLength(200)]
    public string? Name { get; set; }

    [MaxLength(500)]
    public string? Address { get; set; }
    [MaxLength(20)]
    public string? PhoneNumber { get; set; }

    [MaxLength(100)]
    [EmailAddress]
    public string? Email { get; set; }

    [MaxLength(20)]
    public string? TaxId { get; set; }

    [MaxLength(500)]
    public string? LogoUrl { get; set; }
    [MaxLength(200)]
    public string? Website { get; set; }

    [MaxLength(50)]
    public string? TimeZone { get; set; }
    [MaxLength(10)]
    public string? DefaultCurrency { get; set; }  // "TRY", "USD", "EUR"

    [MaxLength(10)]
    public string? Locale { get; set; }            // "tr-TR", "en-US", "de-DE"
    [MaxLength(1000)]
    public string? WorkingHours { get; set; }      // JSON

    // Özellik Ayarları
    public bool? OrderSoundEnabled { get; set; }
    public bool? ProductAddSoundEnabled { get; set; }
    public bool? PaymentSoundEnabled { get; set; }
    public bool? QrMenuOrderSoundEnabled { get; set; }
    public bool? AutoPrintReceipts { get; set; }
    public bool? AutoPrintKitchenOrders { get; set; }

    [MaxLength(100)]
    public string? DefaultPrinterName { get; set; }

    [MaxLength(100)]
    public string? KitchenPrinterName { get; set; }

    /// <summary>
    /// Percentage, not a fraction: 18 means 18%, and values outside 0..100 fail validation.
    /// </summary>
    [Range(0, 100)]
    public decimal? DefaultTaxPercentage { get; set; }

    /// <summary>
    /// Fiyatlarda KDV dahil mi? true → fiyat KDV dahil, false → fiyat KDV hariç (eklenir)
    /// </summary>
    public bool? TaxIncludedInPrices { get; set; }
    public bool? StockTrackingEnabled { get; set; }
    public bool? RecipeManagementEnabled { get; set; }
    public bool? KitchenSoundNotificationsEnabled { get; set; }
    public bool? CustomerManagementEnabled { get; set; }

    // Sipariş Tipi Etkinleştirme Ayarları
    public bool? AllowDineIn { get; set; }      // İçeride Ye izni
    public bool? AllowTakeaway { get; set; }    // Paket izni
    public bool? AllowDelivery { get; set; }    // Getir Sipariş (paket servis) izni

    // Modül Etkinleştirme Ayarları
    public bool? KitchenModuleEnabled { get; set; }
    public bool? DeliveryModuleEnabled { get; set; }
    public bool? PosModuleEnabled { get; set; }
    public bool? QrMenuModuleEnabled { get; set; }
    public bool? StockModuleEnabled { get; set; }
    public bool? GetirProductMappingEnabled { get; set; }
    public bool? PrinterModuleEnabled { get; set; }
    public bool? PrintOrderModifications { get; set; }   // Sipariş Değişikliklerini Yazdır
    public bool? PrintVoidedItems { get; set; }          // İptal Edilen Ürünleri Yazdır

    // İşletme düzeyi yazdırma ayarları
    [Range(1, 5)]
    public int? ReceiptCopies { get; set; }              // Varsayılan çıktı kopyası
    [MaxLength(500)]
    public string? ReceiptLogoUrl { get; set; }          // Fişlerde gösterilecek logo URL
    public bool? ShowProductImagesInPos { get; set; }    // POS ekranında ürün görsellerini göster

    // Barkod Ayarları
    public bool? EnableBarcodeScanner { get; set; }      // Barkod okuyucu aktif mi?

    // Ağ Erişim Kısıtlama
    public bool? NetworkAccessRestrictionEnabled { get; set; }

    // Profil Yayını
    public bool? ShowInTrustedBusinesses { get; set; }

    // POS Ürün Yüksekliği Tercihi (1=Küçük ... 5=Büyük)
    [Range(1, 5)]
    public int? SelectedProduct { get; set; }

    /// <summary>
    /// İşletme tipi (5 hazır tip veya özel tip)
    /// </summary>
    public BusinessType? BusinessType { get; set; }
    /// <summary>
    /// The shown contract does not say which settings a true value resets.
    /// </summary>
    public bool? ResetDefaults { get; set; }
}
