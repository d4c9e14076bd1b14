using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The complete-history source of the local-current state bootstrapper: each read takes one due
/// per-order repair, then the cloud history page after the durable cursor. The cursor moves only
/// when the bootstrapper commits the page it applied; orders it could not take are queued as
/// repairs. An unpaired Bridge or an unanswered cloud read throws, so the bootstrapper defers and
/// keeps its cursor.
/// </summary>
internal sealed class HybridEdgeLocalCurrentOrderHistoryFeedV1
{
    private readonly ConfigurationService _configuration;
    private readonly HybridEdgeLocalCurrentOrderHistoryCloudClientV1 _client;
    private readonly LocalCurrentOrderStore _store;
    private readonly TimeProvider _timeProvider;
    private (LocalCurrentOrderHistoryCursorState Expected, string NextCursor, string Watermark)? _page;

    internal HybridEdgeLocalCurrentOrderHistoryFeedV1(
        ConfigurationService configuration,
        HybridEdgeLocalCurrentOrderHistoryCloudClientV1 client,
        LocalCurrentOrderStore store,
        TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _configuration = configuration;
        _client = client;
        _store = store;
        _timeProvider = timeProvider;
    }

    internal HybridEdgeLocalCurrentStateBootstrapper CreateBootstrapper() =>
        new(ReadBatchAsync, _store, CommitCursorAsync, PersistRepairsAsync);

    internal async ValueTask<IReadOnlyList<HybridEdgeLocalCurrentStateCompleteHistoryInputV1>> ReadBatchAsync(
        CancellationToken cancellationToken)
    {
        _page = null;
        if (!HybridEdgeLocalCurrentOrderHistoryCloudClientV1.TryPrepare(
                _configuration.GetConfiguration(), out var endpoint, out var scope, out var token))
        {
            throw new InvalidOperationException("The Bridge is not paired; no order history is read.");
        }

        await RepairOneAsync(scope, cancellationToken).ConfigureAwait(false);
        var expected = await _store.ReadHistoryCursorAsync(
            scope.BusinessId, scope.NodeId, scope.LocalDeviceId, cancellationToken).ConfigureAwait(false);
        var batch = await _client.ReadPageAsync(endpoint, scope.LocalDeviceId, token, expected.Cursor, cancellationToken)
            .ConfigureAwait(false) ?? throw new IOException("Cloud gave no usable order history page.");
        if (batch.BusinessId != scope.BusinessId || !string.Equals(batch.NodeId, scope.NodeId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The order history page belongs to another business or node.");
        }

        var inputs = HybridEdgeLocalCurrentOrderHistoryMapperV1.MapBatch(batch);
        _page = (expected, batch.NextCursor, batch.CoverageWatermark);
        return inputs;
    }

    private async Task RepairOneAsync(LocalCurrentOrderHistoryCursorState scope, CancellationToken cancellationToken)
    {
        var repair = await _store.ReadDueHistoryRepairAsync(
            scope.BusinessId, scope.NodeId, scope.LocalDeviceId, _timeProvider.GetUtcNow(), cancellationToken)
            .ConfigureAwait(false);
        if (repair is null)
        {
            return;
        }

        var complete = await _client.RefreshOrderAsync(
            new LocalCurrentOrderKey(repair.BusinessId, repair.NodeId, repair.OrderStableSyncId), cancellationToken)
            .ConfigureAwait(false);
        await _store.FinishHistoryRepairAsync(repair, complete, _timeProvider.GetUtcNow(), cancellationToken)
            .ConfigureAwait(false);
    }

    private async ValueTask CommitCursorAsync(CancellationToken cancellationToken)
    {
        var page = _page ?? throw new InvalidOperationException("No order history page was read.");
        await _store.CommitHistoryCursorAsync(page.Expected, page.NextCursor, page.Watermark, cancellationToken)
            .ConfigureAwait(false);
        _page = null;
    }

    private async ValueTask PersistRepairsAsync(
        IReadOnlyList<HybridEdgeLocalCurrentStateCompleteHistoryInputV1> inputs,
        CancellationToken cancellationToken)
    {
        var page = _page ?? throw new InvalidOperationException("No order history page was read.");
        var orders = inputs.Where(input => input is not null).Select(input => input.OrderStableSyncId).ToArray();
        if (orders.Length > 0)
        {
            await _store.EnqueueHistoryRepairsAsync(page.Expected, orders, cancellationToken).ConfigureAwait(false);
        }
    }
}
