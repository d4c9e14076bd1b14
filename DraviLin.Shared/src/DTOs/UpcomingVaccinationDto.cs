using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

/// <summary>
/// Yaklaşan aşı randevusu DTO'su
/// </summary>
public class UpcomingVaccinationDto
{
    /// <summary>
    /// Medical record ID
    /// </summary>
    public int MedicalRecordId { get; set; }

    /// <summary>
    /// Rekord ID
    /// </summary>
    public int PetRecordId { get; set; }

    /// <summary>
    /// Hayvan adı
    /// </summary>
    public string PetName { get; set; } = string.Empty;

    /// <summary>
    /// Sahibi adı
    /// </summary>
    public string? OwnerName { get; set; }

    /// <summary>
    /// Sahibi telefonu
    /// </summary>
    public string? OwnerPhone { get; set; }

    /// <summary>
    /// Aşı türü
    /// </summary>
    public string? VaccineType { get; set; }

    /// <summary>
    /// Sonraki aşı tarihi
    /// </summary>
    public DateTime? NextVaccinationDate { get; set; }

    /// <summary>
    /// Son aşı tarihi
    /// </summary>
    public DateTime? LastVaccinationDate { get; set; }

    /// <summary>
    /// Tür
    /// </summary>
    public string? Species { get; set; }

    /// <summary>
    /// Cins
    /// </summary>
    public string? Breed { get; set; }
}

/// <summary>
/// Aşı takip takvimi günlük DTO'su
/// </summary>
public class VaccineCalendarDayDto
{
    /// <summary>
    /// Tarih
    /// </summary>
    public DateTime Date { get; set; }

    /// <summary>
    /// O günkü aşı sayısı
    /// </summary>
    public int Count { get; set; }

    /// <summary>
    /// O günkü aşı detayları
    /// </summary>
    public List<UpcomingVaccinationDto> Vaccinations { get; set; } = new();
}

/// <summary>
/// Aşı oluşturma isteği DTO'su
/// </summary>
public class CreateVaccinationDto
{
    /// <summary>
    /// Rekord ID'si
    /// </summary>
    [Required(ErrorMessage = "Hasta kaydı zorunludur.")]
    public int PetRecordId { get; set; }

    /// <summary>
    /// Aşı türü (DHPPi+L, Kuduz, L4 vb.)
    /// </summary>
    [Required(ErrorMessage = "Aşı türü zorunludur.")]
    [MaxLength(100)]
    public string VaccineType { get; set; } = string.Empty;

    /// <summary>
    /// Aşı türü (alias - uyumluluk için)
    /// </summary>
    [MaxLength(100)]
    public string? VaccinationType { get; set; }

    /// <summary>
    /// Teşhis detayları
    /// </summary>
    [MaxLength(500)]
    public string? Diagnosis { get; set; }

    /// <summary>
    /// Tedavi bilgisi
    /// </summary>
    [MaxLength(1000)]
    public string? Treatment { get; set; }

    /// <summary>
    /// Notlar
    /// </summary>
    [MaxLength(1000)]
    public string? Notes { get; set; }
}

/// <summary>
/// Aşı geçmişi DTO'su
/// </summary>
public class VaccinationHistoryDto
{
    /// <summary>
    /// Medical record ID
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Rekord ID
    /// </summary>
    public int PetRecordId { get; set; }

    /// <summary>
    /// Hayvan adı
    /// </summary>
    public string? PetName { get; set; }

    /// <summary>
    /// Aşı türü
    /// </summary>
    public string? VaccineType { get; set; }

    /// <summary>
    /// Aşı türü (alias)
    /// </summary>
    public string? VaccinationType { get; set; }

    /// <summary>
    /// Aşı tarihi (oluşturma tarihi)
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Teşhis
    /// </summary>
    public string? Diagnosis { get; set; }

    /// <summary>
    /// Tedavi
    /// </summary>
    public string? Treatment { get; set; }

    /// <summary>
    /// Sonraki aşı tarihi
    /// </summary>
    public DateTime? NextVaccinationDate { get; set; }
}
