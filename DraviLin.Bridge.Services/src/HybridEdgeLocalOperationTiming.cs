using System.Diagnostics;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Times one local operation and its phases into the current request's phase log. Outside a
/// request (no phase log) it only keeps its own clock.
/// </summary>
internal sealed class HybridEdgeLocalOperationTiming : IDisposable
{
    private readonly string _name;
    private readonly long _startedTimestamp;
    private long _lastMarkTimestamp;
    private bool _disposed;

    internal HybridEdgeLocalOperationTiming(string name)
        : this(name, Stopwatch.GetTimestamp())
    {
    }

    private HybridEdgeLocalOperationTiming(string name, long startedTimestamp)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        _name = name;
        _startedTimestamp = startedTimestamp;
        _lastMarkTimestamp = startedTimestamp;
    }

    /// <summary>True until the journal append phase has been marked.</summary>
    internal bool IsPreAppend { get; private set; } = true;

    internal double ElapsedMs => Stopwatch.GetElapsedTime(_startedTimestamp).TotalMilliseconds;

    /// <summary>
    /// Starts a command-intake timing once the trusted clock answered; the time spent before
    /// that (operation start to pre-append start, and the clock wait) is recorded at once.
    /// </summary>
    internal static HybridEdgeLocalOperationTiming Start(
        DateTimeOffset operationStartedUtc,
        DateTimeOffset preAppendStartedUtc,
        DateTimeOffset trustedNowUtc,
        DateTimeOffset monotonicNowUtc)
    {
        _ = trustedNowUtc;
        var timing = new HybridEdgeLocalOperationTiming("command-intake");
        var phases = LocalNodeRequestPhases.Current;
        phases?.Add("command-intake.validation",
            Math.Max(0, (preAppendStartedUtc - operationStartedUtc).TotalMilliseconds));
        phases?.Add("command-intake.trusted-clock",
            Math.Max(0, (monotonicNowUtc - preAppendStartedUtc).TotalMilliseconds));
        return timing;
    }

    /// <summary>Records the time since the previous mark (or the start) under name.</summary>
    internal void Mark(string phase)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(phase);
        var now = Stopwatch.GetTimestamp();
        var previous = Interlocked.Exchange(ref _lastMarkTimestamp, now);
        LocalNodeRequestPhases.Current?.Add(
            _name + "." + phase,
            Stopwatch.GetElapsedTime(previous, now).TotalMilliseconds);
        if (phase is "append" or "journal-append")
            IsPreAppend = false;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        LocalNodeRequestPhases.Current?.Add(_name, ElapsedMs);
    }
}
