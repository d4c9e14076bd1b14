using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Canonical existing/replacement/remove line body. A receipt may partially receive an
/// ordered line, while an outstanding quantity affects only stock-on-order.
/// </summary>
public sealed record HybridEdgePosPurchaseOrderLifecycleItemPayloadV1(
    string ItemKind,
    string ItemStableSyncId,
    string Notes,
    string PurchaseOrderItemStableSyncId,
    decimal Quantity,
    decimal ReceivedQuantity,
    decimal? UnitPrice);
