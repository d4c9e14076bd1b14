using System.Data;
using System.Globalization;

namespace DraviLin.Bridge.Services;

/// <summary>Local monotonic reconstruction around reliable Cloud samples.</summary>
internal sealed class BridgeCloudClock
{
    internal static readonly TimeSpan MaximumSampleRoundTrip = TimeSpan.FromSeconds(1.5);
    internal const int SampleWindow = 5;
    /// <summary>Recent raw samples retained only for slow-link estimation.</summary>
    internal const int RecentSampleWindow = 15;
    internal static readonly TimeSpan FineTolerance = HybridEdgeLocalOperationalClock.ServerAnchorTolerance;
    internal static readonly TimeSpan CoarseTolerance = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan CoarseBehindTolerance = HybridEdgeLocalOperationalClock.ServerAnchorResolution;
    internal static readonly TimeSpan SlowLinkAfter = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan SlowLinkMargin = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan OffThreshold = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan EstimateLifetime = TimeSpan.FromHours(24);
    private static readonly DateTimeOffset EarliestPlausibleUtc = new(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset LatestPlausibleUtc = new(2200, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private readonly object _gate = new();
    private readonly Queue<Sample> _quick = new();
    private readonly Queue<Sample> _recent = new();
    private Sample? _latest;
    private long? _firstSampleTimestamp;
    private readonly TimeProvider _time;

    public BridgeCloudClock(TimeProvider timeProvider) => _time = timeProvider;

    internal long GetTimestamp() => _time.GetTimestamp();

    internal bool AddSample(DateTimeOffset serverUtc, DateTimeOffset? receivedUtc, long sentTimestamp,
        long receivedTimestamp)
    {
        var roundTrip = _time.GetElapsedTime(sentTimestamp, receivedTimestamp);
        // A negative round trip means the timestamps arrived out of order; such samples and
        // implausible server times are rejected with false and never touch the windows.
        if (roundTrip < TimeSpan.Zero || !IsPlausible(serverUtc)) return false;

        var outboundDelay = roundTrip;
        if (receivedUtc is { } serverRemit && IsPlausible(serverRemit))
        {
            // When the server also stamped when it sent the reply, the gap between the two stamps
            // is time spent on the server, not on the wire, and is taken out of the round trip.
            var inboundDelay = serverUtc - serverRemit;
            // A negative gap, or one longer than the whole round trip, contradicts the timing, so
            // the full round trip stays as the delay.
            if (inboundDelay >= TimeSpan.Zero && inboundDelay <= roundTrip)
                outboundDelay = roundTrip - inboundDelay;
        }

        // The midpoint of the outbound delay is added, so a 400 ms delay advances the server stamp
        // by 200 ms to estimate Cloud time at receipt.
        var sample = new Sample(serverUtc.ToUniversalTime() + outboundDelay / 2, receivedTimestamp, outboundDelay);
        lock (_gate)
        {
            _latest = sample;
            // Set once and never reset, so SlowLinkAfter counts from the first sample ever
            // accepted.
            _firstSampleTimestamp ??= receivedTimestamp;
            _recent.Enqueue(sample);
            while (_recent.Count > RecentSampleWindow) _recent.Dequeue();

            // A slow request measures its wait, not the link. Such samples stay out of the
            // fine window; if the link stays slow for SlowLinkAfter, a relaxed window keeps
            // the anchor alive at the cost of resolution.
            if (outboundDelay > MaximumSampleRoundTrip) return true;
            _quick.Enqueue(sample);
            while (_quick.Count > SampleWindow) _quick.Dequeue();
        }

        return true;
    }

    internal int QuickSampleCount
    {
        get { lock (_gate) return _quick.Count; }
    }

    internal HybridEdgeCloudTimeReading? TryRead()
    {
        lock (_gate) return ReadLocked(_time.GetTimestamp());
    }

    internal DateTimeOffset? TryGetCloudUtcNow() => TryRead()?.CloudUtc;

    internal TimeSpan? TryGetRawOffset()
    {
        var cloud = TryGetCloudUtcNow();
        // Positive means the local clock is ahead of Cloud.
        return cloud is { } value ? _time.GetUtcNow().ToUniversalTime() - value : null;
    }

    internal LocalNodeClockHealth GetHealth()
    {
        var offset = TryGetRawOffset();
        // No usable Cloud reading: no evidence either way.
        if (offset is not { } value) return new(null, LocalNodeClockHealth.Unknown);
        // Rounds half away from zero, so 59.5 s reports 60 while health still compares the
        // unrounded value against OffThreshold.
        var wholeSeconds = (long)Math.Round(value.TotalSeconds, MidpointRounding.AwayFromZero);
        return new(wholeSeconds,
            value.Duration() >= OffThreshold ? LocalNodeClockHealth.Off : LocalNodeClockHealth.Ok);
    }

    internal static string FormatUtc(DateTimeOffset utc) =>
        utc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    private static bool IsPlausible(DateTimeOffset utc) => utc >= EarliestPlausibleUtc && utc < LatestPlausibleUtc;

    private HybridEdgeCloudTimeReading? ReadLocked(long nowTimestamp)
    {
        // With no sample, or with the newest one older than EstimateLifetime, no reading is given
        // at all rather than a stale projection.
        if (_latest is not { } latest || _time.GetElapsedTime(latest.ReceivedTimestamp, nowTimestamp) > EstimateLifetime)
            return null;

        if (_quick.Count >= SampleWindow)
            return new(Median(_quick, nowTimestamp), FineTolerance);

        // Fine samples have been missing for a long while: the link has stretched the round trip
        // beyond MaximumSampleRoundTrip. Recent samples stay usable under a relaxed window.
        if (_firstSampleTimestamp is { } firstTimestamp
            && _time.GetElapsedTime(firstTimestamp, nowTimestamp) >= SlowLinkAfter
            && _recent.Count > 0)
        {
            // Picks the five fastest of the recent samples; the slowest of those sets the
            // tolerance, e.g. 3 s gives 1.5 s plus the 1 s margin, so 2.5 s.
            var recent = _recent.OrderBy(static sample => sample.RoundTrip).Take(SampleWindow).ToArray();
            var halfWorst = recent.Max(static sample => sample.RoundTrip) / 2 + SlowLinkMargin;
            // The tolerance never drops below FineTolerance, even when the relaxed samples are
            // fast.
            return new(Median(recent, nowTimestamp), halfWorst > FineTolerance ? halfWorst : FineTolerance);
        }

        // Otherwise report the estimate with coarse tolerances; the caller decides whether
        // that is good enough.
        return new(_quick.Count > 0 ? Median(_quick, nowTimestamp) : Project(latest, nowTimestamp),
            CoarseTolerance, CoarseBehindTolerance);
    }

    /// <summary>Middle sample, or the midpoint of the two middle samples for an even count,
    /// computed in whole ticks.</summary>
    private DateTimeOffset Median(IEnumerable<Sample> samples, long nowTimestamp)
    {
        var ticks = samples.Select(sample => Project(sample, nowTimestamp).UtcTicks).Order().ToArray();
        var mid = ticks.Length / 2;
        // The difference is halved before adding, which keeps the sum of two large tick counts
        // from overflowing; e.g. ticks 10 and 13 give 11.
        return new(ticks.Length % 2 == 1 ? ticks[mid] : ticks[mid - 1] + (ticks[mid] - ticks[mid - 1]) / 2,
            TimeSpan.Zero);
    }

    private DateTimeOffset Project(Sample sample, long nowTimestamp)
    {
        var elapsed = _time.GetElapsedTime(sample.ReceivedTimestamp, nowTimestamp);
        // A negative elapsed time is clamped so a projection never moves backwards from the
        // receipt.
        return sample.CloudUtcAtReceipt + (elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed);
    }

    private readonly record struct Sample(DateTimeOffset CloudUtcAtReceipt, long ReceivedTimestamp,
        TimeSpan RoundTrip);
}

/// <summary>Evidence for a POS heartbeat; failure/status tables must not fabricate zero.</summary>
public sealed record LocalNodeClockHealth(long? OffsetSeconds, string State)
{
    internal const string Ok = "ok";
    internal const string Off = "off";
    /// <summary>No Cloud reading is available; nothing about local time is asserted.</summary>
    internal const string Unknown = "unknown";
}
