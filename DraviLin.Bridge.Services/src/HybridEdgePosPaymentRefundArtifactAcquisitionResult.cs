using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Exact bundle pins of a payment refund or reversal, with the window in which the signed reversal
/// targets may be served.
/// </summary>
internal sealed record HybridEdgePosPaymentRefundArtifactAcquisitionResult(
    bool IsAvailable,
    ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> BundlePins,
    DateTimeOffset ReversalTargetsCapturedAtUtc,
    DateTimeOffset ReversalTargetsExpiresAtUtc,
    HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation = null)
{
    /// <summary>
    /// Shared failure value: no pins, no window and no lease rotation.
    /// </summary>
    internal static readonly HybridEdgePosPaymentRefundArtifactAcquisitionResult Unavailable =
        new(false, [], default, default);
}
