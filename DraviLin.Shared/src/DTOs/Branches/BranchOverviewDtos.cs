using System;
using System.Collections.Generic;

namespace DraviLin.Shared.DTOs.Branches;

/// <summary>
/// One row of the cross-branch overview — what a head office owner sees
/// for every branch side by side. <c>DraviLin.Shared</c>
/// only — no server or hub type — so the page provider, the API
/// controller, the aggregation service and the web client all bind to one
/// shape.
/// </summary>
/// <remarks>
/// <para>
/// The row reports every branch the owner can see, including the ones
/// they cannot switch to: <see cref="CanSwitchTo"/> is the flag that
/// decides whether the front end draws a switch button next to the row.
/// </para>
/// <para>
/// <see cref="BusinessId"/> is a tenant key, not a resource id — the owner
/// selects a branch by it.
/// </para>
/// <para>
/// A branch that could not be read leaves its own field <c>null</c> and
/// names the problem in <see cref="Problem"/>, so the page renders the
/// rest of the cards normally.
/// </para>
/// </remarks>
public sealed record BranchOverviewRowDto
{
    /// <summary>
    /// The branch's <c>business_id</c> tenant key.
    /// </summary>
    public int BusinessId { get; init; }

    /// <summary>
    /// The branch's display name.
    /// </summary>
    public string BranchName { get; init; } = string.Empty;

    /// <summary>
    /// <c>True</c> for the company's main branch.
    /// </summary>
    public bool IsPrimaryBranch { get; init; }

    /// <summary>
    /// <c>True</c> when <see cref="BusinessId"/> is the branch the
    /// caller's session currently operates. That branch's card shows as
    /// already-selected and is not switchable.
    /// </summary>
    public bool IsActiveBranch { get; init; }

    /// <summary>
    /// <c>True</c> when the front end may draw a switch button: the
    /// caller is a <c>HeadOfficeOwner</c> and this is not the active
    /// branch.
    /// </summary>
    public bool CanSwitchTo { get; init; }

    /// <summary>
    /// <c>True</c> when the caller may see this branch's sales and
    /// open-order figures.
    /// </summary>
    public bool CanViewFigures { get; init; }

    /// <summary>
    /// <c>True</c> when the caller may see this branch's cash figures.
    /// </summary>
    public bool CanViewCash { get; init; }

    /// <summary>
    /// First day the overview's sales figures cover.
    /// </summary>
    public DateTime? PeriodStartDate { get; init; }

    /// <summary>
    /// Last day the overview's sales figures cover.
    /// </summary>
    public DateTime? PeriodEndDate { get; init; }

    /// <summary>
    /// Sales figures for the period, or <c>null</c> when they are not shown
    /// or could not be read.
    /// </summary>
    public BranchOverviewSalesDto? Sales { get; init; }

    /// <summary>
    /// Open orders and tables, or <c>null</c> when they are not shown or
    /// could not be read.
    /// </summary>
    public BranchOverviewOpenDto? Open { get; init; }

    /// <summary>
    /// Cash shift state, or <c>null</c> when it is not shown or could not
    /// be read.
    /// </summary>
    public BranchOverviewCashDto? Cash { get; init; }

    /// <summary>
    /// The bridges reporting for this branch.
    /// </summary>
    public IReadOnlyList<BranchOverviewBridgeDto> Bridges { get; init; } = Array.Empty<BranchOverviewBridgeDto>();

    /// <summary>
    /// What went wrong reading this branch, or <c>null</c> when nothing did.
    /// </summary>
    public string? Problem { get; init; }
}

/// <summary>
/// Sales figures of one branch over the overview's period.
/// </summary>
public sealed record BranchOverviewSalesDto
{
    public decimal Revenue { get; init; }

    public int OrderCount { get; init; }

    /// <summary>
    /// Carried as its own value, so the client shows it as sent instead of dividing Revenue by
    /// OrderCount; a branch with no orders would otherwise divide by zero.
    /// </summary>
    public decimal AverageOrderValue { get; init; }

    /// <summary>
    /// A separate count; nothing in this shape says whether these orders are also in OrderCount.
    /// </summary>
    public int CancelledOrderCount { get; init; }

    /// <summary>
    /// Held in decimal like Revenue, so money adds up without binary rounding.
    /// </summary>
    public decimal ComplimentaryValue { get; init; }
}

/// <summary>
/// Orders and tables currently open at one branch.
/// </summary>
public sealed record BranchOverviewOpenDto
{
    /// <summary>
    /// Counts orders open right now, not over the period.
    /// </summary>
    public int OpenOrderCount { get; init; }

    public int OpenTableCount { get; init; }
}

/// <summary>
/// Cash shift state of one branch.
/// </summary>
public sealed record BranchOverviewCashDto
{
    public bool ShiftOpen { get; init; }

    /// <summary>
    /// Null when no shift is open; the suffix marks the value as UTC, so the client converts it to
    /// local time before display.
    /// </summary>
    public DateTime? ShiftOpenedAtUtc { get; init; }

    /// <summary>
    /// Stays a decimal rather than nullable, so a branch with no closed shift or no count carries
    /// zero; read it together with ClosedShiftCount.
    /// </summary>
    public decimal Difference { get; init; }

    public int ClosedShiftCount { get; init; }
}

/// <summary>
/// One bridge reporting for a branch.
/// </summary>
public sealed record BranchOverviewBridgeDto
{
    /// <summary>
    /// May be null, so display code needs a fallback label.
    /// </summary>
    public string? MachineName { get; init; }

    public string? Version { get; init; }

    /// <summary>
    /// Null when the bridge has never been heard from, which the card should not read as a recent
    /// contact.
    /// </summary>
    public DateTimeOffset? LastHeardAtUtc { get; init; }

    /// <summary>
    /// Null means the count was not reported, distinct from zero pending items.
    /// </summary>
    public int? PendingSyncCount { get; init; }

    /// <summary>
    /// Null means the count was not reported, distinct from zero items needing review.
    /// </summary>
    public int? NeedsReviewCount { get; init; }
}
