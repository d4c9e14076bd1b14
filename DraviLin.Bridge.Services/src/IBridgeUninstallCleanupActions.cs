/*
 * Uninstall cleanup steps: remove the startup entry and the firewall rule, and query the bridge
 * service's state.
 */
namespace DraviLin.Bridge.Services;

interface IBridgeUninstallCleanupActions
    {
        void RemoveStartupEntry();
        BridgeWindowsServiceState QueryBridgeServiceState();
        void RemoveFirewallRule();
    }
