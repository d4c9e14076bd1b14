/*
 * Wraps a register-open permit payload together with its SHA-256 digest, signing key id and
 * base64url signature text, and converts it to and from a canonical JSON form capped at 48 KiB.
 * Create takes the digest and key id from the payload itself. Parse rebuilds an instance from
 * bytes by checking the exact property set, the version, and the declared digest and key id
 * against the parsed payload. It then re-serializes through GetCanonicalJsonUtf8 and accepts only
 * input that matches that output byte for byte. Temporary byte buffers are zeroed in finally
 * blocks.
 */
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>Immutable HQ-signed register-open permit authority envelope.</summary>
public sealed class FullOfflineRegisterOpenPermitEnvelopeV2
{
    public const int CurrentContractVersion = 2;
    public const int MaximumCanonicalEnvelopeBytes = 48 * 1024;
    /// <summary>
    /// Each of these names must appear exactly once, matched ordinally, with no other property
    /// present; RequireExactObject enforces this.
    /// </summary>
    private static readonly string[] ExactPropertyNames =
    [
        "contractVersion", "payload", "payloadSha256", "signatureBase64Url", "signingKeyId",
    ];

    private FullOfflineRegisterOpenPermitEnvelopeV2(
        FullOfflineRegisterOpenPermitV2 payload,
        string payloadSha256,
        string signingKeyId,
        string signatureBase64Url)
    {
        Payload = payload;
        PayloadSha256 = payloadSha256;
        SigningKeyId = signingKeyId;
        SignatureBase64Url = signatureBase64Url;
    }

    /// <summary>
    /// The version is not stored, and Parse rejects any other value, so every instance reports 2.
    /// </summary>
    public int ContractVersion => CurrentContractVersion;
    public FullOfflineRegisterOpenPermitV2 Payload { get; }
    public string PayloadSha256 { get; }
    public string SigningKeyId { get; }
    public string SignatureBase64Url { get; }

