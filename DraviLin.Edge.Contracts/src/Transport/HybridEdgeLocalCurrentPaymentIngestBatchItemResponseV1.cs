/*
 * Models one item of a batch payment-ingest response: the identity fields of the single-item
 * request it answers, an HTTP-range status code and an optional base64 body. Create and
 * CreateFromBody both run Validate before the private constructor, so every instance meets the
 * same field rules. GetCanonicalJsonUtf8 writes all eight fields and passes them through
 * CanonicalJsonV1. Parse accepts bytes only if they reparse to a valid item whose canonical form
 * is byte-identical to the input. Temporary byte buffers are zeroed after use, and input failures
 * surface as InvalidDataException.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Local-current batch response item.  The response body is opaque
/// to this package except for an exact base64 length/round-trip check.
/// </summary>
public sealed record HybridEdgeLocalCurrentPaymentIngestBatchItemResponseV1
{
    /// <summary>
    /// Limit on the base64 text length in characters, checked in Validate. At 4 characters per 3
    /// bytes, 131072 characters decode to at most 98304 bytes, the 96 KiB ceiling enforced in
    /// DecodeResponseBodyUtf8.
    /// </summary>
    public const int MaximumEncodedResponseBodyBytes = 128 * 1024;

    /// <summary>
    /// Performs no checks of its own; Create reaches it only after Validate has passed.
    /// </summary>
    private HybridEdgeLocalCurrentPaymentIngestBatchItemResponseV1(
        int index,
        string operationId,
        string idempotencyKey,
        string localReceiptId,
        long localSequence,
        long expectedOrderRevision,
        int statusCode,
        string? responseBodyBase64)
    {
        Index = index;
        OperationId = operationId;
        IdempotencyKey = idempotencyKey;
        LocalReceiptId = localReceiptId;
        LocalSequence = localSequence;
        ExpectedOrderRevision = expectedOrderRevision;
        StatusCode = statusCode;
        ResponseBodyBase64 = responseBodyBase64;
    }

    public int Index { get; }
    public string OperationId { get; }
    public string IdempotencyKey { get; }
    public string LocalReceiptId { get; }
    public long LocalSequence { get; }
    public long ExpectedOrderRevision { get; }
    public int StatusCode { get; }
    public string? ResponseBodyBase64 { get; }

    public static HybridEdgeLocalCurrentPaymentIngestBatchItemResponseV1 Create(
        int index,
        string operationId,
        string idempotencyKey,
        string localReceiptId,
        long localSequence,
        long expectedOrderRevision,
        int statusCode,
        string? responseBodyBase64 = null)
    {
        Validate(
            index,
            operationId,
            idempotencyKey,
            localReceiptId,
            localSequence,
            expectedOrderRevision,
            statusCode,
            responseBodyBase64);
        return new HybridEdgeLocalCurrentPaymentIngestBatchItemResponseV1(
            index,
            operationId,
            idempotencyKey,
            localReceiptId,
            localSequence,
            expectedOrderRevision,
            statusCode,
            responseBodyBase64);
    }

    /// <summary>
    /// Copies the identity fields from the request this item answers, so they cannot drift from it.
    /// </summary>
    public static HybridEdgeLocalCurrentPaymentIngestBatchItemResponseV1 CreateFromBody(
        int index,
        HybridEdgeLocalCurrentPaymentIngestRequestV1 request,
        int statusCode,
        ReadOnlySpan<byte> responseBody)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An empty body becomes null rather than an empty string, and null is later written as
        // JSON null.
        var encoded = responseBody.IsEmpty
            ? null
            : Convert.ToBase64String(responseBody);
        return Create(
            index,
            request.OperationId,
            request.IdempotencyKey,
            request.LocalReceiptId,
            request.LocalSequence,
            request.ExpectedOrderRevision,
            statusCode,
            encoded);
    }

    /// <summary>
    /// Returns an empty array when there is no body; otherwise the caller owns the decoded bytes.
    /// </summary>
    public byte[] DecodeResponseBodyUtf8()
    {
        if (ResponseBodyBase64 is null)
        {
            return Array.Empty<byte>();
        }
        byte[] decoded;
        try
        {
            decoded = Convert.FromBase64String(ResponseBodyBase64);
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException(
                "The local-current batch response body encoding is invalid.",
                ex);
        }
        // Rejects a decoded length of 0 or above 98304 bytes, and any text that does not re-encode
        // to the identical string. For example, text containing whitespace, which FromBase64String
        // skips, does not match after re-encoding. The decoded buffer is zeroed before the throw.
        if (decoded.Length is <= 0 or > 96 * 1024 ||
            !string.Equals(
                Convert.ToBase64String(decoded),
                ResponseBodyBase64,
                StringComparison.Ordinal))
        {
            CryptographicOperations.ZeroMemory(decoded);
            throw InvalidResponse();
        }
        return decoded;
    }

    public byte[] GetCanonicalJsonUtf8()
    {
        // The null body is written as an explicit JSON null so the object always has all eight
        // keys that Parse's RequireExactObject demands.
        using var memory = new MemoryStream();
        using (var writer = new Utf8JsonWriter(memory))
        {
            writer.WriteStartObject();
            writer.WriteNumber("expectedOrderRevision", ExpectedOrderRevision);
            writer.WriteNumber("index", Index);
            writer.WriteString("idempotencyKey", IdempotencyKey);
            writer.WriteString("localReceiptId", LocalReceiptId);
            writer.WriteNumber("localSequence", LocalSequence);
            writer.WriteString("operationId", OperationId);
            if (ResponseBodyBase64 is null)
            {
                writer.WriteNull("responseBodyBase64");
            }
            else
            {
                writer.WriteString("responseBodyBase64", ResponseBodyBase64);
            }
            writer.WriteNumber("statusCode", StatusCode);
            writer.WriteEndObject();
        }
        // The uncanonicalized copy is zeroed in the finally block even if canonicalization throws;
        // only the canonical array returned to the caller survives.
        var raw = memory.ToArray();
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(raw);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    public static HybridEdgeLocalCurrentPaymentIngestBatchItemResponseV1 Parse(
        ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // The 1 KiB margin over the 128 KiB body limit covers the other seven fields and the JSON
        // syntax.
        var maximumBytes = MaximumCanonicalEncodedItemBytes();
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > maximumBytes)
        {
            throw InvalidResponse();
        }
        // The input is copied into an array owned here so it can be parsed and later zeroed.
        var owned = canonicalJsonUtf8.ToArray();
        var recanonical = Array.Empty<byte>();
        try
        {
            using var document = JsonDocument.Parse(
                owned,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 16,
                });
            var root = document.RootElement;
            // Names are compared in order, so a missing, extra, duplicated or reordered key fails.
            // For example, a repeated "index" gives nine names instead of eight.
            RequireExactObject(
                root,
                new[]
                {
                    "expectedOrderRevision", "idempotencyKey", "index",
                    "localReceiptId", "localSequence", "operationId",
                    "responseBodyBase64", "statusCode"
                });
            // A null body is accepted; any other value must be a JSON string.
            var body = root.GetProperty("responseBodyBase64");
            // GetInt32 and GetInt64 throw for non-numbers, fractions or out-of-range values. Those
            // exceptions are wrapped by the catch below.
            var response = Create(
                root.GetProperty("index").GetInt32(),
                RequiredString(root, "operationId"),
                RequiredString(root, "idempotencyKey"),
                RequiredString(root, "localReceiptId"),
                root.GetProperty("localSequence").GetInt64(),
                root.GetProperty("expectedOrderRevision").GetInt64(),
                root.GetProperty("statusCode").GetInt32(),
                body.ValueKind == JsonValueKind.Null
                    ? null
                    : RequiredString(root, "responseBodyBase64"));
            // Valid values are not enough on their own: the input must equal the canonical bytes
            // for them, so each item has exactly one accepted encoding. FixedTimeEquals also
            // returns false when the lengths differ.
            recanonical = response.GetCanonicalJsonUtf8();
            if (!CryptographicOperations.FixedTimeEquals(
                owned,
                recanonical))
            {
                throw InvalidResponse();
            }
            return response;
        }
        catch (InvalidDataException)
        {
            // Validation failures already carry this module's message and pass through unwrapped.
            throw;
        }
        catch (Exception ex)
            when (ex is JsonException or ArgumentException or FormatException or
                      InvalidOperationException or OverflowException)
        {
            // Only the listed parser and getter exception types are converted, with the original
            // kept as the inner exception. Any other exception propagates unchanged.
            throw new InvalidDataException(
                "The local-current batch response item is invalid.",
                ex);
        }
        finally
        {
            // recanonical starts as an empty array, so zeroing it is a no-op when the parse failed
            // before it was built.
            CryptographicOperations.ZeroMemory(owned);
            CryptographicOperations.ZeroMemory(recanonical);
        }
    }

    /// <summary>
    /// Enforces the ranges: index 0 to 31 (MaximumItemCount is 32), status 100 to 599, and both
    /// counters 1 to long.MaxValue - 1. Both ids must be canonical UUIDs. The body is checked only
    /// for text length here; its base64 shape is checked in DecodeResponseBodyUtf8.
    /// </summary>
    private static void Validate(
        int index,
        string operationId,
        string idempotencyKey,
        string localReceiptId,
        long localSequence,
        long expectedOrderRevision,
        int statusCode,
        string? responseBodyBase64)
    {
        if (index < 0 || index >= HybridEdgeLocalCurrentPaymentIngestBatchRequestV1.MaximumItemCount ||
            statusCode is < 100 or > 599 ||
            localSequence <= 0 ||
            localSequence == long.MaxValue ||
            expectedOrderRevision <= 0 ||
            expectedOrderRevision == long.MaxValue)
        {
            throw InvalidResponse();
        }
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(
            operationId,
            nameof(operationId));
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(
            localReceiptId,
            nameof(localReceiptId));
        ValidateIdempotencyKey(idempotencyKey);
        if (responseBodyBase64 is not null &&
            responseBodyBase64.Length > MaximumEncodedResponseBodyBytes)
        {
            throw InvalidResponse();
        }
    }

    /// <summary>
    /// 128 * 1024 + 1024 = 132096 bytes.
    /// </summary>
    private static int MaximumCanonicalEncodedItemBytes()
    {
        return 128 * 1024 + 1024;
    }

    /// <summary>
    /// RequireExactObject has already confirmed the key exists, so only the kind is checked here. A
    /// JSON null or a number is rejected.
    /// </summary>
    private static string RequiredString(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        if (value.ValueKind != JsonValueKind.String ||
            value.GetString() is not { } result)
        {
            throw InvalidResponse();
        }
        return result;
    }

    /// <summary>
    /// Accepts 1 to 128 characters, starting with an ASCII letter or digit, followed only by
    /// letters, digits or . _ : ~ -. For example, "a-1" passes, while "-a", "a b" and null fail.
    /// </summary>
    private static void ValidateIdempotencyKey(string value)
    {
        if (value is { Length: > 0 and <= 128 } &&
            char.IsAsciiLetterOrDigit(value[0]) &&
            !value.Any(character =>
                !char.IsAsciiLetterOrDigit(character) &&
                character is not '.' and not '_' and not ':' and not '~' and not '-'))
        {
            return;
        }
        throw InvalidResponse();
    }

    private static void RequireExactObject(
        JsonElement value,
        IReadOnlyCollection<string> expected)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw InvalidResponse();
        }
        var actual = value.EnumerateObject()
            .Select(property => property.Name)
            .ToArray();
        if (actual.Length != expected.Count ||
            !actual.SequenceEqual(expected, StringComparer.Ordinal))
        {
            throw InvalidResponse();
        }
    }

    /// <summary>
    /// Returns a new exception rather than throwing it, so callers can write "throw
    /// InvalidResponse()".
    /// </summary>
    private static InvalidDataException InvalidResponse()
    {
        return new InvalidDataException(
            "The local-current payment ingest batch response is invalid.");
    }
}
