namespace DraviLin.Shared.Enums;

/// <summary>
/// Order status enum
/// </summary>
public enum OrderStatus
{
    /// <summary>Yeni - New order created</summary>
    New = 0,

    /// <summary>Beklemede - Order is pending processing</summary>
    Pending,

    /// <summary>İşleniyor - Order is being processed</summary>
    Processing,

    /// <summary>Devam Ediyor - Order is in progress</summary>
    InProgress,

    /// <summary>Hazır - Order is ready for pickup/delivery</summary>
    Ready,

    /// <summary>Teslim Edildi - Order has been delivered</summary>
    Delivered,

    /// <summary>Tamamlandı - Order is complete and paid</summary>
    Completed,

    /// <summary>İptal Edildi - Order was cancelled</summary>
    Cancelled,

    /// <summary>
    /// Members from here on take implicit values, so PartiallyPaid is 8 and Parked is 12. Inserting
    /// a member above shifts every stored number after it.
    /// </summary>
    PartiallyPaid, // Kismi Odendi

    /// <summary>Ödendi - Order is paid</summary>
    Paid,

    /// <summary>Kısmi İade - Order was partially refunded</summary>
    PartiallyRefunded,

    /// <summary>İade Edildi - Order was refunded</summary>
    Refunded,

    /// <summary>Parklanan Sipariş - Order is parked for later</summary>
    Parked
}
