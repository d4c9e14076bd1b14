/*
 * Imports a bundle of a given type, pinned to an expected generation id, from a response body that
 * has already been received, returning an acquisition result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

interface IHybridEdgeBundlePinnedAcquisition
{
    Task<HybridEdgeBundleAcquisitionResult> ImportPinnedAsync(string bundleType, string expectedGenerationId, HybridEdgeBundleAcquisitionRequest request, HybridEdgeBundleResponseBody responseBody, CancellationToken cancellationToken);
}
