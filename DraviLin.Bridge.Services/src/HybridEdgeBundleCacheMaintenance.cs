using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Diagnostics;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Carries only the cache worker's bounded aggregate state. It never exposes a
/// store path, eligibility value, request identity, or client-generated time.
/// </summary>
internal sealed record HybridEdgeBundleCacheMaintenanceSnapshot(
    string State,
    DateTimeOffset? LastAttemptUtc,
    DateTimeOffset? LastSuccessUtc,
    int DeletedCount,
    string? ReasonCode);

/// <summary>Thread-safe in-process diagnostic state for cache maintenance.</summary>
internal sealed class HybridEdgeBundleCacheMaintenanceStatus
{
    // The whole immutable record is replaced in one operation.
    private HybridEdgeBundleCacheMaintenanceSnapshot _snapshot = new(
        "not_started",
        LastAttemptUtc: null,
        LastSuccessUtc: null,
        DeletedCount: 0,
        ReasonCode: null);

    internal HybridEdgeBundleCacheMaintenanceSnapshot GetSnapshot()
    {
        // The snapshot is an immutable record replaced whole, so a volatile read returns a
        // consistent set of fields without a lock.
        return Volatile.Read(in _snapshot);
    }

    internal void RecordSuccess(DateTimeOffset attemptedAtUtc, int deletedCount)
    {
        if (deletedCount < 0) throw new ArgumentOutOfRangeException(nameof(deletedCount));

        // Attempt and success share one normalised UTC instant, so the two fields always match
        // after a success.
        var attemptedUtc = attemptedAtUtc.ToUniversalTime();
        Volatile.Write(
            ref _snapshot,
            new HybridEdgeBundleCacheMaintenanceSnapshot(
                State: "healthy",
                LastAttemptUtc: attemptedUtc,
                LastSuccessUtc: attemptedUtc,
                DeletedCount: deletedCount,
                ReasonCode: null));
    }

    internal void RecordFailure(
        DateTimeOffset? attemptedAtUtc,
        int deletedCount,
        HybridEdgeBundleCacheMaintenanceFailureCode failureCode)
    {
        if (deletedCount < 0) throw new ArgumentOutOfRangeException(nameof(deletedCount));

        // Read-then-write is not atomic. It relies on the run gate to keep two recorders from
        // racing, or one LastSuccessUtc could be lost.
        var previous = Volatile.Read(in _snapshot);
        Volatile.Write(
            ref _snapshot,
            new HybridEdgeBundleCacheMaintenanceSnapshot(
                State: "degraded",
                LastAttemptUtc: attemptedAtUtc?.ToUniversalTime() ?? previous.LastAttemptUtc,
                LastSuccessUtc: previous.LastSuccessUtc,
                DeletedCount: deletedCount,
                ReasonCode: ToReasonCode(failureCode)));
    }

    private static string ToReasonCode(HybridEdgeBundleCacheMaintenanceFailureCode failureCode)
    {
        return failureCode switch
        {
            HybridEdgeBundleCacheMaintenanceFailureCode.ProtectedClockUnavailable =>
                "protected_clock_unavailable",
            HybridEdgeBundleCacheMaintenanceFailureCode.CleanupFailed =>
                "cleanup_failed",
            _ => throw new ArgumentOutOfRangeException(nameof(failureCode))
        };
    }

    public override string ToString()
    {
        var snapshot = GetSnapshot();
        return $"{nameof(HybridEdgeBundleCacheMaintenanceStatus)} {{ " +
            $"State = {snapshot.State}, " +
            $"ReasonCode = {snapshot.ReasonCode ?? "none"}, " +
            $"DeletedCount = {snapshot.DeletedCount}, " +
            "CacheIdentity = [PROTECTED] }";
    }
}

internal sealed class HybridEdgeBundleCacheMaintenance : IDisposable
{
    internal static readonly TimeSpan DefaultInterval = TimeSpan.FromMinutes(15);
    internal const int DefaultMaximumBatchesPerRun = 4;
    private const int ActiveState = 0;
    private const int RetiredState = 1;
    private const int DisposedState = 2;

