/*
 * Flag set naming which current-state facts are present. Each member is its own bit, so
 * OrderSnapshot | PaymentHistory is 3 and all eight flags together make 255. None is 0, the empty
 * set.
 */
using System;

namespace DraviLin.Bridge.Services;

[Flags]
enum HybridEdgeLocalCurrentStateFactSetV1
{
    None = 0,
    OrderSnapshot = 1 << 0,
    PaymentHistory = 1 << 1,
    RefundHistory = 1 << 2,
    ItemReturns = 1 << 3,
    StockMovementReferences = 1 << 4,
    PaymentItemAllocations = 1 << 5,
    RefundItemAllocations = 1 << 6,
    OpaqueStockMovements = 1 << 7,
}
