/*
 * Carries QR menu settings as a mutable record whose property initializers act as defaults, so an
 * instance built without values enables ordering, waiter calls and bill requests and uses language
 * "tr".
 */
namespace DraviLin.Shared.DTOs.QrMenu;

/// <summary>
/// Record equality compares the two list properties by reference, so two instances whose lists hold
/// equal contents in different list objects are not equal.
/// </summary>
public record QrMenuSettingsInfo
{
    public bool OrderingEnabled { get; set; } = true;
    public bool WaiterCallEnabled { get; set; } = true;
    public bool BillRequestEnabled { get; set; } = true;
    public bool ShowPrices { get; set; } = true;
    public bool ShowCampaigns { get; set; } = true;
    public bool ShowCalories { get; set; } = false;
    public bool ShowAllergens { get; set; } = true;
    public bool ShowPreparationTime { get; set; } = false;
    public string DefaultLanguage { get; set; } = "tr";
    public List<string> SupportedLanguages { get; set; } = new() { "tr" };
    /// <summary>
    /// Defaults to 120 minutes, that is two hours.
    /// </summary>
    public int SessionTimeoutMinutes { get; set; } = 120;
    public bool FeedbackEnabled { get; set; } = true;
    public bool RequireCustomerInfo { get; set; } = false;
    public bool RequireStaffApproval { get; set; } = true;
    public bool LoyaltyEnabled { get; set; } = false;
    public int LoyaltyPointsPerOrder { get; set; } = 0;
    public bool CustomerRegistrationEnabled { get; set; } = false;

    // Service availability
    public bool CanAcceptOrders { get; set; } = true;

    // Call buttons (Garson Cagir ekrani)
    public List<QrCallButtonInfo> CallButtons { get; set; } = new();

    // Google Review
    public string? GoogleReviewUrl { get; set; }
}

public sealed record QrCallButtonInfo(string Key, string Label, string Icon);
