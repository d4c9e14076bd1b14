/*
 * Switches the process to Windows-service host mode with machine-wide secret protection, either
 * directly or when the supervisor environment variable holds "windows-service".
 */
namespace DraviLin.Bridge.Services;

internal static class BridgeHostModeSetup
{
    internal static void UseWindowsService()
    {
        BridgeRuntimeEnvironment.UseHostMode(BridgeHostMode.WindowsService);
        BridgeSecretProtection.Use(BridgeSecretProtectionScope.LocalMachine);
    }

    internal static void UseSupervisorHostModeFromEnvironment()
    {
        UseSupervisorHostMode(Environment.GetEnvironmentVariable("RENBEVEX_BRIDGE_SUPERVISOR_HOST_MODE"));
    }

    internal static bool IsWindowsServiceHostMode(string? value)
    {
        // The match is exact and case-sensitive, so "Windows-Service" or a padded value does not
        // count.
        return string.Equals(value, "windows-service", StringComparison.Ordinal);
    }

    private static void UseSupervisorHostMode(string? value)
    {
        // Null (variable unset) or any other value leaves the current mode untouched.
        if (IsWindowsServiceHostMode(value))
        {
            UseWindowsService();
        }
    }
}
