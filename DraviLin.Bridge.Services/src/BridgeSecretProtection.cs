/*
 * Holds one process-wide protector selection and forwards reads and scope choices to it, so every
 * caller shares the same protector.
 */
using System.Runtime.Versioning;

namespace DraviLin.Bridge.Services;

[SupportedOSPlatform("windows")]
internal static class BridgeSecretProtection
{
    private static readonly BridgeSecretProtectorSelection Selection = new();

    internal static IBridgeSecretProtector Current => Selection.Current;

    internal static void Use(BridgeSecretProtectionScope scope)
    {
        Selection.Use(scope);
    }
}
