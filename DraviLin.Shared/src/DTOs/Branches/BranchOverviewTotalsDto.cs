namespace DraviLin.Shared.DTOs.Branches;

/// <summary>Aggregated totals across the branches the /branches page is
/// viewing — the totals row the design shows at the top.</summary>
/// <remarks>
/// Every value describes the VISIBLE set of branches once the view filter
/// has been applied, never the whole tenant. The numbers are derived from
/// the per-branch figures by whoever serves the read, so every client
/// renders the same totals rather than each one re-deriving them.
/// </remarks>
public sealed record BranchOverviewTotalsDto
{
    /// <summary>How many branches the aggregate spans — the viewer's
    /// manageable set once the filter has been applied.</summary>
    public required int BranchCount { get; init; }

    /// <summary>Day-to-date revenue summed across the VISIBLE
    /// branches.</summary>
    public required decimal Revenue { get; init; }

    /// <summary>Day-to-date completed order count summed across the
    /// visible branches.</summary>
    public required int OrderCount { get; init; }

    /// <summary>The average order value across the visible
    /// set.</summary>
    public required decimal AverageOrderValue { get; init; }

    /// <summary>Tables holding open tickets right now, summed across the
    /// visible branches.</summary>
    public required int OpenTableCount { get; init; }

    /// <summary>Open orders right now, summed across the visible
    /// branches.</summary>
    public required int OpenOrderCount { get; init; }
}
