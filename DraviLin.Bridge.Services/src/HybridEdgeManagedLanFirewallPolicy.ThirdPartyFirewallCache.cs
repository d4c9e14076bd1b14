namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeManagedLanFirewallPolicy
{
    /// <summary>
    /// The verdict on one port: whether inbound traffic reaches it, the diagnosis tag, whether the
    /// service or the operator can repair it, what still blocks it, and the host's own block
    /// rules found.
    /// </summary>
    internal sealed record FirewallDecision(
        bool Allowed,
        string Diagnosis,
        bool Repairable,
        IReadOnlyList<string> Blockers,
        IReadOnlyList<FirewallRuleFields> OwnBlockRules);

    /// <summary>
    /// Where this machine installs the Bridge and where user profiles live: an executable under
    /// either is the Bridge's own.
    /// </summary>
    internal sealed record OwnRoots(string MachineInstallRoot, string ProfilesDirectory);

    /// <summary>
    /// What an elevated repair did, as kept in the repair result file.
    /// </summary>
    internal sealed record RepairResult(
        bool RuleInPlace,
        int RemovedBlockRules,
        int KeptBlockRules,
        DateTimeOffset CompletedAtUtc);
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

    /// <summary>
    /// The installed third-party firewalls. A fresh list is returned at once; otherwise one query
    /// runs (callers share it) and is waited for up to the timeout, after which the last known
    /// list is returned and the query finishes in the background.
    /// </summary>
    internal IReadOnlyList<string> Read()
    {
        Task<IReadOnlyList<string>> query;
        lock (_gate)
        {
            if (_now() < _validUntil)
            {
                return _cached;
            }

            if (_inFlight is null || _inFlight.IsCompleted)
            {
                _inFlight = Task.Run(QuerySafely);
                _inFlight.ContinueWith(OnQueryCompleted, TaskScheduler.Default);
            }

            query = _inFlight;
        }

        if (query.Wait(_timeout) && query.Status == TaskStatus.RanToCompletion)
        {
            return query.Result;
        }

        lock (_gate)
        {
            return _cached;
        }
    }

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
