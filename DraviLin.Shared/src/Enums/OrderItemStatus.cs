namespace DraviLin.Shared.Enums;

/// <summary>
/// Order item status enum
/// </summary>
public enum OrderItemStatus
{
    /// <summary>Beklemede - Item added but not yet sent to preparation</summary>
    Pending = 0,

    /// <summary>Hazırlanıyor - Kitchen is preparing this item</summary>
    Preparing,

    /// <summary>Hazır - Item is ready for serving</summary>
    Ready,

    /// <summary>Servis Edildi - Item has been served to customer</summary>
    Served,

    /// <summary>İptal Edildi - Item was cancelled</summary>
    Cancelled,

    /// <summary>Ödendi - Item has been paid</summary>
    Paid
}
