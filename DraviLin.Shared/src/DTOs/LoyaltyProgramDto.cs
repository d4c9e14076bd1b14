/*
 * Defines the read model of a loyalty program plus create and update inputs checked through data
 * annotations. The read model's Version is a uint; the update's Version is nullable. Create
 * defaults yield a program that passes validation when optional fields are omitted.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

public class LoyaltyProgramDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public decimal PointsPerCurrency { get; set; }
    public decimal CurrencyPerPoint { get; set; }
    public int MinimumPointsToRedeem { get; set; }
    public int? MaximumPointsPerOrder { get; set; }
    public int? PointExpirationDays { get; set; }
    public bool HasTierSystem { get; set; }
    public int? BirthdayBonusPoints { get; set; }
    public int? ReferralBonusPoints { get; set; }
    public int? WelcomeBonusPoints { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public uint Version { get; set; }
}

public class CreateLoyaltyProgramDto
{
    [Required(ErrorMessage = "Program adı zorunludur")]
    [MaxLength(200)]
    public string Name { get; set; } = string.Empty;
    
    [MaxLength(1000)]
    public string? Description { get; set; }
    
    public bool IsActive { get; set; } = true;
    
    /// <summary>
    /// Range bounds are doubles checked against a decimal; the default of 1 lies within 0.01 to
    /// 1000, so an omitted value passes.
    /// </summary>
    [Range(0.01, 1000.0, ErrorMessage = "Puan/TL oranı 0.01 ile 1000 arasında olmalıdır")]
    public decimal PointsPerCurrency { get; set; } = 1;
    
    /// <summary>
    /// The default of 0.01 sits within 0.001 to 1000; this lower bound is ten times smaller than
    /// the one on PointsPerCurrency.
    /// </summary>
    [Range(0.001, 1000.0, ErrorMessage = "TL/Puan oranı 0.001 ile 1000 arasında olmalıdır")]
    public decimal CurrencyPerPoint { get; set; } = 0.01m;
    
    [Range(1, 100000)]
    public int MinimumPointsToRedeem { get; set; } = 100;
    
    [Range(0, 1000000)]
    public int? MaximumPointsPerOrder { get; set; }
    
    /// <summary>
    /// PointExpirationDays has no Range attribute, so null, zero or negative values all pass
    /// annotation checks.
    /// </summary>
    public int? PointExpirationDays { get; set; }
    
    public bool HasTierSystem { get; set; }
    
    [Range(0, 1000000)]
    public int? BirthdayBonusPoints { get; set; }
    
    [Range(0, 1000000)]
    public int? ReferralBonusPoints { get; set; }
    
    [Range(0, 1000000)]
    public int? WelcomeBonusPoints { get; set; }
}

/// <summary>
/// No defaults are set, so an omitted PointsPerCurrency, CurrencyPerPoint or MinimumPointsToRedeem
/// stays 0 and fails its Range check; Range failures here use the default message text.
/// </summary>
public class UpdateLoyaltyProgramDto
{
    public uint? Version { get; set; }
    [Required(ErrorMessage = "Program adı zorunludur")]
    [MaxLength(200)]
    public string Name { get; set; } = string.Empty;
    
    [MaxLength(1000)]
    public string? Description { get; set; }
    
    public bool IsActive { get; set; }
    
    [Range(0.01, 1000.0)]
    public decimal PointsPerCurrency { get; set; }
    
    [Range(0.001, 1000.0)]
    public decimal CurrencyPerPoint { get; set; }
    
    [Range(1, 100000)]
    public int MinimumPointsToRedeem { get; set; }
    
    [Range(0, 1000000)]
    public int? MaximumPointsPerOrder { get; set; }
    
    public int? PointExpirationDays { get; set; }
    
    public bool HasTierSystem { get; set; }
    
    [Range(0, 1000000)]
    public int? BirthdayBonusPoints { get; set; }
    
    [Range(0, 1000000)]
    public int? ReferralBonusPoints { get; set; }
    
    [Range(0, 1000000)]
    public int? WelcomeBonusPoints { get; set; }
}
