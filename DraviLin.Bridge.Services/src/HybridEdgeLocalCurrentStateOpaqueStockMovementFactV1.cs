/*
 * Holds one stock movement as an immutable positional record with identifiers, quantity and cost
 * figures, reference and author details, and an occurrence time.
 */
using System;

namespace DraviLin.Bridge.Services;

/// <summary>
/// As a record, two instances are equal only when every component, including each string and
/// nullable value, is equal.
/// </summary>
internal sealed record HybridEdgeLocalCurrentStateOpaqueStockMovementFactV1(
    string PersistentMovementId,
    string HistoricalIdentity,
    string SourceOperationId,
    int CanonicalStockMovementId,
    int IngredientId,
    int UnitId,
    string MovementType,
    decimal QuantityDelta,
    decimal? RequestedQuantityChange,
    decimal? CostAtTime,
    decimal? TotalCost,
    string ReferenceType,
    int? ReferenceId,
    string ReferenceNumber,
    string Notes,
    string Reason,
    decimal? StockBefore,
    decimal? StockAfter,
    int? SupplierId,
    int? CanonicalOrderId,
    string CreatedByUserId,
    string CreatedByUserName,
    DateTimeOffset OccurredAtUtc,
    string SourceKind,
    string SourceFactSha256);
