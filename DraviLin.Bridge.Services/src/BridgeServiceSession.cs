using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// One life of the machine service, whether the Service Control Manager or a console runs it: the
/// control pipe for the trays, and the Bridge runtime started behind it with this session as its
/// (windowless) user interface. It ends when the runtime, a tray request or the host asks.
/// </summary>
internal sealed class BridgeServiceSession : IBridgeServiceRuntime, IBridgeRuntimeUi
{
    private readonly string[] _arguments;
    private readonly ILogger _logger;
    private readonly BridgeServiceControl _control;
    private readonly BridgeServiceHandoverTarget? _handover;
    private readonly Action<ServiceCollection> _configureServices;
    private readonly TaskCompletionSource<BridgeServiceExitCode> _end =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Lazy<Task<BridgeServiceExitCode>> _completion;
    private BridgeCoreRuntime? _runtime;

    internal BridgeServiceSession(
        string[] arguments,
        ILogger logger,
        BridgeControlPipeServerOptions? pipeOptions,
        BridgeServiceHandoverTarget? handover,
        Action<ServiceCollection> configureServices)
    {
        _arguments = arguments ?? throw new ArgumentNullException(nameof(arguments));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _configureServices = configureServices ?? throw new ArgumentNullException(nameof(configureServices));
        _handover = handover;
        _control = new BridgeServiceControl(pipeOptions, logger, RequestEnd, BridgeRuntimeEnvironment.GetEnvironmentName(), handover);
        _completion = new Lazy<Task<BridgeServiceExitCode>>(FinishAsync);
    }

    /// <summary>Completes, once the session has wound down, with the exit code the host reports.</summary>
    public Task<BridgeServiceExitCode> Completion => _completion.Value;

    /// <summary>
    /// Serves the control pipe, then starts the runtime, unless a handover is pending: the service
    /// then only waits for the desktop Bridge to hand over.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _control.Start();
        if (_handover is not null)
        {
            _logger.LogInformation("The Bridge service waits for the desktop Bridge to hand over.");
            _control.SetState(BridgeControlServiceStates.HandoverPending);
            return Task.CompletedTask;
        }

        _runtime = new BridgeCoreRuntime(this, _arguments, _configureServices);
        return _runtime.StartAsync(cancellationToken);
    }

    public Task StopAsync(BridgeServiceStopReason reason, CancellationToken cancellationToken)
    {
        _logger.LogInformation("The Bridge service stops ({Reason}).", reason);
        RequestEnd(reason == BridgeServiceStopReason.UpdateHandoff
            ? BridgeServiceExitCode.ServiceSpecific(BridgeServiceExitCodes.UpdateHandoff)
            : BridgeServiceExitCode.Success);
        return Completion;
    }

    public void OnSessionChanged(BridgeServiceSessionChange change) => _runtime?.OnSessionChanged(change);

    public void OnPowerEvent(int powerEvent) => _runtime?.OnPowerEvent(powerEvent);

    public void ServicesCreated(ServiceProvider services) => _control.AttachServices(services);

    public void ShowAlreadyRunning() =>
        _logger.LogWarning("Another Bridge already runs on this data folder; this one ends.");

    public IDisposable ShowStartupProgress()
    {
        _control.SetState(BridgeControlServiceStates.Starting);
        return new Progress(_logger);
    }

    public void ShowPairing(IServiceProvider services, BridgeStartupSessionResult session)
    {
        _control.SetState(BridgeControlServiceStates.PairingRequired);
        _logger.LogWarning("The Bridge service waits for a pairing code from a tray: {Message}", session.Message);
    }

    public void ShowMain(IServiceProvider services, bool startMinimized)
    {
        var recoveryOnly = services.GetService<HybridEdgePreActivationRecoveryState>()?.IsRecoveryOnly == true;
        _control.SetState(recoveryOnly ? BridgeControlServiceStates.RecoveryOnly : BridgeControlServiceStates.Starting);
        if (recoveryOnly)
        {
            // Only the local-node host runs; the workers would report the runtime running.
            _logger.LogWarning("The Bridge service runs recovery-only: the local-node host serves the pending recovery alone.");
            return;
        }

        _control.StartRuntimeWork(services);
        _logger.LogInformation("The Bridge service runtime is up.");
    }

    public void ShowStartupFailed() =>
        _logger.LogCritical("The Bridge service could not start its runtime; it ends so the service restarts it.");

    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        _ = Task.Run(action);
    }

    /// <summary>The service restarts as a whole: the Service Control Manager starts it again.</summary>
    public void RestartIntoFullRuntime(IServiceProvider services) =>
        RequestEnd(BridgeServiceExitCode.ServiceSpecific(BridgeServiceExitCodes.RestartRequested));

    public void Exit(BridgeRuntimeExitReason reason) => RequestEnd(reason switch
    {
        BridgeRuntimeExitReason.UpdateApplied => BridgeServiceExitCode.ServiceSpecific(BridgeServiceExitCodes.UpdateHandoff),
        BridgeRuntimeExitReason.StartupFailed => BridgeServiceExitCode.ServiceSpecific(BridgeServiceExitCodes.RuntimeFailed),
        _ => BridgeServiceExitCode.Success,
    });

    private void RequestEnd(BridgeServiceExitCode exitCode) => _end.TrySetResult(exitCode);

    /// <summary>Waits for the end, then stops the workers, the runtime and the pipe (run once, through <see cref="Completion"/>).</summary>
    private async Task<BridgeServiceExitCode> FinishAsync()
    {
        var exitCode = await _end.Task.ConfigureAwait(false);
        _control.StopRuntimeWork();
        _runtime?.Stop(exitCode.ProcessExitCode);
        await _control.DisposeAsync().ConfigureAwait(false);
        _logger.LogInformation("The Bridge service ended with {ExitCode}.", exitCode.ProcessExitCode);
        return exitCode;
    }

    private sealed class Progress(ILogger logger) : IDisposable
    {
        public void Dispose() => logger.LogInformation("The Bridge service start-up steps are done.");
    }
}
