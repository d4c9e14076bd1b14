/*
 * Refreshes a bundle of a given type from an acquisition request. Unlike the pinned import, it
 * takes no generation id or response body.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

interface IHybridEdgeBundleRefreshAcquisition
{
    Task<HybridEdgeBundleAcquisitionResult> RefreshAsync(string bundleType, HybridEdgeBundleAcquisitionRequest request, CancellationToken cancellationToken);
}
