/*
 * Resolves the package version once, on first use of the type, from the assembly's informational
 * version, and exposes it both bare and with a "v" prefix. Build metadata after '+' is dropped,
 * and what is left must pass a character check; otherwise type initialization fails and every
 * access throws.
 */
using System.Reflection;

namespace DraviLin.Bridge.Services;

internal static class BridgeRuntimeVersion
{
    private static readonly string Current = ResolveCurrentPackageVersion();

    internal static string Value => Current;
    internal static string DisplayValue => "v" + Current;

    private static string ResolveCurrentPackageVersion()
    {
        var assemblyVersion = typeof(BridgeRuntimeVersion)
            .Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Trim();
        // For "1.4.0+abc123", plusIndex is 5 and the result is "1.4.0". A missing attribute gives
        // null and -1, so releaseVersion stays null and is rejected below.
        var plusIndex = assemblyVersion?.IndexOf('+') ?? -1;
        var releaseVersion = plusIndex >= 0
            ? assemblyVersion![..plusIndex]
            : assemblyVersion;
        // Only 1 to 64 letters, digits, '-' and '.' pass, so "1.4.0-beta.2" is accepted, while an
        // empty value or one containing a space throws.
        if (releaseVersion is { Length: > 0 and <= 64 }
            && releaseVersion.All(character =>
                !char.IsWhiteSpace(character)
                && !char.IsControl(character)
                && (char.IsLetterOrDigit(character)
                    || character is '-' or '.')))
        {
            return releaseVersion;
        }

        throw new InvalidOperationException(
            "Bridge package version metadata is missing or invalid.");
    }
}
