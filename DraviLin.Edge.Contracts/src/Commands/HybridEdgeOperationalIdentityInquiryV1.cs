/*
 * Models a request that names one operation by its operation id, idempotency key and lowercase
 * envelope SHA-256 digest. It also checks journal receipt ids. Instances come from Create, which
 * runs each value through the POS order command guard's normalizers, or from Parse, which accepts
 * a closed four-property JSON object and passes its strings to Create. GetJsonUtf8 writes the same
 * four properties back, so Parse accepts its output again. Receipt ids must be a canonical
 * lowercase UUID or a prefixed 32-character lowercase hex id.
 */
using System.Buffers;
using System.Text.Json;

namespace DraviLin.Edge.Contracts.Commands;

/// <summary>
/// Version-one local inquiry for an acknowledgement lost before the guarded POS order command returned.
/// </summary>
public sealed record HybridEdgeOperationalIdentityInquiryV1
{
    public const int CurrentContractVersion = 1;
    public const int MaximumJsonBytes = 4096;

    private HybridEdgeOperationalIdentityInquiryV1(
        string operationId,
        string idempotencyKey,
        string operationalEnvelopeSha256)
    {
        OperationId = operationId;
        IdempotencyKey = idempotencyKey;
        OperationalEnvelopeSha256 = operationalEnvelopeSha256;
    }

    /// <summary>Logical inquiry schema version.</summary>
    public int ContractVersion => CurrentContractVersion;
    public string OperationId { get; }
    public string IdempotencyKey { get; }
    /// <summary>The operational envelope's lowercase SHA-256.</summary>
    public string OperationalEnvelopeSha256 { get; }

    public static HybridEdgeOperationalIdentityInquiryV1 Create(
        string operationId,
        string idempotencyKey,
        string operationalEnvelopeSha256)
    {
        // The normalized digest must equal the input exactly. Any input the normalizer would alter
        // is therefore rejected rather than quietly rewritten.
        var digest = HybridEdgePosOrderCommandGuardV1.NormalizeSha256(operationalEnvelopeSha256, nameof(operationalEnvelopeSha256));
        if (!string.Equals(digest, operationalEnvelopeSha256, StringComparison.Ordinal))
        {
            throw new ArgumentException("The operational envelope digest must be lowercase canonical SHA-256.", nameof(operationalEnvelopeSha256));
        }

        return new(
            HybridEdgePosOrderCommandGuardV1.NormalizeOperationId(operationId, nameof(operationId)),
            HybridEdgePosOrderCommandGuardV1.NormalizeIdempotencyKey(idempotencyKey, nameof(idempotencyKey)),
            digest);
    }

    /// <summary>Exact closed object: contractVersion, operationId, idempotencyKey, operationalEnvelopeSha256.</summary>
    public static HybridEdgeOperationalIdentityInquiryV1 Parse(ReadOnlySpan<byte> jsonUtf8)
    {
        // Empty input and anything over 4096 bytes fail before parsing, with the same
        // InvalidDataException that malformed JSON gets.
        if (jsonUtf8.IsEmpty || jsonUtf8.Length > MaximumJsonBytes) throw InvalidInquiry();
        try
        {
            using var document = JsonDocument.Parse(jsonUtf8.ToArray());
            var root = document.RootElement;
            // A root that is not an object gives an empty name list, which then fails the count
            // check below.
            var names = root.ValueKind == JsonValueKind.Object
                ? root.EnumerateObject().Select(static value => value.Name).ToArray()
                : [];
            // Object enumeration reports repeated names. A payload that lists operationId twice
            // plus two other names therefore has four names but only three distinct ones, and is
            // rejected. The version must be a JSON number equal to 1. The other three values must
            // be strings, so the later GetString calls cannot return null.
            if (names.Length != 4 || names.Distinct(StringComparer.Ordinal).Count() != 4 ||
                !names.Contains("contractVersion", StringComparer.Ordinal) ||
                !names.Contains("operationId", StringComparer.Ordinal) ||
                !names.Contains("idempotencyKey", StringComparer.Ordinal) ||
                !names.Contains("operationalEnvelopeSha256", StringComparer.Ordinal) ||
                root.GetProperty("contractVersion").ValueKind != JsonValueKind.Number ||
                root.GetProperty("contractVersion").GetInt32() != CurrentContractVersion ||
                root.GetProperty("operationId").ValueKind != JsonValueKind.String ||
                root.GetProperty("idempotencyKey").ValueKind != JsonValueKind.String ||
                root.GetProperty("operationalEnvelopeSha256").ValueKind != JsonValueKind.String)
            {
                throw InvalidInquiry();
            }

            return Create(
                root.GetProperty("operationId").GetString()!,
                root.GetProperty("idempotencyKey").GetString()!,
                root.GetProperty("operationalEnvelopeSha256").GetString()!);
        }
        catch (Exception ex) when (ex is ArgumentException or JsonException or InvalidOperationException or FormatException or OverflowException)
        {
            throw InvalidInquiry(ex);
        }
    }

    public byte[] GetJsonUtf8()
    {
        using var stream = new MemoryStream();
        // The writer has its own using block, so disposing it flushes its buffered output into the
        // stream before ToArray reads the bytes.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            // The names and their order match the four names Parse demands.
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WriteString("operationId", OperationId);
            writer.WriteString("idempotencyKey", IdempotencyKey);
            writer.WriteString("operationalEnvelopeSha256", OperationalEnvelopeSha256);
            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    private static InvalidDataException InvalidInquiry(Exception? inner = null) =>
        new("The operational identity inquiry is invalid.", inner);
}

/// <summary>
/// Recognizes canonical journal receipt IDs: non-empty lowercase UUIDs or the local V2 prefixed lowercase hex form.
/// </summary>
public static class HybridEdgeOperationalReceiptIdV1
{
    private const string LocalPrefix = "hecv2_";
    private const int LocalHexLength = 32;

    /// <summary>
    /// A value passes if it parses as a non-empty GUID whose lowercase D form equals the input
    /// exactly, so an uppercase UUID fails. Otherwise it must be 38 characters: the six-character
    /// prefix followed by 32 lowercase hex digits. Null fails both branches.
    /// </summary>
    public static bool IsSupported(string? value)
    {
        if (Guid.TryParseExact(value, "D", out var uuid) && uuid != Guid.Empty &&
            string.Equals(uuid.ToString("D"), value, StringComparison.Ordinal))
        {
            return true;
        }

        return value is not null &&
            value.Length == LocalPrefix.Length + LocalHexLength &&
            value.StartsWith(LocalPrefix, StringComparison.Ordinal) &&
            IsLowerHex(value.AsSpan(LocalPrefix.Length));
    }

    /// <summary>
    /// A supported value is returned unchanged, so callers can validate and assign in one step.
    /// </summary>
    public static string Require(string? value, string parameterName)
    {
        if (!IsSupported(value))
        {
            throw new ArgumentException("A canonical Cloud or Hybrid Edge V2 journal receipt id is required.", parameterName);
        }

        return value!;
    }

    private static bool IsLowerHex(ReadOnlySpan<char> value)
    {
        foreach (var value16 in value)
        {
            // Behavior: the visible local ids intentionally use lowercase hexadecimal.
            // Failure mode: uppercase or non-hex text can become a second identity for idempotency queries.
            // Latency order: O(32) character validation, no allocation.
            if (!(value16 is >= '0' and <= '9' or >= 'a' and <= 'f')) return false;
        }

        return true;
    }
}
