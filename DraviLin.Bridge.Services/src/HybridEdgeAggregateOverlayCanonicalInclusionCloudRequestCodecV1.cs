namespace DraviLin.Bridge.Services;

/// <summary>
/// Container of a canonical inclusion request sent to Cloud.
/// </summary>
internal static class HybridEdgeAggregateOverlayCanonicalInclusionCloudRequestCodecV1
{
    internal const string ContainerSchemaId = "hybrid-edge-aggregate-overlay-canonical-inclusion-request-v1";

    /// <summary>Largest request container accepted, 4 MiB.</summary>
    internal const int MaximumEnvelopeBytes = 4 * 1024 * 1024;
}
