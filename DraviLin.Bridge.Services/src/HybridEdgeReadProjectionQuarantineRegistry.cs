/*
 * Keeps, under one lock, the quarantined read-projection operations reported per bundle type,
 * keyed by operation id. Observe replaces a bundle's set on a complete read or merges into it on a
 * partial read, and keeps each operation's first-observed time across reads. Health and heartbeat
 * queries merge entries for the same operation id across bundles and take descriptive fields from
 * the first entry in each group. Forget and GetStockBundleOperationIds act only on the stock
 * recipe bundle.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Remembers structured read projection poison reported by the local Edge pull service.
/// This registry is observational only; it does not prevent Edge poison/DLQ or change read acknowledgement.
/// </summary>
internal sealed class HybridEdgeReadProjectionQuarantineRegistry
{
    internal const int MaximumListedOperations = 20;
    internal const int MaximumHeartbeatOperations = 5;

    /// <summary>
    /// Applies only to entries that no complete read has reported: at the next partial Observe of
    /// that bundle, such an entry is dropped if it was last seen more than 15 minutes earlier.
    /// </summary>
    private static readonly TimeSpan PartialReadRetention = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Caps the set of ids already returned by Observe; once it is exceeded, the oldest ids are
    /// evicted first, so an evicted id can be returned again.
    /// </summary>
    private const int MaximumLoggedOperations = 4096;

    private readonly TimeProvider _time;
    /// <summary>
    /// Guards _byBundle, _logged and _loggedOrder; every member that reads or writes them takes
    /// this lock.
    /// </summary>
    private readonly object _gate;
    private readonly Dictionary<string, Dictionary<string, Entry>> _byBundle;
    /// <summary>
    /// Holds the same ids as _loggedOrder: the set gives fast membership checks and the queue
    /// records insertion order for eviction.
    /// </summary>
    private readonly HashSet<string> _logged;
    private readonly Queue<string> _loggedOrder;

    public HybridEdgeReadProjectionQuarantineRegistry(TimeProvider? timeProvider = null)
    {
        _time = timeProvider ?? TimeProvider.System;
        _gate = new object();
        _byBundle = new Dictionary<string, Dictionary<string, Entry>>(StringComparer.Ordinal);
        _logged = new HashSet<string>(StringComparer.Ordinal);
        _loggedOrder = new Queue<string>();
    }

    /// <summary>
    /// Returns only the operations whose id was not already in the logged set, so callers can log
    /// each operation once even when pages repeat it.
    /// </summary>
    internal IReadOnlyList<HybridEdgeOfflineReadQuarantineV1> Observe(
        string bundleType,
        bool completeRead,
        System.Collections.Immutable.ImmutableArray<HybridEdgeOfflineReadQuarantineV1> quarantined)
    {
        var now = _time.GetUtcNow();
        var newlyLogged = new List<HybridEdgeOfflineReadQuarantineV1>();
        lock (_gate)
        {
            if (!_byBundle.TryGetValue(bundleType, out var existing))
            {
                existing = new Dictionary<string, Entry>(StringComparer.Ordinal);
                _byBundle.Add(bundleType, existing);
            }

            // A complete read builds a fresh dictionary, so operations it does not report
            // disappear; a partial read updates the existing dictionary in place.
            var next = completeRead
                ? new Dictionary<string, Entry>(StringComparer.Ordinal)
                : existing;

            if (!completeRead)
            {
                // A bounded snapshot can explicitly be partial. Retain unseen entries for a short period so
                // an older page does not immediately erase operator-facing visibility.
                foreach (var key in existing.Where(pair =>
                    !pair.Value.FromCompleteRead && now - pair.Value.LastSeenAtUtc > PartialReadRetention).Select(pair => pair.Key).ToArray())
                {
                    existing.Remove(key);
                }
            }

            foreach (var value in quarantined)
            {
                // The prior entry is always looked up in the old set, so first-observed time
                // survives a complete read. For example, an operation seen at 10:00 and reported
                // again at 10:05 keeps 10:00 as first observed and takes 10:05 as last seen.
                var first = existing.TryGetValue(value.OperationId, out var prior)
                    ? prior.FirstObservedAtUtc
                    : now;
                // FromCompleteRead stays true through later partial reads once any complete read
                // has set it, which exempts the entry from partial-read pruning.
                next[value.OperationId] = new Entry(value, first, now, completeRead || prior?.FromCompleteRead == true);

                // The logged set is shared by all bundles, so an operation reported by two bundle
                // types is returned only by the first Observe that sees it.
                if (_logged.Add(value.OperationId))
                {
                    _loggedOrder.Enqueue(value.OperationId);
                    while (_loggedOrder.Count > MaximumLoggedOperations)
                    {
                        _logged.Remove(_loggedOrder.Dequeue());
                    }

                    newlyLogged.Add(value);
                }
            }

            // For a partial read this stores the same instance again; for a complete read it swaps
            // in the rebuilt set.
            _byBundle[bundleType] = next;
        }

        return newlyLogged;
    }

    internal HybridEdgeReadProjectionQuarantineHealth GetHealth()
    {
        lock (_gate)
        {
            var entries = _byBundle
                .SelectMany(bundle => bundle.Value.Values.Select(entry => (Bundle: bundle.Key, Entry: entry)))
                .GroupBy(value => value.Entry.Value.OperationId, StringComparer.Ordinal)
                .Select(group =>
                {
                    // Descriptive fields come from whichever bundle's entry enumerates first,
                    // while first-observed time is the minimum across all bundles.
                    var first = group.First().Entry;
                    return new HybridEdgeReadProjectionQuarantinedOperationHealth(
                        first.Value.OperationId,
                        first.Value.LocalSequence,
                        first.Value.CommandType,
                        first.Value.TransportState,
                        first.Value.Reason,
                        first.Value.AggregateTypes,
                        first.Value.BlockedByOperationId,
                        group.Select(value => value.Bundle).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray(),
                        group.Min(value => value.Entry.FirstObservedAtUtc),
                        first.Value.OrderNumber,
                        first.Value.TableName,
                        first.Value.TargetTableName);
                })
                .OrderBy(value => value.LocalSequence)
                .ToArray();

            // Starts from every operation except acked ones held only by the stock recipe bundle.
            var kept = entries.Where(value => !IsStockOnlyAcknowledged(value)).Select(value => value.OperationId).ToHashSet(StringComparer.Ordinal);
            var byId = entries.ToDictionary(value => value.OperationId, StringComparer.Ordinal);
            // Walks blocker links breadth-first, so any tracked operation that blocks a kept one
            // becomes visible transitively. For example, if A is kept and blocked by an acked
            // stock-only B, then B is shown. kept.Add returns false for ids already present, which
            // ends the loop on cycles.
            var pending = new Queue<string>(kept);
            while (pending.Count > 0)
            {
                var blockedBy = byId[pending.Dequeue()].BlockedByOperationId;
                if (blockedBy is not null && byId.ContainsKey(blockedBy) && kept.Add(blockedBy))
                {
                    pending.Enqueue(blockedBy);
                }
            }

            var visible = entries.Where(value => kept.Contains(value.OperationId)).ToArray();
            // Reports the visible total, at most 20 listed operations in LocalSequence order, and
            // the number hidden by the stock-only filter.
            return new HybridEdgeReadProjectionQuarantineHealth(
                visible.Length,
                visible.Take(MaximumListedOperations).ToArray(),
                entries.Length - visible.Length);
        }
    }

    private static bool IsStockOnlyAcknowledged(HybridEdgeReadProjectionQuarantinedOperationHealth operation) =>
        string.Equals(operation.TransportState, "acked", StringComparison.Ordinal) &&
        operation.BundleTypes.Count == 1 &&
        string.Equals(operation.BundleTypes[0], "pos-stock-recipe-read-v1", StringComparison.Ordinal);

    internal (int Count, DateTimeOffset? OldestObservedAtUtc, int RetryableCount) GetHeartbeatSummary()
    {
        lock (_gate)
        {
            // Unlike GetHealth, this counts every tracked operation, including acked stock-only
            // ones. An operation counts as retryable when its state is none of pending,
            // dispatching, ack_uncertain or acked. The oldest time is null when nothing is
            // tracked.
            var operations = _byBundle.SelectMany(bundle => bundle.Value.Values).GroupBy(entry => entry.Value.OperationId, StringComparer.Ordinal)
                .Select(group => (FirstObservedAtUtc: group.Min(entry => entry.FirstObservedAtUtc), State: group.First().Value.TransportState))
                .ToArray();

            return (
                operations.Length,
                operations.Length == 0 ? null : operations.Min(operation => operation.FirstObservedAtUtc),
                operations.Count(operation => operation.State is not "pending" and not "dispatching" and not "ack_uncertain" and not "acked"));
        }
    }

    internal IReadOnlyList<HybridEdgeBridgeReadQuarantineOperationV1> GetHeartbeatOperations()
    {
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            // Picks the five oldest operations by first-observed time, breaking ties by
            // LocalSequence, and joins each operation's sorted bundle names with commas.
            return _byBundle
                .SelectMany(bundle => bundle.Value.Values.Select(entry => (Bundle: bundle.Key, Entry: entry)))
                .GroupBy(value => value.Entry.Value.OperationId, StringComparer.Ordinal)
                .Select(group =>
                {
                    return (
                        FirstObservedAtUtc: group.Min(value => value.Entry.FirstObservedAtUtc),
                        group.First().Entry.Value,
                        string.Join(",", group.Select(value => value.Bundle).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)));
                })
                .OrderBy(operation => operation.FirstObservedAtUtc).ThenBy(operation => operation.Value.LocalSequence)
                .Take(MaximumHeartbeatOperations)
                .Select(operation => new HybridEdgeBridgeReadQuarantineOperationV1(
                    operation.Value.CommandType,
                    operation.Value.Reason,
                    operation.Value.TransportState,
                    operation.Item3,
                    Math.Max(0, (long)(now - operation.FirstObservedAtUtc).TotalSeconds))
                {
                    OperationId = operation.Value.OperationId
                })
                .ToArray();
        }
    }

    /// <summary>
    /// Removes ids only from the stock recipe bundle and returns how many were present there; the
    /// same ids in other bundles and in the logged set are left untouched. Returns 0 if that bundle
    /// was never observed.
    /// </summary>
    internal int Forget(IReadOnlyCollection<string> operationIds)
    {
        ArgumentNullException.ThrowIfNull(operationIds);
        var removed = 0;
        lock (_gate)
        {
            if (!_byBundle.TryGetValue("pos-stock-recipe-read-v1", out var entries)) return 0;
            foreach (var operationId in operationIds) if (entries.Remove(operationId)) removed++;
        }
        return removed;
    }

    internal IReadOnlyList<string> GetStockBundleOperationIds()
    {
        // Ids are sorted ordinally; the result is empty if the stock bundle has never been
        // observed.
        lock (_gate) return _byBundle.TryGetValue("pos-stock-recipe-read-v1", out var entries)
            ? entries.Keys.Order(StringComparer.Ordinal).ToArray() : Array.Empty<string>();
    }

    /// <summary>
    /// Stricter than IsStockOnlyAcknowledged: it also requires the acknowledged-state-differs
    /// reason, and the list pattern matches exactly one distinct bundle.
    /// </summary>
    internal int GetHeartbeatStockOnlyAcknowledgedCount()
    {
        lock (_gate)
        {
            return _byBundle.SelectMany(bundle => bundle.Value.Values.Select(entry => (Bundle: bundle.Key, Entry: entry)))
                .GroupBy(value => value.Entry.Value.OperationId, StringComparer.Ordinal)
                .Count(group =>
                {
                    var reference = group.First().Entry.Value;
                    var bundles = group.Select(item => item.Bundle).Distinct(StringComparer.Ordinal).ToArray();
                    return string.Equals(reference.TransportState, "acked", StringComparison.Ordinal)
                        && string.Equals(reference.Reason, "acknowledged-state-differs", StringComparison.Ordinal)
                        && bundles is ["pos-stock-recipe-read-v1"];
                });
        }
    }

    /// <summary>
    /// Value holds the latest reported payload; LastSeenAtUtc drives partial-read pruning.
    /// </summary>
    private sealed record Entry(HybridEdgeOfflineReadQuarantineV1 Value, DateTimeOffset FirstObservedAtUtc, DateTimeOffset LastSeenAtUtc, bool FromCompleteRead);
}
