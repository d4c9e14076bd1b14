/*
 * Keeps a per-scope backoff for register-open permit requests, keyed by a string built from the
 * expectation's scope and branch-authority fields. Before sending, a caller asks ShouldRequest. It
 * then reports the outcome: a 503 or an answer with no new usable permit lengthens the scope's
 * delay, and an issued permit removes the scope's state. Delays start at 15 seconds and double
 * with each consecutive answer of the same kind, up to 10 minutes. Wake marks the tracked scopes
 * so that each gets one immediate request, and every read or write of the map happens under one
 * lock.
 */
using System.Security.Cryptography;
using System.Text;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeFullOfflineRegisterOpenPermitBackoffV2
{
    internal static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan MaximumDelay = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Cap on tracked scopes; a refusal for a new key at this size first evicts the entry whose
    /// last refusal is oldest.
    /// </summary>
    private const int MaximumScopes = 64;

    private readonly TimeProvider _timeProvider;
    private readonly ILogger<HybridEdgeFullOfflineRegisterOpenPermitBackoffV2> _logger;
    private readonly object _gate;
    private readonly Dictionary<string, ScopeState> _scopes;

    public HybridEdgeFullOfflineRegisterOpenPermitBackoffV2(
        TimeProvider timeProvider,
        ILogger<HybridEdgeFullOfflineRegisterOpenPermitBackoffV2> logger)
    {
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _gate = new object();
        _scopes = new Dictionary<string, ScopeState>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Parts are joined with ':' and Guids use the "N" format (32 hex digits, no dashes), so a
    /// change in either epoch or in the authority digest yields a different key with its own fresh
    /// backoff.
    /// </summary>
    internal static string CreateScopeKey(
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation)
    {
        ArgumentNullException.ThrowIfNull(expectation);
        FullOfflineRegisterOpenAuthorityScopeV1 scope = expectation.Scope;
        return string.Join(
            ':',
            scope.BusinessId,
            scope.UserId.ToString("N"),
            scope.LocalDeviceId,
            scope.RegisterStableSyncId.ToString("N"),
            scope.ReservedRegisterEpoch,
            expectation.BranchAuthorityId.ToString("N"),
            expectation.BranchAuthorityEpoch,
            expectation.BranchAuthorityDigestSha256);
    }

    /// <summary>
    /// Returns the first 12 characters of the lowercase hex SHA-256 of the UTF-8 key, so the same
    /// key always logs the same handle.
    /// </summary>
    internal static string DescribeScope(string scopeKey)
    {
        // The key contains business, user, device, register and authority digest values.  Hashing keeps
        // a short, stable operational handle without writing that complete operating context to one log.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(scopeKey))).AsSpan(0, 12).ToString();
    }

    /// <summary>
    /// An untracked scope may always request; a tracked one waits until its delay has passed since
    /// the last refusal, e.g. delay 30s and last refusal 20s ago gives false.
    /// </summary>
    internal bool ShouldRequest(string scopeKey)
    {
        lock (_gate)
        {
            if (!_scopes.TryGetValue(scopeKey, out ScopeState? state))
            {
                return true;
            }

            // A wake lets exactly one request through; after consuming it the ordinary time rule
            // decides whether another request may start.
            if (state.Woken)
            {
                // The with-copy clears only Woken and keeps the timestamp and delay, so the next
                // call falls back to the time rule below.
                _scopes[scopeKey] = state with { Woken = false };
                return true;
            }

            // The stored timestamp comes from the same provider's GetTimestamp in Advance, which
            // GetElapsedTime needs for a meaningful difference.
            return _timeProvider.GetElapsedTime(state.LastUnavailableTimestamp) >= state.Delay;
        }
    }

    internal void RecordServiceUnavailable(string scopeKey, string? reasonCode)
    {
        (int count, TimeSpan delay) = Advance(scopeKey, serviceUnavailable: true);
        // The first refusal in a streak gets a starting message; later ones add the consecutive
        // count.
        if (count == 1)
        {
            _logger.LogWarning(
                "Register-open permit request got 503 from Cloud; requests back off from {Delay}. ReasonCode={ReasonCode}, Scope={Scope}",
                delay,
                reasonCode ?? "none",
                DescribeScope(scopeKey));
        }
        else
        {
            _logger.LogWarning(
                "Register-open permit requests back off for {Delay} after {Count} consecutive 503 answers. ReasonCode={ReasonCode}, Scope={Scope}",
                delay,
                count,
                reasonCode ?? "none",
                DescribeScope(scopeKey));
        }
    }

    /// <summary>
    /// Same streak handling as the 503 path but counted separately: alternating the two kinds keeps
    /// resetting to count 1 and the initial delay.
    /// </summary>
    internal void RecordWithoutNewPermits(string scopeKey, string reason)
    {
        (int count, TimeSpan delay) = Advance(scopeKey, serviceUnavailable: false);
        if (count == 1)
        {
            _logger.LogWarning(
                "Register-open permit answer brought no new usable permit; requests back off from {Delay}. Reason={Reason}, Scope={Scope}",
                delay,
                reason,
                DescribeScope(scopeKey));
        }
        else
        {
            _logger.LogWarning(
                "Register-open permit requests back off for {Delay} after {Count} answers without a new usable permit. Reason={Reason}, Scope={Scope}",
                delay,
                count,
                reason,
                DescribeScope(scopeKey));
        }
    }

    internal void RecordIssued(string scopeKey)
    {
        lock (_gate)
        {
            // An issued permit for an untracked scope changes nothing and logs nothing.
            if (!_scopes.Remove(scopeKey, out ScopeState? removed))
            {
                return;
            }

            // The resume message names the kind of the last streak only, since a change of kind
            // restarts the count.
            if (removed.ServiceUnavailable)
            {
                _logger.LogInformation(
                    "Register-open permit requests resumed after {Count} 503 answers. Scope={Scope}",
                    removed.Count,
                    DescribeScope(scopeKey));
            }
            else
            {
                _logger.LogInformation(
                    "Register-open permit requests resumed after {Count} answers without a new usable permit. Scope={Scope}",
                    removed.Count,
                    DescribeScope(scopeKey));
            }
        }
    }

    /// <summary>
    /// Same kind as the stored state doubles the delay and adds one to the count, e.g. 15s→30s→60s,
    /// and 5min→10min; from 10min the doubled 20min is not below the cap, so it stays 10min. A
    /// different kind restarts at count 1 and 15s.
    /// </summary>
    private (int Count, TimeSpan Delay) Advance(string scopeKey, bool serviceUnavailable)
    {
        lock (_gate)
        {
            int count = 1;
            TimeSpan delay = InitialDelay;

            if (_scopes.TryGetValue(scopeKey, out ScopeState? existing))
            {
                if (existing.ServiceUnavailable == serviceUnavailable)
                {
                    count = existing.Count + 1;
                    delay = existing.Delay * 2d < MaximumDelay
                        ? existing.Delay * 2d
                        : MaximumDelay;
                }
            }
            else if (_scopes.Count >= MaximumScopes)
            {
                // Forgetting the least-recently refused context keeps the map bounded.
                string oldestKey = _scopes
                    .MinBy(static entry => entry.Value.LastUnavailableTimestamp)
                    .Key;
                _scopes.Remove(oldestKey);
            }

            // A fresh refusal resets the timestamp and also drops any pending wake, so a woken
            // scope that is refused again must wait its new delay.
            _scopes[scopeKey] = new ScopeState(
                count,
                delay,
                _timeProvider.GetTimestamp(),
                Woken: false,
                serviceUnavailable);
            return (count, delay);
        }
    }

    internal void Wake(string trigger)
    {
        lock (_gate)
        {
            // Keys are copied to an array first because the dictionary cannot be assigned to while
            // it is being enumerated.
            string[] pendingScopes = _scopes
                .Where(static entry => !entry.Value.Woken)
                .Select(static entry => entry.Key)
                .ToArray();
            // With nothing left to wake, the method returns without logging, so repeated triggers
            // do not repeat the message.
            if (pendingScopes.Length == 0)
            {
                return;
            }

            foreach (string scopeKey in pendingScopes)
            {
                _scopes[scopeKey] = _scopes[scopeKey] with { Woken = true };
            }

            _logger.LogInformation(
                "Register-open permit backoff woken by {Trigger}; the next request goes now.",
                trigger);
        }
    }

    private sealed record ScopeState(
        int Count,
        TimeSpan Delay,
        long LastUnavailableTimestamp,
        bool Woken,
        bool ServiceUnavailable);
}
