/*
 * Drives one run of the Bridge. RunStartupAsync takes a single-instance runtime lease and builds a
 * validated service container. It then applies or hands off staged updates, runs identity and
 * Hybrid Edge preflights, starts the supervisor-guarded services, and shows the main, pairing or
 * degraded window through the UI abstraction. Stop tears that same state down once: it records the
 * exit, disposes the container, releases the lease and completes Completion with the exit code.
 * The container, the lease and the _stopped flag are shared between the startup path and Stop, and
 * in Windows service mode startup checks that flag after the update handoff.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Owns exactly one complete Bridge dependency container.
/// </summary>
internal sealed class BridgeCoreRuntime : IBridgeServiceRuntime
{
    /// <summary>
    /// Category of every logger this class creates, both through CreateStartupLogger and in the
    /// startup failure handler.
    /// </summary>
    internal const string StartupLogCategory = "DraviLin.Bridge.App";

    private readonly IBridgeRuntimeUi _ui;
    private readonly string[] _arguments;
    /// <summary>
    /// Fills the ServiceCollection; it is invoked once per startup, just before the container is
    /// built with build-time and scope validation.
    /// </summary>
    private readonly Action<ServiceCollection> _configureServices;
    private readonly BridgeCoreRuntimeEnvironment _environment;
    /// <summary>
    /// Completed only by Stop. RunContinuationsAsynchronously keeps awaiting hosts from running
    /// their continuations inline on the thread that calls Stop.
    /// </summary>
    private readonly TaskCompletionSource<BridgeServiceExitCode> _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Null until startup builds the container; Stop checks it, so a stop before that point
    /// releases only the lease.
    /// </summary>
    private ServiceProvider? _serviceProvider;
    /// <summary>
    /// Single-instance lease from the environment; it is stored and later disposed by Stop even
    /// when another instance already held it, in which case _runtimeLeaseOwned is false.
    /// </summary>
    private IDisposable? _runtimeLease;
    /// <summary>
    /// True only when this instance obtained the lease first; it gates RecordApplicationExit so a
    /// refused second instance records no exit.
    /// </summary>
    private bool _runtimeLeaseOwned;
    /// <summary>
    /// 0 while running, 1 once Stop has begun; an int so Interlocked.Exchange and Volatile.Read can
    /// work on it across threads.
    /// </summary>
    private int _stopped;

    internal BridgeCoreRuntime(
        IBridgeRuntimeUi ui,
        string[] arguments,
        Action<ServiceCollection> configureServices,
        BridgeCoreRuntimeEnvironment? environment = null)
    {
        _ui = ui ?? throw new ArgumentNullException(nameof(ui));
        _arguments = arguments ?? throw new ArgumentNullException(nameof(arguments));
        _configureServices = configureServices
            ?? throw new ArgumentNullException(nameof(configureServices));
        _environment = environment ?? BridgeCoreRuntimeEnvironment.Production;
    }

    public Task<BridgeServiceExitCode> Completion => _completion.Task;

    /// <summary>
    /// The cancellation token is not passed on. Failures in the startup steps are caught inside
    /// RunStartupAsync and reported through the UI, so the returned task normally completes without
    /// fault.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
        => RunStartupAsync();

    /// <summary>
    /// The stop reason and token are ignored and every host stop maps to exit code 0, so Completion
    /// ends as Success unless an earlier Stop call with another code got there first.
    /// </summary>
    public Task StopAsync(
        BridgeServiceStopReason reason,
        CancellationToken cancellationToken)
    {
        Stop(0);
        return Task.CompletedTask;
    }

    public void OnSessionChanged(BridgeServiceSessionChange change)
    {
        // The Bridge remains a service-wide receiver. Interactive session changes
        // do not stop cloud or printer work.
    }

    public void OnPowerEvent(int powerEvent)
    {
        // Power events do not interrupt a running session.
    }

    /// <summary>
    /// Idempotent teardown: the first caller wins and later calls return at once, so the first
    /// call's exit code is the one Completion reports. For example, Stop(3) followed by StopAsync
    /// yields ServiceSpecific(3).
    /// </summary>
    internal void Stop(int processExitCode)
    {
        // Exchange returns the previous value, so only the call that flips 0 to 1 continues past
        // this check.
        if (Interlocked.Exchange(ref _stopped, 1) != 0)
        {
            return;
        }

        // A second instance that was refused the lease never owned it and records no exit on
        // behalf of the instance that does.
        if (_runtimeLeaseOwned)
        {
            _environment.RecordApplicationExit(processExitCode);
        }

        if (_serviceProvider is not null)
        {
            // GetService rather than GetRequiredService, so a container without this registration
            // falls back to plain disposal.
            var identityState = _serviceProvider.GetService<BridgeIdentityBoundRuntimeState>();
            // Started is set by MarkStarted in the supervisor-guarded startup, and only after that
            // is the ordered shutdown used. Stops from the pairing, degraded or recovery-only
            // paths dispose the container directly.
            if (identityState?.Started == true)
            {
                BridgeServiceShutdown.DisposeInDependencyOrder(_serviceProvider);
            }
            else
            {
                _serviceProvider.Dispose();
            }
        }

        // The lease is released only after the container is disposed, so it is still held while
        // those services shut down; the fields are cleared so nothing refers to the released
        // lease.
        _runtimeLease?.Dispose();
        _runtimeLease = null;
        _runtimeLeaseOwned = false;
        // A host awaiting Completion learns of the stop, exit or failed start only here, once
        // everything above is released.
        _completion.TrySetResult(processExitCode == 0
            ? BridgeServiceExitCode.Success
            : BridgeServiceExitCode.ServiceSpecific(processExitCode));
    }

    /// <summary>
    /// Runs the whole startup sequence. Early returns either hand control to the UI (exit, pairing,
    /// recovery-only or degraded window) or end silently after an update handoff or a restart
    /// request. Any exception is logged and reported as a startup failure.
    /// </summary>
    private async Task RunStartupAsync()
    {
        // Declared outside the try so the outer finally can close the startup progress; it stays
        // null on the returns that happen before the lease is owned.
        IDisposable? splash = null;
        try
        {
            // Runs before the lease is requested, and the E2E bootstrap is taken before any
            // service exists; a null bootstrap skips the E2E pairing and forced registration
            // below.
            await _environment.WaitForPreviousPairingInstanceAsync(_arguments);
            var e2ePairingBootstrap = _environment.TakeE2EPairingBootstrap();

            (_runtimeLease, var alreadyRunning) = _environment.CreateRuntimeLease();
            // alreadyRunning means another instance holds the lease; the lease object is still
            // kept so Stop disposes it.
            _runtimeLeaseOwned = !alreadyRunning;
            if (!_runtimeLeaseOwned)
            {
                // A supervisor-triggered restart that finds another instance exits without a
                // message; a normal launch first tells the user the Bridge is already running.
                if (BridgeSupervisorRestart.IsSupervisorRestart(_arguments))
                {
                    _ui.Exit(BridgeRuntimeExitReason.AlreadyRunning);
                    return;
                }
                _ui.ShowAlreadyRunning();
                _ui.Exit(BridgeRuntimeExitReason.AlreadyRunning);
                return;
            }

            // Startup progress is shown only once this process owns the lease.
            splash = _ui.ShowStartupProgress();
            // Registers the code-page encodings with the process before any service is built, so
            // services can obtain them through Encoding.GetEncoding.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var services = new ServiceCollection();
            _configureServices(services);
            // ValidateOnBuild makes a missing or unresolvable registration fail here, inside the
            // try, instead of at first use; ValidateScopes rejects scoped services resolved from
            // the root provider.
            _serviceProvider = services.BuildServiceProvider(
                new ServiceProviderOptions
                {
                    ValidateOnBuild = true,
                    ValidateScopes = true
                });
            // The UI receives the container before any service is initialized.
            _ui.ServicesCreated(_serviceProvider);

            var configurationService = _serviceProvider.GetRequiredService<ConfigurationService>();
            // Configuration is initialized first, then logging; the update and identity steps
            // below read the data path and the stored session from configuration.
            configurationService.Initialize();

            var logging = _serviceProvider.GetRequiredService<LoggingService>();
            logging.Initialize();

            var updateService = _serviceProvider.GetRequiredService<UpdateService>();
            // Built once and handed to both preflights below: on desktop it applies a startup
            // recovery update, and in service mode it starts the service update applier.
            var recoverWithUpdate = RecoverWithUpdate(
                updateService,
                _serviceProvider);

            // Desktop only: if a staged update is applied, this process exits at once. The
            // --minimized flag is matched ignoring case here and passed to the update.
            if (BridgeRuntimeEnvironment.HostMode == BridgeHostMode.Desktop
                && updateService.TryApplyStagedStartupUpdate(
                    _arguments.Contains(
                        "--minimized",
                        StringComparer.OrdinalIgnoreCase)))
            {
                _ui.Exit(BridgeRuntimeExitReason.UpdateApplied);
                return;
            }
            // Service mode only, because of short-circuiting. Startup ends if the staged update
            // was handed to BridgeServiceBootUpdate, or if Stop ran while the handoff was awaited.
            // On desktop the whole expression is false and neither call is made.
            var updateWasHandedOffAtServiceStart =
                BridgeRuntimeEnvironment.HostMode == BridgeHostMode.WindowsService
                && (await updateService.TryHandOffStagedUpdateAtServiceStartAsync(
                        _serviceProvider.GetRequiredService<BridgeServiceBootUpdate>(),
                        configurationService.GetDataPath(),
                        CancellationToken.None)
                    || Volatile.Read(ref _stopped) != 0);
            if (updateWasHandedOffAtServiceStart)
            {
                // This return shows no window and does not call Stop itself.
                return;
            }

            // Opens the identity database and starts the pre-pairing health service with pairing
            // not yet required. Later branches either set that flag to true, stop the service, or
            // leave it running for a degraded start.
            await _serviceProvider.GetRequiredService<LocalNodeIdentityDatabaseService>()
                .InitializeAsync();
            var startupHealth = _serviceProvider.GetRequiredService<PrePairingStartupHealthService>();
            startupHealth.SetPairingRequired(false);
            await startupHealth.StartAsync();

            if (e2ePairingBootstrap is not null)
            {
                // Throws when pairing fails, so an E2E run that cannot pair ends in the startup
                // failure handler.
                await PairIsolatedE2EBridgeAsync(_serviceProvider, e2ePairingBootstrap);
            }

            // A stored device session means the runtime is already bound to POS
            // identity; prepare that identity before running its update preflight.
            if (configurationService.HasStoredDeviceSession()
                && await BridgeStartupUpdateRecoveryGate.RunPreflightAsync(
                    cancellationToken => PrepareIdentityBoundStartupAsync(
                        _serviceProvider,
                        e2ePairingBootstrap is not null),
                    recoverWithUpdate) == BridgeStartupPreflightOutcome.RestartRequested)
            {
                // The preflight runs only with a stored device session, and its lambda ignores the
                // gate's token. PrepareIdentityBoundStartupAsync runs inside it and can set the
                // recovery-only state checked next. A RestartRequested outcome ends startup here
                // without showing a window.
                return;
            }

            // Recovery-only is set by PrepareIdentityBoundStartupAsync when the device database
            // demands a legacy operation discard. In that case only the local host starts and the
            // main window is shown, skipping session resolution and every Hybrid Edge worker.
            if (_serviceProvider
                .GetRequiredService<HybridEdgePreActivationRecoveryState>()
                .IsRecoveryOnly)
            {
                // Stop the pairing health task before starting only the
                // protected recovery runtime.
                await _serviceProvider.GetRequiredService<PrePairingStartupHealthService>()
                    .StopAsync();
                await _serviceProvider.GetRequiredService<LocalNodeHostService>()
                    .StartAsync(CancellationToken.None);
                // This --minimized check and the later ones use the default case-sensitive string
                // comparison.
                _ui.ShowMain(_serviceProvider, _arguments.Contains("--minimized"));
                return;
            }

            var session = await _serviceProvider
                .GetRequiredService<BridgeStartupSessionService>().ResolveAsync();
            // With no usable session, the health service now reports that pairing is required and
            // the pairing window takes over.
            if (!session.StartMainWindow)
            {
                startupHealth.SetPairingRequired(true);
                _ui.ShowPairing(_serviceProvider, session);
                return;
            }

            // Checked after session resolution: a stored session whose configuration still has no
            // DeviceId starts degraded and leaves the health service running.
            if (configurationService.HasStoredDeviceSession()
                && configurationService.GetConfiguration().DeviceId is null)
            {
                // A stored session without a device id starts degraded and
                // restarts once Cloud returns the binding.
                StartDegradedUntilCloudRegistration(
                    _arguments.Contains("--minimized"));
                return;
            }

            // The full runtime starts from here, so the pre-pairing health task is stopped first.
            await _serviceProvider.GetRequiredService<PrePairingStartupHealthService>().StopAsync();

            // Second preflight: the discount overlay store is checked for integrity and
            // interrupted bridge operations are recovered, both with the gate's token. A restart
            // request again ends startup silently.
            if (await BridgeStartupUpdateRecoveryGate.RunPreflightAsync(
                    cancellationToken => HybridEdgeRuntimeStartupGate.PreflightAsync(
                        preflightCancellationToken => _serviceProvider
                            .GetRequiredService<HybridEdgePosOrderDiscountOverlayStoreV2>()
                            .ValidateStartupIntegrityAsync(preflightCancellationToken),
                        preflightCancellationToken => _serviceProvider
                            .GetRequiredService<HybridEdgeBridgeOperationStartupRecovery>()
                            .RecoverAsync(preflightCancellationToken),
                        cancellationToken),
                    recoverWithUpdate) == BridgeStartupPreflightOutcome.RestartRequested)
            {
                return;
            }

            // Assigned by the first delegate below and read by later ones; the finally disposes it
            // whether the guarded startup completes or throws.
            HybridEdgeBranchAuthoritySupervisorStartupSession? supervisorStartup = null;
            try
            {
                // The delegates are handed to the gate in this order: supervisor start, continuity
                // restore, startup recovery with domain-intake fence recovery, lease preparation,
                // supervisor arming, lease verification, service start and worker start. The final
                // token is None, so this startup cannot be cancelled from here.
                await HybridEdgeRuntimeStartupGate.StartSupervisorGuardedServicesAsync(
                    async cancellationToken =>
                    {
                        // Waits until the supervisor process answers, then logs its start
                        // statistics; a missing restart reason is logged as "none".
                        supervisorStartup = await HybridEdgeBranchAuthoritySupervisorProcess
                            .StartAndWaitForReadyAsync(cancellationToken);
                        var stats = supervisorStartup.Stats;
                        CreateStartupLogger(_serviceProvider).LogInformation(
                            "Hybrid Edge authority supervisor answered after {Starts} start(s) in {ElapsedMs} ms. SlowAnswers={SlowAnswers}, LastRestartReason={LastRestartReason}",
                            stats.Starts,
                            (long)stats.Elapsed.TotalMilliseconds,
                            stats.SlowAnswers,
                            stats.LastRestartReason ?? "none");
                    },
                    async cancellationToken =>
                    {
                        // From this point on, Stop disposes the container through
                        // BridgeServiceShutdown.DisposeInDependencyOrder instead of plain
                        // disposal.
                        _serviceProvider.GetRequiredService<BridgeIdentityBoundRuntimeState>()
                            .MarkStarted();
                        // The writer authority and the LAN leader restore continuity before any
                        // pending local writer of the intake lease resumes.
                        await _serviceProvider.GetRequiredService<HybridEdgeWriterAuthorityWorker>()
                            .TryRestoreContinuityForSupervisorActivationAsync(
                                cancellationToken);
                        await _serviceProvider
                            .GetRequiredService<HybridEdgeManagedLanLeaderWorker>()
                            .TryRestoreContinuityForSupervisorActivationAsync(
                                cancellationToken);
                        await _serviceProvider
                            .GetRequiredService<HybridEdgeBranchAuthorityDomainIntakeLeaseService>()
                            .TryResumePendingLocalWriterAsync(cancellationToken);
                    },
                    async cancellationToken =>
                    {
                        // Quarantined receipts and fenced payments are recovered before
                        // configuration defaults are ensured and the exact domain-intake fence
                        // recovery runs.
                        await _serviceProvider
                            .GetRequiredService<HybridEdgeReceiptAdmissionQuarantineStartupRecoveryV1>()
                            .RecoverAndDispatchAsync(cancellationToken);
                        await _serviceProvider
                            .GetRequiredService<HybridEdgeFencedPaymentStartupRecoveryV1>()
                            .RecoverAndDispatchAsync(cancellationToken);
                        var configuration = _serviceProvider
                            .GetRequiredService<ConfigurationService>()
                            .GetConfiguration();
                        configuration.EnsureDefaults();
                        // The gate receives readers for the reconciliation snapshot, writer
                        // acquisition, one reconciliation pass and authority renewal. Its arming
                        // callback performs the same arm-and-commit on the supervisor as the later
                        // delegate.
                        return await HybridEdgeRuntimeStartupGate.TryRecoverExactDomainIntakeFenceAsync(
                            configuration,
                            token => _serviceProvider
                                .GetRequiredService<HybridEdgeBranchAuthorityStore>()
                                .ReadStartupReconciliationRuntimeSnapshotAsync(token),
                            token => _serviceProvider
                                .GetRequiredService<HybridEdgeWriterAuthorityWorker>()
                                .TryAcquireForFencedReconciliationAsync(token),
                            (sourcePin, token) => _serviceProvider
                                .GetRequiredService<HybridEdgeBranchReconciliationWorker>()
                                .RunOnceAsync(sourcePin, token),
                            async token =>
                            {
                                // Guards against the arming callback running before the supervisor
                                // startup session was assigned.
                                if (supervisorStartup is null)
                                {
                                    throw new InvalidOperationException(
                                        "The authority supervisor startup session is unavailable.");
                                }
                                await supervisorStartup.ArmAndVerifyLivenessAsync(token);
                                supervisorStartup.CommitIndependent();
                            },
                            cancellationToken,
                            async token => await _serviceProvider
                                .GetRequiredService<HybridEdgeBranchAuthorityRenewalService>()
                                .RenewAsync(configuration, token)
                                .ConfigureAwait(false));
                    },
                    cancellationToken => _serviceProvider
                        .GetRequiredService<HybridEdgeBranchAuthorityDomainIntakeLeaseService>()
                        .PrepareForSupervisorActivationAsync(cancellationToken),
                    async cancellationToken =>
                    {
                        // Same null guard and arm-then-commit sequence as the fence recovery
                        // callback.
                        if (supervisorStartup is null)
                        {
                            throw new InvalidOperationException(
                                "The authority supervisor startup session is unavailable.");
                        }
                        await supervisorStartup.ArmAndVerifyLivenessAsync(
                            cancellationToken);
                        supervisorStartup.CommitIndependent();
                    },
                    cancellationToken => HybridEdgeRuntimeStartupGate.VerifyRecoveredDomainIntakeLeaseAsync(
                        token => _serviceProvider
                            .GetRequiredService<HybridEdgeBranchAuthorityStore>()
                            .ReadDomainIntakeRuntimeSnapshotAsync(token),
                        token => _serviceProvider
                            .GetRequiredService<IHybridEdgeBundleClockHighWater>()
                            .GetTrustedUtcNowAsync(token),
                        cancellationToken),
                    async cancellationToken =>
                    {
                        // The intake lease service starts first. Print jobs then get their clock
                        // and cloud-answer hooks before Initialize, and the local host starts
                        // last.
                        await _serviceProvider
                            .GetRequiredService<HybridEdgeBranchAuthorityDomainIntakeLeaseService>()
                            .StartAsync(cancellationToken);
                        var printJobs = _serviceProvider.GetRequiredService<PrintJobService>();
                        var cloudRecovery = _serviceProvider.GetRequiredService<BridgeCloudRecoverySignal>();
                        // Tickets take the cloud-anchored operational clock, and the print pull and
                        // the update feed tell the Bridge when the cloud answers again.
                        var operationalClock = _serviceProvider.GetRequiredService<HybridEdgeLocalOperationalClock>();
                        var simpleTrust = _serviceProvider.GetRequiredService<HybridEdgeSimpleTrustPolicy>();
                        // A factory, so each ticket clock is built on demand from the shared
                        // TimeProvider, the anchored operational clock reading and the current
                        // simple-trust state.
                        printJobs.AttachTicketClock(() => new HybridEdgeCommandJournalClock(
                            _serviceProvider.GetRequiredService<TimeProvider>(), operationalClock.TryReadAnchoredUtcNow, () => simpleTrust.IsActive));
                        // The print pull and the update service raise the same recovery signal.
                        // The local host subscribes to it here, and the writer authority worker
                        // subscribes in the next delegate.
                        printJobs.AttachCloudAnswersAgain(cloudRecovery.Raise);
                        _serviceProvider.GetRequiredService<UpdateService>().CloudAnswersAgain = cloudRecovery.Raise;
                        // Initialize runs only after the ticket clock and the recovery hook are
                        // attached.
                        printJobs.Initialize();
                        // Manual prints a previous run left queued are sent now, not at the next payment.
                        _ = Task.Run(_serviceProvider.GetRequiredService<LocalManualPrintService>().ResumeAsync);
                        var localHost = _serviceProvider.GetRequiredService<LocalNodeHostService>();
                        await localHost.StartAsync(cancellationToken);
                        // The local host subscribes only after it has started, so a signal raised
                        // earlier is not delivered to it.
                        _serviceProvider.GetRequiredService<BridgeCloudRecoverySignal>()
                            .Raised += localHost.OnCloudAnswersAgain;
                    },
                    _ =>
                    {
                        // Starts the background workers synchronously and returns a completed
                        // task; the writer worker is also woken on each cloud recovery signal.
                        var writerAuthorityWorker = _serviceProvider.GetRequiredService<HybridEdgeWriterAuthorityWorker>();
                        writerAuthorityWorker.Start();
                        _serviceProvider.GetRequiredService<BridgeCloudRecoverySignal>()
                            .Raised += writerAuthorityWorker.Wake;
                        _serviceProvider.GetRequiredService<HybridEdgeManagedLanLeaderWorker>().Start();
                        _serviceProvider.GetRequiredService<HybridEdgeBranchReconciliationWorker>().Start();
                        _serviceProvider.GetRequiredService<HybridEdgeCommandDispatchWorker>().Start();
                        _serviceProvider.GetRequiredService<HybridEdgeLocalOrderNumberService>().Start();
                        _serviceProvider.GetRequiredService<HybridEdgeLocalCurrentPaymentDispatchWorkerV1>().Start();
                        _serviceProvider.GetRequiredService<LocalCashDispatchWorker>().Start();
                        _serviceProvider.GetRequiredService<BridgeGuestServiceWorker>().Start();
                        _serviceProvider.GetRequiredService<HybridEdgeAggregateOverlayCanonicalInclusionWorkerV1>().Start();
                        _serviceProvider.GetRequiredService<HybridEdgePosOrderDiscountCanonicalizationWorkerV2>().Start();
                        _serviceProvider.GetRequiredService<HybridEdgeLocalOperationBoundPrintWorkerV1>().Start();
                        _serviceProvider.GetRequiredService<HybridEdgeBridgeOperationMaintenanceService>().Start();
                        _serviceProvider.GetRequiredService<HybridEdgeSettledStockRetirementServiceV1>().Start();
                        _serviceProvider.GetRequiredService<HybridEdgeManagedLanGatewayHost>().Start();
                        _serviceProvider.GetRequiredService<HybridEdgeLocalCurrentStateBootstrapWorkerV1>().Start();
                        _serviceProvider.GetRequiredService<HybridEdgeOfflineUserNodeVerifierSyncWorker>().Start();
                        return Task.CompletedTask;
                    },
                    CancellationToken.None);
            }
            finally
            {
                // Runs whether the guarded startup completed or threw, before any exception
                // reaches the outer handler.
                supervisorStartup?.Dispose();
            }

            // Taken right after the guarded startup finished and before the main window is shown;
            // in service mode it is passed to the downtime measurement.
            var answeringSince = DateTimeOffset.UtcNow;
            var minimizeToTray = _arguments.Contains("--minimized");
            _ui.ShowMain(_serviceProvider, minimizeToTray);
            if (BridgeRuntimeEnvironment.HostMode == BridgeHostMode.WindowsService)
            {
                // Update checks start only in service mode, and only after the full runtime is up;
                // they run in the background and do not delay this method.
                StartServiceUpdateChecks(_serviceProvider, answeringSince);
            }
        }
        catch (Exception exception)
        {
            // Any exception from logging is swallowed, so the UI still reports the startup
            // failure.
            try
            {
                // The container may not exist yet, if the failure came before or during its build,
                // or it may lack a logger factory. Both cases fall back to the environment's own
                // failure log.
                var logger = _serviceProvider?.GetService<ILoggerFactory>()?.CreateLogger(StartupLogCategory);
                if (logger is not null)
                {
                    logger.LogCritical(exception, "Bridge startup failed.");
                }
                else
                {
                    _environment.LogStartupFailureWithoutServices(exception);
                }
            }
            catch
            {
            }

            // E2E runs write the failure through the environment and exit without showing the
            // failure window.
            if (_environment.IsE2E())
            {
                _environment.WriteE2EStartupFailure(exception);
                _ui.Exit(BridgeRuntimeExitReason.StartupFailed);
                return;
            }

            _ui.ShowStartupFailed();
            _ui.Exit(BridgeRuntimeExitReason.StartupFailed);
        }
        finally
        {
            // Also runs on every early return above.
            splash?.Dispose();
        }
    }

    /// <summary>
    /// Produces the recovery callback for both startup preflights. Desktop uses the update
    /// service's own recovery. The service variant starts the update applier with a startup logger
    /// and returns false, ignoring the exception, the token and the applier's result.
    /// </summary>
    private static Func<Exception, CancellationToken, Task<bool>> RecoverWithUpdate(
        UpdateService updateService,
        IServiceProvider serviceProvider)
    {
        if (BridgeRuntimeEnvironment.HostMode == BridgeHostMode.Desktop)
        {
            return updateService.TryApplyStartupRecoveryAsync;
        }

        return (_, _) =>
        {
            BridgeServiceUpdateApplier.TryStartUpdate(
                CreateStartupLogger(serviceProvider));
            return Task.FromResult(false);
        };
    }

    private static void StartServiceUpdateChecks(
        IServiceProvider serviceProvider,
        DateTimeOffset answeringSince)
    {
        // Fire-and-forget: exceptions are caught and logged inside, so none escape the task. The
        // optional downtime measurement runs before the update service is initialized.
        _ = Task.Run(async () =>
        {
            try
            {
                var downtime = serviceProvider.GetService<BridgeUpdateDowntime>();
                if (downtime is not null)
                {
                    await downtime.MeasureAfterStartAsync(
                        BridgeRuntimeVersion.Value,
                        answeringSince).ConfigureAwait(false);
                }
                await serviceProvider
                    .GetRequiredService<UpdateService>()
                    .InitializeAsync()
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                CreateStartupLogger(serviceProvider)
                    .LogError(
                        exception,
                        "The Bridge service could not start its update checks.");
            }
        });
    }

    /// <summary>
    /// Resolves the logger factory on each call and throws if the container has none, unlike the
    /// failure handler, which uses GetService.
    /// </summary>
    private static ILogger CreateStartupLogger(IServiceProvider serviceProvider)
        => serviceProvider.GetRequiredService<ILoggerFactory>()
            .CreateLogger(StartupLogCategory);

    private static async Task PairIsolatedE2EBridgeAsync(
        ServiceProvider serviceProvider,
        BridgeE2EPairingBootstrap bootstrap)
    {
        // The pairing code and API URL come from the E2E bootstrap; an unsuccessful result becomes
        // an exception for the startup failure handler.
        var result = await serviceProvider.GetRequiredService<AuthenticationService>()
            .PairWithCodeAsync(
                bootstrap.PairingCode,
                bootstrap.ApiUrl);
        if (!result.Success)
        {
            throw new InvalidOperationException(
                "The isolated E2E Bridge could not complete its one-time cloud pairing.");
        }
    }

    /// <summary>
    /// Registers the device and sends an immediate heartbeat. When registration returns null it
    /// only logs and returns, so startup continues either way.
    /// </summary>
    private static async Task RegisterBridgeDeviceForStartupAsync(ServiceProvider serviceProvider)
    {
        var deviceMonitor = serviceProvider.GetRequiredService<DeviceMonitorService>();
        if (await deviceMonitor.RegisterDeviceAsync() is null)
        {
            var configuration = serviceProvider.GetRequiredService<ConfigurationService>();
            var authentication = serviceProvider.GetRequiredService<AuthenticationService>();
            var logger = CreateStartupLogger(serviceProvider);

            // With no stored session and authentication required, pairing is needed; otherwise the
            // warning reports a degraded start with background retries.
            if (!configuration.HasStoredDeviceSession() && authentication.IsAuthenticationRequired)
            {
                logger.LogWarning(
                    "Bridge registration requires pairing; keeping the pairing window available.");
                return;
            }

            logger.LogWarning(
                "The paired Bridge could not register its cloud device yet; starting degraded and retrying in the background.");
            return;
        }

        // The heartbeat is sent only after a successful registration.
        await deviceMonitor.SendHeartbeatNowAsync();
    }

    /// <summary>
    /// Shows the main window without the full runtime and arranges a single restart into it once
    /// the device monitor reports the cloud registration.
    /// </summary>
    private void StartDegradedUntilCloudRegistration(bool minimizeToTray)
    {
        var serviceProvider = _serviceProvider
            ?? throw new InvalidOperationException("Bridge services are unavailable.");
        var logger = CreateStartupLogger(serviceProvider);
        logger.LogWarning(
            "Bridge started without its cloud device registration; the heartbeat retries it and the Bridge restarts once Cloud accepts it.");

        var deviceMonitor = serviceProvider.GetRequiredService<DeviceMonitorService>();
        // Local flag captured by the handler; Interlocked.Exchange lets only the first
        // registration event post a restart, even if the event fires again or on several threads.
        var restartRequested = 0;
        deviceMonitor.CloudDeviceRegistered += (_, _) =>
        {
            if (Interlocked.Exchange(ref restartRequested, 1) != 0)
            {
                return;
            }

            // The restart is posted to the UI, and any failure there is logged, leaving the
            // degraded runtime running.
            _ui.Post(() =>
            {
                try
                {
                    logger.LogInformation(
                        "Bridge cloud device registration completed after a degraded start; restarting into the full runtime.");
                    _ui.RestartIntoFullRuntime(serviceProvider);
                }
                catch (Exception exception)
                {
                    logger.LogError(
                        exception,
                        "The Bridge could not restart after its deferred cloud registration; it continues degraded until the next start.");
                }
            });
        };

        // The handler is attached before the window is shown.
        _ui.ShowMain(serviceProvider, minimizeToTray);
    }

    /// <summary>
    /// Runs inside the first preflight. The identity database comes first, then a pending legacy
    /// discard authorization, then the device database, and finally device registration. Early
    /// returns skip the later steps for this start or hand over to the recovery-only runtime.
    /// </summary>
    private static async Task PrepareIdentityBoundStartupAsync(
        ServiceProvider serviceProvider,
        bool registerIsolatedE2EBridge)
    {
        // Create the current identity's database before the device database and
        // cloud registration.
        await serviceProvider
            .GetRequiredService<LocalNodeIdentityDatabaseService>().InitializeAsync();
        var discardService = serviceProvider
            .GetRequiredService<HybridEdgeLegacyOperationDiscardService>();
        // A true result means an incomplete authorization is still pending, so the device database
        // and registration are skipped for this start.
        if (await discardService.ResumeIncompleteAuthorizationOnStartupAsync().ConfigureAwait(false))
        {
            // An incomplete authorization remains pending; stop this pass here.
            return;
        }

        // A discard-required failure from the device database marks the runtime recovery-only and
        // returns normally, so RunStartupAsync takes the recovery-only branch instead of failing.
        try { await serviceProvider.GetRequiredService<LocalNodeDatabaseService>().InitializeAsync(); }
        catch (HybridEdgeLegacyOperationDiscardRequiredException) { serviceProvider.GetRequiredService<HybridEdgePreActivationRecoveryState>().Require(); return; }

        var configuration = serviceProvider.GetRequiredService<ConfigurationService>().GetConfiguration();
        // Registration runs when this is an E2E run with a bootstrap or when no DeviceId is stored
        // yet; otherwise the stored device is kept without registering.
        if (registerIsolatedE2EBridge || configuration.DeviceId is null)
        {
            await RegisterBridgeDeviceForStartupAsync(serviceProvider);
        }
    }
}
