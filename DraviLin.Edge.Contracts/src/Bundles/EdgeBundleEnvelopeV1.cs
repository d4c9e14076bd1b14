/*
 * Carries a signed edge bundle made of a manifest, the canonical payload bytes as base64, and a
 * signature. CreateSigned canonicalizes the payload, hashes it, builds the manifest from that hash
 * and the signing key's id, then signs the manifest, so the payload is tied to the signature
 * through the hash the manifest holds. Consumers read the payload through
 * DecodeCanonicalPayloadUtf8, which bounds its size and accepts only base64 that re-encodes to
 * exactly the same string.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Response transport envelope. <c>PayloadCanonicalJsonBase64</c> contains the exact signed
/// canonical JSON bytes; consumers may decode them once and deserialize from that same byte
/// representation, preserving RFC 8785 input ordering, Unicode escaping, and number semantics
/// that would otherwise be altered by an intermediate JSON Element/Value model.
/// </summary>
public sealed record EdgeBundleEnvelopeV1(
    EdgeBundleManifestV1 Manifest,
    string PayloadCanonicalJsonBase64,
    EdgeBundleSignatureV1 Signature)
{
    private const int MaximumCanonicalPayloadBytes = 64 * 1024 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public string PayloadSha256 => Manifest.PayloadSha256;

    public byte[] DecodeCanonicalPayloadUtf8()
    {
        if (string.IsNullOrWhiteSpace(PayloadCanonicalJsonBase64))
        {
            throw new ArgumentException("Canonical bundle payload is missing.", nameof(PayloadCanonicalJsonBase64));
        }

        // This rounds up to whole four-character groups: (67,108,864 + 2) / 3 = 22,369,622 groups,
        // times 4 gives 89,478,488 characters. The check runs before decoding, so oversized text
        // is never decoded.
        var maximumBase64Length = ((MaximumCanonicalPayloadBytes + 2) / 3) * 4;
        if (PayloadCanonicalJsonBase64.Length > maximumBase64Length)
        {
            throw new ArgumentException(
                "Canonical bundle payload exceeds the maximum supported size.",
                nameof(PayloadCanonicalJsonBase64));
        }

        byte[] decoded;
        try
        {
            // FromBase64String tolerates variants such as embedded whitespace; the ordinal
            // re-encode comparison below rejects any text that does not round-trip exactly.
            decoded = Convert.FromBase64String(PayloadCanonicalJsonBase64);
        }
        catch (FormatException exception)
        {
            throw new ArgumentException(
                "Canonical bundle payload is not valid base64.",
                nameof(PayloadCanonicalJsonBase64),
                exception);
        }

        // The length check above still admits up to 89,478,488 / 4 * 3 = 67,108,866 bytes, two
        // over the limit, and this byte check catches that case.
        if (decoded.Length > MaximumCanonicalPayloadBytes
            || !string.Equals(Convert.ToBase64String(decoded), PayloadCanonicalJsonBase64, StringComparison.Ordinal))
        {
            // The rejected array is cleared before throwing, because it is never handed back to
            // the caller.
            CryptographicOperations.ZeroMemory(decoded);
            throw new ArgumentException(
                "Canonical bundle payload encoding is not canonical.",
                nameof(PayloadCanonicalJsonBase64));
        }

        return decoded;
    }

    public string DecodeCanonicalPayloadJson()
        => Encoding.UTF8.GetString(DecodeCanonicalPayloadUtf8());

    public byte[] GetCanonicalResponseJsonUtf8()
    {
        // Web defaults give camelCase names, and the computed PayloadSha256 getter is public, so
        // it is serialized next to the three positional members.
        var envelope = JsonSerializer.SerializeToUtf8Bytes(this, JsonOptions);
        return CanonicalJsonV1.CanonicalizeToUtf8(envelope);
    }

    public static EdgeBundleEnvelopeV1 CreateSigned(
        string bundleType,
        long businessId,
        long? branchId,
        string userScopeSha256,
        int roleVersion,
        string snapshotVersion,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset freshUntilUtc,
        DateTimeOffset staleUntilUtc,
        ECDsa signingKey,
        ReadOnlySpan<byte> payloadJsonUtf8)
    {
        // Only the key is checked here, before any canonicalization work; the other arguments go
        // on to the manifest factory unchanged.
        ArgumentNullException.ThrowIfNull(signingKey);

        // The hash is taken over the canonical bytes, and those same bytes are base64-encoded into
        // the envelope, so decoding recovers exactly the bytes that were hashed.
        var canonical = CanonicalJsonV1.CanonicalizeToUtf8(payloadJsonUtf8);
        var payloadSha256 = CanonicalJsonV1.ComputeSha256Hex(canonical);
        var keyId = EdgeBundleSignatureProtocolV1.ComputeKeyId(signingKey);
        var manifest = EdgeBundleManifestV1.Create(
            bundleType,
            businessId,
            branchId,
            userScopeSha256,
            roleVersion,
            snapshotVersion,
            issuedAtUtc,
            freshUntilUtc,
            staleUntilUtc,
            payloadSha256,
            keyId);

        var signature = EdgeBundleSignatureProtocolV1.Sign(signingKey, manifest);
        return new EdgeBundleEnvelopeV1(
            manifest,
            Convert.ToBase64String(canonical),
            signature);
    }
}
