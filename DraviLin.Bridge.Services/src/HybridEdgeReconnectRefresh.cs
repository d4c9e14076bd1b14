/*
 * Remembers up to 32 recently read keys with their last payload and, when Cloud answers again,
 * asks for each one to be refreshed once, spread out in time. NoteRead records or updates reads.
 * CloudAnswersAgain drops entries older than four hours, stamps a due time on each eligible entry
 * and arms one one-shot timer through ArmLocked. RunDue then handles the entries whose time has
 * come, marks them refreshed and re-arms the timer for the rest. One lock guards the dictionary
 * and the timer, and the refresh delegate runs outside it; after Dispose, recording, arming and
 * firing all stop.
 */
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Bounded, staggered Bridge-to-Cloud reconnect read path.
/// </summary>
internal sealed partial class HybridEdgeReconnectRefresh : IDisposable
{
    /// <summary>
    /// Cap on remembered keys; when it is reached, the entry read longest ago is evicted to make
    /// room.
    /// </summary>
    internal const int MaximumKeys = 32;
    /// <summary>
    /// Entries whose last read is older than this are dropped before arming, so they are never
    /// refreshed.
    /// </summary>
    internal static readonly TimeSpan ReadWindow = TimeSpan.FromHours(4);
    /// <summary>
    /// A key refreshed less than this long ago is not armed again.
    /// </summary>
    internal static readonly TimeSpan MinimumSpacing = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Gap between consecutive due times within one CloudAnswersAgain call: the nth key armed there
    /// waits n times this.
    /// </summary>
    internal static readonly TimeSpan Spread = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Receives the key and its last recorded payload for each refresh.
    /// </summary>
    private readonly Action<string, object?> _refresh;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    /// <summary>
    /// Keys compare ordinally, so keys that differ only in case are separate entries.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Created lazily on the first arm and reused afterwards.
    /// </summary>
    private ITimer? _timer;
    private bool _disposed;

    internal HybridEdgeReconnectRefresh(
        Action<string, object?> refresh,
        ILogger logger,
        TimeProvider? time = null)
    {
        _refresh = refresh ?? throw new ArgumentNullException(nameof(refresh));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _time = time ?? TimeProvider.System;
    }

    internal int Count { get { lock (_gate) { return _entries.Count; } } }

    internal void NoteRead(string key, object? payload)
    {
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            if (_disposed) return;
            // For a known key only the payload and read time change; a pending due time and the
            // last refresh stamp are kept.
            if (_entries.TryGetValue(key, out var entry))
            {
                entry.Payload = payload;
                entry.ReadAt = now;
                return;
            }
            // The entry with the smallest ReadAt is evicted even if it is armed, and its pending
            // refresh is then lost.
            if (_entries.Count >= MaximumKeys)
            {
                _entries.Remove(_entries.MinBy(pair => pair.Value.ReadAt).Key);
            }
            _entries[key] = new Entry(payload, now);
        }
    }

    /// <summary>
    /// Returns only the number of keys armed by this call, not those already waiting.
    /// </summary>
    internal int CloudAnswersAgain(Func<string, bool>? skip = null)
    {
        var now = _time.GetUtcNow();
        var armed = 0;
        lock (_gate)
        {
            if (_disposed) return 0;
            foreach (var expired in _entries
                .Where(pair => now - pair.Value.ReadAt > ReadWindow)
                .Select(pair => pair.Key)
                .ToArray())
            {
                _entries.Remove(expired);
            }
            // Newest reads are armed first and get the earliest slots. For example, with keys read
            // at 10:00, 10:05 and 10:07, all eligible, 10:07 is due now, 10:05 at +400 ms and
            // 10:00 at +800 ms; a key that is already due, refreshed 30 s ago, or skipped takes no
            // slot.
            foreach (var pair in _entries.OrderByDescending(pair => pair.Value.ReadAt))
            {
                var (key, entry) = pair;
                if (entry.DueAt.HasValue) continue;
                if (entry.LastRefreshAt is { } answered
                    && now - answered < MinimumSpacing) continue;
                if (skip?.Invoke(key) == true) continue;
                entry.DueAt = now + Spread * armed;
                armed++;
            }
            // Re-arms even when nothing new was armed, so the timer still tracks entries armed by
            // earlier calls.
            ArmLocked(now);
        }
        if (armed > 0)
        {
            _logger.LogDebug(
                "Cloud answers again; {Count} screen copies are asked once from Cloud.",
                armed);
        }
        return armed;
    }

    /// <summary>
    /// Caller must hold _gate. Points the single timer at the earliest due time over all entries,
    /// or parks it when no entry is due.
    /// </summary>
    private void ArmLocked(DateTimeOffset now)
    {
        var due = _entries.Values
            .Where(entry => entry.DueAt.HasValue)
            .Select(entry => entry.DueAt!.Value)
            .DefaultIfEmpty(DateTimeOffset.MaxValue)
            .Min();
        if (due == DateTimeOffset.MaxValue)
        {
            _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            return;
        }
        var wait = due - now;
        // A due time already in the past fires at once.
        if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
        // The period stays infinite; each firing is followed by an explicit re-arm in RunDue.
        _timer ??= _time.CreateTimer(
            _ => RunDue(),
            null,
            Timeout.InfiniteTimeSpan,
            Timeout.InfiniteTimeSpan);
        _timer.Change(wait, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Timer callback: every entry now due is cleared, stamped as refreshed and handed to the
    /// refresh delegate outside the lock; the timer is then armed for the next due entry. A
    /// refresh that throws is logged and does not stop the others.
    /// </summary>
    private void RunDue()
    {
        var now = _time.GetUtcNow();
        List<(string Key, object? Payload)> due;
        lock (_gate)
        {
            if (_disposed) return;
            due = _entries
                .Where(pair => pair.Value.DueAt is { } dueAt && dueAt <= now)
                .Select(pair => (pair.Key, pair.Value.Payload))
                .ToList();
            // Clearing DueAt before ArmLocked keeps these entries from being picked as earliest
            // again and firing in a loop; the LastRefreshAt stamp makes MinimumSpacing apply to
            // the next reconnect.
            foreach (var (key, _) in due)
            {
                var entry = _entries[key];
                entry.DueAt = null;
                entry.LastRefreshAt = now;
            }
            ArmLocked(now);
        }
        foreach (var (key, payload) in due)
        {
            try
            {
                _refresh(key, payload);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "A reconnect refresh could not be started. Key={Key}", key);
            }
        }
    }

    /// <summary>
    /// The disposed flag also makes a timer callback that is already running return early.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _entries.Clear();
            _timer?.Dispose();
            _timer = null;
        }
    }

    private sealed class Entry
    {
        public Entry(object? payload, DateTimeOffset readAt)
        {
            Payload = payload;
            ReadAt = readAt;
        }

        internal object? Payload { get; set; }
        internal DateTimeOffset ReadAt { get; set; }
        internal DateTimeOffset? DueAt { get; set; }
        internal DateTimeOffset? LastRefreshAt { get; set; }
    }
}
