/*
 * Holds an availability view with source and catalog hashes, revision, sequence, validity window,
 * component facts and product presentations for JSON output.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel.Inventory;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Revision and sequence serialize as JSON strings, and both timestamps go through the canonical
/// UTC converter.
/// </summary>
internal sealed record HybridEdgePosInventoryAvailabilityView(
    string Authority,
    string SourceBundleType,
    string SourceGenerationSha256,
    string CatalogGenerationSha256,
    [property: JsonNumberHandling(JsonNumberHandling.WriteAsString)] long ProjectionRevision,
    [property: JsonNumberHandling(JsonNumberHandling.WriteAsString)] long LocalSequence,
    string ProjectionSha256,
    [property: JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))] DateTimeOffset IssuedAtUtc,
    [property: JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))] DateTimeOffset ExpiresAtUtc,
    ImmutableArray<HybridEdgePosInventoryAvailabilityComponentFact> Components,
    ImmutableArray<HybridEdgePosInventoryAvailabilityPresentation> Products)
{
    /// <summary>
    /// Authority text for a locally operational view.
    /// </summary>
    internal const string LocalOperationalAuthority = "local-operational";
}
