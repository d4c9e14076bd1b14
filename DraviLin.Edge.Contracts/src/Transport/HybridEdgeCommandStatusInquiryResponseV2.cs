/*
 * Builds, serializes and parses the version 2 reply to a command status inquiry, keeping the
 * object and its byte form in one strict canonical shape. The Terminal, NotObserved and Deferred
 * factories check their arguments and go through Create, which copies identity fields from the
 * inquiry request and stamps its canonical hash. GetCanonicalJsonUtf8 writes every property in
 * fixed ordinal order with explicit nulls. Parse accepts bytes only if they rebuild, through
 * CreateParsed and that writer, to exactly the same bytes. Byte buffers that held the response or
 * the embedded result are zeroed once they are done with.
 */
using System.Buffers;
using System.Buffers.Text;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// The constructor is private, so instances come only from the factories or Parse.
/// </summary>
public sealed record HybridEdgeCommandStatusInquiryResponseV2
{
    public const int CurrentContractVersion = 2;
    /// <summary>
    /// Limit of 98,304 bytes (96 KiB), checked on Parse input and on every serialized form.
    /// </summary>
    public const int MaximumCanonicalResponseBytes = 98_304;

    /// <summary>
    /// Stores values without checking them; checks live in the factories, Create and CreateParsed.
    /// </summary>
    private HybridEdgeCommandStatusInquiryResponseV2(
        string inquiryRequestSha256, string originalAttemptId, string operationId,
        string originalRequestSha256, HybridEdgeCommandStatusInquiryDispositionV2 disposition,
        string? cloudReceiptId, string? canonicalResultJson, string? resultSha256,
        string? serverWatermark, long? resultingAggregateVersion, string? reasonCode)
    {
        InquiryRequestSha256 = inquiryRequestSha256; OriginalAttemptId = originalAttemptId;
        OperationId = operationId; OriginalRequestSha256 = originalRequestSha256;
        Disposition = disposition; CloudReceiptId = cloudReceiptId;
        CanonicalResultJson = canonicalResultJson; ResultSha256 = resultSha256;
        ServerWatermark = serverWatermark; ResultingAggregateVersion = resultingAggregateVersion;
        ReasonCode = reasonCode;
    }

    /// <summary>
    /// Not stored and always 2, and Parse rejects any other contractVersion, so a parsed instance
    /// agrees with this value.
    /// </summary>
    public int ContractVersion => CurrentContractVersion;
    public string InquiryRequestSha256 { get; }
    public string OriginalAttemptId { get; }
    public string OperationId { get; }
    public string OriginalRequestSha256 { get; }
    public HybridEdgeCommandStatusInquiryDispositionV2 Disposition { get; }
    public string? CloudReceiptId { get; }
    public string? CanonicalResultJson { get; }
    public string? ResultSha256 { get; }
    public string? ServerWatermark { get; }
    public long? ResultingAggregateVersion { get; }
    public string? ReasonCode { get; }

    /// <summary>
    /// Requires every result field and a reason code exactly when the outcome is
    /// PermanentlyRejected, so Applied or Replayed with a reason throws.
    /// </summary>
    public static HybridEdgeCommandStatusInquiryResponseV2 Terminal(
        HybridEdgeCommandStatusInquiryRequestV2 request,
        HybridEdgeCommandStatusInquiryDispositionV2 disposition,
        string cloudReceiptId, string canonicalResultJson, string resultSha256,
        string serverWatermark, long resultingAggregateVersion, string? reasonCode = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The first clause evaluates "disposition is one of the three" and then "is false", so
        // every other disposition is rejected. The result JSON must be canonical and hash to
        // resultSha256, and any failure gives the same ArgumentException without naming the field.
        if (disposition is
                HybridEdgeCommandStatusInquiryDispositionV2.Applied or
                HybridEdgeCommandStatusInquiryDispositionV2.Replayed or
                HybridEdgeCommandStatusInquiryDispositionV2.PermanentlyRejected is false ||
            !IsIdentity(cloudReceiptId, 128) || !IsSha256(resultSha256) ||
            !IsBoundedText(serverWatermark, 256) || resultingAggregateVersion < 0 ||
            !IsCanonicalResult(canonicalResultJson, resultSha256) ||
            disposition == HybridEdgeCommandStatusInquiryDispositionV2.PermanentlyRejected != (reasonCode is not null) ||
            reasonCode is not null && !IsIdentity(reasonCode, 128))
            throw new ArgumentException("The V2 status inquiry terminal response is invalid.");
        return Create(request, disposition, cloudReceiptId, canonicalResultJson, resultSha256,
            serverWatermark, resultingAggregateVersion, reasonCode);
    }

