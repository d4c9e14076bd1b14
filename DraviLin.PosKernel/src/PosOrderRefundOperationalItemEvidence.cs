/*
 * Immutable snapshot of one order item's version, quantities, total price, statuses and
 * stock-verification flag.
 */
using System.Text.Json.Serialization;

namespace DraviLin.PosKernel;

/// <summary>
/// Serialization omits QuantityPaid while it equals 0, and a missing value reads back as 0.
/// </summary>
public sealed record PosOrderRefundOperationalItemEvidence(
    string OrderItemStableSyncId,
    long Version,
    decimal Quantity,
    decimal ReturnedQuantity,
    decimal TotalPrice,
    string Status,
    string PreparationStatus,
    bool IsStockEvidenceVerified,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    decimal QuantityPaid = 0m);
