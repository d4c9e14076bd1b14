using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Determinism;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Retained opaque stock-movement carrier for the current-order-history projection. It
/// preserves the source identity and the source fact hash of the movement.
/// </summary>
public sealed record HybridEdgeLocalCurrentOrderHistoryOpaqueStockMovementV1(
    [property: JsonPropertyName("persistentMovementId")] string PersistentMovementId,
    [property: JsonPropertyName("sourceKind")] string SourceKind,
    [property: JsonPropertyName("historicalIdentity")] string HistoricalIdentity,
    [property: JsonPropertyName("sourceOperationId")] string SourceOperationId,
    [property: JsonPropertyName("canonicalStockMovementId")] int CanonicalStockMovementId,
    [property: JsonPropertyName("ingredientId")] int IngredientId,
    [property: JsonPropertyName("unitId")] int UnitId,
    [property: JsonPropertyName("movementType")] string MovementType,
    [property: JsonPropertyName("quantityDelta")] decimal QuantityDelta,
    [property: JsonPropertyName("requestedQuantityChange")]
    decimal? RequestedQuantityChange,
    [property: JsonPropertyName("costAtTime")] decimal? CostAtTime,
    [property: JsonPropertyName("totalCost")] decimal? TotalCost,
    [property: JsonPropertyName("referenceType")] string? ReferenceType,
    [property: JsonPropertyName("referenceId")] int? ReferenceId,
    [property: JsonPropertyName("referenceNumber")] string? ReferenceNumber,
    [property: JsonPropertyName("notes")] string? Notes,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("stockBefore")] decimal? StockBefore,
    [property: JsonPropertyName("stockAfter")] decimal? StockAfter,
    [property: JsonPropertyName("supplierId")] int? SupplierId,
    [property: JsonPropertyName("canonicalOrderId")] int? CanonicalOrderId,
    [property: JsonPropertyName("createdByUserId")] string? CreatedByUserId,
    [property: JsonPropertyName("createdByUserName")] string? CreatedByUserName,
    [property: JsonPropertyName("occurredAtUtc")] DateTimeOffset OccurredAtUtc,
    [property: JsonPropertyName("sourceFactSha256")] string SourceFactSha256);
