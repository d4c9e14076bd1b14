/*
 * Holds the helpers that the operation-admission key proof uses to hash, sign, verify and
 * validate. A hash is taken over a domain string, one zero byte and a canonical payload. That hex
 * digest is then signed or verified directly in IEEE P1363 form, after the key is checked as
 * P-256. Signing first proves with a probe that the key can sign, while VerifyHash turns bad input
 * into false rather than throwing. Temporary buffers are zeroed in finally blocks.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

internal static class HybridEdgeOperationAdmissionKeyBootstrapProtocolV3
{
    /// <summary>
    /// Lays out the domain bytes, a 0x00 separator, then the payload, and hashes the whole buffer.
    /// For domain "ab" and a 3-byte payload the buffer is 6 bytes: 'a', 'b', 0 and the three
    /// payload bytes.
    /// </summary>
    internal static string ComputeDomainSeparatedSha256(string domain, ReadOnlySpan<byte> canonicalPayload)
    {
        var domainBytes = Encoding.UTF8.GetBytes(domain);
        var input = new byte[domainBytes.Length + 1 + canonicalPayload.Length];
        try
        {
            domainBytes.CopyTo(input, 0);
            input[domainBytes.Length] = 0;
            canonicalPayload.CopyTo(input.AsSpan(domainBytes.Length + 1));
            return HybridEdgeCommandTransportGuardV1.ComputeSha256(input);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(domainBytes);
            CryptographicOperations.ZeroMemory(input);
        }
    }

    /// <summary>
    /// Signs the decoded digest as given, without rehashing, so payloadSha256 must already be the
    /// hash to sign. The raw P1363 signature passes through P256LowSSignature.Normalize before
    /// base64url encoding.
    /// </summary>
    internal static string SignHash(ECDsa signingKey, string payloadSha256)
    {
        RequirePrivateP256(signingKey);
        HybridEdgeCommandTransportGuardV1.ValidateSha256(payloadSha256, nameof(payloadSha256));
        var digest = Convert.FromHexString(payloadSha256);
        var signature = Array.Empty<byte>();
        var normalized = Array.Empty<byte>();
        try
        {
            signature = signingKey.SignHash(digest, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            normalized = P256LowSSignature.Normalize(signature);
            return P256LowSSignature.EncodeBase64Url(normalized);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(digest);
            CryptographicOperations.ZeroMemory(signature);
            CryptographicOperations.ZeroMemory(normalized);
        }
    }

    /// <summary>
    /// Only a null key throws. A non-P-256 key, a keyId that differs ordinally from the id computed
    /// from the key, or any ArgumentException or CryptographicException while decoding or verifying
    /// yields false.
    /// </summary>
    internal static bool VerifyHash(
        ECDsa verificationKey,
        string keyId,
        string payloadSha256,
        string signatureBase64Url)
    {
        ArgumentNullException.ThrowIfNull(verificationKey);
        var digest = Array.Empty<byte>();
        var signature = Array.Empty<byte>();
        try
        {
            if (!EdgeBundleSignatureProtocolV1.IsP256(verificationKey)) return false;
            var key = EdgeBundleSignatureProtocolV1.ComputeKeyId(verificationKey);
            if (!string.Equals(keyId, key, StringComparison.Ordinal)) return false;
            HybridEdgeCommandTransportGuardV1.ValidateSha256(payloadSha256, nameof(payloadSha256));
            digest = Convert.FromHexString(payloadSha256);
            signature = P256LowSSignature.DecodeBase64Url(signatureBase64Url);
            return verificationKey.VerifyHash(
                digest,
                signature,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception exception) when (exception is ArgumentException or CryptographicException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(digest);
            CryptographicOperations.ZeroMemory(signature);
        }
    }

    internal static void ValidateScope(
        int businessId,
        string nodeId,
        Guid cloudBridgeDeviceId,
        Guid bridgeTokenId,
        long keyGeneration)
    {
        // The business id must be positive, both GUIDs must be non-empty, and the key generation
        // must lie between 1 and long.MaxValue - 1.
        if (businessId <= 0 || cloudBridgeDeviceId == Guid.Empty ||
            bridgeTokenId == Guid.Empty || keyGeneration <= 0 ||
            keyGeneration >= long.MaxValue)
        {
            throw new ArgumentException("The operation-admission key scope is invalid.");
        }

        HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(nodeId, 128, nameof(nodeId));
    }

    internal static void ValidateWindow(
        DateTimeOffset issuedAtUtc,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc,
        TimeSpan maximumLifetime)
    {
        // All instants need a zero offset, issuedAt must be non-default, and issuedAt <= notBefore
        // < expiresAt must hold. Expiry may be at most maximumLifetime after issue: with five
        // minutes, 10:00/10:00/10:05 passes and an expiry of 10:06 throws.
        if (issuedAtUtc == default || issuedAtUtc.Offset != TimeSpan.Zero ||
            notBeforeUtc.Offset != TimeSpan.Zero ||
            expiresAtUtc.Offset != TimeSpan.Zero ||
            issuedAtUtc > notBeforeUtc ||
            notBeforeUtc >= expiresAtUtc ||
            expiresAtUtc - issuedAtUtc > maximumLifetime)
        {
            throw new ArgumentException("The operation-admission key time window is invalid.");
        }
    }

    internal static void RequirePrivateP256(ECDsa signingKey)
    {
        ArgumentNullException.ThrowIfNull(signingKey);
        var probeBytes = Array.Empty<byte>();
        var digest = Array.Empty<byte>();
        var signature = Array.Empty<byte>();
        try
        {
            if (!EdgeBundleSignatureProtocolV1.IsP256(signingKey))
            {
                throw new ArgumentException(
                    "A P-256 private signing key is required.",
                    nameof(signingKey));
            }

            // Signing and then verifying a digest of a fixed probe shows the key has a private
            // part. A P-256 signature in P1363 form is exactly 64 bytes, two 32-byte fields, so
            // any other length is refused.
            probeBytes = Encoding.UTF8.GetBytes(
                "DraviLin.Edge.OperationAdmission.PrivateKeyProbe.v3");
            digest = SHA256.HashData(probeBytes);
            signature = signingKey.SignHash(
                digest,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            if (signature.Length != 64 || !signingKey.VerifyHash(
                    digest,
                    signature,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                throw new ArgumentException(
                    "A P-256 private signing key is required.",
                    nameof(signingKey));
            }
        }
        catch (Exception exception) when (exception is CryptographicException or InvalidOperationException)
        {
            // Signing failures become ArgumentException; the ArgumentExceptions thrown above do
            // not match the filter and pass through unchanged.
            throw new ArgumentException(
                "A P-256 private signing key is required.",
                nameof(signingKey),
                exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(probeBytes);
            CryptographicOperations.ZeroMemory(digest);
            CryptographicOperations.ZeroMemory(signature);
        }
    }

    internal static string EncodeBase64Url(ReadOnlySpan<byte> value)
    {
        // Produces unpadded URL-safe text: bytes FB FF give "+/8=", which is emitted as "-_8".
        return Convert.ToBase64String(value, Base64FormattingOptions.None)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    internal static byte[] DecodeBase64Url(
        string value,
        int maximumDecodedBytes,
        string parameterName)
    {
        // Twice maximumDecodedBytes is a cheap upper bound on the encoded length, checked together
        // with the alphabet before any decoding.
        if (string.IsNullOrEmpty(value) || value.Length > maximumDecodedBytes * 2 ||
            value.Any(static character => !char.IsAsciiLetterOrDigit(character) &&
                                          character is not '-' and not '_'))
        {
            throw new ArgumentException(
                "A bounded canonical base64url value is required.",
                parameterName);
        }

        // Pads to a multiple of four: 3 characters get one '=' and 2 get two. A length of 1 mod 4
        // gets three, which FromBase64String rejects.
        var padding = (4 - value.Length % 4) % 4;
        var regular = value.Replace('-', '+').Replace('_', '/') + new string('=', padding);
        byte[] decoded;
        try
        {
            decoded = Convert.FromBase64String(regular);
        }
        catch (FormatException exception)
        {
            throw new ArgumentException(
                "A valid base64url value is required.",
                parameterName,
                exception);
        }

        // The ordinal round-trip check leaves exactly one accepted spelling per byte string; empty
        // or oversized results are rejected too, and rejected buffers are zeroed before throwing.
        if (decoded.Length == 0 || decoded.Length > maximumDecodedBytes ||
            !string.Equals(EncodeBase64Url(decoded), value, StringComparison.Ordinal))
        {
            CryptographicOperations.ZeroMemory(decoded);
            throw new ArgumentException(
                "A canonical base64url value is required.",
                parameterName);
        }

        return decoded;
    }
}
