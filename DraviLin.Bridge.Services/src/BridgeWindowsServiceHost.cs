using DraviLin.Shared.Printing.Tickets;

namespace DraviLin.Bridge.Services;

/// <summary>How a bridge process came to run: directly (operator's own desktop build) or as
/// this machine's own Windows Service.</summary>
public enum BridgeHostMode
{
    /// <summary>
    /// Only two host modes; tray, install and update verbs all run under one of these or exit
    /// before hosting.
    /// </summary>
    Desktop,
    WindowsService,
}

/// <summary>
/// The verb a bridge process was started with.
/// </summary>
internal enum BridgeHostVerb
{
    Desktop,
    WindowsService,
    WindowsServiceConsole,
    Tray,
    ServiceStart,
    ServiceManage,
    SwitchToService,
    MachineInstall,
    MachineUninstall,
    ServiceUpdate,
    MachineSetupDone,
}

/// <summary>The route assigned to a full argument combination — separate from the verb
/// itself so a refusal (e.g. two verbs at once) is its own named outcome rather than
/// something callers have to infer from a null verb.</summary>
internal enum BridgeHostRoute
{
    /// <summary>
    /// Refused is the single outcome for argument combinations that map to no verb, such as two
    /// verbs at once.
    /// </summary>
    Desktop,
    WindowsService,
    WindowsServiceConsole,
    Tray,
    ServiceStart,
    ServiceManage,
    MachineInstall,
    MachineUninstall,
    ServiceUpdate,
    MachineSetupDone,
    SwitchToService,
    AuthoritySupervisor,
    Refused,
}

internal enum BridgeMachineInstallStage
{
    None,
    HandoverPending,
    Committed,
}

internal enum BridgeRuntimeExitReason
{
    AlreadyRunning,
    UpdateApplied,
    StartupFailed,
}

/// <summary>
/// The machine service's exit-code contract: the outcomes the service restart policy must
/// be able to tell apart without relying on thrown-exception luck.
/// </summary>
internal static class BridgeServiceExitCodes
{
    /// <summary>
    /// Each outcome has its own nonzero code so the restart policy can tell a requested restart, an
    /// update handoff and a failure apart; 0 is left for a normal exit.
    /// </summary>
    internal const int RestartRequested = 10;
    internal const int UpdateHandoff = 20;
    internal const int RuntimeFailed = 30;

    /// <summary>
    /// The process was started, but not by the Service Control Manager.
    /// </summary>
    internal const int NotStartedByServiceControlManager = 40;
}

/// <summary>Why the machine service is stopping.</summary>
internal enum BridgeServiceStopReason
{
    ServiceStop,
    SystemShutdown,
    UpdateHandoff,
}

internal enum BridgeSecretProtectionScope
{
    /// <summary>Desktop host: one machine can hold several users' own bridge runtimes, so
    /// this password must only ever unseal for the user who sealed it.</summary>
    CurrentUser,

    /// <summary>Service host: one service, one protected-data context.</summary>
    LocalMachine,
}

/// <summary>
/// The service's own one-time startup preflight result: anything other than
/// <see cref="Ready"/> ends the process before the cloud runtime even starts.
/// </summary>
internal enum BridgeStartupPreflightOutcome
{
    Ready,

    /// <summary>
    /// Returning RestartRequested ends startup before the cloud runtime begins, to be matched with
    /// the RestartRequested exit code.
    /// </summary>
    RestartRequested,
}

/// <summary>The ticket layout used when no machine ticket layout record can be read.</summary>
internal static class BridgeTicketLayoutDefaultV1
{
    /// <summary>
    /// Standard is the fallback layout only when no machine ticket layout record can be read.
    /// </summary>
    internal const TicketLayoutModeV1 Default = TicketLayoutModeV1.Standard;
}

/// <summary>Why the tray could not reach the machine service.</summary>
internal enum BridgeTrayUnavailableReason
{
    NotAnswering,
    Stopped,
    Starting,
    Stopping,
    NotInstalled,
    NotTrusted,
}

/// <summary>
/// Staged release acquisition's own trinary verdict: "no staged release yet", a withdrawn
/// release, and a usable staged release are never collapsed to a boolean.
/// </summary>
internal enum BridgeStagedReleaseAction
{
    /// <summary>
    /// Three outcomes so a withdrawn release is never treated as "nothing staged yet" and fetched
    /// again.
    /// </summary>
    UseStaged,
    Fetch,
    Withdrawn,
}

/// <summary>
/// What followed from Edge explicitly refusing a cloud device session.
/// </summary>
internal enum BridgeDeviceSessionRejectionOutcome
{
    /// <summary>
    /// Each outcome is a distinct follow-up to a refused session: the credential is cleared, kept
    /// for manual recovery, or superseded.
    /// </summary>
    CredentialCleared,
    CredentialRetainedForManualRecovery,
    Superseded,
}

