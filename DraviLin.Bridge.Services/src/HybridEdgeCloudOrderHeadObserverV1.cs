using System.Collections.Concurrent;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Compares the order heads Cloud reports changed with the local copies of this bridge's business
/// and node. A head above the local revision means Cloud is ahead: the order is marked (local writes
/// wait for the newer version) and a history refresh of that order is asked, one at a time per
/// order. Heads past the batch cap are counted as unread.
/// </summary>
internal sealed class HybridEdgeCloudOrderHeadObserverV1
{
    internal const int MaximumHeads = 200;

    private readonly HybridEdgeCloudBehindOrderMarksV1 _marks;
    private readonly LocalCurrentOrderStore _store;
    private readonly ConfigurationService _configuration;
    private readonly HybridEdgeLocalCurrentOrderHistoryCloudClientV1? _history;
    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<LocalCurrentOrderKey, byte> _refreshing = new();

    internal HybridEdgeCloudOrderHeadObserverV1(
        HybridEdgeCloudBehindOrderMarksV1 marks,
        LocalCurrentOrderStore store,
        ConfigurationService configuration,
        HybridEdgeLocalCurrentOrderHistoryCloudClientV1? history = null,
        ILogger<HybridEdgeCloudOrderHeadObserverV1>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(marks);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(configuration);
        _marks = marks;
        _store = store;
        _configuration = configuration;
        _history = history;
        _logger = logger ?? (ILogger)NullLogger.Instance;
    }

    internal async Task<HybridEdgeCloudOrderHeadObservationV1> ObserveAsync(
        IReadOnlyList<HybridEdgeBridgeOrderHeadV1> heads,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(heads);
        var configuration = _configuration.GetConfiguration();
        if (configuration.BusinessId is not { } businessId ||
            businessId <= 0 ||
            configuration.LocalNode?.NodeId is not { Length: > 0 } nodeId)
        {
            return new(heads.Count, 0, 0, 0, 0, 0, 0, 0, 0, 0, heads.Count);
        }

        // One head per order, its highest version; the first MaximumHeads orders are read.
        var versions = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var head in heads)
        {
            if (head is null || string.IsNullOrWhiteSpace(head.OrderStableSyncId) || head.Version <= 0)
            {
                continue;
            }

            versions[head.OrderStableSyncId] = versions.TryGetValue(head.OrderStableSyncId, out var held)
                ? Math.Max(held, head.Version)
                : head.Version;
        }

        var read = versions.Take(MaximumHeads).ToArray();
        var unread = heads.Count - read.Length;
        var keys = read.Select(pair => new LocalCurrentOrderKey(businessId, nodeId, pair.Key)).ToArray();
        var facts = await _store.ReadCloudCopyFactsAsync(keys, cancellationToken).ConfigureAwait(false);
        int notHeld = 0, invalidated = 0, asked = 0, skipped = 0, notAbove = 0, candidates = 0, marked = 0, dropped = 0, cleared = 0;
        for (var index = 0; index < keys.Length; index++)
        {
            var fact = facts[index];
            var version = read[index].Value;
            if (!fact.Exists)
            {
                notHeld++;
                continue;
            }
            if (!fact.Invalidated && version <= fact.LogicalRevision)
            {
                notAbove++;
                continue;
            }

            // An invalidated local copy waits for Cloud's copy anyway: it is only refreshed.
            if (fact.Invalidated)
            {
                invalidated++;
            }
            else
            {
                candidates++;
                switch (await _marks.SignalFloorCandidateAsync(keys[index], version, cancellationToken).ConfigureAwait(false))
                {
                    case HybridEdgeCloudBehindFloorOutcomeV1.Marked:
                    case HybridEdgeCloudBehindFloorOutcomeV1.Updated:
                        marked++;
                        break;
                    case HybridEdgeCloudBehindFloorOutcomeV1.Dropped:
                        dropped++;
                        break;
                    case HybridEdgeCloudBehindFloorOutcomeV1.Cleared:
                        cleared++;
                        break;
                }
            }

            if (TryStartRefresh(keys[index]))
            {
                asked++;
            }
            else
            {
                skipped++;
            }
        }

        return new(heads.Count, notHeld, invalidated, asked, skipped, notAbove, candidates, marked, dropped, cleared, unread);
    }

    /// <summary>
    /// At most one history refresh per order runs; it is detached from the poll, so a slow refresh
    /// never holds the next GET.
    /// </summary>
    private bool TryStartRefresh(LocalCurrentOrderKey key)
    {
        var history = _history;
        if (history is null || !_refreshing.TryAdd(key, 0))
        {
            return false;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await history.RefreshOrderAsync(key, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not (OutOfMemoryException or StackOverflowException or AccessViolationException))
            {
                _logger.LogDebug(exception, "Order heads: history refresh failed.");
            }
            finally
            {
                _refreshing.TryRemove(key, out _);
            }
        }, CancellationToken.None);
        return true;
    }
}
