using System.Diagnostics;

namespace DraviLin.Bridge.Services;

/// <summary>A Main process told apart from a later one that reuses its id by its start time.</summary>
internal sealed record BridgeMainProcessIdentity(int ProcessId, long StartTimeUtcTicks)
{
    internal static BridgeMainProcessIdentity Current()
    {
        using var process = Process.GetCurrentProcess();
        return new BridgeMainProcessIdentity(process.Id, process.StartTime.ToUniversalTime().Ticks);
    }
}
