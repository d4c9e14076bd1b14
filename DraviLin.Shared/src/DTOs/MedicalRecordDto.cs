/*
 * Carries one medical record for a pet, holding diagnosis, treatment, prescription, vital signs
 * and vaccination text, the next visit date and the veterinarian.
 */
namespace DraviLin.Shared.DTOs;

/// <summary>
/// Tıbbi Kayıt DTO
/// </summary>
public class MedicalRecordDto
{
    public int Id { get; set; }
    /// <summary>
    /// Related records appear as both an int key and an optional Guid, for example PetRecordId with
    /// PetRecordSyncId and AppointmentId with AppointmentSyncId.
    /// </summary>
    public Guid? SyncId { get; set; }
    public Guid? MedicalRecordSyncId { get; set; }
    public int BusinessId { get; set; }
    public int PetRecordId { get; set; }
    public Guid? PetRecordSyncId { get; set; }
    public string? PetName { get; set; }
    public int? AppointmentId { get; set; }
    public Guid? AppointmentSyncId { get; set; }
    public string? Diagnosis { get; set; }
    public string? Treatment { get; set; }
    public string? Prescription { get; set; }
    public string? VitalSigns { get; set; }
    public DateTime? NextVisitDate { get; set; }
    public string? VaccinationType { get; set; }
    public Guid? VeterinarianUserId { get; set; }
    public string? VeterinarianName { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
