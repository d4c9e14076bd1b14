namespace DraviLin.Shared.Constants;

/// <summary>
/// Order status constants
/// </summary>
public static class OrderStatusConstants
{
    // Basic operational statuses
    public const string Pending = "Pending";      // Beklemede
    /// <summary>
    /// Order texts here must stay identical to StatusHelpers.Order, because both are compared with
    /// case-sensitive ==.
    /// </summary>
    public const string New = "New";              // Yeni
    public const string Processing = "Processing"; // İşleniyor
    public const string InProgress = "InProgress"; // Devam Ediyor
    public const string Ready = "Ready";          // Hazır
    public const string Delivered = "Delivered";  // Teslim Edildi
    public const string Completed = "Completed";  // Tamamlandı
    public const string Cancelled = "Cancelled";  // İptal Edildi

    // Payment statuses
    public const string PartiallyPaid = "PartiallyPaid";    // Kismi Odendi
    public const string Paid = "Paid";              // Ödendi
    public const string PartiallyRefunded = "PartiallyRefunded"; // Kısmi İade
    public const string Refunded = "Refunded";          // İade Edildi

    // Special statuses
    public const string Parked = "Parked";           // Parklanan Sipariş
    /// <summary>
    /// StatusHelpers.Order.ToEnum has no case for "Merged", so it parses as New.
    /// </summary>
    public const string Merged = "Merged";           // Birleştirildi

    // QR Menu specific statuses
    public const string Verified = "Verified";         // Doğrulandı
    public const string Preparing = "Preparing";        // Hazırlanıyor (Cooking)
    public const string HandedOver = "HandedOver";       // Verildi (Pickup/Ready)
}
