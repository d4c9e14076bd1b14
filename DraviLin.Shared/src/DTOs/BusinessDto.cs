using DraviLin.Shared.Enums;

namespace DraviLin.Shared.DTOs;

/// <summary>
/// KullanÄ±cÄ± ekranlarÄ±nda iÅŸletme bilgilerini taÅŸÄ±mak iÃ§in kullanÄ±lÄ±r
/// </summary>
public class BusinessDto
{
    /// <summary>
    /// Ä°ÅŸletme ID
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Ä°ÅŸletme adÄ±
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Ä°ÅŸletme adresi
    /// </summary>
    public string? Address { get; set; }

    /// <summary>
    /// Telefon numarasÄ±
    /// </summary>
    public string? PhoneNumber { get; set; }

    /// <summary>
    /// E-posta adresi
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// Vergi numarasÄ±
    /// </summary>
    public string? TaxId { get; set; }

    /// <summary>
    /// Logo URL'i
    /// </summary>
    public string? LogoUrl { get; set; }

    /// <summary>
    /// Ä°ÅŸletme tÃ¼rÃ¼
    /// </summary>
    public BusinessType BusinessType { get; set; } = BusinessType.Restaurant;

    /// <summary>
    /// Website adresi
    /// </summary>
    public string? Website { get; set; }

    /// <summary>
    /// Zaman dilimi
    /// </summary>
    public string? TimeZone { get; set; }

    /// <summary>
    /// VarsayÄ±lan para birimi
    /// </summary>
    public string? DefaultCurrency { get; set; }

    /// <summary>
    /// BÃ¶lge ayarÄ±
    /// </summary>
    public string? Locale { get; set; }

    /// <summary>
    /// Ã‡alÄ±ÅŸma saatleri
    /// </summary>
    public string? WorkingHours { get; set; }

    /// <summary>
    /// SipariÅŸ (Order) sesi aÃ§Ä±k mÄ±
    /// </summary>
    public bool OrderSoundEnabled { get; set; }

    /// <summary>
    /// ÃœrÃ¼n ekleme sesi aÃ§Ä±k mÄ±
    /// </summary>
    public bool ProductAddSoundEnabled { get; set; }

    /// <summary>
    /// Ã–deme sesi aÃ§Ä±k mÄ±
    /// </summary>
    public bool PaymentSoundEnabled { get; set; }

    /// <summary>
    /// QR MenÃ¼ sipariÅŸ sesi aÃ§Ä±k mÄ± (restoran/kafe iÃ§in)
    /// </summary>
    public bool QrMenuOrderSoundEnabled { get; set; }

    /// <summary>
    /// Otomatik fiÅŸ yazdÄ±r
    /// </summary>
    public bool AutoPrintReceipts { get; set; }

    /// <summary>
    /// Otomatik mutfak sipariÅŸi yazdÄ±r
    /// </summary>
    public bool AutoPrintKitchenOrders { get; set; }

    /// <summary>
    /// VarsayÄ±lan yazÄ±cÄ± adÄ±
    /// </summary>
    public string? DefaultPrinterName { get; set; }

    /// <summary>
    /// Mutfak yazÄ±cÄ± adÄ±
    /// </summary>
    public string? KitchenPrinterName { get; set; }

    /// <summary>
    /// VarsayÄ±lan KDV oranÄ± (%)
    /// </summary>
    public decimal DefaultTaxPercentage { get; set; }

    /// <summary>
    /// FiyatlarÄ±n iÃ§inde KDV dahil
    /// </summary>
    public bool TaxIncludedInPrices { get; set; }

    /// <summary>
    /// Abonelik durumu
    /// </summary>
    public string? SubscriptionStatus { get; set; }

    /// <summary>
    /// Abonelik bitiÅŸ tarihi
    /// </summary>
    public DateTime? SubscriptionEndDate { get; set; }

    /// <summary>
    /// OluÅŸturulma tarihi
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Son gÃ¼ncelleme tarihi
    /// </summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Durum
    /// </summary>
    public string Status { get; set; } = "active";

    /// <summary>
    /// ArÅŸivlendi mi
    /// </summary>
    public bool IsArchived { get; set; }

    /// <summary>
    /// ÃœrÃ¼nleri POS ekranÄ±nda gÃ¶rsellerle gÃ¶ster
    /// </summary>
    public bool ShowProductImagesInPos { get; set; } = true;

    /// <summary>
    /// Barkod okuyucu aktif mi
    /// </summary>
    public bool EnableBarcodeScanner { get; set; } = true;

    /// <summary>
    /// POS modulu aktif mi
    /// </summary>
    public bool PosModuleEnabled { get; set; } = true;

