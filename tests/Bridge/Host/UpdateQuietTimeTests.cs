/*
 * Tests BridgeUpdateQuietTime on a TimeProvider whose timers move its own clock and fire at once,
 * so drain waits finish without real delay. TrackRequest returns a disposable only for requests
 * that count as work, and null for the others. Ending tracked work can reset the quiet clock that
 * QuietFor reports. A drain refuses new commands while leaving session upkeep open. It gives up if
 * work in flight never ends. Static helpers read the urgency and soak markers from release notes.
 */
using DraviLin.Bridge.Services;

namespace DraviLin.Tests.Bridge.Host;

public sealed class UpdateQuietTimeTests
{
    [Fact]
    public void OnlyCommandsOtherThanSessionUpkeepResetTheQuietClock()
    {
        // The clock starts at zero ticks with the tracker; advancing 4 minutes sets the quiet time
        // the next checks measure.
        var clock = new JumpClock();
        var quietTime = new BridgeUpdateQuietTime(clock);
        clock.Advance(TimeSpan.FromMinutes(4));

        // Order reads, lease renewal and operation status posts return null and are not tracked at
        // all.
        Assert.Null(quietTime.TrackRequest("GET", "/local-node/orders"));
        Assert.Null(quietTime.TrackRequest("POST", "/local-node/device-lease/renew"));
        Assert.Null(quietTime.TrackRequest("POST", "/local-node/operations/op-1/status"));
        // Pairing confirmation is tracked while open, yet its end leaves QuietFor at 4 minutes, so
        // it does not reset the quiet clock.
        using (quietTime.TrackRequest("POST", "/local-node/pairing/confirm"))
        {
            Assert.True(quietTime.HasWorkInFlight);
        }

        Assert.Equal(TimeSpan.FromMinutes(4), quietTime.QuietFor);
        // A payment read is tracked, and its end after 20 more seconds resets QuietFor to zero.
        using (quietTime.TrackRequest("GET", "/local-node/hybrid-edge/payments/pay-1"))
        {
            clock.Advance(TimeSpan.FromSeconds(20));
        }

        Assert.Equal(TimeSpan.Zero, quietTime.QuietFor);
        Assert.False(quietTime.HasWorkInFlight);

        // An activity ends once however often it is disposed.
        var print = quietTime.TrackPrint();
        print.Dispose();
        print.Dispose();
        using var next = quietTime.TrackPrint();
        Assert.True(quietTime.HasWorkInFlight);
    }

    [Fact]
    public async Task DrainRefusesNewCommandsButKeepsSessionUpkeepOpen()
    {
        var clock = new JumpClock();
        var quietTime = new BridgeUpdateQuietTime(clock);

        // The drain is left running so its refusal rules can be checked while it lasts.
        var drain = quietTime.DrainForUpdateAsync();

        // While draining, order posts and payment reads are refused; LAN session and lease renewal
        // posts and order reads still pass.
        Assert.True(quietTime.RefusesWhileDraining("POST", "/local-node/orders"));
        Assert.True(quietTime.RefusesWhileDraining("GET", "/local-node/hybrid-edge/payments/pay-1"));
        Assert.False(quietTime.RefusesWhileDraining("POST", "/local-node/lan/session"));
        Assert.False(quietTime.RefusesWhileDraining("POST", "/local-node/device-lease/renew"));
        Assert.False(quietTime.RefusesWhileDraining("GET", "/local-node/orders"));
        Assert.True(await drain);
        Assert.True(quietTime.IsDraining);
        // GetElapsedTime(0) measures from the clock's start, so this shows the drain waited at
        // least DrainHold as the timers moved the clock.
        Assert.True(clock.GetElapsedTime(0) >= BridgeUpdateQuietTime.DrainHold);
    }

