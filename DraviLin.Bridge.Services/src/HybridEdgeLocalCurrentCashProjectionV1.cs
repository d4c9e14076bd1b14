/*
 * Pairs a cash balance projection with a read-only list of movement projections.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeLocalCurrentCashProjectionV1(
    HybridEdgeLocalCurrentCashBalanceProjectionV1 Balance,
    IReadOnlyList<HybridEdgeLocalCurrentCashMovementProjectionV1> Movements);
