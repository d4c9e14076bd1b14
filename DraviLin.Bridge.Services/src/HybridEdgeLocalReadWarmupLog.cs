using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

// A local read arrives while the Bridge has no verified copy of its data and the warmer is fetching it.
// During the first minute after the start a waiting read writes no note; the summary after that minute
// says which types are still warming and which have been served.
// An episode is recorded only after the warmer confirms that a fetch is actually required.
// The only warning is "10 minutes have passed and there is still no copy" per type, measured from the
// first such read. One summary timer and one timer that checks every minute serve all types; reads do
// not create per-type timers.
// Once a verified copy is present, a read uses the normal serving path and closes the episode.
internal sealed class HybridEdgeLocalReadWarmupLog
{
    internal static readonly TimeSpan StartSummaryDelay = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan UnservedWarningAfter = TimeSpan.FromMinutes(10);
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    private sealed class Episode
    {
        internal Episode(DateTimeOffset firstAtUtc, string reason)
        {
            FirstAtUtc = firstAtUtc;
            Reason = reason;
        }

        internal DateTimeOffset FirstAtUtc { get; }

        // Reason of the latest read for the type.
        internal string Reason { get; set; }
        internal int Count;

        // 0/1; reads waiting in different threads must not warn for the same episode twice.
        internal int Warned;
    }

    private readonly ConcurrentDictionary<string, Episode> _open = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _servedSinceStart = new(StringComparer.Ordinal);
    private long _startedAtTicks;
    private int _summaryWritten;
    private ITimer? _summaryTimer;
    private ITimer? _warningTimer;

    internal HybridEdgeLocalReadWarmupLog(ILogger logger, TimeProvider? time = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _time = time ?? TimeProvider.System;
    }

    // Starts the start window, the summary timer and the warning timer when the Bridge begins answering.
    internal void MarkAnswering()
    {
        var now = _time.GetUtcNow();
        // The start time is kept as ticks so it can be read atomically from timer and request
        // threads; zero means not started.
        Interlocked.Exchange(ref _startedAtTicks, now.UtcTicks);
        // Reset so a restart writes a new summary and reopens the start window.
        Interlocked.Exchange(ref _summaryWritten, 0);
        _servedSinceStart.Clear();
        _summaryTimer?.Dispose();
        _warningTimer?.Dispose();
        _summaryTimer = _time.CreateTimer(_ =>
        {
            WriteStartSummary();
        }, null, StartSummaryDelay, Timeout.InfiniteTimeSpan);
        // The first check runs ten minutes after the start and then every minute, so a warning
        // fires at most about one minute after an episode reaches ten minutes.
        _warningTimer = _time.CreateTimer(_ =>
        {
            CheckUnserved();
        }, null, UnservedWarningAfter, TimeSpan.FromMinutes(1));
    }

    // Stops both timers when the Bridge stops.
    internal void Stop()
    {
        _summaryTimer?.Dispose();
        _warningTimer?.Dispose();
        _summaryTimer = null;
        _warningTimer = null;
    }

    // Called only after the warmer has confirmed that the repair path is required.
    internal void RecordUnserved(string bundleType, string? reason)
    {
        if (string.IsNullOrWhiteSpace(bundleType))
        {
            return;
        }

        var now = _time.GetUtcNow();
        var cause = string.IsNullOrWhiteSpace(reason) ? "unknown" : reason;
        var created = false;
        // GetOrAdd may run the factory on two threads at once for a new type; both can then see
        // created as true, so the first-read note may appear twice, but only one episode is
        // stored.
        var episode = _open.GetOrAdd(bundleType, _ =>
        {
            created = true;
            return new Episode(now, cause);
        });
        // Overwritten on every read without a lock, so the warning reports whichever reason was
        // written last.
        episode.Reason = cause;
        var count = Interlocked.Increment(ref episode.Count);
        // A new episode outside the start window gets one information line; inside the window it
        // stays silent and is listed by the start summary instead.
        if (created && !InStartWindow(now))
        {
            _logger.LogInformation(
                "A local read has no verified copy on this Bridge yet; it is served as soon as the copy arrives. BundleType={BundleType}, Reason={Reason}",
                bundleType, cause);
            return;
        }

        // A repeated read can itself raise the ten-minute warning without waiting for the next
        // timer tick; otherwise it only writes a debug line.
        if (!TryWarn(bundleType, episode, now))
        {
            _logger.LogDebug(
                "A local read is still warming. BundleType={BundleType}, Reason={Reason}, Count={Count}",
                bundleType, cause, count);
        }
    }