    /// <summary>
    /// Isletme operasyonel yetkileri
    /// </summary>
    public BusinessOperationalCapabilities Capabilities { get; set; } = BusinessOperationalCapabilities.None;
    /// <summary>
    /// Unlike the other settings here, this one is a plain number that defaults to 3 rather than
    /// zero, so a business whose stored value never reaches the DTO still reads as 3. Any change to
    /// this default changes behaviour for those records too. The code gives no meaning to the value
    /// itself, so keep it as an opaque integer and check the callers before reinterpreting it.
    /// </summary>
    public int SelectedProduct { get; set; } = 3;

    /// <summary>
    /// MÃ¼ÅŸteri yÃ¶netimi modÃ¼lÃ¼ aktif mi
    /// </summary>
    public bool CustomerManagementEnabled { get; set; } = false;

    /// <summary>
    /// Yerinde yeme (Dine-In) secenegi aktif mi
    /// </summary>
    public bool AllowDineIn { get; set; } = false;

    /// <summary>
    /// Paket servis (Takeaway) seÃ§eneÄŸi aktif mi
    /// </summary>
    public bool AllowTakeaway { get; set; } = false;

    /// <summary>
    /// Kurye teslimat (Delivery) seÃ§eneÄŸi aktif mi
    /// </summary>
    public bool AllowDelivery { get; set; } = false;

    /// <summary>
    /// Mutfak ekranÄ± ModÃ¼lÃ¼ ek paket aboneliÄŸi satÄ±n alÄ±nmÄ±ÅŸ mÄ±
    /// </summary>
    public bool KitchenModuleEnabled { get; set; } = false;

    /// <summary>
    /// Kurye (Delivery) modÃ¼lÃ¼ ek paket aboneliÄŸi satÄ±n alÄ±nmÄ±ÅŸ mÄ±
    /// </summary>
    public bool DeliveryModuleEnabled { get; set; } = false;

    /// <summary>
    /// Getir urun eslestirme aktif mi
    /// </summary>
    public bool GetirProductMappingEnabled { get; set; } = false;

    /// <summary>
    /// QR MenÃ¼ modÃ¼lÃ¼ ek paket aboneliÄŸi satÄ±n alÄ±nmÄ±ÅŸ mÄ±
    /// </summary>
    public bool QrMenuModuleEnabled { get; set; } = false;

    /// <summary>
    /// Stok takibi aktif mi? (Markette ve ÃœrÃ¼nlerde stok miktarÄ± artÄ±p azalacak mÄ±?)
    /// </summary>
    public bool StockTrackingEnabled { get; set; } = false;

    /// <summary>
    /// Stok modulu aktif mi
    /// </summary>
    public bool StockModuleEnabled { get; set; } = false;

    /// <summary>
    /// FiÅŸ printer modÃ¼lÃ¼ aktif mi?
    /// </summary>
    public bool PrinterModuleEnabled { get; set; } = false;

    /// <summary>
    /// ReÃ§ete yÃ¶netimi modÃ¼lÃ¼ aktif mi?
    /// </summary>
    public bool RecipeManagementEnabled { get; set; } = false;

    /// <summary>
    /// Mutfak fiÅŸi/ekran sesi aktif mi?
    /// </summary>
    public bool KitchenSoundNotificationsEnabled { get; set; } = false;

    /// <summary>
    /// These two printing switches default to false, so a modified order or a voided item produces
    /// no printout until a business turns them on. They stand beside AutoPrintKitchenOrders and
    /// KitchenPrinterName, but nothing in this class ties them together. Any rule that one only
    /// matters when another is set must live in the code that reads them.
    /// </summary>
    public bool PrintOrderModifications { get; set; } = false;
    public bool PrintVoidedItems { get; set; } = false;

    /// <summary>
    /// Fis kopya sayisi
    /// </summary>
    public int ReceiptCopies { get; set; }

    /// <summary>
    /// Fis logo URL'i
    /// </summary>
    public string? ReceiptLogoUrl { get; set; }

    /// <summary>
    /// Guvenilir isletmeler listesinde gosterilsin mi
    /// </summary>
    public bool ShowInTrustedBusinesses { get; set; }

    /// <summary>
    /// Misafir sayisi zorunlu mu
    /// </summary>
    public bool RequireGuestCount { get; set; }

    /// <summary>
    /// Kurs gonderimi aktif mi
    /// </summary>
    public bool CourseFiringEnabled { get; set; }

    /// <summary>
    /// Kurs gonderimi kullanilabilir mi
    /// </summary>
    public bool CourseFiringAvailable { get; set; }

    /// <summary>
    /// Ag erisim kisitlamasi aktif mi
    /// </summary>
    public bool NetworkAccessRestrictionEnabled { get; set; }

    /// <summary>
    /// Coklu para birimine izin verilsin mi
    /// </summary>
    public bool AllowMultiCurrency { get; set; }

    /// <summary>
    /// Indirim ve iptal nedeni listeleri
    /// </summary>
    public BusinessListsDto? BusinessLists { get; set; }
}
