namespace DraviLin.Bridge.Services;

/// <summary>
/// Tamper-aware monotonic time-source view for command durable lifecycle. The system clock may
/// inform operational lifecycle age only through a monotonically high-watered floor.
/// </summary>
internal sealed class HybridEdgeCommandJournalClock : TimeProvider
{
    private readonly TimeProvider _system;
    private readonly Func<DateTimeOffset?> _readOperationalUtcNow;
    private readonly Func<bool> _isSimpleTrustActive;
    private readonly object _gate = new();
    private DateTimeOffset? _highWater;
    private long _highWaterTimestamp;

    public HybridEdgeCommandJournalClock(
        TimeProvider system,
        Func<DateTimeOffset?> readOperationalUtcNow,
        Func<bool> isSimpleTrustActive)
    {
        _system = system;
        _readOperationalUtcNow = readOperationalUtcNow;
        _isSimpleTrustActive = isSimpleTrustActive;
    }

    /// <summary>
    /// The result never drops below the high-water mark advanced by monotonic elapsed time. A wall
    /// clock set back cannot make command records look younger.
    /// </summary>
    public override DateTimeOffset GetUtcNow()
    {
        var local = _system.GetUtcNow().ToUniversalTime();
        var simpleActive = _isSimpleTrustActive();
        // When simple trust is active, the operational source may return null, and the local clock
        // is used instead.
        var operational = simpleActive ? _readOperationalUtcNow() : local;
        var operationalFloor = operational ?? local;

        lock (_gate)
        {
            // The timestamp is read inside the lock so the high-water mark and its timestamp move
            // as a pair.
            var timestamp = _system.GetTimestamp();
            var monotonicFloor = AdvanceHighWater(timestamp);
            // The monotonic floor is applied whether or not simple trust is active, and the
            // high-water mark still advances.
            var value = monotonicFloor is not null && monotonicFloor.Value > operationalFloor
                ? monotonicFloor.Value
                : operationalFloor;
            // The mark keeps the larger of the advanced floor and the returned value. For example,
            // a mark of 10:00, 5 s elapsed and a wall clock reading 09:59 gives a new mark of
            // 10:00:05.
            _highWater = monotonicFloor is not null && monotonicFloor.Value > value
                ? monotonicFloor
                : value;
            _highWaterTimestamp = timestamp;
            return value;
        }
    }

    /// <summary>
    /// Raises the high-water floor to the given time unless the advanced monotonic floor already
    /// reaches it.
    /// </summary>
    internal void RaiseFloor(DateTimeOffset floorUtc)
    {
        lock (_gate)
        {
            var timestamp = _system.GetTimestamp();
            var monotonicFloor = AdvanceHighWater(timestamp);
            // RaiseFloor never lowers the mark. It returns early when the advanced floor already
            // meets or passes the requested time.
            if (monotonicFloor is not null && monotonicFloor.Value >= floorUtc)
            {
                return;
            }

            _highWater = floorUtc.ToUniversalTime();
            _highWaterTimestamp = timestamp;
        }
    }

    public override long GetTimestamp() => _system.GetTimestamp();

    public override long TimestampFrequency => _system.TimestampFrequency;

    public override TimeZoneInfo LocalTimeZone => _system.LocalTimeZone;

    public override ITimer CreateTimer(
        TimerCallback callback,
        object? state,
        TimeSpan dueTime,
        TimeSpan period) => _system.CreateTimer(callback, state, dueTime, period);

    private DateTimeOffset? AdvanceHighWater(long timestamp)
    {
        // Until a first reading or a raised floor sets the mark, there is no floor and the
        // operational time is used as is.
        if (_highWater is not { } highWater)
        {
            return null;
        }

        // A zero or negative delta leaves the mark unchanged, so an odd timestamp cannot move the
        // floor backwards.
        var monotonicDelta = _system.GetElapsedTime(_highWaterTimestamp, timestamp);
        return monotonicDelta > TimeSpan.Zero
            ? highWater + monotonicDelta
            : highWater;
    }
}
