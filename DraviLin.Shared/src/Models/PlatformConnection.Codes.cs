namespace DraviLin.Shared.Models;

/// <summary>Platform connection status codes.</summary>
public static class PlatformConnectionStatuses
{
    /// <summary>
    /// These statuses are capitalized, unlike the lowercase codes used in this file, so an exact
    /// comparison with "active" fails.
    /// </summary>
    public const string Active = "Active";
    public const string Disabled = "Disabled";
}

/// <summary>Platform menu item origin markers.</summary>
public static class PlatformMenuItemSources
{
    /// <summary>
    /// Pos marks items that came from this system, while Platform marks items that came from the
    /// external platform.
    /// </summary>
    public const string Platform = "platform";
    public const string Pos = "pos";
}
