/*
 * Creates a bundle runtime activation.
 */
namespace DraviLin.Bridge.Services;

interface IHybridEdgeBundleRuntimeFactory
{
    HybridEdgeBundleRuntimeActivation Create();
}
