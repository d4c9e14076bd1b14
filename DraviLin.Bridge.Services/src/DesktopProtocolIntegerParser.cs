using System.Globalization;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reads the integers desktop clients send in protocol headers.
/// </summary>
internal static class DesktopProtocolIntegerParser
{
    /// <summary>
    /// Digits only, no sign, padding or leading zero ("0" itself aside), within int range.
    /// </summary>
    internal static bool TryReadExactNonNegative(string? text, out int value)
    {
        value = 0;
        return !string.IsNullOrEmpty(text) &&
               text.All(char.IsAsciiDigit) &&
               (text.Length == 1 || text[0] != '0') &&
               int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }
}