    public static FullOfflineRegisterOpenPermitEnvelopeV2 Create(
        FullOfflineRegisterOpenPermitV2 payload,
        string signatureBase64Url)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // The decoded bytes are not kept: the envelope stores the original text, and the buffer is
        // zeroed in the finally block.
        var signature = P256LowSSignature.DecodeBase64Url(signatureBase64Url);
        try
        {
            // Taking the digest and key id from the payload means a created envelope agrees with
            // the comparisons Parse makes.
            return new FullOfflineRegisterOpenPermitEnvelopeV2(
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
        byte[]? nested = null;
        // The writer must be disposed, which flushes it, before stream.ToArray runs; otherwise the
        // copied bytes could be incomplete.
        using (var writer = new Utf8JsonWriter(stream))
        {
            // Properties are written in alphabetical order, and canonicalization below fixes the
            // final byte form.
            writer.WriteStartObject();
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WritePropertyName("payload");
            FullOfflineRegisterOpenPermitV2.WriteCanonicalPayload(writer, Payload);
            writer.WriteString("payloadSha256", PayloadSha256);
            writer.WriteString("signatureBase64Url", SignatureBase64Url);
            writer.WriteString("signingKeyId", SigningKeyId);
            writer.WriteEndObject();
        }

        nested = stream.ToArray();
        try
        {
            var canonical = CanonicalJsonV1.CanonicalizeToUtf8(nested);
            // This applies the same 1 to 49152 byte range that Parse checks, so an oversized
            // envelope fails here instead of yielding bytes Parse would reject.
            if (canonical.Length <= 0 || canonical.Length > MaximumCanonicalEnvelopeBytes)
            {
                CryptographicOperations.ZeroMemory(canonical);
                throw InvalidEnvelope();
            }

            return canonical;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(nested);
        }
    }

    public static FullOfflineRegisterOpenPermitEnvelopeV2 Parse(ReadOnlySpan<byte> canonicalEnvelopeUtf8)
    {
        if (canonicalEnvelopeUtf8.IsEmpty || canonicalEnvelopeUtf8.Length > MaximumCanonicalEnvelopeBytes)
        {
            throw InvalidEnvelope();
        }

        // The caller's span is copied so this copy can be zeroed in finally; the caller's own
        // buffer is left untouched.
        var envelopeBytes = canonicalEnvelopeUtf8.ToArray();
        var payloadBytes = Array.Empty<byte>();
        var recanonicalBytes = Array.Empty<byte>();
        var signature = Array.Empty<byte>();
        try
        {
            using var document = JsonDocument.Parse(envelopeBytes);
            var root = document.RootElement;
            // The exact-property check runs first, so each GetProperty call below is guaranteed to
            // find its property.
            RequireExactObject(root);
            if (!root.GetProperty("contractVersion").TryGetInt32(out var version)
                || version != CurrentContractVersion)
            {
                throw InvalidEnvelope();
            }

            // The payload's raw text is canonicalized before parsing. The original copy is zeroed
            // and the variable is repointed, so finally zeroes the canonical copy.
            payloadBytes = Encoding.UTF8.GetBytes(root.GetProperty("payload").GetRawText());
            var canonicalPayloadBytes = CanonicalJsonV1.CanonicalizeToUtf8(payloadBytes);
            CryptographicOperations.ZeroMemory(payloadBytes);
            payloadBytes = canonicalPayloadBytes;
            var payload = FullOfflineRegisterOpenPermitV2.Parse(payloadBytes);
            var declaredDigest = RequiredString(root, "payloadSha256");
            var declaredKeyId = RequiredString(root, "signingKeyId");
            var signatureText = RequiredString(root, "signatureBase64Url");
            HybridEdgeCommandTransportGuardV1.ValidateSha256(declaredDigest, "payloadSha256");
            // The key id is held to the same SHA-256 format check as the digest.
            HybridEdgeCommandTransportGuardV1.ValidateSha256(declaredKeyId, "signingKeyId");
            signature = P256LowSSignature.DecodeBase64Url(signatureText);
            // The declared digest must equal the digest recomputed from the canonical payload, and
            // the declared key id must equal the payload's own key id.
            if (!HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                    payload.ComputeCanonicalSha256(),
                    declaredDigest)
                || !HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                    payload.SigningKeyId,
                    declaredKeyId))
            {
                throw InvalidEnvelope();
            }

            var parsed = new FullOfflineRegisterOpenPermitEnvelopeV2(
                payload,
                declaredDigest,
                declaredKeyId,
                signatureText);
            // This round trip rejects non-canonical input, such as extra whitespace or reordered
            // keys, because the regenerated bytes would differ.
            recanonicalBytes = parsed.GetCanonicalJsonUtf8();
            if (!CryptographicOperations.FixedTimeEquals(envelopeBytes, recanonicalBytes))
            {
                throw InvalidEnvelope();
            }

            return parsed;
        }
        catch (InvalidDataException)
        {
            // Invalid-envelope errors, whether raised here or by a callee, pass through without
            // being wrapped a second time.
            throw;
        }
        catch (Exception exception)
            when (exception is ArgumentException or FormatException or InvalidOperationException
                or JsonException or OverflowException)
        {
            // The listed exception types become the single invalid-envelope error, with the
            // original kept as the inner exception; any other exception type propagates unchanged.
            throw InvalidEnvelope(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(envelopeBytes);
            CryptographicOperations.ZeroMemory(payloadBytes);
            CryptographicOperations.ZeroMemory(recanonicalBytes);
            CryptographicOperations.ZeroMemory(signature);
        }
    }

    private static void RequireExactObject(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw InvalidEnvelope();
        }

        // JsonDocument allows duplicate names. For example, two "payload" keys plus three others
        // give 5 names but only 4 distinct ones, which is rejected.
        var names = root.EnumerateObject().Select(item => item.Name).ToArray();
        if (names.Length != ExactPropertyNames.Length
            || names.Distinct(StringComparer.Ordinal).Count() != names.Length
            || names.Any(name => !ExactPropertyNames.Contains(name, StringComparer.Ordinal)))
        {
            throw InvalidEnvelope();
        }
    }

    private static string RequiredString(JsonElement root, string name)
    {
        // The value must be a JSON string; a number, null or object fails.
        return root.GetProperty(name).ValueKind == JsonValueKind.String
            ? root.GetProperty(name).GetString() ?? throw InvalidEnvelope()
            : throw InvalidEnvelope();
    }

    private static InvalidDataException InvalidEnvelope(Exception? inner = null)
    {
        return new InvalidDataException("The register-open authority envelope is invalid.", inner);
    }

    /// <summary>
    /// The payload, digest, key id and signature values are left out of the text.
    /// </summary>
    public override string ToString()
        => nameof(FullOfflineRegisterOpenPermitEnvelopeV2) + " { "
        + $"ContractVersion = {ContractVersion}, Payload = [PROTECTED], "
        + "Signature = [REDACTED] }";
}
