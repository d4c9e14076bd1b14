using Velopack;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Velopack's app builder, run first in each Main: it answers the hooks Velopack's installer starts
/// the Bridge with, and sets the locator every UpdateManager of the Bridge reads, so a run outside a
/// Velopack install reads as "not installed" instead of throwing.
/// </summary>
internal static class BridgeVelopackStartup
{
    private static int _ran;

    /// <summary>Runs once a process; DraviLin.Bridge.exe's Main hands some verbs on to the service's Main.</summary>
    internal static void Run(string[] arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        if (Interlocked.Exchange(ref _ran, 1) != 0)
        {
            return;
        }

        // A downloaded release is applied by the Bridge itself, only when its own start and update
        // rules admit it (UpdateService, the service's update task), never by Velopack at start.
        var app = VelopackApp.Build().SetArgs(arguments).SetAutoApplyOnStartup(false);
        if (OperatingSystem.IsWindows())
        {
            app = app.OnBeforeUninstallFastCallback(_ => BridgeUninstallCleanup.Run(WindowsBridgeUninstallCleanupActions.Instance));
        }

        app.Run();
    }
}
