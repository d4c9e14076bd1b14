/*
 * Loads a node's cached print-settings bundle, decodes the envelope's canonical payload into a
 * JSON object, and extracts a route's template subtree.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

/// <summary>Reads and isolates the optional Edge-V1 sanitized printer template from the exact configuration snapshot.</summary>
internal static class HybridEdgePrinterTemplateV1
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    internal static async Task<JsonObject?> ReadNewestSettingsAsync(
        LocalNodeEdgeBundleCacheStore bundles, string bundleType, int businessId,
        string nodeId, CancellationToken cancellationToken)
    {
        var artifact = await bundles.TryGetNodePrintSettingsAsync(bundleType, businessId, nodeId, cancellationToken).ConfigureAwait(false);
        // Returns null when no cached artifact exists.
        return artifact is null ? null : Parse(artifact);
    }

    internal static JsonObject? Parse(LocalNodeEdgeBundleCacheArtifact artifact)
    {
        var envelope = JsonSerializer.Deserialize<EdgeBundleEnvelopeV1>(
            artifact.ResponseBodyUtf8.Span, JsonOptions);
        // A null envelope, or a payload that is not a JSON object, yields null.
        if (envelope is null)
            return null;
        var payloadBytes = envelope.DecodeCanonicalPayloadUtf8();
        try
        {
            return JsonNode.Parse(payloadBytes) as JsonObject;
        }
        finally
        {
            // The decoded payload bytes are zeroed after parsing, whether or not parsing succeeds.
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>Copies only the server-sanitized template; printer profiles and device transport paths never enter this tree.</summary>
    internal static JsonObject? TemplateOf(JsonObject? route)
    {
        if (route is null)
            return null;
        // Deep-cloned so edits to the template never change the route. A route without a template
        // yields an empty object.
        var template = route["template"]?.DeepClone() as JsonObject ?? new JsonObject();
        // The route's paperWidth is copied only when the template has no width in either casing
        // and the route value is a JSON number.
        if (template["PaperWidth"] is null && template["paperWidth"] is null &&
            route["paperWidth"] is JsonValue width && width.GetValueKind() == JsonValueKind.Number)
        {
            template["PaperWidth"] = width.DeepClone();
        }
        return template;
    }
}
