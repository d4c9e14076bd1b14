using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Serilog;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Always-on, unsampled timing aggregation for the Hybrid Edge.
///
/// Records are kept in one-minute buckets. The log gets one line per slow kind
/// per minute, only when something recorded was slow, plus a summary line every
/// five minutes. Queries read the same buckets in memory and return aggregates
/// rather than raw samples.
/// </summary>
internal static class HybridEdgeFieldTiming
{
    internal const double SlowCommandMs = 500;
    internal const double SlowCommandWriterWaitMs = 250;
    internal const double SlowBackgroundTurnMs = 250;
    internal const double SlowForegroundTurnMs = 1000;
    internal const double SlowReadMs = 1000;

    // Bucket upper bounds for the percentile histogram: millisecond resolution
    // below 10 s (where the response windows sit), one overflow bucket above.
    internal static readonly double[] BucketUpperBoundsMs =
        [5, 10, 25, 50, 100, 250, 500, 1000, 2500, 5000, 10000];

    private const int MinuteSlots = 16;
    private const int MaximumSeries = 256;
    private const int MaximumDetailLength = 1500;
    private const int SummaryEveryMinutes = 5;
    private static readonly TimeSpan SlowLineInterval = TimeSpan.FromMinutes(1);

    // ConcurrentDictionary so the hot path takes no lock and the health thread
    // enumerates without contention. Series are never removed, so the maximum
    // is a cap on distinct names; exceeding it is counted and ignored.
    private static readonly ConcurrentDictionary<string, Series> SeriesByName =
        new(StringComparer.Ordinal);

    // The owner tag is resolved once per call site and cached by the raw caller
    // identity; the held-by series name is cached per owner so no series name
    // is ever re-interpolated either.
    private static readonly ConcurrentDictionary<(string File, string Member), string> OwnerTags =
        new();
    private static readonly ConcurrentDictionary<string, string> HeldBySeriesNames =
        new(StringComparer.Ordinal);
    private static Timer? _timer;
    private static int _timerStarted;
    private static long _timerTicks;
    private static long _droppedSeries;

    internal static long Now() =>
        Stopwatch.GetTimestamp();

    internal static double ElapsedMs(long startedAt, long endedAt) =>
        Math.Max(0, Stopwatch.GetElapsedTime(startedAt, endedAt).TotalMilliseconds);

    internal static double ElapsedMs(long startedAt) =>
        ElapsedMs(startedAt, Stopwatch.GetTimestamp());

