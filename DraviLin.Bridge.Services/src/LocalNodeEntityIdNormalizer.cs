namespace DraviLin.Bridge.Services;

/// <summary>
/// Canonical local-node entity ID shape helpers.
/// </summary>
internal static class LocalNodeEntityIdNormalizer
{
    /// <summary>
    /// Normalizes only valid GUIDs to RFC-form lowercase. Other identifiers are
    /// returned trimmed but otherwise unchanged.
    /// </summary>
    /// <param name="entityId">Inbound or durable edge entity identifier.</param>
    /// <returns>RFC-form lowercase GUID for valid GUIDs, otherwise the trimmed value.</returns>
    public static string Normalize(string entityId)
    {
        // entityId must not be null. Any format Guid.TryParse accepts, such as braced or undashed,
        // becomes lowercase dashed ("D").
        var normalized = entityId.Trim();
        if (!Guid.TryParse(normalized, out var identifier))
        {
            return normalized;
        }

        return identifier.ToString(
            "D",
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Aliases for accepted SELECT shapes without increasing write cardinality.</summary>
    public static IReadOnlyList<string> GetAliases(string entityId)
    {
        var normalized = entityId.Trim();

        // Scoped identifiers are "<entity-prefix>:<guid>". When the suffix parses as a
        // GUID, its dashed (`D`) and undashed (`N`) forms are returned under the same prefix.
        var prefixSeparator = normalized.IndexOf(':', StringComparison.Ordinal);
        // The separator must be neither the first nor the last character. Otherwise, or when the
        // suffix is not a GUID, the whole string is tried as a bare GUID.
        if (prefixSeparator > 0 && prefixSeparator < normalized.Length - 1)
        {
            // The prefix, including its colon, is kept exactly as given, with no case change.
            var prefix = normalized[..(prefixSeparator + 1)];
            var innerIdentifier = normalized[(prefixSeparator + 1)..];
            if (Guid.TryParse(innerIdentifier, out var id))
            {
                var prefixedDashed = prefix + id.ToString(
                    "D",
                    System.Globalization.CultureInfo.InvariantCulture);
                var prefixedUndashed = prefix + id.ToString(
                    "N",
                    System.Globalization.CultureInfo.InvariantCulture);
                return string.Equals(prefixedDashed, prefixedUndashed, StringComparison.Ordinal)
                    ? [prefixedDashed]
                    : [prefixedDashed, prefixedUndashed];
            }
        }

        if (!Guid.TryParse(normalized, out var identifier))
        {
            // Non-GUID identifiers are kept as given, apart from trimming.
            return [normalized];
        }

        var dashed = identifier.ToString(
            "D",
            System.Globalization.CultureInfo.InvariantCulture);
        var undashed = identifier.ToString(
            "N",
            System.Globalization.CultureInfo.InvariantCulture);
        return string.Equals(dashed, undashed, StringComparison.Ordinal)
            ? [dashed]
            : [dashed, undashed];
    }

    /// <summary>
    /// Aliases from <see cref="GetAliases"/>, each also emitted under the declared
    /// entity-type prefix unless it already carries that prefix.
    /// </summary>
    /// <param name="entityType">Local-node entity type used as the prefix.</param>
    /// <param name="entityId">Original bare or <see cref="GetAliases"/>-shaped id.</param>
    public static IReadOnlyList<string> GetAliasesWithEntityPrefix(string entityType, string entityId)
    {
        // entityType must not be null. An alias carrying a different prefix still gets this one
        // added in front.
        var aliases = GetAliases(entityId);
        var safeEntityType = entityType.Trim();
        if (string.IsNullOrWhiteSpace(safeEntityType))
        {
            return aliases;
        }

        var prefix = safeEntityType + ":";
        // Each alias is followed by its prefixed form, and ordinal Distinct drops repeats. For
        // example, type "order" with id "x" gives ["x", "order:x"].
        return aliases
            .SelectMany(alias => alias.StartsWith(prefix, StringComparison.Ordinal)
                ? new[] { alias }
                : new[] { alias, prefix + alias })
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }
}
