/*
 * Signs and verifies V2 command dispatch response bodies with P-256 ECDSA over a domain-separated
 * SHA-256 digest. Both directions first require the body to be within a size bound and
 * byte-identical to its own canonical re-serialization. They then hash the domain string, a zero
 * byte and the body. Sign throws on bad input, while Verify turns the handled failure types into
 * false.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgeCommandDispatchResponseSignatureProtocolV2
{
    public const string Domain = "DraviLin.Edge.CommandDispatchResponse.v2";

    /// <summary>
    /// Requires a P-256 key with a private scalar. The signature is produced in fixed 64-byte r||s
    /// form, normalized to low-S and returned as base64url text.
    /// </summary>
    public static string Sign(ECDsa signingKey, ReadOnlySpan<byte> canonicalResponseBody)
    {
        ArgumentNullException.ThrowIfNull(signingKey);
        byte[] signingInput = [], hash = [], raw = [], normalized = [];
        try
        {
            if (!EdgeBundleSignatureProtocolV1.IsP256(signingKey) || !HasPrivateScalar(signingKey))
            {
                throw new ArgumentException("A P-256 private signing key is required.", nameof(signingKey));
            }
            RequireCanonicalResponse(canonicalResponseBody);
            signingInput = CreateSigningInput(canonicalResponseBody);
            hash = SHA256.HashData(signingInput);
            raw = signingKey.SignHash(hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            normalized = P256LowSSignature.Normalize(raw);
            return P256LowSSignature.EncodeBase64Url(normalized);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(signingInput);
            CryptographicOperations.ZeroMemory(hash);
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(normalized);
        }
    }

    /// <summary>
    /// Returns false without throwing in these cases: the key is not P-256, signingKeyId differs
    /// from the identifier computed from the key, or canonical checking, decoding or verification
    /// throws one of the listed exception types. Any other exception type still propagates.
    /// </summary>
    public static bool Verify(
        ECDsa verificationKey,
        ReadOnlySpan<byte> canonicalResponseBody,
        string signingKeyId,
        string signatureBase64Url)
    {
        ArgumentNullException.ThrowIfNull(verificationKey);
        byte[] signingInput = [], hash = [], signature = [];
        try
        {
            if (!EdgeBundleSignatureProtocolV1.IsP256(verificationKey) ||
                !string.Equals(
                    signingKeyId,
                    EdgeBundleSignatureProtocolV1.ComputeKeyId(verificationKey),
                    StringComparison.Ordinal))
            {
                return false;
            }
            RequireCanonicalResponse(canonicalResponseBody);
            signature = P256LowSSignature.DecodeBase64Url(signatureBase64Url);
            signingInput = CreateSigningInput(canonicalResponseBody);
            hash = SHA256.HashData(signingInput);
            return verificationKey.VerifyHash(
                hash,
                signature,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception exception) when (
            exception is ArgumentException or CryptographicException or
            FormatException or InvalidDataException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(signingInput);
            CryptographicOperations.ZeroMemory(hash);
            CryptographicOperations.ZeroMemory(signature);
        }
    }

    /// <summary>
    /// Refuses bodies that are empty or over 98304 bytes before parsing. It then parses and
    /// re-serializes the body and rejects any byte difference.
    /// </summary>
    private static void RequireCanonicalResponse(ReadOnlySpan<byte> responseBody)
    {
        if (responseBody.IsEmpty ||
            responseBody.Length > 98304)
        {
            throw new InvalidDataException("A bounded canonical V2 response is required.");
        }
        var canonical = HybridEdgeCommandDispatchResponseV2.Parse(responseBody).GetCanonicalJsonUtf8();
        try
        {
            if (!CryptographicOperations.FixedTimeEquals(responseBody, canonical))
            {
                throw new InvalidDataException("A canonical V2 response is required.");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Layout is the UTF-8 domain bytes, one zero separator byte, then the body. The domain string
    /// is 40 bytes, so a 1000-byte body gives a 1041-byte input with the body starting at offset
    /// 41.
    /// </summary>
    private static byte[] CreateSigningInput(ReadOnlySpan<byte> canonicalResponseBody)
    {
        var domain = Encoding.UTF8.GetBytes(Domain);
        var input = new byte[domain.Length + 1 + canonicalResponseBody.Length];
        try
        {
            domain.CopyTo(input, 0);
            input[domain.Length] = 0;
            canonicalResponseBody.CopyTo(input.AsSpan(domain.Length + 1));
            return input;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(domain);
        }
    }

    /// <summary>
    /// True only when the key exports a 32-byte private scalar. A key whose private export fails
    /// with CryptographicException, such as a public-only key, yields false.
    /// </summary>
    private static bool HasPrivateScalar(ECDsa key)
    {
        byte[] scalar = [];
        try
        {
            scalar = key.ExportParameters(includePrivateParameters: true).D ?? [];
            return scalar.Length == 32;
        }
        catch (CryptographicException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(scalar);
        }
    }
}