    // Appears only when the confirmed waiting episode ends. This connects screen complaints with the logs.
    internal void RecordServed(string bundleType)
    {
        if (string.IsNullOrWhiteSpace(bundleType))
        {
            return;
        }

        // Recorded even when no episode was open, so the start summary lists every type served
        // since the start.
        _servedSinceStart.TryAdd(bundleType, 0);
        if (!_open.TryRemove(bundleType, out var episode))
        {
            return;
        }

        // Clamped at zero so a clock that steps backwards never reports a negative wait.
        var waited = Math.Max(0, (long)(_time.GetUtcNow() - episode.FirstAtUtc).TotalSeconds);
        // The information line appears only for episodes that warned; a short wait closes with a
        // debug line only.
        if (Volatile.Read(ref episode.Warned) == 1)
        {
            _logger.LogInformation(
                "A local read that waited is served again. BundleType={BundleType}, WaitedSeconds={WaitedSeconds}, Requests={Requests}",
                bundleType, waited, Volatile.Read(ref episode.Count));
            return;
        }

        _logger.LogDebug(
            "A local read is served after warming. BundleType={BundleType}, WaitedSeconds={WaitedSeconds}",
            bundleType, waited);
    }

    // Types with an open episode: a confirmed read and no copy yet.
    internal IReadOnlyCollection<string> WarmingBundleTypes =>
        _open.Keys.OrderBy(key => key, StringComparer.Ordinal).ToArray();

    internal void WriteStartSummary()
    {
        // The exchange lets only the first caller write; later timer or direct calls return at
        // once.
        if (Interlocked.Exchange(ref _summaryWritten, 1) == 1)
        {
            return;
        }

        var warming = WarmingBundleTypes;
        var served = _servedSinceStart.Keys.OrderBy(key => key, StringComparer.Ordinal).ToArray();
        _logger.LogInformation(
            "Bridge local reads after the start: Warming={Warming}, Served={Served}, SecondsSinceStart={SecondsSinceStart}",
            warming.Count == 0 ? "none" : string.Join(',', warming),
            served.Length == 0 ? "none" : string.Join(',', served),
            SecondsSinceStart(_time.GetUtcNow()));
    }

    internal void CheckUnserved()
    {
        var now = _time.GetUtcNow();
        foreach (var (bundleType, episode) in _open)
        {
            TryWarn(bundleType, episode, now);
        }
    }

    // At most one warning per confirmed episode; a read that is still waiting later writes no second warning.
    private bool TryWarn(string bundleType, Episode episode, DateTimeOffset now)
    {
        // Short-circuits so Warned is set only once the ten minutes have passed; the exchange then
        // makes exactly one caller win.
        if (now - episode.FirstAtUtc < UnservedWarningAfter
            || Interlocked.Exchange(ref episode.Warned, 1) == 1)
        {
            return false;
        }

        _logger.LogWarning(
            "A local read has had no verified copy on this Bridge for {Minutes} minutes; screens that need it keep waiting until Cloud sends one. BundleType={BundleType}, Reason={Reason}, Requests={Requests}, SecondsSinceStart={SecondsSinceStart}",
            (long)(now - episode.FirstAtUtc).TotalMinutes, bundleType, episode.Reason,
            Volatile.Read(ref episode.Count), SecondsSinceStart(now));
        return true;
    }

    private bool InStartWindow(DateTimeOffset now)
    {
        var startedAtTicks = Interlocked.Read(ref _startedAtTicks);
        // The window ends at whichever comes first: sixty seconds after the start or the summary
        // being written.
        return startedAtTicks != 0
            && Volatile.Read(ref _summaryWritten) == 0
            && now.UtcTicks - startedAtTicks < StartSummaryDelay.Ticks;
    }

    private long SecondsSinceStart(DateTimeOffset now)
    {
        var startedAtTicks = Interlocked.Read(ref _startedAtTicks);
        // Returns -1 before MarkAnswering; for example a start 125.7 seconds ago gives 125.
        return startedAtTicks == 0 ? -1 : Math.Max(0, (now.UtcTicks - startedAtTicks) / TimeSpan.TicksPerSecond);
    }
}
