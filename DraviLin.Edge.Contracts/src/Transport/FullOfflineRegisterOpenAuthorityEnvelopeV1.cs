/*
 * Builds and strictly reads a signed JSON envelope around a register-open authority payload, with
 * the stated payload hash, signing key id and signature carried alongside it. Create takes a
 * payload and signature text and computes the hash and key id from the payload itself.
 * GetCanonicalJsonUtf8 writes the envelope and canonicalizes it under a size cap. Parse accepts
 * only bytes that round-trip exactly through that writer, after checking the shape, the version
 * and the hash and key bindings. Temporary byte buffers are zeroed once they are no longer needed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

public sealed class FullOfflineRegisterOpenAuthorityEnvelopeV1
{
    /// <summary>
    /// The exact, case-sensitive set of top-level names Parse will accept; any extra, missing or
    /// repeated name is rejected.
    /// </summary>
    private static readonly string[] ExactPropertyNames =
    [
        "contractVersion",
        "payload",
        "payloadSha256",
        "signatureBase64Url",
        "signingKeyId"
    ];

    public const int CurrentContractVersion = 1;
    /// <summary>
    /// 48 * 1024 = 49152 bytes, applied both to input in Parse and to output from
    /// GetCanonicalJsonUtf8.
    /// </summary>
    public const int MaximumCanonicalEnvelopeBytes = 48 * 1024;

    private FullOfflineRegisterOpenAuthorityEnvelopeV1(
        FullOfflineRegisterOpenAuthorityV1 payload,
        string payloadSha256,
        string signingKeyId,
        string signatureBase64Url)
    {
        Payload = payload;
        PayloadSha256 = payloadSha256;
        SigningKeyId = signingKeyId;
        SignatureBase64Url = signatureBase64Url;
    }

    public int ContractVersion => CurrentContractVersion;
    public FullOfflineRegisterOpenAuthorityV1 Payload { get; }
    public string PayloadSha256 { get; }
    public string SigningKeyId { get; }
    public string SignatureBase64Url { get; }

    public static FullOfflineRegisterOpenAuthorityEnvelopeV1 Create(
        FullOfflineRegisterOpenAuthorityV1 payload,
        string signatureBase64Url)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // The decoded signature bytes are not kept: the envelope stores the original text, and the
        // decoded copy is zeroed in finally whether construction succeeds or throws.
        var signature = P256LowSSignature.DecodeBase64Url(signatureBase64Url);
        try
        {
            return new FullOfflineRegisterOpenAuthorityEnvelopeV1(
                payload,
                payload.ComputeCanonicalSha256(),
                payload.SigningKeyId,
                signatureBase64Url);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(signature);
        }
    }

    public byte[] GetCanonicalJsonUtf8()
    {
        using var stream = new MemoryStream();
        byte[]? unordered;
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WritePropertyName("payload");
            FullOfflineRegisterOpenAuthorityV1.WriteCanonicalPayload(writer, Payload);
            writer.WriteString("payloadSha256", PayloadSha256);
            writer.WriteString("signatureBase64Url", SignatureBase64Url);
            writer.WriteString("signingKeyId", SigningKeyId);
            writer.WriteEndObject();
        }

        // Canonicalization still runs on this output so the result matches what CanonicalJsonV1
        // produces, which Parse compares against byte for byte.
        unordered = stream.ToArray();
        try
        {
            var canonical = CanonicalJsonV1.CanonicalizeToUtf8(unordered);
            // An empty or oversized result is zeroed before throwing so no copy lingers.
            if (canonical.Length == 0 || canonical.Length > MaximumCanonicalEnvelopeBytes)
            {
                CryptographicOperations.ZeroMemory(canonical);
                throw InvalidEnvelope();
            }

            return canonical;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(unordered);
        }
    }

    public static FullOfflineRegisterOpenAuthorityEnvelopeV1 Parse(ReadOnlySpan<byte> canonicalEnvelopeUtf8)
    {
        if (canonicalEnvelopeUtf8.IsEmpty ||
            canonicalEnvelopeUtf8.Length > MaximumCanonicalEnvelopeBytes)
            throw InvalidEnvelope();

        // The input is copied so it can be zeroed in finally and compared with the reserialized
        // form.
        var input = canonicalEnvelopeUtf8.ToArray();
        var unordered = Array.Empty<byte>();
        var reserialized = Array.Empty<byte>();
        var signature = Array.Empty<byte>();
        try
        {
            using var document = JsonDocument.Parse(input);
            var root = document.RootElement;
            RequireExactObject(root);
            if (!root.GetProperty("contractVersion").TryGetInt32(out var contractVersion) ||
                contractVersion != CurrentContractVersion)
            {
                throw InvalidEnvelope();
            }

            // The payload is re-encoded from its raw text and canonicalized before parsing; the
            // intermediate buffer is zeroed and replaced, so finally zeroes the canonical payload
            // instead.
            unordered = Encoding.UTF8.GetBytes(root.GetProperty("payload").GetRawText());
            var canonicalPayload = CanonicalJsonV1.CanonicalizeToUtf8(unordered);
            CryptographicOperations.ZeroMemory(unordered);
            unordered = canonicalPayload;
            var payload = FullOfflineRegisterOpenAuthorityV1.Parse(unordered);
            var payloadSha256 = RequiredString(root, "payloadSha256");
            var signingKeyId = RequiredString(root, "signingKeyId");
            var signatureBase64Url = RequiredString(root, "signatureBase64Url");
            // Both the payload hash and the signing key id must have the SHA-256 text form that
            // ValidateSha256 accepts.
            HybridEdgeCommandTransportGuardV1.ValidateSha256(payloadSha256, "payloadSha256");
            HybridEdgeCommandTransportGuardV1.ValidateSha256(signingKeyId, "signingKeyId");
            signature = P256LowSSignature.DecodeBase64Url(signatureBase64Url);
            // The stated hash must match one recomputed from the parsed payload, and the payload's
            // own signing key id must match the envelope's, so neither field can be swapped
            // independently.
            if (!HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(payload.ComputeCanonicalSha256(), payloadSha256) ||
                !HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(payload.SigningKeyId, signingKeyId))
            {
                throw InvalidEnvelope();
            }

            var parsed = new FullOfflineRegisterOpenAuthorityEnvelopeV1(
                payload,
                payloadSha256,
                signingKeyId,
                signatureBase64Url);
            // Round-trip check: any input that is not already in the exact canonical form, such as
            // extra whitespace or a different key order, differs from this output and is rejected.
            reserialized = parsed.GetCanonicalJsonUtf8();
            if (!CryptographicOperations.FixedTimeEquals(input, reserialized))
                throw InvalidEnvelope();
            return parsed;
        }
        catch (InvalidDataException)
        {
            // Already an envelope error, so it is rethrown unchanged rather than wrapped a second
            // time.
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            FormatException or
            InvalidOperationException or
            JsonException or
            OverflowException)
        {
            // Parsing and decoding failures of these types become one uniform invalid-envelope
            // error, with the cause kept as the inner exception; other exception types propagate
            // unchanged.
            throw InvalidEnvelope(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(input);
            CryptographicOperations.ZeroMemory(unordered);
            CryptographicOperations.ZeroMemory(reserialized);
            CryptographicOperations.ZeroMemory(signature);
        }
    }

    private static void RequireExactObject(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
            throw InvalidEnvelope();
        // JsonDocument keeps duplicate property names, so duplicates are counted explicitly; with
        // five distinct names all in the set, the object matches exactly.
        var names = root.EnumerateObject().Select(static item => item.Name).ToArray();
        if (names.Length != ExactPropertyNames.Length ||
            names.Distinct(StringComparer.Ordinal).Count() != names.Length ||
            names.Any(name => !ExactPropertyNames.Contains(name, StringComparer.Ordinal)))
        {
            throw InvalidEnvelope();
        }
    }

    /// <summary>
    /// Only a JSON string is accepted; numbers, null or objects under these names are rejected
    /// instead of being converted.
    /// </summary>
    private static string RequiredString(JsonElement root, string name)
        => root.GetProperty(name).ValueKind == JsonValueKind.String
            ? root.GetProperty(name).GetString() ?? throw InvalidEnvelope()
            : throw InvalidEnvelope();

    private static InvalidDataException InvalidEnvelope(Exception? inner = null)
        => new("The register-open authority envelope is invalid.", inner);

    /// <summary>
    /// Payload and signature are left out of the text form so logs do not carry them.
    /// </summary>
    public override string ToString()
        => $"{nameof(FullOfflineRegisterOpenAuthorityEnvelopeV1)} {{ " +
           $"ContractVersion = {ContractVersion}, Payload = [PROTECTED], " +
           $"Signature = [REDACTED] }}";
}
