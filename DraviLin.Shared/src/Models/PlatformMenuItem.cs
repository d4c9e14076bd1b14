/*
 * Maps one product and option offered on an external channel to an optional local product and
 * variant for a connection. It keeps both the values last read from the platform and local
 * overrides for name, price, description and image, along with an optional publish action id and
 * publish time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models;

[Table("PlatformMenuItems")]
public class PlatformMenuItem : ITenantScopedEntity
{
    [Key]
    public int Id { get; set; }

    public int BusinessId { get; set; }

    public int ConnectionId { get; set; }

    [JsonIgnore]
    public virtual PlatformConnection? Connection { get; set; }

    [Required]
    [MaxLength(128)]
    public string ExternalProductId { get; set; } = string.Empty;

    /// <summary>
    /// AllowEmptyStrings lets the empty default pass validation while null is still rejected. The
    /// column therefore always holds a string, which may be empty.
    /// </summary>
    [Required(AllowEmptyStrings = true)]
    [MaxLength(128)]
    public string ExternalOptionId { get; set; } = string.Empty;

    [Required]
    [MaxLength(16)]
    public string Source { get; set; } = "platform";

    public bool Listed { get; set; } = true;

    public int? ProductId { get; set; }

    public int? VariantId { get; set; }

    [MaxLength(200)]
    public string? GroupName { get; set; }

    [MaxLength(200)]
    public string? PlatformName { get; set; }

    public decimal? PlatformPrice { get; set; }

    /// <summary>
    /// This field is nullable, so an unknown availability stays distinct from an explicit true or
    /// false.
    /// </summary>
    public bool? PlatformAvailable { get; set; }

    [MaxLength(1000)]
    public string? PlatformDescription { get; set; }

    [MaxLength(1000)]
    public string? PlatformImageUrl { get; set; }

    public bool InPlatformMenu { get; set; }

    public DateTime? PlatformSeenAtUtc { get; set; }

    /// <summary>
    /// A null override leaves PlatformPrice as the only price stored on the row.
    /// </summary>
    public decimal? PriceOverride { get; set; }

    [MaxLength(200)]
    public string? NameOverride { get; set; }

    [MaxLength(1000)]
    public string? DescriptionOverride { get; set; }

    [MaxLength(1000)]
    public string? ImageUrlOverride { get; set; }

    public int? PublishActionId { get; set; }

    public DateTime? PublishedAtUtc { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
