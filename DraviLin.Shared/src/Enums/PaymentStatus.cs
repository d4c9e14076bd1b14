namespace DraviLin.Shared.Enums;

/// <summary>
/// Payment status enum
/// </summary>
public enum PaymentStatus
{
    /// <summary>Beklemede - Payment is pending</summary>
    Pending = 0,

    /// <summary>İşleniyor - Payment is being processed</summary>
    Processing,

    /// <summary>Tamamlandı - Payment is completed successfully</summary>
    Completed,

    /// <summary>Başarısız - Payment failed</summary>
    Failed,

    /// <summary>İade Edildi - Payment was refunded</summary>
    Refunded
}
