/*
 * Defines one order's current history snapshot as a JSON transport record, carrying identity and
 * revision values, source watermark and generation strings, money totals, lifecycle timestamps,
 * nested item, payment, refund and stock lists, and ledger and stock movement states. Each
 * constructor parameter becomes a property whose JSON name is pinned by JsonPropertyName, so the
 * wire names stay fixed whatever naming policy the serializer options set. The payment amounts,
 * table id and every timestamp except creation are nullable, so a reader cannot assume they are
 * present.
 */
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Being a positional record, it compares by value, but the list properties compare by reference,
/// so two snapshots with equal but separately built lists are not equal. OpaqueStockMovements
/// defaults to null despite its non-nullable type, so a caller or JSON payload that omits it yields
/// null and readers must handle that. DeliveryOperational also defaults to null and is still
/// written as JSON null. The last five parameters use WhenWritingNull, so when null they are left
/// out of the output instead of written as null.
/// </summary>
public sealed record HybridEdgeLocalCurrentOrderHistoryOrderV1(
    [property: JsonPropertyName("orderStableSyncId")] string OrderStableSyncId,
    [property: JsonPropertyName("canonicalOrderId")] int CanonicalOrderId,
    [property: JsonPropertyName("canonicalLogicalOrderRevision")] long CanonicalLogicalOrderRevision,
    [property: JsonPropertyName("sourceWatermark")] string SourceWatermark,
    [property: JsonPropertyName("sourceGenerationId")] string SourceGenerationId,
    [property: JsonPropertyName("orderNumber")] string OrderNumber,
    [property: JsonPropertyName("orderType")] string OrderType,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("currencyCode")] string CurrencyCode,
    [property: JsonPropertyName("totalAmount")] decimal TotalAmount,
    [property: JsonPropertyName("discountAmount")] decimal DiscountAmount,
    [property: JsonPropertyName("taxAmount")] decimal TaxAmount,
    [property: JsonPropertyName("finalAmount")] decimal FinalAmount,
    [property: JsonPropertyName("grossTenderedAmount")] decimal? GrossTenderedAmount,
    [property: JsonPropertyName("amountPaid")] decimal? AmountPaid,
    [property: JsonPropertyName("netCapturedAmount")] decimal? NetCapturedAmount,
    [property: JsonPropertyName("amountDue")] decimal? AmountDue,
    [property: JsonPropertyName("changeAmount")] decimal? ChangeAmount,
    [property: JsonPropertyName("isPrePaid")] bool IsPrePaid,
    [property: JsonPropertyName("tableStableSyncId")] string? TableStableSyncId,
    [property: JsonPropertyName("createdAtUtc")] DateTimeOffset CreatedAtUtc,
    [property: JsonPropertyName("updatedAtUtc")] DateTimeOffset? UpdatedAtUtc,
    [property: JsonPropertyName("completedAtUtc")] DateTimeOffset? CompletedAtUtc,
    [property: JsonPropertyName("cancelledAtUtc")] DateTimeOffset? CancelledAtUtc,
    [property: JsonPropertyName("refundedAtUtc")] DateTimeOffset? RefundedAtUtc,
    [property: JsonPropertyName("items")] IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryItemV1> Items,
    [property: JsonPropertyName("payments")] IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryPaymentV1> Payments,
    [property: JsonPropertyName("refunds")] IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryRefundV1> Refunds,
    [property: JsonPropertyName("stockReferences")] IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryStockReferenceV1> StockReferences,
    [property: JsonPropertyName("paymentLedgerState")] string PaymentLedgerState,
    [property: JsonPropertyName("refundLedgerState")] string RefundLedgerState,
    [property: JsonPropertyName("stockMovementState")] string StockMovementState,
    [property: JsonPropertyName("opaqueStockMovements")] IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryOpaqueStockMovementV1> OpaqueStockMovements = null!,
    [property: JsonPropertyName("deliveryOperational")] HybridEdgeLocalCurrentOrderHistoryDeliveryV1? DeliveryOperational = null,
    [property: JsonPropertyName("dailyOrderNumber"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DailyOrderNumber = null,
    [property: JsonPropertyName("dailyBusinessDate"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DailyBusinessDate = null,
    [property: JsonPropertyName("discountLedger"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PosDiscountLedgerOrderV1? DiscountLedger = null,
    [property: JsonPropertyName("platform"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] HybridEdgeLocalCurrentOrderHistoryPlatformV1? Platform = null,
    [property: JsonPropertyName("deliveryFacts"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] HybridEdgeLocalCurrentOrderHistoryDeliveryFactsV1? DeliveryFacts = null);
