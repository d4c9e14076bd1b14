using Polly;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Identifies one capability credential request without retaining the protected session.
/// </summary>
internal sealed record HybridEdgeCapabilityLeaseCallKey(
    string Subject,
    string Generation,
    string Capability,
    int BusinessId = 0,
    string? CommandType = null)
{
    /// <summary>
    /// The refusal key includes the generation, so a new role version, parent lease or LAN session
    /// starts with no remembered refusal.
    /// </summary>
    internal string RefusalKey => Subject + '\u001f' + Generation + '\u001f' + Capability;

    /// <summary>
    /// The demand key leaves out the generation, so a user demand still applies after a generation
    /// change.
    /// </summary>
    internal string DemandKey => Subject + '\u001f' + Capability;

    /// <summary>
    /// Identity parts are hashed, so the keys hold no raw user or device identifiers; the unit
    /// separator keeps field boundaries unambiguous.
    /// </summary>
    internal static HybridEdgeCapabilityLeaseCallKey Create(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        HybridEdgePrincipalLeaseLocator locator,
        Guid? managedLanSessionId,
        bool deliveryCourier)
        => new(
            Hash(string.Join(
                '\u001f',
                identity.BusinessId.ToString(CultureInfo.InvariantCulture),
                identity.NodeId,
                identity.LocalDeviceId,
                identity.UserId.ToString("D"),
                managedLanSessionId is null ? "paired" : "lan")),
            Hash(string.Join(
                '\u001f',
                identity.RoleVersion.ToString(CultureInfo.InvariantCulture),
                locator.ParentPrincipalLeaseId.ToString("D"),
                managedLanSessionId?.ToString("D") ?? "-")),
            identity.ScopeKey + (deliveryCourier ? "\u001fcourier" : string.Empty),
            identity.BusinessId,
            identity.CommandType);

    private static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}

/// <summary>
/// Keeps capability-lease endpoint health and client-issued request IDs correct across concurrent or recovery calls.
/// </summary>
internal sealed class HybridEdgeCapabilityLeaseCallGovernor
{
    internal static readonly TimeSpan[] RefusalHoldSteps =
    [
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(30)
    ];

    internal static readonly TimeSpan NamedRefusalHold = TimeSpan.FromHours(6);
    internal static readonly TimeSpan ForegroundDemandWindow = TimeSpan.FromMinutes(2);
    internal static readonly TimeSpan DefaultRateLimitPause = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan MaximumRateLimitPause = TimeSpan.FromMinutes(10);

    internal const int BackgroundBudgetPerMinute = 300;
    private const long BudgetWindowMs = 60_000;
    private const int MaximumEntries = 4096;

    private readonly object _gate = new();
    private readonly Func<long> _nowMs;
    private readonly Dictionary<string, Refusal> _refusals = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _foregroundDemands = new(StringComparer.Ordinal);
    private readonly Queue<long> _recentCalls = new();
    // A verification stage can fail from a stale row or transient worker state. Back-off repair attempts,
    // but start a fresh incident after a healthy gap instead of permanently inheriting an old stage failure.
    private const long VerificationEpisodeGapMs = 3_600_000;
    private readonly Dictionary<string, (int Count, long UpdatedMs)> _verificationFailures = new(StringComparer.Ordinal);
    private long _pausedUntilMs = long.MinValue;
    private long _budgetSkipLoggedAtMs = long.MinValue;

    internal HybridEdgeCapabilityLeaseCallGovernor(
        Func<long>? nowMs = null,
        HybridEdgeBootstrapModuleFlags? moduleFlags = null)
    {
        // Environment.TickCount64 is monotonic milliseconds, so holds are unaffected by wall-clock
        // changes.
        _nowMs = nowMs ?? (() => Environment.TickCount64);
        if (moduleFlags is not null)
        {
            // The handler keeps this governor alive as long as the flags object lives.
            moduleFlags.SwitchedOn += (businessId, commandType) => ForgetModuleOffRefusals(businessId, commandType);
        }
    }

    /// <summary>
    /// Forgets a module-off refusal for (businessId, commandType) so the next scan runs immediately instead
    /// of waiting out the remembered hold — a flip-on is the definitive evidence the refusal is stale.
    /// </summary>
    internal int ForgetModuleOffRefusals(int businessId, string commandType)
    {
        lock (_gate)
        {
            // The keys are copied to an array first because removing entries while enumerating the
            // dictionary would throw.
            string[] cleared = _refusals
                .Where(pair => pair.Value.ModuleOff && pair.Value.BusinessId == businessId
                    && string.Equals(pair.Value.CommandType, commandType, StringComparison.Ordinal))
                .Select(pair => pair.Key)
                .ToArray();
            foreach (string key in cleared)
            {
                _refusals.Remove(key);
            }

            return cleared.Length;
        }
    }

