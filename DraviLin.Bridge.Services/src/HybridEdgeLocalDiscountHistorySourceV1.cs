/*
 * Immutable record pairing a signed discount ledger order with its stored discount overlay
 * entries.
 */
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeLocalDiscountHistorySourceV1(
    PosDiscountLedgerOrderV1 SignedOrder,
    System.Collections.Immutable.ImmutableArray<
        HybridEdgePosOrderDiscountStoredOverlayV2
    > ExactDiscountEntries);
