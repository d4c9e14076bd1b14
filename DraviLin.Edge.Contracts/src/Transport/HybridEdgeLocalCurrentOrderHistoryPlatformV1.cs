/*
 * Optional platform-side order details for history JSON, five descriptive strings and one monetary
 * amount; any property left null is omitted when serializing rather than written as null.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// CourierPaysAmount is nullable so a missing amount stays distinct from zero: null is left out of
/// the JSON, while 0 is written as a number.
/// </summary>
public sealed record HybridEdgeLocalCurrentOrderHistoryPlatformV1(
    [property: JsonPropertyName("orderSource")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? OrderSource,
    [property: JsonPropertyName("platformOrderChannel")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? PlatformOrderChannel,
    [property: JsonPropertyName("platformDisplayCode")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? PlatformDisplayCode,
    [property: JsonPropertyName("platformFulfilment")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? PlatformFulfilment,
    [property: JsonPropertyName("platformCollection")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? PlatformCollection,
    [property: JsonPropertyName("courierPaysAmount")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? CourierPaysAmount);
