using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The authority supervisor's hold on the Bridge's Main process: attaches to the running Main by
/// its id and start time, tells whether a Main runs, and starts a new one carrying its restart
/// attempt.
/// </summary>
internal sealed class BridgeSupervisedMainHost : IBridgeSupervisedMainHost
{
    private readonly string _executablePath;
    private readonly IReadOnlyList<string> _mainArguments;

    internal BridgeSupervisedMainHost(string executablePath, IReadOnlyList<string> mainArguments)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        _executablePath = executablePath;
        _mainArguments = mainArguments ?? throw new ArgumentNullException(nameof(mainArguments));
    }

    /// <summary>Null when no process has that id, or it started at another time (the id was reused).</summary>
    public IBridgeSupervisedMainProcess? TryAttach(int processId, long? startTimeUtcTicks, int? restartAttempt)
    {
        Process process;
        try
        {
            process = Process.GetProcessById(processId);
        }
        catch (ArgumentException)
        {
            return null;
        }

        try
        {
            var startTicks = process.StartTime.ToUniversalTime().Ticks;
            // Linux reads a start time with a few milliseconds of jitter from process to process;
            // a reused id starts far later.
            if (process.HasExited || (startTimeUtcTicks is { } expected && Math.Abs(expected - startTicks) >= TimeSpan.TicksPerSecond))
            {
                process.Dispose();
                return null;
            }

            return new MainProcess(process, new BridgeMainProcessIdentity(processId, startTimeUtcTicks ?? startTicks), restartAttempt ?? 0);
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            process.Dispose();
            return null;
        }
    }

    /// <summary>Whether any process of the Bridge's executable, other than this one, runs.</summary>
    public bool IsMainRunning()
    {
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_executablePath));
        try
        {
            return processes.Any(process => process.Id != Environment.ProcessId && !process.HasExited);
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    public IBridgeSupervisedMainProcess StartMain(int restartAttempt)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(restartAttempt);
        var startInfo = new ProcessStartInfo { FileName = _executablePath, UseShellExecute = false };
        foreach (var argument in _mainArguments.Where(argument => !argument.StartsWith(BridgeSupervisorRestart.ArgumentPrefix, StringComparison.Ordinal)))
        {
            startInfo.ArgumentList.Add(argument);
        }

        startInfo.ArgumentList.Add(BridgeSupervisorRestart.ArgumentPrefix + restartAttempt.ToString(CultureInfo.InvariantCulture));
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("The Bridge Main did not start.");
        return new MainProcess(process, new BridgeMainProcessIdentity(process.Id, process.StartTime.ToUniversalTime().Ticks), restartAttempt);
    }

    private sealed class MainProcess(Process process, BridgeMainProcessIdentity identity, int restartAttempt) : IBridgeSupervisedMainProcess
    {
        public BridgeMainProcessIdentity Identity { get; } = identity;

        public int RestartAttempt { get; } = restartAttempt;

        /// <summary>
        /// Null while Main runs, and when Main was attached rather than started here: off Windows
        /// the exit code of a process this one did not start cannot be read.
        /// </summary>
        public int? ExitCode
        {
            get
            {
                try
                {
                    return process.HasExited ? process.ExitCode : null;
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
            }
        }

        public Task WaitForExitAsync(CancellationToken cancellationToken) => process.WaitForExitAsync(cancellationToken);

        public void Dispose() => process.Dispose();
    }
}
