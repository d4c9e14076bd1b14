/*
 * Describes pets and their weight history: PetRecordDto for a pet linked to a customer,
 * PetWeightRecordDto for one stored weight measurement, and CreatePetWeightRecordDto for the
 * fields a caller sends to add one.
 */
namespace DraviLin.Shared.DTOs;

/// <summary>
/// Pet/Evcil Hayvan Kaydı DTO
/// </summary>
public class PetRecordDto
{
    public int Id { get; set; }
    public Guid? SyncId { get; set; }
    public int BusinessId { get; set; }
    public int CustomerId { get; set; }
    /// <summary>
    /// The owner appears both as an int CustomerId and as an optional Guid CustomerSyncId.
    /// </summary>
    public Guid? CustomerSyncId { get; set; }
    public string? CustomerName { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Species { get; set; } = string.Empty;
    public string? Breed { get; set; }
    public DateTime? BirthDate { get; set; }
    public decimal? Weight { get; set; }
    public string? Gender { get; set; }
    public string? MicrochipId { get; set; }
    public string? Allergies { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// Pet Kilo Kaydı DTO
/// </summary>
public class PetWeightRecordDto
{
    public int Id { get; set; }
    public int PetRecordId { get; set; }
    public string? PetName { get; set; }
    public int BusinessId { get; set; }
    public decimal Weight { get; set; }
    /// <summary>
    /// Unit is a free string defaulting to "kg"; nothing here converts between units.
    /// </summary>
    public string Unit { get; set; } = "kg";
    public DateTime MeasuredAt { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Pet Kilo Kaydı Oluşturma DTO
/// </summary>
public class CreatePetWeightRecordDto
{
    /// <summary>
    /// No id, business, measurement time or timestamps are carried here; the request holds only the
    /// pet, weight, unit and notes.
    /// </summary>
    public int PetRecordId { get; set; }
    public decimal Weight { get; set; }
    public string Unit { get; set; } = "kg";
    public string? Notes { get; set; }
}
