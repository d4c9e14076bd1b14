/*
 * JSON transport shape for one page of an edge node's payment history: a continuation cursor with
 * a hasMore flag, and per-order entries tagged by business and node.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgePaymentHistoryPageV1(
    [property: JsonPropertyName("contractVersion")] int ContractVersion,
    [property: JsonPropertyName("businessId")] int BusinessId,
    [property: JsonPropertyName("nodeId")] string NodeId,
    [property: JsonPropertyName("nextCursor")] string NextCursor,
    [property: JsonPropertyName("hasMore")] bool HasMore,
    [property: JsonPropertyName("orders")] IReadOnlyList<HybridEdgePaymentHistoryOrderV1> Orders);

/// <summary>
/// Payments stays a raw JsonElement, so this contract fixes no payment schema; OrderRevision lets
/// readers order successive snapshots of one order.
/// </summary>
public sealed record HybridEdgePaymentHistoryOrderV1(
    [property: JsonPropertyName("canonicalOrderId")] int CanonicalOrderId,
    [property: JsonPropertyName("orderStableSyncId")] string OrderStableSyncId,
    [property: JsonPropertyName("orderRevision")] long OrderRevision,
    [property: JsonPropertyName("payments")] JsonElement Payments);
