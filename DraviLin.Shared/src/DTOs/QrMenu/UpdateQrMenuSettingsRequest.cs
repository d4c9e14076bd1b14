/*
 * Carries a change to the QR menu settings. Every field is nullable, so a request can hold only
 * some of the settings. DataAnnotations attributes bound the string lengths and number ranges when
 * the request is validated.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs.QrMenu;

public record UpdateQrMenuSettingsRequest
{
    /// <summary>
    /// Version (LastModified UTC) the client last read — 409 if someone else saved in between.
    /// </summary>
    [MaxLength(32)]
    public string? ExpectedVersion { get; set; }

    [MaxLength(100)]
    public string? Slug { get; set; }

    /// <summary>
    /// 253 characters is the maximum length of a DNS domain name.
    /// </summary>
    [MaxLength(253)]
    public string? CustomDomain { get; set; }

    public bool? OrderingEnabled { get; set; }

    public bool? WaiterCallEnabled { get; set; }

    public bool? BillRequestEnabled { get; set; }

    public bool? FeedbackEnabled { get; set; }

    public bool? ShowPrices { get; set; }

    public bool? ShowCampaigns { get; set; }

    public bool? ShowCalories { get; set; }

    public bool? ShowAllergens { get; set; }

    public bool? ShowPreparationTime { get; set; }

    // Loyalty alanları
    public bool? LoyaltyEnabled { get; set; }

    /// <summary>
    /// The range is inclusive, so 0 and 10000 both pass. A null value is not checked by
    /// RangeAttribute.
    /// </summary>
    [Range(0, 10000)]
    public int? LoyaltyPointsPerOrder { get; set; }

    public bool? CustomerRegistrationEnabled { get; set; }

    public bool? SmsNotificationsEnabled { get; set; }

    // Çok dil + oturum
    [MaxLength(10)]
    public string? DefaultLanguage { get; set; }

    [MaxLength(100)]
    public string? SupportedLanguages { get; set; }

    /// <summary>
    /// Allows 1 to 1440 minutes, which is up to one full day; zero fails validation.
    /// </summary>
    [Range(1, 1440)]
    public int? SessionTimeoutMinutes { get; set; }

    public bool? RequireStaffApproval { get; set; }

    /// <summary>
    /// Only the length is limited here; which mode values are accepted is not constrained by this
    /// attribute.
    /// </summary>
    [MaxLength(16)]
    public string? ApprovalMode { get; set; }

    public bool? RequireCustomerInfo { get; set; }

    // SEO / paylaşım.
    [MaxLength(200)]
    public string? MetaTitle { get; set; }

    [MaxLength(500)]
    public string? MetaDescription { get; set; }

    [MaxLength(500)]
    public string? OgImageUrl { get; set; }

    public int? ActiveThemeId { get; set; }
}
