/*
 * Wraps a HybridEdgeCommandDispatchWorker for local cash and passes Start, StopAsync and both
 * dispose calls straight through to it. The constructor builds the inner worker with a new health
 * object and keeps the wake signal it was given, so callers can signal the same instance the
 * worker receives.
 */
namespace DraviLin.Bridge.Services;

using Microsoft.Extensions.Logging;

/// <summary>
/// Hosts the command dispatch worker for local cash and exposes the
/// wake signal it was composed with.
/// </summary>
internal sealed class LocalCashDispatchWorker : IDisposable, IAsyncDisposable
{
    private readonly HybridEdgeCommandDispatchWorker _worker;

    internal LocalCashDispatchWorker(
        Func<CancellationToken, Task<HybridEdgeCommandDispatchCycleResult>> dispatchOnceAsync,
        IHybridEdgeCommandDispatchWakeSignal wakeSignal,
        IHybridEdgeCommandDispatchDelay fallbackDelay,
        ILogger<HybridEdgeCommandDispatchWorker> logger,
        TimeProvider timeProvider,
        IHybridEdgeCommandDispatchJitterSource jitterSource,
        HybridEdgeCommandDispatchWorkerOptions options,
        BridgeCloudRecoverySignal? cloudRecovery = null,
        BridgeSyncLaneWake? laneWake = null)
    {
        ArgumentNullException.ThrowIfNull(dispatchOnceAsync);

        // The wake signal is checked here before the worker is built, so WakeSignal is never null;
        // the other arguments are passed on without a check in this class.
        WakeSignal = wakeSignal ?? throw new ArgumentNullException(nameof(wakeSignal));
        // Each wrapper creates its own health object, and nothing here exposes it.
        _worker = new HybridEdgeCommandDispatchWorker(
            dispatchOnceAsync,
            wakeSignal,
            fallbackDelay,
            new HybridEdgeCommandDispatchWorkerHealth(),
            logger,
            timeProvider,
            jitterSource,
            options,
            cloudRecovery,
            laneWake);
    }

    internal IHybridEdgeCommandDispatchWakeSignal WakeSignal { get; }

    internal void Start() => _worker.Start();

    internal Task StopAsync(CancellationToken cancellationToken)
        => _worker.StopAsync(cancellationToken);

    public async ValueTask DisposeAsync() => await _worker.DisposeAsync().ConfigureAwait(false);

    public void Dispose() => _worker.Dispose();
}