    /// <summary>
    /// Caller file name without directory and ".cs" extension, followed by the
    /// member; a function whose lock was held for a long time then shows its
    /// owner in a writer.held-by.* name. Resolved once per call site and cached.
    /// </summary>
    internal static string OwnerTag(string callerFile, string callerMember) =>
        OwnerTags.GetOrAdd((callerFile ?? "", callerMember ?? ""), key =>
        {
            var file = key.File;
            // Both separators are handled so paths from either OS style reduce to the bare file
            // name. For example, "src/A/Foo.cs" with member "Run" gives "Foo.Run".
            var slash = Math.Max(file.LastIndexOf('/'), file.LastIndexOf('\\'));
            if (slash >= 0)
            {
                file = file[(slash + 1)..];
            }
            if (file.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
            {
                file = file[..^3];
            }
            // An empty file name or a file named only ".cs" becomes "unknown", so the tag never
            // starts with a dot.
            if (file.Length == 0)
            {
                file = "unknown";
            }
            return key.Member.Length == 0 ? file : file + "." + key.Member;
        });

    /// <summary>
    /// Memoized "writer.held-by." series name for an owner tag, so the
    /// unconditional owner-recording call sites resolve the name through a
    /// cached lookup instead of building an interpolated string every time.
    /// </summary>
    internal static string HeldBySeries(string owner) =>
        HeldBySeriesNames.GetOrAdd(owner, value => "writer.held-by." + value);

    /// <summary>
    /// Records one duration (milliseconds) into the current minute bucket.
    /// Never throws.
    /// </summary>
    internal static void Record(string name, double milliseconds)
    {
        try
        {
            var series = GetSeries(name, isGauge: false);
            series?.Add(milliseconds);
            EnsureTimer();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Records one point-in-time level; the window max is the largest value seen.
    /// Never throws.
    /// </summary>
    internal static void Gauge(string name, long value)
    {
        try
        {
            var series = GetSeries(name, isGauge: true);
            series?.Add(value);
            EnsureTimer();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Offers an over-threshold occurrence; the slowest one in the window is
    /// written at the next flush. <paramref name="describe"/> runs only when an
    /// offer actually beats the current worst value, so callers inside hot
    /// loops (every admission read slot) pay nothing to offer; the detail
    /// string and the caller's Stopwatch reads happen at that rare moment.
    /// Never throws.
    /// </summary>
    internal static void OfferSlow(SlowKind kind, double totalMs, Func<string> describe)
    {
        try
        {
            var window = SlowWindows[(int)kind];
            lock (SlowGate)
            {
                // Every offer is counted, even when it is not the worst, so SlowCount is the
                // number of slow occurrences in the minute. Only the worst one gets a detail
                // string.
                window.Count++;
                if (totalMs <= window.WorstMs)
                {
                    return;
                }
                window.WorstMs = totalMs;
                // describe runs while SlowGate is held, and only when this offer is the new worst.
                // The detail is cut to 1500 characters.
                var detail = describe();
                window.Detail = detail.Length <= MaximumDetailLength
                    ? detail
                    : detail[..MaximumDetailLength];
            }
            EnsureTimer();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Compact phase breakdown for the slow-command log, e.g.
    /// <c>ncq.wait=143 precommand.deficit=312 commit=9</c>.
    /// </summary>
    internal static string FormatPhases(System.Collections.Generic.IReadOnlyList<(string Owner, double Milliseconds)> phases)
    {
        // "-" keeps the Phases field non-empty in the slow line when no phase was marked.
        if (phases.Count == 0)
        {
            return "-";
        }
        var joined = new StringBuilder(phases.Count * 16);
        foreach (var (owner, milliseconds) in phases)
        {
            if (joined.Length > 0)
            {
                joined.Append(' ');
            }
            // Phases are rounded to whole milliseconds with invariant formatting, so the line
            // never depends on the host culture.
            joined.Append(owner).Append('=').Append(Math.Round(milliseconds).ToString(CultureInfo.InvariantCulture));
        }
        return joined.ToString();
    }

    /// <summary>
    /// Aggregates for the completed previous minute and for the current minute
    /// plus the fourteen before it.
    /// </summary>
    internal static HybridEdgePhaseTimingHealth Snapshot()
    {
        var current = CurrentMinute();
        var series = new System.Collections.Generic.List<HybridEdgePhaseTimingSeriesHealth>();
        var gauges = new System.Collections.Generic.List<HybridEdgePhaseTimingGaugeHealth>();
        foreach (var (name, instance) in SeriesByName.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            // last is the single completed previous minute; window spans current-14 through
            // current. A series with nothing in the 15-minute window is left out entirely.
            var last = instance.Read(current - 1, current - 1);
            var window = instance.Read(current - 14, current);
            if (window.Count == 0)
            {
                continue;
            }
            if (instance.IsGauge)
            {
                gauges.Add(new HybridEdgePhaseTimingGaugeHealth(name, ToGauge(last), ToGauge(window)));
            }
            else
            {
                series.Add(new HybridEdgePhaseTimingSeriesHealth(name, ToWindow(last), ToWindow(window)));
            }
        }

        // Window is reported as 60, but the aggregates above span one minute and fifteen minutes.
        return new HybridEdgePhaseTimingHealth(
            WindowSeconds: 60,
            BucketUpperBoundsMs: BucketUpperBoundsMs,
            Series: series,
            Gauges: gauges,
            DroppedSeries: Interlocked.Read(ref _droppedSeries));
    }

    private static HybridEdgePhaseTimingWindowHealth ToWindow(Aggregate value) => new(
        Count: value.Count,
        P50Ms: Percentile(value, 0.50),
        P95Ms: Percentile(value, 0.95),
        MaxMs: Math.Round(value.Max, 1),
        Buckets: value.Buckets);

    private static HybridEdgePhaseTimingGaugeWindowHealth ToGauge(Aggregate value) => new(
        Count: value.Count,
        Average: value.Count == 0 ? 0 : Math.Round(value.Sum / value.Count, 1),
        Max: (long)value.Max);

    private static double Percentile(Aggregate value, double quantile)
    {
        if (value.Count == 0)
        {
            return 0;
        }
        // Nearest-rank target. For example, 20 samples at 0.95 give ceil(19.0) = 19, so the result
        // is the bucket holding the 19th smallest value.
        var target = (long)Math.Ceiling(value.Count * quantile);
        long cumulative = 0;
        for (var index = 0; index < value.Buckets.Length; index++)
        {
            cumulative += value.Buckets[index];
            if (cumulative >= target)
            {
                // The result is the bucket's upper bound, capped at the observed max. If the 19th
                // value sits in the 250 ms bucket but the max was 180.4, the result is 180.4, not
                // 250. The overflow bucket has no bound, so it reports the max.
                return index < BucketUpperBoundsMs.Length
                    ? Math.Min(BucketUpperBoundsMs[index], Math.Round(value.Max, 1))
                    : Math.Round(value.Max, 1);
            }
        }
        // Reached only if the bucket totals fall short of the target. The max is returned then.
        return Math.Round(value.Max, 1);
    }

    private static Series? GetSeries(string name, bool isGauge)
    {
        // An existing name is looked up before the cap check, so names already registered keep
        // recording after the cap is reached. Only new names are dropped and counted.
        if (SeriesByName.TryGetValue(name, out var existing))
        {
            return existing;
        }
        if (SeriesByName.Count >= MaximumSeries)
        {
            Interlocked.Increment(ref _droppedSeries);
            return null;
        }
        return SeriesByName.GetOrAdd(name, _ => new Series(isGauge));
    }

    /// <summary>
    /// Minutes since system start from TickCount64. This is monotonic and unaffected by wall-clock
    /// changes, but minute boundaries do not line up with clock minutes.
    /// </summary>
    private static long CurrentMinute() =>
        Environment.TickCount64 / 60_000;

    private static void EnsureTimer()
    {
        // The volatile read is the fast path once started. The compare-exchange lets exactly one
        // caller create the timer, and the first tick fires a minute after the first record.
        if (Volatile.Read(ref _timerStarted) != 0 ||
            Interlocked.CompareExchange(ref _timerStarted, 1, 0) != 0)
        {
            return;
        }
        _timer = new Timer(_ => OnTimer(), null, SlowLineInterval, SlowLineInterval);
    }

    private static void OnTimer()
    {
        try
        {
            FlushSlowLines();
            // The timer ticks once a minute, so every fifth tick writes the summary. Ticks count
            // from timer start and are not aligned to clock minutes.
            if (Interlocked.Increment(ref _timerTicks) % SummaryEveryMinutes == 0)
            {
                WriteSummary();
            }
        }
        catch
        {
        }
    }

    private static void FlushSlowLines()
    {
        (string Kind, long Count, double WorstMs, string Detail)[] lines;
        // The lines are copied and the windows reset in one locked step, so an offer landing
        // mid-flush belongs either to this minute's line or to the next, never both or neither.
        // Logging happens after the lock is released.
        lock (SlowGate)
        {
            lines = SlowWindows
                .Where(window => window.Count > 0)
                .Select(window => (window.Kind, window.Count, window.WorstMs, window.Detail ?? "-"))
                .ToArray();
            foreach (var window in SlowWindows)
            {
                window.Count = 0;
                window.WorstMs = 0;
                window.Detail = null;
            }
        }
        foreach (var (kind, count, worstMs, detail) in lines)
        {
            Log.Information(
                "Bridge slow {Kind} (worst of the last minute). SlowCount={SlowCount}, WorstMs={WorstMs}, {Detail}",
                kind,
                count,
                Math.Round(worstMs),
                detail);
        }
    }

    private static void WriteSummary()
    {
        var now = CurrentMinute();
        var builder = new StringBuilder();
        foreach (var name in SummarySeries)
        {
            if (!SeriesByName.TryGetValue(name, out var instance))
            {
                continue;
            }
            // Only the five completed minutes before the current one are read, leaving out the
            // partial current minute.
            var window = instance.Read(now - SummaryEveryMinutes, now - 1);
            if (window.Count == 0)
            {
                continue;
            }
            if (builder.Length > 0)
            {
                builder.Append(' ');
            }
            builder.Append(name)
                .Append('=').Append(window.Count.ToString(CultureInfo.InvariantCulture))
                .Append('/').Append(Percentile(window, 0.50).ToString(CultureInfo.InvariantCulture))
                .Append('/').Append(Percentile(window, 0.95).ToString(CultureInfo.InvariantCulture))
                .Append('/').Append(Math.Round(window.Max).ToString(CultureInfo.InvariantCulture));
        }
        if (builder.Length == 0)
        {
            return;
        }
        Log.Information("Bridge timing summary (last 5 minutes, count/p50/p95/max ms). {Series}", builder.ToString());
    }

    private static readonly string[] SummarySeries =
    [
        "command.total",
        "command.writer-queue",
        "command.writer-lock",
        "command.evidence",
        "command.commit",
        "payment.total",
        "payment.writer-queue",
        "payment.commit",
        "writer.wait.foreground",
        "writer.held.foreground",
        "writer.held.background",
        "writer.held.read-proof",
        "read.operational.total",
        "read.orders.total",
        "read.table.total",
        "read.availability.total",
        "read.admission.read-slot",
        "read.admission.foreground-commands",
        "cache.cleanup.turn"
    ];

    internal enum SlowKind
    {
        Command,
        BackgroundWriterTurn,
        ForegroundWriterTurn,
        Read
    }

    private static readonly object SlowGate = new();
    private static readonly SlowWindow[] SlowWindows =
    [
        new SlowWindow("command"),
        new SlowWindow("background-writer-turn"),
        new SlowWindow("foreground-writer-turn"),
        new SlowWindow("read")
    ];

    private sealed class SlowWindow
    {
        internal SlowWindow(string kind)
        {
            Kind = kind;
        }

        internal string Kind { get; }
        internal long Count;
        internal double WorstMs;
        internal string? Detail;
    }

    private readonly record struct Aggregate(long Count, double Sum, double Max, long[] Buckets);

    private sealed class Series
    {
        internal Series(bool isGauge)
        {
            IsGauge = isGauge;
            _minutes = Enumerable.Repeat(-1L, MinuteSlots).ToArray();
            _counts = new long[MinuteSlots];
            _sums = new double[MinuteSlots];
            _maxima = new double[MinuteSlots];
            _buckets = new long[MinuteSlots, BucketUpperBoundsMs.Length + 1];
        }

        internal bool IsGauge { get; }

        // A plain lock: Add only holds it long enough to bump a few counters.
        private readonly object _gate = new();

        private readonly long[] _minutes;
        private readonly long[] _counts;
        private readonly double[] _sums;
        private readonly double[] _maxima;
        private readonly long[,] _buckets;

        internal void Add(double value)
        {
            // NaN and negative inputs are counted as zero, so they still raise the count but never
            // lower the max or pick a bucket index of -1.
            if (double.IsNaN(value) || value < 0)
            {
                value = 0;
            }
            var minute = CurrentMinute();
            // Slot is the minute modulo 16, so one slot is reused every 16 minutes. Sixteen slots
            // cover the 15-minute snapshot window (current minute plus fourteen) with one spare,
            // so a window's oldest minute is not overwritten while it is still being read.
            var slot = (int)(minute % MinuteSlots);
            var bucket = BucketOf(value);
            lock (_gate)
            {
                // A slot still stamped with an older minute (or -1 from construction) is cleared
                // before its first value in the new minute. Values from 16 minutes ago therefore
                // never add to the current minute.
                if (_minutes[slot] != minute)
                {
                    _minutes[slot] = minute;
                    _counts[slot] = 0;
                    _sums[slot] = 0;
                    _maxima[slot] = 0;
                    for (var index = 0; index <= BucketUpperBoundsMs.Length; index++)
                    {
                        _buckets[slot, index] = 0;
                    }
                }
                _counts[slot]++;
                _sums[slot] += value;
                if (value > _maxima[slot])
                {
                    _maxima[slot] = value;
                }
                _buckets[slot, bucket]++;
            }
        }

        internal Aggregate Read(long firstMinute, long lastMinute)
        {
            long count = 0;
            double sum = 0, max = 0;
            var buckets = new long[BucketUpperBoundsMs.Length + 1];
            lock (_gate)
            {
                for (var index = 0; index < MinuteSlots; index++)
                {
                    var minute = _minutes[index];
                    // Filtering by the stamped minute, not by slot index, keeps stale or
                    // never-used slots (stamped -1) out of any window. Callers can pass any range
                    // without knowing the slot layout.
                    if (minute < firstMinute || minute > lastMinute)
                    {
                        continue;
                    }
                    count += _counts[index];
                    sum += _sums[index];
                    max = Math.Max(max, _maxima[index]);
                    for (var bucket = 0; bucket < buckets.Length; bucket++)
                    {
                        buckets[bucket] += _buckets[index, bucket];
                    }
                }
            }
            return new Aggregate(count, sum, max, buckets);
        }

        private static int BucketOf(double value)
        {
            for (var index = 0; index < BucketUpperBoundsMs.Length; index++)
            {
                // Bounds are inclusive: exactly 250 ms lands in the 250 bucket. Anything above
                // 10000 goes to the overflow index, 11, which is why bucket arrays are one longer
                // than the bounds.
                if (value <= BucketUpperBoundsMs[index])
                {
                    return index;
                }
            }
            return BucketUpperBoundsMs.Length;
        }
    }
}

/// <summary>
/// Per-command phase clock for the hybrid lanes: a handful of stopwatch reads
/// per command.
/// </summary>
internal sealed class HybridEdgePhaseClock
{
    internal static HybridEdgePhaseClock Start() => new();

    internal HybridEdgePhaseClock()
    {
        // Field initializers run before the constructor body, so _started is already set. The
        // first phase is measured from construction.
        _phase = _started;
    }

    internal System.Collections.Generic.IReadOnlyList<(string Name, double Milliseconds)> Phases =>
        _phases;

    internal double TotalMs =>
        HybridEdgeFieldTiming.ElapsedMs(_started);

    internal void Mark(string name)
    {
        var now = Stopwatch.GetTimestamp();
        // Each mark measures from the previous mark, not from the start, so the phases add up to
        // about TotalMs at the last mark.
        _phases.Add((name, HybridEdgeFieldTiming.ElapsedMs(_phase, now)));
        _phase = now;
    }

    internal double PhaseMs(string name)
    {
        // A name marked more than once is summed across all its occurrences.
        var total = 0d;
        foreach (var (phaseName, milliseconds) in _phases)
        {
            if (string.Equals(phaseName, name, StringComparison.Ordinal))
            {
                total += milliseconds;
            }
        }
        return total;
    }

    /// <summary>Phases with one decimal for the legacy log lines.</summary>
    internal string FormatLegacy() =>
        string.Join(", ", _phases.Select(phase =>
            phase.Name + "=" + phase.Milliseconds.ToString("F1", CultureInfo.InvariantCulture)));

    /// <summary>One diagnostic timing line for a lane, measured from <paramref name="startedAt"/>.</summary>
    internal string Format(string lane, string commandType, long startedAt) =>
        string.Create(CultureInfo.InvariantCulture,
            $"Lane={lane}, CommandType={commandType}, TotalMs={HybridEdgeReadDiagnostics.ElapsedMs(startedAt):F1}, PhasesMs={FormatLegacy()}");

    /// <summary>Writes the command lane's diagnostic timing line.</summary>
    internal void Write(string commandType, long startedAt) => Write("command", commandType, startedAt);

    internal void Write(string lane, string commandType, long startedAt) =>
        Log.Information("Hybrid Edge timing. {Timing}", Format(lane, commandType, startedAt));

    /// <summary>
    /// Records every phase as <paramref name="prefix"/>.&lt;phase&gt; plus
    /// <paramref name="prefix"/>.total, and offers the command as a slow sample
    /// when it was slow or waited long for the writer. Never throws.
    /// </summary>
    internal void Report(string prefix, string commandType, LocalNodeSqliteWriterTurn? turn)
    {
        try
        {
            // Total is read once, so the recorded total, the threshold check and the offered
            // detail all use the same value.
            var total = TotalMs;
            // Every command is recorded into the series before the slow check. The histograms
            // include fast commands, and only the slow-line offer is conditional.
            HybridEdgeFieldTiming.Record(prefix + ".total", total);
            foreach (var (name, milliseconds) in _phases)
            {
                HybridEdgeFieldTiming.Record(prefix + "." + name, milliseconds);
            }
            var waitMs = turn?.WaitMs ?? 0;
            // A command is offered when it was slow overall or waited long for the writer; a fast
            // command with a long writer wait still qualifies. No turn counts as zero wait.
            if (total < HybridEdgeFieldTiming.SlowCommandMs
                && waitMs < HybridEdgeFieldTiming.SlowCommandWriterWaitMs)
            {
                return;
            }
            // Phases and the inner request phases are formatted here, at call time. Only the final
            // string assembly is deferred into describe.
            var phases = HybridEdgeFieldTiming.FormatPhases(_phases);
            var inner = LocalNodeRequestPhases.Current?.ToString() ?? "-";
            HybridEdgeFieldTiming.OfferSlow(
                HybridEdgeFieldTiming.SlowKind.Command,
                total,
                () => string.Create(CultureInfo.InvariantCulture,
                    $"Lane={prefix}, CommandType={commandType}, TotalMs={Math.Round(total)}, WriterWaitMs={Math.Round(waitMs)}, " +
                    $"WaitedBehind={turn?.WaitedBehind ?? "-"}, WaitedBehindHeldMs={Math.Round(turn?.WaitedBehindHeldMs ?? 0)}, " +
                    $"TurnsWaited={turn?.TurnsWaited ?? 0}, Phases={phases}, Inner={inner}"));
        }
        catch
        {
        }
    }

    private long _phase;
    private readonly long _started = Stopwatch.GetTimestamp();
    private readonly System.Collections.Generic.List<(string Name, double Milliseconds)> _phases = new(16);
}
