/*
 * Carries one QR menu's settings as a plain record: its slug, custom-domain verification state,
 * feature and display flags, loyalty, language, session and approval options, page metadata,
 * active theme and timestamps. Property initializers supply defaults, so an instance built without
 * them has ordering, waiter calls, prices, campaigns, allergens and staff approval switched on.
 */
namespace DraviLin.Shared.DTOs.QrMenu
{
    /// <summary>
    /// QR Menu ayarları DTO.
    /// </summary>
    public record QrMenuSettingsDto
    {
        public int Id { get; set; }
        public string Slug { get; set; } = string.Empty;
        public string? CustomDomain { get; set; }
        public string? CustomDomainStatus { get; set; }
        public string? CustomDomainVerificationToken { get; set; }
        public DateTime? CustomDomainVerifiedAt { get; set; }
        public DateTime? CustomDomainLastCheckedAt { get; set; }
        /// <summary>
        /// Flags with no initializer start false.
        /// </summary>
        public bool OrderingEnabled { get; set; } = true;
        public bool WaiterCallEnabled { get; set; } = true;
        public bool BillRequestEnabled { get; set; }
        public bool FeedbackEnabled { get; set; }
        public bool ShowPrices { get; set; } = true;
        public bool ShowCampaigns { get; set; } = true;
        public bool ShowCalories { get; set; }
        public bool ShowAllergens { get; set; } = true;
        public bool ShowPreparationTime { get; set; }
        public bool LoyaltyEnabled { get; set; }
        /// <summary>
        /// Defaults to 10 points per order, whatever LoyaltyEnabled is set to.
        /// </summary>
        public int LoyaltyPointsPerOrder { get; set; } = 10;
        public bool CustomerRegistrationEnabled { get; set; }
        public bool SmsNotificationsEnabled { get; set; }
        public string DefaultLanguage { get; set; } = "tr";
        /// <summary>
        /// Holds several language codes in one comma-separated string, such as "tr,en", which
        /// includes the default "tr".
        /// </summary>
        public string SupportedLanguages { get; set; } = "tr,en";
        /// <summary>
        /// The default of 120 minutes is two hours.
        /// </summary>
        public int SessionTimeoutMinutes { get; set; } = 120;
        public bool RequireStaffApproval { get; set; } = true;
        /// <summary>
        /// A free-text mode defaulting to "notify"; this record accepts any string.
        /// </summary>
        public string ApprovalMode { get; set; } = "notify";
        /// <summary>Onay ile "Beklet" aksiyonu kullanılabilir mi.</summary>
        public bool HoldApprovalAvailable { get; set; } = true;
        public bool RequireCustomerInfo { get; set; } = false;
        public string? MetaTitle { get; set; }
        public string? MetaDescription { get; set; }
        public string? OgImageUrl { get; set; }
        public int? ActiveThemeId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public string Version { get; set; } = string.Empty;
    }
}
