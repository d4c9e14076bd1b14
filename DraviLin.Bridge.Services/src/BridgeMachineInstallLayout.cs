using System.IO;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Where the machine install lives: the program under Program Files (the Velopack root holding
/// Update.exe and current\), its data under ProgramData.
/// </summary>
internal sealed record BridgeMachineInstallLayout(string InstallRoot, string DataRoot)
{
    internal const string ExecutableName = "DraviLin.Bridge.exe";

    internal static BridgeMachineInstallLayout Default { get; } = new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DraviLin", "Bridge"),
        BridgeRuntimeEnvironment.ResolveDefaultDataDirectory(
            BridgeHostMode.WindowsService,
            string.Empty,
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)));

    internal string ExecutablePath => Path.Combine(InstallRoot, "current", ExecutableName);

    /// <summary>Where the single-file runtime extracts itself for the service account.</summary>
    internal string RuntimeExtractionDirectory => Path.Combine(DataRoot, "runtime");

    /// <summary>Handover packages staged by a desktop Bridge, one folder per handover id.</summary>
    internal string StagedHandoverDirectory => Path.Combine(DataRoot, "handover", "staged");

    /// <summary>Handover packages the service has taken over.</summary>
    internal string CommittedHandoverDirectory => Path.Combine(DataRoot, "handover", "committed");

    /// <summary>Whether <paramref name="path"/> is an executable of the machine install.</summary>
    internal static bool IsMachineExecutable(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var root = Path.GetFullPath(Default.InstallRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
