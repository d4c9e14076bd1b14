/*
 * Signs and verifies edge bundle manifests with a P-256 key. The signing input is the domain
 * string, a zero byte and the manifest's unsigned canonical JSON, hashed with SHA-256. Sign
 * requires the manifest to name the supplied key's id. Verify checks the envelope's protocol
 * fields and key ids, then checks that the payload is already canonical and matches the manifest's
 * payload digest, and only then checks the signature. The payload is therefore bound through the
 * signed digest rather than signed directly. Temporary buffers are cleared in finally blocks once
 * each method is done with them.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Detached ECDSA P-256/SHA-256 envelope. Signature is IEEE P1363 fixed [r||s],
/// low-S normalized and base64url encoded. KeyId is lower-case hex SHA-256 over SPKI DER.
/// Version and algorithm are explicit v1 protocol identifiers.
/// </summary>
public static class EdgeBundleSignatureProtocolV1
{
    public const int Version = 1;
    public const string Algorithm = "ES256";
    /// <summary>
    /// Prefixed to every signing input, so a signature over these bytes cannot be matched to the
    /// same manifest bytes signed under a different prefix.
    /// </summary>
    public const string Domain = "DraviLin.Edge.Bundle.v1";

    public static EdgeBundleSignatureV1 Sign(
        System.Security.Cryptography.ECDsa signingKey,
        EdgeBundleManifestV1 manifest)
    {
        ArgumentNullException.ThrowIfNull(signingKey);
        ArgumentNullException.ThrowIfNull(manifest);

        if (!IsP256(signingKey))
        {
            throw new ArgumentException(
                "A P-256 signing key is required.", nameof(signingKey));
        }

        // The key id is recomputed from the key rather than taken from the manifest, and a
        // mismatch throws before anything is signed.
        var keyId = ComputeKeyId(signingKey);
        if (!string.Equals(manifest.SigningKeyId, keyId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The manifest signing key does not match the supplied key.",
                nameof(manifest));
        }

        byte[] signingInput = Array.Empty<byte>();
        byte[] signingHash = Array.Empty<byte>();
        byte[] rawSignature = Array.Empty<byte>();
        byte[] normalizedSignature = Array.Empty<byte>();
        try
        {
            signingInput = CreateSigningInput(manifest);
            signingHash = SHA256.HashData(signingInput);
            // For P-256, P1363 output is 64 bytes: r followed by s, each 32 bytes.
            rawSignature = signingKey.SignHash(
                signingHash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            normalizedSignature = P256LowSSignature.Normalize(rawSignature);
            // The base64url string is built before the finally block runs, so clearing
            // normalizedSignature does not affect the returned value.
            return new EdgeBundleSignatureV1(
                Version, Algorithm, keyId,
                P256LowSSignature.EncodeBase64Url(normalizedSignature));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(signingInput);
            CryptographicOperations.ZeroMemory(signingHash);
            CryptographicOperations.ZeroMemory(rawSignature);
            CryptographicOperations.ZeroMemory(normalizedSignature);
        }
    }

    /// <summary>
    /// Null arguments throw; malformed or mismatched envelopes, and the exception types caught
    /// below, produce false instead.
    /// </summary>
    public static bool Verify(
        System.Security.Cryptography.ECDsa verificationKey,
        EdgeBundleEnvelopeV1 envelope)
    {
        ArgumentNullException.ThrowIfNull(verificationKey);
        ArgumentNullException.ThrowIfNull(envelope);

        byte[] payload = Array.Empty<byte>();
        byte[] canonicalPayload = Array.Empty<byte>();
        byte[] payloadHash = Array.Empty<byte>();
        byte[] signingInput = Array.Empty<byte>();
        byte[] signingHash = Array.Empty<byte>();
        byte[] signatureBytes = Array.Empty<byte>();
        try
        {
            // Cheap field checks run first: the version must be 1, the algorithm "ES256", and the
            // signature's key id must equal both the manifest's SigningKeyId and the id computed
            // from the verification key.
            if (!IsP256(verificationKey)
                || envelope.Manifest is null
                || envelope.Signature is null
                || envelope.Signature.Version != Version
                || !string.Equals(envelope.Signature.Algorithm, Algorithm, StringComparison.Ordinal)
                || !string.Equals(envelope.Signature.KeyId, envelope.Manifest.SigningKeyId, StringComparison.Ordinal)
                || !string.Equals(envelope.Signature.KeyId, ComputeKeyId(verificationKey), StringComparison.Ordinal))
            {
                return false;
            }

            payload = envelope.DecodeCanonicalPayloadUtf8();
            canonicalPayload = CanonicalJsonV1.CanonicalizeToUtf8(payload);
            // A payload that parses but differs from its canonical form is rejected, so only one
            // byte encoding of a given JSON value can verify. FixedTimeEquals also returns false
            // when the lengths differ.
            if (!CryptographicOperations.FixedTimeEquals(payload, canonicalPayload))
            {
                return false;
            }

            // Manifest digests are lower-case after Create, so the hex is lowercased before the
            // ordinal comparison.
            payloadHash = SHA256.HashData(payload);
            if (!string.Equals(
                    Convert.ToHexString(payloadHash).ToLowerInvariant(),
                    envelope.Manifest.PayloadSha256,
                    StringComparison.Ordinal))
            {
                return false;
            }

            // The signature covers the manifest only; the payload is tied to it through the
            // PayloadSha256 comparison above.
            signatureBytes = P256LowSSignature.DecodeBase64Url(envelope.Signature.SignatureBase64Url);
            signingInput = CreateSigningInput(envelope.Manifest);
            signingHash = SHA256.HashData(signingInput);
            return verificationKey.VerifyHash(
                signingHash, signatureBytes, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is ArgumentException
            or CryptographicException
            or FormatException
            or InvalidOperationException
            or JsonException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(canonicalPayload);
            CryptographicOperations.ZeroMemory(payloadHash);
            CryptographicOperations.ZeroMemory(signingInput);
            CryptographicOperations.ZeroMemory(signingHash);
            CryptographicOperations.ZeroMemory(signatureBytes);
        }
    }

    /// <summary>
    /// Hashes the DER SubjectPublicKeyInfo, so the id depends only on the public key; the result is
    /// 64 lower-case hex characters.
    /// </summary>
    public static string ComputeKeyId(System.Security.Cryptography.ECDsa key)
    {
        ArgumentNullException.ThrowIfNull(key);

        if (!IsP256(key))
        {
            throw new ArgumentException("A P-256 key is required.", nameof(key));
        }

        byte[] publicKeyInfo = Array.Empty<byte>();
        byte[] keyHash = Array.Empty<byte>();
        try
        {
            publicKeyInfo = key.ExportSubjectPublicKeyInfo();
            keyHash = SHA256.HashData(publicKeyInfo);
            return Convert.ToHexString(keyHash).ToLowerInvariant();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(publicKeyInfo);
            CryptographicOperations.ZeroMemory(keyHash);
        }
    }

    /// <summary>
    /// Applies the same normalize-then-encode step that Sign uses, for signatures produced outside
    /// it.
    /// </summary>
    public static string EncodeSignature(ReadOnlySpan<byte> signature)
    {
        byte[] normalized = Array.Empty<byte>();
        try
        {
            normalized = P256LowSSignature.Normalize(signature);
            return P256LowSSignature.EncodeBase64Url(normalized);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(normalized);
        }
    }

    public static byte[] DecodeSignature(string value) =>
        P256LowSSignature.DecodeBase64Url(value);

    /// <summary>
    /// Exports only the public parameters. The key must be on the named NIST P-256 curve with
    /// 32-byte X and Y coordinates, and an export failure counts as not P-256.
    /// </summary>
    public static bool IsP256(System.Security.Cryptography.ECDsa key)
    {
        try
        {
            var parameters = key.ExportParameters(false);
            return string.Equals(
                    parameters.Curve.Oid.Value,
                    ECCurve.NamedCurves.nistP256.Oid.Value,
                    StringComparison.Ordinal)
                && parameters.Q.X is { Length: 32 }
                && parameters.Q.Y is { Length: 32 };
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    private static byte[] CreateSigningInput(EdgeBundleManifestV1 manifest)
    {
        byte[] domainBytes = Encoding.UTF8.GetBytes(Domain);
        byte[] manifestBytes = manifest.GetUnsignedCanonicalJsonUtf8();
        try
        {
            // The layout is domain, one zero byte, then manifest: the 23-byte domain fills indexes
            // 0 to 22, index 23 holds the zero, and the manifest starts at index 24.
            var input = new byte[domainBytes.Length + 1 + manifestBytes.Length];
            domainBytes.CopyTo(input, 0);
            input[domainBytes.Length] = 0;
            manifestBytes.CopyTo(input, domainBytes.Length + 1);
            return input;
        }
        finally
        {
            // Only the two intermediate arrays are cleared here; the combined input is returned
            // and cleared by the caller.
            CryptographicOperations.ZeroMemory(domainBytes);
            CryptographicOperations.ZeroMemory(manifestBytes);
        }
    }
}
