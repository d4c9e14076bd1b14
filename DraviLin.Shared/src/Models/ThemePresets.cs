/*
 * Five lowercase string constants, one per preset, each spelling its capitalised identifier's name
 * in lowercase.
 */
namespace DraviLin.Shared.Models;

/// <summary>
/// Storefront theme preset identifiers.
/// </summary>
public static class ThemePresets
{
    public const string Modern = "modern";
    public const string Classic = "classic";
    public const string Minimal = "minimal";
    public const string Luxury = "luxury";
    public const string Nature = "nature";
}
