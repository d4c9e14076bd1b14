/*
 * Keeps the isolated lifecycle operations from the most recent fold, keyed by lifecycle operation
 * id, and tracks whether evidence is currently unusable. ObserveFold replaces the whole set, keeps
 * first-observed times for ids that persist, returns the id/reason pairs not yet logged, and ends
 * any active failure. ObserveEvidenceUnusable records or refreshes the active failure and limits
 * how often each failure signature is logged. GetHealth reads both under the same lock:
 * signed-catalog-only while a failure is active, otherwise cloud-stock if any lifecycle is
 * isolated, else exact.
 */
using System.Collections.Concurrent;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Observation-time projection of signed lifecycle isolations. A new snapshot may
/// repair the projection; a transient evidence failure never erases the last usable
/// isolation set. The registry deliberately has no authoritative mutation methods.
/// </summary>
internal sealed class HybridEdgeInventoryAvailabilityIsolationRegistry
{
    internal const string ExactState = "exact";
    internal const string CloudStockState = "cloud-stock";
    internal const string SignedCatalogOnlyState = "signed-catalog-only";
    internal const int MaximumListedLifecycles = 20;

    /// <summary>
    /// Once more than this many id/reason keys are remembered, the oldest are forgotten, so a pair
    /// seen again later is reported as new.
    /// </summary>
    private const int MaximumLoggedLifecycles = 4096;
    /// <summary>
    /// When a new signature would exceed this count, the whole throttle map is cleared rather than
    /// trimmed.
    /// </summary>
    private const int MaximumFailureSignatures = 64;

    internal static readonly TimeSpan FailureLogInterval = TimeSpan.FromMinutes(30);

    private readonly TimeProvider _time;
    private readonly object _gate = new();
    /// <summary>
    /// Replaced, never edited in place, by each fold, so an id missing from one fold loses its
    /// original first-observed time.
    /// </summary>
    private Dictionary<string, Entry> _current = new(StringComparer.Ordinal);
    private readonly HashSet<string> _logged = new(StringComparer.Ordinal);
    private readonly Queue<string> _loggedOrder = new();
    private readonly Dictionary<string, DateTimeOffset> _failureLoggedAtUtc = new(StringComparer.Ordinal);
    /// <summary>
    /// Once set, this stays non-null; recovery only clears Active, so health still reports the last
    /// failure.
    /// </summary>
    private Failure? _failure;

    public HybridEdgeInventoryAvailabilityIsolationRegistry(TimeProvider? timeProvider = null)
    {
        _time = timeProvider ?? TimeProvider.System;
    }

    internal (IReadOnlyList<HybridEdgeInventoryAvailabilityIsolationV1> NewForLog, bool SetChanged, bool FailureRecovered) ObserveFold(
        IReadOnlyCollection<HybridEdgeInventoryAvailabilityIsolationV1> isolated)
    {
        ArgumentNullException.ThrowIfNull(isolated);
        var now = _time.GetUtcNow();
        var newForLog = new List<HybridEdgeInventoryAvailabilityIsolationV1>();
        lock (_gate)
        {
            var next = new Dictionary<string, Entry>(StringComparer.Ordinal);
            foreach (var value in isolated)
            {
                var id = value.LifecycleOperationId;
                // Within one snapshot the first occurrence of an id wins; later duplicates are
                // neither stored nor logged.
                if (next.ContainsKey(id))
                {
                    continue;
                }

                // Example: an id seen at 10:00 and again at 10:05 keeps 10:00, but if one fold
                // omits it, it restarts at the next observation time.
                var firstSeen = _current.TryGetValue(id, out var existing) ? existing.FirstObservedAtUtc : now;
                next.Add(id, new Entry(value, firstSeen));
                // The reason is part of the key, so a lifecycle whose reason changes is reported
                // again.
                var logKey = id + "|" + value.Reason;
                if (_logged.Add(logKey))
                {
                    _loggedOrder.Enqueue(logKey);
                    while (_loggedOrder.Count > MaximumLoggedLifecycles)
                    {
                        _logged.Remove(_loggedOrder.Dequeue());
                    }

                    newForLog.Add(value);
                }
            }

            // Any difference in the set of isolated lifecycles counts as a change: growing,
            // shrinking or swapping members.
            var changed = _current.Count != next.Count || next.Keys.Any(key => !_current.ContainsKey(key));
            _current = next;
            // Any fold, even an empty one, ends an active failure and reports the recovery once.
            var recovered = _failure is { Active: true };
            if (recovered)
            {
                _failure = _failure! with { Active = false };
            }

            return (newForLog, changed, recovered);
        }
    }

