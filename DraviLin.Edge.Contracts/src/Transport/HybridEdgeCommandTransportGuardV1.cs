/*
 * Shared checks for the transport records: lowercase hex SHA-256 hashing and comparison, and
 * argument checks for UUIDs, bounded identities, device identities and base64url text. Each check
 * throws ArgumentException carrying the caller's parameter name.
 */
using System.Linq;
using System.Security.Cryptography;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
///     Small internal guard helpers shared by the canonical V1 transport
///     records and parsers.
/// </summary>
internal static class HybridEdgeCommandTransportGuardV1
{
    internal const int Sha256HexLength = 64;

    /// <summary>
    /// Produces 64 lowercase hex characters, the form that ValidateSha256 accepts.
    /// </summary>
    internal static string ComputeSha256(ReadOnlySpan<byte> value) =>
        Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();

    /// <summary>
    /// Both inputs are checked first, so malformed text throws rather than returning false. The
    /// decoded 32-byte digests are compared in constant time and then zeroed.
    /// </summary>
    internal static bool FixedTimeEqualsSha256(string left, string right)
    {
        ValidateSha256(left, nameof(left));
        ValidateSha256(right, nameof(right));
        var leftBytes = Convert.FromHexString(left);
        var rightBytes = Convert.FromHexString(right);
        try { return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes); }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    internal static void ValidateSha256(string? value, string parameterName)
    {
        if (value is not { Length: Sha256HexLength } || value.Any(character =>
                character is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
            throw new ArgumentException("A lowercase SHA-256 value is required.", parameterName);
    }

    /// <summary>
    /// The round trip through ToString("D") rejects uppercase or braced text that TryParseExact
    /// would accept.
    /// </summary>
    internal static void ValidateCanonicalUuid(string? value, string parameterName)
    {
        if (!Guid.TryParseExact(value, "D", out var guid) || guid == Guid.Empty ||
            !string.Equals(guid.ToString("D"), value, StringComparison.Ordinal))
            throw new ArgumentException("A canonical non-empty UUID is required.", parameterName);
    }

    /// <summary>
    /// Inner spaces are allowed; empty, whitespace-only, padded or control-character values are
    /// rejected.
    /// </summary>
    internal static void ValidateBoundedIdentity(string? value, int maximumLength, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength ||
            !string.Equals(value, value.Trim(), StringComparison.Ordinal) ||
            value.Any(char.IsControl))
            throw new ArgumentException("A bounded canonical identity is required.", parameterName);
    }

    /// <summary>
    /// The null-forgiving operator holds because ValidateBoundedIdentity throws on null. The extra
    /// check allows only ASCII letters, digits and - _ . ~, so "till-01.a" passes and "till 01"
    /// fails.
    /// </summary>
    internal static void ValidateDeviceId(string? value, string parameterName)
    {
        ValidateBoundedIdentity(value, 128, parameterName);
        if (value!.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                character is not '-' and not '_' and not '.' and not '~'))
            throw new ArgumentException("A canonical local device identity is required.", parameterName);
    }

    /// <summary>
    /// Allows only the base64url alphabet with no '=' padding, 16 to 2048 characters long; the text
    /// is not decoded.
    /// </summary>
    internal static void ValidateBase64Url(string? value, string parameterName)
    {
        if (value is not { Length: >= 16 and <= 2048 } ||
            value.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                character is not '-' and not '_'))
            throw new ArgumentException("A bounded base64url value is required.", parameterName);
    }
}