    [Fact]
    public async Task DrainThatDoesNotReachIdleGivesUpAndTakesWorkAgain()
    {
        var clock = new JumpClock();
        var quietTime = new BridgeUpdateQuietTime(clock);
        // This print stays open for the whole test, so the node never becomes idle.
        using var print = quietTime.TrackPrint();

        Assert.False(await quietTime.DrainForUpdateAsync());

        Assert.False(quietTime.IsDraining);
        Assert.False(quietTime.RefusesWhileDraining("POST", "/local-node/orders"));
        // The failed drain ends with nothing refused and the clock at least DrainIdleLimit on.
        Assert.True(clock.GetElapsedTime(0) >= BridgeUpdateQuietTime.DrainIdleLimit);
    }

    [Fact]
    public void ReleaseNotesMarkUrgencyAndSoakOnlyOnTheirOwnLines()
    {
        // The urgency marker counts only as a whole line, trimmed and without regard to case;
        // inline text or null notes give false.
        Assert.True(BridgeUpdateQuietTime.IsUrgentRelease("Fixes printing.\r\n  RENBEVEX-UPDATE: URGENT  \r\n"));
        Assert.False(BridgeUpdateQuietTime.IsUrgentRelease("renbevex-update: urgent, please"));
        Assert.False(BridgeUpdateQuietTime.IsUrgentRelease(null));
        // Zero, a signed value, 1441 and a grouped number are refused; of the accepted 90 and 10,
        // the result is 90 minutes.
        Assert.Equal(
            TimeSpan.FromMinutes(90),
            BridgeUpdateQuietTime.ReadSoakPeriod("renbevex-update: soak 0\nrenbevex-update: soak +30\nrenbevex-update: soak 1441\nrenbevex-update: soak 90\nrenbevex-update: soak 10"));
        Assert.Null(BridgeUpdateQuietTime.ReadSoakPeriod("renbevex-update: soak 1,000"));
    }

    /// <summary>
    /// A clock that stands still until something waits on it: a timer's due time moves the clock
    /// on by that much and fires at once, so waits measured by this clock end without real delay.
    /// </summary>
    private sealed class JumpClock : TimeProvider
    {
        /// <summary>
        /// Elapsed ticks since the clock was made; it changes only through Advance.
        /// </summary>
        private long _ticks;

        /// <summary>
        /// The frequency equals TimeSpan ticks per second, so one timestamp unit is one TimeSpan
        /// tick.
        /// </summary>
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;

        public override long GetTimestamp() => Interlocked.Read(ref _ticks);

        /// <summary>
        /// Current UTC time is a fixed base moved on by the elapsed ticks.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => new DateTimeOffset(2025, 3, 1, 9, 0, 0, TimeSpan.Zero).AddTicks(GetTimestamp());

        /// <summary>
        /// Wraps a real system timer created disarmed; the requested period is ignored, so each
        /// timer fires once per Change.
        /// </summary>
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
            new JumpTimer(this, TimeProvider.System.CreateTimer(callback, state, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan), dueTime);

        internal void Advance(TimeSpan by) => Interlocked.Add(ref _ticks, by.Ticks);

        private sealed class JumpTimer : ITimer
        {
            private readonly JumpClock _clock;
            private readonly ITimer _timer;

            internal JumpTimer(JumpClock clock, ITimer timer, TimeSpan dueTime)
            {
                _clock = clock;
                _timer = timer;
                // Arming in the constructor applies the due time at once: the clock jumps and the
                // timer fires.
                Change(dueTime, Timeout.InfiniteTimeSpan);
            }

            public bool Change(TimeSpan dueTime, TimeSpan period)
            {
                // An infinite due time disarms the real timer without moving the clock.
                if (dueTime == Timeout.InfiniteTimeSpan)
                {
                    return _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                }

                // Moves the clock by the whole due time, then fires the real timer with no delay,
                // so a waiter sees the full wait elapsed.
                _clock.Advance(dueTime);
                return _timer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            }

            public void Dispose() => _timer.Dispose();

            public ValueTask DisposeAsync() => _timer.DisposeAsync();
        }
    }
}
