using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Canonical forms of transport containers. A container is one JSON object naming its schema in
/// "containerSchemaId" and carrying the exact bundle it transports in "bundle".
/// </summary>
internal static class HybridEdgeTransportCanonicalization
{
    private const string SchemaProperty = "containerSchemaId";
    private const string BundleProperty = "bundle";

    /// <summary>
    /// Reads a container of the given schema, at most maximumEnvelopeBytes long, and returns the
    /// canonical JSON of its exact bundle. False for any other shape, schema or size.
    /// </summary>
    internal static bool TryNormalizeExactBundle(
        byte[] containerUtf8,
        string containerSchemaId,
        int maximumEnvelopeBytes,
        out byte[] canonicalBundleUtf8)
    {
        canonicalBundleUtf8 = [];
        if (containerUtf8 is null
            || containerUtf8.Length == 0
            || containerUtf8.Length > maximumEnvelopeBytes
            || string.IsNullOrWhiteSpace(containerSchemaId))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(
                containerUtf8,
                new JsonDocumentOptions { MaxDepth = 64 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty(SchemaProperty, out var schema)
                || schema.ValueKind != JsonValueKind.String
                || !string.Equals(schema.GetString(), containerSchemaId, StringComparison.Ordinal)
                || !root.TryGetProperty(BundleProperty, out var bundle)
                || bundle.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            canonicalBundleUtf8 = CanonicalJsonV1.CanonicalizeToUtf8(bundle.GetRawText());
            return canonicalBundleUtf8.Length > 0;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException
            or FormatException or InvalidDataException or InvalidOperationException)
        {
            canonicalBundleUtf8 = [];
            return false;
        }
    }
}
