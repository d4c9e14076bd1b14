using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Serilog;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore
{
    /// <summary>
    /// Binds HistoryApplied: every order a history turn left holding the cloud copy releases the
    /// cloud-behind mark that copy reached, then is announced on the order stream under its
    /// HistoryRealtimeEventBinding (a replay of the same revision is not announced again).
    /// </summary>
    internal void BindHistoryApplied(HybridEdgeCloudBehindOrderMarksV1 marks)
    {
        ArgumentNullException.ThrowIfNull(marks);
        HistoryApplied += facts => _ = AnnounceHistoryAppliedAsync(facts, marks);
    }

    private async Task AnnounceHistoryAppliedAsync(
        IReadOnlyList<LocalCurrentOrderHistoryFactV1> facts,
        HybridEdgeCloudBehindOrderMarksV1 marks)
    {
        try
        {
            var held = facts
                .Where(static fact => fact.Verdict == LocalCurrentOrderHistoryVerdictV1.HoldsCloudCopy)
                .GroupBy(static fact => fact.Key)
                .Select(static group => group.MaxBy(static fact => fact.EntryRevision)!)
                .ToArray();
            foreach (var fact in held)
                await marks.ReleaseAppliedAsync(fact.Key, fact.EntryRevision, CancellationToken.None).ConfigureAwait(false);
            if (_events is null || held.Length == 0)
                return;

            var published = new List<LocalNodeRealtimeEvent>();
            await using var connection = await _database.OpenConnectionAsync(CancellationToken.None).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction(deferred: false);
            foreach (var binding in held.Select(HistoryEventBinding))
            {
                var write = await LocalNodeDurableEventStore.AppendReconciliationAsync(connection, transaction,
                    binding.Event.OperationId, binding.Event, binding.PayloadSha256, CancellationToken.None).ConfigureAwait(false);
                if (write.ShouldPublish)
                    published.Add(write.Event);
            }
            await transaction.CommitAsync(CancellationToken.None).ConfigureAwait(false);
            // Published after commit, so listeners never see an event that could still roll back.
            foreach (var realtimeEvent in published)
                _events.Publish(realtimeEvent);
        }
        catch (Exception exception) when (exception is not (OutOfMemoryException or StackOverflowException or AccessViolationException))
        {
            Log.Warning(exception, "Orders applied from cloud history were not announced.");
        }
    }

    /// <summary>
    /// One order's announcement: its logical id names the order, and the payload hash its scope
    /// and the applied revision.
    /// </summary>
    private static HistoryRealtimeEventBinding HistoryEventBinding(LocalCurrentOrderHistoryFactV1 fact)
    {
        var key = fact.Key;
        var revision = fact.EntryRevision.ToString(CultureInfo.InvariantCulture);
        var logical = "cloud:order-history:" + key.OrderStableSyncId;
        var payloadSha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{key.BusinessId}|{key.NodeId}|{key.OrderStableSyncId}|{revision}")));
        return new HistoryRealtimeEventBinding(
            new LocalNodeRealtimeEvent("order", "order", key.OrderStableSyncId, logical, key.BusinessId, null, key.NodeId,
                null, null, "order.updated", revision, 0, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch, 0),
            payloadSha256);
    }
}
