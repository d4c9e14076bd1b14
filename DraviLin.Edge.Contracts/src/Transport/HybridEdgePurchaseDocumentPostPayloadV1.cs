/*
 * Checks a UTF-8 posting request for a purchase document and keeps its bytes along with the
 * document id and expected revision read from it. Parse copies the input and requires the copy to
 * match its own canonical form byte for byte. It then walks the JSON, checking the exact property
 * sets, id formats, revision, review hash and receive lines. The helpers signal failure through
 * Invalid, and Parse rewraps the parsing exceptions it recognises, so callers only ever see
 * InvalidDataException. Parse zeroes its working buffers before it returns.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.Edge.Contracts.Transport;

public sealed class HybridEdgePurchaseDocumentPostPayloadV1
{
    /// <summary>
    /// 786_432 bytes is 768 × 1024, and the size is checked before anything is copied or parsed.
    /// </summary>
    public const int MaximumPayloadBytes = 786_432;
    private readonly byte[] _canonical;

    private HybridEdgePurchaseDocumentPostPayloadV1(
        byte[] canonical,
        Guid documentId,
        long revision)
    {
        _canonical = canonical;
        DocumentId = documentId;
        ExpectedRevision = revision;
    }

    public Guid DocumentId { get; }
    public long ExpectedRevision { get; }

    /// <summary>
    /// Returns a copy so callers cannot change the stored canonical bytes.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8() => _canonical.ToArray();

    /// <summary>
    /// Accepts canonical JSON only, at most MaximumPayloadBytes: the posting request (document,
    /// lines, receivedAt, reviewSha256) with its document header and receive lines in their exact
    /// shape. Anything else is an InvalidDataException.
    /// </summary>
    public static HybridEdgePurchaseDocumentPostPayloadV1 Parse(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > MaximumPayloadBytes)
            throw Invalid();
        // Copying into an array that Parse owns lets the finally block zero the caller's data once
        // parsing ends.
        var owned = canonicalJsonUtf8.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            canonical = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(owned);
            // Any byte or length difference from the canonical form rejects the input before the
            // JSON is read.
            if (!CryptographicOperations.FixedTimeEquals(owned, canonical))
                throw Invalid();
            using var json = JsonDocument.Parse(owned);
            var root = json.RootElement;
            RequireProperties(root, ["document", "lines", "receivedAt", "reviewSha256"]);
            var document = root.GetProperty("document");
            RequireProperties(
                document,
                ["calculation", "documentDate", "documentId", "documentNumber", "documentType",
                 "electronicDocumentId", "exchangeRateDate", "expectedRevision", "isCorrection",
                 "supplierId"],
                ["supplierName"]);
            var documentId = RequiredGuid(document, "documentId");
            RequiredGuid(document, "supplierId");
            // The revision must be a whole number that fits in a long and is at least zero.
            // reviewSha256 must be exactly 64 lowercase hex characters, so a hash containing 'A'
            // fails, and a JSON null fails the length pattern.
            if (!document.GetProperty("expectedRevision").TryGetInt64(out var revision) || revision < 0 ||
                document.GetProperty("calculation").ValueKind != JsonValueKind.Object ||
                root.GetProperty("reviewSha256").GetString() is not { Length: 64 } review ||
                !review.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f')) ||
                root.GetProperty("receivedAt").ValueKind != JsonValueKind.String ||
                root.GetProperty("lines").ValueKind != JsonValueKind.Array)
            {
                throw Invalid();
            }
            // HashSet.Add returns false for a lineId already seen, so a repeated line is rejected.
            // A baseQuantity of 0 or below is rejected too.
            var lineIds = new HashSet<Guid>();
            foreach (var line in root.GetProperty("lines").EnumerateArray())
            {
                RequireProperties(line, ["baseQuantity", "lineId"]);
                if (!lineIds.Add(RequiredGuid(line, "lineId")) ||
                    line.GetProperty("baseQuantity").GetDecimal() <= 0m)
                {
                    throw Invalid();
                }
            }

            var result = new HybridEdgePurchaseDocumentPostPayloadV1(canonical, documentId, revision);
            // Clearing the local reference leaves the array to the result alone, so the finally
            // block zeroes an empty array rather than the stored bytes.
            canonical = Array.Empty<byte>();
            return result;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or
            InvalidOperationException or FormatException or KeyNotFoundException)
        {
            throw Invalid(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(owned);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Only the lowercase hyphenated 36-character form passes. ToString("D") writes lowercase, so
    /// the round-trip comparison rejects uppercase text, and Guid.Empty is refused as well.
    /// </summary>
    private static Guid RequiredGuid(JsonElement owner, string name)
        => owner.GetProperty(name).GetString() is { } text &&
           Guid.TryParseExact(text, "D", out var value) &&
           value != Guid.Empty &&
           text == value.ToString("D")
            ? value
            : throw Invalid();

    private static void RequireProperties(
        JsonElement value, string[] names, string[]? optionalNames = null)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw Invalid();
        var expected = new HashSet<string>(names, StringComparer.Ordinal);
        var optional = new HashSet<string>(
            optionalNames ?? [], StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            // Each name is removed when first seen, so a repeated required or optional property
            // finds no entry and is rejected.
            if (!expected.Remove(property.Name) &&
                !optional.Remove(property.Name))
                throw Invalid();
        }
        // Any required name left over was missing from the object.
        if (expected.Count != 0) throw Invalid();
    }

    /// <summary>
    /// Each failure carries the same fixed message, so nothing from the payload reaches the
    /// exception text.
    /// </summary>
    private static InvalidDataException Invalid(Exception? inner = null) =>
        new("The purchase document command payload is invalid.", inner);

    /// <summary>
    /// Payload contents are left out of the text so that logs do not carry document data.
    /// </summary>
    public override string ToString() =>
        "HybridEdgePurchaseDocumentPostPayloadV1 { Payload = [REDACTED] }";
}
