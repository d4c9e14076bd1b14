/*
 * Publishes a branch reconciliation receipt under a bundle acquisition authority binding,
 * returning a publish result rather than the bool the fence receipt publisher gives.
 */
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

interface IHybridEdgeBranchReconciliationReceiptPublisher
{
    Task<HybridEdgeBranchReconciliationPublishResult> PublishAsync(HybridEdgeBranchReconciliationReceiptV1 receipt, HybridEdgeBundleAcquisitionAuthorityBinding binding, CancellationToken cancellationToken);
}
