/*
 * The single store apply mode: merge verified facts while keeping a newer local tail.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLocalCurrentStateStoreApplyModeV1
{
    MergeVerifiedFactsPreserveNewerLocalTail
}
