namespace DraviLin.Shared.Models;

/// <summary>
/// Müşteri ödemesi iade kaydının durum sabitleri (<see cref="GuestPaymentRefund"/>).
/// Ham string yerine named constant — geçerli değerler tek yerde.
/// </summary>
public static class GuestPaymentRefundStatuses
{
    /// <summary>İade istendi, henüz gönderilmedi.</summary>
    public const string Requested = "requested";

    /// <summary>İade gönderildi, henüz terminalden onay yok.</summary>
    public const string Sent = "sent";

    /// <summary>İade onaylandı.</summary>
    public const string Confirmed = "confirmed";

    /// <summary>İade reddedildi.</summary>
    public const string Failed = "failed";

    /// <summary>"İade başarısız, manuel yapıldı" işaretlendi.</summary>
    public const string RefundFailedManual = "refund-failed-manual";

    /// <summary>"Manuel iade tamamlandı" işaretlendi.</summary>
    public const string ManualMark = "manual-mark";

    /// <summary>
    /// Aynı ödeme için yeni bir iade açılmasını engelleyen durumlar.
    /// </summary>
    public static readonly string[] Reserving = { Requested, Sent, Confirmed, ManualMark, RefundFailedManual };
}
