/*
 * Declares two private immutable records, each pairing text labels with an SQL string, for the
 * migration class.
 */
namespace DraviLin.Bridge.Services;

internal static partial class LocalNodeEdgeBundleCacheMigration
{
    /// <summary>
    /// Record equality compares all three strings, so entries with identical values count as equal.
    /// </summary>
    private sealed record GenerationSchemaObject(
        string Type,
        string Name,
        string Sql);

    private sealed record GenerationRowInvariant(
        string Code,
        string Sql);
}
