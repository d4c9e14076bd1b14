namespace DraviLin.Bridge.Services;

/// <summary>
/// Runs one branch reconciliation on request from the latest cloud source. The reconciliation
/// run is the one the branch reconciliation worker uses, handed in by the runtime's composition,
/// here under the principal lease of the terminal user who asks. One request runs at a time; a
/// second one waits for it.
/// </summary>
internal sealed class HybridEdgeBranchReconciliationService
{
    private readonly Func<HybridEdgeBundleAcquisitionAuthorityBinding?, CancellationToken, Task<HybridEdgeBranchReconciliationWorkerCycleResult>> _runOnceAsync;
    private readonly ConfigurationService _configurationService;
    private readonly HybridEdgeBundleAcquisitionRequestFactory _acquisitionRequests;
    private readonly SemaphoreSlim _gate = new(1, 1);

    internal HybridEdgeBranchReconciliationService(
        Func<HybridEdgeBundleAcquisitionAuthorityBinding?, CancellationToken, Task<HybridEdgeBranchReconciliationWorkerCycleResult>> runOnceAsync,
        ConfigurationService configurationService,
        HybridEdgeBundleAcquisitionRequestFactory acquisitionRequests)
    {
        _runOnceAsync = runOnceAsync ?? throw new ArgumentNullException(nameof(runOnceAsync));
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
        _acquisitionRequests = acquisitionRequests ?? throw new ArgumentNullException(nameof(acquisitionRequests));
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
            // The cloud prepares the snapshot under the asking user's principal lease.
            var acquisition = _acquisitionRequests.Create(lease, null, request.RequestedAtUtc);
            var cycle = await _runOnceAsync(acquisition.IsCreated ? acquisition.Binding : null, cancellationToken)
                .ConfigureAwait(false);
            return HybridEdgeBranchReconciliationOutcome.FromDisposition(cycle.Disposition);
        }
        finally
        {
            _gate.Release();
        }
    }
}
