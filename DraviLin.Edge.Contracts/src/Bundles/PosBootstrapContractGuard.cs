/*
 * Checks and normalizes the text fields of v1 POS bootstrap contracts, throwing ArgumentException
 * when a value falls outside its bounds. Hash and position values come back trimmed, and the hash
 * is also lowercased; permissions and other text are either returned unchanged or rejected.
 */
using System.Text.RegularExpressions;

namespace DraviLin.Edge.Contracts.Bundles;

internal static partial class PosBootstrapContractGuard
{
    /// <summary>
    /// Internal so that callers can bound how many permissions a snapshot holds; this class itself
    /// bounds only the length of each permission.
    /// </summary>
    internal const int MaximumPermissionCount = 256;
    private const int MaximumPermissionLength = 256;
    private const int MaximumPositionLength = 50;

    /// <summary>
    /// Accepts exactly 64 hexadecimal characters of either case, with nothing before or after them.
    /// </summary>
    [GeneratedRegex(
        "^[0-9a-fA-F]{64}$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex Sha256Pattern();

    internal static string NormalizeSha256(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        var trimmed = value.Trim();
        // The match runs on the trimmed value, so surrounding whitespace is tolerated, but a
        // 63-character or non-hex value throws.
        if (!Sha256Pattern().IsMatch(trimmed))
            throw new ArgumentException("The user scope SHA-256 is invalid.", parameterName);
        // Lowercasing makes hashes that differ only in letter case compare equal under ordinal
        // comparison.
        return trimmed.ToLowerInvariant();
    }

    internal static string ValidatePermission(string permission)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(permission);
        // Unlike the hash, a permission is never trimmed: " read" fails because it differs from
        // its trimmed form.
        if (permission.Length > MaximumPermissionLength
            || permission.Any(char.IsControl)
            || !string.Equals(permission, permission.Trim(), StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "A granted permission is outside the v1 contract bounds.",
                nameof(permission));
        }

        return permission;
    }

    internal static string ValidateRequiredText(
        string value, int maximumLength, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        ValidateText(value, maximumLength, parameterName);
        return value;
    }

    internal static string? ValidateOptionalText(
        string? value, int maximumLength, string parameterName)
    {
        // Null is allowed here, and an empty or whitespace-only string also passes, because
        // ValidateText checks only length and control characters.
        if (value is null) return null;
        ValidateText(value, maximumLength, parameterName);
        return value;
    }

    internal static string? NormalizeOptionalPosition(string? position)
    {
        if (position is null)
            return null;

        var trimmed = position.Trim();
        // A whitespace-only position trims to length zero and throws, whereas null is accepted as
        // no position.
        if (trimmed.Length == 0
            || trimmed.Length > MaximumPositionLength
            || trimmed.Any(char.IsControl))
        {
            throw new ArgumentException(
                "Principal position is outside the v1 contract bounds.",
                nameof(position));
        }

        return trimmed;
    }

    private static void ValidateText(string value, int maximumLength, string parameterName)
    {
        if (value.Length > maximumLength || value.Any(char.IsControl))
            throw new ArgumentException(
                $"{parameterName} is outside the v1 contract bounds.",
                parameterName);
    }
}
