/*
 * Validates short note chips. ValidateList checks a whole list, rejecting default arrays,
 * oversized lists, bad entries and ordinal duplicates. IsChipText checks one text and is what
 * ValidateList uses for each entry. ValidateQuickNotes applies the list check with the quick-note
 * bounds.
 */
using System.Collections.Immutable;
using System.Text;

namespace DraviLin.Edge.Contracts.Bundles;

public static class PosCatalogNoteChipsV1
{
    public const int MaximumQuickNoteCount = 20;
    public const int MaximumQuickNoteLength = 40;

    /// <summary>
    /// Quick notes allow up to 20 entries, each at most 40 UTF-16 code units and 160 UTF-8 bytes,
    /// and both length limits must hold.
    /// </summary>
    public static ImmutableArray<string> ValidateQuickNotes(
        ImmutableArray<string> values,
        string parameterName)
    {
        return ValidateList(
            values,
            MaximumQuickNoteCount,
            160,
            parameterName,
            MaximumQuickNoteLength);
    }

    public static ImmutableArray<string> ValidateList(
        ImmutableArray<string> values,
        int maximumCount,
        int maximumUtf8Bytes,
        string parameterName,
        int? maximumLength = null)
    {
        if (values.IsDefault)
        {
            throw new ArgumentException(
                parameterName + " cannot be a default array.",
                parameterName);
        }

        if (values.Length > maximumCount)
        {
            throw new ArgumentException(
                parameterName + " exceeds the v1 collection bound.",
                parameterName);
        }

        // Duplicates are compared ordinally, so "Hot" and "hot" may both appear. When every check
        // passes, the array is returned as given.
        var unique = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            if (!IsChipText(value, maximumUtf8Bytes, maximumLength))
            {
                throw new ArgumentException(
                    parameterName + " holds an invalid note chip.",
                    parameterName);
            }

            if (!unique.Add(value))
            {
                throw new ArgumentException(
                    parameterName + " contains a duplicate note chip.",
                    parameterName);
            }
        }

        return values;
    }

    public static bool IsChipText(
        string? value,
        int maximumUtf8Bytes,
        int? maximumLength = null)
    {
        // Null, blank or padded text fails: " ice" is rejected because trimming it changes the
        // string.
        if (string.IsNullOrWhiteSpace(value)
            || !string.Equals(value, value.Trim(), StringComparison.Ordinal))
        {
            return false;
        }

        // Control characters, commas and semicolons are banned, so "no, ice" fails. The optional
        // maximumLength counts UTF-16 code units, so a single emoji can use two of them.
        if (value.Any(character =>
                char.IsControl(character)
                || character == ','
                || character == ';')
            || maximumLength is { } textLength && value.Length > textLength)
        {
            return false;
        }

        int byteCount = Encoding.UTF8.GetByteCount(value);
        return byteCount <= maximumUtf8Bytes;
    }
}
