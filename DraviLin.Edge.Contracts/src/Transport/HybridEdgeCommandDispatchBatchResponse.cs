/*
 * Defines a replayable batch response contract: a per-item record and an aggregate of up to 32
 * such items. Each item holds an index, two identifiers, a status code, an optional content type,
 * a Base64 body and optional hash, key id and signature strings. Both types are built only through
 * validating factories and serialize to canonical JSON by writing properties in a fixed order and
 * passing the bytes through CanonicalJsonV1. Parsing runs the other way: the batch splits its
 * items array, parses each element with the item parser, rebuilds itself through Create, then
 * reserializes and compares bytes with the input, so only the exact canonical encoding is
 * accepted. Temporary parse and serialization buffers are zeroed, and malformed input surfaces as
 * InvalidDataException.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>One item's replayable bounded transport response.</summary>
public sealed record HybridEdgeCommandDispatchBatchItemResponseV1
{
    /// <summary>
    /// Upper bound on the Base64 text length of a body, in characters; 131,072 Base64 characters
    /// decode to at most 98,304 bytes, which is the decoded cap DecodeBody enforces.
    /// </summary>
    public const int MaximumEncodedResponseBodyBytes = 131_072;

    /// <summary>
    /// Private so every instance passes through Create, which runs Validate first; the constructor
    /// itself only assigns.
    /// </summary>
    private HybridEdgeCommandDispatchBatchItemResponseV1(
        int index,
        string attemptId,
        string operationId,
        int statusCode,
        string? contentType,
        string? responseBodyBase64,
        string? responseSha256,
        string? responseSigningKeyId,
        string? responseSignature)
    {
        Index = index;
        AttemptId = attemptId;
        OperationId = operationId;
        StatusCode = statusCode;
        ContentType = contentType;
        ResponseBodyBase64 = responseBodyBase64;
        ResponseSha256 = responseSha256;
        ResponseSigningKeyId = responseSigningKeyId;
        ResponseSignature = responseSignature;
    }

    /// <summary>
    /// Limited by Validate to 0 through 31; the batch requires it to be unique but not equal to the
    /// item's array position.
    /// </summary>
    public int Index { get; }

    public string AttemptId { get; }

    public string OperationId { get; }

    public int StatusCode { get; }

    public string? ContentType { get; }

    /// <summary>
    /// Body stays in Base64 form; null stands for no body, and DecodeResponseBodyUtf8 turns it back
    /// into bytes.
    /// </summary>
    public string? ResponseBodyBase64 { get; }

    public string? ResponseSha256 { get; }

    public string? ResponseSigningKeyId { get; }

    public string? ResponseSignature { get; }

    /// <summary>
    /// Every check in Validate runs before construction, so a violation throws and no instance
    /// exists with out-of-range fields.
    /// </summary>
    public static HybridEdgeCommandDispatchBatchItemResponseV1 Create(
        int index,
        string attemptId,
        string operationId,
        int statusCode,
        string? contentType,
        string? responseBodyBase64,
        string? responseSha256 = null,
        string? responseSigningKeyId = null,
        string? responseSignature = null)
    {
        Validate(
            index,
            attemptId,
            operationId,
            statusCode,
            contentType,
            responseBodyBase64,
            responseSha256,
            responseSigningKeyId,
            responseSignature);
        return new HybridEdgeCommandDispatchBatchItemResponseV1(
            index,
            attemptId,
            operationId,
            statusCode,
            contentType,
            responseBodyBase64,
            responseSha256,
            responseSigningKeyId,
            responseSignature);
    }

    public static HybridEdgeCommandDispatchBatchItemResponseV1 CreateFromBody(
        int index,
        string attemptId,
        string operationId,
        int statusCode,
        string? contentType,
        ReadOnlySpan<byte> responseBody,
        string? responseSha256 = null,
        string? responseSigningKeyId = null,
        string? responseSignature = null)
    {
        // An empty span maps to a null body rather than an empty string, so an empty body
        // serializes as JSON null and decodes to an empty array.
        string? body = responseBody.IsEmpty ? null : Convert.ToBase64String(responseBody);
        return Create(
            index,
            attemptId,
            operationId,
            statusCode,
            contentType,
            body,
            responseSha256,
            responseSigningKeyId,
            responseSignature);
    }

    /// <summary>
    /// Decodes the transport response body.
    /// </summary>
    public byte[] DecodeResponseBodyUtf8()
    {
        // Returns a new empty array when no body is stored; otherwise DecodeBody re-checks the
        // size and Base64 form, so this can throw InvalidDataException even for an instance Create
        // accepted, since Validate bounds only the text length.
        return ResponseBodyBase64 is null ? [] : DecodeBody(ResponseBodyBase64);
    }

    public byte[] GetCanonicalJsonUtf8()
    {
        using var stream = new MemoryStream();
        byte[] raw;
        using (var writer = new Utf8JsonWriter(stream))
        {
            // Properties are written in ordinal name order, the same order Parse demands through
            // RequireExactObject; changing either list alone makes every round trip fail.
            writer.WriteStartObject();
            writer.WriteString("attemptId", AttemptId);
            // Null optionals are written as explicit JSON null so all nine properties are always
            // present, as the exact-object check requires.
            WriteNullableString(writer, "contentType", ContentType);
            writer.WriteNumber("index", Index);
            writer.WriteString("operationId", OperationId);
            WriteNullableString(writer, "responseBodyBase64", ResponseBodyBase64);
            WriteNullableString(writer, "responseSha256", ResponseSha256);
            WriteNullableString(writer, "responseSignature", ResponseSignature);
            WriteNullableString(writer, "responseSigningKeyId", ResponseSigningKeyId);
            writer.WriteNumber("statusCode", StatusCode);
            writer.WriteEndObject();
        }

        // The stream contents are copied out so the uncanonicalized bytes can be zeroed in finally
        // whether canonicalization succeeds or throws.
        raw = stream.ToArray();
        try
        {
            return DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(raw);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    public static HybridEdgeCommandDispatchBatchItemResponseV1 Parse(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // Size gate before any parsing: 131,072 + 8,192 = 139,264 bytes, room for a maximal body
        // plus the other fields.
        if (canonicalJsonUtf8.IsEmpty
            || canonicalJsonUtf8.Length > MaximumCanonicalEncodedItemBytes())
        {
            throw InvalidResponse();
        }

        // Copied into an owned array so the finally block can zero it; the caller's span is left
        // untouched.
        var source = canonicalJsonUtf8.ToArray();
        byte[] canonical = [];
        try
        {
            using var document = JsonDocument.Parse(source, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 8
            });
            JsonElement root = document.RootElement;
            // Requires exactly these names in exactly this order, so a missing, extra, duplicated
            // or reordered property is rejected before any value is read.
            RequireExactObject(
                root,
                [
                    "attemptId",
                    "contentType",
                    "index",
                    "operationId",
                    "responseBodyBase64",
                    "responseSha256",
                    "responseSignature",
                    "responseSigningKeyId",
                    "statusCode"
                ]);

            // GetInt32 throws InvalidOperationException for a non-number and FormatException for a
            // fraction or out-of-range value; both are wrapped below as InvalidDataException.
            int index = root.GetProperty("index").GetInt32();
            string attemptId = RequiredString(root, "attemptId");
            string operationId = RequiredString(root, "operationId");
            int statusCode = root.GetProperty("statusCode").GetInt32();
            var response = Create(
                index,
                attemptId,
                operationId,
                statusCode,
                OptionalString(root, "contentType"),
                OptionalString(root, "responseBodyBase64"),
                OptionalString(root, "responseSha256"),
                OptionalString(root, "responseSigningKeyId"),
                OptionalString(root, "responseSignature"));
            // Reserializing and comparing byte-for-byte rejects any non-canonical spelling of
            // otherwise valid data, such as added whitespace; FixedTimeEquals also returns false
            // when the lengths differ.
            canonical = response.GetCanonicalJsonUtf8();
            if (!CryptographicOperations.FixedTimeEquals(source, canonical))
            {
                throw InvalidResponse();
            }

            return response;
        }
        catch (System.IO.InvalidDataException)
        {
            // Already the contract's error type, so it propagates as is instead of being nested
            // inside another InvalidDataException.
            throw;
        }
        catch (Exception ex) when (
            ex is JsonException
            or ArgumentException
            or FormatException
            or InvalidOperationException
            or OverflowException)
        {
            throw new System.IO.InvalidDataException(
                "The Hybrid Edge command dispatch batch response item is invalid.",
                ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(source);
            // canonical starts as an empty array, so zeroing it does nothing when parsing failed
            // before it was assigned.
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static void Validate(
        int index,
        string attemptId,
        string operationId,
        int statusCode,
        string? contentType,
        string? responseBodyBase64,
        string? responseSha256,
        string? responseSigningKeyId,
        string? responseSignature)
    {
        // The range comes from the batch type's MaximumItemCount, so valid indexes are 0 through
        // 31.
        if (index is < 0 or >= HybridEdgeCommandDispatchBatchResponseV1.MaximumItemCount)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(attemptId, nameof(attemptId));
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(operationId, nameof(operationId));
        // Accepts 100 through 599; for example 204 passes and 600 throws.
        if (statusCode is < 100 or > 599)
        {
            throw new ArgumentOutOfRangeException(nameof(statusCode));
        }

        if (contentType is not null
            && contentType.Length > 256)
        {
            throw new ArgumentException(
                "The batch response content type is oversized.",
                nameof(contentType));
        }

        // Oversized body text throws InvalidDataException rather than ArgumentException, the same
        // error type a failed decode produces.
        if (responseBodyBase64 is not null
            && responseBodyBase64.Length > MaximumEncodedResponseBodyBytes)
        {
            throw InvalidResponse();
        }

        // Limits are in UTF-16 characters: 128 for the hash, 256 for the key id and 4,096 for the
        // signature; a null value skips the check.
        ValidateOptionalMetadata(responseSha256, 128, nameof(responseSha256));
        ValidateOptionalMetadata(responseSigningKeyId, 256, nameof(responseSigningKeyId));
        ValidateOptionalMetadata(responseSignature, 4_096, nameof(responseSignature));
    }

    private static void ValidateOptionalMetadata(
        string? value,
        int maximumLength,
        string parameterName)
    {
        if (value is null)
        {
            return;
        }

        if (value.Length > maximumLength)
        {
            throw new ArgumentException(
                "A bounded response metadata value is required.",
                parameterName);
        }
    }

    private static byte[] DecodeBody(string value)
    {
        if (value.Length > MaximumEncodedResponseBodyBytes)
        {
            throw InvalidResponse();
        }

        byte[] body;
        try
        {
            body = Convert.FromBase64String(value);
        }
        catch (FormatException ex)
        {
            throw new System.IO.InvalidDataException(
                "The batch response body encoding is invalid.",
                ex);
        }

        // Decoded output must be 1 to 98,304 bytes and must re-encode to the exact input, which
        // rejects Base64 that Convert accepts but would not itself produce, such as embedded
        // whitespace; the buffer is zeroed before throwing.
        if (body.Length is 0 or > 98_304
            || !string.Equals(Convert.ToBase64String(body), value, StringComparison.Ordinal))
        {
            CryptographicOperations.ZeroMemory(body);
            throw InvalidResponse();
        }

        return body;
    }

    private static int MaximumCanonicalEncodedItemBytes()
    {
        return MaximumEncodedResponseBodyBytes + 8_192;
    }

    /// <summary>
    /// The property is known to exist because RequireExactObject ran first; any non-string kind,
    /// including JSON null, throws.
    /// </summary>
    private static string RequiredString(JsonElement owner, string name)
    {
        JsonElement value = owner.GetProperty(name);
        return value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? throw InvalidResponse()
            : throw InvalidResponse();
    }

    /// <summary>
    /// Strings and JSON null are accepted; numbers, booleans, objects and arrays throw.
    /// </summary>
    private static string? OptionalString(JsonElement owner, string name)
    {
        JsonElement value = owner.GetProperty(name);
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Null => null,
            _ => throw InvalidResponse()
        };
    }

    private static void RequireExactObject(
        JsonElement value,
        IReadOnlyCollection<string> expected)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw InvalidResponse();
        }

        // Names are taken in document order and compared ordinally, so a duplicate name shows up
        // as a count or sequence mismatch.
        string[] names = value.EnumerateObject().Select(static property => property.Name).ToArray();
        if (names.Length != expected.Count
            || !names.SequenceEqual(expected, StringComparer.Ordinal))
        {
            throw InvalidResponse();
        }
    }

    private static void WriteNullableString(
        Utf8JsonWriter writer,
        string name,
        string? value)
    {
        if (value is null)
        {
            writer.WriteNull(name);
        }
        else
        {
            writer.WriteString(name, value);
        }
    }

    private static System.IO.InvalidDataException InvalidResponse()
    {
        return new System.IO.InvalidDataException(
            "The Hybrid Edge command dispatch batch response item is invalid.");
    }
}

/// <summary>
/// Replayable aggregate transport response.
/// </summary>
public sealed class HybridEdgeCommandDispatchBatchResponseV1
{
    public const int CurrentContractVersion = 1;
    /// <summary>
    /// Bounds both the number of items and the item Index range; the item type's Validate reads it
    /// too.
    /// </summary>
    public const int MaximumItemCount = 32;
    /// <summary>
    /// Cap of 16,777,216 bytes, applied after serializing and before parsing.
    /// </summary>
    public const int MaximumCanonicalResponseBytes = 16_777_216;

    private readonly ImmutableArray<HybridEdgeCommandDispatchBatchItemResponseV1> _items;

    private HybridEdgeCommandDispatchBatchResponseV1(
        ImmutableArray<HybridEdgeCommandDispatchBatchItemResponseV1> items)
    {
        _items = items;
    }

    public int ContractVersion => CurrentContractVersion;

    public ImmutableArray<HybridEdgeCommandDispatchBatchItemResponseV1> Items => _items;

    public static HybridEdgeCommandDispatchBatchResponseV1 Create(
        IEnumerable<HybridEdgeCommandDispatchBatchItemResponseV1> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Materialized once so the checks and the stored array see the same sequence.
        var values = items.ToArray();
        // An empty batch, more than 32 items or any null element is rejected.
        if (values.Length > MaximumItemCount
            || values.Length == 0
            || values.Any(static item => item is null))
        {
            throw InvalidResponse();
        }

        // Index and OperationId must each be unique across the batch, while AttemptId is not
        // compared; two items both using index 2 throw.
        var operations = new HashSet<string>(StringComparer.Ordinal);
        var indexes = new HashSet<int>();
        foreach (HybridEdgeCommandDispatchBatchItemResponseV1 item in values)
        {
            if (item.Index is < 0 or >= MaximumItemCount
                || !indexes.Add(item.Index)
                || !operations.Add(item.OperationId))
            {
                throw InvalidResponse();
            }
        }

        // Items keep the order given and are not sorted by Index, so the serialized bytes depend
        // on the caller's order.
        return new HybridEdgeCommandDispatchBatchResponseV1(ImmutableArray.Create(values));
    }

    public byte[] GetCanonicalJsonUtf8()
    {
        using var stream = new MemoryStream();
        byte[] raw;
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WriteStartArray("items");
            foreach (HybridEdgeCommandDispatchBatchItemResponseV1 item in _items)
            {
                // Each item's canonical bytes are embedded as a raw value with input validation
                // still on, then zeroed once written.
                byte[] canonical = item.GetCanonicalJsonUtf8();
                try
                {
                    writer.WriteRawValue(canonical, skipInputValidation: false);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(canonical);
                }
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        raw = stream.ToArray();
        byte[] result = [];
        try
        {
            result = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(raw);
            // Checked on the canonical form because that is the byte form Parse later measures
            // against the same limit.
            if (result.Length > MaximumCanonicalResponseBytes)
            {
                throw InvalidResponse();
            }

            // Ownership handoff: result is reset to an empty array before returning, so the
            // finally block zeroes that instead of the caller's bytes; on any throw, result still
            // points at the output and is wiped.
            byte[] ownedResult = result;
            result = [];
            return ownedResult;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(result);
        }
    }

    public static HybridEdgeCommandDispatchBatchResponseV1 Parse(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        if (canonicalJsonUtf8.IsEmpty
            || canonicalJsonUtf8.Length > MaximumCanonicalResponseBytes)
        {
            throw InvalidResponse();
        }

        var source = canonicalJsonUtf8.ToArray();
        var parsedItems = new List<HybridEdgeCommandDispatchBatchItemResponseV1>();
        byte[] itemBytes = [];
        byte[] canonical = [];
        try
        {
            // Depth 16 allows the root object, the items array and each item object.
            using var document = JsonDocument.Parse(source, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 16
            });
            JsonElement root = document.RootElement;
            RequireExactObject(root, ["contractVersion", "items"]);
            // Only contract version 1 is accepted; a non-integer version throws from GetInt32 and
            // is wrapped below.
            if (root.GetProperty("contractVersion").GetInt32() != CurrentContractVersion)
            {
                throw InvalidResponse();
            }

            JsonElement itemsElement = root.GetProperty("items");
            if (itemsElement.ValueKind != JsonValueKind.Array)
            {
                throw InvalidResponse();
            }

            int observed = 0;
            foreach (JsonElement candidate in itemsElement.EnumerateArray())
            {
                // Counting during enumeration fails on the 33rd element before it is parsed.
                if (++observed > MaximumItemCount)
                {
                    throw InvalidResponse();
                }

                // Each element's raw text is re-encoded and handed to the item parser, which
                // enforces that element's canonical form; the buffer is zeroed and reset so
                // finally only wipes one still in use when an exception interrupts.
                itemBytes = System.Text.Encoding.UTF8.GetBytes(candidate.GetRawText());
                parsedItems.Add(HybridEdgeCommandDispatchBatchItemResponseV1.Parse(itemBytes));
                CryptographicOperations.ZeroMemory(itemBytes);
                itemBytes = [];
            }

            // Create applies the batch-level rules the item parser cannot see: a non-empty list
            // and no duplicate Index or OperationId.
            var typed = Create(parsedItems);
            canonical = typed.GetCanonicalJsonUtf8();
            // Whole-document comparison rejects differences outside the items, such as whitespace
            // around the array or between elements.
            if (!CryptographicOperations.FixedTimeEquals(source, canonical))
            {
                throw InvalidResponse();
            }

            return typed;
        }
        catch (System.IO.InvalidDataException)
        {
            throw;
        }
        catch (Exception ex) when (
            ex is JsonException
            or ArgumentException
            or FormatException
            or InvalidOperationException
            or OverflowException)
        {
            throw new System.IO.InvalidDataException(
                "The Hybrid Edge command dispatch batch response is invalid.",
                ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(source);
            CryptographicOperations.ZeroMemory(itemBytes);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Reports only the version and item count, so identifiers, bodies and signatures stay out of
    /// the text.
    /// </summary>
    public override string ToString()
    {
        return $"{nameof(HybridEdgeCommandDispatchBatchResponseV1)} {{ " +
               $"ContractVersion = {ContractVersion}, Items = {_items.Length} }}";
    }

    private static void RequireExactObject(
        JsonElement value,
        IReadOnlyCollection<string> expected)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw InvalidResponse();
        }

        string[] names = value.EnumerateObject().Select(static property => property.Name).ToArray();
        if (names.Length != expected.Count
            || !names.SequenceEqual(expected, StringComparer.Ordinal))
        {
            throw InvalidResponse();
        }
    }

    private static System.IO.InvalidDataException InvalidResponse()
    {
        return new System.IO.InvalidDataException(
            "The Hybrid Edge command dispatch batch response is invalid.");
    }
}
