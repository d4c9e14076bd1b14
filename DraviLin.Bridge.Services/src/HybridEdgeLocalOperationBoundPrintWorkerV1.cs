using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Prints the pending jobs bound to local operations, oldest first, and reports the cloud claims of
/// those still waiting for the cloud, until neither has work left.
/// </summary>
internal sealed class HybridEdgeLocalOperationBoundPrintWorkerV1 : HybridEdgeBackgroundCycleWorker
{
    private readonly HybridEdgeLocalOperationBoundPrintDispatcherV1 _dispatcher;
    private readonly HybridEdgeLocalOperationBoundPrintCloudReconcilerV1 _reconciler;

    internal HybridEdgeLocalOperationBoundPrintWorkerV1(
        HybridEdgeLocalOperationBoundPrintDispatcherV1 dispatcher,
        HybridEdgeLocalOperationBoundPrintCloudReconcilerV1 reconciler,
        ILogger<HybridEdgeLocalOperationBoundPrintWorkerV1> logger)
        : base("operation-bound print dispatch and reconciliation", TimeSpan.FromSeconds(15), logger)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _reconciler = reconciler ?? throw new ArgumentNullException(nameof(reconciler));
    }

    /// <summary>
    /// A job that printed, became uncertain or was quarantined may have one behind it, and so may a
    /// reconciled claim; a deferred job or a pending claim waits for the next cycle.
    /// </summary>
    protected override async Task<bool> RunCycleAsync(CancellationToken cancellationToken)
    {
        var dispatched = await _dispatcher.DispatchNextAsync(cancellationToken).ConfigureAwait(false)
            is not (HybridEdgeLocalOperationBoundPrintDispatchOutcomeV1.NoWork
            or HybridEdgeLocalOperationBoundPrintDispatchOutcomeV1.Deferred);
        var reconciled = await _reconciler.RetryNextPendingAsync(cancellationToken).ConfigureAwait(false)
            is HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1.Reconciled
            or HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1.AlreadyReconciled;
        return dispatched || reconciled;
    }
}
