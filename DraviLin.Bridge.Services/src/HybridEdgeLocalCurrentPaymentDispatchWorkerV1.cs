/*
 * Runs local current-payment command dispatch in the background by wrapping a
 * HybridEdgeCommandDispatchWorker built from one single-cycle dispatch delegate. That same
 * delegate can also be invoked directly for one cycle, and the wake signal passed in is exposed so
 * callers can nudge the loop. Start, stop and both dispose paths are forwarded unchanged to the
 * inner worker.
 */
using DraviLin.PosKernel;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeLocalCurrentPaymentDispatchWorkerV1
    : IDisposable, IAsyncDisposable
{
    private readonly Func<CancellationToken, Task<HybridEdgeCommandDispatchCycleResult>> _dispatchOnceAsync;
    private readonly HybridEdgeCommandDispatchWorker _worker;

    internal HybridEdgeLocalCurrentPaymentDispatchWorkerV1(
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
        // The delegate is stored and also handed to the inner worker, so a direct
        // DispatchOnceAsync call and the background loop run the same cycle code.
        _dispatchOnceAsync = dispatchOnceAsync
            ?? throw new ArgumentNullException(nameof(dispatchOnceAsync));

        // Only this argument and the delegate are null-checked here; the rest go straight to the
        // inner worker.
        WakeSignal = wakeSignal
            ?? throw new ArgumentNullException(nameof(wakeSignal));

        // Each wrapper gets its own new health instance, which nothing outside the inner worker
        // can reach.
        _worker = new HybridEdgeCommandDispatchWorker(
            _dispatchOnceAsync,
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

    internal Task<HybridEdgeCommandDispatchCycleResult> DispatchOnceAsync(
        CancellationToken cancellationToken)
    {
        // Runs one cycle at once, whether or not Start has been called.
        return _dispatchOnceAsync(cancellationToken);
    }

    internal void Start()
    {
        _worker.Start();
    }

    internal Task StopAsync(
        CancellationToken cancellationToken)
    {
        return _worker.StopAsync(cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        await _worker.DisposeAsync().ConfigureAwait(false);
    }

    public void Dispose()
    {
        _worker.Dispose();
    }
}