    private readonly Func<DateTimeOffset, int, CancellationToken, Task<int>> _cleanupExpiredAsync;
    private readonly Func<int, CancellationToken, Task<int>> _trimRetainedAsync;
    private readonly Func<DateTimeOffset, HybridEdgeCurrentStaffSnapshot, int, CancellationToken, Task<int>>?
        _cleanupKeepingCurrentStaffAsync;
    private readonly Func<CancellationToken, Task<HybridEdgeCurrentStaffSnapshot>>?
        _readCurrentStaffScopes;
    private readonly IHybridEdgeBundleClockHighWater _clockHighWater;
    private readonly HybridEdgeBundleCacheMaintenanceStatus _status;
    private readonly ILogger<HybridEdgeBundleCacheMaintenance> _logger;
    private readonly TimeProvider _delayTimeProvider;
    private readonly TimeSpan _interval;
    private readonly int _maximumRowsPerBatch;
    private readonly int _maximumBatchesPerRun;
    private readonly SemaphoreSlim _runGate = new(1, 1);
    private readonly object _lifecycleGate = new();
    private CancellationTokenSource? _lifetimeCancellation;
    private Task _retirementCancellationTask = Task.CompletedTask;
    private Task? _loopTask;
    private int _lifecycleState;

    // Once a run leaves expired rows it could not delete within its bounded
    // batch cap, the scheduled cycle waits only the catch-up interval before
    // the next run, for as long as that per-run backlog persists.

    /// <summary>
    /// Set true when the last batch of a run came back full, so more rows may
    /// still be waiting. Written by the run on the run gate; read by the loop
    /// and the run report.
    /// </summary>
    private bool _hasRemainingWork;

    /// <summary>
    /// The delay the run loop uses before its next run: the catch-up interval
    /// while the last run was backlogged, otherwise the configured cadence.
    /// </summary>
    internal TimeSpan NextRunDelay =>
        Volatile.Read(in _hasRemainingWork) && _interval > CatchUpInterval
            ? CatchUpInterval
            : _interval;

    // Stopwatch timestamp of the first run in the current episode that could
    // not read the current staff. Zero means the last run read the staff
    // cleanly.
    private long _staffUnreadableSince;

    // The catch-up's diagnostic line state. These fields are touched only
    // from ReportRun on the run gate.
    private int _runsSinceLine;
    private int _deletedSinceLine;
    private double _runMsSinceLine;
    private double _longestRunMs;
    private long _lastRunLineAt;

    /// <summary>
    /// While the current staff stays unreadable, expired copies are kept for
    /// up to this long; after that the plain expiry applies again.
    /// </summary>
    private static readonly TimeSpan StaffUnknownKeepLimit = TimeSpan.FromHours(6);

    /// <summary>No line sooner than this between two bounded runs.</summary>
    private static readonly TimeSpan RunLineInterval = TimeSpan.FromMinutes(1);

    private static Func<DateTimeOffset, int, CancellationToken, Task<int>>
        CreateCleanupDelegate(
            LocalNodeEdgeBundleCacheStore cacheStore)
    {
        ArgumentNullException.ThrowIfNull(cacheStore);
        return cacheStore.CleanupExpiredAsync;
    }

    private static Func<int, CancellationToken, Task<int>>
        CreateTrimDelegate(
            LocalNodeEdgeBundleCacheStore cacheStore)
    {
        ArgumentNullException.ThrowIfNull(cacheStore);
        return cacheStore.TrimRetainedAsync;
    }

    /// <summary>
    /// Runtime form: cleans the given cache store at the default cadence and batch bounds. With a
    /// current staff reader, expired copies that current staff still read are kept.
    /// </summary>
    internal HybridEdgeBundleCacheMaintenance(
        LocalNodeEdgeBundleCacheStore cacheStore,
        IHybridEdgeBundleClockHighWater clockHighWater,
        HybridEdgeBundleCacheMaintenanceStatus status,
        ILogger<HybridEdgeBundleCacheMaintenance> logger,
        TimeProvider delayTimeProvider,
        Func<CancellationToken, Task<HybridEdgeCurrentStaffSnapshot>>? currentStaffSnapshotReader = null)
        : this(
            CreateCleanupDelegate(cacheStore),
            CreateTrimDelegate(cacheStore),
            clockHighWater,
            status,
            logger,
            delayTimeProvider,
            DefaultInterval,
            64,
            DefaultMaximumBatchesPerRun)
    {
        if (currentStaffSnapshotReader is not null)
        {
            _readCurrentStaffScopes = currentStaffSnapshotReader;
            _cleanupKeepingCurrentStaffAsync = cacheStore.CleanupExpiredAsync;
        }
    }

