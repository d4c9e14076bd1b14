/*
 * Resolves the next command dispatch authority asynchronously. The nullable result allows there to
 * be none.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

interface IHybridEdgeCommandDispatchAuthorityResolverV2
{
    Task<HybridEdgeResolvedCommandDispatchAuthorityV2?> ResolveNextAsync(CancellationToken cancellationToken);
}
