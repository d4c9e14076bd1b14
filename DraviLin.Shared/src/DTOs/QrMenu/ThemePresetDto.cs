/*
 * Holds one theme preset as plain values. It is a subset of the QR menu theme fields, with no font
 * size or weights, shadow, spacing, image flags, image URLs or custom CSS settings.
 */
namespace DraviLin.Shared.DTOs.QrMenu;

/// <summary>
/// A named QR menu theme preset; Name is the lookup key of ThemePresetData.GetPreset.
/// </summary>
public class ThemePresetDto
{
    /// <summary>
    /// Never null on construction: starts as an empty string until a name is assigned.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    public string? Description { get; set; }

    public string? PrimaryColor { get; set; }

    public string? SecondaryColor { get; set; }

    public string? AccentColor { get; set; }

    public string? BackgroundColor { get; set; }

    public string? SurfaceColor { get; set; }

    public string? TextColor { get; set; }

    public string? TextMutedColor { get; set; }

    public string? FontFamily { get; set; }

    public string? BorderRadius { get; set; }

    public string? ButtonStyle { get; set; }

    public string? CardStyle { get; set; }

    public string? HeaderStyle { get; set; }

    public string? ProductLayout { get; set; }

    public string? CategoryLayoutStyle { get; set; }

    public int? GridColumns { get; set; }

    /// <summary>
    /// Both flags start true, so a preset built without them shows descriptions and animations.
    /// </summary>
    public bool ShowProductDescriptions { get; set; } = true;

    public bool AnimationsEnabled { get; set; } = true;
}
