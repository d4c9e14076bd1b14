using Microsoft.Win32;

namespace DraviLin.Bridge.Services;

/// <summary>What an uninstall must remove from outside the Bridge's own directory: the
/// sign-in startup entry, and the firewall rule while no service holds it.</summary>
internal interface IBridgeUninstallCleanupActions
{
    /// <summary>
    /// Must tolerate an entry that is already gone.
    /// </summary>
    void RemoveStartupEntry();

    /// <summary>Whether a Bridge service is registered now. Throws when the Service Control
    /// Manager cannot be reached — the caller treats that as "still in use" and keeps the rule.</summary>
    BridgeWindowsServiceState QueryBridgeServiceState();

    void RemoveFirewallRule();
}

/// <summary>Removes what the Bridge left behind when its uninstaller runs.</summary>
internal static class BridgeUninstallCleanup
{
    /// <summary>Removes the startup entry, and tears the firewall rule down only when no Bridge
    /// service is registered — an active service may be using it.</summary>
    internal static void Run(IBridgeUninstallCleanupActions actions)
    {
        ArgumentNullException.ThrowIfNull(actions);

        // The startup entry is removed whatever the service state is.
        TryRun(actions.RemoveStartupEntry);

        BridgeWindowsServiceState? state;
        try
        {
            state = actions.QueryBridgeServiceState();
        }
        catch
        {
            // A failed query becomes null, which is never NotInstalled, so the firewall rule
            // stays.
            state = null;
        }

        // The rule is removed only when the service is known to be absent, never when its state is
        // unknown.
        if (state == BridgeWindowsServiceState.NotInstalled)
        {
            TryRun(actions.RemoveFirewallRule);
        }
    }

    /// <summary>
    /// Catches everything, so each cleanup step is independent of the others.
    /// </summary>
    private static void TryRun(Action action)
    {
        try
        {
            action();
        }
        catch
        {
            // Cleanup is best effort; a failure must not stop the uninstall.
        }
    }
}

/// <summary>The real cleanup actions the uninstaller calls; the startup entry lives in HKCU.</summary>
internal sealed class WindowsBridgeUninstallCleanupActions : IBridgeUninstallCleanupActions
{
    /// <summary>The sign-in startup entry the installer's Run task writes.</summary>
    internal const string StartupRunKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// The value name differs from the service name "DraviLinBridge" used elsewhere.
    /// </summary>
    internal const string StartupValueName = "RenbeVexBridge";

    internal static readonly WindowsBridgeUninstallCleanupActions Instance = new();

    private WindowsBridgeUninstallCleanupActions()
    {
    }

    public void RemoveStartupEntry()
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(StartupRunKeyPath, writable: true);
        // A missing Run key or value is not an error.
        runKey?.DeleteValue(StartupValueName, throwOnMissingValue: false);
    }

    public BridgeWindowsServiceState QueryBridgeServiceState()
        => BridgeWindowsServiceControl.QueryState("DraviLinBridge");

    public void RemoveFirewallRule()
        => HybridEdgeManagedLanFirewallPolicy.TryRemoveRule();
}
