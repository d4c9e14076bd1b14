namespace DraviLin.Shared.DTOs;

/// <summary>
/// Zaman bazlı kullanım trendleri DTO'su (Yeni kullanıcılar, aktif kullanıcılar)
/// </summary>
public class UsageTrendsDto
{
    /// <summary>
    /// Yeni kullanıcı sayısı
    /// </summary>
    public int NewUsers { get; set; }

    /// <summary>
    /// Toplam giriş sayısı
    /// </summary>
    public int TotalLogins { get; set; }

    /// <summary>
    /// Aktif kullanıcı sayısı
    /// </summary>
    public int ActiveUsers { get; set; }

    /// <summary>
    /// Başlangıç tarihi
    /// </summary>
    public DateTime StartDate { get; set; }

    /// <summary>
    /// Bitiş tarihi
    /// </summary>
    public DateTime EndDate { get; set; }
}
