namespace DraviLin.Bridge.Services;

/// <summary>
/// Loads the stored full-offline shift authority a print job was written under, by the exact scope
/// the job carries, as verified at the trusted time given. A missing or expired authority throws
/// InvalidDataException.
/// </summary>
internal sealed class HybridEdgeLocalOperationBoundPrintShiftAuthorityProofSourceV1 : IHybridEdgeLocalOperationBoundPrintShiftAuthorityProofSourceV1
{
    private readonly HybridEdgeFullOfflineShiftAuthorityStoreV1 _store;

    internal HybridEdgeLocalOperationBoundPrintShiftAuthorityProofSourceV1(HybridEdgeFullOfflineShiftAuthorityStoreV1 store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public async ValueTask<HybridEdgeVerifiedFullOfflineShiftAuthorityV1> LoadAsync(
        HybridEdgeLocalOperationBoundPrintJobV1 job, DateTimeOffset trustedNowUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(job);
        var expectation = new HybridEdgeFullOfflineShiftAuthorityExpectationV1(
            job.BusinessId, job.UserId, job.NodeId, job.LocalDeviceId, job.CloudBridgeDeviceId, job.BridgeTokenId,
            job.ParentPrincipalLeaseId, job.RoleVersion, job.CashShiftId, job.CashShiftSyncId, job.CashShiftVersion,
            job.CashShiftIsOpen, job.DeviceSessionRevision, job.RuntimePolicyRevision, job.FullOfflineProfileId,
            job.FullOfflineProfileTupleSha256);
        return await _store.LoadAsync(expectation, trustedNowUtc, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The print job's shift authority is not held.");
    }
}
