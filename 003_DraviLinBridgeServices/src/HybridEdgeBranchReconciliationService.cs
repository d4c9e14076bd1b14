namespace DraviLin.Bridge.Services;

/// <summary>
/// Runs one branch reconciliation on request from the latest cloud source. The reconciliation
/// run is the one the branch reconciliation worker uses, handed in by the runtime's composition.
/// One request runs at a time; a second one waits for it.
/// </summary>
internal sealed class HybridEdgeBranchReconciliationService
{
    private readonly Func<CancellationToken, Task<HybridEdgeBranchReconciliationWorkerCycleResult>> _runOnceAsync;
    private readonly ConfigurationService _configurationService;
    private readonly SemaphoreSlim _gate = new(1, 1);

    internal HybridEdgeBranchReconciliationService(
        Func<CancellationToken, Task<HybridEdgeBranchReconciliationWorkerCycleResult>> runOnceAsync,
        ConfigurationService configurationService)
    {
        _runOnceAsync = runOnceAsync ?? throw new ArgumentNullException(nameof(runOnceAsync));
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
    }

    internal async Task<HybridEdgeBranchReconciliationOutcome> ReconcileAsync(
        HybridEdgeAuthorityFutureRequestV1 request,
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(lease);
        // The request must still describe this node and the lease it was built from.
        var configuration = _configurationService.GetConfiguration();
        if (configuration.BusinessId != request.BusinessId ||
            !string.Equals(configuration.LocalNode?.NodeId, request.NodeId, StringComparison.Ordinal) ||
            lease.BusinessId != request.BusinessId ||
            !string.Equals(lease.UserId, request.UserId, StringComparison.Ordinal))
        {
            return HybridEdgeBranchReconciliationOutcome.FromDisposition("reconciliation_local_authority_mismatch");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var cycle = await _runOnceAsync(cancellationToken).ConfigureAwait(false);
            return HybridEdgeBranchReconciliationOutcome.FromDisposition(cycle.Disposition);
        }
        finally
        {
            _gate.Release();
        }
    }
}
