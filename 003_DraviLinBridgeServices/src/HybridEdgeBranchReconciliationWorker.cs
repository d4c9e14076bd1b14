using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reconciles the branch with the cloud's snapshot: on its cycle from the latest source, and once
/// for a pinned source when start-up recovers a domain intake fence. The reconciliation run is
/// handed in by the runtime's composition.
/// </summary>
internal sealed class HybridEdgeBranchReconciliationWorker : HybridEdgeBackgroundCycleWorker
{
    private readonly Func<HybridEdgeBranchReconciliationSourcePin?, CancellationToken, Task<HybridEdgeBranchReconciliationWorkerCycleResult>> _runOnceAsync;
    private readonly Func<HybridEdgeBranchReconciliationWorkerCycleResult, bool> _hasMoreWork;

    internal HybridEdgeBranchReconciliationWorker(
        Func<HybridEdgeBranchReconciliationSourcePin?, CancellationToken, Task<HybridEdgeBranchReconciliationWorkerCycleResult>> runOnceAsync,
        Func<HybridEdgeBranchReconciliationWorkerCycleResult, bool> hasMoreWork,
        ILogger<HybridEdgeBranchReconciliationWorker> logger)
        : base("branch reconciliation", TimeSpan.FromMinutes(1), logger)
    {
        _runOnceAsync = runOnceAsync ?? throw new ArgumentNullException(nameof(runOnceAsync));
        _hasMoreWork = hasMoreWork ?? throw new ArgumentNullException(nameof(hasMoreWork));
    }

    internal Task<HybridEdgeBranchReconciliationWorkerCycleResult> RunOnceAsync(
        HybridEdgeBranchReconciliationSourcePin sourcePin,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sourcePin);
        return _runOnceAsync(sourcePin, cancellationToken);
    }

    protected override async Task<bool> RunCycleAsync(CancellationToken cancellationToken) =>
        _hasMoreWork(await _runOnceAsync(null, cancellationToken).ConfigureAwait(false));
}
