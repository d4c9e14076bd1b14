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

    /// <summary>
    /// One run from the stored source: the exact fenced Bridge authority of this node, or the
    /// pinned one, which must still be fenced with the same digests and no lower revision.
    /// Without such a source nothing is reconciled. The cloud snapshot of a source is prepared
    /// under a user's principal lease (the binding); the Bridge's own run holds none, so it stops
    /// there. With one, the snapshot is prepared, applied against the pinned source, and a
    /// receipt signed with the admission key is recorded and published.
    /// </summary>
    internal static async Task<HybridEdgeBranchReconciliationWorkerCycleResult> RunFromStoredSourceAsync(
        ConfigurationService configurationService,
        HybridEdgeBranchAuthorityStore store,
        HybridEdgeBranchReconciliationSourcePin? sourcePin,
        CancellationToken cancellationToken,
        HybridEdgeBundleAcquisitionAuthorityBinding? binding = null,
        HybridEdgeBranchReconciliationCloudRun? cloud = null)
    {
        ArgumentNullException.ThrowIfNull(configurationService);
        ArgumentNullException.ThrowIfNull(store);
        var configuration = configurationService.GetConfiguration();
        var snapshot = await store.ReadStartupReconciliationRuntimeSnapshotAsync(cancellationToken).ConfigureAwait(false);
        if (!HybridEdgeBranchReconciliationWorkerAttemptSource.IsExactFencedSource(
                configuration, snapshot.Authority, snapshot.Supervisor, out var currentPin)
            || (sourcePin is not null
                && (snapshot.Supervisor.FenceRevision < sourcePin.MinimumFenceRevision
                    || currentPin! with { MinimumFenceRevision = sourcePin.MinimumFenceRevision } != sourcePin)))
        {
            return HybridEdgeBranchReconciliationWorkerCycleResult.Stopped("reconciliation_fenced_source_unavailable");
        }

        if (cloud is null || !HybridEdgeBranchReconciliationAuthorizationBinding.IsExact(binding))
        {
            return HybridEdgeBranchReconciliationWorkerCycleResult.Stopped("reconciliation_snapshot_principal_invalid");
        }

        return await cloud.RunAsync(configuration, store, snapshot, currentPin!, binding!, cancellationToken).ConfigureAwait(false);
    }
}
