namespace DraviLin.Shared.Constants;

/// <summary>
/// Order item status constants
/// </summary>
public static class OrderItemStatusConstants
{
    // Order item lifecycle statuses
    public const string Pending = "Pending";
    /// <summary>
    /// These texts must match StatusHelpers.OrderItem, because both are compared as exact strings.
    /// </summary>
    public const string Paid = "Paid"; // Ödenmiş
    public const string Preparing = "Preparing"; // Hazırlanıyor
    public const string Ready = "Ready"; // Hazır
    public const string Served = "Served"; // Servis Edildi
    public const string Cancelled = "Cancelled"; // İptal
}
