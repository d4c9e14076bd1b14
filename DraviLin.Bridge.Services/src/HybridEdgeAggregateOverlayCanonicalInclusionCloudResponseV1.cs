namespace DraviLin.Bridge.Services;

/// <summary>
/// Container of Cloud's canonical inclusion answer; it echoes the exact request bundle.
/// </summary>
internal static class HybridEdgeAggregateOverlayCanonicalInclusionCloudResponseV1
{
    internal const string ContainerSchemaId = "hybrid-edge-aggregate-overlay-canonical-inclusion-response-v1";

    /// <summary>Largest answer container accepted, the transport's response bound.</summary>
    internal const int MaximumEnvelopeBytes = 4259840;
}
