using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

/// <summary>
/// Partial medical-record update; both numeric ids and sync ids are carried so one record can be
/// matched either way.
/// </summary>
public class UpdateMedicalRecordDto
{
    /// <summary>
    /// SyncId names this update itself, separate from MedicalRecordSyncId, which names the target
    /// record.
    /// </summary>
    public Guid? SyncId { get; set; }
    /// <summary>
    /// JSON çekirdeğindeki medical_records.id. Submitted öncesi kuyruk kimliği sunucu kimliği sanılmaz.
    /// </summary>
    public Guid? MedicalRecordSyncId { get; set; }
    public int? AppointmentId { get; set; }
    /// <summary>
    /// JSON çekirdeğindeki appointments.id; kimliği eksik randevu sunucu kimliği üretmez.
    /// </summary>
    public Guid? AppointmentSyncId { get; set; }

    /// <summary>
    /// Teşhis notları (en fazla 500 karakter).
    /// </summary>
    [MaxLength(500)]
    public string? Diagnosis { get; set; }

    /// <summary>
    /// Uygulanan tedaviler (en fazla 1000 karakter).
    /// </summary>
    [MaxLength(1000)]
    public string? Treatment { get; set; }

    /// <summary>
    /// Reçete detayları (en fazla 1000 karakter).
    /// </summary>
    [MaxLength(1000)]
    public string? Prescription { get; set; }

    /// <summary>
    /// Vital bulgular (en fazla 2000 karakter).
    /// </summary>
    [MaxLength(2000, ErrorMessage = "Vital bulgular en fazla 2000 karakter olabilir.")]
    public string? VitalSigns { get; set; }

    /// <summary>
    /// Sonraki ziyaret tarihi isteğe bağlıdır; gelecek takip tarihi serbestçe girilebilir.
    /// </summary>
    public DateTime? NextVisitDate { get; set; }

    /// <summary>
    /// Aşı türü (en fazla 100 karakter).
    /// </summary>
    [MaxLength(100)]
    public string? VaccinationType { get; set; }

    /// <summary>
    /// Nullable, so it can be omitted; the contract does not say whether omitting it keeps or
    /// clears the veterinarian.
    /// </summary>
    public Guid? VeterinarianUserId { get; set; }
}
