/*
 * Tracks whether the cloud answers, alongside a LAN session resolver that never binds a principal.
 * Callers report each cloud attempt through MarkSuccess or MarkFailure. Both read a monotonic
 * timestamp before taking the shared lock, and drop the report if an accepted report already
 * carried a later timestamp. Readers get immutable snapshots under the same lock. A success that
 * ends an unreachable period fires the attached callbacks after the lock is released.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Resolve always yields null and IsCurrent always yields false, so every request for a LAN
/// principal session ends with no binding.
/// </summary>
public sealed class FailClosedHybridEdgeLanPrincipalSessionResolver : IHybridEdgeLanPrincipalSessionResolver
{
    public HybridEdgeLanPrincipalSessionBindingV1? Resolve(
        LocalNodeDeviceLeaseValidationResult legacyLease,
        string? lanSessionId = null)
        => null;

    public bool IsCurrent(HybridEdgeLanPrincipalSessionBindingV1 binding) => false;
}

public sealed record HybridEdgeCloudConnectivitySnapshot(
    bool IsReachable,
    DateTimeOffset? LastSuccessUtc,
    DateTimeOffset? LastAttemptUtc,
    string Reason);

public sealed class HybridEdgeCloudConnectivityState
{
    private readonly TimeProvider _timeProvider;
    private readonly object _sync = new();
    private long? _lastObservedTimestamp;
    private DateTimeOffset? _outageSinceUtc;
    /// <summary>
    /// Starts unreachable, with no success or attempt time, until the first accepted report
    /// replaces it.
    /// </summary>
    private HybridEdgeCloudConnectivitySnapshot _current = new(
        false,
        null,
        null,
        "cloud_connectivity_not_observed");
    /// <summary>
    /// Multicast delegate that is only extended through AttachAnswersAgain and is read without
    /// taking the lock.
    /// </summary>
    private Action? _answersAgain;

    public HybridEdgeCloudConnectivityState(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public HybridEdgeCloudConnectivitySnapshot GetSnapshot()
    {
        lock (_sync)
        {
            return _current;
        }
    }

    internal DateTimeOffset? GetCloudOutageSinceUtc()
    {
        lock (_sync)
        {
            // An outage start is reported only while the current snapshot is unreachable; while
            // reachable the result is null even if a value is stored.
            return _current.IsReachable ? null : _outageSinceUtc;
        }
    }

    internal void AttachAnswersAgain(Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        Action? current;
        Action combined;
        // Lock-free append: if another thread swapped the delegate between the read and the
        // exchange, the compare fails and the loop recombines against the newer value.
        do
        {
            current = Volatile.Read(ref _answersAgain);
            combined = (Action)Delegate.Combine(current, callback)!;
        }
        while (Interlocked.CompareExchange(ref _answersAgain, combined, current) != current);
    }

    /// <summary>
    /// The cloud answered. A node that was not reachable before raises the answers-again callback
    /// (after the lock is released) and returns true; a node already reachable returns false.
    /// </summary>
    public bool MarkSuccess(DateTimeOffset observedAtUtc)
    {
        long observedTimestamp = _timeProvider.GetTimestamp();
        bool answersAgain;
        lock (_sync)
        {
            // The timestamp was read before the lock, so a report that waited behind a later one
            // is discarded; an equal timestamp still passes.
            if (!TryAdvance(observedTimestamp))
            {
                return false;
            }

            answersAgain = !_current.IsReachable;
            _outageSinceUtc = null;
            _current = new HybridEdgeCloudConnectivitySnapshot(true, observedAtUtc, observedAtUtc, "cloud_reachable");
        }

        if (answersAgain)
        {
            // Runs after the lock is released, so callbacks never execute while the lock is held.
            Volatile.Read(ref _answersAgain)?.Invoke();
        }

        return answersAgain;
    }

    public void MarkFailure(DateTimeOffset observedAtUtc, string reason, bool cloudOutage = false)
    {
        string normalizedReason = string.IsNullOrWhiteSpace(reason) ? "cloud_unreachable" : reason.Trim();
        long observedTimestamp = _timeProvider.GetTimestamp();
        lock (_sync)
        {
            if (!TryAdvance(observedTimestamp))
            {
                return;
            }
            // Example: outage failures at 10:00 and then 10:05 keep the start at 10:00, and a
            // later failure without cloudOutage clears it.
            if (!cloudOutage)
            {
                _outageSinceUtc = null;
            }
            else if (_current.IsReachable || _outageSinceUtc is null)
            {
                _outageSinceUtc = observedAtUtc;
            }
            // The with copy keeps LastSuccessUtc from the most recent success, so a failure
            // updates only the attempt time and reason.
            _current = _current with
            {
                IsReachable = false,
                LastAttemptUtc = observedAtUtc,
                Reason = normalizedReason
            };
        }
    }

    private bool TryAdvance(long observedTimestamp)
    {
        if (_lastObservedTimestamp is long lastObserved && observedTimestamp < lastObserved)
        {
            return false;
        }
        _lastObservedTimestamp = observedTimestamp;
        return true;
    }
}

/// <summary>
/// One immutable LAN admission observation.
/// </summary>
public sealed record HybridEdgeLanReadinessContext(
    HybridEdgeManagedLanGatewayDecision Gateway,
    HybridEdgeCloudConnectivitySnapshot Cloud,
    HybridEdgeLanPrincipalSessionBindingV1? PrincipalSession,
    IReadOnlyList<HybridEdgeOperationAdmissionV1> Admissions,
    int PendingCount,
    int AckUncertainCount,
    DateTimeOffset? LastCloudSyncUtc,
    bool IsReconciling,
    string? QuarantineReason,
    bool VersionCompatible,
    string RequestedOperation,
    string? OperationalAuthorityFailureReason = null);
