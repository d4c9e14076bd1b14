/*
 * Immutable record holding optional courier identity and a delivery snapshot hash for order
 * history JSON; any property left null is dropped from serialized output instead of being written
 * as null.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// When a property is missing on deserialization, its value is left null, so readers must treat
/// every field as optional.
/// </summary>
public sealed record HybridEdgeLocalCurrentOrderHistoryDeliveryFactsV1(
    [property: JsonPropertyName("courierStableSyncId")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? CourierStableSyncId,
    [property: JsonPropertyName("courierUserStableSyncId")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? CourierUserStableSyncId,
    [property: JsonPropertyName("courierName")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? CourierName,
    [property: JsonPropertyName("deliverySnapshotSha256")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? DeliverySnapshotSha256);
