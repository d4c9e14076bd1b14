/*
 * Pairs an install-or-not verdict with a reason string.
 */
namespace DraviLin.Bridge.Services;

internal readonly record struct BridgeUpdateInstallDecision(bool Install, string Reason)
{
    internal static BridgeUpdateInstallDecision Now => new(true, "suitable_moment");

    /// <summary>
    /// Declines installing; the caller supplies why.
    /// </summary>
    internal static BridgeUpdateInstallDecision Wait(string reason) => new(false, reason);
}
