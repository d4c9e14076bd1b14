/*
 * Answers requests from tray clients over a control pipe and pushes events back to them for the
 * background print service. Start runs a listener loop that retries until a pipe server starts.
 * AttachServices publishes the runtime's service provider, and from then on HandleAsync can send
 * requests to the status, printing, pairing, update and handover logic. Starting and stopping the
 * workers is serialized by a one-slot semaphore and tracked in _workersRunning. Print-job and
 * authentication events update counters and reach trays through Broadcast. Any action that ends
 * the service goes through EndSoon, which fires once and calls the host's end callback after a
 * short delay.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Principal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The Bridge service's answers to its trays: what the background service is doing, which jobs it
/// prints, and the actions an administrator may take from a tray.
/// </summary>
/// <remarks>
/// <para>
/// The pipe serves while the host is starting and while it is ending. Requests that need the
/// runtime are answered once the host has attached its services (<see cref="AttachServices"/>).
/// </para>
/// <para>
/// Actions that stop the runtime never run inline: the request is answered first and the service is
/// ended a moment later, through the host's own shutdown path.
/// </para>
/// </remarks>
internal sealed class BridgeServiceControl : IBridgeControlRequestHandler, IAsyncDisposable
{
    // The fixed production cloud; the one address a pairing may always use. Any other address needs a
    // Development or E2E host (see ResolvePairingApiUrl).
    internal const string ProductionApiUrl = "https://api.pos-cloud.example";

    /// <summary>
    /// Wait between attempts to start the pipe server while another process holds the pipe.
    /// DisposeAsync cuts this wait short by cancelling _stopping.
    /// </summary>
    private static readonly TimeSpan ListenRetryDelay = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Longest time StopRuntimeWork blocks the host's stop. When it runs out, the stop carries on
    /// in the background and the method returns anyway.
    /// </summary>
    private static readonly TimeSpan DisconnectTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Gap between EndSoon and the host's end callback, so the reply envelope can leave the pipe
    /// before the service goes down.
    /// </summary>
    private static readonly TimeSpan EndDelay = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// How long an administrator-requested handoff waits for quiet time to report idle before it
    /// refuses.
    /// </summary>
    private static readonly TimeSpan ManualHandoffIdleWait = TimeSpan.FromSeconds(20);
    /// <summary>
    /// An updates.apply request makes a handoff count as manual for this long. For example, a
    /// handoff 40 minutes after apply is manual; one 65 minutes after is not, unless the
    /// staff-confirmed condition holds.
    /// </summary>
    private static readonly TimeSpan ManualUpdateValidity = TimeSpan.FromHours(1);
    /// <summary>
    /// Upper bound for logs.tail. The requested count is clamped to the range 1 to 500.
    /// </summary>
    private const int MaximumLogLines = 500;
    /// <summary>
    /// Passed on every worker start, including the restart that a reconnect performs.
    /// </summary>
    private const int HeartbeatIntervalSeconds = 15;
    private const int PrintPollingIntervalMilliseconds = 3000;
    /// <summary>
    /// Exit codes wrapped by BridgeServiceExitCode.ServiceSpecific. Restart and pairing reset both
    /// use 10 and update uses 20. What each one means is up to the _requestEnd callback.
    /// </summary>
    private const int RestartExitCode = 10;
    private const int PairingResetExitCode = 10;
    private const int UpdateExitCode = 20;

    /// <summary>
    /// When null, Start does nothing and no pipe is served. _server then stays null, so Broadcast
    /// sends nothing.
    /// </summary>
    private readonly BridgeControlPipeServerOptions? _pipeOptions;
    private readonly ILogger _logger;
    /// <summary>
    /// The host's end callback. EndSoon calls it at most once per instance.
    /// </summary>
    private readonly Action<BridgeServiceExitCode> _requestEnd;
    /// <summary>
    /// Only "Development" or "E2E", trimmed and compared without case, lets pairing use a loopback
    /// address.
    /// </summary>
    private readonly string? _environmentName;
    /// <summary>
    /// Set only when this instance waits for a handover. It supplies the pipe's authorized users
    /// and the layout for prepare and commit. When it is null, both handover requests fail.
    /// </summary>
    private readonly BridgeServiceHandoverTarget? _handover;

    /// <summary>
    /// Cancelled by DisposeAsync, which ends the listener's retry loop.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Printer names seen in received jobs, keyed without case. Only the keys are used; status
    /// reports them sorted.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _usedPrinters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One slot, so a reconnect, a stop after lost authentication and a host shutdown cannot
    /// interleave starting and stopping the heartbeat, polling and realtime connection.
    /// </summary>
    private readonly SemaphoreSlim _runtimeWork = new(1, 1);
    /// <summary>
    /// Reads the last committed handover on first use by status or dismiss, then reuses that result
    /// for this object's lifetime.
    /// </summary>
    private readonly Lazy<BridgeCommittedHandover?> _lastHandover = new(() => BridgeServiceHandoverPackage.ReadLastCommitted(BridgeMachineInstallLayout.Default));

    /// <summary>
    /// Set only after a server has started successfully. Broadcast and DisposeAsync read it with
    /// Volatile.
    /// </summary>
    private BridgeControlPipeServer? _server;
    /// <summary>
    /// The listener task. It completes once a server is served or the loop is cancelled, and
    /// DisposeAsync awaits it.
    /// </summary>
    private Task _listening = Task.CompletedTask;
    /// <summary>
    /// Null until AttachServices runs. Handlers that see null answer "unavailable" or report
    /// default values.
    /// </summary>
    private IServiceProvider? _services;
    /// <summary>
    /// The state string reported to trays. It is volatile because pipe threads and worker threads
    /// read it. This class writes starting, running, degraded, stopping and pairing_required, and
    /// compares it against handover_pending.
    /// </summary>
    private volatile string _state = "starting";
    /// <summary>
    /// True from a worker start that got past the heartbeat and polling until the next stop. Both
    /// are changed only while _runtimeWork is held.
    /// </summary>
    private bool _workersRunning;
    /// <summary>
    /// A 0/1 flag that EndSoon sets with Interlocked.Exchange, so only the first end request is
    /// acted on.
    /// </summary>
    private int _endRequested;
    /// <summary>
    /// UTC ticks of the latest updates.apply request. A value of 0 means none, which makes the age
    /// far larger than an hour, so the handoff is not manual.
    /// </summary>
    private long _manualUpdateRequestedAtTicks;
    /// <summary>
    /// Job counters since this object was created. They are incremented with Interlocked and read
    /// with Volatile for status.
    /// </summary>
    private int _totalJobs;
    private int _succeededJobs;
    private int _failedJobs;
    /// <summary>
    /// A 0/1 guard so DisposeAsync runs once. Broadcast also checks it and stops sending after
    /// disposal.
    /// </summary>
    private int _disposed;

    internal BridgeServiceControl(
        BridgeControlPipeServerOptions? pipeOptions,
        ILogger logger,
        Action<BridgeServiceExitCode> requestEnd,
        string? environmentName = null,
        BridgeServiceHandoverTarget? handover = null)
    {
        _pipeOptions = pipeOptions;
        // Only the logger and the end callback are required; the pipe options, environment and
        // handover target may be null.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _requestEnd = requestEnd ?? throw new ArgumentNullException(nameof(requestEnd));
        _environmentName = environmentName;
        _handover = handover;
    }

    /// <summary>The service's own state; a tray never invents one.</summary>
    public string ServiceState => _state;

    /// <summary>
    /// Starts serving the control pipe. A pipe another instance holds only delays this instance's
    /// listening: the Bridge keeps draining its queue and trays retry.
    /// </summary>
    internal void Start()
    {
        if (_pipeOptions is null)
        {
            return;
        }

        // Runs on the thread pool, so Start returns before the pipe is served. The task ends once
        // a server starts or _stopping is cancelled.
        _listening = Task.Run(() => ListenUntilServedAsync(_pipeOptions, _stopping.Token));
    }

    /// <summary>The runtime's services are alive; requests that read them may be answered.</summary>
    internal void AttachServices(IServiceProvider services)
    {
        // The volatile write publishes the provider to pipe threads reading it in HandleAsync. The
        // font event is hooked here so replaced fonts reach trays, and DisposeAsync unhooks it.
        Volatile.Write(ref _services, services ?? throw new ArgumentNullException(nameof(services)));
        BridgeReceiptFonts.FontReplaced += OnFontReplaced;
    }

    /// <summary>Records the runtime's own state; a change reaches the trays as a status event.</summary>
    internal void SetState(string state)
    {
        // An unchanged state sends no event, so repeated calls with the same value do not flood
        // trays.
        if (_state == state)
        {
            return;
        }

        _state = state;
        // The payload carries only State; other status.changed events carry Connection or
        // Authentication instead.
        Broadcast("status.changed", new { State = state });
    }

    /// <summary>
    /// The service starts its print work after its pipe is already serving: the heartbeat, print
    /// polling and realtime connection.
    /// </summary>
    internal void StartRuntimeWork(IServiceProvider services)
    {
        // Throws on the caller's thread, before any background task starts.
        ArgumentNullException.ThrowIfNull(services);

        // The startup path does not wait for this: the pipe keeps serving and a tray retries, so a
        // slow cloud call cannot hold the service's startup up. A failure is logged where it was
        // seen.
        _ = Task.Run(async () =>
        {
            try
            {
                // subscribe is true only on this first start. ReconnectAsync passes false so the
                // event handlers are not attached a second time.
                await StartWorkersAsync(services, subscribe: true).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // If ConnectAsync throws, the heartbeat and polling have already started and
                // _workersRunning stays true. The state is then never moved to running or
                // degraded.
                _logger.LogError(exception, "The Bridge service could not start its heartbeat, print polling or realtime connection.");
            }
        });
    }

    /// <summary>
    /// The host is about to end: the trays see "stopping" and the workers stop.
    /// </summary>
    internal void StopRuntimeWork()
    {
        // Written directly, without Broadcast, so trays see "stopping" on their next status read.
        // It also makes IsEnding true, which refuses update handoffs.
        _state = "stopping";

        try
        {
            // Wait returns false on timeout without cancelling the stop. A failure inside the stop
            // arrives wrapped in an AggregateException and is logged here.
            StopWorkersAsync(resetPrintSession: false).Wait(DisconnectTimeout);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The Bridge service workers did not stop cleanly.");
        }
    }

    public async Task<BridgeControlEnvelope> HandleAsync(
        BridgeControlCaller caller,
        BridgeControlEnvelope request,
        CancellationToken cancellationToken)
    {
        // Read once per request, so every branch sees the same provider value even if
        // AttachServices runs meanwhile.
        var services = Volatile.Read(ref _services);

        switch (request.Type)
        {
            // Answers before services are attached as well, with the runtime-dependent fields left
            // null or zero.
            case "status.get":
                return request.Success(await ReadStatusAsync(services, cancellationToken).ConfigureAwait(false));
            case "printers.list":
                // Lists printers without the runtime's services, so it also works during startup.
                return request.Success(new BridgeControlPrinterList(BridgePrinterInventory.List()));
            case "logs.tail":
                return request.Success(ReadLogTail(services, request.ReadPayload<BridgeControlLogTailRequest>()));
            case "printers.test":
                return request.Success(PrintTest(services, request.ReadPayload<BridgeControlTestPrintRequest>()));
            case "connection.reconnect":
                return request.Success(await ReconnectAsync(services).ConfigureAwait(false));
            case "warnings.dismiss":
                return request.Success(DismissWarning(caller, request.ReadPayload<BridgeControlWarningDismissRequest>()));
            // The reply is sent before the service ends. If an end was already requested, EndSoon
            // does nothing, the earlier exit code stands and this still answers success.
            case "service.restart":
                _logger.LogInformation("Windows user {UserSid} asked the Bridge service to restart.", caller.User.Value);
                EndSoon(BridgeServiceExitCode.ServiceSpecific(RestartExitCode));
                return request.Success(new BridgeControlActionResult(true, "Bridge hizmeti yeniden başlatılıyor."));
            case "service.stop":
                _logger.LogWarning("Windows administrator {UserSid} stopped the Bridge service.", caller.User.Value);
                EndSoon(BridgeServiceExitCode.Success);
                return request.Success(new BridgeControlActionResult(
                    true,
                    "Bridge hizmeti durduruluyor. Yeniden başlatılana kadar siparişler bu bilgisayardan yazdırılmaz."));
            case "pairing.unpair":
                return await UnpairAsync(caller, request, services).ConfigureAwait(false);
            case "pairing.pair":
                return await PairAsync(caller, request, services).ConfigureAwait(false);
            case "updates.apply":
                _logger.LogInformation("Windows administrator {UserSid} asked the Bridge service to update.", caller.User.Value);
                // Recorded whether or not TryStartUpdate succeeds, so a handoff within the next
                // hour counts as manual either way.
                Volatile.Write(ref _manualUpdateRequestedAtTicks, DateTime.UtcNow.Ticks);
                return BridgeServiceUpdateApplier.TryStartUpdate(_logger)
                    ? request.Success(new BridgeControlActionResult(true, "Güncelleme denetimi başladı. Yeni bir sürüm varsa indirilip hemen uygulanır; süren bir ödeme ya da yazdırma önce biter."))
                    : request.Failure("unavailable", "Güncelleme görevi başlatılamadı. Bridge hizmetini yeniden kurmak gerekebilir.");
            case "updates.handoff":
                return request.Success(await HandOffForUpdateAsync(caller, services).ConfigureAwait(false));
            // Prepare and commit both run synchronously on the pipe thread.
            case "handover.prepare":
                return HandoverPrepare(caller, request);
            case "handover.commit":
                return HandoverCommit(caller, request);
            case "updates.check":
                return await CheckForUpdatesAsync(request, services, cancellationToken).ConfigureAwait(false);
            default:
                return request.Failure("unavailable", "Bridge hizmeti bu işlemi henüz yapamıyor.");
        }
    }

    /// <summary>
    /// Order matters here. The font event is unhooked, then the listener is cancelled and awaited,
    /// and only then is _server read. That way a server started in the listener's last attempt is
    /// disposed too. Workers are stopped by StopRuntimeWork, not here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        BridgeReceiptFonts.FontReplaced -= OnFontReplaced;

        _stopping.Cancel();

        try
        {
            // Cancelling _stopping during the retry delay surfaces as OperationCanceledException,
            // which is expected here. Any other failure from the listener propagates.
            await _listening.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        var server = Volatile.Read(ref _server);

        if (server is not null)
        {
            await server.DisposeAsync().ConfigureAwait(false);
        }

        // Disposed last, after the listener no longer uses its token.
        _stopping.Dispose();
    }

    // A busy pipe keeps its holder; the Bridge service must not end over someone's stale connection.
    // The listener retries until the pipe is free, and the trays retry until it is served.
    private async Task ListenUntilServedAsync(BridgeControlPipeServerOptions options, CancellationToken cancellationToken)
    {
        // Each attempt builds a fresh server, because a server that failed to start is disposed.
        while (!cancellationToken.IsCancellationRequested)
        {
            var server = new BridgeControlPipeServer(
                options,
                this,
                new BridgeControlAuthorizationPolicy(_handover?.Users ?? []),
                _logger);

            try
            {
                // The catch below treats IOException and UnauthorizedAccessException as a held
                // pipe and retries. Any other exception ends the listener task and surfaces when
                // DisposeAsync awaits it.
                server.Start();
                // Published only after Start succeeds, so Broadcast never sends through a server
                // that is not serving.
                Volatile.Write(ref _server, server);

                _logger.LogInformation("The Bridge control pipe {PipeName} is served.", options.PipeName);
                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                await server.DisposeAsync().ConfigureAwait(false);

                _logger.LogWarning(
                    exception,
                    "Another process holds the Bridge control pipe {PipeName}; trays cannot connect until it is free. The Bridge keeps serving.",
                    options.PipeName);

                // A cancellation here throws out of the loop, and DisposeAsync swallows it.
                await Task.Delay(ListenRetryDelay, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    // Subscription happens only on the first start, never on a reconnect.
    private async Task StartWorkersAsync(IServiceProvider services, bool subscribe)
    {
        // Waits without a token, so a start queued behind a stop is never abandoned.
        await _runtimeWork.WaitAsync().ConfigureAwait(false);

        try
        {
            if (subscribe)
            {
                Subscribe(services);
            }

            // The heartbeat and polling start before the realtime connection. _workersRunning is
            // set before ConnectAsync so that a later stop still undoes them if the connect
            // throws.
            services.GetRequiredService<DeviceMonitorService>().StartHeartbeat(HeartbeatIntervalSeconds);
            services.GetRequiredService<PrintJobService>().StartPolling(PrintPollingIntervalMilliseconds);
            _workersRunning = true;

            var notifications = services.GetRequiredService<NotificationService>();
            await notifications.ConnectAsync().ConfigureAwait(false);
            _logger.LogInformation("The Bridge service started its heartbeat and print polling; realtime connection {State}.", notifications.ConnectionState);
        }
        finally
        {
            _runtimeWork.Release();
        }

        // Called after the semaphore is released. The state is degraded when a device session is
        // stored but the configuration has no DeviceId, and running otherwise.
        SetState(IsDegraded(services) ? "degraded" : "running");
    }

    /// <summary>
    /// With resetPrintSession true (unpair, lost authentication), the print session state is reset
    /// instead of calling StopPolling. With false (shutdown, reconnect), polling is stopped.
    /// </summary>
    private async Task StopWorkersAsync(bool resetPrintSession)
    {
        var services = Volatile.Read(ref _services);

        // Before AttachServices there are no workers to stop.
        if (services is null)
        {
            return;
        }

        await _runtimeWork.WaitAsync().ConfigureAwait(false);

        try
        {
            // A second stop, or a stop before any start, returns without touching the services.
            if (!_workersRunning)
            {
                return;
            }

            _workersRunning = false;

            // Uses GetService rather than GetRequiredService, so a missing service is skipped
            // instead of throwing during shutdown.
            services.GetService<DeviceMonitorService>()?.StopHeartbeat();

            if (services.GetService<PrintJobService>() is { } printing)
            {
                if (resetPrintSession)
                {
                    printing.ResetSessionState();
                }
                else
                {
                    printing.StopPolling();
                }
            }

            if (services.GetService<NotificationService>() is { } notifications)
            {
                await notifications.DisconnectAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _runtimeWork.Release();
        }
    }

    /// <summary>
    /// Attaches this object's handlers to the print, notification and authentication events. This
    /// class never detaches them, so it must be called only once; StartWorkersAsync does that
    /// through its subscribe flag.
    /// </summary>
    private void Subscribe(IServiceProvider services)
    {
        var printing = services.GetRequiredService<PrintJobService>();
        printing.JobReceived += OnJobReceived;
        printing.JobCompleted += OnJobCompleted;
        printing.JobFailed += OnJobFailed;
        printing.QueueCapacityWarning += OnQueueCapacityWarning;

        var notifications = services.GetRequiredService<NotificationService>();
        notifications.NotificationReceived += OnNotificationReceived;
        notifications.DetailedConnectionStateChanged += OnRealtimeConnectionChanged;
        services.GetRequiredService<AuthenticationService>().AuthenticationStateChanged += OnAuthenticationStateChanged;
    }

    /// <summary>
    /// Builds the tray status from whatever services resolve. Each optional part falls back to null
    /// or zero when it is missing or fails, so a status always comes back.
    /// </summary>
    private async Task<BridgeControlStatus> ReadStatusAsync(IServiceProvider? services, CancellationToken cancellationToken)
    {
        var configurationService = services?.GetService<ConfigurationService>();
        var configuration = configurationService?.GetConfiguration();
        var authentication = services?.GetService<AuthenticationService>();
        var notifications = services?.GetService<NotificationService>();
        var printing = services?.GetService<PrintJobService>();

        // The monitoring reader is used only once the identity-bound runtime reports Started;
        // otherwise the pending counts stay zero.
        var monitoring = services?.GetService<BridgeIdentityBoundRuntimeState>()?.Started == true
            ? services!.GetService<HybridEdgeBridgeMonitoringReader>()
            : null;
        HybridEdgeBridgeMonitoringV1? readiness = null;
        if (monitoring is not null)
        {
            try
            {
                readiness = await monitoring.ReadAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogDebug(exception, "The Bridge service could not read its pending sync counts for a tray.");
            }
        }

        string? managedLanGatewayStatus = null;
        try
        {
            // Any failure while resolving the LAN gateway text leaves it null instead of failing
            // the status.
            if (services?.GetService<HybridEdgeManagedLanGatewayStatusProvider>() is { } managedGatewayStatuses)
            {
                managedLanGatewayStatus = Views.HybridEdgeManagedLanGatewayStatusText.Resolve(
                    managedGatewayStatuses.GetDecision());
            }
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "The Bridge service could not read its LAN status for a tray.");
        }

        var warnings = new List<BridgeControlWarning>();

        // Adds one warning for each receipt font that was replaced.
        foreach (var font in BridgeReceiptFonts.ReplacedFonts)
        {
            warnings.Add(new BridgeControlWarning(
                "font_not_installed_for_all_users",
                $"Fiş yazı tipi \"{font}\" bu bilgisayarın tüm kullanıcıları için kurulu değil; fişler Consolas ile yazdırılıyor. Yazı tipini sağ tıklayıp \"Tüm kullanıcılar için yükle\" ile kurun."));
        }

        if (configurationService?.GetUnreadableConfigurationNotice() is not null)
        {
            warnings.Add(new BridgeControlWarning(
                "configuration_unreadable_preserved",
                "Önceki eşleştirme okunamadı; ayar dosyası korunuyor. Bridge'i yeniden eşleştirin."));
        }

        // A switch that left something behind stays a warning until an administrator has seen it.
        if (_lastHandover.Value is { } lastHandover
            && lastHandover.Manifest?.LeftForReview is { Count: > 0 } lastLeft
            && !lastHandover.ReviewSeen)
        {
            warnings.Add(new BridgeControlWarning(
                "handover_records_left_for_review",
                $"{lastLeft.Count} kayıt eski masaüstü Bridge'de incelemede kaldı",
                Dismissible: true));
        }

        // The Bridge is paired when a device session is stored and its authentication does not ask
        // for a new pairing.
        var paired = configurationService?.HasStoredDeviceSession() == true
            && authentication?.IsAuthenticationRequired != true;

        // Workers are reported as running only when a print service resolves and _workersRunning
        // is set. Used printers are sorted by current culture without case.
        return new BridgeControlStatus(
            _state,
            BridgeRuntimeVersion.Value,
            paired,
            configuration?.BusinessId,
            configuration?.BusinessName,
            configuration?.DeviceId?.ToString(),
            configuration?.LocalNode.NodeId,
            CloudConnection(authentication, notifications),
            printing is not null && _workersRunning,
            managedLanGatewayStatus,
            readiness?.PendingSyncCount ?? 0,
            readiness?.NeedsReviewCount ?? 0,
            new BridgeControlJobCounters(
                Volatile.Read(ref _totalJobs),
                Volatile.Read(ref _succeededJobs),
                Volatile.Read(ref _failedJobs)),
            ReadUpdateStatus(services),
            warnings,
            DateTimeOffset.UtcNow,
            _usedPrinters.Keys.Order(StringComparer.CurrentCultureIgnoreCase).ToArray(),
            BridgePrinterInventory.DefaultPrinterName(),
            configurationService?.GetLogsPath());
    }

    /// <summary>
    /// Falls back to an "idle" status with the running version when the update service is missing
    /// or throws anything other than OutOfMemoryException.
    /// </summary>
    private BridgeControlUpdateStatus ReadUpdateStatus(IServiceProvider? services)
    {
        try
        {
            if (services?.GetService<UpdateService>() is { } updates)
            {
                return updates.ReadControlStatus();
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _logger.LogDebug(exception, "The Bridge service could not read its update status for a tray.");
        }

        return new BridgeControlUpdateStatus(BridgeRuntimeVersion.Value, null, "idle");
    }

    /// <summary>
    /// Fails as unavailable when no update service resolves. Exceptions from CheckNowAsync
    /// propagate to HandleAsync's caller.
    /// </summary>
    private static async Task<BridgeControlEnvelope> CheckForUpdatesAsync(
        BridgeControlEnvelope request,
        IServiceProvider? services,
        CancellationToken cancellationToken)
    {
        if (services?.GetService<UpdateService>() is not { } updates)
        {
            return request.Failure("unavailable", "Bridge hizmeti henüz hazır değil; biraz sonra yeniden deneyin.");
        }

        return request.Success(await updates.CheckNowAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Reports offline when there is no authentication service or its state is AuthRequired or
    /// RevokedDevice. Otherwise the realtime state is mapped: Throttled counts as connecting and
    /// HeartbeatLost as connected. Any unlisted state, or no notification service, is offline.
    /// </summary>
    private static string CloudConnection(AuthenticationService? authentication, NotificationService? notifications)
    {
        if (authentication is null or { CurrentState: BridgeAuthenticationState.AuthRequired or BridgeAuthenticationState.RevokedDevice })
        {
            return "offline";
        }

        return notifications?.ConnectionState switch
        {
            SignalRConnectionState.Connecting or SignalRConnectionState.Reconnecting or SignalRConnectionState.Throttled => "connecting",
            SignalRConnectionState.Connected or SignalRConnectionState.HeartbeatLost => "connected",
            _ => "offline"
        };
    }

    /// <summary>
    /// True only when a device session is stored but the configuration carries no DeviceId. Without
    /// a configuration service it is false.
    /// </summary>
    private static bool IsDegraded(IServiceProvider services)
    {
        var configurationService = services.GetService<ConfigurationService>();

        return configurationService?.HasStoredDeviceSession() == true
            && configurationService.GetConfiguration().DeviceId is null;
    }

    private static BridgeControlLogTail ReadLogTail(IServiceProvider? services, BridgeControlLogTailRequest request)
    {
        var logging = services?.GetService<LoggingService>();

        if (logging is null)
        {
            return new BridgeControlLogTail([]);
        }

        // For example, a request for 0 lines reads 1 and a request for 10000 reads 500. The text
        // is then split on Environment.NewLine.
        var lines = Math.Clamp(request.Lines, 1, MaximumLogLines);
        return new BridgeControlLogTail(logging.GetLatestLogs(lines).Split(Environment.NewLine));
    }

    /// <summary>
    /// The requested printer name is trimmed; a blank name falls back to the default printer. With
    /// no default the call fails. Any print exception is logged and turned into a failure reply,
    /// never thrown.
    /// </summary>
    private BridgeControlActionResult PrintTest(IServiceProvider? services, BridgeControlTestPrintRequest request)
    {
        var transport = services?.GetService<EscPos.IRawPrintTransport>();

        if (transport is null)
        {
            return new BridgeControlActionResult(false, "Bridge hizmeti henüz hazır değil; biraz sonra yeniden deneyin.");
        }

        var printerName = string.IsNullOrWhiteSpace(request.PrinterName)
            ? BridgePrinterInventory.DefaultPrinterName()
            : request.PrinterName.Trim();

        if (printerName is null)
        {
            return new BridgeControlActionResult(false, "Bridge hizmetinin varsayılan yazıcısı yok. Yazıcılar listesinden bir yazıcı seçin.");
        }

        try
        {
            // services is non-null here because the transport was resolved from it.
            transport.PrintRaw(printerName, BridgeTestTicketV1.Build(services!, printerName), "TEST");
            return new BridgeControlActionResult(true, "Test çıktısı gönderildi: " + printerName);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "A test print requested from a tray failed.");
            return new BridgeControlActionResult(false, "Test çıktısı \"" + printerName + "\" yazıcısına gönderilemedi. Bridge hizmeti bu yazıcıyı görüyor mu, kağıt ve bağlantı yerinde mi, kontrol edin.");
        }
    }

    /// <summary>
    /// Refuses unless workers run and authentication neither needs pairing nor is paused. It then
    /// stops the workers without resetting the print session, waits one second and starts them
    /// again without resubscribing. Exceptions from the start propagate.
    /// </summary>
    private async Task<BridgeControlActionResult> ReconnectAsync(IServiceProvider? services)
    {
        var authentication = services?.GetService<AuthenticationService>();

        if (services is null || authentication is null || !_workersRunning)
        {
            return new BridgeControlActionResult(false, "Bridge hizmeti henüz çalışmıyor; yeniden bağlanacak bir oturum yok.");
        }

        if (authentication.IsAuthenticationRequired)
        {
            return new BridgeControlActionResult(false, "Bridge eşleştirmesi gerekli.");
        }

        if (authentication.ShouldPauseAuthenticatedWork(out _, out var pauseReason))
        {
            // Passes on the pause reason reported by authentication, with a generic text when it
            // gives none.
            return new BridgeControlActionResult(false, pauseReason ?? "Oturum geçici olarak beklemede.");
        }

        await StopWorkersAsync(resetPrintSession: false).ConfigureAwait(false);
        await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
        await StartWorkersAsync(services, subscribe: false).ConfigureAwait(false);

        return new BridgeControlActionResult(true, "Yeniden bağlanıldı.");
    }

    /// <summary>
    /// Logout comes first. Only when it succeeds are the workers stopped with a print-session
    /// reset, and the service is ended with the pairing-reset code.
    /// </summary>
    private async Task<BridgeControlEnvelope> UnpairAsync(BridgeControlCaller caller, BridgeControlEnvelope request, IServiceProvider? services)
    {
        var authentication = services?.GetService<AuthenticationService>();

        if (authentication is null)
        {
            return request.Failure("unavailable", "Bridge hizmeti henüz hazır değil; biraz sonra yeniden deneyin.");
        }

        // Pending business mutations are cloud half-states: unpairing would strand them without the
        // device token that owns them. The service's own sign-out refuses while they are not sent —
        // retrying from the tray is then the administrator's call.
        if (!await authentication.LogoutAsync(CancellationToken.None).ConfigureAwait(false))
        {
            return request.Failure(
                "unavailable",
                "Bekleyen yerel işlemler henüz buluta gönderilmedi; eşleştirme kaldırılmadı. İnternet bağlantısını kontrol edin, işlemler gönderilince yeniden deneyin.");
        }

        _logger.LogWarning("Windows administrator {UserSid} unpaired the Bridge service.", caller.User.Value);

        await StopWorkersAsync(resetPrintSession: true).ConfigureAwait(false);
        EndSoon(BridgeServiceExitCode.ServiceSpecific(PairingResetExitCode));

        return request.Success(new BridgeControlActionResult(
            true,
            "Bridge eşleştirmesi kaldırıldı. Hizmet yeniden başlıyor ve yeni bir eşleştirme kodu bekleyecek."));
    }

    private async Task<BridgeControlEnvelope> PairAsync(BridgeControlCaller caller, BridgeControlEnvelope request, IServiceProvider? services)
    {
        var pairRequest = request.ReadPayload<BridgeControlPairRequest>();
        var configurationService = services?.GetService<ConfigurationService>();
        var authentication = services?.GetService<AuthenticationService>();

        if (configurationService is null || authentication is null)
        {
            return request.Failure("unavailable", "Bridge hizmeti henüz hazır değil; biraz sonra yeniden deneyin.");
        }

        // Refuses while a stored session exists and authentication does not ask for a new pairing,
        // the same test status uses for "paired".
        if (configurationService.HasStoredDeviceSession() && !authentication.IsAuthenticationRequired)
        {
            return request.Failure("forbidden", "Bridge zaten eşleştirilmiş. Başka bir işletmeye bağlamak için önce yönetici olarak eşleştirmeyi kaldırın.");
        }

        var apiUrl = ResolvePairingApiUrl(pairRequest.ApiUrl, _environmentName);

        if (apiUrl is null)
        {
            return request.Failure("bad_request", "Bu ortam adresiyle eşleştirme yapılamaz.");
        }

        if (string.IsNullOrWhiteSpace(pairRequest.PairingCode))
        {
            return request.Failure("bad_request", "Yazıcı yönetiminde oluşturulan eşleştirme kodunu girin.");
        }

        // The code is trimmed before use. Checks run in order: URL first, then code, so a bad URL
        // with an empty code reports the URL.
        var result = await authentication.PairWithCodeAsync(pairRequest.PairingCode.Trim(), apiUrl).ConfigureAwait(false);

        if (!result.Success)
        {
            return request.Failure("bad_request", result.ErrorMessage ?? "Eşleştirme başarısız.");
        }

        _logger.LogInformation("Windows user {UserSid} paired the Bridge service with business {BusinessId}.", caller.User.Value, result.BusinessId);
        // A successful pairing restarts the service through the pairing-reset exit code instead of
        // starting workers in place.
        EndSoon(BridgeServiceExitCode.ServiceSpecific(PairingResetExitCode));

        return request.Success(new BridgeControlActionResult(true, "Bridge eşleştirildi. Hizmet yeniden başlıyor."));
    }

    // The one address a tray may ask the service to pair against: production, unless this host is a
    // deliberate Development or E2E instance — its own loopback API, and nothing else. Pairing at a
    // wrong address would strand the machine in a state only its own administrator could get it
    // out of.
    internal static string? ResolvePairingApiUrl(string? requested, string? environmentName)
    {
        // A blank request, or one that matches production apart from case, surrounding spaces or
        // trailing slashes, resolves to the production address.
        if (string.IsNullOrWhiteSpace(requested)
            || string.Equals(requested.Trim().TrimEnd('/'), ProductionApiUrl, StringComparison.OrdinalIgnoreCase))
        {
            return ProductionApiUrl;
        }

        var environment = environmentName?.Trim();
        var nonProduction = string.Equals(environment, "Development", StringComparison.OrdinalIgnoreCase)
            || string.Equals(environment, "E2E", StringComparison.OrdinalIgnoreCase);

        if (!nonProduction
            || !Uri.TryCreate(requested.Trim(), UriKind.Absolute, out var uri)
            || !uri.IsLoopback
            || !string.IsNullOrEmpty(uri.UserInfo)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return null;
        }

        // GetLeftPart with Authority keeps only the scheme, host and port and drops any path or
        // query.
        return uri.GetLeftPart(UriPartial.Authority);
    }

    private BridgeControlEnvelope HandoverPrepare(BridgeControlCaller caller, BridgeControlEnvelope request)
    {
        var command = request.ReadPayload<BridgeControlHandoverRequest>();

        // A service that is not the one waiting for this handover confirms nothing.
        if (_handover is null || _state != "handover_pending")
        {
            return request.Failure("unavailable", "Bridge hizmeti bir devir beklemiyor.");
        }

        var result = BridgeServiceHandoverPackage.Prepare(_handover.Layout, command.HandoverId);

        _logger.LogInformation(
            "Handover {HandoverId} prepared for Windows user {UserSid}: ready {Ready}.",
            command.HandoverId, caller.User.Value, result.Ready);

        return request.Success(result);
    }

    private BridgeControlEnvelope HandoverCommit(BridgeControlCaller caller, BridgeControlEnvelope request)
    {
        var command = request.ReadPayload<BridgeControlHandoverRequest>();

        if (_handover is null || _state != "handover_pending")
        {
            return request.Failure("unavailable", "Bridge hizmeti bir devir beklemiyor.");
        }

        try
        {
            var manifest = BridgeServiceHandoverPackage.Commit(_handover.Layout, command.HandoverId);
            // The install is marked committed only after the package commit returns without
            // throwing.
            BridgeMachineInstall.MarkCommitted();

            _logger.LogWarning(
                "Handover {HandoverId} committed by Windows user {UserSid}: the service is now business {BusinessId}'s Bridge device {DeviceId}, node {NodeId}; it starts again.",
                manifest.HandoverId, caller.User.Value, manifest.BusinessId, manifest.DeviceId, manifest.NodeId);

            // Written directly, with no status event; the process ends shortly after through
            // EndSoon.
            _state = "starting";

            // The answer leaves first; the service ends a moment later and starts again.
            EndSoon(BridgeServiceExitCode.ServiceSpecific(PairingResetExitCode));

            return request.Success(new BridgeControlHandoverResult(
                true, null, manifest.BusinessId, manifest.DeviceId, manifest.NodeId));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException
            or System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException or System.Security.SecurityException
            or InvalidOperationException)
        {
            _logger.LogError(exception, "Handover {HandoverId} could not be committed.", command.HandoverId);

            return request.Failure("unavailable", "Devir tamamlanamadı: " + exception.Message);
        }
    }

    private async Task<BridgeControlActionResult> HandOffForUpdateAsync(BridgeControlCaller caller, IServiceProvider? services)
    {
        // Refused when an end was already requested or the host is stopping.
        if (IsEnding)
        {
            return new BridgeControlActionResult(false, "Bridge hizmeti zaten duruyor ya da yeniden başlıyor.");
        }

        // First a release the service already downloaded at its start: going down hands it over.
        if (services?.GetService<BridgeServiceBootUpdate>()?.TryAcceptHandoff() == true)
        {
            _logger.LogWarning("The Bridge service stops at its start for the release downloaded before, as {UserSid} asked.", caller.User.Value);

            EndSoon(BridgeServiceExitCode.ServiceSpecific(UpdateExitCode));
            return new BridgeControlActionResult(true, "Bridge hizmeti güncelleme için duruyor.");
        }

        var updates = services?.GetService<UpdateService>();

        // An administrator asking for an update now outranks the quiet-time rules: it waits only for
        // the work that is running this moment.
        var manual = DateTime.UtcNow.Ticks - Volatile.Read(ref _manualUpdateRequestedAtTicks) < ManualUpdateValidity.Ticks
            || ((updates?.IsStaffConfirmedUpdateWaiting ?? false) && updates.CanStaffApplyUpdateNow);

        // Without a quiet-time service, both the waiting and the draining are skipped and the
        // service goes straight to ending.
        if (services?.GetService<BridgeUpdateQuietTime>() is { } quietTime)
        {
            if (manual)
            {
                // A manual handoff waits at most 20 seconds for the work running right now to
                // finish.
                if (!await quietTime.WaitForIdleAsync(ManualHandoffIdleWait).ConfigureAwait(false))
                {
                    return new BridgeControlActionResult(false, "Bridge bir ödemeyi ya da yazdırmayı bitiriyor; güncelleme ardından uygulanır.");
                }
            }
            else
            {
                // An automatic handoff asks the update service for the install moment; with no
                // update service the decision is to wait. A refusal schedules a retry in quiet
                // time.
                var install = updates is null
                    ? BridgeUpdateInstallDecision.Wait("update_service_unavailable")
                    : await updates.DecideInstallMomentAsync(quietTime, "handoff").ConfigureAwait(false);

                if (!install.Install)
                {
                    updates?.RetryServiceUpdateInQuietTime();
                    return new BridgeControlActionResult(false, $"Güncelleme uygun bir anı bekliyor ({install.Reason}).");
                }
            }

            // A false result means new work began while draining; the update is rescheduled and
            // the service keeps running.
            if (!await quietTime.DrainForUpdateAsync().ConfigureAwait(false))
            {
                _logger.LogInformation("Work began as the Bridge was about to stop for its update; the update waits for the next suitable moment.");
                updates?.RetryServiceUpdateInQuietTime();
                return new BridgeControlActionResult(false, "Bridge bir işi bitiriyor; güncelleme ardından uygulanır.");
            }
        }

        // Checked again because the awaits above leave time for another request to end the
        // service.
        if (IsEnding)
        {
            return new BridgeControlActionResult(false, "Bridge hizmeti zaten duruyor ya da yeniden başlıyor.");
        }

        if (manual)
        {
            _logger.LogWarning("Nothing runs now; the service stops for the update an administrator asked for, on request of {UserSid}.", caller.User.Value);
        }
        else
        {
            // Only the automatic path records the install of the pending version.
            updates?.NoteAutomaticInstall(updates.PendingUpdateVersion);

            _logger.LogWarning("The Bridge is ready; the service stops for its update, as {UserSid} asked.", caller.User.Value);
        }

        if (services?.GetService<BridgeUpdateDowntime>() is { } downtime)
        {
            // The stop is recorded before the end is requested.
            await downtime.RecordStopAsync(BridgeRuntimeVersion.Value).ConfigureAwait(false);
        }

        EndSoon(BridgeServiceExitCode.ServiceSpecific(UpdateExitCode));
        return new BridgeControlActionResult(true, "Bridge hizmeti güncelleme için duruyor.");
    }

    private BridgeControlActionResult DismissWarning(BridgeControlCaller caller, BridgeControlWarningDismissRequest dismiss)
    {
        // Only the handover review warning can be dismissed, and only when a last committed
        // handover exists. The caller's identity is stored with the seen mark.
        if (dismiss.Code != "handover_records_left_for_review" || _lastHandover.Value is not { } lastHandover)
        {
            return new BridgeControlActionResult(false, "Bu uyarı kapatılamaz.");
        }

        try
        {
            BridgeServiceHandoverPackage.MarkReviewSeen(lastHandover, caller.User);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "The Bridge service could not record that the review line was seen.");
            return new BridgeControlActionResult(false, "Uyarı kapatılamadı; biraz sonra yeniden deneyin.");
        }

        _logger.LogInformation(
            "Windows user {UserSid} saw what the switch left for review in the old desktop Bridge.",
            caller.User.Value);

        return new BridgeControlActionResult(
            true,
            "Uyarı kapatıldı. Kayıtların listesi eski Bridge klasöründeki MIGRATED-TO-SERVICE.json dosyasında duruyor.");
    }

    /// <summary>
    /// True once EndSoon has fired or StopRuntimeWork has set the stopping state.
    /// </summary>
    private bool IsEnding => Volatile.Read(ref _endRequested) != 0 || _state == "stopping";

    private void EndSoon(BridgeServiceExitCode exitCode)
    {
        // The first call wins. Later calls do nothing whatever exit code they carry.
        if (Interlocked.Exchange(ref _endRequested, 1) != 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            // The delay lets the caller send its reply before the host begins to end the service.
            await Task.Delay(EndDelay).ConfigureAwait(false);
            _requestEnd(exitCode);
        });
    }

    // Events leave the worker threads; a slow or absent subscriber must never reach the print loop,
    // so each send is handed off and its failure logged where it happened.
    private void OnJobReceived(object? sender, PrintJobEventArgs e)
    {
        // The total counts every receipt; the completed and failed handlers keep their own
        // counters.
        Interlocked.Increment(ref _totalJobs);

        // The target name is trimmed before it is recorded. A blank target is neither recorded nor
        // sent; the event carries null.
        var target = string.IsNullOrWhiteSpace(e.Job?.TargetPrinterName)
            ? null
            : e.Job.TargetPrinterName.Trim();

        if (target is not null)
        {
            _usedPrinters.TryAdd(target, 0);
        }

        Broadcast("printjob.changed", new BridgeControlPrintJobEvent(JobId(e), State: "received", target, Message: null));
    }

    private void OnJobCompleted(object? sender, PrintJobEventArgs e)
    {
        Interlocked.Increment(ref _succeededJobs);
        // The completed and failed events carry the job's target name untrimmed.
        Broadcast("printjob.changed", new BridgeControlPrintJobEvent(JobId(e), "completed", e.Job?.TargetPrinterName, null));
    }

    private void OnJobFailed(object? sender, PrintJobEventArgs e)
    {
        Interlocked.Increment(ref _failedJobs);
        Broadcast("printjob.changed", new BridgeControlPrintJobEvent(JobId(e), "failed", e.Job?.TargetPrinterName, e.ErrorMessage));
    }

    private void OnQueueCapacityWarning(object? sender, QueueCapacityEventArgs e)
    {
        // Queue capacity warnings always reach trays with warning severity.
        Notify("warning", "Yazdırma kuyruğu uyarısı", e.Message);
    }

    private void OnNotificationReceived(object? sender, NotificationEventArgs e)
    {
        // System messages are sent as warnings; all others as info.
        Notify(e.IsSystemMessage ? "warning" : "info", e.Title, e.Message);
    }

    private void OnRealtimeConnectionChanged(object? sender, SignalRConnectionState state)
    {
        // The payload holds only the Connection field, as the state enum's name.
        Broadcast("status.changed", new { Connection = state.ToString() });
    }

    // Losing authentication: the background service stops its own device-bound work and waits for
    // a new pairing code instead of sitting paired but unable to heartbeat or claim print jobs.
    private void OnAuthenticationStateChanged(object? sender, AuthenticationStateChangedEventArgs e)
    {
        // Every state other than AuthRequired is only passed on to trays as its name.
        if (e.State != BridgeAuthenticationState.AuthRequired)
        {
            Broadcast("status.changed", new { Authentication = e.State.ToString() });
            return;
        }

        var message = string.IsNullOrWhiteSpace(e.Message)
            ? "Bridge oturumu sona erdi. Bridge'i yeniden eşleştirin."
            : e.Message;

        _logger.LogWarning("The Bridge service lost its pairing; it waits for a new pairing code from a tray.");

        // Runs on the thread pool so the thread raising the event is not blocked. The state still
        // moves to pairing_required, and trays are notified, even if stopping failed.
        _ = Task.Run(async () =>
        {
            try
            {
                await StopWorkersAsync(resetPrintSession: true).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "The Bridge service could not stop its device-bound work after losing its pairing.");
            }

            SetState("pairing_required");

            Notify("error", "Bridge eşleştirmesi gerekli", message);
        });
    }

    private void OnFontReplaced(string font)
    {
        // Logs the replacement and notifies trays. Status also lists every replaced font through
        // ReplacedFonts.
        _logger.LogWarning(
            "Receipt font {Font} is not installed for all users; the Bridge service prints with {Fallback}.",
            font,
            "Consolas");

        Notify(
            "warning",
            "Fiş yazı tipi bulunamadı",
            $"\"{font}\" yazı tipi bu bilgisayarın tüm kullanıcıları için kurulu değil; fişler Consolas ile yazdırılıyor.");
    }

    private void Notify(string severity, string title, string message)
    {
        Broadcast("notification", new BridgeControlNotificationEvent(severity, title, message));
    }

    private void Broadcast(string type, object? payload)
    {
        var server = Volatile.Read(ref _server);

        // Sends nothing before a server is served or after disposal.
        if (server is null || Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // Each send runs on its own task, so events carry no ordering guarantee between them. A
        // failed send is logged at debug level only.
        _ = Task.Run(async () =>
        {
            try
            {
                await server.BroadcastAsync(type, payload, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogDebug(exception, "A Bridge control event {Type} could not be sent.", type);
            }
        });
    }

    private static string JobId(PrintJobEventArgs e)
        => e.Job?.Id.ToString(CultureInfo.InvariantCulture) ?? "unknown";
}
