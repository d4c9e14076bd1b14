/*
 * Holds one external product reference seen on a platform connection, scoped by BusinessId and
 * ConnectionId, with its name, raw option JSON and the last price and time it was seen. ProductId
 * and VariantId can tie it to an internal product and variant, and OptionMapJson carries any
 * option mapping as raw JSON text.
 */
using DraviLin.Shared.Interfaces;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace DraviLin.Shared.Models;

/// <summary>
/// Platformun gönderdiği ürün/seçenek dış referanslarını iç POS ile ayırır. Aksiyon
/// eşleşmesi <see cref="DraviLin.Shop.Server.Services.PlatformProductMatcher"/>
/// davranışını korur; erişim her zaman tenant+aktif bağlantı kapsamındadır.
/// </summary>
[Table("PlatformProductMappings")]
public class PlatformProductMapping : ITenantScopedEntity
{
    [Key]
    public int Id { get; set; }
    public int BusinessId { get; set; }
    public int ConnectionId { get; set; }
    /// <summary>
    /// Required plus MaxLength(128) give a non-null column capped at 128 characters, and validation
    /// rejects longer ids.
    /// </summary>
    [Required, MaxLength(128)]
    public string ExternalProductId { get; set; } = string.Empty;
    [Required, MaxLength(200)]
    public string ExternalName { get; set; } = string.Empty;
    public string? ExternalOptionsJson { get; set; }
    public int? ProductId { get; set; }
    public int? VariantId { get; set; }
    public string? OptionMapJson { get; set; }
    public decimal LastSeenPrice { get; set; }
    public DateTime LastSeenAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    [JsonIgnore] public virtual PlatformConnection Connection { get; set; } = null!;
    [JsonIgnore] public virtual Product? Product { get; set; }
}
