namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeManagedLanFirewallPolicy
{
}

internal sealed class ThirdPartyFirewallCache
{
    private Func<IReadOnlyList<string>> _query;
    private readonly Func<long> _now;
    private readonly TimeSpan _timeout;
    private readonly object _gate;
    private IReadOnlyList<string> _cached;
    private long _validUntil;
    private Task<IReadOnlyList<string>>? _inFlight;

    internal static readonly TimeSpan CacheFor = TimeSpan.FromHours(1);
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);

    public ThirdPartyFirewallCache(
        Func<IReadOnlyList<string>> query,
        Func<long>? nowMilliseconds = null,
        TimeSpan? timeout = null)
    {
        this._query = query;
        _now = nowMilliseconds ?? (() => Environment.TickCount64);
        _timeout = timeout ?? DefaultTimeout;
        _gate = new();
        _cached = [];
        // Starting at long.MinValue makes the cache count as expired before the first query
        // finishes.
        _validUntil = long.MinValue;
    }

    internal TimeSpan Timeout => _timeout;

    private IReadOnlyList<string> QuerySafely()
    {
        try
        {
            return this._query();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return [];
        }
    }

    private void OnQueryCompleted(Task<IReadOnlyList<string>> done)
    {
        // Only a task that ran to completion refreshes the cache; a faulted or canceled query
        // leaves the previous list and expiry in place.
        if (done.Status != TaskStatus.RanToCompletion) return;
        lock (_gate)
        {
            _cached = done.Result;
            // Expiry is one hour after completion, e.g. completed at tick 10,000 ms, valid until
            // 3,610,000 ms.
            _validUntil = _now() + (long)CacheFor.TotalMilliseconds;
        }
    }
}
