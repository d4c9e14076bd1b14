/*
 * Holds one business id at a time. A question about another business reads as unsupported and as
 * due for asking, and recording it discards the previous business's state. Timing uses the
 * provider's monotonic timestamp, so wall-clock changes do not shift the intervals.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Per-business memory of whether Cloud supports the unit-release extension.
/// An answered question is asked again after a longer interval, an
/// unanswered one after a short retry.
/// </summary>
internal sealed class HybridEdgeRefundUnitReleaseCapabilityV1
{
    internal static readonly TimeSpan AnsweredRecheck = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan UnansweredRetry = TimeSpan.FromSeconds(30);

    private readonly object _gate = new();
    private readonly TimeProvider _timeProvider;
    private int? _businessId;
    private bool _supported;
    private bool _answered;
    private long? _askedAt;

    internal HybridEdgeRefundUnitReleaseCapabilityV1(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    internal bool IsSupported(int businessId)
    {
        lock (_gate)
        {
            // False for a different business, and false until an answer of true is recorded.
            return _businessId == businessId && _supported;
        }
    }

    internal bool ShouldAsk(int businessId)
    {
        lock (_gate)
        {
            // A new business, or one never asked, is always due.
            if (_businessId != businessId || _askedAt is null) return true;
            return _timeProvider.GetElapsedTime(_askedAt.Value) >=
                (_answered ? AnsweredRecheck : UnansweredRetry);
        }
    }

    internal void Record(int businessId, bool? answer)
    {
        lock (_gate)
        {
            if (_businessId != businessId)
            {
                _businessId = businessId;
                _supported = false;
                _answered = false;
            }
            _askedAt = _timeProvider.GetTimestamp();
            // A null answer marks the question unanswered, so the 30 s retry applies, but for the
            // same business it keeps the earlier supported flag, and IsSupported still reports it.
            if (answer is null) _answered = false;
            else
            {
                _supported = answer.Value;
                _answered = true;
            }
        }
    }
}
