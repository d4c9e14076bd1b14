using System.Threading;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Runs a bundle refresh again when it failed only because the Cloud could not be reached.
/// </summary>
/// <remarks>
/// The registry is bounded and expiring so an item that keeps failing can never grow it without limit and
/// never sit here forever:
/// <list type="bullet">
/// <item><description>each job gets 15, 30 and 60 seconds between successive retries, and timed retries
/// stop once they would fall more than ten minutes after its first failure;</description></item>
/// <item><description>a job is forgotten two hours after its first failure, and when the table is full
/// the job with the oldest first failure makes room for a new one;</description></item>
/// <item><description>when the Cloud answers again every job that is not running is re-armed after a
/// short random pause.</description></item>
/// </list>
/// </remarks>
internal sealed partial class HybridEdgeFailedRefreshRetry : IDisposable
{
    /// <summary>How many failed refreshes are kept at a time.</summary>
    internal const int MaximumEntries = 32;

    /// <summary>The pauses between successive retries of one job.</summary>
    internal static readonly TimeSpan[] RetrySteps =
    {
        TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60),
    };

    /// <summary>How long after the first failure timed retries are still scheduled.</summary>
    internal static readonly TimeSpan TimedRetryWindow = TimeSpan.FromMinutes(10);

    /// <summary>How long after its first failure a job is kept.</summary>
    internal static readonly TimeSpan KeepForRecovery = TimeSpan.FromHours(2);

    /// <summary>The largest random pause added before a retry once the Cloud answers again.</summary>
    internal static readonly TimeSpan MaximumRecoveryJitter = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The shortest time after a job was last queued before a read may run it again.
    /// </summary>
    internal static readonly TimeSpan ReadRetryFloor = TimeSpan.FromSeconds(5);

    private readonly Action<string, object> _rerun;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    private readonly Func<TimeSpan> _jitter;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private ITimer? _timer;
    private bool _disposed;

    internal HybridEdgeFailedRefreshRetry(
        Action<string, object> rerun,
        ILogger logger,
        TimeProvider? time = null,
        Func<TimeSpan>? jitter = null)
    {
        _rerun = rerun ?? throw new ArgumentNullException(nameof(rerun));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _time = time ?? TimeProvider.System;
        _jitter = jitter ?? (() => TimeSpan.FromMilliseconds(Random.Shared.NextDouble() * MaximumRecoveryJitter.TotalMilliseconds));
    }

    /// <summary>How many jobs are kept.</summary>
    internal int Count { get { lock (_gate) return _entries.Count; } }

    /// <summary>Whether a job is kept.</summary>
    internal bool Contains(string key) { lock (_gate) return _entries.ContainsKey(key); }

    /// <summary>
    /// Keeps a job whose refresh failed only because the Cloud could not be asked, so it is run
    /// again later.
    /// </summary>
    internal void RememberTransportFailure(string key, object payload)
    {
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            // Once disposed, no entries are added and no timer is created again.
            if (_disposed)
            {
                return;
            }

            PruneLocked(now);
            if (!_entries.TryGetValue(key, out var entry))
            {
                if (_entries.Count >= MaximumEntries)
                {
                    // When the table is full, the entry with the earliest first failure is
                    // evicted, so the count never goes past MaximumEntries.
                    var stalest = _entries.MinBy(pair => pair.Value.FirstFailedAt).Key;
                    _entries.Remove(stalest);
                }

                entry = new Entry(payload, now);
                _entries[key] = entry;
                _logger.LogDebug(
                    "A bundle refresh failed because Cloud could not be reached; it is run again when Cloud answers. Key={Key}",
                    key);
            }

            // An existing job keeps its FirstFailedAt, so the ten-minute and two-hour windows
            // still count from the first failure even when a new payload replaces the old one.
            entry.Payload = payload;
            entry.Running = false;
            entry.Failures = Math.Min(entry.Failures + 1, 1000);
            // Failures counts from 1 here, so the first failure waits 15 s, the second 30 s, and
            // every later one 60 s; the cap of 1000 keeps the counter from overflowing.
            var step = RetrySteps[Math.Min(entry.Failures, RetrySteps.Length) - 1];
            var dueAt = now + step;
            // A retry that would land more than ten minutes after the first failure gets no due
            // time, so the job waits for a read or for the Cloud to answer again; e.g. first
            // failure at 0:00 and a failure at 9:50 gives 10:50, which is dropped.
            entry.DueAt = dueAt - entry.FirstFailedAt <= TimedRetryWindow ? dueAt : null;
            ArmLocked(now);
        }
    }

    /// <summary>Forgets a job whose refresh or push has succeeded.</summary>
    internal void Forget(string key)
    {
        lock (_gate)
        {
            _entries.Remove(key);
        }
    }

    /// <summary>
    /// Re-arms every job that is not running once the Cloud answers again. The jitter spreads the
    /// retries of many kiosks that reconnect at the same moment so they do not hit the Cloud together.
    /// </summary>
    internal void CloudAnswersAgain()
    {
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            PruneLocked(now);
            foreach (var entry in _entries.Values)
            {
                // A job marked running for two minutes or more counts as stalled and is re-armed
                // like an idle one.
                if (!entry.IsRunning(now))
                {
                    entry.Running = false;
                    // Each job gets its own jitter of 0 to 2 seconds, so jobs that are due
                    // together do not all fire at the same moment.
                    entry.DueAt = now + _jitter();
                }
            }

            ArmLocked(now);
        }
    }

    /// <summary>
    /// Lets a kept job run again right away. Returns false when nothing is kept for the key, the job
    /// is still running, or it was queued less than <see cref="ReadRetryFloor"/> ago.
    /// </summary>
    /// <param name="payload">When given, takes the place of the payload kept for the job.</param>
    internal bool RunOnRead(string key, object? payload = null)
    {
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            if (_disposed || !_entries.TryGetValue(key, out var entry))
            {
                return false;
            }

            if (payload is not null)
            {
                entry.Payload = payload;
            }

            // The payload is swapped before this check, so a rejected read still leaves the newest
            // payload for the next run.
            if (entry.IsRunning(now) || now - entry.LastQueuedAt < ReadRetryFloor)
            {
                return false;
            }

            entry.Running = false;
            entry.DueAt = now;
            ArmLocked(now);
            return true;
        }
    }

    /// <summary>Drops every job whose first failure is older than <see cref="KeepForRecovery"/>.</summary>
    private void PruneLocked(DateTimeOffset now)
    {
        // The keys are copied with ToArray first because removing from a dictionary while it is
        // being enumerated throws.
        foreach (var key in _entries
                     .Where(pair => now - pair.Value.FirstFailedAt > KeepForRecovery)
                     .Select(pair => pair.Key).ToArray())
        {
            _entries.Remove(key);
        }
    }

    private void ArmLocked(DateTimeOffset now)
    {
        // The timer is set only for the earliest due time; jobs with no DueAt never move it, and
        // when none are due the timer is stopped and not disposed.
        var next = _entries.Values.Where(entry => entry.DueAt.HasValue).Select(entry => entry.DueAt!.Value)
            .DefaultIfEmpty(DateTimeOffset.MaxValue).Min();
        if (next == DateTimeOffset.MaxValue)
        {
            _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            return;
        }

        var wait = next - now;
        // A due time already in the past fires right away and does not raise on a negative period.
        if (wait < TimeSpan.Zero)
        {
            wait = TimeSpan.Zero;
        }

        // The timer is created lazily as one-shot; each call to Change replaces the previous
        // schedule.
        _timer ??= _time.CreateTimer(_ => RunDue(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _timer.Change(wait, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Timer callback: every job whose due time has come and that is not running is marked running
    /// and handed to the rerun delegate outside the lock; the timer is then armed for the next due
    /// job. A rerun that throws is logged and does not stop the others.
    /// </summary>
    private void RunDue()
    {
        var now = _time.GetUtcNow();
        List<(string Key, object Payload)> due;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            PruneLocked(now);
            due = _entries
                .Where(pair => pair.Value.DueAt is { } dueAt && dueAt <= now && !pair.Value.IsRunning(now))
                .Select(pair => (pair.Key, pair.Value.Payload))
                .ToList();
            foreach (var (key, _) in due)
            {
                var entry = _entries[key];
                entry.Running = true;
                entry.RunningSince = now;
                entry.LastQueuedAt = now;
                entry.DueAt = null;
            }

            ArmLocked(now);
        }

        foreach (var (key, payload) in due)
        {
            try
            {
                _rerun(key, payload);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "A retried bundle refresh could not be started. Key={Key}", key);
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            // The timer is disposed under the lock, so no later call can re-arm it.
            _entries.Clear();
            _timer?.Dispose();
            _timer = null;
        }
    }

    private sealed class Entry
    {
        public Entry(object payload, DateTimeOffset firstFailedAt)
        {
            Payload = payload;
            FirstFailedAt = firstFailedAt;
            LastQueuedAt = firstFailedAt;
        }

        internal object Payload { get; set; }
        internal DateTimeOffset FirstFailedAt { get; }
        internal int Failures { get; set; }
        internal DateTimeOffset? DueAt { get; set; }
        internal bool Running { get; set; }
        internal DateTimeOffset RunningSince { get; set; }
        internal DateTimeOffset LastQueuedAt { get; set; }

        /// <summary>A job counts as running for at most two minutes after it started.</summary>
        internal bool IsRunning(DateTimeOffset now) => Running && now - RunningSince < TimeSpan.FromMinutes(2);
    }
}
