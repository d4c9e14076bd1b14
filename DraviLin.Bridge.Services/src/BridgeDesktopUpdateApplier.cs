/*
 * Applies a downloaded Velopack release and restarts the app after rejecting null arguments,
 * passing --minimized to the restarted process only when startMinimized is true.
 */
using Velopack;

namespace DraviLin.Bridge.Services;

internal sealed class BridgeDesktopUpdateApplier : IBridgeUpdateApplier
{
    internal static BridgeDesktopUpdateApplier Instance { get; } = new();

    public void Apply(UpdateManager updateManager, VelopackAsset update, bool startMinimized)
    {
        ArgumentNullException.ThrowIfNull(updateManager);
        ArgumentNullException.ThrowIfNull(update);

        updateManager.ApplyUpdatesAndRestart(
            update,
            startMinimized ? ["--minimized"] : Array.Empty<string>());
    }
}
