/*
 * Describes an inventory availability read as either Available, with a view and a fixed ready
 * reason, or Unavailable, with a caller-given reason and no view.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Represents the bounded outcome of reading Inventory Availability V1 for this
/// register alias.
/// </summary>
internal sealed record HybridEdgePosInventoryAvailabilityReadResult(
    HybridEdgePosInventoryAvailabilityReadKind Kind,
    string Reason,
    HybridEdgePosInventoryAvailabilityView? View,
    HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation)
{
    /// <summary>
    /// This is kept out of JSON output, and only Available sets it; Unavailable leaves it null.
    /// </summary>
    [JsonIgnore]
    internal HybridEdgeBundleAcquisitionResult? SourceAcquisition { get; init; }

    /// <summary>
    /// The reason is always the fixed ready text, and the source acquisition stays null when not
    /// given.
    /// </summary>
    internal static HybridEdgePosInventoryAvailabilityReadResult Available(
        HybridEdgePosInventoryAvailabilityView view,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation,
        HybridEdgeBundleAcquisitionResult? sourceAcquisition = null)
        => new(
            HybridEdgePosInventoryAvailabilityReadKind.Available,
            "inventory-availability-ready",
            view,
            principalLeaseRotation)
        {
            SourceAcquisition = sourceAcquisition,
        };

    /// <summary>
    /// The view is always null here, and the lease rotation may be omitted.
    /// </summary>
    internal static HybridEdgePosInventoryAvailabilityReadResult Unavailable(
        string reason,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation = null)
        => new(
            HybridEdgePosInventoryAvailabilityReadKind.Unavailable,
            reason,
            null,
            principalLeaseRotation);
}
