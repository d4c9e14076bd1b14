/*
 * Wraps a HybridEdgeCommandDispatchWorker, building it from the given dispatch delegate, wake
 * signal, delay, clock, jitter, options and optional recovery and lane-wake hooks, and forwards
 * start, stop and disposal to it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Shared;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed class BridgeGuestServiceWorker : IDisposable, IAsyncDisposable
{
    private readonly HybridEdgeCommandDispatchWorker _worker;

    internal BridgeGuestServiceWorker(
        Func<CancellationToken, Task<HybridEdgeCommandDispatchCycleResult>> dispatchOnceAsync,
        IHybridEdgeCommandDispatchWakeSignal wakeSignal,
        IHybridEdgeCommandDispatchDelay fallbackDelay,
        ILogger<HybridEdgeCommandDispatchWorker> logger,
        System.TimeProvider timeProvider,
        IHybridEdgeCommandDispatchJitterSource jitterSource,
        HybridEdgeCommandDispatchWorkerOptions options,
        BridgeCloudRecoverySignal? cloudRecovery = null,
        BridgeSyncLaneWake? laneWake = null)
    {
        // The delegate is null-checked here, before the inner worker is built.
        ArgumentNullException.ThrowIfNull(dispatchOnceAsync);
        // The same wake signal instance is both exposed through WakeSignal and handed to the inner
        // worker.
        WakeSignal = wakeSignal ?? throw new ArgumentNullException(nameof(wakeSignal));
        // A new health object is created for each wrapper and no reference to it is kept here.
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

    internal Task StopAsync(CancellationToken cancellationToken) => _worker.StopAsync(cancellationToken);

    /// <summary>
    /// ConfigureAwait(false) lets the continuation run without the captured synchronization
    /// context.
    /// </summary>
    public async ValueTask DisposeAsync() => await _worker.DisposeAsync().ConfigureAwait(false);

    public void Dispose() => _worker.Dispose();
}
