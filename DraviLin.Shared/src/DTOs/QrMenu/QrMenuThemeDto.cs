/*
 * Carries a business's QR menu theme as plain values: colors, font, sizing and style settings are
 * nullable strings, and GridColumns is a nullable int. The image URLs and the custom CSS fields
 * sit beside the display flags. Each string or number stays null until it is set, and the class
 * holds no logic of its own.
 */
namespace DraviLin.Shared.DTOs.QrMenu;

/// <summary>
/// A business's QR menu theme; the display flags default to shown, as in PublicThemeDto.
/// </summary>
public class QrMenuThemeDto
{
    public string? PrimaryColor { get; set; }

    public string? SecondaryColor { get; set; }

    public string? AccentColor { get; set; }

    public string? BackgroundColor { get; set; }

    public string? SurfaceColor { get; set; }

    public string? TextColor { get; set; }

    public string? TextMutedColor { get; set; }

    public string? FontFamily { get; set; }

    public string? FontSizeBase { get; set; }

    public string? FontWeightNormal { get; set; }

    public string? FontWeightBold { get; set; }

    public string? BorderRadius { get; set; }

    public string? CardShadow { get; set; }

    public string? SpacingUnit { get; set; }

    public string? ButtonStyle { get; set; }

    public string? CardStyle { get; set; }

    public string? HeaderStyle { get; set; }

    public string? ProductLayout { get; set; }

    public string? CategoryLayoutStyle { get; set; }

    public int? GridColumns { get; set; }

    public bool ShowProductImages { get; set; } = true;

    public bool ShowProductDescriptions { get; set; } = true;

    public bool ShowCategoryImages { get; set; } = true;

    public bool ShowCategoryDescriptions { get; set; } = true;

    public string? LogoUrl { get; set; }

    public string? BannerImageUrl { get; set; }

    public string? BackgroundImageUrl { get; set; }

    public bool AnimationsEnabled { get; set; } = true;

    /// <summary>
    /// Unlike the display and animation flags, custom CSS starts switched off, so a new theme has
    /// it disabled until it is set.
    /// </summary>
    public bool CustomCssEnabled { get; set; }

    /// <summary>
    /// Stays null until set; nothing in this class updates it when CustomCssEnabled changes.
    /// </summary>
    public DateTime? CustomCssUpdatedAt { get; set; }
}
