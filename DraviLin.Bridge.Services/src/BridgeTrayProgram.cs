/*
 * Holds the process entry paths: the per-session tray window, an elevated one-shot management
 * request sent to the Windows service's control pipe, the service-start step, and a hand-over that
 * launches this executable minimized. The tray path holds a named mutex and a named auto-reset
 * event keyed to the control endpoint, so a second launch in the same session only signals the
 * running tray to show its window. Faults on the tray dispatcher go through a fault budget that
 * decides whether the tray keeps running. Each path reports through an integer exit code, and
 * RunManage also shows its answer in a message box.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DraviLin.Bridge.Views;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;
using Serilog.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>Entry points of the tray, the elevated management step and the service start.</summary>
internal static class BridgeTrayProgram
{
    internal const int ErrorAccessDenied = 5;

    internal const int ErrorCancelled = 1223;

    /// <summary>The exit an administrator declining the consent prompt leaves.</summary>
    internal const int DeclinedExitCode = 3;

    /// <summary>Any other reason the management step did not succeed.</summary>
    internal const int FailedExitCode = 1;

    /// <summary>
    /// The Local\ prefix puts the mutex and the show event in the current session's namespace, so
    /// each signed-in user gets a separate tray.
    /// </summary>
    private const string InstanceName = "Local\\DraviLin.Bridge.Tray";
    private const string MinimizedArgument = "--minimized";
    private const string ControlPipeName = "DraviLin.Bridge.Control.v1";

    /// <summary>Management operations the elevated process may send to the service.</summary>
    internal static readonly IReadOnlySet<string> AdministratorRequests = new HashSet<string>(StringComparer.Ordinal)
    {
        "pairing.unpair",
        "service.stop",
        "updates.apply",
    };

    /// <summary>
    /// Blocks in Application.Run until the tray shuts down, returning 0 both for a normal exit and
    /// when it only woke an already running instance.
    /// </summary>
    internal static int RunTray(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        var endpoint = BridgeControlEndpoint.ForClientFromEnvironment();
        // Trays bound to different control endpoints get different mutex and event names, so they
        // do not block each other.
        var instanceName = InstanceName + InstanceSuffix(endpoint);
        // Created before the mutex check so a losing instance can open the same event and signal
        // it; auto-reset means each Set releases a single wait on the event.
        using var showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, instanceName + ".Show");
        // With initiallyOwned true, this thread holds the mutex only when createdNew is true; a
        // losing instance never owns it and must not release it.
        using var mutex = new Mutex(true, instanceName, out var createdNew);
        if (!createdNew)
        {
            // Another tray already runs in this session: bring its window forward.
            showSignal.Set();
            return 0;
        }

        // Logging is set up only after winning the mutex, so a launch that merely signals the
        // running tray writes no log file.
        using var loggerFactory = CreateTrayLogging();
        var logger = loggerFactory.CreateLogger("DraviLin.Bridge.Tray");
        // This handler can only log; it does not keep the process alive after an unhandled
        // exception outside the dispatcher.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            logger.LogCritical(
                e.ExceptionObject as Exception,
                "The tray ends after a fault outside its dispatcher; the next sign-in or Bridge update starts it again.");

        try
        {
            // OnExplicitShutdown keeps the application running when the window closes, so the tray
            // lives on with no visible window.
            var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var faults = new BridgeTrayFaultBudget();
            application.DispatcherUnhandledException += (_, e) =>
            {
                // A fault the budget absorbs is marked handled and the dispatcher carries on;
                // otherwise Handled stays false and the exception leaves Application.Run, ending
                // the tray.
                if (faults.TryAbsorb(e.Exception, DateTime.UtcNow))
                {
                    e.Handled = true;
                    logger.LogError(e.Exception, "The tray kept running after a fault in its window.");
                    return;
                }

                logger.LogCritical(
                    e.Exception,
                    "The tray ends after a fault it cannot live through; the next sign-in or Bridge update starts it again.");
            };

            var window = new BridgeServiceTrayWindow(new BridgeTrayController(endpoint, logger), showSignal, logger);
            var minimized = arguments.Contains(MinimizedArgument, StringComparer.OrdinalIgnoreCase);
            // Opening the window in Startup waits until Run has started the dispatcher.
            application.Startup += (_, _) => window.Open(minimized);
            application.Run();
            return 0;
        }
        finally
        {
            // Runs on the same thread that took the mutex, because Run blocks this thread until
            // shutdown.
            mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Returns without starting anything while the RenbeVexBridge single-instance mutex exists.
    /// </summary>
    internal static void HandOverToDesktopBridge()
    {
        if (Mutex.TryOpenExisting("RenbeVexBridge_SingleInstance_Mutex", out var existing))
        {
            existing.Dispose();
            return;
        }

        // Relaunches this executable with the same flag RunTray checks, so the started tray opens
        // minimized.
        var executablePath = Environment.ProcessPath
            ?? throw new InvalidOperationException("The Bridge executable path is unknown.");
        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = MinimizedArgument,
            UseShellExecute = false,
        };
        // The using only disposes the Process handle; the started process is not awaited.
        using (Process.Start(startInfo))
        {
        }
    }

    internal static int RunManage(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        // Exactly one request name must follow the first argument and it must be in
        // AdministratorRequests; any other shape returns 2, which differs from FailedExitCode and
        // DeclinedExitCode.
        if (arguments.Count != 2 || !AdministratorRequests.Contains(arguments[1]))
        {
            return 2;
        }

        var requestType = arguments[1];
        try
        {
            // Task.Run moves the async work to the thread pool, so blocking on GetResult here does
            // not depend on the calling thread's synchronization context.
            var result = Task.Run(async () =>
            {
                // Always connects to the Windows service endpoint, not the environment-selected
                // endpoint the tray uses.
                await using var client = await BridgeControlClient.ConnectAsync(
                    BridgeControlEndpoint.WindowsService.PipeName,
                    BridgeControlEndpoint.WindowsService.Expectation,
                    BridgeRuntimeVersion.Value,
                    "manage",
                    null,
                    NullLogger.Instance,
                    CancellationToken.None).ConfigureAwait(false);
                return await client.RequestAsync<BridgeControlActionResult>(
                    requestType,
                    null,
                    CancellationToken.None).ConfigureAwait(false);
            }).GetAwaiter().GetResult();

            // The fallback text is shown only when the service sends no message; a refused request
            // exits with FailedExitCode after a warning.
            ShowAnswer(result.Message ?? "Tamam.", result.Accepted ? MessageBoxImage.Information : MessageBoxImage.Warning);
            return result.Accepted ? 0 : FailedExitCode;
        }
        catch (BridgeControlRequestException exception)
        {
            // The service answered with an error, so its own message is shown.
            ShowAnswer(exception.Error.Message, MessageBoxImage.Warning);
            return FailedExitCode;
        }
        catch (Exception exception) when (exception is TimeoutException
                                              or IOException
                                              or UnauthorizedAccessException
                                              or BridgeControlProtocolException)
        {
            // Covers failures to reach or talk to the service; exceptions of any other type are
            // not caught here and leave RunManage.
            ShowAnswer("Bridge hizmetine bağlanılamadı. Hizmet çalışıyor mu, kontrol edin.", MessageBoxImage.Error);
            return FailedExitCode;
        }
    }

    internal static int RunServiceStart()
    {
        // The time resync, restart delays and firewall rule are all handled before the start
        // attempt, so they happen even when the service then fails to start.
        BridgeHostModeSetup.UseWindowsService();
        using var logging = BridgeServiceProgram.HostLogging.Create();
        BridgeWindowsTimeResync.TryResyncAtServiceStart(logging.Logger, false);
        BridgeServiceProgram.RestoreNormalRestartDelays(logging.Logger);
        HybridEdgeManagedLanFirewallPolicy.TryProvisionMachineRule(17443, logging.Logger);

        try
        {
            // Waits up to ServiceStartTimeout; any final state other than Running returns 1 after
            // a warning.
            var state = BridgeWindowsServiceControl
                .StartAndWaitAsync("DraviLinBridge", BridgeWindowsServiceControl.ServiceStartTimeout, CancellationToken.None)
                .GetAwaiter()
                .GetResult();
            if (state != BridgeWindowsServiceState.Running)
            {
                logging.Logger.LogWarning("The Bridge service did not reach RUNNING after --service-start ({State}).", state);
                return 1;
            }
        }
        catch (Exception exception) when (exception is Win32Exception or TimeoutException)
        {
            logging.Logger.LogError(exception, "--service-start could not start the Bridge service.");
            return 1;
        }

        // Trays are launched into user sessions only after the service runs and only when this
        // process runs as SYSTEM; an unknown executable path skips the launch without error.
        if (BridgeTrayLauncher.RunsAsSystem())
        {
            var executablePath = Environment.ProcessPath;
            if (executablePath != null)
            {
                BridgeTrayLauncher.StartInUserSessions(executablePath, logging.Logger);
            }
        }

        return 0;
    }

    /// <summary>
    /// Returns whatever follows the base pipe name, e.g. "DraviLin.Bridge.Control.v1.dev" gives
    /// ".dev"; the base name alone gives an empty suffix.
    /// </summary>
    private static string InstanceSuffix(BridgeControlEndpoint endpoint)
    {
        // A pipe name no longer than the base name, including an equal one, gives no suffix, so
        // the mutex keeps the plain instance name.
        if (endpoint.PipeName.Length <= ControlPipeName.Length)
        {
            return string.Empty;
        }

        return endpoint.PipeName[ControlPipeName.Length..];
    }

    private static void ShowAnswer(string message, MessageBoxImage image)
    {
        MessageBox.Show(message, "DraviLin Bridge", MessageBoxButton.OK, image);
    }

    private static ILoggerFactory CreateTrayLogging()
    {
        try
        {
            // Logs go under the user's temp folder, so a failure to create the directory falls
            // back to no logging rather than stopping the tray.
            var directory = Path.Combine(Path.GetTempPath(), "DraviLin", "Bridge", "logs");
            Directory.CreateDirectory(directory);
            // Files roll daily and again at 1 MiB, seven files are kept, and shared lets several
            // tray processes append to the same file.
            var serilogLogger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(
                    Path.Combine(directory, "tray-.log"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1_048_576,
                    shared: true,
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 7)
                .CreateLogger();
            // dispose: true makes disposing this factory in RunTray also flush and dispose the
            // Serilog logger.
            return new SerilogLoggerFactory(serilogLogger, dispose: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return NullLoggerFactory.Instance;
        }
    }
}
