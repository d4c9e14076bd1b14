/*
 * Defines the JSON shape of one payment in a local current-order history, serialized with
 * System.Text.Json. The `property:` target puts each JsonPropertyName attribute on the generated
 * property, so the JSON names stay fixed even if a C# parameter is renamed. Renaming a JSON name
 * breaks any data already written with the old key.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// As a positional record it is immutable and uses value equality. ItemAllocations is compared by
/// list reference, though, so two records with identical allocation contents in different list
/// instances are not equal. Nullable members, such as the amounts, payment type and reversal links,
/// serialize as JSON null when unset.
/// </summary>
public sealed record HybridEdgeLocalCurrentOrderHistoryPaymentV1(
    [property: JsonPropertyName("persistentPaymentId")] string PersistentPaymentId,
    [property: JsonPropertyName("canonicalPaymentId")] int CanonicalPaymentId,
    [property: JsonPropertyName("paymentStableSyncId")] string PaymentStableSyncId,
    [property: JsonPropertyName("sourceKind")] string SourceKind,
    [property: JsonPropertyName("historicalIdentity")] string HistoricalIdentity,
    [property: JsonPropertyName("sourceOperationId")] string? SourceOperationId,
    [property: JsonPropertyName("tenderedAmount")] decimal? TenderedAmount,
    [property: JsonPropertyName("capturedAmount")] decimal? CapturedAmount,
    [property: JsonPropertyName("currencyCode")] string CurrencyCode,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("occurredAtUtc")] DateTimeOffset OccurredAtUtc,
    [property: JsonPropertyName("createdAtUtc")] DateTimeOffset CreatedAtUtc,
    [property: JsonPropertyName("paymentTypeId")] int? PaymentTypeId,
    [property: JsonPropertyName("paymentTypeStableSyncId")] string? PaymentTypeStableSyncId,
    [property: JsonPropertyName("tenderCategory")] string? TenderCategory,
    [property: JsonPropertyName("collectionMode")] string? CollectionMode,
    [property: JsonPropertyName("affectsCashDrawer")] bool? AffectsCashDrawer,
    [property: JsonPropertyName("isReversed")] bool IsReversed,
    [property: JsonPropertyName("originalPaymentId")] int? OriginalPaymentId,
    [property: JsonPropertyName("refundId")] int? RefundId,
    [property: JsonPropertyName("reversalId")] int? ReversalId,
    [property: JsonPropertyName("allocationState")] string? AllocationState,
    [property: JsonPropertyName("itemAllocations")] IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryPaymentItemAllocationV1> ItemAllocations);
