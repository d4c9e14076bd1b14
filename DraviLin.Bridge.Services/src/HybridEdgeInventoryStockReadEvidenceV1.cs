/*
 * Pairs an overlay entry and stock overlay with acknowledgement status and an optional rebased
 * version.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeInventoryStockReadEvidenceV1(
    HybridEdgeAggregateOverlayEntryV2 Entry,
    HybridEdgePosInventoryStockMutationOverlayV2 Overlay,
    bool HasExactCanonicalAck,
    long? CloudRebasedVersion = null);
