using System.IO;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// A note a Main process leaves in its data folder when it ends on purpose (an exit or an update),
/// so the authority supervisor watching it does not restart it as if it had died.
/// </summary>
internal static class BridgeMainExitMarker
{
    internal const string FileName = "main-exit.json";

    private sealed record Marker(int ProcessId, long StartTimeUtcTicks, string Reason);

    internal static void RecordApplicationExit(int exitCode) =>
        WriteForCurrentProcess(exitCode == 0 ? "exit" : "exit:" + exitCode.ToString(System.Globalization.CultureInfo.InvariantCulture));

    internal static void WriteForCurrentProcess(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        var main = BridgeMainProcessIdentity.Current();
        var directory = BridgeRuntimeEnvironment.ResolveDataDirectoryFromEnvironment();
        Directory.CreateDirectory(directory);
        BridgeDataFolderFile.TryReplace(directory, FileName, JsonSerializer.Serialize(new Marker(main.ProcessId, main.StartTimeUtcTicks, reason)));
    }

    /// <summary>Removes this process's own marker, for an end that did not happen after all.</summary>
    internal static void ClearForCurrentProcess()
    {
        var main = BridgeMainProcessIdentity.Current();
        if (Read() is { } marker && marker.ProcessId == main.ProcessId && marker.StartTimeUtcTicks == main.StartTimeUtcTicks)
        {
            TryDelete();
        }
    }

    /// <summary>The reason <paramref name="main"/> left, removing the marker; null when it left none.</summary>
    internal static string? Consume(BridgeMainProcessIdentity main)
    {
        ArgumentNullException.ThrowIfNull(main);
        if (Read() is not { } marker || marker.ProcessId != main.ProcessId || marker.StartTimeUtcTicks != main.StartTimeUtcTicks)
        {
            return null;
        }

        TryDelete();
        return marker.Reason;
    }

    private static string MarkerPath() => Path.Combine(BridgeRuntimeEnvironment.ResolveDataDirectoryFromEnvironment(), FileName);

    private static Marker? Read()
    {
        try
        {
            return JsonSerializer.Deserialize<Marker>(File.ReadAllText(MarkerPath()));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static void TryDelete()
    {
        try
        {
            File.Delete(MarkerPath());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
