/*
 * Fans each published event out to the bounded queue of every subscription whose stream names
 * include that event's stream. TrySubscribe registers a subscription up to the cap, after first
 * completing any subscription with the same replacement key. The subscriber reads from Reader
 * until Dispose removes it from the list and completes its queue. Publish copies the list under
 * the lock and writes to the queues outside it, so a full queue never blocks publishers or
 * subscription changes.
 */
using System.Threading.Channels;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Fans published local-node events out to realtime subscribers. Events are wake-up hints only:
/// subscribers read the durable log, so a full subscriber queue drops its oldest hint.
/// </summary>
public sealed class LocalNodeEventBroadcastService
{
    /// <summary>
    /// Matches the host's cap on concurrently established realtime clients.
    /// </summary>
    internal const int MaximumSubscribers = 128;
    /// <summary>
    /// Each subscriber holds at most 64 pending events, so a 65th evicts the oldest.
    /// </summary>
    private const int SubscriberQueueCapacity = 64;
    private readonly object _gate = new();
    private readonly List<LocalNodeEventSubscription> _subscriptions = [];

    public void Publish(LocalNodeRealtimeEvent realtimeEvent)
    {
        ArgumentNullException.ThrowIfNull(realtimeEvent);
        LocalNodeEventSubscription[] targets;
        lock (_gate)
        {
            // The copy lets Offer run without holding _gate. A subscription removed after the copy
            // may still be offered this event.
            targets = _subscriptions.ToArray();
        }

        foreach (var subscription in targets)
        {
            // Matching ignores case, because TrySubscribe copies the names into an
            // OrdinalIgnoreCase set. For example, "Orders" matches a subscription to "orders".
            if (subscription.StreamNames.Contains(realtimeEvent.StreamName))
            {
                subscription.Offer(realtimeEvent);
            }
        }
    }

    /// <summary>
    /// A subscription with the same replacement key is completed and replaced by the new one. The
    /// call fails when the subscriber cap is reached.
    /// </summary>
    internal bool TrySubscribe(
        IReadOnlySet<string> streamNames,
        string subscriberKey,
        out LocalNodeEventSubscription subscription,
        string? replacementKey = null)
    {
        ArgumentNullException.ThrowIfNull(streamNames);
        ArgumentException.ThrowIfNullOrWhiteSpace(subscriberKey);
        lock (_gate)
        {
            if (replacementKey is not null)
            {
                // Superseded entries are removed before the cap check. A client that reconnects
                // with the same key therefore frees its old slot and succeeds even at 128 entries.
                // Disposing them later is harmless, because Remove and TryComplete then do
                // nothing.
                var superseded = _subscriptions.FindAll(existing =>
                    string.Equals(existing.ReplacementKey, replacementKey, StringComparison.Ordinal));
                foreach (var existing in superseded)
                {
                    _subscriptions.Remove(existing);
                    existing.Complete();
                }
            }

            if (_subscriptions.Count >= MaximumSubscribers)
            {
                subscription = null!;
                return false;
            }

            subscription = new LocalNodeEventSubscription(
                this,
                new HashSet<string>(streamNames, StringComparer.OrdinalIgnoreCase),
                subscriberKey,
                replacementKey);
            _subscriptions.Add(subscription);
            return true;
        }
    }

    private void Remove(LocalNodeEventSubscription subscription)
    {
        lock (_gate)
        {
            _subscriptions.Remove(subscription);
        }
    }

    internal sealed class LocalNodeEventSubscription : IDisposable
    {
        private readonly LocalNodeEventBroadcastService _owner;
        /// <summary>
        /// With DropOldest, TryWrite on a full queue still succeeds by discarding the oldest event.
        /// SingleReader assumes only one consumer reads Reader.
        /// </summary>
        private readonly Channel<LocalNodeRealtimeEvent> _channel =
            Channel.CreateBounded<LocalNodeRealtimeEvent>(new BoundedChannelOptions(SubscriberQueueCapacity)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
            });
        private int _disposed;

        internal LocalNodeEventSubscription(
            LocalNodeEventBroadcastService owner,
            IReadOnlySet<string> streamNames,
            string subscriberKey,
            string? replacementKey)
        {
            _owner = owner;
            StreamNames = streamNames;
            SubscriberKey = subscriberKey;
            ReplacementKey = replacementKey;
        }

        internal IReadOnlySet<string> StreamNames { get; }
        internal string SubscriberKey { get; }
        internal string? ReplacementKey { get; }
        internal ChannelReader<LocalNodeRealtimeEvent> Reader => _channel.Reader;

        internal void Offer(LocalNodeRealtimeEvent realtimeEvent) => _channel.Writer.TryWrite(realtimeEvent);

        internal void Complete() => _channel.Writer.TryComplete();

        public void Dispose()
        {
            // Only the first Dispose call removes and completes, even when calls race.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            _owner.Remove(this);
            Complete();
        }
    }
}
