using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Bounds how often this writer re-asks Cloud within one process. A machine restart re-asks,
/// because the counter starts at zero.
///
/// <para>
/// Two cadences, never combined. Normally requests wait on the freshness window inside
/// <see cref="HybridEdgeFullOfflineShiftAuthorityStoreV1"/>. A "Cloud knows the business but has
/// no open shift" answer is the one exception: after such an answer the Bridge asks again on a
/// short, randomly jittered cadence instead, so many recovering Bridges do not all ask in the same
/// second. A refused request, conversely, grows the wait step by step. The short cadence only ends
/// when the Cloud answers again (<see cref="ObserveAnswered"/>), and then the normal freshness
/// window applies again.
/// </para>
///
/// <para>
/// An opened shift runs the request now (<see cref="SignalShiftOpened"/>), so a cashier who opens
/// the day in Cloud and goes straight to work waits seconds, not a timer tick.
/// </para>
/// </summary>
internal sealed partial class HybridEdgeShiftAuthorityRefreshCadenceV1
{
    /// <summary>
    /// Recheck interval used while Cloud reports that no shift is open.
    /// </summary>
    internal static readonly TimeSpan RecheckInterval = TimeSpan.FromSeconds(25);

    /// <summary>
    /// Spread added to <see cref="RecheckInterval"/>, so a fleet's recoveries do not arrive at the
    /// same moment. Drawn once when the waiting period starts.
    /// </summary>
    internal static readonly TimeSpan MaximumJitter = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Waits after consecutive refused requests: the first refusal waits 15 s, the second 30 s, the
    /// third 60 s, and the fourth and every later one 5 minutes.
    /// </summary>
    internal static readonly TimeSpan[] RefusalSteps =
    [
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromMinutes(5)
    ];

    internal const string NoActiveShiftReason = "full_offline_shift_authority_no_active_shift";

    private readonly object _gate = new();
    private readonly TimeProvider clock;
    private readonly ILogger<HybridEdgeShiftAuthorityRefreshCadenceV1> logger;
    /// <summary>
    /// Capped at 1000 by ObserveRefused; zero means no refusal backoff is in force.
    /// </summary>
    private int _consecutiveRefusals;
    /// <summary>
    /// Holds at most 64 node ids, so the log line for a "no open shift" answer appears once per
    /// node and the set cannot grow without bound.
    /// </summary>
    private readonly HashSet<string> _loggedNoShiftNodes = new(StringComparer.Ordinal);
    private DateTimeOffset? _waitUntilUtc;
    private bool _lastAnswerWasNoActiveShift;

    public HybridEdgeShiftAuthorityRefreshCadenceV1(
        TimeProvider timeProvider,
        ILogger<HybridEdgeShiftAuthorityRefreshCadenceV1> logger)
    {
        clock = timeProvider;
        this.logger = logger;
    }

    internal event Action? AskNow;

    /// <summary>
    /// How long the loop waits before the next ask: null means "not set; use the normal freshness
    /// window", zero means "ask right now". Reads the clock itself, so the loop can never decide
    /// to wait too long because its own reading of time went stale.
    /// </summary>
    internal TimeSpan? DelayUntilNextAsk()
    {
        var now = clock.GetUtcNow();
        lock (_gate)
        {
            // Neither the short recheck cadence nor refusal backoff is active, so the caller falls
            // back to the normal freshness window.
            if (!_lastAnswerWasNoActiveShift && _consecutiveRefusals == 0)
            {
                return null;
            }

            // A deadline already passed, or no deadline at all, returns zero, meaning ask right
            // now.
            return _waitUntilUtc is { } waitUntil && waitUntil > now
                ? waitUntil - now
                : TimeSpan.Zero;
        }
    }

    internal bool LastAnswerWasNoActiveShift
    {
        get { lock (_gate) return _lastAnswerWasNoActiveShift; }
    }

    internal bool InRefusalBackoff
    {
        get
        {
            var now = clock.GetUtcNow();
            lock (_gate)
            {
                return _consecutiveRefusals > 0 && _waitUntilUtc is { } waitUntil && now < waitUntil;
            }
        }
    }

    /// <summary>
    /// Grows the wait after Cloud did not give a usable answer and returns the chosen step.
    /// </summary>
    internal TimeSpan ObserveRefused()
    {
        var now = clock.GetUtcNow();
        lock (_gate)
        {
            _lastAnswerWasNoActiveShift = false;
            // Saturates at the longest step; the ceiling keeps the counter meaningful rather than
            // free to grow without bound while Cloud stays down for days.
            _consecutiveRefusals = Math.Min(_consecutiveRefusals + 1, 1000);
            // The counter is at least 1 here, so the index runs 0 to 3. For example, a sixth
            // refusal still reads index 3, which is 5 minutes.
            var step = RefusalSteps[Math.Min(_consecutiveRefusals, RefusalSteps.Length) - 1];
            _waitUntilUtc = now + step;
            return step;
        }
    }

    /// <summary>
    /// Whether a read for a missing shift authority should ask Cloud now, or wait until the
    /// current waiting period has passed.
    /// </summary>
    internal bool ShouldAskCloudNow()
    {
        var now = clock.GetUtcNow();
        lock (_gate)
        {
            // With no deadline set (the normal cadence, or after ObserveAnswered), a read always
            // asks now.
            return _waitUntilUtc is not { } waitUntil || now >= waitUntil;
        }
    }

    internal void ObserveNoActiveShift(string nodeId)
    {
        var now = clock.GetUtcNow();
        // Drawn once per waiting period, so the fleet spreads without any Bridge re-rolling its own
        // schedule on every call.
        var jitter = TimeSpan.FromMilliseconds(Random.Shared.NextDouble() * MaximumJitter.TotalMilliseconds);
        bool firstObservation;
        lock (_gate)
        {
            _lastAnswerWasNoActiveShift = true;
            // A "no shift" answer counts as an answer, so it ends refusal backoff and switches to
            // the short recheck cadence.
            _consecutiveRefusals = 0;
            _waitUntilUtc = now + RecheckInterval + jitter;
            // A null node id is recorded as the empty string, so every null caller shares one log
            // entry.
            firstObservation = _loggedNoShiftNodes.Count < 64 && _loggedNoShiftNodes.Add(nodeId ?? string.Empty);
        }

        if (firstObservation)
        {
            logger.LogInformation(
                "Cloud reports no open cash shift for this business yet; the Bridge keeps its write authority from its verified writer grant and asks again about every 30 seconds or as soon as a shift is opened. NodeId={NodeId}.",
                nodeId ?? "unknown");
        }
    }

    internal void ObserveAnswered()
    {
        lock (_gate)
        {
            _lastAnswerWasNoActiveShift = false;
            _consecutiveRefusals = 0;
            // Clearing the deadline makes DelayUntilNextAsk return null, which hands control back
            // to the normal freshness window.
            _waitUntilUtc = null;
        }
    }

    internal void SignalCloudAnswersAgain() => SignalShiftOpened("cloud_answers_again");

    /// <summary>
    /// A shift was opened, or Cloud answers again: the short recheck and any refusal backoff end,
    /// and the loop is asked to refresh at once.
    /// </summary>
    internal void SignalShiftOpened(string reason)
    {
        lock (_gate)
        {
            _lastAnswerWasNoActiveShift = false;
            _consecutiveRefusals = 0;
            _waitUntilUtc = null;
        }

        logger.LogDebug("Shift authority refresh requested. Reason={Reason}", reason);
        AskNow?.Invoke();
    }
}