    internal HybridEdgeCapabilityLeaseCallDecision Admit(
        HybridEdgeCapabilityLeaseCallKey key,
        bool foregroundScope,
        out bool foreground,
        out bool logBudgetSkip)
    {
        ArgumentNullException.ThrowIfNull(key);
        logBudgetSkip = false;
        lock (_gate)
        {
            long now = _nowMs();
            // A noted demand is consumed on first use, so one user action lets through exactly one
            // call that bypasses holds.
            foreground = foregroundScope
                || (_foregroundDemands.TryGetValue(key.DemandKey, out var until) && now < until && _foregroundDemands.Remove(key.DemandKey));
            PruneBudgetLocked(now);
            // Foreground calls skip refusal holds, rate-limit pauses and the budget, but are still
            // counted in the budget so background calls yield to them.
            if (foreground)
            {
                _recentCalls.Enqueue(now);
                return HybridEdgeCapabilityLeaseCallDecision.Call;
            }
            if (_refusals.TryGetValue(key.RefusalKey, out var refusal) && now < refusal.UntilMs)
            {
                return HybridEdgeCapabilityLeaseCallDecision.SkipRemembered;
            }
            // The pause is checked after remembered refusals, so a scope under its own hold
            // reports SkipRemembered even while paused.
            if (now < _pausedUntilMs)
            {
                return HybridEdgeCapabilityLeaseCallDecision.SkipPaused;
            }
            if (_recentCalls.Count >= BackgroundBudgetPerMinute)
            {
                // The budget-skip log is asked for at most once per minute, however many calls get
                // skipped.
                if (now - _budgetSkipLoggedAtMs >= BudgetWindowMs)
                {
                    _budgetSkipLoggedAtMs = now;
                    logBudgetSkip = true;
                }
                return HybridEdgeCapabilityLeaseCallDecision.SkipBudget;
            }

            _recentCalls.Enqueue(now);
            return HybridEdgeCapabilityLeaseCallDecision.Call;
        }
    }

    internal void NoteForegroundDemand(HybridEdgeCapabilityLeaseCallKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (_gate)
        {
            long now = _nowMs();
            // If no entries have expired, every marker is dropped rather than refusing the new
            // one.
            if (_foregroundDemands.Count >= MaximumEntries)
            {
                // Demand markers are short-lived, but prune them explicitly so a noisy UI cannot grow the map.
                foreach (var expired in _foregroundDemands.Where(pair => pair.Value <= now).Select(pair => pair.Key).ToArray())
                {
                    _foregroundDemands.Remove(expired);
                }
                if (_foregroundDemands.Count >= MaximumEntries)
                {
                    _foregroundDemands.Clear();
                }
            }

            _foregroundDemands[key.DemandKey] = now + (long)ForegroundDemandWindow.TotalMilliseconds;
        }
    }

    internal void RecordIssued(HybridEdgeCapabilityLeaseCallKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (_gate)
        {
            // A successful issue clears the whole refusal history, so the next refusal begins
            // again at the first step.
            _refusals.Remove(key.RefusalKey);
        }
    }

