/*
 * Models one V2 response to a dispatched edge command and converts it to and from a single exact
 * canonical UTF-8 JSON form. Every instance goes through Create, which ties fields to the
 * disposition. Applied, Replayed and PermanentlyRejected must carry full terminal evidence: a
 * receipt, result JSON matching its SHA-256, a watermark and a non-negative aggregate version.
 * Deferred, Conflict and NotObserved carry only a reason code. GetCanonicalJsonUtf8 writes all
 * eleven members in a fixed order with explicit nulls. Parse rebuilds the record through Create
 * and accepts input only if re-serializing it gives identical bytes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgeCommandDispatchResponseV2
{
    public const int CurrentContractVersion = 2;
    /// <summary>
    /// The result limit counts the UTF-8 bytes of canonicalResultJson. The result is then embedded
    /// as an escaped string inside the envelope, so a result under 64 KiB can still push the
    /// envelope past 96 KiB, and GetCanonicalJsonUtf8 then throws.
    /// </summary>
    public const int MaximumCanonicalResultBytes = 64 * 1024;
    public const int MaximumCanonicalResponseBytes = 96 * 1024;

    /// <summary>
    /// Assigns without checks; only Create calls it, so the factories and Parse cannot skip
    /// validation.
    /// </summary>
    private HybridEdgeCommandDispatchResponseV2(
        string attemptId,
        string operationId,
        string requestSha256,
        HybridEdgeCommandDispatchResponseDispositionV2 disposition,
        string? cloudReceiptId,
        string? canonicalResultJson,
        string? resultSha256,
        string? serverWatermark,
        long? resultingAggregateVersion,
        string? reasonCode)
    {
        AttemptId = attemptId;
        OperationId = operationId;
        RequestSha256 = requestSha256;
        Disposition = disposition;
        CloudReceiptId = cloudReceiptId;
        CanonicalResultJson = canonicalResultJson;
        ResultSha256 = resultSha256;
        ServerWatermark = serverWatermark;
        ResultingAggregateVersion = resultingAggregateVersion;
        ReasonCode = reasonCode;
    }

    /// <summary>
    /// Fixed per type; Parse rejects any other value in the input.
    /// </summary>
    public int ContractVersion => CurrentContractVersion;

    public string AttemptId { get; }

    public string OperationId { get; }

    public string RequestSha256 { get; }

    public HybridEdgeCommandDispatchResponseDispositionV2 Disposition { get; }

    public string? CloudReceiptId { get; }

    public string? CanonicalResultJson { get; }

    public string? ResultSha256 { get; }

    public string? ServerWatermark { get; }

    public long? ResultingAggregateVersion { get; }

    public string? ReasonCode { get; }

    /// <summary>
    /// The disposition is supplied by the caller, but non-null evidence is rejected by Create for
    /// anything except Applied, Replayed and PermanentlyRejected. The reason code must be null for
    /// the first two and valid for the third.
    /// </summary>
    public static HybridEdgeCommandDispatchResponseV2 Terminal(
        string attemptId,
        string operationId,
        string requestSha256,
        HybridEdgeCommandDispatchResponseDispositionV2 disposition,
        string cloudReceiptId,
        string canonicalResultJson,
        string resultSha256,
        string serverWatermark,
        long resultingAggregateVersion,
        string? reasonCode = null)
        => Create(
            attemptId,
            operationId,
            requestSha256,
            disposition,
            cloudReceiptId,
            canonicalResultJson,
            resultSha256,
            serverWatermark,
            resultingAggregateVersion,
            reasonCode);

    /// <summary>
    /// This and the next two factories differ only in disposition: all evidence is null and the
    /// reason code is required.
    /// </summary>
    public static HybridEdgeCommandDispatchResponseV2 Deferred(
        string attemptId,
        string operationId,
        string requestSha256,
        string reasonCode)
        => Create(
            attemptId,
            operationId,
            requestSha256,
            HybridEdgeCommandDispatchResponseDispositionV2.Deferred,
            cloudReceiptId: null,
            canonicalResultJson: null,
            resultSha256: null,
            serverWatermark: null,
            resultingAggregateVersion: null,
            reasonCode);

    public static HybridEdgeCommandDispatchResponseV2 Conflict(
        string attemptId,
        string operationId,
        string requestSha256,
        string reasonCode)
        => Create(
            attemptId,
            operationId,
            requestSha256,
            HybridEdgeCommandDispatchResponseDispositionV2.Conflict,
            cloudReceiptId: null,
            canonicalResultJson: null,
            resultSha256: null,
            serverWatermark: null,
            resultingAggregateVersion: null,
            reasonCode);

    public static HybridEdgeCommandDispatchResponseV2 NotObserved(
        string attemptId,
        string operationId,
        string requestSha256,
        string reasonCode)
        => Create(
            attemptId,
            operationId,
            requestSha256,
            HybridEdgeCommandDispatchResponseDispositionV2.NotObserved,
            cloudReceiptId: null,
            canonicalResultJson: null,
            resultSha256: null,
            serverWatermark: null,
            resultingAggregateVersion: null,
            reasonCode);

    /// <summary>
    /// Property names are written in ordinal alphabetical order, matching the expected array in
    /// RequireExactObject. Missing values are written as JSON null rather than omitted. Renaming or
    /// reordering any write breaks Parse for every input.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8()
    {
        using var stream = new MemoryStream();
        // The inner block disposes the writer, flushing its buffered output, before stream.ToArray
        // reads the bytes.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("attemptId", AttemptId);
            WriteNullableString(writer, "canonicalResultJson", CanonicalResultJson);
            WriteNullableString(writer, "cloudReceiptId", CloudReceiptId);
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WriteString("disposition", DispositionValue(Disposition));
            writer.WriteString("operationId", OperationId);
            WriteNullableString(writer, "reasonCode", ReasonCode);
            writer.WriteString("requestSha256", RequestSha256);
            WriteNullableString(writer, "resultSha256", ResultSha256);
            // A nullable long cannot go through WriteNullableString, so null is handled here.
            if (ResultingAggregateVersion is { } version)
                writer.WriteNumber("resultingAggregateVersion", version);
            else
                writer.WriteNull("resultingAggregateVersion");
            WriteNullableString(writer, "serverWatermark", ServerWatermark);
            writer.WriteEndObject();
        }

        var bytes = stream.ToArray();
        if (bytes.Length > MaximumCanonicalResponseBytes)
        {
            // The rejected buffer is wiped before the exception leaves, so the oversized bytes are
            // not left readable.
            CryptographicOperations.ZeroMemory(bytes);
            throw new InvalidDataException("The V2 command response exceeds its size limit.");
        }

        return bytes;
    }

    public static HybridEdgeCommandDispatchResponseV2 Parse(ReadOnlySpan<byte> utf8)
    {
        // Length is checked before anything is copied or parsed.
        if (utf8.IsEmpty || utf8.Length > MaximumCanonicalResponseBytes)
            throw new InvalidDataException("The V2 command response is empty or oversized.");

        // Working on a private copy lets the finally block wipe it without touching the caller's
        // span.
        var copy = utf8.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            using var document = JsonDocument.Parse(copy);
            var root = document.RootElement;
            // The shape check comes first, so every GetProperty call below finds its member.
            RequireExactObject(root);
            // A non-number here makes GetInt32 throw InvalidOperationException, and a non-integer
            // throws FormatException; both become InvalidDataException in the catch.
            if (root.GetProperty("contractVersion").GetInt32() != CurrentContractVersion)
                throw new InvalidDataException("The V2 command response contract is invalid.");

            // Create's ArgumentException for inconsistent metadata is converted below into
            // InvalidDataException.
            var response = Create(
                RequiredString(root, "attemptId"),
                RequiredString(root, "operationId"),
                RequiredString(root, "requestSha256"),
                ParseDisposition(RequiredString(root, "disposition")),
                OptionalString(root, "cloudReceiptId"),
                OptionalString(root, "canonicalResultJson"),
                OptionalString(root, "resultSha256"),
                OptionalString(root, "serverWatermark"),
                OptionalInt64(root, "resultingAggregateVersion"),
                OptionalString(root, "reasonCode"));
            canonical = response.GetCanonicalJsonUtf8();
            if (!CryptographicOperations.FixedTimeEquals(copy, canonical))
                throw new InvalidDataException("The V2 command response is not canonical.");
            return response;
        }
        catch (Exception exception) when (exception is not InvalidDataException)
        {
            // Only these parse and validation exception types are wrapped; anything else is
            // rethrown unchanged.
            if (exception is JsonException or ArgumentException or FormatException or InvalidOperationException or OverflowException)
                throw new InvalidDataException("The V2 command response is invalid.", exception);
            throw;
        }
        finally
        {
            // Runs on success too; the returned record holds strings, not these arrays. canonical
            // starts as an empty array so wiping it is harmless if serialization never ran.
            CryptographicOperations.ZeroMemory(copy);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Replaces the record's generated ToString, which would print every property. Only the
    /// disposition is shown.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgeCommandDispatchResponseV2)} {{ " +
           $"Disposition = {Disposition}, Identity = [REDACTED], " +
           "Result = [PROTECTED] }";

    private static HybridEdgeCommandDispatchResponseV2 Create(
        string attemptId,
        string operationId,
        string requestSha256,
        HybridEdgeCommandDispatchResponseDispositionV2 disposition,
        string? cloudReceiptId,
        string? canonicalResultJson,
        string? resultSha256,
        string? serverWatermark,
        long? resultingAggregateVersion,
        string? reasonCode)
    {
        // The identity fields are checked for every disposition.
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(attemptId, nameof(attemptId));
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(operationId, nameof(operationId));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(requestSha256, nameof(requestSha256));
        // Rejects integers cast to the enum that name no member.
        if (!Enum.IsDefined(disposition))
            throw new ArgumentOutOfRangeException(nameof(disposition));

        // These three are terminal dispositions, so all five evidence fields are required.
        if (disposition is HybridEdgeCommandDispatchResponseDispositionV2.Applied
            or HybridEdgeCommandDispatchResponseDispositionV2.Replayed
            or HybridEdgeCommandDispatchResponseDispositionV2.PermanentlyRejected)
        {
            ValidateTerminalEvidence(
                cloudReceiptId,
                canonicalResultJson,
                resultSha256,
                serverWatermark,
                resultingAggregateVersion);
            // A permanent rejection must explain itself with a reason code, while an applied or
            // replayed result must carry none.
            if (disposition == HybridEdgeCommandDispatchResponseDispositionV2.PermanentlyRejected)
                ValidateReasonCode(reasonCode);
            else if (reasonCode is not null)
                throw InvalidMetadata();
        }
        else
        {
            // Non-terminal responses must carry no evidence at all, and a reason code is required.
            if (cloudReceiptId is not null || canonicalResultJson is not null ||
                resultSha256 is not null || serverWatermark is not null ||
                resultingAggregateVersion is not null)
                throw InvalidMetadata();
            ValidateReasonCode(reasonCode);
        }

        return new HybridEdgeCommandDispatchResponseV2(
            attemptId,
            operationId,
            requestSha256,
            disposition,
            cloudReceiptId,
            canonicalResultJson,
            resultSha256,
            serverWatermark,
            resultingAggregateVersion,
            reasonCode);
    }

    private static void ValidateTerminalEvidence(
        string? cloudReceiptId,
        string? canonicalResultJson,
        string? resultSha256,
        string? serverWatermark,
        long? resultingAggregateVersion)
    {
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(cloudReceiptId, nameof(cloudReceiptId));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(resultSha256, nameof(resultSha256));
        HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(serverWatermark, 4096, nameof(serverWatermark));
        // The pattern matches both null and negative values. For example, null and -1 throw, while
        // 0 passes.
        if (resultingAggregateVersion is not >= 0)
            throw new ArgumentOutOfRangeException(nameof(resultingAggregateVersion));
        // The JSON parse and hash run last, after the cheaper format checks have passed.
        ValidateCanonicalResult(canonicalResultJson, resultSha256!);
    }

    /// <summary>
    /// The result must be non-empty, at most 64 KiB of UTF-8 and a JSON object. It must already
    /// equal its CanonicalJsonV1 form byte for byte, and its hash must equal expectedSha256.
    /// </summary>
    private static void ValidateCanonicalResult(string? canonicalResultJson, string expectedSha256)
    {
        if (string.IsNullOrEmpty(canonicalResultJson))
            throw new ArgumentException("A canonical terminal result is required.", nameof(canonicalResultJson));

        var copy = Encoding.UTF8.GetBytes(canonicalResultJson);
        var canonical = Array.Empty<byte>();
        try
        {
            // The limit is applied after encoding, so it counts bytes rather than chars. For
            // example, 40,000 two-byte characters give 80,000 bytes and are rejected.
            if (copy.Length > MaximumCanonicalResultBytes)
                throw new ArgumentException("The canonical terminal result is oversized.", nameof(canonicalResultJson));

            using var document = JsonDocument.Parse(copy);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("The canonical terminal result must be a JSON object.", nameof(canonicalResultJson));
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(copy);
            // The hash is computed over the canonical bytes, which at this point equal the input
            // bytes.
            if (!CryptographicOperations.FixedTimeEquals(copy, canonical) ||
                !HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                    expectedSha256,
                    CanonicalJsonV1.ComputeSha256Hex(canonical)))
                throw new ArgumentException("The canonical terminal result evidence is invalid.", nameof(canonicalResultJson));
        }
        catch (JsonException exception)
        {
            // Converted so that Create always fails with ArgumentException; Parse then maps this
            // to InvalidDataException.
            throw new ArgumentException("The canonical terminal result is invalid JSON.", nameof(canonicalResultJson), exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(copy);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// A valid code is 1 to 128 characters, using only lowercase ASCII letters, digits and
    /// underscores. For example, "quota_exceeded" passes, while "Quota", "" and null fail.
    /// </summary>
    private static void ValidateReasonCode(string? reasonCode)
    {
        if (reasonCode is null ||
            reasonCode.Length is < 1 or > 128 ||
            reasonCode.Any(static character =>
                character != '_' && character is not (>= 'a' and <= 'z' or >= '0' and <= '9')))
            throw new ArgumentException("The V2 command response reason code is invalid.", nameof(reasonCode));
    }

    /// <summary>
    /// Comparing names in document order with SequenceEqual rejects missing, extra, duplicate and
    /// reordered members alike. For example, cloudReceiptId placed before canonicalResultJson fails
    /// even if every value is valid.
    /// </summary>
    private static void RequireExactObject(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The V2 command response object is invalid.");

        var expected = new[]
        {
            "attemptId",
            "canonicalResultJson",
            "cloudReceiptId",
            "contractVersion",
            "disposition",
            "operationId",
            "reasonCode",
            "requestSha256",
            "resultSha256",
            "resultingAggregateVersion",
            "serverWatermark"
        };
        var actual = root.EnumerateObject().Select(static property => property.Name).ToArray();
        if (!actual.SequenceEqual(expected, StringComparer.Ordinal))
            throw new InvalidDataException("The V2 command response object shape is invalid.");
    }

    /// <summary>
    /// JSON null and non-string kinds are both rejected, so required members can never come back
    /// null.
    /// </summary>
    private static string RequiredString(JsonElement root, string name)
        => root.GetProperty(name).ValueKind == JsonValueKind.String
           && root.GetProperty(name).GetString() is { } value
            ? value
            : throw new InvalidDataException($"The V2 command response '{name}' member is invalid.");

    /// <summary>
    /// Only a string or an explicit null is accepted. A number or object here throws rather than
    /// being treated as absent.
    /// </summary>
    private static string? OptionalString(JsonElement root, string name)
    {
        var value = root.GetProperty(name);
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Null => null,
            _ => throw new InvalidDataException($"The V2 command response '{name}' member is invalid.")
        };
    }

    /// <summary>
    /// GetInt64 throws FormatException for fractional or out-of-range numbers, and Parse maps that
    /// to InvalidDataException.
    /// </summary>
    private static long? OptionalInt64(JsonElement root, string name)
    {
        var value = root.GetProperty(name);
        return value.ValueKind switch
        {
            JsonValueKind.Number => value.GetInt64(),
            JsonValueKind.Null => null,
            _ => throw new InvalidDataException($"The V2 command response '{name}' member is invalid.")
        };
    }

    /// <summary>
    /// Inverse of DispositionValue; the two maps must stay in sync or canonical round-trips fail.
    /// Matching is exact and case-sensitive.
    /// </summary>
    private static HybridEdgeCommandDispatchResponseDispositionV2 ParseDisposition(string value)
        => value switch
        {
            "applied" => HybridEdgeCommandDispatchResponseDispositionV2.Applied,
            "replayed" => HybridEdgeCommandDispatchResponseDispositionV2.Replayed,
            "permanently_rejected" => HybridEdgeCommandDispatchResponseDispositionV2.PermanentlyRejected,
            "deferred" => HybridEdgeCommandDispatchResponseDispositionV2.Deferred,
            "conflict" => HybridEdgeCommandDispatchResponseDispositionV2.Conflict,
            "not_observed" => HybridEdgeCommandDispatchResponseDispositionV2.NotObserved,
            _ => throw new InvalidDataException("The V2 command response disposition is invalid.")
        };

    /// <summary>
    /// The default arm covers enum values that name no member.
    /// </summary>
    private static string DispositionValue(HybridEdgeCommandDispatchResponseDispositionV2 disposition)
        => disposition switch
        {
            HybridEdgeCommandDispatchResponseDispositionV2.Applied => "applied",
            HybridEdgeCommandDispatchResponseDispositionV2.Replayed => "replayed",
            HybridEdgeCommandDispatchResponseDispositionV2.PermanentlyRejected => "permanently_rejected",
            HybridEdgeCommandDispatchResponseDispositionV2.Deferred => "deferred",
            HybridEdgeCommandDispatchResponseDispositionV2.Conflict => "conflict",
            HybridEdgeCommandDispatchResponseDispositionV2.NotObserved => "not_observed",
            _ => throw new ArgumentOutOfRangeException(nameof(disposition))
        };

    /// <summary>
    /// Writes an explicit null instead of skipping the member, keeping every serialized object the
    /// same shape.
    /// </summary>
    private static void WriteNullableString(Utf8JsonWriter writer, string name, string? value)
    {
        if (value is null)
            writer.WriteNull(name);
        else
            writer.WriteString(name, value);
    }

    /// <summary>
    /// Carries no parameter name; when raised during Parse it surfaces as InvalidDataException.
    /// </summary>
    private static ArgumentException InvalidMetadata()
        => new("The V2 command response metadata is inconsistent.");
}
