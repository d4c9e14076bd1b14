/*
 * Turns post requests into canonical JSON bytes and back; both directions pass through
 * `HybridEdgePurchaseDocumentPostPayloadV1.Parse`, so only payloads that parser accepts can be
 * encoded or decoded. The intermediate buffers are zeroed once they are no longer needed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Shared.Purchasing;

public static class PurchaseDocumentCommandCodec
{
    /// <summary>
    /// Web defaults give camelCase names; matching is case-sensitive, and unknown members make
    /// deserialization fail.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    public static byte[] Encode(PurchaseDocumentPostRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Parse with the same canonical text rules used before replay keys
        // are accepted, instead of assigning meanings to arbitrary JSON bytes.
        var legacy = JsonSerializer.SerializeToUtf8Bytes(request, Json);
        // Starts empty so the `finally` block can zero it even when canonicalization throws.
        var canonical = Array.Empty<byte>();
        try
        {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(legacy);
            // The bytes returned to the caller are not zeroed here.
            return HybridEdgePurchaseDocumentPostPayloadV1.Parse(canonical).GetCanonicalJsonUtf8();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(legacy);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    public static PurchaseDocumentPostRequest Decode(ReadOnlySpan<byte> canonical)
    {
        // Exceptions from `Parse` pass through unchanged; only JSON deserialization failures and a
        // null body become `InvalidDataException`.
        var normalized = HybridEdgePurchaseDocumentPostPayloadV1.Parse(canonical)
            .GetCanonicalJsonUtf8();
        try
        {
            return JsonSerializer.Deserialize<PurchaseDocumentPostRequest>(normalized, Json)
                ?? throw new InvalidDataException("The purchase document body is missing.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The purchase document body is invalid.", exception);
        }
        finally { CryptographicOperations.ZeroMemory(normalized); }
    }
}