    /// <summary>
    /// Only the request binding is filled; all result fields and the reason are null.
    /// </summary>
    public static HybridEdgeCommandStatusInquiryResponseV2 NotObserved(HybridEdgeCommandStatusInquiryRequestV2 request) =>
        Create(request, HybridEdgeCommandStatusInquiryDispositionV2.NotObserved, null, null, null, null, null, null);
    /// <summary>
    /// No result, but a reason code of 1 to 128 characters with no whitespace or control characters
    /// is required.
    /// </summary>
    public static HybridEdgeCommandStatusInquiryResponseV2 Deferred(HybridEdgeCommandStatusInquiryRequestV2 request, string reasonCode) =>
        IsIdentity(reasonCode, 128) ? Create(request, HybridEdgeCommandStatusInquiryDispositionV2.Deferred,
            null, null, null, null, null, reasonCode) :
        throw new ArgumentException("The V2 status inquiry reason is invalid.", nameof(reasonCode));

    /// <summary>
    /// Writes a compact object with property names in ordinal order, the order RequireExactObject
    /// demands, and writes absent values as explicit nulls, so all twelve properties are always
    /// present. The result JSON is embedded as an escaped string, not a nested object. Parse
    /// compares input bytes with this output, so changing order, escaping or formatting here
    /// changes which inputs Parse accepts.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8()
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            WriteNullable(writer, "canonicalResultJson", CanonicalResultJson);
            WriteNullable(writer, "cloudReceiptId", CloudReceiptId);
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WriteString("disposition", DispositionValue(Disposition));
            writer.WriteString("inquiryRequestSha256", InquiryRequestSha256);
            writer.WriteString("operationId", OperationId);
            writer.WriteString("originalAttemptId", OriginalAttemptId);
            writer.WriteString("originalRequestSha256", OriginalRequestSha256);
            WriteNullable(writer, "reasonCode", ReasonCode);
            WriteNullable(writer, "resultSha256", ResultSha256);
            if (ResultingAggregateVersion is { } aggregateVersion) writer.WriteNumber("resultingAggregateVersion", aggregateVersion);
            else writer.WriteNull("resultingAggregateVersion");
            WriteNullable(writer, "serverWatermark", ServerWatermark);
            writer.WriteEndObject();
        }
        var value = stream.ToArray();
        // The oversized buffer may hold result data, so it is zeroed before the throw.
        if (value.Length > MaximumCanonicalResponseBytes)
        {
            CryptographicOperations.ZeroMemory(value);
            throw new InvalidDataException("The V2 status inquiry response exceeds its size limit.");
        }
        return value;
    }

    /// <summary>
    /// Validates by round trip: after CreateParsed checks the fields, the rebuilt response is
    /// serialized again and must match the input byte for byte. Extra whitespace, reordered
    /// properties, other escape forms or other number forms are therefore all rejected.
    /// </summary>
    public static HybridEdgeCommandStatusInquiryResponseV2 Parse(ReadOnlySpan<byte> utf8)
    {
        if (utf8.IsEmpty || utf8.Length > MaximumCanonicalResponseBytes)
            throw new InvalidDataException("The V2 status inquiry response is empty or oversized.");
        // Owns a private copy so it can be parsed, compared and then zeroed in the finally block.
        var copy = utf8.ToArray();
        // Starts empty so the finally block can zero it even when failure comes before
        // serialization.
        byte[] canonical = [];
        try
        {
            using var document = JsonDocument.Parse(copy);
            JsonElement root = document.RootElement;
            // Checks for the twelve names in order before any GetProperty call, so a missing or
            // repeated property fails here.
            RequireExactObject(root);
            // GetInt32 throws for non-numbers or fractions, and the catch below maps that to
            // InvalidDataException.
            if (root.GetProperty("contractVersion").GetInt32() != CurrentContractVersion)
                throw new InvalidDataException("The V2 status inquiry response contract is invalid.");
            var response = CreateParsed(
                RequiredString(root, "inquiryRequestSha256"),
                RequiredString(root, "originalAttemptId"),
                RequiredString(root, "operationId"),
                RequiredString(root, "originalRequestSha256"),
                ParseDisposition(RequiredString(root, "disposition")),
                NullableString(root, "cloudReceiptId"),
                NullableString(root, "canonicalResultJson"),
                NullableString(root, "resultSha256"),
                NullableString(root, "serverWatermark"),
                NullableInt64(root, "resultingAggregateVersion"),
                NullableString(root, "reasonCode"));
            canonical = response.GetCanonicalJsonUtf8();
            // FixedTimeEquals returns false on a length mismatch as well as on any differing byte.
            if (!CryptographicOperations.FixedTimeEquals(copy, canonical))
                throw new InvalidDataException("The V2 status inquiry response is not canonical.");
            return response;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException
            or InvalidOperationException or KeyNotFoundException or FormatException
            or OverflowException)
        {
            throw new InvalidDataException("The V2 status inquiry response is invalid.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(copy);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Prints only the disposition, so identifiers, hashes and result data stay out of the string
    /// form.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeCommandStatusInquiryResponseV2)} {{ " +
        $"Disposition = {Disposition}, Identity = [REDACTED], " +
        "Result = [PROTECTED] }";

    /// <summary>
    /// The inquiry hash is computed from the request here, and attempt, operation and original
    /// request hash are copied from it, so factory callers cannot supply mismatched identities.
    /// </summary>
    private static HybridEdgeCommandStatusInquiryResponseV2 Create(
        HybridEdgeCommandStatusInquiryRequestV2 request,
        HybridEdgeCommandStatusInquiryDispositionV2 disposition,
        string? cloudReceiptId, string? canonicalResultJson, string? resultSha256,
        string? serverWatermark, long? resultingAggregateVersion, string? reasonCode)
    {
        ArgumentNullException.ThrowIfNull(request);
        return new HybridEdgeCommandStatusInquiryResponseV2(request.ComputeCanonicalSha256(),
            request.OriginalAttemptId, request.OperationId, request.OriginalRequestSha256,
            disposition, cloudReceiptId, canonicalResultJson, resultSha256, serverWatermark,
            resultingAggregateVersion, reasonCode);
    }

    /// <summary>
    /// Parse-side counterpart of the factory checks, throwing InvalidDataException: the hashes must
    /// be 64 lowercase hex characters and the ids non-empty hyphenated UUIDs.
    /// </summary>
    private static HybridEdgeCommandStatusInquiryResponseV2 CreateParsed(
        string inquiry, string attempt, string operation, string request,
        HybridEdgeCommandStatusInquiryDispositionV2 disposition, string? receipt,
        string? result, string? resultSha256, string? watermark, long? aggregateVersion, string? reason)
    {
        if (!IsSha256(inquiry) || !IsUuid(attempt) || !IsUuid(operation) || !IsSha256(request))
            throw new InvalidDataException("The V2 status inquiry response binding is invalid.");
        // These three final outcomes must carry all five result fields, each checked as in
        // Terminal.
        bool applied = disposition is
            HybridEdgeCommandStatusInquiryDispositionV2.Applied or
            HybridEdgeCommandStatusInquiryDispositionV2.Replayed or
            HybridEdgeCommandStatusInquiryDispositionV2.PermanentlyRejected;
        // PermanentlyRejected and Deferred must have a reason; the other dispositions must not
        // have one.
        bool bounded = disposition is
            HybridEdgeCommandStatusInquiryDispositionV2.PermanentlyRejected or
            HybridEdgeCommandStatusInquiryDispositionV2.Deferred;
        // The first comparison fails when a final outcome lacks any of the five fields, or when a
        // non-final one has all five.
        if (applied != (receipt is not null && result is not null && resultSha256 is not null &&
            watermark is not null && aggregateVersion is not null) ||
            applied && (!IsIdentity(receipt!, 128) || !IsCanonicalResult(result!, resultSha256!) ||
            !IsBoundedText(watermark!, 256) || aggregateVersion < 0) ||
            bounded != (reason is not null) || reason is not null && !IsIdentity(reason, 128))
            throw new InvalidDataException("The V2 status inquiry response shape is invalid.");
        return new HybridEdgeCommandStatusInquiryResponseV2(inquiry, attempt, operation,
            request, disposition, receipt, result, resultSha256, watermark, aggregateVersion, reason);
    }

    /// <summary>
    /// True only when the text parses with an object at its root, is already byte-identical to its
    /// CanonicalJsonV1 form, and that form's hex SHA-256 equals sha256 ordinally. Malformed JSON
    /// gives false; only JsonException is turned into false here.
    /// </summary>
    private static bool IsCanonicalResult(string json, string sha256)
    {
        byte[] input = Encoding.UTF8.GetBytes(json);
        byte[] canonical = [];
        try
        {
            using var document = JsonDocument.Parse(input);
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(input);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
               CryptographicOperations.FixedTimeEquals(input, canonical) &&
                string.Equals(CanonicalJsonV1.ComputeSha256Hex(canonical), sha256, StringComparison.Ordinal);
        }
        catch (JsonException) { return false; }
        finally
        {
            // Both buffers are zeroed on every path, including the false and exception paths.
            CryptographicOperations.ZeroMemory(input);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static void WriteNullable(Utf8JsonWriter writer, string name, string? value)
    {
        if (value is null) writer.WriteNull(name);
        else writer.WriteString(name, value);
    }

    /// <summary>
    /// Accepts the 36-character hyphenated form only and rejects the empty GUID; TryParseExact lets
    /// uppercase hex through.
    /// </summary>
    private static bool IsUuid(string value) => Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty;
    /// <summary>
    /// Exactly 64 characters of 0-9 or a-f; uppercase A-F fails.
    /// </summary>
    private static bool IsSha256(string? value) => value is { Length: 64 } &&
        value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// No whitespace anywhere, so "a b" fails; any other non-control character is allowed.
    /// </summary>
    private static bool IsIdentity(string? value, int maximum) => value is { Length: > 0 } &&
        value.Length <= maximum && value.All(character => !char.IsWhiteSpace(character) && !char.IsControl(character));
    /// <summary>
    /// Inner spaces are allowed but edge whitespace is not: "a b" passes and " a" fails.
    /// </summary>
    private static bool IsBoundedText(string? value, int maximum) => value is { Length: > 0 } &&
        value.Length <= maximum && string.Equals(value, value.Trim(), StringComparison.Ordinal) && value.All(character => !char.IsControl(character));

    /// <summary>
    /// Maps each disposition to its snake_case wire name, the exact inverse of ParseDisposition; an
    /// undefined enum value throws during serialization.
    /// </summary>
    private static string DispositionValue(HybridEdgeCommandStatusInquiryDispositionV2 value) => value switch
    {
        HybridEdgeCommandStatusInquiryDispositionV2.Applied => "applied",
        HybridEdgeCommandStatusInquiryDispositionV2.Replayed => "replayed",
        HybridEdgeCommandStatusInquiryDispositionV2.PermanentlyRejected => "permanently_rejected",
        HybridEdgeCommandStatusInquiryDispositionV2.NotObserved => "not_observed",
        HybridEdgeCommandStatusInquiryDispositionV2.Deferred => "deferred",
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };
    private static HybridEdgeCommandStatusInquiryDispositionV2 ParseDisposition(string value) => value switch
    {
        "applied" => HybridEdgeCommandStatusInquiryDispositionV2.Applied,
        "replayed" => HybridEdgeCommandStatusInquiryDispositionV2.Replayed,
        "permanently_rejected" => HybridEdgeCommandStatusInquiryDispositionV2.PermanentlyRejected,
        "not_observed" => HybridEdgeCommandStatusInquiryDispositionV2.NotObserved,
        "deferred" => HybridEdgeCommandStatusInquiryDispositionV2.Deferred,
        _ => throw new InvalidDataException("The V2 status inquiry disposition is invalid.")
    };
    /// <summary>
    /// Rejects numbers, booleans and nulls; the null-forgiving operator holds because the kind was
    /// checked to be String.
    /// </summary>
    private static string RequiredString(JsonElement root, string name) =>
        root.GetProperty(name).ValueKind == JsonValueKind.String ? root.GetProperty(name).GetString()! :
        throw new InvalidDataException($"The V2 status inquiry response '{name}' is invalid.");
    private static string? NullableString(JsonElement root, string name) =>
        root.GetProperty(name).ValueKind == JsonValueKind.Null ? null : RequiredString(root, name);
    /// <summary>
    /// GetInt64 throws for strings, fractions or values outside long, and Parse turns that into
    /// InvalidDataException.
    /// </summary>
    private static long? NullableInt64(JsonElement root, string name) =>
        root.GetProperty(name).ValueKind == JsonValueKind.Null ? null : root.GetProperty(name).GetInt64();
    /// <summary>
    /// Compares the names in document order, ordinally, with the fixed list, so casing, order,
    /// count and repeats all matter. A non-object root yields an empty list and fails.
    /// </summary>
    private static void RequireExactObject(JsonElement root)
    {
        string[] properties =
        [
            "canonicalResultJson", "cloudReceiptId", "contractVersion", "disposition",
            "inquiryRequestSha256", "operationId", "originalAttemptId",
            "originalRequestSha256", "reasonCode", "resultSha256",
            "resultingAggregateVersion", "serverWatermark"
        ];
        if (!(root.ValueKind == JsonValueKind.Object ? root.EnumerateObject().Select(property => property.Name).ToArray() :
                Array.Empty<string>()).SequenceEqual(properties, StringComparer.Ordinal))
            throw new InvalidDataException("The V2 status inquiry response shape is invalid.");
    }
}
