/*
 * Defines the request and response records for creating a branch, switching the active branch and
 * reading a per-branch overview, plus the period strings that overview accepts. Creation input is
 * checked through DataAnnotations attributes, so a validator must run for these limits to take
 * effect. Collections and totals default to empty or zeroed values rather than null.
 */
using DraviLin.Shared.Enums;
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs.Branches;

public sealed record CreateBranchRequestDto
{
    [Required]
    [StringLength(100, MinimumLength = 2)]
    public string BranchName { get; init; } = string.Empty;

    [StringLength(50)]
    public string? BranchCode { get; init; }

    /// <summary>
    /// Optional, but when given it must be 10 to 500 characters; StringLength treats null as valid,
    /// so omitting it passes.
    /// </summary>
    [StringLength(500, MinimumLength = 10)]
    public string? Address { get; init; }

    [StringLength(20)]
    public string? PhoneNumber { get; init; }

    [StringLength(100)]
    [EmailAddress]
    public string? Email { get; init; }

    [StringLength(50)]
    public string? TaxId { get; init; }

    /// <summary>
    /// EnumDataType fails values cast from integers that the enum does not define.
    /// </summary>
    [EnumDataType(typeof(BusinessType))]
    public BusinessType BusinessType { get; init; } = BusinessType.Restaurant;

    [EnumDataType(typeof(ProductSelection))]
    public ProductSelection SelectedProduct { get; init; } = ProductSelection.Both;

    /// <summary>
    /// The consent flags carry no validation attribute and default to false.
    /// </summary>
    public bool AcceptedTerms { get; init; }
    public bool AcceptedPrivacy { get; init; }
    public bool AcknowledgedKvkk { get; init; }
    public BranchCopyOptionsDto? CopyFrom { get; init; }
    public bool AcceptedDataProcessingAddendum { get; init; }
    public bool AcceptedSubprocessorList { get; init; }
    public bool AcceptedInternationalTransfer { get; init; }
    public bool AcceptedRetentionPolicy { get; init; }
}

public sealed record BranchSwitchRequestDto
{
    /// <summary>
    /// Opsiyonel refresh token.
    /// </summary>
    public string? RefreshToken { get; init; }
}

public sealed record BranchSwitchResponseDto
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string Token { get; init; } = string.Empty;
    public Guid UserId { get; init; }
    public string Username { get; init; } = string.Empty;
    public int BusinessId { get; init; }
    public BranchSummaryDto? ActiveBranch { get; init; }
    /// <summary>
    /// Defaults to an empty list so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<BranchSummaryDto> Branches { get; init; } = [];
}
public sealed record BranchOverviewDto
{
    public DateTime GeneratedAtUtc { get; init; }

    /// <summary>
    /// Istenen donem: <c>today</c> | <c>yesterday</c> | <c>week</c> | <c>month</c>.
    /// </summary>
    public string Period { get; init; } = BranchOverviewPeriods.Today;

    public string PublishedBridgeVersion { get; init; } = string.Empty;

    public IReadOnlyList<BranchOverviewRowDto> Branches { get; init; } = [];
    /// <summary>
    /// Zeroed totals keep Totals non-null when no branch rows are filled in.
    /// </summary>
    public BranchOverviewTotalsDto Totals { get; init; } = new() { BranchCount = 0, Revenue = 0m, OrderCount = 0, AverageOrderValue = 0m, OpenTableCount = 0, OpenOrderCount = 0 };
}

/// <summary>
/// Desteklenen <see cref="BranchOverviewDto.Period"/> degerleri.
/// </summary>
public static class BranchOverviewPeriods
{
    /// <summary>
    /// Normalize keeps only these exact lower-case strings; matching is case-sensitive, so "Week",
    /// null or any other text becomes today.
    /// </summary>
    public const string Today = "today";
    public const string Yesterday = "yesterday";
    public const string Week = "week";
    public const string Month = "month";

    /// <summary>
    /// Bilinmeyen donem <c>today</c>'e duser - ret etmez.
    /// </summary>
    public static string Normalize(string? period) => period switch
    {
        Yesterday => Yesterday,
        Week => Week,
        Month => Month,
        _ => Today
    };
}
