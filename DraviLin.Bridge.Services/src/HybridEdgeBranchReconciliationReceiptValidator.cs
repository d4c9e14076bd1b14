/*
 * Defines immutable result records for issuing a branch reconciliation receipt and for applying a
 * cloud snapshot, plus a binding record that pairs a bridge's source state with cloud authority
 * state. Each factory pairs its success flag with a fixed disposition, and sets the payload only
 * on success.
 */
using DraviLin.Edge.Contracts.Transport;
namespace DraviLin.Bridge.Services;
/// <summary>
/// A positional record that performs no validation, so any agreement between the source-side and
/// cloud-side epochs, digests and high-water values is left to the code that builds it.
/// </summary>
internal sealed record HybridEdgeVerifiedReconciliationCloudBinding(
    int BusinessId,
    int? BranchId,
    Guid BridgeDeviceId,
    string SourceNodeId,
    long SourceBridgeAuthorityEpoch,
    string SourceBridgeStateDigestSha256,
    long SourceDomainIntakeFenceRevision,
    string SourcePendingSnapshotSha256,
    long SourceJournalHighWater,
    long CloudAuthorityEpoch,
    string CloudAuthorityStateDigestSha256,
    DateTimeOffset CloudAuthorityChangedAtUtc,
    long ProposedBridgeAuthorityEpoch,
    long CloudAppliedJournalHighWater,
    Guid CloudSnapshotId,
    string CanonicalWatermark,
    string CanonicalSnapshotSha256);
internal sealed record HybridEdgeBranchReconciliationReceiptResult(
    bool Succeeded,
    string Disposition,
    HybridEdgeBranchReconciliationReceiptV1? Receipt)
{
    internal static HybridEdgeBranchReconciliationReceiptResult Issued(
        HybridEdgeBranchReconciliationReceiptV1 receipt)
    {
        return new(true, "reconciliation_receipt_issued", receipt);
    }

    /// <summary>
    /// The caller's disposition is stored unchanged and the receipt is null, so consumers should
    /// check Succeeded before reading Receipt.
    /// </summary>
    internal static HybridEdgeBranchReconciliationReceiptResult Denied(string disposition)
    {
        return new(false, disposition, null);
    }
}
internal sealed record HybridEdgeBranchReconciliationApplyResult(
    bool Succeeded,
    string Disposition,
    HybridEdgeVerifiedReconciliationCloudBinding? Binding)
{
    internal static HybridEdgeBranchReconciliationApplyResult Applied(
        HybridEdgeVerifiedReconciliationCloudBinding binding)
    {
        return new(true, "reconciliation_cloud_snapshot_applied", binding);
    }

    /// <summary>
    /// The Binding is null on this path, so consumers should check Succeeded before reading it.
    /// </summary>
    internal static HybridEdgeBranchReconciliationApplyResult Denied(string disposition)
    {
        return new(false, disposition, null);
    }
}