    internal TimeSpan RecordRefused(
        HybridEdgeCapabilityLeaseCallKey key,
        string refusalCode,
        out bool firstRefusal)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (_gate)
        {
            long now = _nowMs();
            // Room is made only for a new key; updating an existing key never grows the map.
            if (_refusals.Count >= MaximumEntries && !_refusals.ContainsKey(key.RefusalKey))
            {
                MakeRefusalRoomLocked(now);
            }
            int nextRefusals = _refusals.TryGetValue(key.RefusalKey, out var previous)
                ? Math.Min(previous.Refusals + 1, 1_000)
                : 1;
            firstRefusal = nextRefusals == 1;
            // Permission and module-off refusals are not retried on the escalating schedule; they
            // hold for 6 hours regardless of count.
            TimeSpan hold = refusalCode is "permission" or "module_off"
                ? NamedRefusalHold
                : RefusalHoldSteps[Math.Min(nextRefusals, RefusalHoldSteps.Length) - 1];
            _refusals[key.RefusalKey] = new Refusal(
                nextRefusals,
                now + (long)hold.TotalMilliseconds,
                ModuleOff: refusalCode == "module_off",
                BusinessId: key.BusinessId,
                CommandType: key.CommandType);
            return hold;
        }
    }

    /// <summary>
    /// Starts a bounded hold after a lease is served but the active local role does not match its claims, then escalates.
    /// </summary>
    internal TimeSpan RecordVerificationFailure(
        HybridEdgeCapabilityLeaseCallKey key,
        string stage,
        out bool first,
        out int count)
    {
        ArgumentNullException.ThrowIfNull(key);
        string scopeKey = key.RefusalKey + '\u001f' + "verify" + '\u001f' + stage;
        lock (_gate)
        {
            long now = _nowMs();
            if (_verificationFailures.Count >= MaximumEntries && !_verificationFailures.ContainsKey(scopeKey))
            {
                // Clearing everything at the cap resets all episodes to their first step; this
                // only ever shortens holds, so it cannot lock a scope out.
                _verificationFailures.Clear();
            }

            // Failures more than an hour apart start a new episode at count 1, so the hold
            // restarts at 2 minutes instead of staying at 30.
            count = _verificationFailures.TryGetValue(scopeKey, out var previous) && now - previous.UpdatedMs < VerificationEpisodeGapMs
                ? Math.Min(previous.Count + 1, 1_000_000)
                : 1;
            first = count == 1;
            _verificationFailures[scopeKey] = (count, now);

            TimeSpan hold = RefusalHoldSteps[Math.Min(count, RefusalHoldSteps.Length) - 1];
            if (_refusals.Count >= MaximumEntries && !_refusals.ContainsKey(key.RefusalKey))
            {
                MakeRefusalRoomLocked(now);
            }

            long desired = now + (long)hold.TotalMilliseconds;
            // A live hold is only extended, never shortened, so a 6-hour named refusal is not cut
            // down to a verification step.
            if (_refusals.TryGetValue(key.RefusalKey, out var existing) && existing.UntilMs > now)
            {
                if (existing.UntilMs >= desired)
                {
                    return TimeSpan.FromMilliseconds(existing.UntilMs - now);
                }

                _refusals[key.RefusalKey] = existing with { UntilMs = desired };
                return hold;
            }

            // No live hold exists here, so when an expired entry was found its refusal count is
            // kept; when none was found, the default struct supplies zero refusals.
            _refusals[key.RefusalKey] = new Refusal(
                existing.Refusals,
                desired,
                ModuleOff: false,
                BusinessId: key.BusinessId,
                CommandType: key.CommandType);
            return hold;
        }
    }

    /// <summary>
    /// Pauses background calls after a rate limit while preserving a longer pause that is already active.
    /// </summary>
    internal TimeSpan? RecordRateLimited(TimeSpan? retryAfter)
    {
        // A server pause is capped at 10 minutes. Without one, the default is 60 seconds plus up
        // to 5 seconds of random jitter, so terminals do not all resume together.
        TimeSpan pause = retryAfter > TimeSpan.Zero
            ? (retryAfter.Value > MaximumRateLimitPause ? MaximumRateLimitPause : retryAfter.Value)
            : DefaultRateLimitPause + TimeSpan.FromMilliseconds(Random.Shared.Next(0, 5_000));
        // Any positive hint below one second is raised to one second.
        if (pause < TimeSpan.FromSeconds(1))
        {
            pause = TimeSpan.FromSeconds(1);
        }

        lock (_gate)
        {
            long now = _nowMs();
            long desired = now + (long)pause.TotalMilliseconds;
            // A shorter pause never replaces a longer one already running.
            if (desired <= _pausedUntilMs)
            {
                return null;
            }

            // A pause is returned for logging only when none was active before, so extending a
            // running pause stays quiet.
            bool loggable = now >= _pausedUntilMs;
            _pausedUntilMs = desired;
            return loggable ? pause : null;
        }
    }

    internal bool IsPaused
    {
        get
        {
            lock (_gate)
            {
                return _nowMs() < _pausedUntilMs;
            }
        }
    }

    private void PruneBudgetLocked(long now)
    {
        // Calls aged 60 000 ms or more fall out of the sliding window; the queue stays ordered
        // because times come from one monotonic clock.
        while (_recentCalls.Count > 0 && now - _recentCalls.Peek() >= BudgetWindowMs)
        {
            _recentCalls.Dequeue();
        }
    }

    private void MakeRefusalRoomLocked(long now)
    {
        foreach (string expired in _refusals.Where(pair => pair.Value.UntilMs <= now).Select(pair => pair.Key).ToArray())
        {
            _refusals.Remove(expired);
        }

        if (_refusals.Count < MaximumEntries)
        {
            return;
        }

        // Removes enough entries to get one below the cap plus 512 more of headroom, so the next
        // burst of new keys does not trigger another sort. Example: 4096 entries left after expiry
        // gives 4096-4096+1+512 = 513 evictions.
        int target = _refusals.Count - MaximumEntries + 1 + 512;
        // Expiring-soonest non-module-off refusals go first; module-off refusals sort last because
        // only a module switch-on clears them otherwise.
        foreach (string key in _refusals.OrderBy(pair => pair.Value.ModuleOff ? 1 : 0)
                     .ThenBy(pair => pair.Value.UntilMs)
                     .Take(target)
                     .Select(
                         pair => pair.Key)
                     .ToArray())
        {
            // Module-off refusals are evicted last, and only while the map is still at its cap.
            if (_refusals[key].ModuleOff && _refusals.Count < MaximumEntries)
            {
                break;
            }
            _refusals.Remove(key);
        }
    }

    private readonly record struct Refusal(int Refusals, long UntilMs, bool ModuleOff, int BusinessId, string? CommandType);
}
