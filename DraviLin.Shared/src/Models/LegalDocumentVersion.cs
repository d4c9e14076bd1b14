/*
 * Stores one published version of a legal document, identified by DocumentType and Version, with
 * its full text, a content hash of at most 64 characters, an effective date and the user consents
 * recorded against it.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DraviLin.Shared.Models;

/// <summary>
/// Yasal belge versiyonu — KVKK, Kullanici Sozlesmesi, Gizlilik Politikasi vb.
/// </summary>
[Table("LegalDocumentVersions")]
public class LegalDocumentVersion
{
    [Key]
    public int Id { get; set; }

    [Required]
    [MaxLength(50)]
    public string DocumentType { get; set; } = string.Empty;

    [Required]
    [MaxLength(20)]
    public string Version { get; set; } = string.Empty;

    [Required]
    [MaxLength(200)]
    public string Title { get; set; } = string.Empty;

    [Required]
    public string Content { get; set; } = string.Empty;

    [Required]
    [MaxLength(64)]
    public string ContentHash { get; set; } = string.Empty;

    public string? Summary { get; set; }

    [Required]
    public DateTime EffectiveDate { get; set; }

    /// <summary>
    /// IsCurrent and RequiresReconsent are plain flags; nothing in the model keeps only one version
    /// per DocumentType current.
    /// </summary>
    public bool IsCurrent { get; set; }

    public bool RequiresReconsent { get; set; }

    public DateTime CreatedAt { get; set; }

    [MaxLength(100)]
    public string? CreatedBy { get; set; }

    public virtual ICollection<UserConsent> UserConsents { get; set; } = new List<UserConsent>();
}
