using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Brings the Windows clock back to Cloud truth when the Bridge service starts.
/// </summary>
/// <remarks>
/// <para>
/// The pass runs only as <c>NT AUTHORITY\SYSTEM</c>, so <c>w32tm /resync /force</c>
/// needs no separate rights. When <c>W32Time</c> is stopped, this pass starts it
/// and resyncs. When <c>W32Time</c> is missing or refuses to start, the pass
/// quietly logs that it skipped.
/// </para>
/// <para>
/// The Bridge keeps the last known simple trust state of the clock next to its
/// queue (<see cref="ClockSyncState"/>) and the outcome of the resync itself
/// (<see cref="ClockSyncResult"/>) for the service's heartbeat to read back.
/// </para>
/// </remarks>
internal static partial class BridgeWindowsTimeResync
{
    /// <summary>
    /// Serializer options for the state and result files.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// How long the whole pass may take before the Bridge service starts anyway.
    /// </summary>
    internal static readonly TimeSpan Budget = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The portion of <see cref="Budget"/> reserved to save the result; both the
    /// initial run and the retry end before it.
    /// </summary>
    internal static readonly TimeSpan BudgetReserve = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The Windows Time service name.
    /// </summary>
    internal const string WindowsTimeServiceName = "W32Time";

    /// <summary>
    /// How long the pass may start the time service before skipping.
    /// </summary>
    internal static readonly TimeSpan TimeServiceStartTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The wait before the one retry of a failed resync run.
    /// </summary>
    internal static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);

    /// <summary>
    /// No attempt may take less than this much of the remaining budget.
    /// </summary>
    private static readonly TimeSpan MinimumRunTime = TimeSpan.FromSeconds(1);

    /// <summary>
    /// How far ahead of Cloud the PC clock may have run for a resync to go
    /// ahead while simple trust is off.
    /// </summary>
    private const long StrictModeMaximumLeadMs = 25_000;

    /// <summary>
    /// How much of a console output a stored result keeps.
    /// </summary>
    private const int MaximumOutputLength = 400;

    /// <summary>
    /// File of the machine's clock trust notes, next to the queue database.
    /// </summary>
    internal const string StateFileName = "clock-sync-state.json";

    /// <summary>
    /// File of the last service-start resync outcome, next to the queue
    /// database; the heartbeat reads it back.
    /// </summary>
    internal const string ResultFileName = "clock-sync-result.json";

    /// <summary>
    /// GetOEMCP reports the console's OEM code page, which w32tm output is written in; decoding it
    /// as UTF-8 would garble non-ASCII messages.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetOEMCP")]
    private static extern uint GetOEMCP();

    /// <summary>
    /// The hidden <c>w32tm /resync /force</c> process, reading its output in the
    /// console's OEM code page.
    /// </summary>
    internal static ProcessStartInfo CreateResyncStartInfo()
    {
        // Both redirected streams use one encoding so standard output and standard error lines
        // join into one readable detail.
        Encoding encoding = GetConsoleOemEncoding();
        // The executable is taken from the system folder by full path, so a w32tm.exe earlier on
        // PATH or in the working folder is never run.
        return new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "w32tm.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = encoding,
            StandardErrorEncoding = encoding,
            ArgumentList = { "/resync", "/force" },
        };
    }

    /// <summary>
    /// The resync command line as it would run.
    /// </summary>
    internal static string DescribeResyncCommand()
    {
        ProcessStartInfo startInfo = CreateResyncStartInfo();
        // Quoting matches how the command would really run, so a system folder path with spaces
        // still reads as one argument.
        return BridgeCommandLine.Quote(startInfo.FileName) + " " + BridgeCommandLine.Join(startInfo.ArgumentList);
    }

    /// <summary>
    /// The console's OEM code page, or UTF-8 when it cannot be resolved.
    /// </summary>
    internal static Encoding GetConsoleOemEncoding()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Encoding.UTF8;
        }

        try
        {
            // Code pages beyond the built-in encodings need this provider before GetEncoding can
            // resolve them; registering again on a later call is harmless.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // The unsigned code page is cast to int for GetEncoding; an unknown page throws
            // ArgumentException or NotSupportedException and falls back to UTF-8.
            return Encoding.GetEncoding((int)GetOEMCP());
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or EntryPointNotFoundException or DllNotFoundException)
        {
            return Encoding.UTF8;
        }
    }

    /// <summary>
    /// The whole pass behind <c>--service-start</c>: bounded, and failing always
    /// leaves the starting service working. Returns the recorded outcome
    /// (<see cref="Outcomes"/>) or <c>null</c> when not on Windows or not running
    /// as SYSTEM.
    /// </summary>
    [SuppressMessage(
        "Design",
        "CA1031:Do not catch general exception types",
        Justification = "The resync is a diagnostic pass before the service begins; it must never keep the service's recovery path from starting.")]
    internal static string? TryResyncAtServiceStart(ILogger logger, bool dryRun = false)
    {
        ArgumentNullException.ThrowIfNull(logger);

        try
        {
            // Off Windows there is no w32tm and no service control, so nothing is recorded and
            // null is returned.
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            // A dry run only logs its steps; it checks no identity and writes no result file.
            if (dryRun)
            {
                LogDryRun(logger);
                return Outcomes.DryRun;
            }

            // Without SYSTEM rights the forced resync and service start would fail, so the pass
            // stops before touching anything.
            if (!BridgeTrayLauncher.RunsAsSystem())
            {
                logger.LogDebug("Windows time resync skipped: --service-start does not run as SYSTEM.");
                return null;
            }

            (string Outcome, string Detail) result = RunWithinBudget(new WindowsHost(), logger, Budget, TimeProvider.System);
            // The outcome is saved only after the bounded run returns, which is what BudgetReserve
            // leaves time for.
            TryWriteResult(result.Outcome, result.Detail, logger);
            return result.Outcome;
        }
        catch (Exception ex)
        {
            // Any failure here must never leave the service down.
            try
            {
                logger.LogWarning(ex, "Windows time resync failed; the Bridge service starts as usual.");
                // Only the exception type name is stored, keeping the result file short and free
                // of message text.
                TryWriteResult(Outcomes.Error, ex.GetType().Name, logger);
            }
            catch
            {
                // Deliberately ignored.
            }

            // Error is returned even when saving the result failed, so callers always see a
            // recorded-style outcome.
            return Outcomes.Error;
        }
    }

    private static void LogDryRun(ILogger logger)
    {
        string command = DescribeResyncCommand();
        logger.LogInformation(
            "Windows time resync (dry run), all within {BudgetSeconds} s (the Bridge service start waits no longer):",
            Budget.TotalSeconds);
        logger.LogInformation(
            "  1. only while the service {BridgeService} is stopped or not installed;",
            "DraviLinBridge");
        logger.LogInformation(
            "  2. simple trust from {ConfigurationFile} in the service's data folder, else from {StateFile}; skipped when unknown, or when off and the PC ran more than {LeadMs} ms ahead;",
            "config.dat",
            StateFileName,
            StrictModeMaximumLeadMs);
        logger.LogInformation(
            "  3. start the service {TimeService} when stopped (wait at most {StartSeconds} s);",
            WindowsTimeServiceName,
            TimeServiceStartTimeout.TotalSeconds);
        logger.LogInformation(
            "  4. run hidden: {CommandLine} (output read in code page {CodePage});",
            command,
            GetConsoleOemEncoding().CodePage);
        logger.LogInformation(
            "  5. when it fails (for example \"no time data was available\"), wait {RetrySeconds} s and run once more: {CommandLine};",
            RetryDelay.TotalSeconds,
            command);
        logger.LogInformation(
            "  6. save the outcome to {ResultFile} for the service's next heartbeat.",
            ResultFileName);
    }

    /// <summary>
    /// Runs the pass on a worker so a hung resync can never outlive
    /// <paramref name="budget"/>.
    /// </summary>
    /// <remarks>
    /// When the budget runs out first, the host is asked to
    /// <see cref="IResyncHost.Abandon"/>: it stops the subprocess and refuses
    /// any further step of the worker.
    /// </remarks>
    internal static (string Outcome, string Detail) RunWithinBudget(
        IResyncHost host,
        ILogger logger,
        TimeSpan budget,
        TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(timeProvider);

        // LongRunning gives the worker its own thread; the blocking waits inside Execute would
        // otherwise hold a pool thread for up to the whole budget.
        Task<(string Outcome, string Detail)> worker = Task.Factory.StartNew(
            () => Execute(host, logger, budget, timeProvider),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);

        try
        {
            // Wait returns false on timeout without stopping the worker; the caller answers anyway
            // and the worker is abandoned below.
            if (worker.Wait(budget))
            {
                return worker.Result;
            }
        }
        catch (AggregateException ex)
        {
            // Execute contains everything; this covers a faulted host only.
            Exception inner = ex.GetBaseException();
            logger.LogWarning(inner, "Windows time resync failed; the Bridge service starts as usual.");
            return (Outcomes.Error, inner.GetType().Name);
        }

        // Abandon comes before the warning so the subprocess is stopped as early as possible once
        // the budget is over.
        host.Abandon();

        // The abandoned worker may still fault (the host refuses the late step,
        // or the subprocess was stopped): consume it so nothing is left
        // unobserved on a finalizer thread.
        _ = worker.ContinueWith(
            static task => task.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        logger.LogWarning(
            "Windows time resync did not finish within {BudgetSeconds} s; the Bridge service starts now.",
            budget.TotalSeconds);
        return (Outcomes.TimedOut, "budget");
    }

    /// <summary>
    /// The pass itself: only while the Bridge service is not running, only when the strict-mode
    /// rule allows it, with the time service started when needed, and one retry of a failed run;
    /// every step ends before <see cref="BudgetReserve"/>.
    /// </summary>
    private static (string Outcome, string Detail) Execute(
        IResyncHost host,
        ILogger logger,
        TimeSpan budget,
        TimeProvider timeProvider)
    {
        try
        {
            long started = timeProvider.GetTimestamp();
            TimeSpan Remaining() => budget - BudgetReserve - timeProvider.GetElapsedTime(started);

            BridgeWindowsServiceState bridge = host.QueryBridgeState();
            if (bridge is not (BridgeWindowsServiceState.Stopped or BridgeWindowsServiceState.NotInstalled))
            {
                logger.LogInformation("Windows time resync skipped: the Bridge service is {State}.", bridge);
                return (Outcomes.SkippedBridgeRunning, bridge.ToString());
            }

            if (DecideStrictModeSkip(host.ReadConfiguredSimpleTrust(), host.ReadState()) is { } skip)
            {
                logger.LogInformation("Windows time resync skipped: {Reason}.", skip);
                return (Outcomes.SkippedStrictMode, skip);
            }

            BridgeWindowsServiceState time = host.QueryTimeServiceState();
            if (time == BridgeWindowsServiceState.NotInstalled)
            {
                logger.LogInformation("Windows time resync skipped: the {Service} service is not installed.", WindowsTimeServiceName);
                return (Outcomes.TimeServiceMissing, WindowsTimeServiceName);
            }

            if (time != BridgeWindowsServiceState.Running)
            {
                TimeSpan startWait = Remaining() < TimeServiceStartTimeout ? Remaining() : TimeServiceStartTimeout;
                time = startWait > TimeSpan.Zero ? host.StartTimeService(startWait) : time;
                if (time != BridgeWindowsServiceState.Running)
                {
                    logger.LogInformation("Windows time resync skipped: the {Service} service did not start ({State}).", WindowsTimeServiceName, time);
                    return (Outcomes.TimeServiceNotStarted, time.ToString());
                }
            }

            ResyncRun run = host.RunResync(Remaining() > MinimumRunTime ? Remaining() : MinimumRunTime);
            if (!(run.Finished && run.ExitCode == 0) && Remaining() - RetryDelay >= MinimumRunTime)
            {
                logger.LogInformation("Windows time resync failed ({Output}); it runs once more.", run.Output);
                host.Wait(RetryDelay);
                run = host.RunResync(Remaining());
            }

            if (run.Finished && run.ExitCode == 0)
            {
                logger.LogInformation("Windows time was resynced at the Bridge service start.");
                return (Outcomes.Resynced, Shorten(run.Output));
            }

            logger.LogWarning("Windows time resync failed; the Bridge service starts as usual. {Output}", run.Output);
            return (run.Finished ? Outcomes.Failed : Outcomes.TimedOut, Shorten(run.Output));
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or InvalidDataException or IOException)
        {
            logger.LogWarning(ex, "Windows time resync failed; the Bridge service starts as usual.");
            return (Outcomes.Error, ex.GetType().Name);
        }
    }

    /// <summary>
    /// The strict-mode decision, kept apart from system-state collection.
    /// </summary>
    /// <returns>
    /// The reason to skip the resync, or <c>null</c> when resyncing is safe.
    /// An unknown simple trust is a reason to skip.
    /// </returns>
    internal static string? DecideStrictModeSkip(bool? configuredSimpleTrust, ClockSyncState? state)
    {
        // The stored configuration wins over the clock note; the note is used only when the
        // configuration cannot be read.
        bool? simpleTrust = configuredSimpleTrust ?? state?.SimpleTrust;
        if (simpleTrust is null)
        {
            return "simple trust is unknown (no readable configuration and no clock note)";
        }

        if (simpleTrust == true)
        {
            return null;
        }

        // Only a lead is limited: a negative offset, where the PC runs behind Cloud, always
        // passes. For example 24 000 ms goes ahead while 26 000 ms is skipped.
        if (state?.RawOffsetMs is { } offset && offset <= StrictModeMaximumLeadMs)
        {
            return null;
        }

        // A missing offset with trust off also skips, since the lead cannot be shown to be within
        // 25 000 ms.
        return "simple trust is off and the PC clock was " + (state?.RawOffsetMs?.ToString() ?? "an unknown number of") + " ms off Cloud";
    }

    /// <summary>
    /// Cuts by UTF-16 code units, so a 500-character text keeps its first 400.
    /// </summary>
    private static string Shorten(string text) =>
        text.Length <= MaximumOutputLength ? text : text[..MaximumOutputLength];

    /// <summary>
    /// One decoded line into the bounded shared output.
    /// </summary>
    private static void Append(StringBuilder output, string? line)
    {
        // Blank lines are dropped so the 400-character cap is spent on real output.
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        // Output and error callbacks arrive on separate threads, so the builder is locked for
        // every append.
        lock (output)
        {
            if (output.Length >= MaximumOutputLength)
            {
                return;
            }

            output.Append(line.Trim()).Append(' ');

            // A line started just under the cap may end past it; re-imposing the
            // cap keeps the documented bound exact for the stored detail.
            if (output.Length > MaximumOutputLength)
            {
                output.Length = MaximumOutputLength;
            }
        }
    }

    /// <summary>
    /// Reads the last collected clock note, or <c>null</c> when there is none
    /// or it cannot be read.
    /// </summary>
    internal static ClockSyncState? TryReadState(string? dataDirectory = null)
        => TryRead<ClockSyncState>(dataDirectory, StateFileName);

    /// <summary>
    /// The last service-start resync outcome, or <c>null</c> when there is
    /// none or it cannot be read.
    /// </summary>
    internal static ClockSyncResult? TryReadResult(string? dataDirectory = null)
        => TryRead<ClockSyncResult>(dataDirectory, ResultFileName);

    /// <summary>
    /// The result file's modification time, or <c>null</c> when there is no
    /// file or it cannot be read.
    /// </summary>
    internal static DateTime? TryGetResultWriteTimeUtc(string dataDirectory)
    {
        try
        {
            string path = Path.Combine(dataDirectory, ResultFileName);
            // A missing file gives null rather than the 1601 default time GetLastWriteTimeUtc
            // returns for absent paths.
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Records the machine's clock trust where the Bridge service can read it,
    /// when the data folder is known. Returns whether it was saved.
    /// </summary>
    internal static bool TryWriteState(string? dataDirectory, ClockSyncState state)
        => TryWrite(dataDirectory, StateFileName, state);

    private static void TryWriteResult(string outcome, string detail, ILogger logger)
    {
        string dataDirectory;
        try
        {
            dataDirectory = BridgeRuntimeEnvironment.ResolveDataDirectoryFromEnvironment();
        }
        catch (InvalidOperationException)
        {
            // With no resolvable data folder there is nowhere to save the result, so it is
            // silently dropped.
            return;
        }

        if (!TryWrite(dataDirectory, ResultFileName, new ClockSyncResult(outcome, DateTimeOffset.UtcNow, detail)))
        {
            logger.LogDebug("The Windows time resync outcome could not be saved for the service.");
        }
    }

    /// <summary>
    /// Reads one JSON file of the data folder (the environment's when none is given); null when
    /// it is missing or unreadable.
    /// </summary>
    private static T? TryRead<T>(string? dataDirectory, string fileName) where T : class
    {
        try
        {
            string path = Path.Combine(dataDirectory ?? BridgeRuntimeEnvironment.ResolveDataDirectoryFromEnvironment(), fileName);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    private static bool TryWrite<T>(string? dataDirectory, string fileName, T value)
    {
        try
        {
            // A missing folder is not created; the write simply reports false.
            if (string.IsNullOrWhiteSpace(dataDirectory) || !Directory.Exists(dataDirectory))
            {
                return false;
            }

            string path = Path.Combine(dataDirectory, fileName);
            // Writing to a temporary file and then moving it over the target means a reader never
            // sees a half-written file.
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
            // overwrite: true replaces the previous file, so only the latest state or result is
            // kept.
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// One resync attempt's answers; <see cref="ExitCode"/> is <c>-1</c> unless
    /// <see cref="Finished"/>.
    /// </summary>
    internal readonly record struct ResyncRun(bool Finished, int ExitCode, string Output);
}
