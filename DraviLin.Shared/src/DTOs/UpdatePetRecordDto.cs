using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

/// <summary>
/// Update contract for a pet record; attribute rules run first and Validate adds the birth-date
/// check.
/// </summary>
public class UpdatePetRecordDto
    : IValidatableObject
{
    /// <summary>
    /// SyncId, PetRecordSyncId and CustomerSyncId are separate identities and must not be swapped
    /// for one another.
    /// </summary>
    public Guid? SyncId { get; set; }
    public Guid? PetRecordSyncId { get; set; }
    public int? CustomerId { get; set; }
    public Guid? CustomerSyncId { get; set; }

    /// <summary>
    /// Hayvan adı (1-100 karakter).
    /// </summary>
    [Required(ErrorMessage = "Hayvan adı zorunludur.")]
    [MaxLength(100, ErrorMessage = "Hayvan adı en fazla 100 karakter olabilir.")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Tür (1-50 karakter). Örn: Köpek, Kedi.
    /// </summary>
    [Required(ErrorMessage = "Tür zorunludur.")]
    [MaxLength(50)]
    public string Species { get; set; } = string.Empty;

    /// <summary>
    /// Cins bilgisi isteğe bağlıdır.
    /// </summary>
    [MaxLength(100)]
    public string? Breed { get; set; }

    /// <summary>
    /// Doğum tarihi isteğe bağlıdır; gelecek tarih validation ile reddedilir.
    /// </summary>
    public DateTime? BirthDate { get; set; }

    /// <summary>
    /// Ağırlık (0-9999.99 kg).
    /// </summary>
    [Range(0, 9999.99, ErrorMessage = "Ağırlık 0-9999.99 arasında olmalıdır.")]
    public decimal? Weight { get; set; }

    /// <summary>
    /// Cinsiyet bilgisi isteğe bağlıdır.
    /// </summary>
    [MaxLength(20)]
    public string? Gender { get; set; }

    /// <summary>
    /// Mikroçip numarası (en fazla 50 karakter).
    /// </summary>
    [MaxLength(50)]
    public string? MicrochipId { get; set; }

    /// <summary>
    /// Alerjiler (en fazla 500 karakter).
    /// </summary>
    [MaxLength(500)]
    public string? Allergies { get; set; }

    /// <summary>
    /// Varsayılan true; explicit false ile kayıt soft-delete edilir.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Notlar (en fazla 1000 karakter).
    /// </summary>
    [MaxLength(1000)]
    public string? Notes { get; set; }

    /// <summary>
    /// Called only when the attribute checks pass, so one bad field can hide a future birth date
    /// until it is fixed.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Only the calendar date is compared, against today in Turkey, so a birth later on today's
        // date is accepted. A time zone difference can move "today" by a day near midnight.
        if (BirthDate.HasValue &&
            BirthDate.Value.Date >
            DraviLin.Shared.Infrastructure.SharedDateBoundary.TodayInTurkey())
            yield return new ValidationResult(
                "Doğum tarihi gelecek bir tarih olamaz.",
                new[] { nameof(BirthDate) });
    }
}
