/*
 * Positional record that ties an overlay and its local sequence number to a parent operation's
 * stable sync id.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosInventoryOrderLifecycleBoundLinkedOperationV2(
    string ParentOperationStableSyncId,
    long LocalSequence,
    HybridEdgePosInventoryOrderLifecycleOverlayV2 Overlay
);
