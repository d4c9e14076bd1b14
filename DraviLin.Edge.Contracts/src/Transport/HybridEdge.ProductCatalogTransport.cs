/*
 * Builds and parses the sold-out message body as canonical JSON with exactly two properties.
 * Creation validates the stable id, writes it with Utf8JsonWriter, canonicalizes it through
 * CanonicalJsonV1 and rejects results over 256 bytes. Parsing checks the property names and their
 * order, rebuilds the payload from the parsed value and accepts the input only if the bytes match.
 * As a result, each value has a single accepted encoding, and the temporary buffers are zeroed
 * after use.
 */
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>Operational product state only. This message must never carry price, name, image or descriptions.</summary>
public sealed record HybridEdgePosProductSoldOutPayloadV1(
    string ProductStableSyncId,
    bool SoldOut)
{
    public const int MaximumCanonicalPayloadBytes = 256;

    /// <summary>
    /// Parse compares names in this exact order with ordinal comparison, so an extra, missing,
    /// duplicated or reordered property fails.
    /// </summary>
    private static readonly string[] Properties = ["productStableSyncId", "soldOut"];

    public static byte[] CreateCanonicalPayload(HybridEdgePosProductSoldOutPayloadV1 value)
    {
        // Validate throws when NormalizeStableId would change the id, so an id that needs
        // normalizing is rejected instead of being silently rewritten.
        var validated = Validate(value);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("productStableSyncId", validated.ProductStableSyncId);
            writer.WriteBoolean("soldOut", validated.SoldOut);
            writer.WriteEndObject();
        }
        var raw = stream.ToArray();
        // The raw writer output is zeroed in finally whether canonicalization succeeds or throws.
        // An oversized canonical buffer is zeroed before the throw because it is never returned.
        try
        {
            var canonical = CanonicalJsonV1.CanonicalizeToUtf8(raw);
            if (canonical.Length > MaximumCanonicalPayloadBytes)
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonical);
                throw Invalid();
            }
            return canonical;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(raw);
        }
    }

    public byte[] CreateCanonicalPayload() => CreateCanonicalPayload(this);

    /// <summary>
    /// Accepts only the exact canonical bytes CreateCanonicalPayload writes for the parsed value;
    /// anything else is an InvalidDataException.
    /// </summary>
    public static HybridEdgePosProductSoldOutPayloadV1 Parse(ReadOnlySpan<byte> canonicalPayloadJsonUtf8)
    {
        if (canonicalPayloadJsonUtf8.IsEmpty || canonicalPayloadJsonUtf8.Length > MaximumCanonicalPayloadBytes)
            throw Invalid();
        // The span is copied into an array so JsonDocument can parse it and FixedTimeEquals can
        // compare it. The finally block zeroes this copy.
        var expected = canonicalPayloadJsonUtf8.ToArray();
        byte[]? regenerated = null;
        try
        {
            using var document = JsonDocument.Parse(expected);
            var root = document.RootElement;
            // The soldOut kind is not checked here. A non-boolean value makes GetBoolean throw
            // InvalidOperationException, which the catch below wraps.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.EnumerateObject().Select(property => property.Name).SequenceEqual(Properties, StringComparer.Ordinal) ||
                root.GetProperty("productStableSyncId").ValueKind != JsonValueKind.String)
            {
                throw Invalid();
            }
            var value = new HybridEdgePosProductSoldOutPayloadV1(
                root.GetProperty("productStableSyncId").GetString()!,
                root.GetProperty("soldOut").GetBoolean());
            // Regenerating runs Validate and canonicalization again. FixedTimeEquals returns false
            // when the lengths differ, so any encoding other than the regenerated one fails.
            regenerated = CreateCanonicalPayload(value);
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expected, regenerated))
                throw Invalid();
            return value;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            throw Invalid(exception);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(expected);
            if (regenerated is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(regenerated);
        }
    }

    private static HybridEdgePosProductSoldOutPayloadV1 Validate(
        HybridEdgePosProductSoldOutPayloadV1 value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (HybridEdgePosOrderCommandGuardV1.NormalizeStableId(
            value.ProductStableSyncId,
            nameof(value.ProductStableSyncId)) != value.ProductStableSyncId)
        {
            throw Invalid();
        }
        return value;
    }

    private static InvalidDataException Invalid(Exception? inner = null) =>
        new("The product sold-out payload is invalid.", inner);
}
