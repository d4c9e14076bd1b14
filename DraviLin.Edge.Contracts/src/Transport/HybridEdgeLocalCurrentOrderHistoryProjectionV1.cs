/*
 * Defines the JSON wire contract for a versioned projection of current order history: a response
 * envelope carrying schema and contract versions, source, requested limit and a list of order
 * items. Each item is a positional record whose properties map to fixed camelCase JSON names.
 * Unknown fields are kept through extension data, and two trailing item fields are left out of
 * output when null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgeLocalCurrentOrderHistoryProjectionResponseV1
{
    /// <summary>
    /// Defaults from shared constants, so a payload that omits this field still reads as the
    /// current schema version.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; init; } = HybridTransportConstants.CurrentOrderHistoryProjectionSchemaVersion;

    [JsonPropertyName("contractVersion")]
    public int ContractVersion { get; init; } = HybridTransportConstants.CurrentOrderHistoryProjectionContractVersion;

    /// <summary>
    /// No value is assigned here, so whoever builds the response must set it, or it stays null
    /// despite the non-nullable type.
    /// </summary>
    [JsonPropertyName("projectionSource")]
    public string ProjectionSource { get; init; } = default!;

    [JsonPropertyName("requestedLimit")]
    public int RequestedLimit { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a payload without "orders" yields zero items rather than null.
    /// </summary>
    [JsonPropertyName("orders")]
    public IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryItemV1> Orders { get; init; } = [];

    /// <summary>
    /// Collects any JSON properties no other member matches and writes them back on serialization,
    /// so they survive a read-then-write round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? AdditionalData { get; init; }
}

/// <summary>
/// Complimentary and TaxPercentage default to null when absent from input and, being ignored when
/// null, are then omitted from written JSON entirely.
/// </summary>
public sealed record HybridEdgeLocalCurrentOrderHistoryItemV1(
    [property: JsonPropertyName("orderItemStableSyncId")] string OrderItemStableSyncId,
    [property: JsonPropertyName("canonicalOrderItemId")] int CanonicalOrderItemId,
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("quantity")] decimal Quantity,
    [property: JsonPropertyName("quantityPaid")] decimal QuantityPaid,
    [property: JsonPropertyName("returnedQuantity")] decimal? ReturnedQuantity,
    [property: JsonPropertyName("totalPrice")] decimal TotalPrice,
    [property: JsonPropertyName("unitPrice")] decimal UnitPrice,
    [property: JsonPropertyName("extraCharge")] decimal ExtraCharge,
    [property: JsonPropertyName("productStableSyncId")] string ProductStableSyncId,
    [property: JsonPropertyName("productName")] string ProductName,
    [property: JsonPropertyName("variantStableSyncId")] string VariantStableSyncId,
    [property: JsonPropertyName("variantName")] string VariantName,
    [property: JsonPropertyName("menuStableSyncId")] string MenuStableSyncId,
    [property: JsonPropertyName("menuInstance")] int? MenuInstance,
    [property: JsonPropertyName("menuItemStableSyncId")] string MenuItemStableSyncId,
    [property: JsonPropertyName("menuItemInstanceIndex")] int? MenuItemInstanceIndex,
    [property: JsonPropertyName("menuItemSelectionType")] string MenuItemSelectionType,
    [property: JsonPropertyName("menuChoiceGroupName")] string MenuChoiceGroupName,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("preparationStatus")] string PreparationStatus,
    [property: JsonPropertyName("isPreparationWorkflowBypassed")] bool IsPreparationWorkflowBypassed,
    [property: JsonPropertyName("notes")] string Notes,
    [property: JsonPropertyName("createdAtUtc")] DateTimeOffset CreatedAtUtc,
    [property: JsonPropertyName("updatedAtUtc")] DateTimeOffset? UpdatedAtUtc,
    [property: JsonPropertyName("options")] IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryItemOptionV1> Options,
    [property: JsonPropertyName("complimentary")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    HybridEdgeLocalCurrentOrderHistoryItemComplimentaryV1? Complimentary = null,
    [property: JsonPropertyName("taxPercentage")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? TaxPercentage = null);
