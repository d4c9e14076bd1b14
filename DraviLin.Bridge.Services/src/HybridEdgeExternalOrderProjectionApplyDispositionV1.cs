/*
 * Records how an external order projection was applied: freshly, as a replay, or out of order.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeExternalOrderProjectionApplyDispositionV1
{
    Applied,
    Replayed,
    AppliedOutOfOrder
}
