/*
 * Reports asynchronously whether durable authorization or cache evidence exists for bundle clock
 * initialization.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

interface IHybridEdgeBundleClockInitializationEvidenceProbe
{
    ValueTask<bool> HasDurableAuthorizationOrCacheEvidenceAsync(CancellationToken cancellationToken);
}
