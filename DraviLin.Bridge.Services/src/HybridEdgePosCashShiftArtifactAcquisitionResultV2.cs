/*
 * Reports whether cash-shift artifacts could be acquired, with a reason code from the listed
 * constants, the bundle pins and an optional principal lease rotation. Unavailable builds a failed
 * result that has no pins and no rotation.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosCashShiftArtifactAcquisitionResultV2(
    bool IsAvailable,
    string Reason,
    ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> BundlePins,
    HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation)
{
    internal const string AvailableReason = "edge_pos_cash_shift_artifacts_available";
    internal const string InvalidRequestReason = "edge_pos_cash_shift_artifact_request_invalid";
    internal const string ArtifactUnavailableReason = "edge_pos_cash_shift_artifact_unavailable";
    internal const string ArtifactIntegrityInvalidReason = "edge_pos_cash_shift_artifact_integrity_invalid";

    internal static HybridEdgePosCashShiftArtifactAcquisitionResultV2 Unavailable(string reason) =>
        new(false, reason, ImmutableArray<HybridEdgeCommandDispatchBundlePinV2>.Empty, null);
}
