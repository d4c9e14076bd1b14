/*
 * Carries one QR code's data (its table link, scan statistics, expiry, and the image and menu
 * URLs) as a record whose properties can all be set.
 */
namespace DraviLin.Shared.DTOs.QrMenu;

public record QrCodeDto
{
    public int Id { get; set; }
    public int BusinessId { get; set; }
    public string Token { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = "table";
    public int? TableId { get; set; }
    public string? TableName { get; set; }
    public string? AreaName { get; set; }
    public bool IsActive { get; set; } = true;
    public int ScansCount { get; set; }
    public DateTime? LastScannedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string QrCodeImageUrl { get; set; } = string.Empty;
    public string MenuUrl { get; set; } = string.Empty;

    /// <summary>
    /// IsExpired and IsUsable are stored values, not worked out here from ExpiresAt or IsActive, so
    /// whoever fills this record sets them.
    /// </summary>
    public bool IsExpired { get; set; }
    public bool IsUsable { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
