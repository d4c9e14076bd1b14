using DraviLin.Shared.HybridEdge;

namespace DraviLin.Bridge.Services;

// Tracks what Cloud last answered about Managed LAN name records, stamped with the time of arrival.
internal sealed class HybridEdgeManagedLanAddressNameState
{
    // An answer from Cloud counts as current for this long after it arrived; longer than any
    // heartbeat interval.
    internal static readonly TimeSpan AnswerCurrentFor = TimeSpan.FromHours(1);
    /// <summary>
    /// One lock guards the answer fields and their arrival stamps so a reader never sees an answer
    /// with another answer's time.
    /// </summary>
    private readonly object _gate;

    // When Cloud last answered that it supports address hosts.
    private DateTimeOffset? _addressHostsSupportedSeenAtUtc;
    private BridgeManagedLanAnswerV1? _lastAnswer;
    private DateTimeOffset _lastAnswerAtUtc;
    // When a LAN registration was last noted.
    private DateTimeOffset? _lastLanRegistrationAtUtc;

    // Answers are stamped with the time of their arrival on this clock.
    private TimeProvider _timeProvider;

    public HybridEdgeManagedLanAddressNameState(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
        _gate = new object();
    }

    internal void ObserveAnswer(BridgeManagedLanAnswerV1 answer)
    {
        if (answer is null)
        {
            return;
        }

        var now = _timeProvider.GetUtcNow();
        lock (_gate)
        {
            _lastAnswer = answer;
            _lastAnswerAtUtc = now;
            if (answer.AddressHostsSupported)
            {
                // Only a positive answer moves this stamp, so a later answer without support
                // leaves the earlier support current until it is an hour old.
                _addressHostsSupportedSeenAtUtc = now;
            }
        }
    }

    internal bool AddressHostsSupported
    {
        get
        {
            var now = _timeProvider.GetUtcNow();
            lock (_gate)
            {
                // Current only while the last supporting answer is at most one hour old, measured
                // on the same clock as the stamp.
                return _addressHostsSupportedSeenAtUtc is { } seen && now - seen <= AnswerCurrentFor;
            }
        }
    }

    internal bool WildcardSupported
    {
        get
        {
            var now = _timeProvider.GetUtcNow();
            lock (_gate)
            {
                // Unlike address host support, this follows the latest answer only, so a later
                // answer without wildcard support ends it at once.
                return _lastAnswer is { } answer
                    && answer.WildcardSupported
                    && now - _lastAnswerAtUtc <= AnswerCurrentFor;
            }
        }
    }

    // Set by the caller; reported with every heartbeat.
    private volatile bool _addressHostsServable;
    internal bool AddressHostsServable => _addressHostsServable;

    internal void SetAddressHostsServable(bool servable)
    {
        _addressHostsServable = servable;
    }


    internal void NoteLanRegistration()
    {
        var now = _timeProvider.GetUtcNow();
        lock (_gate)
        {
            _lastLanRegistrationAtUtc = now;
        }
    }

    // When the latest LAN registration was noted; null until the first one.
    internal DateTimeOffset? LastLanRegistrationAtUtc
    {
        get
        {
            lock (_gate)
            {
                return _lastLanRegistrationAtUtc;
            }
        }
    }
}
