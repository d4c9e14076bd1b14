using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Shape checks shared by the operation-bound print store, writer and migrations: identities,
/// lowercase SHA-256 hex, exact GUID text and UTC instants in one fixed text form.
/// </summary>
internal static class HybridEdgeLocalOperationBoundPrintGuardV1
{
    internal const string UtcFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";

    /// <summary>Seven fractional digits and a Z, so stored instants sort and compare as text.</summary>
    internal static string FormatUtc(DateTimeOffset value)
        => value.UtcDateTime.ToString(UtcFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// True when both are 64-character lowercase hex strings with the same bytes, compared in fixed
    /// time.
    /// </summary>
    internal static bool FixedSha(string? left, string? right)
        => IsSha256(left) && IsSha256(right) &&
           CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(left!), Encoding.ASCII.GetBytes(right!));

    /// <summary>True when the text is exactly the lowercase "D" form of the value.</summary>
    internal static bool IsExactGuid(string? text, Guid value)
        => value != Guid.Empty && string.Equals(text, value.ToString("D"), StringComparison.Ordinal);

    /// <summary>A non-blank identity of at most maximumLength characters, without surrounding
    /// white space or control characters.</summary>
    internal static void RequireIdentity(string? value, int maximumLength, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength ||
            !string.Equals(value, value.Trim(), StringComparison.Ordinal) || value.Any(char.IsControl))
            throw new ArgumentException("The identity is empty, too long or malformed.", parameterName);
    }

    internal static void RequireSha256(string? value, string parameterName)
    {
        if (!IsSha256(value))
            throw new ArgumentException("A lowercase SHA-256 hex string is required.", parameterName);
    }

    /// <summary>A set instant with a zero offset.</summary>
    internal static void RequireUtc(DateTimeOffset value, string parameterName)
    {
        if (value == default || value.Offset != TimeSpan.Zero)
            throw new ArgumentException("A UTC instant is required.", parameterName);
    }

    private static bool IsSha256(string? value)
        => value is { Length: 64 } && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
