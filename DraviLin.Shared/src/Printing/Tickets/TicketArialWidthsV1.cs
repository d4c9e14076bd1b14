/*
 * Gives per-character advance widths for Arial-style ticket text, in regular and bold, in font
 * units where UnitsPerEm is one em. Advance picks a table by code-point range. Printable ASCII and
 * the upper half of Latin-1 are read by offset, a short sorted list of other code points is found
 * by binary search, and anything else gets a full em. Units adds these advances over a string's
 * runes to give its total width.
 */
namespace DraviLin.Shared.Printing.Tickets;

public static class TicketArialWidthsV1
{
    /// <summary>
    /// Scale of every table entry, and also the width returned for any character that has no entry.
    /// </summary>
    public const int UnitsPerEm = 2048;

    /// <summary>
    /// Indexed by code point minus 32; each entry lines up with the same index in AsciiBold.
    /// </summary>
    private static ReadOnlySpan<short> AsciiRegular => new short[]
    {
        569, 569, 727, 1139, 1139, 1821, 1366, 391, 682, 682, 797, 1196, 569, 682, 569, 569,
        1139, 1139, 1139, 1139, 1139, 1139, 1139, 1139, 1139, 1139, 569, 569, 1196, 1196,
        1196, 1139, 2079, 1366, 1366, 1479, 1479, 1366, 1251, 1593, 1479, 569, 1024, 1366,
        1139, 1706, 1479, 1593, 1366, 1593, 1479, 1366, 1251, 1479, 1366, 1933, 1366, 1366,
        1251, 569, 569, 569, 961, 1139, 682, 1139, 1139, 1024, 1139, 1139, 569, 1139, 1139,
        455, 455, 1024, 455, 1706, 1139, 1139, 1139, 1139, 682, 1024, 569, 1139, 1024,
        1479, 1024, 1024, 1024, 684, 532, 684, 1196,
    };

    private static ReadOnlySpan<short> AsciiBold => new short[]
    {
        569, 682, 971, 1139, 1139, 1821, 1479, 487, 682, 682, 797, 1196, 569, 682, 569, 569,
        1139, 1139, 1139, 1139, 1139, 1139, 1139, 1139, 1139, 1139, 682, 682, 1196, 1196,
        1196, 1251, 1997, 1479, 1479, 1479, 1479, 1366, 1251, 1593, 1479, 569, 1139, 1479,
        1251, 1706, 1479, 1593, 1366, 1593, 1479, 1366, 1251, 1479, 1366, 1933, 1366, 1366,
        1251, 682, 569, 682, 1196, 1139, 682, 1139, 1251, 1139, 1251, 1139, 682, 1251, 1251,
        569, 569, 1139, 569, 1821, 1251, 1251, 1251, 1251, 797, 1139, 682, 1251, 1139,
        1593, 1139, 1139, 1024, 797, 573, 797, 1196,
    };

    /// <summary>
    /// Indexed by code point minus 160, so the non-breaking space at 160 is index 0.
    /// </summary>
    private static ReadOnlySpan<short> LatinRegular => new short[]
    {
        569, 682, 1139, 1139, 1139, 1139, 532, 1139, 682, 1509, 758, 1139, 1196, 682, 1509,
        1131, 819, 1124, 682, 682, 682, 1180, 1100, 682, 682, 682, 748, 1139, 1708, 1708,
        1708, 1251, 1366, 1366, 1366, 1366, 1366, 1366, 2048, 1479, 1366, 1366, 1366, 1366,
        569, 569, 569, 569, 1479, 1479, 1593, 1593, 1593, 1593, 1593, 1196, 1593, 1479, 1479,
        1479, 1479, 1366, 1366, 1251, 1139, 1139, 1139, 1139, 1139, 1139, 1821, 1024, 1139, 1139,
        1139, 1139, 569, 569, 569, 569, 1139, 1139, 1139, 1139, 1139, 1139, 1139, 1124, 1251,
        1139, 1139, 1139, 1139, 1024, 1139, 1024,
    };

    private static ReadOnlySpan<short> LatinBold => new short[]
    {
        569, 682, 1139, 1139, 1139, 1139, 573, 1139, 682, 1509, 758, 1139, 1196, 682, 1509,
        1131, 819, 1124, 682, 682, 682, 1180, 1139, 682, 682, 682, 748, 1139, 1708, 1708,
        1708, 1251, 1479, 1479, 1479, 1479, 1479, 1479, 2048, 1479, 1366, 1366, 1366, 1366,
        569, 569, 569, 569, 1479, 1479, 1593, 1593, 1593, 1593, 1593, 1196, 1593, 1479, 1479,
        1479, 1479, 1366, 1366, 1251, 1139, 1139, 1139, 1139, 1139, 1139, 1821, 1139, 1139, 1139,
        1139, 1139, 569, 569, 569, 569, 1251, 1251, 1251, 1251, 1251, 1251, 1251, 1124, 1251,
        1251, 1251, 1251, 1251, 1139, 1251, 1139,
    };

    /// <summary>
    /// Must stay in ascending order for the BinarySearch in Advance. SinglesRegular and SinglesBold
    /// hold the widths at matching positions, so all three must keep the same length and order.
    /// </summary>
    private static ReadOnlySpan<int> Singles => new[]
    {
        0x011E, 0x011F, 0x0130, 0x0131, 0x015E, 0x015F, 0x2013, 0x2014, 0x2018, 0x2019,
        0x201C, 0x201D, 0x2022, 0x2026, 0x20BA, 0x2190, 0x2191, 0x2192, 0x2193, 0x2194, 0x2195,
    };

    private static ReadOnlySpan<short> SinglesRegular => new short[]
    {
        1593, 1139, 569, 569, 1366, 1024, 1139, 2048, 455, 455, 682, 682, 717, 2048, 1139, 2048,
        1024, 2048, 1024, 2048, 1024,
    };

    private static ReadOnlySpan<short> SinglesBold => new short[]
    {
        1593, 1251, 569, 569, 1366, 1139, 1139, 2048, 569, 569, 1024, 1024, 717, 2048, 1219, 2048,
        1024, 2048, 1024, 2048, 1024,
    };

    public static int Advance(int codePoint, bool bold)
    {
        // Example: 'A' is code point 65, which is index 33 and gives 1366 regular units.
        if (codePoint is >= 32 and <= 126)
            return bold ? AsciiBold[codePoint - 32] : AsciiRegular[codePoint - 32];
        if (codePoint is >= 160 and <= 255)
            return bold ? LatinBold[codePoint - 160] : LatinRegular[codePoint - 160];

        // Code points 127 to 159 and everything above 255 land here; a negative index means there
        // is no entry.
        var index = Singles.BinarySearch(codePoint);
        return index >= 0 ? (bold ? SinglesBold[index] : SinglesRegular[index]) : UnitsPerEm;
    }

    public static long Units(string text, bool bold)
    {
        long total = 0;
        // Iterating runes rather than chars makes a surrogate pair count once, so a character with
        // no entry, such as an emoji, adds 2048. An empty string totals 0.
        foreach (var rune in text.EnumerateRunes())
            total += Advance(rune.Value, bold);
        return total;
    }
}
