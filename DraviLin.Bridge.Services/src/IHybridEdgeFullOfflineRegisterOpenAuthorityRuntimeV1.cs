using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Keeps full-offline register-open authority current for an authenticated lease and serves it to
/// cash-shift commands and reconciliation.
/// </summary>
internal interface IHybridEdgeFullOfflineRegisterOpenAuthorityRuntimeV1
{
    Task<HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1?> ResolveCurrentAsync(
        Configuration configuration,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken);

    Task<bool> RefreshAuthorityAsync(
        Configuration configuration,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken);

    Task<bool> RefreshPreparedPermitsAsync(
        Configuration configuration,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken);

    Task<HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1?> ReadAvailableAsync(
        Configuration configuration,
        Guid registerStableSyncId,
        long registerEpoch,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken);

    Task<FullOfflineRegisterOpenAuthorityRequestV1?> CreateReconciliationRequestAsync(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgeBranchReconciliationReceiptV1 receipt,
        CancellationToken cancellationToken);
}
