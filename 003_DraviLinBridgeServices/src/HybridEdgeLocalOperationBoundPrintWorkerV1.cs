using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reports the cloud claims of prints bound to local operations that are still pending, oldest
/// first, until none is left.
/// </summary>
internal sealed class HybridEdgeLocalOperationBoundPrintWorkerV1 : HybridEdgeBackgroundCycleWorker
{
    private readonly HybridEdgeLocalOperationBoundPrintCloudReconcilerV1 _reconciler;

    internal HybridEdgeLocalOperationBoundPrintWorkerV1(
        HybridEdgeLocalOperationBoundPrintCloudReconcilerV1 reconciler,
        ILogger<HybridEdgeLocalOperationBoundPrintWorkerV1> logger)
        : base("operation-bound print reconciliation", TimeSpan.FromSeconds(15), logger)
    {
        _reconciler = reconciler ?? throw new ArgumentNullException(nameof(reconciler));
    }

    /// <summary>A reconciled claim may have one behind it; a pending one waits for the next cycle.</summary>
    protected override async Task<bool> RunCycleAsync(CancellationToken cancellationToken) =>
        await _reconciler.RetryNextPendingAsync(cancellationToken).ConfigureAwait(false)
            is HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1.Reconciled
            or HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1.AlreadyReconciled;
}
