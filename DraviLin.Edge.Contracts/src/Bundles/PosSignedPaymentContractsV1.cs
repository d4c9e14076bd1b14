/*
 * Shared guards and canonical hashing for signed payment payloads. Each guard returns its input
 * unchanged when it passes and throws ArgumentException, or ArgumentOutOfRangeException for
 * counters, so callers can validate inline in an assignment. The canonicalizer serializes a
 * payload and then passes the bytes through CanonicalJsonV1, and the hash is computed over exactly
 * those bytes that Serialize returns.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using DraviLin.Determinism;

namespace DraviLin.Edge.Contracts.Bundles;

internal static partial class PosSignedPaymentContractGuardV1
{
    private const int Sha256HexLength = 64;

    /// <summary>
    /// Node ids start with a letter or digit, followed by up to 127 letters, digits or the
    /// characters . _ : ~ -, so they are 1 to 128 characters long.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._:~-]{0,127}$", RegexOptions.CultureInvariant)]
    private static partial Regex NodeIdPattern();

    /// <summary>
    /// Device ids follow the same rule as node ids but do not allow ':', so "till:1" is a valid
    /// node id and an invalid device id.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._~-]{0,127}$", RegexOptions.CultureInvariant)]
    private static partial Regex DeviceIdPattern();

    internal static string ValidateCanonicalSyncId(string value, string parameterName)
    {
        // The "D" format requires the 36-character hyphenated form, the empty GUID is rejected,
        // and the round trip through ToString("D") rejects uppercase input, because an uppercase
        // value parses but the lowercase text it produces does not match it.
        if (!Guid.TryParseExact(value, "D", out var canonical) || canonical == Guid.Empty
            || !string.Equals(canonical.ToString("D"), value, StringComparison.Ordinal))
        {
            throw new ArgumentException("A canonical non-empty UUID-D identity is required.", parameterName);
        }
        return value;
    }

    internal static string ValidateNodeId(string value, string parameterName)
        => ValidateIdentity(value, NodeIdPattern(), parameterName);

    internal static string ValidateDeviceId(string value, string parameterName)
        => ValidateIdentity(value, DeviceIdPattern(), parameterName);

    internal static string ValidateSha256(string value, string parameterName)
    {
        // Only lowercase hex digits are accepted, so an uppercase digest of the right length still
        // throws.
        if (value is null || value.Length != Sha256HexLength
            || value.Any(character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
        {
            throw new ArgumentException("A lowercase SHA-256 value is required.", parameterName);
        }
        return value;
    }

    /// <summary>
    /// Zero counts as invalid just like negative values.
    /// </summary>
    internal static long ValidatePositive(long value, string parameterName)
        => value <= 0
            ? throw new ArgumentOutOfRangeException(parameterName, "The version or fencing counter must be positive.")
            : value;

    private static string ValidateIdentity(string value, Regex pattern, string parameterName)
    {
        // The blank check runs first so that a null value never reaches Regex.IsMatch, and values
        // with leading or trailing whitespace are rejected before the pattern is applied.
        if (string.IsNullOrWhiteSpace(value)
            || !string.Equals(value, value.Trim(), StringComparison.Ordinal)
            || !pattern.IsMatch(value))
        {
            throw new ArgumentException("A bounded canonical identity is required.", parameterName);
        }
        return value;
    }
}

internal static class PosSignedPaymentPayloadCanonicalizerV1
{
    /// <summary>
    /// Web defaults give camelCase property names, case-insensitive matching is turned back off,
    /// and nesting is capped at 64 levels.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 64,
        PropertyNameCaseInsensitive = false,
    };

    internal static byte[] Serialize<TPayload>(TPayload payload)
        where TPayload : class
    {
        // A null payload throws ArgumentNullException before any serialization happens.
        ArgumentNullException.ThrowIfNull(payload);
        return CanonicalJsonV1.CanonicalizeToUtf8(
            JsonSerializer.SerializeToUtf8Bytes(payload, SerializerOptions));
    }

    internal static string ComputeSha256<TPayload>(TPayload payload)
        where TPayload : class => CanonicalJsonV1.ComputeSha256Hex(Serialize(payload));
}
