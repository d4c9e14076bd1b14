using System.Buffers;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// SHA-256 credential commitment for a replacement Bridge credential.
/// </summary>
public static class HybridEdgeBridgeSessionResumeCredentialCommitmentV1
{
    /// <summary>v1 domain prefix for replacement Bridge credential hashes.</summary>
    public const string HashDomain = "renbevex-bridge:v1:";

    /// <summary>Required prefix of a raw Bridge credential.</summary>
    public const string CredentialPrefix = "gcb_";

    /// <summary>Returns lowercase SHA-256 over the UTF-8 octets of <c>HashDomain + rawCredential</c>.</summary>
    public static string Compute(string rawCredential)
    {
        // Only an exact token is hashed: leading or trailing whitespace fails the Trim comparison,
        // so one credential cannot yield two different commitments.
        if (string.IsNullOrWhiteSpace(rawCredential) || rawCredential.Length > 256
            || rawCredential.IndexOf('\0') >= 0
            || !string.Equals(rawCredential, rawCredential.Trim(), StringComparison.Ordinal)
            || !rawCredential.StartsWith(CredentialPrefix, StringComparison.Ordinal))
        {
            throw new ArgumentException("The replacement Bridge credential must be a canonical gcb_ token.",
                nameof(rawCredential));
        }

        // The domain prefix is hashed with the token, so "gcb_x" hashes the octets of
        // "renbevex-bridge:v1:gcb_x", not those of the bare token.
        byte[] octets = Encoding.UTF8.GetBytes(HashDomain + rawCredential);
        // The finally block wipes the buffer holding the raw credential even when hashing throws.
        try { return Convert.ToHexStringLower(SHA256.HashData(octets)); }
        finally { CryptographicOperations.ZeroMemory(octets); }
    }

    /// <summary>Validates a lowercase SHA-256 commitment and returns it as uppercase hexadecimal for storage.</summary>
    public static string ToDatabaseTokenHash(string lowerCommitment)
    {
        HybridEdgeCommandTransportGuardV1.ValidateSha256(lowerCommitment, nameof(lowerCommitment));
        // The wire form is lowercase and the stored form is uppercase, so compare values only
        // after converting to the same case.
        return lowerCommitment.ToUpperInvariant();
    }

    /// <summary>Tests the only valid v1 commitment wire form.</summary>
    public static bool IsCanonical(string? value)
    {
        // A SHA-256 digest is 32 bytes, which is 64 hex characters; uppercase digits fail this
        // test.
        return value is not null && value.Length == 64 && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }
}

/// <summary>Challenge carrying the lowercase committed replacement material.</summary>
public sealed record BridgeSessionResumeChallengeResponseV1(
    string ChallengeCanonicalBase64Url,
    Guid RecoveryRequestId,
    Guid PairingCodeId,
    Guid ChallengeId,
    HybridEdgeBridgeSessionResumeDescriptorV1 Descriptor,
    string TokenCommitmentSha256,
    DateTimeOffset ExpiresAtUtc);

/// <summary>Old-key completion proof for a session resume challenge.</summary>
public sealed record BridgeSessionResumeCompletionRequestV1(
    string ChallengeCanonicalBase64Url,
    string OldKeyProofSignature,
    string TokenCommitmentSha256);
