/*
 * Defines receipt-print contract records and a strict parser for the receipt-print request
 * payload. Parse checks the byte bound and requires an object with exactly the five known property
 * names. It then builds and validates the record, re-serializes it through
 * CreateCanonicalJsonUtf8, and rejects the input unless those bytes match exactly. Validation also
 * requires the embedded receipt JSON to already be canonical and its SHA-256 hex to match.
 * Temporary byte buffers are zeroed after use.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgePosReceiptPrintPrepaymentSourceStepV1(
    string OperationId,
    string CommandType,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    string CommandSha256,
    string KernelResultSha256)
{
    /// <summary>
    /// These are the camel-case names of the record's six values, in ordinal order; for example,
    /// "commandSha256" sorts before "commandType" because 'S' precedes 'T'.
    /// </summary>
    internal static readonly string[] Properties =
    {
        "commandSha256", "commandType", "kernelResultSha256",
        "operationId", "previousOrderVersion", "resultingOrderVersion"
    };
}

public sealed record HybridEdgePosReceiptPrintPrepaymentPaymentTransitionV1(
    string CanonicalJson,
    string Sha256)
{
    internal static readonly string[] Properties = { "canonicalJson", "sha256" };
}

public sealed record HybridEdgePosReceiptPrintRequestedPayloadV1(
    long ExpectedOrderVersion,
    string OrderSnapshotSha256,
    string OrderSyncId,
    string ReceiptPayloadJson,
    string ReceiptPayloadSha256)
{
    public const int ContractVersion = 1;

    private static readonly string[] RootProperties =
    {
        "expectedOrderVersion", "orderSnapshotSha256", "orderSyncId",
        "receiptPayloadJson", "receiptPayloadSha256"
    };

    public static HybridEdgePosReceiptPrintRequestedPayloadV1 Parse(
        ReadOnlySpan<byte> canonicalPayloadUtf8)
    {
        // Empty input and input above 524,288 bytes are rejected before any parsing.
        if (canonicalPayloadUtf8.IsEmpty || canonicalPayloadUtf8.Length > 524_288)
            throw new InvalidDataException("The receipt print payload is outside its bound.");
        // ToArray copies the span so JsonDocument can own the buffer; comments and trailing commas
        // fail parsing, as does nesting deeper than 32.
        using var document = JsonDocument.Parse(canonicalPayloadUtf8.ToArray(), new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 32
        });
        var root = document.RootElement;
        // The shape check runs before GetProperty so that a missing name surfaces as
        // InvalidDataException rather than a lookup failure.
        RequireExactShape(root);
        var value = new HybridEdgePosReceiptPrintRequestedPayloadV1(
            root.GetProperty("expectedOrderVersion").GetInt64(),
            root.GetProperty("orderSnapshotSha256").GetString()!,
            root.GetProperty("orderSyncId").GetString()!,
            root.GetProperty("receiptPayloadJson").GetString()!,
            root.GetProperty("receiptPayloadSha256").GetString()!);
        Validate(value);
        // This round trip rejects any input whose key order, whitespace or escaping differs from
        // the canonical serializer's output.
        var canonical = value.CreateCanonicalJsonUtf8();
        try
        {
            // FixedTimeEquals returns false on a length mismatch, so extra trailing bytes also
            // fail.
            if (!CryptographicOperations.FixedTimeEquals(canonicalPayloadUtf8, canonical))
                throw new InvalidDataException("The receipt print payload is not canonical.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
        return value;
    }

    public byte[] CreateCanonicalJsonUtf8()
    {
        // Validating first means an invalid record can never be serialized.
        Validate(this);
        var raw = JsonSerializer.SerializeToUtf8Bytes(new
        {
            expectedOrderVersion = ExpectedOrderVersion,
            orderSnapshotSha256 = OrderSnapshotSha256,
            orderSyncId = OrderSyncId,
            receiptPayloadJson = ReceiptPayloadJson,
            receiptPayloadSha256 = ReceiptPayloadSha256
        });
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(raw);
        }
        finally
        {
            // The intermediate buffer is cleared whether canonicalization succeeds or throws.
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    private static void Validate(HybridEdgePosReceiptPrintRequestedPayloadV1 value)
    {
        // The version must be at least 1, and the receipt JSON must be non-blank and at most
        // 262,144 characters.
        if (value.ExpectedOrderVersion <= 0
            || !IsCanonicalGuid(value.OrderSyncId)
            || !IsSha(value.OrderSnapshotSha256)
            || !IsSha(value.ReceiptPayloadSha256)
            || string.IsNullOrWhiteSpace(value.ReceiptPayloadJson)
            || value.ReceiptPayloadJson.Length > 262_144)
            throw new InvalidDataException("The receipt print payload binding is invalid.");
        // The receipt string must equal its own canonical form, and the hash is checked against
        // those canonical bytes.
        var canonicalReceipt = CanonicalJsonV1.CanonicalizeToUtf8(value.ReceiptPayloadJson);
        try
        {
            if (!string.Equals(value.ReceiptPayloadJson, Encoding.UTF8.GetString(canonicalReceipt), StringComparison.Ordinal)
                || !string.Equals(value.ReceiptPayloadSha256,
                    CanonicalJsonV1.ComputeSha256Hex(canonicalReceipt), StringComparison.Ordinal))
                throw new InvalidDataException("The receipt print content is not canonical.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalReceipt);
        }
    }

    private static void RequireExactShape(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The receipt print payload must be an object.");
        var names = root.EnumerateObject().Select(static value => value.Name).ToArray();
        // With five names where one is repeated, the count check passes but Distinct yields four,
        // so the payload fails.
        if (names.Length != RootProperties.Length
            || names.Distinct(StringComparer.Ordinal).Count() != names.Length
            || names.Any(value => !RootProperties.Contains(value, StringComparer.Ordinal)))
            throw new InvalidDataException("The receipt print payload shape is invalid.");
    }

    /// <summary>
    /// Guid.Empty is rejected, and because ToString("D") emits lowercase, an uppercase GUID fails
    /// the ordinal comparison.
    /// </summary>
    private static bool IsCanonicalGuid(string? value)
        => value is not null
           && Guid.TryParseExact(value, "D", out var parsed)
           && parsed != Guid.Empty
           && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// The value must be exactly 64 characters, each 0-9 or lowercase a-f.
    /// </summary>
    private static bool IsSha(string? value)
        => value is { Length: 64 } && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
