/*
 * Defines immutable records for durable current-order state. One record is a stock movement fact
 * with canonical ids, quantity and cost figures, optional references and a SHA-256 of its source
 * fact. The other is an accepted write that pairs a key, the previous revision and a snapshot with
 * optional payment, refund and stock-movement lists.
 */
using System;
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

internal sealed record LocalCurrentOrderOpaqueStockMovementFact(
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
    string? ReferenceType,
    int? ReferenceId,
    string? ReferenceNumber,
    string? Notes,
    string? Reason,
    decimal? StockBefore,
    decimal? StockAfter,
    int? SupplierId,
    int? CanonicalOrderId,
    string? CreatedByUserId,
    string? CreatedByUserName,
    DateTimeOffset OccurredAtUtc,
    string SourceKind,
    string SourceFactSha256
)
{
    /// <summary>
    /// EntryId is the same value as PersistentMovementId, not a separate identifier.
    /// </summary>
    internal string EntryId => PersistentMovementId;
}

internal sealed record LocalCurrentOrderAcceptedWrite(
    LocalCurrentOrderKey Key,
    long PreviousRevision,
    LocalCurrentOrderSnapshot Snapshot,
    string ResultSha256,
    ImmutableArray<LocalCurrentOrderPaymentLedgerFact> PaymentLedger = default,
    ImmutableArray<LocalCurrentOrderRefundLedgerFact> RefundLedger = default,
    ImmutableArray<LocalCurrentOrderStockMovementReference> StockMovementReferences = default)
{
    /// <summary>
    /// Only a default array counts as missing, so an empty array still makes these flags true.
    /// </summary>
    internal bool HasPaymentLedger => !PaymentLedger.IsDefault;
    internal bool HasRefundLedger => !RefundLedger.IsDefault;
    internal bool HasStockMovementReferences => !StockMovementReferences.IsDefault;

    /// <summary>
    /// Digest of the command that produced this write, when the code that built the write
    /// recorded one; null otherwise.
    /// </summary>
    internal string? CommandDigestSha256 { get; init; }
}
