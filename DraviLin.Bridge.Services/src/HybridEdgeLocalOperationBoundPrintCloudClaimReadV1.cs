/*
 * Records what a read of an operation-bound print's cloud claim found: missing, exact, or
 * conflicting.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLocalOperationBoundPrintCloudClaimReadV1
{
    Missing,
    Exact,
    Conflict
}
