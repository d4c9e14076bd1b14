/*
 * Runs a supplied dispatch-cycle delegate in a loop, sorts each cycle result into idle, drained,
 * degraded or failed, records that in the health object, and waits before the next cycle. Start
 * and StopAsync own one background loop task and its cancellation source under a lock, while
 * RunAsync is the loop itself and uses an interlocked flag to refuse a second concurrent run. Idle
 * cycles wait on the wake signal for a bounded next-due delay. Drained responses wait a fixed
 * interval. Failures use jittered exponential backoff, which can end early when the cloud recovery
 * task completes. The failure count and the repeated-due tracking carry over from one iteration to
 * the next.
 */
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeCommandDispatchWorker : IDisposable, IAsyncDisposable {
    /// <summary>
    /// Reason codes handed to the health object and to the warning log; the short labels passed
    /// next to them describe the health state.
    /// </summary>
    private const string AuthorityUnavailableReason = "edge_command_dispatch_authority_unavailable";
    private const string AckUncertainReason = "edge_command_dispatch_ack_uncertain";
    private const string CycleFailedReason = "edge_command_dispatch_cycle_failed";
    private const string IntegrityFailedReason = "edge_command_dispatch_integrity_failed";
    private const string WaitFailedReason = "edge_command_dispatch_wait_failed";
    /// <summary>
    /// Floor for any next-due wait, so a due time that is already past or very close still costs at
    /// least 50 ms.
    /// </summary>
    private static readonly TimeSpan MinimumDueWait = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// Raised wait used once the same due time keeps coming back, so the loop does not spin near
    /// the floor.
    /// </summary>
    private static readonly TimeSpan RepeatedDueWait = TimeSpan.FromMilliseconds(250);

    private readonly Func<CancellationToken, Task<HybridEdgeCommandDispatchCycleResult>>
        _dispatchOnceAsync;
    private readonly IHybridEdgeCommandDispatchWakeSignal _wakeSignal;
    private readonly IHybridEdgeCommandDispatchDelay _fallbackDelay;
    private readonly HybridEdgeCommandDispatchWorkerHealth _health;
    private readonly ILogger<HybridEdgeCommandDispatchWorker> _logger;
    private readonly TimeProvider _timeProvider;
    private readonly IHybridEdgeCommandDispatchJitterSource _jitterSource;
    private readonly HybridEdgeCommandDispatchWorkerOptions _options;
    private readonly BridgeCloudRecoverySignal? _cloudRecovery;
    private readonly BridgeSyncLaneWake? _laneWake;
    /// <summary>
    /// Guards _ownedCancellation, _ownedLoop and _disposed; _loopActive is handled separately with
    /// Interlocked.
    /// </summary>
    private readonly object _lifecycleGate = new();

    private CancellationTokenSource? _ownedCancellation;
    private Task? _ownedLoop;
    /// <summary>
    /// Holds 1 while RunAsync is executing and 0 otherwise; only CompareExchange sets it and only
    /// the finally block clears it.
    /// </summary>
    private int _loopActive;
    private bool _disposed;
    /// <summary>
    /// The last due time reported by an idle cycle and how many consecutive idle cycles repeated
    /// it; any non-idle cycle or failure clears both.
    /// </summary>
    private DateTimeOffset? _lastIdleDue;
    private int _lastIdleDueRepeats;

    internal HybridEdgeCommandDispatchWorker(
        Func<CancellationToken, Task<HybridEdgeCommandDispatchCycleResult>> dispatchOnceAsync,
        IHybridEdgeCommandDispatchWakeSignal wakeSignal,
        IHybridEdgeCommandDispatchDelay fallbackDelay,
        HybridEdgeCommandDispatchWorkerHealth health,
        ILogger<HybridEdgeCommandDispatchWorker> logger,
        TimeProvider timeProvider,
        IHybridEdgeCommandDispatchJitterSource jitterSource,
        HybridEdgeCommandDispatchWorkerOptions options,
        BridgeCloudRecoverySignal? cloudRecovery = null,
        BridgeSyncLaneWake? laneWake = null) {
        _cloudRecovery = cloudRecovery;
        _laneWake = laneWake;
        _dispatchOnceAsync = dispatchOnceAsync ??
            throw new ArgumentNullException(nameof(dispatchOnceAsync));
        _wakeSignal = wakeSignal ?? throw new ArgumentNullException(nameof(wakeSignal));
        _fallbackDelay = fallbackDelay ?? throw new ArgumentNullException(nameof(fallbackDelay));
        _health = health ?? throw new ArgumentNullException(nameof(health));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _jitterSource = jitterSource ?? throw new ArgumentNullException(nameof(jitterSource));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Options are validated once, here, so a worker is never built around invalid settings.
        _options.Validate();
    }

    internal void Start() {
        lock (_lifecycleGate) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A loop that is still running makes Start a no-op; a loop that has completed, for
            // example after a failure, is replaced by a fresh one.
            if (_ownedLoop is { IsCompleted: false })
                return;

            _ownedCancellation?.Dispose();
            _ownedCancellation = new CancellationTokenSource();
            CancellationToken cancellationToken = _ownedCancellation.Token;
            // The loop gets CancellationToken.None so it always starts; cancellation is seen only
            // through the owned token inside RunAsync.
            _ownedLoop = Task.Run(() => RunOwnedLoopAsync(cancellationToken),
                CancellationToken.None);
        }
    }

    internal async Task StopAsync(CancellationToken cancellationToken) {
        CancellationTokenSource? ownedCancellation;
        Task? ownedLoop;
        lock (_lifecycleGate) {
            ownedCancellation = _ownedCancellation;
            ownedLoop = _ownedLoop;
        }

        // Start was never called, or an earlier stop already cleared the fields.
        if (ownedCancellation is null || ownedLoop is null)
            return;
        await ownedCancellation.CancelAsync().ConfigureAwait(false);
        // The caller's token bounds only how long this method waits; the loop has already been
        // cancelled. If that token fires, the exception leaves the fields set.
        await ownedLoop.WaitAsync(cancellationToken).ConfigureAwait(false);

        lock (_lifecycleGate) {
            // A Start that ran while this method was awaiting installed a newer loop, so its
            // fields are left as they are.
            if (!ReferenceEquals(_ownedLoop, ownedLoop))
                return;
            _ownedLoop = null;
            _ownedCancellation = null;
            ownedCancellation.Dispose();
        }
    }

    internal async Task RunAsync(CancellationToken cancellationToken) {
        // A second concurrent call throws instead of running two loops that share the failure and
        // idle-due state.
        if (Interlocked.CompareExchange(ref _loopActive, 1, 0) != 0)
            throw new InvalidOperationException("The hybrid edge command dispatcher loop is already running.");

        var consecutiveFailures = 0;
        _lastIdleDue = null;
        _lastIdleDueRepeats = 0;
        _health.RecordStarted(UtcNow());
        try {
            while (true) {
                cancellationToken.ThrowIfCancellationRequested();
                _health.RecordAttempt(UtcNow());
                // Captured before the cycle runs, so a recovery that completes during the cycle
                // still ends the backoff that follows.
                Task? cloudRecovery = _cloudRecovery?.Current;
                var allowWake = false;
                TimeSpan delay;
                try {
                    // A null result throws and is then counted as a cycle failure by the general
                    // catch below.
                    HybridEdgeCommandDispatchCycleResult result = await _dispatchOnceAsync(cancellationToken)
                        .ConfigureAwait(false) ?? throw new InvalidDataException(
                            "The command dispatcher returned no cycle result.");
                    DateTimeOffset now = UtcNow();
                    if (result.Kind is not HybridEdgeCommandDispatchCycleKind.Idle) {
                        _lastIdleDue = null;
                        _lastIdleDueRepeats = 0;
                    }

                    switch (result.Kind) {
                        case HybridEdgeCommandDispatchCycleKind.Idle:
                            consecutiveFailures = 0;
                            delay = IdleDelay(result.NextDue);
                            allowWake = true;
                            // Maps the two known idle reasons to health labels; any other reason,
                            // including null, becomes "none".
                            var idleReason = string.Equals(
                                    result.Reason, "edge_command_dispatch_authentication_paused", StringComparison.Ordinal)
                                ? "authentication_required"
                                : string.Equals(result.Reason, "edge_command_dispatch_not_due",
                                    StringComparison.Ordinal)
                                    ? "not_due"
                                    : "none";
                            _health.RecordHealthy(
                                now, idleReason, now.Add(delay));
                            break;
                        case HybridEdgeCommandDispatchCycleKind.ResponseApplied:
                            consecutiveFailures = 0;
                            delay = _options.SuccessfulDrainInterval;
                            // A drained response wakes the other sync lanes. This lane then waits
                            // the fixed drain interval without listening to the wake signal.
                            _laneWake?.WakeOthers(_wakeSignal);
                            _health.RecordHealthy(now, "drain_pending", now.Add(delay));
                            break;
                        case HybridEdgeCommandDispatchCycleKind.AuthorityUnavailable:
                            consecutiveFailures = Increment(consecutiveFailures);
                            delay = CalculateFailureBackoff(consecutiveFailures);
                            _health.RecordDegraded(now, "authority_unavailable",
                                AuthorityUnavailableReason, consecutiveFailures, now.Add(delay));
                            break;
                        case HybridEdgeCommandDispatchCycleKind.AckUncertain:
                            consecutiveFailures = Increment(consecutiveFailures);
                            delay = CalculateFailureBackoff(consecutiveFailures);
                            _health.RecordDegraded(now, "ack_uncertain",
                                AckUncertainReason, consecutiveFailures, now.Add(delay));
                            break;
                        default:
                            throw new InvalidDataException(
                                "The command dispatcher returned an unsupported cycle kind.");
                    }
                } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                    throw;
                } catch (Exception exception) {
                    _lastIdleDue = null;
                    _lastIdleDueRepeats = 0;
                    consecutiveFailures = Increment(consecutiveFailures);
                    delay = CalculateFailureBackoff(consecutiveFailures);
                    DateTimeOffset now = UtcNow();
                    // Invalid-evidence exceptions get their own integrity reason code, and all
                    // other exceptions share the cycle reason code.
                    string reasonCode = exception is HybridEdgeCommandDispatchEvidenceInvalidException
                        ? IntegrityFailedReason
                        : CycleFailedReason;
                    _health.RecordDegraded(now, "retry_pending", reasonCode,
                        consecutiveFailures, now.Add(delay));
                    LogFailure(reasonCode, exception);
                }

                // The wait returns the failure count to carry on with: reset to 0 when cloud
                // recovery ends a backoff, or one higher when the wait itself fails.
                consecutiveFailures = await WaitForNextCycleAsync(
                    delay, allowWake, consecutiveFailures, cloudRecovery, cancellationToken).ConfigureAwait(false);
            }
        } finally {
            // Runs on cancellation and on any exception that escapes, and clears the flag so
            // RunAsync can be called again.
            _health.RecordStopped(UtcNow());
            Volatile.Write(ref _loopActive, 0);
        }
    }

    /// <summary>
    /// Setting _disposed under the lock makes later Start calls throw and turns repeated dispose
    /// calls into no-ops.
    /// </summary>
    public async ValueTask DisposeAsync() {
        lock (_lifecycleGate) {
            if (_disposed)
                return;
            _disposed = true;
        }

        await StopAsync(CancellationToken.None).ConfigureAwait(false);
    }

    public void Dispose() {
        // Blocks the calling thread until the owned loop has stopped.
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Loop body used by Start. Cancellation ends it quietly, and any other exception is recorded
    /// as a failed stop, for example one thrown by the fallback delay after a failed wait.
    /// </summary>
    private async Task RunOwnedLoopAsync(CancellationToken cancellationToken) {
        try {
            await RunAsync(cancellationToken).ConfigureAwait(false);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            // Owned shutdown is complete.
        } catch (Exception exception) {
            DateTimeOffset now = UtcNow();
            _health.RecordFailedStopped(now, CycleFailedReason);
            LogFailure(CycleFailedReason, exception);
        }
    }

    /// <summary>
    /// Chooses the wait after an idle cycle from the reported due time, limited by the poll
    /// interval and the repeat rule.
    /// </summary>
    private TimeSpan IdleDelay(HybridEdgeCommandDispatchNextDue? nextDue) {
        // Without a due time the worker simply polls, and repeat tracking starts over.
        if (nextDue is not { } due) {
            _lastIdleDue = null;
            _lastIdleDueRepeats = 0;
            return _options.IdlePollInterval;
        }

        // Counts how many times in a row the same lane-clock due time came back; a new due time
        // restarts the count at 0.
        if (_lastIdleDue == due.DueAtLaneClock)
            _lastIdleDueRepeats = Increment(_lastIdleDueRepeats);
        else {
            _lastIdleDue = due.DueAtLaneClock;
            _lastIdleDueRepeats = 0;
        }

        var requested = due.DueIn;
        // Clamps DueIn to the range from 50 ms to IdlePollInterval: 10 ms becomes 50 ms, and
        // anything above the poll interval becomes the poll interval.
        var bounded = requested < MinimumDueWait
            ? MinimumDueWait
            : requested > _options.IdlePollInterval
                ? _options.IdlePollInterval
                : requested;
        // Trace with DueIn 10 ms and the same due time three times: repeats go 0, 1, 2. Only the
        // third report exceeds the allowance of 1, so bounded 50 ms is raised to 250 ms.
        return _lastIdleDueRepeats > RepeatedDueAllowance && bounded < RepeatedDueWait
            ? RepeatedDueWait
            : bounded;
    }

    private const int RepeatedDueAllowance = 1;

    /// <summary>
    /// Idle cycles wait on the wake signal. Failures wait on backoff raced against cloud recovery
    /// when a recovery task exists. Drained cycles, and failures without a recovery task, use the
    /// plain fallback delay.
    /// </summary>
    private async Task<int> WaitForNextCycleAsync(TimeSpan delay, bool allowWake,
        int consecutiveFailures, Task? cloudRecovery, CancellationToken cancellationToken) {
        try {
            if (allowWake)
                await _wakeSignal.WaitAsync(delay, cancellationToken).ConfigureAwait(false);
            else if (cloudRecovery is not null && consecutiveFailures > 0) {
                if (await WaitForBackoffOrCloudRecoveryAsync(
                    delay, cloudRecovery, cancellationToken).ConfigureAwait(false)) {
                    _logger.LogInformation(
                        "Hybrid Edge sync lane ends its backoff: Cloud answers again. FailuresBefore={FailuresBefore}",
                        consecutiveFailures);
                    // A recovered cloud connection ends the backoff and resets the failure count,
                    // so the next failure starts again from the initial backoff.
                    return 0;
                }
            } else
                await _fallbackDelay.DelayAsync(delay, cancellationToken).ConfigureAwait(false);
            return consecutiveFailures;
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            throw;
        } catch (Exception exception) {
            int failures = Increment(consecutiveFailures);
            TimeSpan backoff = CalculateFailureBackoff(failures);
            DateTimeOffset now = UtcNow();
            _health.RecordDegraded(now, "retry_pending", WaitFailedReason,
                failures, now.Add(backoff));
            LogFailure(WaitFailedReason, exception);
            await _fallbackDelay.DelayAsync(backoff, cancellationToken).ConfigureAwait(false);
            return failures;
        }
    }

    private async Task<bool> WaitForBackoffOrCloudRecoveryAsync(TimeSpan delay,
        Task cloudRecovery, CancellationToken cancellationToken) {
        // A recovery that had already completed when it was captured ends the backoff at once,
        // without starting a delay.
        if (cloudRecovery.IsCompleted)
            return true;
        // A linked source, so the delay can be cancelled when recovery wins and still follows
        // outer cancellation.
        using var backoff = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task delayTask = _fallbackDelay.DelayAsync(delay, backoff.Token);
        if (!ReferenceEquals(await Task.WhenAny(delayTask, cloudRecovery).ConfigureAwait(false), cloudRecovery)) {
            // Delay won: awaiting it passes on its exception or cancellation to the caller.
            await delayTask.ConfigureAwait(false);
            return false;
        }
        await backoff.CancelAsync().ConfigureAwait(false);
        // The abandoned delay may still fault, so its exception is read off to keep it from going
        // unobserved.
        _ = delayTask.ContinueWith(task => task.Exception,
            CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion |
            TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        // If the outer token was cancelled at the same time, cancellation takes precedence over
        // reporting recovery.
        cancellationToken.ThrowIfCancellationRequested();
        return true;
    }

    /// <summary>
    /// Example with initial 1 s, maximum 60 s, jitter ratio 0.2 and 3 failures: the exponent is 2,
    /// so the base is 4 s. A sample of 0.5 gives a factor of 1.0 and 4 s, and a sample of 1.0 gives
    /// 4.8 s. The exponent cap of 30 and the clamp keep the result between 1 ms and the maximum.
    /// </summary>
    private TimeSpan CalculateFailureBackoff(int consecutiveFailures) {
        var exponent = Math.Min(
            Math.Max(consecutiveFailures - 1, 0),
            30);
        double multiplier = Math.Pow(2d, exponent);
        double baseDelay = Math.Min(
            _options.InitialFailureBackoff.TotalMilliseconds * multiplier,
            _options.MaximumFailureBackoff.TotalMilliseconds);
        double sample = ReadJitterSample();
        double jitterFactor = 1d - _options.JitterRatio + 2d * _options.JitterRatio * sample;
        return TimeSpan.FromMilliseconds(Math.Clamp(
            baseDelay * jitterFactor, 1d, _options.MaximumFailureBackoff.TotalMilliseconds));
    }

    private double ReadJitterSample() {
        try {
            double sample = _jitterSource.NextUnitInterval();
            // NaN, infinite and out-of-range samples, as well as a throwing source, fall back to
            // 0.5, which gives a jitter factor of exactly 1.
            return double.IsFinite(sample) && sample is >= 0d and <= 1d
                ? sample
                : 0.5d;
        } catch (Exception exception) {
            LogFailure("edge_command_dispatch_jitter_failed", exception);
            return 0.5d;
        }
    }

    /// <summary>
    /// Logs only the exception type name in the message text, and attaches the exception itself to
    /// the log entry.
    /// </summary>
    private void LogFailure(string reasonCode, Exception exception) {
        _logger.LogWarning(exception,
            "Hybrid edge command dispatcher degraded. reasonCode={ReasonCode} failureType={FailureType}",
            reasonCode, exception.GetType().Name);
    }

    /// <summary>
    /// Normalizes the provider's time to a zero offset, so recorded times and due comparisons share
    /// one offset.
    /// </summary>
    private DateTimeOffset UtcNow() => _timeProvider.GetUtcNow().ToUniversalTime();

    /// <summary>
    /// Saturating increment, so a very long failure streak stays at int.MaxValue instead of
    /// wrapping negative.
    /// </summary>
    private static int Increment(int value) => value == int.MaxValue ? int.MaxValue : value + 1;
}
