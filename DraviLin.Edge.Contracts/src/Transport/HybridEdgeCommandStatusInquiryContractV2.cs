/*
 * Defines a versioned status-inquiry request that carries a dispatch envelope plus two SHA-256 hex
 * strings, and the signing protocol for status-inquiry responses. Requests are built through
 * Create, which hashes the envelope's canonical bytes. GetCanonicalJsonUtf8 serializes the request
 * and canonicalizes it, and Parse accepts only input that reproduces those exact bytes. Response
 * signatures cover a domain string, a zero byte and the canonical response body, hashed with
 * SHA-256 and signed with a P-256 key in fixed-width form. Intermediate byte buffers are zeroed in
 * finally blocks.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Determinism;
using CanonicalJsonV1 = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgeCommandStatusInquiryRequestV2
{
    public const int CurrentContractVersion = 2;
    /// <summary>
    /// Both GetCanonicalJsonUtf8 and Parse enforce this bound, so any request this type emits can
    /// be parsed back by it.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 1_049_088;

    public int ContractVersion => CurrentContractVersion;
    public HybridEdgeCommandDispatchEnvelopeV2 DispatchEnvelope { get; }
    public string OriginalRequestSha256 { get; }
    public string DispatchEnvelopeSha256 { get; }
    public string AttemptId => DispatchEnvelope.AttemptId;
    public string OriginalAttemptId => DispatchEnvelope.AttemptId;
    public string OperationId => DispatchEnvelope.Command.OperationId;
    public string IdempotencyKey => DispatchEnvelope.Command.IdempotencyKey;

    /// <summary>
    /// Private, so every instance passes through Create, where DispatchEnvelopeSha256 is computed
    /// from the envelope rather than taken from the caller.
    /// </summary>
    private HybridEdgeCommandStatusInquiryRequestV2(
        HybridEdgeCommandDispatchEnvelopeV2 dispatchEnvelope,
        string originalRequestSha256,
        string dispatchEnvelopeSha256)
    {
        DispatchEnvelope = dispatchEnvelope;
        OriginalRequestSha256 = originalRequestSha256;
        DispatchEnvelopeSha256 = dispatchEnvelopeSha256;
    }

    public static HybridEdgeCommandStatusInquiryRequestV2 Create(
        HybridEdgeCommandDispatchEnvelopeV2 dispatchEnvelope,
        string originalRequestSha256)
    {
        ArgumentNullException.ThrowIfNull(dispatchEnvelope);
        // Rejects a malformed hash by the guard's rules before any serialization work is done.
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            originalRequestSha256,
            nameof(originalRequestSha256));
        // The envelope's canonical bytes are needed only to compute the hash, and the finally
        // block zeroes them even if hashing throws.
        byte[] envelopeBytes = dispatchEnvelope.GetCanonicalJsonUtf8();
        try
        {
            return new(
                dispatchEnvelope,
                originalRequestSha256,
                CanonicalJsonV1.ComputeSha256Hex(envelopeBytes));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(envelopeBytes);
        }
    }

    /// <summary>
    /// The writer's output goes through CanonicalJsonV1.CanonicalizeToUtf8, so the bytes returned
    /// here are the exact form Parse compares its input against.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8()
    {
        using var stream = new MemoryStream();
        byte[] raw;
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WritePropertyName("dispatchEnvelope");
            byte[] envelope = DispatchEnvelope.GetCanonicalJsonUtf8();
            // The envelope's canonical bytes are embedded verbatim rather than re-serialized
            // property by property.
            try { writer.WriteRawValue(envelope); }
            finally { CryptographicOperations.ZeroMemory(envelope); }
            writer.WriteString("dispatchEnvelopeSha256", DispatchEnvelopeSha256);
            writer.WriteString("originalRequestSha256", OriginalRequestSha256);
            writer.WriteEndObject();
        }

        // Read only after the using block has disposed the writer, because the writer has flushed
        // its output to the stream by then.
        raw = stream.ToArray();
        try
        {
            byte[] canonical = CanonicalJsonV1.CanonicalizeToUtf8(raw);
            // The check comes after canonicalization. The oversized buffer is zeroed here because
            // the finally block below covers only raw.
            if (canonical.Length > MaximumCanonicalPayloadBytes)
            {
                CryptographicOperations.ZeroMemory(canonical);
                throw new InvalidDataException(
                    "The V2 status inquiry request exceeds its size limit.");
            }
            return canonical;
        }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    public string ComputeCanonicalSha256()
    {
        byte[] bytes = GetCanonicalJsonUtf8();
        try { return CanonicalJsonV1.ComputeSha256Hex(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public static HybridEdgeCommandStatusInquiryRequestV2 Parse(ReadOnlySpan<byte> utf8)
    {
        // Checked before copying, so oversized input is never duplicated into a new array.
        if (utf8.IsEmpty || utf8.Length > MaximumCanonicalPayloadBytes)
        {
            throw new InvalidDataException(
                "The V2 status inquiry request is empty or oversized.");
        }

        // Copied into an array so it can be compared with FixedTimeEquals and zeroed afterwards.
        byte[] input = utf8.ToArray();
        // Starting as empty arrays lets the finally block zero all three even when parsing fails
        // before they are assigned.
        byte[] envelopeBytes = [];
        byte[] recomputed = [];
        try
        {
            using JsonDocument document = JsonDocument.Parse(input);
            JsonElement root = document.RootElement;
            // Requires exactly these four names in exactly this order. A duplicated key also
            // fails, because it makes the property count differ.
            RequireExactObject(
                root,
                [
                    "contractVersion",
                    "dispatchEnvelope",
                    "dispatchEnvelopeSha256",
                    "originalRequestSha256",
                ]);
            // GetInt32 throws on a non-number or a non-integer. The catch below turns that into
            // InvalidDataException.
            if (root.GetProperty("contractVersion").GetInt32() != CurrentContractVersion)
            {
                throw new InvalidDataException(
                    "The V2 status inquiry request contract is invalid.");
            }
            // The envelope's raw text is handed to the envelope's own Parse, which applies that
            // type's checks.
            envelopeBytes = Encoding.UTF8.GetBytes(
                root.GetProperty("dispatchEnvelope").GetRawText());
            // Create recomputes the envelope hash from the parsed envelope and validates the
            // claimed original request hash.
            HybridEdgeCommandStatusInquiryRequestV2 request = Create(
                HybridEdgeCommandDispatchEnvelopeV2.Parse(envelopeBytes),
                RequiredString(root, "originalRequestSha256"));
            // The hash supplied in the input must equal the recomputed one. The comparison is done
            // in fixed time.
            if (!HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                request.DispatchEnvelopeSha256,
                RequiredString(root, "dispatchEnvelopeSha256")))
            {
                throw new InvalidDataException(
                    "The V2 status inquiry envelope hash is invalid.");
            }

            // The final round trip rejects any input whose bytes differ at all from the
            // re-serialized canonical form, for example through different formatting.
            recomputed = request.GetCanonicalJsonUtf8();
            if (!CryptographicOperations.FixedTimeEquals(input, recomputed))
            {
                throw new InvalidDataException(
                    "The V2 status inquiry request is not canonical.");
            }
            return request;
        }
        catch (InvalidDataException) { throw; }
        catch (Exception exception) when (
            exception is JsonException
            or ArgumentException
            or FormatException
            or InvalidOperationException
            or OverflowException)
        {
            // Listed library exceptions are wrapped so callers see a single exception type. Any
            // other exception propagates unchanged.
            throw new InvalidDataException(
                "The V2 status inquiry request is invalid.",
                exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(input);
            CryptographicOperations.ZeroMemory(envelopeBytes);
            CryptographicOperations.ZeroMemory(recomputed);
        }
    }

    /// <summary>
    /// Exposes no field values, so logging a request does not reveal its hashes or envelope.
    /// </summary>
    public override string ToString() =>
        "HybridEdgeCommandStatusInquiryRequestV2 { Identity = [REDACTED], DispatchEnvelope = [PROTECTED] }}";

    /// <summary>
    /// A JSON null has kind Null and is rejected here. Presence itself is already guaranteed by the
    /// shape check in Parse.
    /// </summary>
    private static string RequiredString(JsonElement owner, string name)
    {
        JsonElement value = owner.GetProperty(name);
        return value.ValueKind is JsonValueKind.String && value.GetString() is { } text
            ? text
            : throw new InvalidDataException(
                $"The V2 status inquiry request '{name}' member is invalid.");
    }

    private static void RequireExactObject(
        JsonElement value,
        IReadOnlyCollection<string> expected)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException(
                "The V2 status inquiry request object is invalid.");
        }
        // Property names are collected in document order, so reordered keys fail the ordinal
        // SequenceEqual below.
        string[] actual = value.EnumerateObject().Select(property => property.Name).ToArray();
        if (actual.Length != expected.Count
            || !actual.SequenceEqual(expected, StringComparer.Ordinal))
        {
            throw new InvalidDataException(
                "The V2 status inquiry request object shape is invalid.");
        }
    }
}

/// <summary>
/// Signs and verifies status-inquiry response bodies. A body counts only if it parses as a V2
/// response and re-serializes to identical bytes.
/// </summary>
public static class HybridEdgeCommandStatusInquiryResponseSignatureProtocolV2
{
    /// <summary>
    /// Every signed message starts with this string followed by a zero byte, so a signature made
    /// here verifies only against input with the same prefix.
    /// </summary>
    public const string Domain =
        "DraviLin.Edge.CommandStatusInquiryResponse.v2";

    public static string Sign(
        ECDsa signingKey,
        ReadOnlySpan<byte> canonicalResponseBody)
    {
        ArgumentNullException.ThrowIfNull(signingKey);
        byte[] input = [];
        byte[] digest = [];
        byte[] raw = [];
        byte[] normalized = [];
        try
        {
            // Rejects keys that are not P-256 and keys that cannot export a 32-byte private
            // scalar.
            if (!EdgeBundleSignatureProtocolV1.IsP256(signingKey)
                || !HasPrivateScalar(signingKey))
            {
                throw new ArgumentException(
                    "A P-256 private signing key is required.",
                    nameof(signingKey));
            }

            // Throws InvalidDataException for a non-canonical body. Unlike Verify, Sign does not
            // catch it.
            RequireCanonicalResponse(canonicalResponseBody);
            input = CreateSigningInput(canonicalResponseBody);
            digest = SHA256.HashData(input);
            // The IEEE P1363 format gives r and s as fixed-width concatenated fields instead of
            // DER.
            raw = signingKey.SignHash(
                digest,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            // The raw signature passes through P256LowSSignature.Normalize before base64url
            // encoding.
            normalized = P256LowSSignature.Normalize(raw);
            return P256LowSSignature.EncodeBase64Url(normalized);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(input);
            CryptographicOperations.ZeroMemory(digest);
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(normalized);
        }
    }

    /// <summary>
    /// Verify returns false rather than throwing for the listed exception types, for a non-P-256
    /// key, and for a non-canonical body. A null key still throws.
    /// </summary>
    public static bool Verify(
        ECDsa verificationKey,
        ReadOnlySpan<byte> canonicalResponseBody,
        string signatureBase64Url)
    {
        ArgumentNullException.ThrowIfNull(verificationKey);
        byte[] input = [];
        byte[] digest = [];
        byte[] raw = [];
        try
        {
            if (!EdgeBundleSignatureProtocolV1.IsP256(verificationKey))
            {
                return false;
            }

            RequireCanonicalResponse(canonicalResponseBody);
            // Decoded before the input is built, so a malformed signature string fails without
            // hashing the body.
            raw = P256LowSSignature.DecodeBase64Url(signatureBase64Url);
            input = CreateSigningInput(canonicalResponseBody);
            digest = SHA256.HashData(input);
            return verificationKey.VerifyHash(
                digest,
                raw,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or CryptographicException
            or FormatException
            or InvalidDataException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(input);
            CryptographicOperations.ZeroMemory(digest);
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    private static void RequireCanonicalResponse(
        ReadOnlySpan<byte> responseBody)
    {
        // Bounds the body before parsing it.
        if (responseBody.IsEmpty
            || responseBody.Length > 98_304)
        {
            throw new InvalidDataException(
                "A bounded canonical V2 status inquiry response is required.");
        }
        // The body is parsed as a response and written back out, and the result must match the
        // supplied bytes exactly.
        byte[] canonical =
            HybridEdgeCommandStatusInquiryResponseV2.Parse(responseBody)
                .GetCanonicalJsonUtf8();
        try
        {
            if (!CryptographicOperations.FixedTimeEquals(responseBody, canonical))
            {
                throw new InvalidDataException(
                    "A canonical V2 status inquiry response is required.");
            }
        }
        finally { CryptographicOperations.ZeroMemory(canonical); }
    }

    /// <summary>
    /// Layout is domain, then 0x00, then body. The 45-byte domain with a 100-byte body gives a
    /// 146-byte array whose zero separator sits at index 45.
    /// </summary>
    private static byte[] CreateSigningInput(ReadOnlySpan<byte> responseBody)
    {
        byte[] domain = Encoding.UTF8.GetBytes(Domain);
        byte[] input = new byte[domain.Length + 1 + responseBody.Length];
        try
        {
            domain.CopyTo(input, 0);
            input[domain.Length] = 0;
            responseBody.CopyTo(input.AsSpan(domain.Length + 1));
            return input;
        }
        finally { CryptographicOperations.ZeroMemory(domain); }
    }

    /// <summary>
    /// Exporting private parameters throws CryptographicException for a public-only key, which
    /// yields false here. A present D must also be exactly 32 bytes.
    /// </summary>
    private static bool HasPrivateScalar(ECDsa key)
    {
        byte[] scalar = [];
        try
        {
            // A null D is treated as empty, so the length check fails instead of throwing. The
            // exported scalar is zeroed in the finally block.
            scalar = key.ExportParameters(true).D ?? [];
            return scalar.Length == 32;
        }
        catch (CryptographicException) { return false; }
        finally { CryptographicOperations.ZeroMemory(scalar); }
    }
}
