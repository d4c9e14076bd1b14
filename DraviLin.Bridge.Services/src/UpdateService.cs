using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Velopack;

namespace DraviLin.Bridge.Services
{
    public class UpdateService : IDisposable, IBridgeWaitingUpdate
    {
        /// <summary>
        /// Both the automatic check loop and the quiet-time loop start only when Velopack reports
        /// an installed app; see StartAutomaticChecks.
        /// </summary>
        private static readonly TimeSpan AutomaticCheckInterval = TimeSpan.FromMinutes(5);
        internal static readonly TimeSpan UpdateCheckDeadline = TimeSpan.FromMinutes(2);
        internal static readonly TimeSpan UpdateDownloadDeadline = TimeSpan.FromMinutes(45);
        internal static readonly TimeSpan StagedReleaseFeedLimit = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan ManualCheckDeadline = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan QuietTimeCheckInterval = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan QuietTimePrintDrainTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan InitialUpdateCheckTimeout = TimeSpan.FromSeconds(8);
        private static readonly TimeSpan StartupRetryInterval = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan StartupRetryAttemptTimeout = TimeSpan.FromSeconds(30);
        internal static readonly TimeSpan StartupRecoveryTimeout = TimeSpan.FromMinutes(10);
        internal static readonly TimeSpan MinimumAutomaticInstallSpacing = TimeSpan.FromHours(2);
        /// <summary>
        /// With StartupRetryInterval of one minute, 14 attempts keep retrying a failed startup
        /// check for about 14 minutes before the loop gives up.
        /// </summary>
        private const int StartupRetryAttempts = 14;

        private readonly ILogger<UpdateService> _logger;
        private readonly ConfigurationService _configService;
        private readonly IBridgeUpdateQuiescenceService _updateQuiescenceService;
        private readonly BridgeStartupUpdateReleasePolicy _startupRecoveryReleasePolicy;
        private readonly BridgeUpdateQuietTime? _quietTime;
        private readonly IBridgeUpdateApplier? _updateApplier;
        private readonly string _updateUrl;
        private readonly Func<UpdateManager>? _updateManagerFactory;
        private readonly TimeProvider _time;
        private readonly BridgeUpdateInstallClock _installClock;
        private readonly BridgeCloudOutageLog _feedOutage;
        private readonly CancellationTokenSource _automaticCheckCancellation = new();
        private readonly BridgeUpdateNotificationGate _notificationGate = new();
        private readonly object _updateManagerLock = new();
        private readonly object _waitingUpdateLock = new();
        private int _isCheckingForUpdates;
        private int _disposed;
        private int _startupRecoveryAttempted;
        private Task? _automaticCheckTask;
        private UpdateManager? _updateManager;
        private UpdateInfo? _pendingUpdateInfo;
        private Task? _downloadTask;
        private string? _downloadVersion;
        private readonly BridgeUpdateAttempts _updateAttempts;
        private string? _withdrawnVersion;
        private int _lastCheckFailed;
        private int _checkFinishedOnce;
        private int _failedCheckRetryRunning;
        private long _lastCheckedAtTicks;
        internal const string HandoffOrigin = "handoff";
        internal const string InstallingMessage = "Bridge güncelleniyor; siparişler buluttan devam ediyor.";
        internal const string CloudUnreachableMessage = "Bridge şu an internete bağlanamıyor. Kurulum sırasında siparişler buluttan devam edemeyeceği için güncelleme şimdi kurulmuyor; bağlantı gelince kendiliğinden kurulur.";
        private static readonly TimeSpan WaitingUpdateReadInterval = TimeSpan.FromSeconds(30);
        private long _waitingUpdateReadAtTicks;
        private string? _waitingUpdateVersion;
        private string? _admissionCheckedVersion;
        private bool _admissionCheckedResult;
        internal static readonly TimeSpan StaffConfirmationValidity = TimeSpan.FromMinutes(20);
        private static readonly TimeSpan StaffConfirmationIdleLimit = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan StaffConfirmationIdleStep = TimeSpan.FromSeconds(30);
        private string? _staffConfirmedVersion;
        private long _staffConfirmedAtTicks;
        private int _staffApplyRunning;
        private int _waitingUpdateRefreshRunning;
        internal Action? CloudAnswersAgain
        {
            get => _feedOutage.AnswersAgain;
            set => _feedOutage.AnswersAgain = value;
        }

        public UpdateService(
        ILogger<UpdateService> logger,
        ConfigurationService configService,
        IBridgeUpdateQuiescenceService updateQuiescenceService)
            : this(logger, configService, updateQuiescenceService, BridgeStartupUpdateReleasePolicy.Production)
        {
        }

        internal UpdateService(
            ILogger<UpdateService> logger,
            ConfigurationService configService,
            IBridgeUpdateQuiescenceService updateQuiescenceService,
            BridgeStartupUpdateReleasePolicy startupRecoveryReleasePolicy,
            BridgeUpdateQuietTime? quietTime = null,
            IBridgeUpdateApplier? updateApplier = null,
            Func<UpdateManager>? updateManagerFactory = null,
            TimeProvider? timeProvider = null)
        {
            _logger = logger;
            _configService = configService;
            _updateQuiescenceService = updateQuiescenceService;
            _startupRecoveryReleasePolicy = startupRecoveryReleasePolicy ?? throw new ArgumentNullException(nameof(startupRecoveryReleasePolicy));
            _quietTime = quietTime;
            _updateApplier = updateApplier;
            _updateManagerFactory = updateManagerFactory;
            _time = timeProvider ?? TimeProvider.System;
            _feedOutage = new BridgeCloudOutageLog(logger, "update-feed", _time);
            _installClock = new BridgeUpdateInstallClock(configService.GetDataPath(), logger);
            _updateAttempts = new BridgeUpdateAttempts(configService.GetDataPath(), logger);

            var config = configService.GetConfiguration();
            _updateUrl = ResolveUpdateUrl(config);
            _logger.LogDebug("Resolved update URL: {UpdateUrl}", _updateUrl);
        }

        /// <summary>
        /// The Windows service host has no desktop applier: its installs go through
        /// BridgeServiceUpdateApplier's separate task instead of an in-process apply.
        /// </summary>
        private static bool IsServiceHost => BridgeRuntimeEnvironment.HostMode == BridgeHostMode.WindowsService;

        /// <summary>
        /// An injected applier always wins; otherwise null in the service host, which every
        /// in-process apply path treats as "cannot apply here".
        /// </summary>
        private IBridgeUpdateApplier? Applier => _updateApplier
            ?? (IsServiceHost ? null : BridgeDesktopUpdateApplier.Instance);

        private static string ResolveUpdateUrl(Configuration config)
        {
            string? rawUrl = null;

            // An explicit UpdateUrl wins; ApiUrl is used only when it does not point at this
            // machine, so a local API never becomes the update feed.
            if (!string.IsNullOrWhiteSpace(config?.UpdateUrl))
            {
                rawUrl = config.UpdateUrl;
            }
            else if (!string.IsNullOrWhiteSpace(config?.ApiUrl) && !IsLoopbackOrLocalhost(config.ApiUrl))
            {
                rawUrl = config.ApiUrl;
            }

            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return "https://api.vendor.example/api/BridgeInstaller/Releases";
            }

