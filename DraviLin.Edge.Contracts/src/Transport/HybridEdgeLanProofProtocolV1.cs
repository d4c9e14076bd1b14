/*
 * Builds the exact byte strings that a LAN certificate proof and a LAN request proof are signed
 * over, and checks P-256 signatures against such bytes. Each builder validates its inputs,
 * normalizes every field, places them in an ordinally sorted map, and passes the map to
 * CreateDomainSeparatedCanonicalInput. That method prefixes the canonical JSON with a protocol
 * domain and a zero byte. VerifyP256 takes those bytes together with a Base64url signature and
 * reports any decoding or cryptographic failure as false. NormalizeBase64Url and the private
 * decode and encode helpers accept only unpadded Base64url that decodes to the expected length and
 * re-encodes to the same text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Contains only the bytes signed and verified by a hybrid Edge LAN leader,
/// its trusted fingerprints and the local certificate holder. It never
/// performs network IO and contains no key material.
/// </summary>
public static class HybridEdgeLanProofProtocolV1
{
    /// <summary>
    /// Prefix for certificate proof inputs; because it differs from RequestProofDomain, a signature
    /// made over one kind of input cannot verify as the other.
    /// </summary>
    public const string CertificateProofDomain =
        "DraviLin.HybridEdge.Lan.CertificateProof.v1";

    public const string RequestProofDomain =
        "DraviLin.HybridEdge.Lan.RequestProof.v1";

    /// <summary>
    /// Builds the bytes signed to bind a leader's node, endpoint and certificate fingerprint to one
    /// issued challenge, with the challenge's nonce and validity window.
    /// </summary>
    public static byte[] CreateCertificateProofInput(
        HybridEdgeLanCertificateChallengeV1 challenge,
        int businessId,
        Guid bridgeDeviceId,
        string nodeId,
        string endpointBaseUrl,
        string certificateSpkiSha256)
    {
        ArgumentNullException.ThrowIfNull(challenge);

        // Empty GUIDs and non-positive business ids are rejected up front, so the signed JSON
        // never carries an unbound zero identity.
        if (challenge.ChallengeId == Guid.Empty || businessId <= 0 ||
            bridgeDeviceId == Guid.Empty)
        {
            throw new ArgumentException(
                "A complete certificate challenge binding is required.");
        }

        // Keys are ordered ordinally, so serialization always emits them in the same order. The
        // endpoint URL is normalized by constructing a leader descriptor, so its checks (nodeId,
        // fingerprint, a challenge that expires after it is issued) also run here and can throw.
        // The nonce must decode to exactly 32 bytes.
        var evidence = new SortedDictionary<string, object?>(
            StringComparer.Ordinal)
        {
            ["bridgeDeviceId"] = bridgeDeviceId.ToString("D"),
            ["businessId"] = businessId,
            ["certificateSpkiSha256"] =
                HybridEdgeLanSessionGrantPayloadV1.NormalizeSha256(
                    certificateSpkiSha256, nameof(certificateSpkiSha256)),
            ["challengeId"] = challenge.ChallengeId.ToString("D"),
            ["endpointBaseUrl"] = new HybridEdgeLanLeaderDescriptorV1(
                businessId,
                bridgeDeviceId,
                nodeId,
                1,
                endpointBaseUrl,
                certificateSpkiSha256,
                challenge.IssuedAtUtc,
                challenge.ExpiresAtUtc,
                "proof",
                "proof").EndpointBaseUrl,
            ["expiresAtUtc"] = CanonicalUtcTimestampV1.Format(challenge.ExpiresAtUtc),
            ["issuedAtUtc"] = CanonicalUtcTimestampV1.Format(challenge.IssuedAtUtc),
            ["nodeId"] = HybridEdgeLanSessionGrantPayloadV1.NormalizeIdentity(
                nodeId, 128, nameof(nodeId)),
            ["nonceBase64Url"] = NormalizeBase64Url(
                challenge.NonceBase64Url, 32, nameof(challenge.NonceBase64Url)),
        };

        // A certificate proof input is the 43 UTF-8 bytes of CertificateProofDomain, a zero byte
        // at index 43, then the canonical JSON.
        return CreateDomainSeparatedCanonicalInput(CertificateProofDomain, evidence);
    }

    /// <summary>
    /// Builds the bytes a client signs for one HTTP request, binding method, path, body hash,
    /// session, proof id, user, device key and the leader's fencing epoch.
    /// </summary>
    public static byte[] CreateRequestProofInput(
        HybridEdgeLanRequestProofV1 proof,
        string clientDeviceId,
        string clientKeyThumbprintSha256,
        int businessId,
        Guid userId,
        string nodeId,
        long fencingEpoch)
    {
        ArgumentNullException.ThrowIfNull(proof);

        // The fencing epoch must be positive, which matches the leader descriptor's own rule for
        // FencingEpoch.
        if (proof.SessionId == Guid.Empty || proof.ProofId == Guid.Empty ||
            businessId <= 0 || userId == Guid.Empty || fencingEpoch <= 0)
        {
            throw new ArgumentException(
                "A complete LAN request proof binding is required.");
        }

        // Upper-casing after trimming makes " get " and "GET" produce identical signed bytes, and
        // only the seven listed methods pass.
        var method = HybridEdgeLanSessionGrantPayloadV1.NormalizeIdentity(
            proof.Method, 16, nameof(proof.Method)).ToUpperInvariant();
        var allowedMethod = method is "GET" or "PUT" or "HEAD" or "POST" or
            "PATCH" or "DELETE" or "OPTIONS";

        if (!allowedMethod)
        {
            throw new ArgumentException(
                "The HTTP method is not admitted by the LAN proof protocol.",
                nameof(proof.Method));
        }

        var pathAndQuery = HybridEdgeLanSessionGrantPayloadV1.NormalizeIdentity(
            proof.CanonicalPathAndQuery,
            2048,
            nameof(proof.CanonicalPathAndQuery));

        // The path must be origin-relative, for example "/api/orders?id=7"; a fragment is never
        // sent to a server, so '#' is refused.
        if (!pathAndQuery.StartsWith("/", StringComparison.Ordinal) ||
            pathAndQuery.Contains('#'))
        {
            throw new ArgumentException(
                "A canonical origin-relative path is required.",
                nameof(proof.CanonicalPathAndQuery));
        }

        // Every field is signed under a fixed lowercase key, so omitting or reordering one changes
        // the signed bytes.
        var evidence = new SortedDictionary<string, object?>(
            StringComparer.Ordinal)
        {
            ["bodySha256"] = HybridEdgeLanSessionGrantPayloadV1.NormalizeSha256(
                proof.BodySha256, nameof(proof.BodySha256)),
            ["businessId"] = businessId,
            ["clientDeviceId"] = HybridEdgeLanSessionGrantPayloadV1.NormalizeIdentity(
                clientDeviceId, 128, nameof(clientDeviceId)),
            ["clientKeyThumbprintSha256"] =
                HybridEdgeLanSessionGrantPayloadV1.NormalizeSha256(
                    clientKeyThumbprintSha256,
                    nameof(clientKeyThumbprintSha256)),
            ["fencingEpoch"] = fencingEpoch,
            ["issuedAtUtc"] = CanonicalUtcTimestampV1.Format(proof.IssuedAtUtc),
            ["method"] = method,
            ["nodeId"] = HybridEdgeLanSessionGrantPayloadV1.NormalizeIdentity(
                nodeId, 128, nameof(nodeId)),
            ["pathAndQuery"] = pathAndQuery,
            ["proofId"] = proof.ProofId.ToString("D"),
            ["sessionId"] = proof.SessionId.ToString("D"),
            ["userId"] = userId.ToString("D"),
        };

        // The request domain string is 39 bytes, so the zero separator sits at index 39 and the
        // JSON starts at index 40.
        return CreateDomainSeparatedCanonicalInput(RequestProofDomain, evidence);
    }

    /// <summary>
    /// Returns true only for a P-256 key and a fixed-width r||s signature that matches the SHA-256
    /// of signingInput. Argument, cryptographic and format exceptions become false, while any other
    /// exception propagates.
    /// </summary>
    public static bool VerifyP256(
        ECDsa verificationKey,
        ReadOnlySpan<byte> signingInput,
        string signatureBase64Url)
    {
        ArgumentNullException.ThrowIfNull(verificationKey);

        var hash = Array.Empty<byte>();
        var signature = Array.Empty<byte>();

        try
        {
            // Keys that EdgeBundleSignatureProtocolV1.IsP256 does not accept are refused before
            // any decoding.
            if (!EdgeBundleSignatureProtocolV1.IsP256(verificationKey))
            {
                return false;
            }

            signature = P256LowSSignature.DecodeBase64Url(signatureBase64Url);
            hash = SHA256.HashData(signingInput);
            // IEEE P1363 format expects r and s concatenated, each 32 bytes for P-256, rather than
            // DER.
            return verificationKey.VerifyHash(
                hash,
                signature,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception exception)
            when (exception is ArgumentException
                or CryptographicException
                or FormatException)
        {
            return false;
        }
        finally
        {
            // Runs on every path, including early returns and caught failures; zeroing the initial
            // empty arrays is harmless.
            CryptographicOperations.ZeroMemory(hash);
            CryptographicOperations.ZeroMemory(signature);
        }
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, the same form the leader descriptor's SHA-256 fields
    /// require.
    /// </summary>
    public static string ComputeSpkiSha256(ReadOnlySpan<byte> spki)
    {
        return Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant();
    }

    /// <summary>
    /// Returns the trimmed input unchanged once it is proven canonical; decoded bytes are only
    /// inspected, never returned.
    /// </summary>
    public static string NormalizeBase64Url(
        string value, int expectedDecodedBytes, string name)
    {
        // The length cap is twice the decoded size, for example 64 characters for a 32-byte nonce
        // whose unpadded encoding is 43 characters. The checked multiply throws OverflowException
        // rather than wrapping.
        var normalized = HybridEdgeLanSessionGrantPayloadV1.NormalizeIdentity(
            value, checked(expectedDecodedBytes * 2), name);
        byte[] decoded;

        try
        {
            decoded = DecodeBase64Url(normalized);
        }
        catch (Exception exception)
            when (exception is ArgumentException or FormatException)
        {
            // Decode failures are re-raised as ArgumentException carrying the parameter name, with
            // the original as inner exception.
            throw new ArgumentException(
                "A canonical Base64url value is required.", name, exception);
        }

        try
        {
            // The round trip rejects any string that decodes to the right length but does not
            // re-encode to exactly the same text.
            if (decoded.Length != expectedDecodedBytes ||
                !string.Equals(
                    EncodeBase64Url(decoded), normalized, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "The Base64url value has an invalid length or encoding.", name);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(decoded);
        }

        return normalized;
    }

    /// <summary>
    /// Standard Base64 with '=' padding stripped and '+' and '/' mapped to '-' and '_'.
    /// </summary>
    private static string EncodeBase64Url(ReadOnlySpan<byte> value)
    {
        return Convert.ToBase64String(value, Base64FormattingOptions.None)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Layout is domain bytes, one zero byte, then the canonical JSON, so the domain cannot run
    /// into the JSON text.
    /// </summary>
    private static byte[] CreateDomainSeparatedCanonicalInput(
        string domain, SortedDictionary<string, object?> evidence)
    {
        // The dictionary is serialized first and then canonicalized by CanonicalJsonV1, whose
        // output is what gets signed.
        var canonical = CanonicalJsonV1.CanonicalizeToUtf8(
            JsonSerializer.SerializeToUtf8Bytes(evidence));
        var domainBytes = Encoding.UTF8.GetBytes(domain);

        try
        {
            var result = new byte[domainBytes.Length + 1 + canonical.Length];
            domainBytes.CopyTo(result, 0);
            result[domainBytes.Length] = 0;
            canonical.CopyTo(result, domainBytes.Length + 1);
            return result;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(domainBytes);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Rejects padding, whitespace and every character outside A–Z, a–z, 0–9, '-' and '_' before
    /// conversion, because Convert.FromBase64String would otherwise skip whitespace.
    /// </summary>
    private static byte[] DecodeBase64Url(string value)
    {
        if (value.Contains('=') ||
            value.Any(character => character is not
                (((>= 'A') and (<= 'Z')) or
                 ((>= 'a') and (<= 'z')) or
                 ((>= '0') and (<= '9')) or
                 '-' or '_')))
        {
            throw new FormatException(
                "The value is not canonical unpadded Base64url.");
        }

        var base64 = value.Replace('-', '+').Replace('_', '/');
        // Unpadded lengths leave remainder 0, 2 or 3; for example 43 characters gets one '='.
        // Remainder 1 can never come from whole bytes and throws.
        base64 = (base64.Length % 4) switch
        {
            0 => base64,
            2 => base64 + "==",
            3 => base64 + "=",
            _ => throw new FormatException(
                "The Base64url value has an invalid length."),
        };

        return Convert.FromBase64String(base64);
    }
}
