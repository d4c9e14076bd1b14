namespace DraviLin.Shared.Enums;

/// <summary>
/// Subscription status enum
/// </summary>
public enum SubscriptionStatus
{
    /// <summary>Deneme - Trial period</summary>
    Trialing = 0,     // Deneme süreci

    /// <summary>Aktif - Active subscription</summary>
    Active = 1,       // Aktif abonelik

    /// <summary>Duraklatılmış - Paused subscription</summary>
    Paused = 2,       // Duraklatılmış

    /// <summary>İptal Edilmiş - Cancelled subscription</summary>
    Cancelled = 3,    // İptal edilmiş

    /// <summary>Süresi Dolmuş - Expired subscription</summary>
    Expired = 4,      // Süresi dolmuş

    /// <summary>Ödeme Gecikmiş - Past due payment</summary>
    PastDue = 5,      // Ödeme gecikmiş

    /// <summary>Ödenmemiş - Unpaid subscription</summary>
    Unpaid = 6        // Ödenmemiş
}
