/*
 * Checks and normalizes the two menu item selection types, comparing case-insensitively.
 */
namespace DraviLin.Shared.Constants;

public static class MenuItemSelectionTypes
{
    public const string Included = "Included";
    public const string Choice = "Choice";

    public static bool IsValid(string? value) =>
        string.Equals(value, Included, StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, Choice, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null, empty or unknown input falls back to Included, so the result is always one of the two
    /// constants.
    /// </summary>
    public static string Normalize(string? value) =>
        string.Equals(value, Choice, StringComparison.OrdinalIgnoreCase) ? Choice : Included;
}