    internal HybridEdgeBundleCacheMaintenance(
        Func<DateTimeOffset, int, CancellationToken, Task<int>> cleanupExpiredAsync,
        Func<int, CancellationToken, Task<int>>? trimRetainedAsync,
        IHybridEdgeBundleClockHighWater clockHighWater,
        HybridEdgeBundleCacheMaintenanceStatus status,
        ILogger<HybridEdgeBundleCacheMaintenance> logger,
        TimeProvider delayTimeProvider,
        TimeSpan interval,
        int maximumRowsPerBatch,
        int maximumBatchesPerRun)
    {
        _cleanupExpiredAsync = cleanupExpiredAsync ??
            throw new ArgumentNullException(nameof(cleanupExpiredAsync));
        // A missing trim delegate means no trimming.
        _trimRetainedAsync = trimRetainedAsync ?? ((_, _) => Task.FromResult(0));
        _clockHighWater = clockHighWater ?? throw new ArgumentNullException(nameof(clockHighWater));
        _status = status ?? throw new ArgumentNullException(nameof(status));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _delayTimeProvider = delayTimeProvider ?? throw new ArgumentNullException(nameof(delayTimeProvider));
        if (interval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(interval));
        // The row cap is 1 to 64 per batch, and the batch cap is 1 to 4 per run. Together they
        // bound every run's work.
        if (maximumRowsPerBatch is < 1 or > 64) throw new ArgumentOutOfRangeException(nameof(maximumRowsPerBatch));
        if (maximumBatchesPerRun is < 1 or > DefaultMaximumBatchesPerRun) {
            throw new ArgumentOutOfRangeException(nameof(maximumBatchesPerRun));
        }
        _interval = interval;
        _maximumRowsPerBatch = maximumRowsPerBatch;
        _maximumBatchesPerRun = maximumBatchesPerRun;
    }

    internal void Start()
    {
        lock (_lifecycleGate)
        {
            ThrowIfNotActive();
            // A running loop makes Start a no-op. A finished loop, such as one that ended on an
            // unexpected exception, can be restarted.
            if (_loopTask is not null && !_loopTask.IsCompleted) return;
            // A finished loop's cancellation source is replaced before a new
            // loop starts.
            _lifetimeCancellation?.Dispose();
            _lifetimeCancellation = new CancellationTokenSource();
            var lifetimeCancellation = _lifetimeCancellation;
            _loopTask = Task.Run(
                () =>
                    RunLoopAsync(lifetimeCancellation.Token),
                CancellationToken.None);
        }
    }

