/*
 * Validates and canonically serializes a batch of operations, each carrying an operation id and
 * the Base64 of an original dispatch request's canonical JSON. Create decodes every operation and
 * parses its dispatch request. It then enforces a lowercase non-empty GUID id that matches the
 * request's own id, unique ids and idempotency keys, a count of 1 to 32 and a decoded total of at
 * most 16 MiB. Create sorts the operations ordinally by id. Parse reads JSON with a fixed shape,
 * rebuilds the batch through Create and requires GetCanonicalJsonUtf8 to reproduce the input bytes
 * exactly. The input must therefore already be sorted and canonical.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgeAggregateOverlayCanonicalInclusionRequestOperationV1(
    string OperationId,
    string OriginalDispatchRequestCanonicalJsonBase64)
{
    /// <summary>
    /// The matching encoded limit, 1,792,684, is the Base64 length of this many bytes:
    /// ceil(1,344,512 / 3) × 4.
    /// </summary>
    private const int MaximumDecodedOperationBytes = 1_344_512;
    public byte[] DecodeOriginalDispatchRequestCanonicalJsonUtf8()
    {
        // Empty or too-long text is rejected before any decoding work.
        if (string.IsNullOrEmpty(OriginalDispatchRequestCanonicalJsonBase64) || OriginalDispatchRequestCanonicalJsonBase64.Length > HybridEdgeAggregateOverlayCanonicalInclusionRequestV1.MaximumEncodedOperationBytes) throw new InvalidDataException("The original dispatch request encoding is invalid.");
        byte[] decoded;
        try { decoded = Convert.FromBase64String(OriginalDispatchRequestCanonicalJsonBase64); }
        catch (FormatException exception) { throw new InvalidDataException("The original dispatch request encoding is invalid.", exception); }
        // FromBase64String tolerates forms such as embedded whitespace. Requiring the re-encoded
        // text to equal the input allows only one encoding per byte sequence.
        if (decoded.Length is 0 or > MaximumDecodedOperationBytes || !string.Equals(Convert.ToBase64String(decoded), OriginalDispatchRequestCanonicalJsonBase64, StringComparison.Ordinal))
        { CryptographicOperations.ZeroMemory(decoded); throw new InvalidDataException("The original dispatch request encoding is not canonical."); }
        // The caller owns the returned buffer and must wipe it, as Create does.
        return decoded;
    }
}

public sealed class HybridEdgeAggregateOverlayCanonicalInclusionRequestV1
{
    public const int CurrentContractVersion = 1;
    public const int MaximumOperationCount = 32;
    public const int MaximumCanonicalRequestBytes = 16 * 1024 * 1024;
    public const int MaximumEncodedOperationBytes = 1_792_684;
    private readonly ImmutableArray<HybridEdgeAggregateOverlayCanonicalInclusionRequestOperationV1> _operations;
    private HybridEdgeAggregateOverlayCanonicalInclusionRequestV1(ImmutableArray<HybridEdgeAggregateOverlayCanonicalInclusionRequestOperationV1> operations) => _operations = operations;
    public int ContractVersion => CurrentContractVersion;
    public ImmutableArray<HybridEdgeAggregateOverlayCanonicalInclusionRequestOperationV1> Operations => _operations;
    public static HybridEdgeAggregateOverlayCanonicalInclusionRequestV1 Create(IEnumerable<HybridEdgeAggregateOverlayCanonicalInclusionRequestOperationV1> operations)
    {
        ArgumentNullException.ThrowIfNull(operations);
        var values = operations.ToArray();
        // Null elements and counts of 0 or more than 32 are rejected before any decoding.
        if (values.Length is 0 or > MaximumOperationCount || values.Any(operation => operation is null)) throw InvalidRequest();
        var ordered = new List<HybridEdgeAggregateOverlayCanonicalInclusionRequestOperationV1>(values.Length);
        var operationIds = new HashSet<string>(StringComparer.Ordinal);
        var idempotencyKeys = new HashSet<string>(StringComparer.Ordinal);
        long totalInputBytes = 0;
        foreach (var operation in values)
        {
            // The id must be in lowercase hyphenated "D" form and must not be the all-zero GUID.
            // An uppercase spelling of a valid GUID fails the round-trip comparison.
            if (!TryCanonicalGuid(operation.OperationId, out var operationGuid)) throw InvalidRequest();
            var original = operation.DecodeOriginalDispatchRequestCanonicalJsonUtf8();
            try
            {
                // The checked addition turns an overflow into an exception. The running total of
                // decoded bytes across all operations is capped at 16 MiB.
                totalInputBytes = checked(totalInputBytes + original.Length);
                if (totalInputBytes > MaximumCanonicalRequestBytes) throw InvalidRequest();
                // The dispatch request must parse. Its own OperationId must equal the outer id,
                // and neither the id nor the request's idempotency key may repeat within the
                // batch.
                var parsedRequest = HybridEdgeCommandDispatchRequestV3.Parse(original).Envelope.Command;
                if (!string.Equals(operation.OperationId, parsedRequest.OperationId, StringComparison.Ordinal) ||
                    !operationIds.Add(operation.OperationId) || !idempotencyKeys.Add(parsedRequest.IdempotencyKey))
                    throw InvalidRequest();
            }
            finally { CryptographicOperations.ZeroMemory(original); }
            ordered.Add(operation);
        }
        // Ordinal sorting by id makes the stored order independent of the caller's order, so equal
        // sets serialize identically.
        return new HybridEdgeAggregateOverlayCanonicalInclusionRequestV1([.. ordered.OrderBy(static operation => operation.OperationId, StringComparer.Ordinal)]);
    }
    public byte[] GetCanonicalJsonUtf8()
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject(); writer.WriteNumber("contractVersion", ContractVersion); writer.WriteStartArray("operations");
            foreach (var operation in _operations)
            { writer.WriteStartObject(); writer.WriteString("operationId", operation.OperationId); writer.WriteString("originalDispatchRequestCanonicalJsonBase64", operation.OriginalDispatchRequestCanonicalJsonBase64); writer.WriteEndObject(); }
            writer.WriteEndArray(); writer.WriteEndObject();
        }
        // The output buffer is handed over by setting the local to empty before returning. The
        // finally block then wipes only the intermediate buffer, or the canonical buffer when the
        // size check throws.
        var unsigned = stream.ToArray(); var canonical = Array.Empty<byte>();
        try { canonical = CanonicalJsonV1.CanonicalizeToUtf8(unsigned); if (canonical.Length > MaximumCanonicalRequestBytes) throw InvalidRequest(); var result = canonical; canonical = Array.Empty<byte>(); return result; }
        finally { CryptographicOperations.ZeroMemory(unsigned); CryptographicOperations.ZeroMemory(canonical); }
    }
    public static HybridEdgeAggregateOverlayCanonicalInclusionRequestV1 Parse(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > MaximumCanonicalRequestBytes) throw InvalidRequest();
        var original = canonicalJsonUtf8.ToArray(); var equivalent = Array.Empty<byte>();
        try
        {
            // A depth of 4 allows the root object, the operations array and each operation object,
            // but no deeper nesting.
            using var document = JsonDocument.Parse(original, new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 4 });
            var root = document.RootElement; RequireExactObject(root, ["contractVersion", "operations"]);
            // A non-number or a non-Int32 value throws from GetInt32, and the catch below maps
            // that to the request error.
            if (root.GetProperty("contractVersion").GetInt32() != CurrentContractVersion) throw InvalidRequest();
            var operationsElement = root.GetProperty("operations"); if (operationsElement.ValueKind != JsonValueKind.Array) throw InvalidRequest();
            var parsed = Create(operationsElement.EnumerateArray().Select(value => { RequireExactObject(value, ["operationId", "originalDispatchRequestCanonicalJsonBase64"]); return new HybridEdgeAggregateOverlayCanonicalInclusionRequestOperationV1(RequiredString(value, "operationId"), RequiredString(value, "originalDispatchRequestCanonicalJsonBase64")); }).ToArray());
            // Byte equality rejects unsorted operations, different key order or whitespace, even
            // when the content is otherwise valid.
            equivalent = parsed.GetCanonicalJsonUtf8(); if (!CryptographicOperations.FixedTimeEquals(original, equivalent)) throw InvalidRequest();
            return parsed;
        }
        catch (InvalidDataException) { throw; }
        catch (Exception exception) when (exception is JsonException or ArgumentException or FormatException or InvalidOperationException or OverflowException or CryptographicException) { throw InvalidRequest(exception); }
        finally { CryptographicOperations.ZeroMemory(original); CryptographicOperations.ZeroMemory(equivalent); }
    }
    /// <summary>
    /// Names must appear in exactly the expected order. A duplicate or extra property changes the
    /// count and fails.
    /// </summary>
    private static void RequireExactObject(JsonElement value, IReadOnlyCollection<string> expected)
    { if (value.ValueKind != JsonValueKind.Object) throw InvalidRequest(); var names = value.EnumerateObject().Select(static property => property.Name).ToArray(); if (names.Length != expected.Count || !names.SequenceEqual(expected, StringComparer.Ordinal)) throw InvalidRequest(); }
    /// <summary>
    /// Only a JSON string is accepted. Null, numbers and other kinds are rejected.
    /// </summary>
    private static string RequiredString(JsonElement owner, string name)
    { var value = owner.GetProperty(name); return value.ValueKind == JsonValueKind.String ? value.GetString() ?? throw InvalidRequest() : throw InvalidRequest(); }
    private static bool TryCanonicalGuid(string value, out Guid parsed)
    { parsed = default; return value is not null && Guid.TryParseExact(value, "D", out parsed) && parsed != Guid.Empty && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal); }
    private static InvalidDataException InvalidRequest(Exception? inner = null) => new("The aggregate-overlay canonical inclusion request is invalid.", inner);
}
