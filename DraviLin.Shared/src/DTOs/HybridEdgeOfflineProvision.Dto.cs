using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

/// <summary>
/// Business, node and device identifiers for an offline edge provision.
/// </summary>
public sealed record HybridEdgeOfflineProvisionContextDto
{
    /// <summary>Gets the tenant business id whose offline bootstrap is being provisioned.</summary>
    [Range(1, int.MaxValue)]
    public int BusinessId { get; init; }

    /// <summary>Gets the node id.</summary>
    [Required]
    [StringLength(128, MinimumLength = 1)]
    public string NodeId { get; init; } = string.Empty;

    /// <summary>Gets the device id.</summary>
    [Required]
    [StringLength(128, MinimumLength = 1)]
    public string DeviceId { get; init; } = string.Empty;
}
