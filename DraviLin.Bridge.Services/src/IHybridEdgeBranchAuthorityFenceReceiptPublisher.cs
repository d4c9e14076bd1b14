/*
 * Publishes a branch authority fence receipt, reporting success as a bool.
 */
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

interface IHybridEdgeBranchAuthorityFenceReceiptPublisher
{
    Task<bool> PublishAsync(HybridEdgeBranchAuthorityFenceReceiptV1 receipt, CancellationToken cancellationToken);
}
