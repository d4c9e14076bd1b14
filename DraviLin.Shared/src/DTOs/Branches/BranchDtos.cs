/*
 * Records used to list a business's branches, switch between them and choose data to copy between
 * them. A list response wraps branch summaries with the active branch id and flags for multiple
 * branches and required selection. Copy options use one boolean per kind of data plus a list of
 * staff user ids. A summary can carry a copy report, where each item is a name and a message.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using DraviLin.Shared.Enums;

namespace DraviLin.Shared.DTOs.Branches;

public sealed record BranchSummaryDto
{
    public int BusinessId { get; init; }
    public int? BusinessGroupId { get; init; }
    public string BusinessName { get; init; } = string.Empty;
    public string BranchName { get; init; } = string.Empty;
    public string? BranchCode { get; init; }
    public bool IsPrimaryBranch { get; init; }
    public bool IsActiveBranch { get; init; }
    public bool IsBusinessOwner { get; init; }
    public bool CanSwitchTo { get; init; }
    /// <summary>
    /// Defaults to ProductSelection.Both, so a summary built or deserialized without this value
    /// reports both products.
    /// </summary>
    public ProductSelection SelectedProduct { get; init; } = ProductSelection.Both;
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// When CopyReport is null, the key is left out of the serialized JSON entirely rather than
    /// written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<BranchCopyReportItemDto>? CopyReport { get; init; }
}

public sealed record BranchCopyOptionsDto
{
    public bool Menu { get; init; }
    public bool TablePlan { get; init; }
    public bool Printers { get; init; }
    public bool PaymentTypes { get; init; }
    public bool Settings { get; init; }
    public bool Campaigns { get; init; }

    /// <summary>
    /// MaxLength on a list limits its entry count to 200. A null list passes validation, and the
    /// default is an empty array.
    /// </summary>
    [MaxLength(200)]
    public IReadOnlyList<Guid>? StaffUserIds { get; init; } = Array.Empty<Guid>();
}

public sealed record BranchCopyReportItemDto
{
    public string Item { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

public sealed record BranchListResponseDto
{
    public int? ActiveBusinessId { get; init; }
    public bool HasMultipleBranches { get; init; }
    public bool RequiresBranchSelection { get; init; }
    public IReadOnlyList<BranchSummaryDto> Branches { get; init; } = Array.Empty<BranchSummaryDto>();
}
