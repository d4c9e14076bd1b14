/*
 * Defines the shapes for admitting a pet, adding daily logs, listing and detailing a stay, and
 * reporting a discharge. The detail type extends the record type with its daily logs. The create
 * types carry only entered fields, while ids, dates, status and cost come back on the read types.
 * None of the types carries validation attributes.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

/// <summary>
/// Yatış görüntüleme DTO'su
/// </summary>
public class HospitalizationRecordDto
{
    public int Id { get; set; }
    public int BusinessId { get; set; }
    public int PetRecordId { get; set; }
    public string? PetName { get; set; }
    public string? PetSpecies { get; set; }
    public int? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public DateTime AdmissionDate { get; set; }
    public DateTime? DischargeDate { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? Diagnosis { get; set; }
    public string? CageNumber { get; set; }
    public decimal DailyRate { get; set; }
    public string? Notes { get; set; }
    public string Status { get; set; } = "Active";

    // Hesaplanan alanlar
    public int DaysHospitalized { get; set; }
    /// <summary>
    /// DaysHospitalized and TotalCost are plain settable values, and nothing here computes them
    /// from DailyRate or the dates; whoever builds the DTO fills them.
    /// </summary>
    public decimal TotalCost { get; set; }

    public Guid? CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// Yatış detay DTO'su (günlük loglar dahil)
/// </summary>
public class HospitalizationDetailDto : HospitalizationRecordDto
{
    /// <summary>
    /// Starts as an empty list, so a detail with no logs serializes as an empty array rather than
    /// null.
    /// </summary>
    public List<HospitalizationDailyLogDto> DailyLogs { get; set; } = new();
}

/// <summary>
/// Yeni yatış oluşturma DTO'su
/// </summary>
public class CreateHospitalizationDto
{
    public int PetRecordId { get; set; }
    public int? CustomerId { get; set; }

    public string Reason { get; set; } = string.Empty;

    public string? CageNumber { get; set; }

    public decimal DailyRate { get; set; }

    public string? Notes { get; set; }
}

/// <summary>
/// Günlük rapor log DTO'su
/// </summary>
public class HospitalizationDailyLogDto
{
    public int Id { get; set; }
    public int HospitalizationRecordId { get; set; }
    public DateTime LogDate { get; set; }
    public decimal? Temperature { get; set; }
    public decimal? Weight { get; set; }
    public string? FoodIntake { get; set; }
    public string? Medication { get; set; }
    public string? Observations { get; set; }
    public Guid? LoggedByUserId { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Günlük rapor oluşturma DTO'su
/// </summary>
public class CreateHospitalizationDailyLogDto
{
    /// <summary>
    /// Every measurement is optional, so a log entry may carry any subset of them, including none.
    /// </summary>
    public decimal? Temperature { get; set; }

    public decimal? Weight { get; set; }

    public string? FoodIntake { get; set; }

    public string? Medication { get; set; }

    public string? Observations { get; set; }
}

/// <summary>
/// Taburcu sonucu DTO'su
/// </summary>
public class DischargeResultDto
{
    /// <summary>
    /// Repeats the id, cost, day count and discharge date of the record type under the same names.
    /// </summary>
    public int Id { get; set; }
    public decimal TotalCost { get; set; }
    public int DaysHospitalized { get; set; }
    public DateTime DischargeDate { get; set; }
}
