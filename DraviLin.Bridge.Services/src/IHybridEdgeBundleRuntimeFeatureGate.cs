/*
 * Reports whether edge cache reads are enabled.
 */
namespace DraviLin.Bridge.Services;

interface IHybridEdgeBundleRuntimeFeatureGate
{
    bool IsEdgeCacheReadsEnabled();
}
