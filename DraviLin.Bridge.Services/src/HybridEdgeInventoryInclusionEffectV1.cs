/*
 * Records one order item's inventory inclusion effect, its version step and canonical digest.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeInventoryInclusionEffectV1(
    string OrderId,
    string OrderItemId,
    string LifecycleOperationId,
    string Action,
    long PreviousVersion,
    long ResultingVersion,
    string CanonicalEffectSha256,
    bool HasNoInventoryComponents);
