/*
 * Positional record that pairs an overlay with its local sequence number and carries no parent
 * operation id.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosInventoryOrderLifecycleLinkedOperationV2(
    long LocalSequence,
    HybridEdgePosInventoryOrderLifecycleOverlayV2 Overlay
);
