using System.Collections.Concurrent;
using System.Drawing.Text;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The font a receipt is drawn with: the one asked for when this machine has it for all users,
/// else Consolas, and the replacement is reported once per font.
/// </summary>
internal static class BridgeReceiptFonts
{
    internal const string Fallback = "Consolas";

    private static readonly ConcurrentDictionary<string, byte> Replaced = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Lazy<HashSet<string>> Installed = new(ReadInstalled);

    internal static event Action<string>? FontReplaced;

    internal static IReadOnlyCollection<string> ReplacedFonts => Replaced.Keys.ToArray();

    internal static string Resolve(string fontFamily)
    {
        if (string.IsNullOrWhiteSpace(fontFamily) || !OperatingSystem.IsWindows() || Installed.Value.Contains(fontFamily))
        {
            return string.IsNullOrWhiteSpace(fontFamily) ? Fallback : fontFamily;
        }

        if (Replaced.TryAdd(fontFamily, 0))
        {
            FontReplaced?.Invoke(fontFamily);
        }

        return Fallback;
    }

    private static HashSet<string> ReadInstalled()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        using var fonts = new InstalledFontCollection();
        return fonts.Families.Select(family => family.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
