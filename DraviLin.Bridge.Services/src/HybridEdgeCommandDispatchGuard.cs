/*
 * Validates and compares the identifiers, digests and signatures that come with an edge command
 * dispatch response, and holds the outcome of verifying one. The static guard hashes bytes to
 * lowercase hex SHA-256, compares two such digests in constant time, and checks formats, throwing
 * ArgumentException on any bad value. A verification result pairs a validity flag and reason with
 * a verified response. That response can be built only through its factory from a verifier seal,
 * and its ToString hides everything except the disposition.
 */
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeCommandDispatchGuard
{
    internal static string ComputeSha256(ReadOnlySpan<byte> value)
    {
        // The output is 64 lowercase hex characters, the exact form ValidateSha256 accepts, so
        // computed digests can go straight into FixedTimeEqualsSha256.
        return Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();
    }

    internal static bool FixedTimeEqualsSha256(string left, string right)
    {
        // Malformed digests throw rather than return false, and uppercase hex is rejected here
        // even though Convert.FromHexString would accept it.
        ValidateSha256(left, nameof(left));
        ValidateSha256(right, nameof(right));
        var leftBytes = Convert.FromHexString(left);
        var rightBytes = Convert.FromHexString(right);
        // Sixty-four hex characters decode to 32 bytes, and FixedTimeEquals takes the same time
        // whatever the contents, so timing does not show how much of a digest matched.
        return leftBytes.Length == 32
            && rightBytes.Length == 32
            && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    internal static void ValidateSha256(string value, string parameterName)
    {
        // Fails on null, on any length other than 64, or on any character outside 0-9 and a-f, so
        // a digest written in uppercase hex is refused.
        if (value is null
            || value.Length != 64
            || value.Any(character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
        {
            throw new ArgumentException(
                "A lowercase SHA-256 value is required.", parameterName);
        }
    }

    internal static void ValidateCanonicalUuid(string value, string parameterName)
    {
        // The round trip through ToString("D") forces the lowercase, hyphenated 36-character form:
        // an uppercase UUID parses but fails the ordinal comparison, and the all-zero UUID is
        // refused outright.
        if (!Guid.TryParseExact(value, "D", out var identifier)
            || identifier == Guid.Empty
            || !string.Equals(identifier.ToString("D"), value, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "A canonical non-empty UUID is required.", parameterName);
        }
    }

    internal static void ValidateBoundedIdentity(
        string value,
        int maximumLength,
        string parameterName)
    {
        // Rejects null, empty or whitespace-only values, values over maximumLength, leading or
        // trailing whitespace (" dev1" fails the Trim comparison), and any control character.
        if (string.IsNullOrWhiteSpace(value)
            || value.Length > maximumLength
            || !string.Equals(value, value.Trim(), StringComparison.Ordinal)
            || value.Any(char.IsControl))
        {
            throw new ArgumentException(
                "A bounded canonical identity is required.", parameterName);
        }
    }

    internal static void ValidateDeviceId(string value, string parameterName)
    {
        // A device id must first pass the bounded check with a 128-character limit, then use only
        // ASCII letters, digits and '-', '_', '.', '~', so inner spaces are refused too.
        ValidateBoundedIdentity(value, 128, parameterName);
        if (value.Any(character => !(char.IsAsciiLetterOrDigit(character)
            || character is '-' or '_' or '.' or '~')))
        {
            throw new ArgumentException(
                "A canonical local device identity is required.", parameterName);
        }
    }

    internal static void ValidateBase64Url(string value, string parameterName)
    {
        // Lengths from 16 to 2048 inclusive pass, and only the base64url alphabet without '='
        // padding is allowed.
        if (value is null
            || value.Length is < 16 or > 2048
            || value.Any(character => !(char.IsAsciiLetterOrDigit(character)
                || character is '-' or '_')))
        {
            throw new ArgumentException(
                "A bounded base64url signature is required.", parameterName);
        }
    }
}

internal sealed record HybridEdgeCommandDispatchResponseExpectedClaimsV2(
    string AttemptId,
    string OperationId,
    string RequestSha256);

internal sealed record HybridEdgeCommandDispatchResponseSignatureEvidenceV2(
    string ResponseSha256,
    string SigningKeyId,
    string Signature);

internal sealed record HybridEdgeCommandDispatchResponseVerificationV2(
    bool IsValid,
    string Reason,
    HybridEdgeVerifiedCommandDispatchResponseV2? Response)
{
    /// <summary>
    /// A valid result always carries the reason "ok" and a non-null response.
    /// </summary>
    internal static HybridEdgeCommandDispatchResponseVerificationV2 Valid(
        HybridEdgeVerifiedCommandDispatchResponseV2 response)
    {
        return new HybridEdgeCommandDispatchResponseVerificationV2(
            true,
            "ok",
            response);
    }

    /// <summary>
    /// Invalid results have a null Response, so callers check IsValid before reading it.
    /// </summary>
    internal static HybridEdgeCommandDispatchResponseVerificationV2 Invalid(string reason)
    {
        return new HybridEdgeCommandDispatchResponseVerificationV2(false, reason, null);
    }
}

// Deliberately not a public record: ToString and equality cannot become an
// accidental result/identity disclosure API. Internal callers may use exact
// typed-property comparisons only.
internal sealed class HybridEdgeVerifiedCommandDispatchResponseV2
{
    /// <summary>
    /// Private, so CreateFromVerificationSeal is the only way to create an instance; each property
    /// is copied from the seal once and never changes.
    /// </summary>
    private HybridEdgeVerifiedCommandDispatchResponseV2(
        HybridEdgeCommandDispatchResponseVerifierV2.VerificationSeal seal)
    {
        AttemptId = seal.AttemptId;
        OperationId = seal.OperationId;
        RequestSha256 = seal.RequestSha256;
        Disposition = seal.Disposition;
        CloudReceiptId = seal.CloudReceiptId;
        CanonicalResultJson = seal.CanonicalResultJson;
        ResultSha256 = seal.ResultSha256;
        ServerWatermark = seal.ServerWatermark;
        ResultingAggregateVersion = seal.ResultingAggregateVersion;
        ReasonCode = seal.ReasonCode;
        CanonicalResponseBody = seal.CanonicalResponseBody;
        ResponseSha256 = seal.ResponseSha256;
        SigningKeyId = seal.SigningKeyId;
        Signature = seal.Signature;
        EvidenceKind = seal.EvidenceKind;
    }

    internal string AttemptId { get; }
    internal string OperationId { get; }
    internal string RequestSha256 { get; }
    internal HybridEdgeCommandDispatchResponseDispositionV2 Disposition { get; }
    internal string? CloudReceiptId { get; }
    internal string? CanonicalResultJson { get; }
    internal string? ResultSha256 { get; }
    internal string? ServerWatermark { get; }
    internal long? ResultingAggregateVersion { get; }
    internal string? ReasonCode { get; }
    internal System.Collections.Immutable.ImmutableArray<byte> CanonicalResponseBody { get; }
    internal string ResponseSha256 { get; }
    internal string SigningKeyId { get; }
    internal string Signature { get; }
    internal HybridEdgeCommandTerminalAckEvidenceKindV2 EvidenceKind { get; }

    /// <summary>
    /// Only Disposition is shown, while identity and result fields are replaced by fixed markers.
    /// </summary>
    public override string ToString()
    {
        return string.Concat(
            $"{nameof(HybridEdgeVerifiedCommandDispatchResponseV2)} {{ " +
            $"Disposition = {Disposition}, Identity = [REDACTED], ",
            "Result = [PROTECTED] }");
    }

    internal static HybridEdgeVerifiedCommandDispatchResponseV2 CreateFromVerificationSeal(
        HybridEdgeCommandDispatchResponseVerifierV2.VerificationSeal seal)
    {
        // A null seal throws here, before the constructor reads any of its fields.
        ArgumentNullException.ThrowIfNull(seal);
        return new HybridEdgeVerifiedCommandDispatchResponseV2(seal);
    }
}