/// <summary>
/// Runs a Bridge service runtime under the Windows Service Control Manager: reports its start,
/// running and stop through the status tracker, and hands stop, shutdown, session and power
/// controls to the runtime.
/// </summary>
internal sealed class BridgeWindowsServiceHost : IBridgeServiceStatusSink
{
    private static readonly TimeSpan StartWaitHint = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan StopWaitHint = TimeSpan.FromSeconds(60);

    private readonly string _serviceName;
    private readonly IBridgeServiceRuntime _runtime;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly BridgeWindowsServiceStatusTracker _status = new();
    private readonly BridgeWindowsServiceNative.ServiceMainFunction _serviceMain;
    private readonly BridgeWindowsServiceNative.ServiceControlHandler _handler;
    private nint _statusHandle;
    private BridgeServiceExitCode _exitCode = BridgeServiceExitCode.Success;

    private BridgeWindowsServiceHost(string serviceName, IBridgeServiceRuntime runtime, Microsoft.Extensions.Logging.ILogger logger)
    {
        _serviceName = serviceName;
        _runtime = runtime;
        _logger = logger;
        // Both callbacks are held in fields so the delegates outlive every native call into them.
        _serviceMain = ServiceMain;
        _handler = Handle;
    }

    /// <summary>Blocks until the service has stopped; returns the process exit code.</summary>
    internal static int Run(string serviceName, IBridgeServiceRuntime runtime, Microsoft.Extensions.Logging.ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(logger);
        var host = new BridgeWindowsServiceHost(serviceName, runtime, logger);
        var table = new[]
        {
            new BridgeWindowsServiceNative.ServiceTableEntry { ServiceName = serviceName, ServiceProc = host._serviceMain },
            new BridgeWindowsServiceNative.ServiceTableEntry(),
        };
        if (!BridgeWindowsServiceNative.StartServiceCtrlDispatcherW(table))
        {
            var error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            if (error == BridgeWindowsServiceNative.ErrorFailedServiceControllerConnect)
            {
                Console.Error.WriteLine("--service is started by the Windows Service Control Manager only.");
                return BridgeServiceExitCodes.NotStartedByServiceControlManager;
            }

            throw new System.ComponentModel.Win32Exception(error);
        }

        GC.KeepAlive(host);
        return host._exitCode.ProcessExitCode;
    }

    public void Report(BridgeWindowsServiceNative.ServiceStatus status)
    {
        if (_statusHandle != nint.Zero && !BridgeWindowsServiceNative.SetServiceStatus(_statusHandle, ref status))
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, "The Bridge service could not report its status {State}.", status.CurrentState);
        }
    }

    private void ServiceMain(int argumentCount, nint arguments)
    {
        _statusHandle = BridgeWindowsServiceNative.RegisterServiceCtrlHandlerExW(_serviceName, _handler, nint.Zero);
        Report(_status.StartPending(StartWaitHint));
        try
        {
            // The runtime's own start-up continues behind the running service; trays see its state.
            var starting = _runtime.StartAsync(CancellationToken.None);
            Report(_status.Running());
            starting.GetAwaiter().GetResult();
            _exitCode = _runtime.Completion.GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogCritical(_logger, exception, "The Bridge service failed.");
            _exitCode = BridgeServiceExitCode.ServiceSpecific(BridgeServiceExitCodes.RuntimeFailed);
        }

        Report(_status.Stopped(_exitCode));
    }

    private int Handle(int control, int eventType, nint eventData, nint context)
    {
        switch (control)
        {
            case BridgeWindowsServiceNative.ServiceControlStopCode:
            case BridgeWindowsServiceNative.ServiceControlShutdown:
            case BridgeWindowsServiceNative.ServiceControlPreshutdown:
                Report(_status.StopPending(StopWaitHint));
                _ = _runtime.StopAsync(
                    control == BridgeWindowsServiceNative.ServiceControlStopCode ? BridgeServiceStopReason.ServiceStop : BridgeServiceStopReason.SystemShutdown,
                    CancellationToken.None);
                return 0;
            case BridgeWindowsServiceNative.ServiceControlInterrogate:
                Report(_status.Current);
                return 0;
            case BridgeWindowsServiceNative.ServiceControlSessionChange:
                // WTSSESSION_NOTIFICATION: cbSize, then the session id.
                _runtime.OnSessionChanged(new BridgeServiceSessionChange(eventType, System.Runtime.InteropServices.Marshal.ReadInt32(eventData, 4)));
                return 0;
            case BridgeWindowsServiceNative.ServiceControlPowerEvent:
                _runtime.OnPowerEvent(eventType);
                return 0;
            default:
                return BridgeWindowsServiceNative.ErrorCallNotImplemented;
        }
    }
}
