/*
 * Groups an overlay entry, its order lifecycle overlay and the verified dispatch response.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosInventoryActiveLifecycleEvidenceV2(
    HybridEdgeAggregateOverlayEntryV2 Entry,
    HybridEdgePosInventoryOrderLifecycleOverlayV2 Overlay,
    HybridEdgeVerifiedCommandDispatchResponseV2 TerminalAck);
