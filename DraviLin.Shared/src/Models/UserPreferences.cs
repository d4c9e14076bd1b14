using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using DraviLin.Shared.Models;

namespace DraviLin.Shared.Models;

/// <summary>
/// Kullanıcıya özel tercihler (tema, dil, bildirimler)
/// </summary>
public class UserPreferences
{
    /// <summary>
    /// Primary key
    /// </summary>
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Foreign key - User tablosundaki Id ile ilişki
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Tema tercihi (Light, Dark, System)
    /// </summary>
    [MaxLength(20)]
    public string Theme { get; set; } = "system";

    /// <summary>
    /// Dil tercihi (tr-TR, en-US, ar-SA, vb.)
    /// </summary>
    [MaxLength(10)]
    public string Language { get; set; } = "tr";

    /// <summary>
    /// Bildirim ayarları (JSON formatında)
    /// Örnek: {"email": true, "push": true, "orderAlerts": true}
    /// </summary>
    [Column(TypeName = "jsonb")]
    public string NotificationSettings { get; set; } = "{\"email\": true, \"push\": true, \"orderAlerts\": true, \"stockAlerts\": true}";

    /// <summary>
    /// Tarih formatı tercihi
    /// </summary>
    [MaxLength(20)]
    public string DateFormat { get; set; } = "dd.MM.yyyy";

    /// <summary>
    /// Saat formatı tercihi (12h/24h)
    /// </summary>
    [MaxLength(10)]
    public string TimeFormat { get; set; } = "HH:mm";

    /// <summary>
    /// Sayfa başına gösterilecek kayıt sayısı
    /// </summary>
    public int PageSize { get; set; } = 20;

    /// <summary>
    /// Oluşturma tarihi
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Son güncelleme tarihi
    /// </summary>
    public DateTime? UpdatedAt { get; set; }

    // Navigation Properties
    [ForeignKey("UserId")]
    public virtual User? User { get; set; }
}
