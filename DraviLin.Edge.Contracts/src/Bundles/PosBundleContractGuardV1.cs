/*
 * Guards the v1 POS bundle contracts: static checks that either return a canonical value or throw
 * ArgumentException or ArgumentOutOfRangeException naming the offending parameter. Text checks
 * route through ValidateRequiredText or ValidateOptionalText into the shared ValidateText, which
 * rejects control characters and enforces a UTF-8 byte bound. Collection helpers first pass the
 * input through MaterializeBounded, which limits its size and rejects null entries. The sorting
 * variants then return items in ordinal key order and reject duplicate keys. No state is shared
 * between calls, so the checks can be composed in any order.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DraviLin.Edge.Contracts.Bundles;

internal static partial class PosBundleContractGuardV1
{
    /// <summary>
    /// Applied through ValidateRequiredText; because the key's allowed characters are all ASCII,
    /// 128 bytes also means 128 characters.
    /// </summary>
    private const int MaximumStableReadKeyUtf8Bytes = 128;

    /// <summary>
    /// Anchored at both ends and lowercase-only, so it matches exactly 64 hex digits;
    /// NormalizeSha256 lowercases input before matching.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Pattern();

    /// <summary>
    /// Input is lowercased before the pattern check, so "AB12…" is accepted and returned as
    /// "ab12…"; surrounding whitespace is not trimmed and makes the match fail.
    /// </summary>
    internal static string NormalizeSha256(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        var normalized = value.ToLowerInvariant();
        if (!Sha256Pattern().IsMatch(normalized))
        {
            throw new ArgumentException(
                "The user scope must be a 64-character SHA-256 hex digest.",
                parameterName);
        }

        return normalized;
    }

    /// <summary>
    /// Format "D" requires the hyphenated 8-4-4-4-12 form without braces, and the all-zero Guid is
    /// rejected. The returned ToString("D") text is lowercase, so callers can compare sync ids
    /// ordinally.
    /// </summary>
    internal static string NormalizeSyncId(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        if (!Guid.TryParseExact(value, "D", out var parsed) ||
            parsed == Guid.Empty)
        {
            throw new ArgumentException(
                "The sync id must be a non-empty canonical UUID.",
                parameterName);
        }

        return parsed.ToString("D");
    }

    /// <summary>
    /// Only null means absent; an empty or whitespace string still goes to NormalizeSyncId and
    /// throws.
    /// </summary>
    internal static string? NormalizeOptionalSyncId(string? value, string parameterName) =>
        value is null ? null : NormalizeSyncId(value, parameterName);

    /// <summary>
    /// The key is returned exactly as given, with nothing rewritten: it is either accepted
    /// unchanged or an exception is thrown.
    /// </summary>
    internal static string NormalizeStableReadKey(string value, string parameterName)
    {
        var normalized = ValidateRequiredText(
            value,
            MaximumStableReadKeyUtf8Bytes,
            parameterName);
        if (normalized.Any(character =>
                !char.IsAsciiLetterOrDigit(character) &&
                character != '.' &&
                character != '_' &&
                character != '-' &&
                character != ':'))
        {
            throw new ArgumentException(
                "The stable read key contains an unsupported character.",
                parameterName);
        }

        return normalized;
    }

    /// <summary>
    /// Rejects null, empty and whitespace-only input but does not trim, so " a" is returned with
    /// its leading space.
    /// </summary>
    internal static string ValidateRequiredText(
        string value,
        int maximumUtf8Bytes,
        string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        ValidateText(value, maximumUtf8Bytes, parameterName);
        return value;
    }

    /// <summary>
    /// Null is the only value skipped; empty and whitespace-only strings pass when they meet the
    /// control-character and byte checks.
    /// </summary>
    internal static string? ValidateOptionalText(
        string? value,
        int maximumUtf8Bytes,
        string parameterName)
    {
        if (value is null)
        {
            return null;
        }

        ValidateText(value, maximumUtf8Bytes, parameterName);
        return value;
    }

    /// <summary>
    /// Take(maximumCount + 1) pulls at most one item past the bound, so an oversized or endless
    /// source stops early. For example, with maximumCount 3 and a source of 10 items, 4 are read
    /// and the call throws. Input order is kept.
    /// </summary>
    internal static ImmutableArray<T> MaterializeBounded<T>(
        this IEnumerable<T> values,
        int maximumCount,
        string parameterName)
    {
        ArgumentNullException.ThrowIfNull(values, parameterName);
        var materialized = values
            .Take(maximumCount + 1)
            .ToImmutableArray();
        if (materialized.Length > maximumCount)
        {
            throw new ArgumentException(
                $"{parameterName} exceeds the v1 collection bound.",
                parameterName);
        }

        // For value-type T no entry can be null, so this check only matters for reference types.
        if (materialized.Any(value => value is null))
        {
            throw new ArgumentException(
                $"{parameterName} cannot contain null entries.",
                parameterName);
        }

        return materialized;
    }

    /// <summary>
    /// The result is in ordinal key order, not input order. Duplicates are found by comparing
    /// neighbours after sorting: keys "b", "a", "b" sort to "a", "b", "b", and the second pair
    /// throws.
    /// </summary>
    internal static ImmutableArray<T> SortUnique<T>(
        IEnumerable<T> values,
        int maximumCount,
        Func<T, string> keySelector,
        string parameterName)
    {
        var materialized = MaterializeBounded(values, maximumCount, parameterName)
            .OrderBy(keySelector, StringComparer.Ordinal)
            .ToImmutableArray();
        for (var index = 1; index < materialized.Length; index += 1)
        {
            if (string.Equals(
                    keySelector(materialized[index - 1]),
                    keySelector(materialized[index]),
                    StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    $"{parameterName} contains a duplicate stable key.",
                    parameterName);
            }
        }

        return materialized;
    }

    /// <summary>
    /// Unlike SortUnique, this keeps input order and applies no count bound; it enumerates the
    /// source once and throws at the first repeated key.
    /// </summary>
    internal static void EnsureUnique<T>(
        this IEnumerable<T> values,
        Func<T, string> keySelector,
        string parameterName)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            if (!keys.Add(keySelector(value)))
            {
                throw new ArgumentException(
                    $"{parameterName} contains a duplicate stable key.",
                    parameterName);
            }
        }
    }

    /// <summary>
    /// Each id is normalized before sorting, so two spellings that parse to the same Guid, such as
    /// ones differing only in hex case, end up equal and are reported as duplicates.
    /// </summary>
    internal static ImmutableArray<string> SortUniqueSyncIds(
        IEnumerable<string> values,
        int maximumCount,
        string parameterName)
    {
        var materialized = MaterializeBounded(values, maximumCount, parameterName)
            .Select(value => NormalizeSyncId(value, parameterName))
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToImmutableArray();
        for (var index = 1; index < materialized.Length; index += 1)
        {
            if (string.Equals(
                    materialized[index - 1],
                    materialized[index],
                    StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    $"{parameterName} contains a duplicate sync id.",
                    parameterName);
            }
        }

        return materialized;
    }

    /// <summary>
    /// Null references are skipped, so optional links pass. Membership uses whatever comparer the
    /// available set was built with.
    /// </summary>
    internal static void EnsureReferencesExist(
        this IEnumerable<string?> references,
        IReadOnlySet<string> available,
        string parameterName)
    {
        if (references.Any(reference =>
                reference is not null && !available.Contains(reference)))
        {
            throw new ArgumentException(
                $"{parameterName} contains a dangling reference.",
                parameterName);
        }
    }

    /// <summary>
    /// The value is not trimmed or case-folded; whether it matches depends on the allowed set's own
    /// comparer.
    /// </summary>
    internal static string ValidateAllowlistedValue(
        string value,
        IReadOnlySet<string> allowed,
        int maximumUtf8Bytes,
        string parameterName)
    {
        var normalized = ValidateRequiredText(value, maximumUtf8Bytes, parameterName);
        if (!allowed.Contains(normalized))
        {
            throw new ArgumentException(
                "The canonical value is outside the v1 allowlist.",
                parameterName);
        }

        return normalized;
    }

    /// <summary>
    /// The 3-byte bound runs first, then the code must be exactly three characters in A–Z: "USD"
    /// passes, while "usd" and "US" throw.
    /// </summary>
    internal static string ValidateCurrency(string value, string parameterName)
    {
        var normalized = ValidateRequiredText(value, 3, parameterName);
        if (normalized.Length != 3 ||
            normalized.Any(character => character is < 'A' or > 'Z'))
        {
            throw new ArgumentException(
                "Currency must be a canonical three-letter uppercase code.",
                parameterName);
        }

        return normalized;
    }

    /// <summary>
    /// Both ends are inclusive: 0 and maximum itself are accepted.
    /// </summary>
    internal static decimal ValidateNonNegative(
        decimal value,
        decimal maximum,
        string parameterName)
    {
        if (value < 0 || value > maximum)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "The canonical decimal is outside its allowed range.");
        }

        return value;
    }

    /// <summary>
    /// Zero is rejected while maximum itself is accepted, giving the range (0, maximum].
    /// </summary>
    internal static decimal ValidatePositive(
        decimal value,
        decimal maximum,
        string parameterName)
    {
        if (value <= 0 || value > maximum)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "The canonical decimal must be positive and bounded.");
        }

        return value;
    }

    /// <summary>
    /// Only the offset is checked, so default(DateTimeOffset), whose offset is zero, passes.
    /// </summary>
    internal static DateTimeOffset ValidateUtc(DateTimeOffset value, string parameterName)
    {
        if (value.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException(
                "Canonical timestamps must use UTC offset zero.",
                parameterName);
        }

        return value;
    }

    internal static DateTimeOffset? ValidateOptionalUtc(
        DateTimeOffset? value,
        string parameterName) =>
        value is null ? null : ValidateUtc(value.Value, parameterName);

    /// <summary>
    /// Null passes. IsFinite is needed because every comparison with NaN is false, so the range
    /// tests alone would let NaN through; both bounds are inclusive.
    /// </summary>
    internal static double? ValidateLatitude(double? value, string parameterName)
    {
        if (value.HasValue && (!double.IsFinite(value.Value) || value < -90 || value > 90))
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "Latitude must be finite and within [-90, 90].");
        }

        return value;
    }

    internal static double? ValidateLongitude(double? value, string parameterName)
    {
        if (value.HasValue && (!double.IsFinite(value.Value) || value < -180 || value > 180))
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "Longitude must be finite and within [-180, 180].");
        }

        return value;
    }

    /// <summary>
    /// IsControl is tested per UTF-16 char, while the bound counts UTF-8 bytes, so non-ASCII text
    /// uses the limit faster: "€" costs 3 bytes, so 43 of them (129 bytes) exceed a 128-byte bound.
    /// </summary>
    private static void ValidateText(string value, int maximumUtf8Bytes, string parameterName)
    {
        if (value.Any(char.IsControl))
        {
            throw new ArgumentException(
                "Control characters are not allowed in canonical text.",
                parameterName);
        }

        if (Encoding.UTF8.GetByteCount(value) > maximumUtf8Bytes)
        {
            throw new ArgumentException(
                "Canonical text exceeds its UTF-8 byte bound.",
                parameterName);
        }
    }
}