    internal bool ObserveEvidenceUnusable(string failureType, string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(failureType);
        ArgumentNullException.ThrowIfNull(reason);
        var now = _time.GetUtcNow();
        var signature = failureType + "|" + reason;
        lock (_gate)
        {
            // A repeat of the active signature keeps its first time and advances the last; a
            // different signature, or one after recovery, starts a new record.
            _failure = _failure is { Active: true } current && string.Equals(current.Signature, signature, StringComparison.Ordinal)
                ? current with { LastObservedAtUtc = now }
                : new Failure(signature, failureType, reason, true, now, now);

            // Repeated identical failures refresh the state but are reported at most once per interval.
            if (_failureLoggedAtUtc.TryGetValue(signature, out var lastLoggedAt) &&
                now - lastLoggedAt < FailureLogInterval)
            {
                return false;
            }

            if (_failureLoggedAtUtc.Count >= MaximumFailureSignatures && !_failureLoggedAtUtc.ContainsKey(signature))
            {
                _failureLoggedAtUtc.Clear();
            }

            _failureLoggedAtUtc[signature] = now;
            return true;
        }
    }

    internal HybridEdgeInventoryAvailabilityHealth GetHealth()
    {
        lock (_gate)
        {
            // Sorting by local sequence, then ordinal id, gives a stable order for the listed
            // lines.
            var lines = _current.Values
                .OrderBy(entry => entry.Value.LocalSequence)
                .ThenBy(entry => entry.Value.LifecycleOperationId, StringComparer.Ordinal)
                .Select(entry => new HybridEdgeInventoryAvailabilityIsolatedLineHealth(
                    entry.Value.ParentOperationId,
                    entry.Value.LifecycleOperationId,
                    entry.Value.LocalSequence,
                    entry.Value.CommandType,
                    entry.Value.Reason,
                    entry.FirstObservedAtUtc))
                .ToArray();

            var state = _failure is { Active: true }
                ? SignedCatalogOnlyState
                : lines.Length > 0 ? CloudStockState : ExactState;
            // The count and oldest first-observed time cover every isolated line, while at most
            // MaximumListedLifecycles lines are listed.
            return new HybridEdgeInventoryAvailabilityHealth(
                state,
                lines.Length,
                lines.Length == 0 ? null : lines.Min(line => line.FirstObservedAtUtc),
                lines.Take(MaximumListedLifecycles).ToArray(),
                _failure is null
                    ? null
                    : new HybridEdgeInventoryAvailabilityFailureHealth(
                        _failure.FailureType,
                        _failure.Reason,
                        _failure.Active,
                        _failure.FirstObservedAtUtc,
                        _failure.LastObservedAtUtc));
        }
    }

    /// <summary>
    /// FirstObservedAtUtc is carried forward across folds as long as the id keeps appearing.
    /// </summary>
    private sealed record Entry(
        HybridEdgeInventoryAvailabilityIsolationV1 Value,
        DateTimeOffset FirstObservedAtUtc);

    /// <summary>
    /// Signature joins type and reason, and only it decides whether a new failure is a repeat.
    /// </summary>
    private sealed record Failure(
        string Signature,
        string FailureType,
        string Reason,
        bool Active,
        DateTimeOffset FirstObservedAtUtc,
        DateTimeOffset LastObservedAtUtc);
}
