namespace DraviLin.Bridge.Views;

/// <summary>
/// A single recent task for the tray menu.
/// </summary>
internal sealed record BridgeTrayActivity(string Message, string Time);
