/*
 * Delivery status plus two boolean flags for order history JSON; with no ignore conditions, all
 * three properties are always written, false included.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgeLocalCurrentOrderHistoryDeliveryV1(
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("isWorkflowBypassed")]
    bool IsWorkflowBypassed,
    [property: JsonPropertyName("isActuallyDelivered")]
    bool IsActuallyDelivered);