    internal async Task<int> RunOnceAsync(
        CancellationToken cancellationToken = default)
    {
        ThrowIfNotActive();
        // Scheduled and direct runs share one gate instead of competing for
        // the same store.
        await _runGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfNotActive();
            return await RunOnceCoreAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _runGate.Release();
        }
    }

    /// <summary>
    /// Retires the worker and requests cancellation without blocking.
    /// Idempotent, and safe to call after the disposal has already completed.
    /// </summary>
    internal void Retire()
    {
        lock (_lifecycleGate)
        {
            if (_lifecycleState != ActiveState) return;
            // The state moves to Retired under the lock, before cancellation is requested, so
            // RunOnceAsync callers that start after this are rejected.
            Volatile.Write(ref _lifecycleState, RetiredState);
            // CancelAsync runs the token callbacks without blocking the caller. Its task is kept
            // so that disposal can wait for it.
            _retirementCancellationTask =
                _lifetimeCancellation?.CancelAsync() ?? Task.CompletedTask;
        }
    }

    internal async Task DrainAsync(
        CancellationToken cancellationToken = default)
    {
        Retire();
        // The loop completes only after the cancellation request reaches the
        // background task.
        Task retirementCancellationTask;
        Task? loopTask;
        lock (_lifecycleGate)
        {
            // Once disposed, the cancellation source is already released, so there is nothing to
            // wait for.
            if (_lifecycleState == DisposedState) return;
            retirementCancellationTask = _retirementCancellationTask;
            loopTask = _loopTask;
        }
        await retirementCancellationTask
            .WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        if (loopTask is not null)
        {
            await loopTask.WaitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        // A direct RunOnce can be the operation to drain. By taking the same
        // gate, we wait for it before
        // releasing its disposable cancellation/task resources.
        await _runGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            CompleteDisposal();
        }
        finally
        {
            _runGate.Release();
        }
    }

    public void Dispose()
    {
        Retire();
        TryCompleteDisposal();
    }

    private async Task<int> RunOnceCoreAsync(CancellationToken cancellationToken)
    {
        var runStarted = Stopwatch.GetTimestamp();
        var deleted = await RunBatchesAsync(cancellationToken).ConfigureAwait(false);
        ReportRun(deleted, Stopwatch.GetElapsedTime(runStarted).TotalMilliseconds);
        return deleted;
    }

    /// <summary>
    /// Records every run in the field timing and, once something was deleted,
    /// writes one aggregate line: on every backlogged run, otherwise at most
    /// once per line interval. Never throws.
    /// </summary>
    private void ReportRun(int deleted, double runMs)
    {
        try
        {
            HybridEdgeFieldTiming.Record("cache.cleanup.run", runMs);
            // These counters are not synchronised. They rely on every caller holding _runGate,
            // which RunOnceAsync guarantees.
            _runsSinceLine++;
            _deletedSinceLine += deleted;
            _runMsSinceLine += runMs;
            _longestRunMs = Math.Max(_longestRunMs, runMs);

            var now = Stopwatch.GetTimestamp();
            var backlogLeft = Volatile.Read(in _hasRemainingWork);
            // A line is written only when something was deleted since the last line. The first
            // line is written at once (_lastRunLineAt is 0), a backlogged run always gets a line,
            // and otherwise lines are at least a minute apart. Runs that delete nothing still add
            // to the run count and timing.
            var lineDue = _deletedSinceLine > 0 &&
                (backlogLeft ||
                    _lastRunLineAt == 0 ||
                    Stopwatch.GetElapsedTime(_lastRunLineAt, now) >= RunLineInterval);
            if (lineDue)
            {
                _logger.LogInformation(
                    "Hybrid edge bundle cache cleanup. Runs={Runs}, Deleted={Deleted}, " +
                    "TotalMs={TotalMs}, LongestRunMs={LongestRunMs}, BacklogLeft={BacklogLeft}",
                    _runsSinceLine, _deletedSinceLine,
                    Math.Round(_runMsSinceLine), Math.Round(_longestRunMs), backlogLeft);
                _lastRunLineAt = now;
                _runsSinceLine = 0;
                _deletedSinceLine = 0;
                _runMsSinceLine = 0;
                _longestRunMs = 0;
            }
        }
        catch (Exception)
        {
            // Telemetry must not change maintenance behaviour.
        }
    }

    private async Task<int> RunBatchesAsync(
        CancellationToken cancellationToken)
    {
        // Cleared at the start of every run; only a run that completes its
        // batches sets it again.
        Volatile.Write(ref _hasRemainingWork, false);
        DateTimeOffset trustedNow;
        try
        {
            // Expiry is judged against the protected high-water clock, not the delay TimeProvider
            // or the wall clock. If that clock fails, the run deletes nothing.
            trustedNow = (await _clockHighWater
                    .GetTrustedUtcNowAsync(cancellationToken)
                    .ConfigureAwait(false))
                .ToUniversalTime();
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            // attemptedAtUtc is null because no trusted time exists. RecordFailure then keeps the
            // previous LastAttemptUtc instead of recording an untrusted one.
            _status.RecordFailure(
                attemptedAtUtc: null,
                deletedCount: 0,
                HybridEdgeBundleCacheMaintenanceFailureCode.ProtectedClockUnavailable);
            LogFailure(
                HybridEdgeBundleCacheMaintenanceFailureCode.ProtectedClockUnavailable,
                exception);

            return 0;
        }

        // Read the current staff once per run. When the read fails, expiry is
        // skipped until the keep limit passes, so a momentarily unreadable
        // local store cannot discard a site's last recoverable copy.
        HybridEdgeCurrentStaffSnapshot? currentStaff = null;
        var skipExpiredCleanup = false;
        if (_readCurrentStaffScopes is not null)
        {
            try
            {
                currentStaff = await _readCurrentStaffScopes(cancellationToken)
                    .ConfigureAwait(false);
                Volatile.Write(ref _staffUnreadableSince, 0L);
            }
            catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception)
                when (exception is not OutOfMemoryException
                    and not StackOverflowException
                    and not AccessViolationException)
            {
                currentStaff = null;

                // The keep limit counts from the first failed read of this
                // episode.
                var unreadableSince =
                    Volatile.Read(in _staffUnreadableSince);
                // Zero is the "readable" marker. Stopwatch.GetTimestamp is assumed never to return
                // zero, so a real start time cannot be mistaken for a clean read.
                if (unreadableSince == 0)
                {
                    unreadableSince = Stopwatch.GetTimestamp();
                    Volatile.Write(
                        ref _staffUnreadableSince, unreadableSince);
                }
                // The limit is measured from the first failed read of the episode, not from the
                // latest one. For example, failed reads at 0 h and 5 h 59 m skip expiry, and a
                // failed read at 6 h 1 m deletes expired copies again. A successful read resets
                // the episode to zero.
                skipExpiredCleanup = Stopwatch.GetElapsedTime(
                        unreadableSince) < StaffUnknownKeepLimit;
                if (skipExpiredCleanup)
                {
                    _logger.LogDebug(
                        exception,
                        "Hybrid edge bundle cache maintenance could not read the " +
                        "current staff; this run deletes no expired copy.");
                }
                else
                {
                    _logger.LogDebug(
                        exception,
                        "Hybrid edge bundle cache maintenance could not read the " +
                        "current staff for hours; the 24-hour rule applies this run.");
                }
            }
        }

        var totalDeleted = 0;
        var reachedCap = false;
        for (var batch = 0; batch < _maximumBatchesPerRun; batch++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int expiredDeleted;
            int trimmed;
            try
            {
                // When the staff read failed, currentStaff is null and skipExpiredCleanup is set
                // only inside the keep limit. Past the limit, a configured
                // _cleanupKeepingCurrentStaffAsync still receives the null through the
                // null-forgiving operator, so that delegate must accept a null snapshot.
                expiredDeleted = skipExpiredCleanup
                    ? 0
                    : _cleanupKeepingCurrentStaffAsync is not null
                        ? await _cleanupKeepingCurrentStaffAsync(
                            trustedNow, currentStaff!, _maximumRowsPerBatch, cancellationToken)
                            .ConfigureAwait(false)
                        : await _cleanupExpiredAsync(
                            trustedNow,
                            _maximumRowsPerBatch,
                            cancellationToken)
                            .ConfigureAwait(false);
                // Each delegate must report a count between zero and the batch size. A larger
                // count would break the cap test below and the per-run bound, so it is treated as
                // a store fault and recorded as cleanup_failed.
                if (expiredDeleted < 0 || expiredDeleted > _maximumRowsPerBatch)
                {
                    throw new InvalidDataException(
                        "Edge bundle cache maintenance exceeded its bounded batch.");
                }
                trimmed = await _trimRetainedAsync(_maximumRowsPerBatch, cancellationToken)
                    .ConfigureAwait(false);
                if (trimmed < 0 || trimmed > _maximumRowsPerBatch)
                {
                    throw new InvalidDataException(
                        "Edge bundle cache retention exceeded its bounded batch.");
                }
            }
            catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception)
            {
                // totalDeleted counts only the batches that finished before the failure. Rows from
                // earlier batches in this run stay deleted and are reported.
                _status.RecordFailure(
                    trustedNow,
                    totalDeleted,
                    HybridEdgeBundleCacheMaintenanceFailureCode.CleanupFailed);
                LogFailure(
                    HybridEdgeBundleCacheMaintenanceFailureCode.CleanupFailed,
                    exception);

                // The failure is returned as a partial count and is not rethrown. The scheduled
                // loop therefore keeps running, and _hasRemainingWork stays false, so the next run
                // waits the full interval.
                return totalDeleted;
            }

            // Checked addition guards the total. With at most 64 rows and 4 batches, a run deletes
            // no more than 2 × 64 × 4 = 512 rows, far from overflow.
            totalDeleted = checked(totalDeleted + expiredDeleted + trimmed);
            // A full expiry batch or a full trim batch both count as a backlog. For example, with
            // 16 rows per batch, 16 expired and 3 trimmed means another batch runs, while 15 and 3
            // stops the loop.
            reachedCap = expiredDeleted == _maximumRowsPerBatch
                || trimmed == _maximumRowsPerBatch;
            // The loop stops at the first batch that comes back short. A run that uses every batch
            // and still ends full leaves reachedCap true, and that marks the backlog.
            if (!reachedCap) break;
        }

        // A run whose last batch came back full is catch-up work: the
        // scheduled cycle keeps using the catch-up interval until a run
        // drains its bounded backlog.
        Volatile.Write(ref _hasRemainingWork, reachedCap);
        _status.RecordSuccess(trustedNow, totalDeleted);
        return totalDeleted;
    }

    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The first run waits out the startup quiet period, counted from
            // the first use of this type, unless the configured cadence is no
            // longer than the catch-up interval.
            var quietPeriod = StartupQuietPeriod - Stopwatch.GetElapsedTime(FirstStartedAt);
            // A cadence at or under the catch-up interval skips the quiet period entirely.
            if (quietPeriod > TimeSpan.Zero && _interval > CatchUpInterval)
            {
                await Task.Delay(quietPeriod, _delayTimeProvider, cancellationToken)
                    .ConfigureAwait(false);
            }
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Going through RunOnceAsync makes the loop share the run gate with direct
                // callers. After Retire, it throws ObjectDisposedException, which the catch below
                // treats as an end only once cancellation was requested.
                await RunOnceAsync(cancellationToken)
                    .ConfigureAwait(false);
                await Task.Delay(
                    NextRunDelay,
                    _delayTimeProvider,
                    cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            // Retirement or Dispose ended this worker.
        }
        catch (ObjectDisposedException)
            when (cancellationToken.IsCancellationRequested)
        {
            // Disposal raced the cancellation request.
        }
        catch (Exception exception)
        {
            // Any other exception ends the loop for good. Start can launch a new one only while
            // the worker is still active.
            _status.RecordFailure(
                attemptedAtUtc: null,
                deletedCount: 0,
                HybridEdgeBundleCacheMaintenanceFailureCode.CleanupFailed);
            LogFailure(
                HybridEdgeBundleCacheMaintenanceFailureCode.CleanupFailed,
                exception);
        }
    }

    /// <summary>
    /// The delay between runs while the last run left a backlog; the loop
    /// returns to the configured cadence once caught up.
    /// </summary>
    internal static readonly TimeSpan CatchUpInterval = TimeSpan.FromSeconds(5);

    internal static readonly TimeSpan StartupQuietPeriod =
        TimeSpan.FromMinutes(5);

    /// <summary>First use of this type; the quiet period counts from here.</summary>
    private static readonly long FirstStartedAt = Stopwatch.GetTimestamp();

    private void TryCompleteDisposal()
    {
        lock (_lifecycleGate)
        {
            // Dispose completes only when the cancellation has finished and the loop is done.
            // Otherwise it returns, and DrainAsync must complete the disposal.
            if (_lifecycleState == DisposedState) return;
            // Never wait or block here; an unfinished worker is completed by
            // DrainAsync instead.
            if (!(_retirementCancellationTask.IsCompletedSuccessfully &&
                (_loopTask is null || _loopTask.IsCompleted)))
            {
                return;
            }
        }

        // A zero timeout means a run holding the gate leaves disposal to DrainAsync instead of
        // blocking the caller.
        if (!_runGate.Wait(0)) return;
        try
        {
            CompleteDisposal();
        }
        finally
        {
            _runGate.Release();
        }
    }

    private void CompleteDisposal()
    {
        CancellationTokenSource? cancellationSource;
        lock (_lifecycleGate)
        {
            if (_lifecycleState == DisposedState) return;
            // Reaching here active would mean disposing a worker that was never retired. Both
            // callers retire first.
            if (_lifecycleState != RetiredState)
            {
                throw new InvalidOperationException(
                    "Cache maintenance must retire before disposal.");
            }
            cancellationSource = _lifetimeCancellation;
            _lifetimeCancellation = null;
            _loopTask = null;
            _retirementCancellationTask = Task.CompletedTask;
            Volatile.Write(ref _lifecycleState, DisposedState);
        }
        // The source is disposed outside the lock, after the fields are cleared, so no later path
        // can reach a disposed source through _lifetimeCancellation.
        cancellationSource?.Dispose();
    }

    private void ThrowIfNotActive()
    {
        ObjectDisposedException.ThrowIf(
            Volatile.Read(in _lifecycleState) != ActiveState,
            this);
    }

    private void LogFailure(
        HybridEdgeBundleCacheMaintenanceFailureCode failureCode,
        Exception exception)
    {
        // The message carries only the reason code and the exception type name, never the message
        // or stack, so store details stay out of the log.
        _logger.LogWarning(
            "Hybrid edge bundle cache maintenance degraded. " +
            "reasonCode={ReasonCode} failureType={FailureType}",
            failureCode == HybridEdgeBundleCacheMaintenanceFailureCode.ProtectedClockUnavailable
                ? "protected_clock_unavailable"
                : "cleanup_failed",
            exception.GetType().Name);
    }
}
