namespace DraviLin.Shared.DTOs.QrMenu;

/// <summary>
/// One thing the UI needs in order to know whether publishing a menu or QR has any real
/// consequences yet. No persistence and no separate DB table — derived on demand from
/// data that already drives the rest of the QR ordering pipeline (empty
/// state / readiness status).
/// </summary>
public record QrMenuReadinessDto
{
    public List<QrMenuReadinessItemDto> Items { get; set; } = new();

    /// <summary>
    /// Holds no count of its own; whoever builds this sets it, normally the number of Items with
    /// Done set, so with 3 of 5 steps done it reads 3.
    /// </summary>
    public int CompletedCount { get; set; }

    /// <summary>
    /// Normally the size of Items, so an empty list gives 0 of 0 rather than a fraction.
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// True once QR is enabled AND a non-draft active menu exists — the two things that
    /// determine whether this feature does anything for an actual customer.
    /// </summary>
    public bool ReadyToPublish { get; set; }
}

/// <summary>
/// One checklist step; Done is the only field that affects the counts.
/// </summary>
public record QrMenuReadinessItemDto
{
    /// <summary>
    /// Stable key — never displayed, used in code/tests. Label/Detail are the localized
    /// customer-facing strings (frontend-side localization path).
    /// </summary>
    public string Key { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public bool Done { get; set; }

    /// <summary>
    /// Short context line — the active menu's name, or for the items-count check how many
    /// active items it has.
    /// </summary>
    public string? Detail { get; set; }
}
