using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>the one stored immutable prior row for an exact receipt replay or Prepare guard.</summary>
internal sealed record HybridEdgePosOrderDiscountPriorArtifactV2(
    string ReceiptId,
    long LocalSequence,
    string TransportState,
    HybridEdgeTypedPosCommandV2? Command,
    string TransportCommandSha256,
    string CommandPayloadSha256,
    string KernelCanonicalInputSha256,
    string KernelResultSha256,
    HybridEdgePosOrderDiscountOverlayStateV2 OverlayState,
    HybridEdgePosOrderDiscountOverlayPayloadV2? Overlay,
    HybridEdgeOfflineCapabilityLeaseBinding? LeaseBinding);

/// <summary>
/// Durable lifecycle overlay stored for an order discount receipt.
/// </summary>
internal sealed record HybridEdgePosOrderDiscountStoredOverlayV2(
    string ReceiptId,
    long LocalSequence,
    int BusinessId,
    string NodeId,
    HybridEdgePosOrderDiscountOverlayStateV2 State,
    string TransportState,
    string PayloadSha256,
    HybridEdgePosOrderDiscountOverlayPayloadV2 Payload)
{
    /// <summary>True when the protected payload could not be read back.</summary>
    internal bool Opaque => Payload is null;
}

/// <summary>
/// Exact-replay recovery result. NotFound and Conflict are shared instances; Exact carries
/// the prior artifact.
/// </summary>
internal sealed record HybridEdgePosOrderDiscountExactRetryLookupV2(
    HybridEdgePosOrderDiscountExactRetryLookupKindV2 Kind,
    HybridEdgePosOrderDiscountPriorArtifactV2? Artifact)
{
    /// <summary>
    /// Shared instance with a null Artifact, so callers must check Kind before reading Artifact.
    /// </summary>
    internal static readonly HybridEdgePosOrderDiscountExactRetryLookupV2 NotFound = new(
        HybridEdgePosOrderDiscountExactRetryLookupKindV2.NotFound,
        null);

    /// <summary>
    /// Conflict also carries no artifact, being shared like NotFound and not built per lookup, so
    /// nothing about the conflicting row reaches the caller.
    /// </summary>
    internal static readonly HybridEdgePosOrderDiscountExactRetryLookupV2 Conflict = new(
        HybridEdgePosOrderDiscountExactRetryLookupKindV2.Conflict,
        null);

    /// <summary>
    /// Exact is the only kind that carries an artifact; a null artifact throws here, so an Exact
    /// result never has a null Artifact.
    /// </summary>
    internal static HybridEdgePosOrderDiscountExactRetryLookupV2 Exact(
        HybridEdgePosOrderDiscountPriorArtifactV2 artifact) =>
        new(
            HybridEdgePosOrderDiscountExactRetryLookupKindV2.Exact,
            artifact ?? throw new ArgumentNullException(nameof(artifact)));
}