            if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var baseUri))
            {
                return "https://api.vendor.example/api/BridgeInstaller/Releases";
            }

            // The scheme is forced to HTTPS whatever the configured URL used.
            var scheme = Uri.UriSchemeHttps;
            var host = baseUri.Host;
            var port = baseUri.IsDefaultPort ? -1 : baseUri.Port;

            // The bare and www hosts are mapped to the api host on its default port, so a site
            // address given as ApiUrl still reaches the feed.
            if (string.Equals(host, "vendor.example", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(host, "www.vendor.example", StringComparison.OrdinalIgnoreCase))
            {
                host = "api.vendor.example";
                scheme = Uri.UriSchemeHttps;
                port = -1;
            }

            var builder = new UriBuilder(baseUri)
            {
                Scheme = scheme,
                Host = host,
                Port = port
            };

            var path = baseUri.AbsolutePath?.Trim('/') ?? string.Empty;
            if (path.EndsWith("BridgeInstaller/Releases", StringComparison.OrdinalIgnoreCase))
            {
                builder.Path = "/" + path;
            }
            else if (path.EndsWith("BridgeInstaller", StringComparison.OrdinalIgnoreCase))
            {
                builder.Path = "/" + path + "/Releases";
            }
            else if (path.EndsWith("api", StringComparison.OrdinalIgnoreCase))
            {
                builder.Path = "/" + path + "/BridgeInstaller/Releases";
            }
            else
            {
                builder.Path = "/api/BridgeInstaller/Releases";
            }

            return builder.Uri.ToString();
        }

        private static bool IsLoopbackOrLocalhost(string rawUrl)
        {
            if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri))
            {
                return false;
            }

            if (string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Only literal loopback addresses and localhost names count; any other host name is
            // not resolved, so it is never taken as local.
            return IPAddress.TryParse(uri.Host, out var address) && IPAddress.IsLoopback(address);
        }

        public async Task InitializeAsync()
        {
            // Checks start first, so a slow or failing first check never delays the periodic loop.
            StartAutomaticChecks();
            // A release already known as pending is published right away, and the startup check is
            // skipped because the periodic loop will pick it up later.
            if (TryPublishPendingUpdate())
            {
                return;
            }

            await CheckAfterStartupAsync().ConfigureAwait(false);
            TryPublishPendingUpdate();
        }

        /// <summary>
        /// A pending update is applied at start instead of entering service — but only a
        /// verified package already on disk, so the start stays offline and bounded. Installing one with
        /// no Velopack package state behind it would be worse than the update it replaces. Returns true
        /// when the application is handed over; the caller then refuses to start.
        /// </summary>
        internal bool TryApplyStagedStartupUpdate(bool startMinimized)
        {
            try
            {
                // No refresh here: the start must stay offline, so the cached manager reads only
                // the package state on disk.
                var manager = GetUpdateManager(false);
                var pending = manager?.UpdatePendingRestart;
                var applier = Applier;
                if (manager is null || pending is null || applier is null ||
                    !IsStartupRecoveryCandidateAdmitted(manager, pending))
                {
                    return false;
                }

                // The staged release is installed only when the feed still offers it or could not be
                // read in time.
                if (Task.Run(() => ReadStagedReleaseFeedAsync(manager, pending)).GetAwaiter().GetResult()
                    != BridgeStagedReleaseAction.UseStaged)
                {
                    return false;
                }

                // The blockers now include any unsent work, so one that appears while the
                // Bridge is down is on disk in the cloud queue before the process that holds it is
                // replaced. A decision that cannot be read waits; the start continues on this release.
                var block = ReadStartInstallBlock(pending);
                if (block is not null)
                {
                    LogInstallDecision(BridgeUpdateInstallDecision.Wait(block), "start", pending.Version.ToString());
                    return false;
                }

                LogInstallDecision(BridgeUpdateInstallDecision.Now, "start", pending.Version.ToString());
                // The spacing clock is stamped before the apply, because a successful apply may
                // end the process and nothing after it would run.
                NoteAutomaticInstall(pending.Version.ToString());
                _logger.LogInformation(
                    "Applying verified Bridge update {Version} before local services start", pending.Version);
                ApplyAsDeliberateExit(() => applier.Apply(manager, pending, startMinimized));
                return true;
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    exception, "Staged update could not be applied; continuing with the installed Bridge");
                return false;
            }
        }

        private void StartAutomaticChecks()
        {
            // GetUpdateManager returns null outside a Velopack install, so no loops are started
            // there.
            if (GetUpdateManager(false) is null)
            {
                return;
            }

            lock (_updateManagerLock)
            {
                // Checked under the same lock Dispose takes, so no loop can start after disposal
                // and a second call does not start a second loop.
                if (_automaticCheckTask is not null || Volatile.Read(ref _disposed) != 0)
                {
                    return;
                }

                var token = _automaticCheckCancellation.Token;
                _automaticCheckTask = Task.Run(async () =>
                {
                    using var timer = new PeriodicTimer(AutomaticCheckInterval);
                    try
                    {
                        while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                        {
                            // A check that never answers must not hold the next window until the process
                            // dies: the deadline ends it, and the next window asks again from a fresh
                            // client. Only the deadline ends here; the service's own stop still does.
                            using var checkDeadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                            checkDeadline.CancelAfter(UpdateCheckDeadline);
                            try
                            {
                                await CheckForUpdatesAsync(checkDeadline.Token).ConfigureAwait(false);
                            }
                            catch (OperationCanceledException) when (!token.IsCancellationRequested)
                            {
                                // The deadline, not a stop: the window ends and the next one asks again.
                            }
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                    }
                });

                if (_quietTime is not null)
                {
                    // Started with the same token, so Dispose stops both loops together.
                    _ = Task.Run(() => ApplyInQuietTimeAsync(_quietTime, token));
                }
            }
        }

        private async Task ApplyInQuietTimeAsync(BridgeUpdateQuietTime quietTime, CancellationToken token)
        {
            using var timer = new PeriodicTimer(QuietTimeCheckInterval);
            try
            {
                while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                {
                    try
                    {
                        // Unsent work is noted on every tick, even with no release waiting, so a
                        // later start can decide from a recent reading without opening the
                        // database.
                        await NoteUnsentWorkAsync(token).ConfigureAwait(false);
                        if (await TryApplyInQuietTimeAsync(quietTime).ConfigureAwait(false))
                        {
                            // Returning ends the quiet-time loop only when the process is being
                            // handed over or shut down.
                            return;
                        }
                    }
                    catch (Exception exception)
                    {
                        _logger.LogWarning(exception, "The quiet-time update check failed; it runs again in a minute");
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        }

        private async Task<bool> TryApplyInQuietTimeAsync(BridgeUpdateQuietTime quietTime)
        {
            if (!HasPendingUpdate)
            {
                return false;
            }

            // In the service host, each tick first collects the previous update task's outcome and
            // starts a download ahead of time, before the install decision is made.
            if (IsServiceHost)
            {
                ObserveServiceUpdateTaskResult();
                StageServiceUpdateAhead();
            }

            // The same decision the other two origins get in: the spacing since the last install, which
            // work is still unsent, and whether a payment may still produce its entry at any moment.
            var decision = await DecideInstallMomentAsync(quietTime, "tick").ConfigureAwait(false);
            if (!decision.Install)
            {
                return false;
            }

            if (IsServiceHost)
            {
                // In the service host the apply runs in the helper task the service started.
                // This loop only decides that the moment is right and (re-)starts that task when it is due;
                // the service-control caller then stops the service only after observing a complete,
                // same-version handoff result. A start is not proof that an update has already begun.
                TryStartServiceUpdate();
                // Returns false either way, so the loop keeps ticking until the service-control
                // side actually stops the service.
                return false;
            }

            var manager = GetUpdateManager(false);
            var pending = manager?.UpdatePendingRestart;
            var applier = Applier;
            if (manager is null || pending is null || applier is null
                || !string.Equals(pending.Version.ToString(), PendingUpdateVersion, StringComparison.Ordinal)
                || !_updateAttempts.IsDue(pending.Version.ToString(), _time.GetUtcNow()))
            {
                return false;
            }

            // The attempt is recorded before the checks, and it is cleared again only where the
            // moment is lost through no failure of the release (withdrawn, or work began).
            _updateAttempts.NoteStarted(pending.Version.ToString(), _time.GetUtcNow());
            if (!IsStartupRecoveryCandidateAdmitted(manager, pending))
            {
                return false;
            }

            if (await ReadStagedReleaseFeedAsync(manager, pending).ConfigureAwait(false)
                != BridgeStagedReleaseAction.UseStaged)
            {
                _updateAttempts.ClearStarted(pending.Version.ToString());
                return false;
            }

            try
            {
                // A drain that is refused means work arrived just in time: the attempt is undone
                // and nothing is quiesced.
                if (!await quietTime.DrainForUpdateAsync().ConfigureAwait(false))
                {
                    _logger.LogInformation(
                        "Work began as the Bridge was about to update; release {Version} waits for the next moment",
                        pending.Version);
                    _updateAttempts.ClearStarted(pending.Version.ToString());
                    return false;
                }

                _logger.LogInformation(
                    "Applying Bridge update {Version} at a suitable moment", pending.Version);
                // Quiescing happens after the drain succeeds; from this point a failure can no
                // longer simply return to serving.
                await PrepareForUpdateApplyAsync().ConfigureAwait(false);

                // A print nobody is watching must not keep a release back forever, but one that was
                // submitted when the press lined up is worth waiting briefly for.
                if (!await quietTime.WaitForPrintsAsync(QuietTimePrintDrainTimeout).ConfigureAwait(false))
                {
                    _logger.LogWarning("A print was still being submitted when the update was applied");
                }

                NoteAutomaticInstall(pending.Version.ToString());
                ApplyAsDeliberateExit(() => applier.Apply(manager, pending, true));
                return true;
            }
            catch (Exception exception)
            {
                // The drain is ended first so that, if no restart is required, the Bridge accepts
                // work again.
                quietTime.EndDrain();
                _logger.LogError(exception, "The update could not be applied");
                // A failed apply is recorded as a failed run of this release, and a Bridge that was
                // already quiesced is stopped like on any other update path.
                NoteFailedUpdateRun(pending.Version.ToString(), _time.GetUtcNow(), exception.GetType().Name);
                if (!_updateQuiescenceService.RequiresProcessRestart)
                {
                    return false;
                }

                _logger.LogCritical(
                    "The Bridge was quiesced before update handoff and must restart after the failed apply.");
                _updateQuiescenceService.RequestProcessShutdown();
                return true;
            }
        }

        private void TryStartServiceUpdate()
        {
            var version = PendingUpdateVersion;
            // IsDue also guards against restarting the task for a version that already has an
            // attempt in flight.
            if (version is null || !_updateAttempts.IsDue(version, _time.GetUtcNow()))
            {
                return;
            }

            _logger.LogInformation(
                "Starting the Bridge service's update task for {Version} at a suitable moment", version);
            StartServiceUpdateTask(version);
        }

        /// <summary>
        /// Downloads a pending release ahead of its moment (so the Bridge
        /// already holds it and a restart then costs seconds). The actual install still waits for the
        /// decisions; this only moves the download out of the moment that will no longer wait for it.
        /// </summary>
        private void StageServiceUpdateAhead()
        {
            var version = PendingUpdateVersion;
            if (version is null || !_updateAttempts.IsDue(version, _time.GetUtcNow()))
            {
                return;
            }

            // Nothing to do when the package on disk is already this version.
            if (IsDownloaded(GetUpdateManager(false)?.UpdatePendingRestart, version))
            {
                return;
            }

            _logger.LogInformation(
                "The Bridge service's update task downloads release {Version} ahead; it is installed at the next suitable moment or at the next service start",
                version);
            StartServiceUpdateTask(version);
        }

        private void StartServiceUpdateTask(string version)
        {
            // Noted before the start so a concurrent tick sees the attempt; it is undone when the
            // task could not even be started.
            _updateAttempts.NoteStarted(version, _time.GetUtcNow());
            if (!BridgeServiceUpdateApplier.TryStartUpdate(_logger))
            {
                _updateAttempts.ClearStarted(version);
            }
        }

        /// <summary>
        /// A run that ended without taking its release over counts as a failure. Two outcomes come
        /// back: the task's own (it wrote "failed" with a reason), and the silent one, where the next
        /// run starts and the previous one reports "installing" for its release while the Bridge is
        /// still the version before it.
        /// </summary>
        private void ObserveServiceUpdateTaskResult()
        {
            // The result file is written by the separate update task; no result means no run to
            // judge.
            var result = BridgeUpdateTaskResult.TryRead(_configService.GetDataPath());
            if (result is null)
            {
                return;
            }

            var version = result.Version ?? PendingUpdateVersion;
            if (version is null)
            {
                return;
            }

            // An "installing" result only counts as failed when the running version still differs
            // from the release it named, meaning the install never took over.
            var failed = string.Equals(result.Outcome, "failed", StringComparison.Ordinal) ||
                (string.Equals(result.Outcome, "installing", StringComparison.Ordinal) &&
                 !string.Equals(version, BridgeRuntimeVersion.Value, StringComparison.Ordinal));
            if (!failed)
            {
                return;
            }

            NoteFailedUpdateRun(version, result.AtUtc, result.Reason ?? "install_did_not_finish");
        }

        private void NoteFailedUpdateRun(string version, DateTimeOffset atUtc, string reason)
        {
            // A null result means this run was not counted.
            if (_updateAttempts.NoteFailedRun(version, atUtc) is not { } failedRuns)
            {
                return;
            }

            _logger.LogInformation(
                "A run of the Bridge update for release {Version} failed ({Reason}); {FailedRuns} failed so far",
                version, reason, failedRuns);
            // The error line appears once per version, from the third failed run on;
            // TryMarkFailureReported keeps later failures from repeating it.
            if (failedRuns >= 3
                && _updateAttempts.TryMarkFailureReported(version))
            {
                _logger.LogError(
                    "bridge_update_failed: the Bridge could not update to release {Version} after {FailedRuns} runs. Reason={Reason}",
                    version, failedRuns, reason);
            }
        }

        private async Task<BridgeStagedReleaseAction> ReadStagedReleaseFeedAsync(
            UpdateManager manager, VelopackAsset staged)
        {
            try
            {
                // The feed answer is capped at StagedReleaseFeedLimit so a silent feed cannot
                // delay an install that is ready.
                var update = await manager.CheckForUpdatesAsync().WaitAsync(StagedReleaseFeedLimit).ConfigureAwait(false);
                var action = BridgeStagedReleaseFeed.Decide(staged, update?.TargetFullRelease);
                // Every reading overwrites the withdrawal memory, so a release that comes back on
                // the feed is offered on the screens again.
                Volatile.Write(ref _withdrawnVersion, action == BridgeStagedReleaseAction.Withdrawn
                    ? staged.Version.ToString() : null);
                if (action == BridgeStagedReleaseAction.Withdrawn)
                {
                    _logger.LogInformation(
                        "The downloaded Bridge release {Version} is not installed: the feed no longer lists it",
                        staged.Version);
                }

                return action;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                _logger.LogInformation(
                    "The update feed could not be read in time ({Error}); the downloaded release {Version} is used",
                    exception.GetType().Name, staged.Version);
                return BridgeStagedReleaseAction.UseStaged;
            }
        }

        /// <summary>
        /// In the service host: before serving anything, hand a release the previous run had
        /// already downloaded to the update task and wait for it to install. Admission is the same check
        /// the puller's own apply path makes (local release package plus its signature), then the
        /// withdrawal check, then the decisions that do not require a live service — the remaining soak
        /// of the release and the unsent work last noted.
        ///
        /// Returns true when the update task took the same release; false means the service continues
        /// with the installed release. Anything that cannot be read or confirmed is no handoff: the
        /// Bridge never stops for an update nobody can vouch for.
        /// </summary>
        internal async Task<bool> TryHandOffStagedUpdateAtServiceStartAsync(
            BridgeServiceBootUpdate bootUpdate, string dataDirectory, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(bootUpdate);

            string? staged = null;
            try
            {
                var manager = GetUpdateManager(false);
                var pending = manager?.UpdatePendingRestart;
                var admitted = manager is not null && pending is not null
                    && IsStartupRecoveryCandidateAdmitted(manager, pending);
                if (admitted)
                {
                    // At a service start only a withdrawal blocks; a feed that cannot be read
                    // still lets the staged release through.
                    admitted = await ReadStagedReleaseFeedAsync(manager!, pending!).ConfigureAwait(false)
                        != BridgeStagedReleaseAction.Withdrawn;
                }

                if (admitted)
                {
                    if (ReadStartInstallBlock(pending!) is { } block)
                    {
                        LogInstallDecision(BridgeUpdateInstallDecision.Wait(block), "start", pending!.Version.ToString());
                    }
                    else
                    {
                        staged = pending!.Version.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                // The wording reports what actually happens: the service starts on the release on disk.
                _logger.LogWarning(exception,
                    "The downloaded Bridge update could not be read; the service starts on the installed release");
            }

            // Decide gets the staged version even when it is null, so that its own rules can also
            // hold the start back; any non-null result means no handoff.
            var decision = BridgeServiceBootUpdate.Decide(
                dataDirectory, staged, DateTimeOffset.UtcNow);
            if (decision is not null)
            {
                // The wording reports what actually happens at this start: the installed release is what
                // staffs see, even when the boot was held back by something that is not available at start.
                if (staged is not null)
                {
                    _logger.LogWarning(
                        "Release {Version} is downloaded but not installed at this service start ({Reason}); the service starts on the installed release",
                        staged, decision);
                }

                return false;
            }

            // Opened before the task starts, so the task finds a handoff waiting for it.
            bootUpdate.Open();
            LogInstallDecision(BridgeUpdateInstallDecision.Now, "start", staged);
            _logger.LogInformation(
                "The Bridge service installs release {Version}, downloaded before, at its start; it serves nothing until the update task takes it",
                staged);
            if (!BridgeServiceUpdateApplier.TryStartUpdate(_logger))
            {
                // It is no handoff when no task is waiting on it: do not report one that did not happen.
                await bootUpdate.WaitForHandoffAsync(TimeSpan.Zero, cancellationToken).ConfigureAwait(false);
                _logger.LogWarning(
                    "The update task could not be started; the service starts on the installed release");
                return false;
            }

            if (await bootUpdate.WaitForHandoffAsync(BridgeServiceBootUpdate.HandoffWait, cancellationToken).ConfigureAwait(false))
            {
                _logger.LogInformation(
                    "The Bridge service stops for release {Version} before it serves", staged);
                // The spacing clock is stamped only after the task has confirmed the same release.
                NoteAutomaticInstall(staged);
                return true;
            }

            _logger.LogWarning(
                "The update task did not take release {Version} within {Seconds} s; the service starts on the installed release",
                staged, BridgeServiceBootUpdate.HandoffWait.TotalSeconds);
            return false;
        }

        internal void RetryServiceUpdateInQuietTime()
        {
            if (!IsServiceHost)
            {
                return;
            }

            var version = PendingUpdateVersion;
            if (version is not null)
            {
                // Clearing the started mark makes the release due again at the next quiet-time
                // tick.
                _updateAttempts.ClearStarted(version);
            }
        }

        public void Dispose()
        {
            lock (_updateManagerLock)
            {
                // The exchange is done under the lock so StartAutomaticChecks cannot race with it,
                // and a second Dispose does nothing.
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                {
                    return;
                }
                _automaticCheckCancellation.Cancel();
                _automaticCheckCancellation.Dispose();
            }
            GC.SuppressFinalize(this);
        }

        private async Task CheckAfterStartupAsync()
        {
            try
            {
                // A forced refresh here gives the startup check a fresh client.
                if (GetUpdateManager(true) is null)
                {
                    return;
                }

                // The whole startup wait, check plus download, shares InitialUpdateCheckTimeout of
                // 8 s; after that the download continues unobserved.
                using var cts = new CancellationTokenSource(InitialUpdateCheckTimeout);
                await CheckForUpdatesAsync(cts.Token);
                if (_downloadTask is { IsCompleted: false } download)
                {
                    await download.WaitAsync(cts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation(
                    "Initial background update check timed out; local services remain available and any in-flight download may finish in the background");
            }
            catch (Exception exception)
            {
                _logger.LogError(
                    exception, "Initial background update check failed");
            }

            // Runs after both success and failure, and only starts a retry loop when the last scan
            // missed.
            StartFailedCheckRetryIfNeeded();
        }

        private void StartFailedCheckRetryIfNeeded()
        {
            if (Volatile.Read(ref _lastCheckFailed) == 1
                && Interlocked.Exchange(ref _failedCheckRetryRunning, 1) == 0)
            {
                _ = Task.Run(RetryFailedStartupCheckAsync);
            }
        }

        private async Task RetryFailedStartupCheckAsync()
        {
            try
            {
                CancellationToken token;
                try
                {
                    // Reading the token of a disposed source throws, which means the service has
                    // stopped, so there is nothing to retry.
                    token = _automaticCheckCancellation.Token;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                for (int attempt = 1;
                    attempt <= StartupRetryAttempts && Volatile.Read(ref _lastCheckFailed) == 1;
                    attempt++)
                {
                    try
                    {
                        await Task.Delay(StartupRetryInterval, _time, token).ConfigureAwait(false);
                        _logger.LogInformation(
                            "The update check failed; trying again ({Attempt})", attempt);

                        // The attempt gets the same deadline as every other window: a connection that
                        // neither answers nor fails holds this call until the deadline, which ends only
                        // this attempt. Stopping the Bridge ends the retry through its own token.
                        using var attemptCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
                        attemptCancellation.CancelAfter(StartupRetryAttemptTimeout);
                        // throwOnError is false so a failed scan only sets the flag and does not
                        // end the loop; a deadline still throws and is caught below.
                        await CheckForUpdatesAsync(attemptCancellation.Token, forceRefresh: false, throwOnError: false, startupRetry: true)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception exception)
                    {
                        _logger.LogDebug(exception, "The repeated update check did not get an answer");
                    }
                }
            }
            finally
            {
                Volatile.Write(ref _failedCheckRetryRunning, 0);
            }
        }

        /// <summary>
        /// Speeds the finding along instead of leaving it to the waits. The shape of the scan does not
        /// change: the same manager asks the same feed, the same verification decides whether anything
        /// is pending, and the same machinery stages the download. The request ends when the answer
        /// arrives, while the download continues in the background and is picked up by the next find.
        /// </summary>
        internal async Task<BridgeControlActionResult> CheckNowAsync(CancellationToken cancellationToken)
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(ManualCheckDeadline);
            try
            {
                // Another scan may already be asking: wait for it within this request's own deadline,
                // then ask from our own. The loop polls the flag it already exists to publish.
                while (Volatile.Read(ref _isCheckingForUpdates) == 1)
                {
                    // Polls every 250 ms; if the other scan outlasts ManualCheckDeadline (20 s),
                    // the wait ends in the handler below.
                    await Task.Delay(TimeSpan.FromMilliseconds(250), deadline.Token).ConfigureAwait(false);
                }

                // Waiting first and then asking makes sure this request gets a scan that starts
                // now, not the tail of one already under way.
                await CheckForUpdatesAsync(deadline.Token, forceRefresh: false, throwOnError: false).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The answer did not come in time: the scan missed and keeps going from here.
                Volatile.Write(ref _lastCheckFailed, 1);
            }

            if (PendingUpdateVersion is { } found)
            {
                // Refreshed synchronously, so the reply reports what is on disk now and not the
                // 30-second cached reading.
                RefreshDownloadedVersion();
                if (string.Equals(ReadDownloadedVersion(), found, StringComparison.Ordinal))
                {
                    return new BridgeControlActionResult(true, found + " indi, kurulmayı bekliyor");
                }

                if (IsServiceHost)
                {
                    StageServiceUpdateAhead();
                }

                return new BridgeControlActionResult(true, found + " bulundu, iniyor");
            }

            if (Volatile.Read(ref _lastCheckFailed) == 1)
            {
                // The miss is no resting state: the occasions that ask again never ran while
                // it lasted, so going on is exactly what this request was for.
                StartFailedCheckRetryIfNeeded();
                return new BridgeControlActionResult(false, "Denetlenemedi: internete bağlanılamadı; her dakika yeniden deneniyor");
            }

            // No answer: the same runtime value the Bridge banner and the diagnostics report, so this
            // line agrees with all three instead of drifting behind a release the updater has since
            // rewritten on disk (the single version source).
            return new BridgeControlActionResult(true, "Bridge güncel (" + BridgeRuntimeVersion.Value + ")");
        }

        /// <summary>
        /// The detail read for the banner's detail command: a snapshot only. It reads the same
        /// posture the loop and the downloader already keep — what is pending, what is running, what was
        /// missed, and when the last scan finished — and reads nothing over the network, which is why it
        /// may be asked as often as the banner is drawn.
        /// </summary>
        internal BridgeControlUpdateStatus ReadControlStatus()
        {
            var pending = PendingUpdateVersion;
            // Precedence: a running scan wins, then a pending release (staged or still
            // downloading), then a missed scan, then idle.
            var state = Volatile.Read(ref _isCheckingForUpdates) == 1
                ? "checking"
                : pending is not null
                    ? string.Equals(ReadDownloadedVersion(), pending, StringComparison.Ordinal) ? "staged" : "downloading"
                    : Volatile.Read(ref _lastCheckFailed) == 1
                        ? "check_failed"
                        : "idle";
            var checkedAt = Interlocked.Read(ref _lastCheckedAtTicks);
            return new BridgeControlUpdateStatus(
                BridgeRuntimeVersion.Value,
                pending,
                state,
                checkedAt == 0 ? null : new DateTimeOffset(checkedAt, TimeSpan.Zero));
        }

        /// <summary>
        /// Startup-only remediation for an earlier admitted release whose sealed SQLite configuration
        /// cannot be opened by the current runtimes. The scan shape is unchanged: an existing staged
        /// package is preferred; otherwise ordinary feed discovery runs; and the same release-policy
        /// object that admits feed-discovered work admits the candidate before its Apply code is retained.
        /// </summary>
        public async Task<bool> TryApplyStartupRecoveryAsync(
            Exception startupFailure,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(startupFailure);
            // Only one recovery attempt per process, whatever its outcome.
            if (Interlocked.Exchange(ref _startupRecoveryAttempted, 1) != 0)
            {
                _logger.LogWarning("Startup update recovery was already attempted in this process");
                return false;
            }

            try
            {
                _logger.LogWarning(
                    startupFailure,
                    "Bridge migration/integrity preflight failed; attempting one bounded startup update recovery before Local Node services start");

                // The gate may first wait for the download in flight and bounds the whole attempt
                // with StartupRecoveryTimeout of 10 minutes.
                return await BridgeStartupUpdateApplyGate.TryApplyAsync(
                    _downloadTask,
                    ResolveStartupUpdateCandidateAsync,
                    StartupRecoveryTimeout,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Startup update recovery timed out or was cancelled; preserving the original startup failure");
                return false;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Startup update recovery failed; preserving the original migration/integrity failure");
                return false;
            }
        }

        private async Task<BridgeStartupUpdateCandidate?> ResolveStartupUpdateCandidateAsync(
            CancellationToken recoveryToken)
        {
            var updateManager = GetUpdateManager(false);
            var applier = Applier;
            if (updateManager is null || applier is null)
            {
                return null;
            }

            var assetToApply = updateManager.UpdatePendingRestart;
            if (assetToApply is null)
            {
                // Only when nothing is staged does recovery go to the network, with a fresh
                // manager.
                updateManager = GetUpdateManager(true);
                if (updateManager is null)
                {
                    return null;
                }

                var recoveryUpdate = await updateManager.CheckForUpdatesAsync().WaitAsync(recoveryToken)
                    .ConfigureAwait(false);
                if (recoveryUpdate is null)
                {
                    _logger.LogWarning(
                        "Startup preflight failed but no newer Bridge update is available");
                    return null;
                }

                // The candidate is admitted before anything is downloaded, so a package that would
                // be rejected is never fetched.
                if (!IsStartupRecoveryCandidateAdmitted(updateManager, recoveryUpdate.TargetFullRelease))
                {
                    return null;
                }

                await updateManager.DownloadUpdatesAsync(recoveryUpdate, cancelToken: recoveryToken)
                    .ConfigureAwait(false);
                assetToApply = updateManager.UpdatePendingRestart;
                if (assetToApply is null)
                {
                    _logger.LogWarning(
                        "Velopack completed the startup recovery download but did not expose a verified pending-restart package");
                    return null;
                }

                SetPendingUpdate(assetToApply.Version.ToString(), recoveryUpdate);
            }

            // Checked again even for a package that was just downloaded, since Velopack may expose
            // a different asset than the feed announced.
            if (!IsStartupRecoveryCandidateAdmitted(updateManager, assetToApply))
            {
                return null;
            }

            var targetVersion = assetToApply.Version.ToString();
            return new BridgeStartupUpdateCandidate(
                targetVersion,
                () =>
                {
                    _logger.LogWarning(
                        "Applying staged Bridge update {Version} to recover startup before Local Node services are started",
                        targetVersion);
                    ApplyAsDeliberateExit(() => applier.Apply(updateManager, assetToApply, false));
                });
        }

        /// <summary>
        /// Hand the process over to the apply path and record the exit as deliberate at the same
        /// moment. The marker goes when the hand-off starts rather than when it returns, because an
        /// apply can replace the process outright.
        /// </summary>
        private static void ApplyAsDeliberateExit(Action apply)
        {
            // The marker goes before the apply because a successful apply may replace the process,
            // and no code after it would run.
            BridgeMainExitMarker.WriteForCurrentProcess("update");
            try
            {
                apply();
            }
            catch
            {
                // An apply that hands the process back (it was declined) is nothing the shell should
                // count as a failure it has to repair.
                BridgeMainExitMarker.ClearForCurrentProcess();
                throw;
            }
        }

        private bool IsStartupRecoveryCandidateAdmitted(
            UpdateManager updateManager,
            VelopackAsset candidate)
        {
            // Every apply path asks this same policy, with the feed URL, versions, package
            // identity, type, size and digest.
            var decision = _startupRecoveryReleasePolicy.Evaluate(new BridgeStartupUpdateReleaseEvidence(
                _updateUrl,
                updateManager.CurrentVersion?.ToString(),
                candidate.Version.ToString(),
                candidate.PackageId,
                candidate.Type == VelopackAssetType.Full,
                candidate.Size,
                candidate.SHA256));
            if (decision.IsAdmitted)
            {
                return true;
            }

            _logger.LogWarning(
                "Startup update recovery candidate was rejected: {Reason}", decision.Reason);
            return false;
        }

        public bool HasPendingUpdate { get; private set; }

        /// <summary>
        /// What the release's own notes declare, through the one
        /// reader every check uses. Falls back to false rather than guessing when the pending release
        /// cannot be read.
        /// </summary>
        internal bool IsPendingUpdateUrgent => HasPendingUpdate
            && BridgeUpdateQuietTime.IsUrgentRelease(ReadPendingNotes());

        /// <summary>
        /// The pending release's notes, from whichever object still holds them: the feed's own asset at
        /// the moment it was found, or the release package the manager verified and staged after the
        /// download — which also covers a release that was already on disk when this run started.
        /// </summary>
        private string? ReadPendingNotes()
        {
            var fromFeed = _pendingUpdateInfo?.TargetFullRelease;
            // The feed's notes are used only when they belong to the current pending version;
            // otherwise the staged package is asked, which also covers a release staged before
            // this process started.
            if (fromFeed is not null
                && string.Equals(fromFeed.Version.ToString(), PendingUpdateVersion, StringComparison.Ordinal))
            {
                return fromFeed.NotesMarkdown;
            }

            try
            {
                return GetUpdateManager(false)?.UpdatePendingRestart?.NotesMarkdown;
            }
            catch (Exception exception)
            {
                _logger.LogDebug(exception, "The pending update's notes could not be read");
                return null;
            }
        }

        public string? PendingUpdateVersion { get; private set; }

        public Task CheckForUpdatesAsync()
            => CheckForUpdatesAsync(CancellationToken.None, forceRefresh: true, throwOnError: true);

        public Task CheckForUpdatesAsync(CancellationToken cancellationToken)
            => CheckForUpdatesAsync(cancellationToken, forceRefresh: false, throwOnError: false);

        private async Task CheckForUpdatesAsync(
            CancellationToken cancellationToken,
            bool forceRefresh,
            bool throwOnError,
            bool startupRetry = false)
        {
            // Only one scan runs at a time: a caller that finds the flag already set either skips
            // quietly or, for the public parameterless overload, throws so the caller learns
            // nothing was asked.
            if (Interlocked.Exchange(ref _isCheckingForUpdates, 1) == 1)
            {
                _logger.LogDebug("Update check already in progress, skipping...");
                if (throwOnError)
                {
                    throw new InvalidOperationException("Update check already in progress.");
                }
                return;
            }

            try
            {
                // Cleared at the start of every scan so a miss is only reported while the latest
                // scan is the one that missed; every failure path below sets it back to 1.
                Volatile.Write(ref _lastCheckFailed, 0);
                _logger.LogInformation("Checking for updates at: {UpdateUrl}", _updateUrl);
                var updateManager = GetUpdateManager(forceRefresh);
                if (updateManager is null)
                {
                    ClearPendingUpdate();
                    return;
                }

                // Read before the feed is asked: the answer is compared against the release already
                // staged on disk.
                var pendingRestart = updateManager.UpdatePendingRestart;

                UpdateInfo? update;
                VelopackAsset? newest;
                try
                {
                    update = await updateManager.CheckForUpdatesAsync().WaitAsync(cancellationToken);
                    _feedOutage.Reachable();
                }
                catch (Exception exception) when (
                    exception is not OperationCanceledException && pendingRestart is not null)
                {
                    // The request failed, but a release is already on disk and verified
                    // (its package state records the digest), so it stays pending.
                    if (BridgeCloudOutageLog.IsCloudUnreachable(exception))
                    {
                        _feedOutage.Unreachable(exception);
                    }
                    else
                    {
                        if (BridgeCloudOutageLog.CloudAnswered(exception))
                        {
                            _feedOutage.Reachable();
                        }

                        _logger.LogWarning(
                            exception,
                            "The update feed could not be read; the downloaded release {Version} stays pending",
                            pendingRestart.Version);
                    }

                    KeepDownloadedRelease(pendingRestart);
                    return;
                }

                newest = update?.TargetFullRelease;
                // Only a release strictly newer than the one already staged starts a new download;
                // an equal version falls through and keeps the staged package.
                if (newest is not null
                    && (pendingRestart is null || newest.Version.CompareTo(pendingRestart.Version) > 0))
                {
                    var version = newest.Version.ToString();
                    if (!string.Equals(PendingUpdateVersion, version, StringComparison.Ordinal))
                    {
                        _logger.LogInformation(
                            "Update available: {Version}{Urgent}",
                            version,
                            BridgeUpdateQuietTime.IsUrgentRelease(newest.NotesMarkdown) ? " (urgent)" : string.Empty);
                    }
                    SetPendingUpdate(version, update);
                    _installClock.NoteSeen(version, _time.GetUtcNow());
                    PublishUpdateAvailable(version);

                    // The service host never downloads from here, since its update task does the
                    // downloading; the version check keeps repeated scans of the same release from
                    // starting a second download.
                    if (!IsServiceHost && !string.Equals(_downloadVersion, version, StringComparison.Ordinal))
                    {
                        _downloadVersion = version;
                        // The previous download task is handed in and awaited first, so two
                        // downloads never write the package directory at the same time.
                        _downloadTask = DownloadUpdateInBackgroundAsync(updateManager, update, _downloadTask);
                    }

                    return;
                }

                // A staged release the feed no longer offers is withdrawn; the feed's own verdict type
                // (BridgeStagedReleaseFeed) decides this.
                if (pendingRestart is not null
                    && BridgeStagedReleaseFeed.Decide(pendingRestart, newest) == BridgeStagedReleaseAction.Withdrawn)
                {
                    // Logged once per withdrawn version: repeated scans that find the same
                    // withdrawal stay quiet.
                    if (!string.Equals(
                        Volatile.Read(ref _withdrawnVersion),
                        pendingRestart.Version.ToString(),
                        StringComparison.Ordinal))
                    {
                        _logger.LogInformation(
                            "The downloaded Bridge release {Version} is not installed: the feed no longer lists it",
                            pendingRestart.Version);
                    }

                    Volatile.Write(ref _withdrawnVersion, pendingRestart.Version.ToString());
                    ClearPendingUpdate();
                    return;
                }

                if (pendingRestart is not null)
                {
                    // The feed lists the staged release again, so an earlier withdrawal no longer
                    // holds.
                    Volatile.Write(ref _withdrawnVersion, null);
                    KeepDownloadedRelease(
                        pendingRestart,
                        newest is not null && newest.Version.CompareTo(pendingRestart.Version) == 0
                            ? update : null);
                    return;
                }

                _logger.LogDebug("No updates available");
                ClearPendingUpdate();
            }
            catch (OperationCanceledException)
            {
                Volatile.Write(ref _lastCheckFailed, 1);
                if (startupRetry)
                {
                    _logger.LogInformation("The repeated update check at the start got no answer in time");
                }
                else if (Volatile.Read(ref _disposed) != 0 || _automaticCheckCancellation.IsCancellationRequested)
                {
                    _logger.LogDebug("Update check was cancelled: the Bridge is stopping");
                }
                else
                {
                    _feedOutage.Unreachable(null);
                }
                // Rethrown in every case, so the periodic loop can tell a deadline from a stop by
                // its own token.
                throw;
            }
            catch (Exception exception)
            {
                Volatile.Write(ref _lastCheckFailed, 1);
                if (startupRetry)
                {
                    _logger.LogInformation(
                        "The repeated update check failed: {Error}", exception.Message);
                }
                else if (Volatile.Read(ref _checkFinishedOnce) == 0 && IsNameResolutionFailure(exception))
                {
                    _logger.LogInformation(
                        "The first update check after the start found no name resolution yet: {Error}", exception.Message);
                }
                else if (BridgeCloudOutageLog.IsCloudUnreachable(exception))
                {
                    _feedOutage.Unreachable(exception);
                }
                else
                {
                    if (BridgeCloudOutageLog.CloudAnswered(exception))
                    {
                        _feedOutage.Reachable();
                    }

                    _logger.LogError(exception,
                        "Error checking for updates at {UpdateUrl}", _updateUrl);
                }
                // A failed scan with nothing staged leaves no release pending; a staged release
                // was already kept by the inner handler.
                ClearPendingUpdate();
                if (throwOnError)
                {
                    throw;
                }
            }
            finally
            {
                // Set on every completion, not only on failures.
                Volatile.Write(ref _checkFinishedOnce, 1);
                // The moment of the last asking, answer or none: the others yield to a scan already
                // running, so the time of the last answer would be the stalest reading of them all.
                Interlocked.Exchange(ref _lastCheckedAtTicks, _time.GetUtcNow().UtcTicks);
                // Released last, after the status fields are written, so a reader never sees the
                // scan as finished while its results are still missing.
                Interlocked.Exchange(ref _isCheckingForUpdates, 0);
            }
        }

        private static bool IsNameResolutionFailure(Exception exception)
        {
            for (var current = exception; current is not null; current = current.InnerException)
            {
                if (current is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } ||
                    current is SocketException { SocketErrorCode: SocketError.HostNotFound
                        or SocketError.TryAgain or SocketError.NoData })
                {
                    return true;
                }
            }
            return false;
        }

        private UpdateManager? GetUpdateManager(bool forceRefresh)
        {
            UpdateManager manager;
            lock (_updateManagerLock)
            {
                // A forced refresh replaces the cached manager so the next feed call starts from a
                // fresh client; every other caller reuses the cached one under the lock.
                if (forceRefresh || _updateManager == null)
                {
                    _updateManager = _updateManagerFactory?.Invoke() ??
                        new UpdateManager(
                            _updateUrl,
                            new UpdateOptions
                            {
                                AllowVersionDowngrade = false
                            });
                }

                manager = _updateManager;
            }

            // IsInstalled is checked outside the lock, so an uninstalled run returns null on every
            // call, which switches off all update paths without any further checks.
            if (!manager.IsInstalled)
            {
                _logger.LogInformation("Not running from Velopack installation, auto-update disabled");
                return null;
            }

            return manager;
        }

        private void SetPendingUpdate(string version, UpdateInfo? updateInfo = null)
        {
            HasPendingUpdate = true;
            PendingUpdateVersion = version;
            _pendingUpdateInfo = updateInfo;
        }

        private void ClearPendingUpdate()
        {
            HasPendingUpdate = false;
            PendingUpdateVersion = null;
            _pendingUpdateInfo = null;
            // Dropping the version (and a finished download task) lets the next scan that finds a
            // release start a fresh download; a download still running is kept so the next one waits for it.
            _downloadTask = _downloadTask is { IsCompleted: false } ? _downloadTask : null;
            _downloadVersion = null;
        }

        private void KeepDownloadedRelease(VelopackAsset downloaded, UpdateInfo? feedInfo = null)
        {
            var version = downloaded.Version.ToString();
            // Feed info from the caller comes first; otherwise info that is already held is reused
            // only when it names the same version as the package on disk.
            var updateInfo = feedInfo
                ?? (string.Equals(_pendingUpdateInfo?.TargetFullRelease.Version.ToString(), version,
                    StringComparison.Ordinal)
                    ? _pendingUpdateInfo
                    : null);
            // Logged only when the pending version changes, so repeated scans of one staged
            // release leave a single line.
            if (!string.Equals(PendingUpdateVersion, version, StringComparison.Ordinal))
            {
                _logger.LogInformation(
                    "Update {Version} already downloaded and pending restart", version);
            }
            SetPendingUpdate(version, updateInfo);
            _installClock.NoteSeen(version, _time.GetUtcNow());
            PublishUpdateAvailable(version);
        }

        private static bool IsDownloaded(VelopackAsset? downloaded, string version)
            => downloaded is not null
                && string.Equals(downloaded.Version.ToString(), version, StringComparison.Ordinal);

        private bool TryPublishPendingUpdate()
        {
            if (!HasPendingUpdate ||
                string.IsNullOrWhiteSpace(PendingUpdateVersion))
            {
                return false;
            }

            return PublishUpdateAvailable(PendingUpdateVersion);
        }

        private bool PublishUpdateAvailable(string version)
        {
            return _notificationGate.TryPublish(this, version, OnUpdateAvailable);
        }

        private async Task DownloadUpdateInBackgroundAsync(
            UpdateManager updateManager,
            UpdateInfo updateInfo,
            Task? previousDownload)
        {
            var version = updateInfo.TargetFullRelease.Version.ToString();
            try
            {
                // A failed earlier download must not stop this one, so its error is only logged at
                // debug level.
                if (previousDownload is not null)
                {
                    try
                    {
                        await previousDownload.ConfigureAwait(false);
                    }
                    catch (Exception previous)
                    {
                        _logger.LogDebug(previous, "The previous update download ended with an error");
                    }
                }

                _logger.LogInformation("Downloading update {Version} in background...", version);
                using var downloadDeadline = new CancellationTokenSource(UpdateDownloadDeadline);
                await updateManager.DownloadUpdatesAsync(updateInfo, cancelToken: downloadDeadline.Token);
                _logger.LogInformation("Update {Version} downloaded and will be applied on next restart", version);

                // The pending state is refreshed only if no scan has meanwhile moved it to another
                // version or cleared it.
                if (string.Equals(PendingUpdateVersion, version, StringComparison.Ordinal))
                {
                    SetPendingUpdate(version, updateInfo);
                }
            }
            catch (Exception exception)
            {
                if (BridgeCloudOutageLog.IsExpectedCloudOutage(exception))
                {
                    BridgeCloudOutageLog.LogExpectedOutage(_logger, "update download " + version, exception);
                }
                else
                {
                    _logger.LogError(exception,
                        "Background update download failed for version {Version}", version);
                }

                // The pending state is cleared only when this download's version is still the
                // pending one, so a failure never erases a newer release that a later scan found.
                if (string.Equals(PendingUpdateVersion, version, StringComparison.Ordinal))
                {
                    ClearPendingUpdate();
                }
            }
        }

        private async Task PrepareForUpdateApplyAsync()
        {
            await _updateQuiescenceService.QuiesceAsync(CancellationToken.None).ConfigureAwait(false);
        }

        public async Task<bool> UpdateAndRestartAsync()
        {
            try
            {
                // A background download may still be writing the release; take its verdict before
                // applying anything, so a half-written pending restart is never taken as done.
                if (_downloadTask is { IsCompleted: false } download)
                {
                    _logger.LogInformation(
                        "Waiting for background update download to finish before applying");
                    try
                    {
                        await download;
                    }
                    catch (Exception exception)
                    {
                        _logger.LogError(exception,
                            "Error waiting for background update download");
                    }
                }

                var updateManager = GetUpdateManager(true);
                var applier = Applier;
                if (updateManager is null || applier is null)
                {
                    return false;
                }

                var pendingRestart = updateManager.UpdatePendingRestart;
                // With nothing staged, the feed is not asked here; Fetch sends the code down the
                // download path below.
                var staged = pendingRestart is { } pending
                    ? await ReadStagedReleaseFeedAsync(updateManager, pending).ConfigureAwait(false)
                    : BridgeStagedReleaseAction.Fetch;
                if (staged == BridgeStagedReleaseAction.Withdrawn)
                {
                    ClearPendingUpdate();
                    return false;
                }

                if (pendingRestart is not null && staged == BridgeStagedReleaseAction.UseStaged)
                {
                    _logger.LogInformation(
                        "Applying already downloaded update {Version}...", pendingRestart.Version);
                    await PrepareForUpdateApplyAsync();
                    ApplyAsDeliberateExit(() => applier.Apply(updateManager, pendingRestart, false));
                    return true;
                }

                // Info from the earlier scan is reused only when nothing is staged; a staged
                // release that was not taken (Fetch) means the feed is asked again within the
                // check deadline.
                var update = (pendingRestart is null ? _pendingUpdateInfo : null)
                    ?? await updateManager.CheckForUpdatesAsync().WaitAsync(UpdateCheckDeadline);

                if (update is not null)
                {
                    _logger.LogInformation(
                        "Downloading and applying update {Version}...", update.TargetFullRelease.Version);
                    using var downloadDeadline = new CancellationTokenSource(UpdateDownloadDeadline);
                    await updateManager.DownloadUpdatesAsync(update, cancelToken: downloadDeadline.Token);

                    // Prefers the package that Velopack verified and staged after the download,
                    // and falls back to the feed's asset.
                    var assetToApply = updateManager.UpdatePendingRestart ?? update.TargetFullRelease;
                    await PrepareForUpdateApplyAsync();
                    ApplyAsDeliberateExit(() => applier.Apply(updateManager, assetToApply, false));
                    return true;
                }

                if (HasPendingUpdate)
                {
                    _logger.LogInformation("Applying previously downloaded update...");
                    pendingRestart = updateManager.UpdatePendingRestart;
                    if (pendingRestart is not null)
                    {
                        await PrepareForUpdateApplyAsync();
                        ApplyAsDeliberateExit(() => updateManager.ApplyUpdatesAndExit(pendingRestart));
                        return true;
                    }
                }

                return false;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Error updating and restarting");
                // Once quiescence has started, a failed apply cannot go back to serving, so the
                // process is asked to restart.
                if (_updateQuiescenceService.RequiresProcessRestart)
                {
                    _logger.LogCritical(
                        "The Bridge was quiesced before update handoff and must restart after the failed apply.");
                    _updateQuiescenceService.RequestProcessShutdown();
                }
                return false;
            }
        }

        public event EventHandler<string>? OnUpdateAvailable;

        /// <summary>
        /// Live and deliberately narrow: it answers for payment work still in flight or a payment order
        /// held open on a terminal. It must never turn into a pause of customer ordering or Cloud checks.
        /// </summary>
        internal Func<bool>? HasLivePaymentAuthority { get; init; }

        /// <summary>
        /// What the Bridge has committed and the cloud has not yet confirmed. The quiet moment
        /// may arrive while that still holds rows; installing then would orphan them exactly as a work
        /// drain and a payment would. Null where nothing reads it.
        /// </summary>
        internal Func<CancellationToken, Task<BridgeUpdateUnsentWork>>? ReadUnsentWork { get; init; }

        /// <summary>
        /// Origin 2's whole decision and origins 1 and 3's too: the spacing since the last install, a
        /// drain that still holds work, a payment authority that may yet produce its entry, and the
        /// fresh work still unsent. The origin is recorded with the decision so
        /// both logs show which of the three openings asked and why it waited; the decision itself does
        /// not depend on it.
        /// </summary>
        internal async Task<BridgeUpdateInstallDecision> DecideInstallMomentAsync(
            BridgeUpdateQuietTime quietTime,
            string origin)
        {
            ArgumentNullException.ThrowIfNull(quietTime);
            var version = PendingUpdateVersion;
            if (version is null)
            {
                return BridgeUpdateInstallDecision.Wait("no_release_waiting");
            }

            var decision = await DecideAsync(quietTime, version).ConfigureAwait(false);
            // A hand-off installs only the release that was decided on: if another release is on disk,
            // it waits.
            if (decision.Install && origin == HandoffOrigin)
            {
                var staged = GetUpdateManager(false)?.UpdatePendingRestart;
                if (!IsDownloaded(staged, version))
                {
                    decision = BridgeUpdateInstallDecision.Wait("another_release_on_disk");
                }
            }

            LogInstallDecision(decision, origin, version, quietTime.QuietFor);
            return decision;
        }

        private async Task<BridgeUpdateInstallDecision> DecideAsync(
            BridgeUpdateQuietTime quietTime,
            string version)
        {
            // Read once so the quiet period and the spacing below use the same urgency verdict.
            var urgent = IsPendingUpdateUrgent;
            var now = _time.GetUtcNow();

            if (quietTime.HasWorkInFlight)
            {
                return BridgeUpdateInstallDecision.Wait("work_in_flight");
            }

            // An unset reader counts as "no live payment".
            if (HasLivePaymentAuthority?.Invoke() ?? false)
            {
                return BridgeUpdateInstallDecision.Wait("payment_authority_live");
            }

            // The decisions that hold the release back are asked in this order, so the single reason
            // that wins is the one that changes for the right reason.
            if (quietTime.QuietFor < (urgent
                ? BridgeUpdateQuietTime.UrgentQuietPeriod
                : BridgeUpdateQuietTime.QuietPeriod))
            {
                return BridgeUpdateInstallDecision.Wait("waiting_for_quiet");
            }

            // An install must not begin while orders cannot continue from Cloud.
            if (!CanStaffApplyUpdateNow)
            {
                return BridgeUpdateInstallDecision.Wait("cloud_unreachable");
            }

            // Spacing, measured the same way at every opening and recorded per version so the same
            // release is never held for the same thing again in this life of the process.
            if (ReadSoakRemaining(version, ReadPendingNotes(), now) is { } soak)
            {
                // Rounded up to whole minutes in invariant culture; for example 90 seconds
                // remaining gives "soaking:2m".
                return BridgeUpdateInstallDecision.Wait("soaking:" + Math.Ceiling(soak.TotalMinutes).ToString(System.Globalization.CultureInfo.InvariantCulture) + "m");
            }

            // Urgent releases skip the two-hour spacing.
            if (!urgent && InstalledRecently(now))
            {
                return BridgeUpdateInstallDecision.Wait("installed_within_two_hours");
            }

            // With no reader wired in, unsent work does not block the install.
            if (ReadUnsentWork is null)
            {
                return BridgeUpdateInstallDecision.Now;
            }

            BridgeUpdateUnsentWork? unsent = null;
            try
            {
                unsent = await ReadUnsentWork(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                _logger.LogDebug(exception, "The Bridge's unsent work could not be read for its update");
            }

            if (unsent is null)
            {
                // Unsent work that cannot be read holds the release back, rather than installing
                // without knowing.
                return BridgeUpdateInstallDecision.Wait("unsent_work_unreadable");
            }

            // Remembered so the start that decides after the replacement can use it.
            _installClock.NoteUnsent(unsent);
            return unsent.Fresh > 0
                ? BridgeUpdateInstallDecision.Wait("unsent_work:" + unsent.Fresh.ToString(System.Globalization.CultureInfo.InvariantCulture))
                : BridgeUpdateInstallDecision.Now;
        }

        /// <summary>
        /// How much of the version's wait remains, measured from the moment it was first seen. Remembered
        /// in the Bridge-owned state path, so holding restarts do not hold it again; the objective
        /// release markers remain diagnostic evidence and never feed this wall-clock decision.
        /// </summary>
        private TimeSpan? ReadSoakRemaining(string version, string? notes, DateTimeOffset now)
        {
            // A soak applies only to a canary install and only when the notes declare a soak
            // period.
            if (BridgeUpdateQuietTime.ReadSoakPeriod(notes) is not { } soak || !_installClock.IsCanary)
            {
                return null;
            }

            // NoteSeen returns the first time this version was seen, so restarts do not start the
            // soak again. For example, a 6 h soak first seen 4 h ago leaves 2 h.
            var seenAt = _installClock.NoteSeen(version, now);
            var remaining = soak - (now - seenAt);
            return remaining > TimeSpan.Zero ? remaining : null;
        }

        /// <summary>
        /// True when an automatic install already completed for this Bridge version within the
        /// spacing, so an ordinary release waits rather than taking a second turn in two hours.
        /// </summary>
        private bool InstalledRecently(DateTimeOffset now)
        {
            if (_installClock.LastAutomaticInstall is { } last
                && string.Equals(last.Version, BridgeRuntimeVersion.Value, StringComparison.OrdinalIgnoreCase)
                && now >= last.At)
            {
                return now - last.At < MinimumAutomaticInstallSpacing;
            }

            return false;
        }

        /// <summary>
        /// At a service start: why a release downloaded before must not be taken now. The
        /// remaining soak and unsent open orders or payments count; unsent work that is not known means
        /// the release waits rather than being taken unexamined.
        /// </summary>
        private string? ReadStartInstallBlock(VelopackAsset staged)
        {
            var version = staged.Version.ToString();

            if (ReadSoakRemaining(version, staged.NotesMarkdown, _time.GetUtcNow()) is not null)
            {
                return "soaking";
            }

            // The unsent work the Bridge last noted; none noted is no answer.
            if (_installClock.LastSeenUnsent is not { } seen)
            {
                return "unsent_work_unknown";
            }

            var heldBack = seen.FreshOpenOrderOrPayment;
            return heldBack > 0
                ? "open_order_or_payment_unsent:" + heldBack.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : null;
        }

        /// <summary>
        /// What the unsent rows are right now, read the same way the decision reads it, and remembered for the next
        /// start's decision to use instead of opening the database again.
        /// </summary>
        private async Task NoteUnsentWorkAsync(CancellationToken cancellationToken)
        {
            if (ReadUnsentWork is null)
            {
                return;
            }

            try
            {
                var unsent = await ReadUnsentWork(cancellationToken).ConfigureAwait(false);
                if (unsent is not null)
                {
                    _installClock.NoteUnsent(unsent);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                _logger.LogDebug(exception, "The Bridge's unsent work could not be noted for its next start");
            }
        }

        /// <summary>
        /// Remembered here and not where the download finishes: this is the moment the Bridge committed
        /// to going down, which is what the spacing between two installs is measured from.
        /// </summary>
        internal void NoteAutomaticInstall(string version)
        {
            if (!string.IsNullOrWhiteSpace(version))
            {
                _installClock.NoteAutomaticInstall(version, _time.GetUtcNow());
            }
        }

        /// <summary>
        /// One log line per decision, in the same form every origin uses, so a Bridge that waits is
        /// explainable from its log (the Bridge log convention owned by 00).
        /// </summary>
        private void LogInstallDecision(
            BridgeUpdateInstallDecision decision,
            string origin,
            string version,
            TimeSpan? quietFor = null)
        {
            _logger.LogInformation(
                "Bridge update decision ({Origin}): release {Version} {Verdict} ({Reason}); quiet {QuietSeconds} s",
                origin,
                version,
                decision.Install ? "installs" : "waits",
                decision.Reason,
                quietFor is { } span ? (int)span.TotalSeconds : -1);
        }

        /// <summary>
        /// Whether Cloud has answered recently, read across the ingest call, the work-queue connection
        /// and the (re)connect loop. It may decide when the staged release is installed, never the Wi-Fi
        /// itself; an unknown answer counts as reachable.
        /// </summary>
        internal Func<bool>? CloudReachable { get; init; }

        /// <summary>
        /// Without a reader, Cloud counts as reachable.
        /// </summary>
        internal bool CanStaffApplyUpdateNow => CloudReachable?.Invoke() ?? true;

        /// <summary>
        /// Read for the staff screens: the release that is
        /// waiting, and whether this Bridge is still waiting or is installing now. The read goes as far as
        /// deciding whether the release may be offered, so a screen never shows a release the Bridge
        /// would refuse to apply.
        /// </summary>
        public BridgeWaitingUpdateV1? ReadWaitingUpdate()
        {
            // While draining, the pending version is shown even before the package is known on
            // disk, so the screen does not lose the release in the middle of an install.
            var draining = _quietTime?.IsDraining ?? false;
            var version = ReadDownloadedVersion()
                ?? (draining ? PendingUpdateVersion : null);
            return version is null
                ? null
                : new BridgeWaitingUpdateV1(version,
                    draining || IsConfirmed(version) ? "installing" : "downloaded");
        }

        /// <summary>
        /// The Bridge's own button for "install this now" (Bridge/007-010): on the waiting screen,
        /// tapping it is the authority for this one release, and the install is then done at the first
        /// moment the Bridge is idle — idle and confirmed does not wait for the usual two-hour spacing.
        /// An unconfirmed momentary user can never reach this.
        /// </summary>
        public BridgeUpdateApplyNowResultV1 ApplyWaitingUpdateNow()
        {
            var version = ReadDownloadedVersion();
            if (version is null)
            {
                RefreshDownloadedVersion();
                version = ReadDownloadedVersion();
            }

            if (version is null)
            {
                return new BridgeUpdateApplyNowResultV1(false, "none", null,
                    "Bekleyen bir Bridge güncellemesi yok.");
            }

            // Gone with Cloud the moment the tap arrives: an apply already
            // under way finishes (it is what its first attempt was doing), but a tap waits for the
            // connectivity the install still needs.
            if (!CanStaffApplyUpdateNow)
            {
                return new BridgeUpdateApplyNowResultV1(false, "cloud-unreachable", version,
                    CloudUnreachableMessage);
            }

            // Read before the new timestamp is written, so a repeated tap within the validity
            // window is recognised as one already in flight.
            var alreadyConfirmed = IsConfirmed(version);
            lock (_waitingUpdateLock)
            {
                _staffConfirmedVersion = version;
                // Every tap renews the 20-minute validity.
                _staffConfirmedAtTicks = DateTime.UtcNow.Ticks;
            }

            if (IsServiceHost)
            {
                // A confirmation that is already counting down has a helper in flight: the task's own
                // attempts continue, and a second start would be refused (or race the first).
                if (alreadyConfirmed)
                {
                    return Installing(version);
                }

                _logger.LogInformation(
                    "Staff confirmed Bridge update {Version} on a screen; the update task starts", version);
                if (BridgeServiceUpdateApplier.TryStartUpdate(_logger))
                {
                    return Installing(version);
                }

                // The confirmation is withdrawn so the screen does not show "installing" for a
                // start that failed.
                ClearConfirmation();
                return new BridgeUpdateApplyNowResultV1(false, "failed", version,
                    "Güncelleme şimdi başlatılamadı; Bridge uygun ilk anda kendiliğinden güncellenir.");
            }

            var applier = Applier;
            var quietTime = _quietTime;
            if (applier is null || quietTime is null)
            {
                ClearConfirmation();
                return new BridgeUpdateApplyNowResultV1(false, "failed", version,
                    "Bu Bridge güncellemeyi buradan uygulayamıyor; uygun ilk anda kendiliğinden güncellenir.");
            }

            // The first tap — and only the first tap of a release — starts the wait for the idle moment.
            // Every moment of continued presence through the screen reader's status checks calls back
            // here already confirmed, so it must not start a second apply.
            if (Interlocked.Exchange(ref _staffApplyRunning, 1) == 0)
            {
                _logger.LogInformation(
                    "Staff confirmed Bridge update {Version} on a screen", version);
                _ = Task.Run(() => ApplyStaffConfirmedUpdateAsync(quietTime, applier));
            }

            return Installing(version);
        }

        /// <summary>
        /// What the retry timer must not hold back: a release someone confirmed may go in at the first
        /// moment the Bridge is idle, rather than waiting for the rest of the window.
        /// </summary>
        internal bool IsStaffConfirmedUpdateWaiting
        {
            get
            {
                var downloaded = ReadDownloadedVersion();
                return downloaded is not null && IsConfirmed(downloaded);
            }
        }

        private static BridgeUpdateApplyNowResultV1 Installing(string version)
            => new(true, "installing", version, InstallingMessage);

        private bool IsConfirmed(string version)
        {
            lock (_waitingUpdateLock)
            {
                return string.Equals(_staffConfirmedVersion, version, StringComparison.Ordinal)
                    && unchecked(DateTime.UtcNow.Ticks - _staffConfirmedAtTicks)
                        < StaffConfirmationValidity.Ticks;
            }
        }

        private void ClearConfirmation()
        {
            lock (_waitingUpdateLock)
            {
                _staffConfirmedVersion = null;
                _staffConfirmedAtTicks = 0;
            }
        }

        /// <summary>
        /// From the in-memory record the download finishes push; the process's own state directory is
        /// read again in the background once that record is older than half a minute, so a screen's
        /// status check never waits on the disk.
        /// </summary>
        private string? ReadDownloadedVersion()
        {
            lock (_waitingUpdateLock)
            {
                // Within 30 s of the last read, the cached value is returned without touching the
                // disk or the manager.
                if (DateTime.UtcNow.Ticks - _waitingUpdateReadAtTicks < WaitingUpdateReadInterval.Ticks)
                {
                    return _waitingUpdateVersion;
                }
            }

            // At most one background refresh at a time; the caller gets the stale value right
            // away.
            if (Interlocked.Exchange(ref _waitingUpdateRefreshRunning, 1) == 0)
            {
                _ = Task.Run(() =>
                {
                    try
                    {
                        RefreshDownloadedVersion();
                    }
                    finally
                    {
                        Volatile.Write(ref _waitingUpdateRefreshRunning, 0);
                    }
                });
            }

            lock (_waitingUpdateLock)
            {
                return _waitingUpdateVersion;
            }
        }

        private void RefreshDownloadedVersion()
        {
            // The time is taken before the read, so a slow read does not make its result look
            // fresher than it is.
            var readAt = DateTime.UtcNow.Ticks;
            string? waitingVersion = null;
            try
            {
                var manager = GetUpdateManager(false);
                var pending = manager?.UpdatePendingRestart;
                if (manager is not null && pending is not null)
                {
                    var version = pending.Version.ToString();
                    bool? checkedFor;
                    // The admission result is cached per version, so the policy is evaluated once
                    // per staged release rather than on every refresh.
                    lock (_waitingUpdateLock)
                    {
                        checkedFor = string.Equals(_admissionCheckedVersion, version, StringComparison.Ordinal)
                            ? _admissionCheckedResult
                            : null;
                    }

                    var admitted = checkedFor ?? IsStartupRecoveryCandidateAdmitted(manager, pending);
                    if (checkedFor is null)
                    {
                        lock (_waitingUpdateLock)
                        {
                            _admissionCheckedVersion = version;
                            _admissionCheckedResult = admitted;
                        }
                    }

                    // A version rejected by the policy or withdrawn by the feed is never shown on
                    // the screens.
                    waitingVersion = admitted
                        && !string.Equals(Volatile.Read(ref _withdrawnVersion), version, StringComparison.Ordinal)
                        ? version : null;
                }
            }
            catch (Exception exception)
            {
                _logger.LogDebug(exception,
                    "The downloaded Bridge update could not be read for the screens");
            }

            lock (_waitingUpdateLock)
            {
                _waitingUpdateReadAtTicks = readAt;
                _waitingUpdateVersion = waitingVersion;
            }
        }

        /// <summary>
        /// Waits for the first moment the Bridge is idle — or, if that never comes, for the confirmation
        /// to run out — and only then applies. Until then the release keeps waiting and the action line
        /// keeps saying so; a run that cannot apply says why in the same line, instead of failing quietly.
        /// </summary>
        private async Task ApplyStaffConfirmedUpdateAsync(BridgeUpdateQuietTime quietTime, IBridgeUpdateApplier applier)
        {
            try
            {
                var waited = TimeSpan.Zero;
                // Idleness alone is not enough: an install that finds Cloud gone
                // would leave the Bridge quiesced with the servers down, in a hand-off nobody there asked
                // for. The window exists for exactly this; it runs out into the line saying it is not
                // happening, and the Bridge picks it up at a later suitable moment without further taps.
                while (true)
                {
                    // Each step takes StaffConfirmationIdleStep (30 s), whether the Bridge is busy
                    // or Cloud is away, so the loop gives up after at most 15 minutes, that is 30
                    // steps.
                    if (CanStaffApplyUpdateNow)
                    {
                        if (await quietTime.WaitForIdleAsync(StaffConfirmationIdleStep).ConfigureAwait(false))
                        {
                            break;
                        }
                    }
                    else
                    {
                        // Without Cloud, idleness is not even waited for; the time still counts
                        // toward the limit.
                        await Task.Delay(StaffConfirmationIdleStep).ConfigureAwait(false);
                    }

                    waited += StaffConfirmationIdleStep;
                    if (waited >= StaffConfirmationIdleLimit)
                    {
                        _logger.LogInformation(
                            "The Bridge stayed busy or without Cloud for {Minutes} minutes; the confirmed update waits for the next suitable moment",
                            StaffConfirmationIdleLimit.TotalMinutes);
                        ClearConfirmation();
                        return;
                    }
                }

                var manager = GetUpdateManager(false);
                var pending = manager?.UpdatePendingRestart;
                // The package is checked again after the wait: it must still be admitted and still
                // offered by the feed; a feed that cannot be read counts as offered.
                if (manager is null || pending is null || !IsStartupRecoveryCandidateAdmitted(manager, pending)
                    || await ReadStagedReleaseFeedAsync(manager, pending).ConfigureAwait(false)
                        != BridgeStagedReleaseAction.UseStaged)
                {
                    // The release that was waiting is gone (withdrawn or changed): there is nothing to
                    // install, and no confirmation may survive into the next release.
                    ClearConfirmation();
                    return;
                }

                if (!await quietTime.DrainForUpdateAsync().ConfigureAwait(false))
                {
                    _logger.LogInformation(
                        "Work began as the confirmed update was about to go in; it waits for the next suitable moment");
                    ClearConfirmation();
                    return;
                }

                _logger.LogInformation(
                    "Applying Bridge update {Version} that staff confirmed on a screen", pending.Version);
                await PrepareForUpdateApplyAsync().ConfigureAwait(false);
                if (!await quietTime.WaitForPrintsAsync(QuietTimePrintDrainTimeout).ConfigureAwait(false))
                {
                    _logger.LogWarning("A print was still being submitted when the confirmed update was applied");
                }

                // The spacing clock is not stamped here, so a staff-confirmed install does not
                // start the two-hour spacing.
                ApplyAsDeliberateExit(() => applier.Apply(manager, pending, true));
            }
            catch (Exception exception)
            {
                // The drain is ended first, so a Bridge that does not need a restart goes back to
                // taking work.
                quietTime.EndDrain();
                _logger.LogError(exception, "The update staff confirmed could not be applied");
                ClearConfirmation();
                if (_updateQuiescenceService.RequiresProcessRestart)
                {
                    _logger.LogCritical(
                        "The Bridge was quiesced before update handoff and must restart after the failed apply.");
                    _updateQuiescenceService.RequestProcessShutdown();
                }
            }
            finally
            {
                // Reached whenever the apply did not end the process: the next tap is the next
                // authority and gets its own apply.
                Volatile.Write(ref _staffApplyRunning, 0);
            }
        }
    }
}
