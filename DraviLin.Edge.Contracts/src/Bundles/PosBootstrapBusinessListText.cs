using System.Text;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Validates one business operational preset name.
/// </summary>
public static class PosBootstrapBusinessListText
{
    /// <summary>Defines the maximum length for a preset name.</summary>
    public const int MaximumNameLength = 60;

    /// <summary>
    /// Tests whether a name satisfies the v1 contract.
    /// </summary>
    /// <param name="value">The candidate name.</param>
    /// <returns>
    /// <see langword="true"/> when the value is 1 to 60 characters, has no
    /// surrounding whitespace, is not whitespace-only, contains no control
    /// character, and is NFC-normalized.
    /// </returns>
    /// <remarks>
    /// Operates on UTF-16 code units. <c>Trim()</c>
    /// covers the Unicode White_Space set, which includes <c>\t</c>, <c>\n</c>,
    /// and <c>\r</c>, so no separate whitespace scan is needed for those.
    /// </remarks>
    public static bool IsValidName(string? value)
    {
        // Length counts UTF-16 code units, so a 60-character limit can hold fewer visible
        // characters when surrogate pairs or combining marks appear.
        if (value is null || value.Length is <= 0 or > MaximumNameLength ||
            string.IsNullOrWhiteSpace(value) ||
            !string.Equals(value, value.Trim(), StringComparison.Ordinal) ||
            !value.IsNormalized(NormalizationForm.FormC))
        {
            return false;
        }
        // The control scan runs last, after cheaper checks, and catches embedded controls that
        // Trim leaves inside the string.
        return !value.Any(char.IsControl);
    }

    internal static string ValidateName(string? value, string parameterName)
    {
        if (!IsValidName(value))
        {
            throw new ArgumentException(
                "A business list name is outside the v1 contract bounds.",
                parameterName);
        }
        // IsValidName returned true, so value is known to be non-null here.
        return value!;
    }
}
