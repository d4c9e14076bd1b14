using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Brings the Bridge to a standstill before an update is applied: the local node host stops
/// taking requests, the database writer lease is taken and kept, command dispatch stops, the edge
/// runtime drains and the domain intake lease is given back. From then on only a new process may
/// serve again.
/// </summary>
internal sealed class BridgeUpdateQuiescenceService : IBridgeUpdateQuiescenceService
{
    private readonly IBridgeUpdateQuiescenceAdapter _adapter;
    private readonly Action _requestProcessShutdown;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IAsyncDisposable? _writerLease;
    private volatile bool _quiesced;

    internal BridgeUpdateQuiescenceService(IBridgeUpdateQuiescenceAdapter adapter, Action requestProcessShutdown)
    {
        _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        _requestProcessShutdown = requestProcessShutdown ?? throw new ArgumentNullException(nameof(requestProcessShutdown));
    }

    /// <summary>True once a quiesce began: the writer lease stays held, so this process cannot serve again.</summary>
    public bool RequiresProcessRestart => _quiesced;

    public async Task QuiesceAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_writerLease is not null)
            {
                return;
            }

            _quiesced = true;
            await _adapter.StopLocalNodeHostAsync(cancellationToken).ConfigureAwait(false);
            _writerLease = await _adapter.AcquireDatabaseWriterLeaseAsync(cancellationToken).ConfigureAwait(false);
            await _adapter.StopCommandDispatchAsync(cancellationToken).ConfigureAwait(false);
            await _adapter.StopAndDrainEdgeRuntimeAsync(cancellationToken).ConfigureAwait(false);
            await _adapter.ReleaseDomainIntakeLeaseAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void RequestProcessShutdown() => _requestProcessShutdown();

    /// <summary>The adapter over the Bridge's own services; a service that is not registered has nothing to stop.</summary>
    internal sealed class ServiceProviderAdapter(IServiceProvider provider) : IBridgeUpdateQuiescenceAdapter
    {
        public Task StopLocalNodeHostAsync(CancellationToken cancellationToken) =>
            provider.GetService<LocalNodeHostService>()?.StopAsync().WaitAsync(cancellationToken) ?? Task.CompletedTask;

        public async ValueTask<IAsyncDisposable> AcquireDatabaseWriterLeaseAsync(CancellationToken cancellationToken) =>
            await provider.GetRequiredService<LocalNodeRealtimePublicationFence>().AcquireAsync(cancellationToken).ConfigureAwait(false);

        public Task StopCommandDispatchAsync(CancellationToken cancellationToken) =>
            provider.GetService<HybridEdgeCommandDispatchWorker>()?.StopAsync(cancellationToken) ?? Task.CompletedTask;

        public Task StopAndDrainEdgeRuntimeAsync(CancellationToken cancellationToken) =>
            provider.GetService<HybridEdgeBundleRuntimeGateway>()?.StopAndDrainAsync(cancellationToken) ?? Task.CompletedTask;

        public Task ReleaseDomainIntakeLeaseAsync(CancellationToken cancellationToken) =>
            provider.GetService<HybridEdgeBranchAuthorityDomainIntakeLeaseService>()?.CompleteGracefulStopAsync(cancellationToken) ?? Task.CompletedTask;
    }
}
