using DraviLin.Shared.Constants;

namespace DraviLin.Shared.Models;

/// <summary>
/// A table of a business, with its area and occupancy. The table board copies these fields.
/// </summary>
public class Table
{
    public int Id { get; set; }

    /// <summary>
    /// Synchronization identity of the table row.
    /// </summary>
    public Guid? SyncId { get; set; } = Guid.NewGuid();

    public int BusinessId { get; set; }

    public string Name { get; set; } = string.Empty;

    public int Capacity { get; set; }

    public bool IsOccupied { get; set; }

    public bool IsActive { get; set; } = true;

    public bool IsClosed { get; set; }

    public string? Status { get; set; } = TableStatusConstants.Free;

    public int? AreaId { get; set; }

    public string? AreaName { get; set; }

    public int? AreaColumns { get; set; }

    public int Position { get; set; }

    public string? LastMovedFromTableName { get; set; }

    public DateTime? LastMovedAt { get; set; }

    /// <summary>
    /// Raised on each occupancy change, so order requests can check they saw the latest state.
    /// </summary>
    public long OccupancyVersion { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? UpdatedAt { get; set; }
}
