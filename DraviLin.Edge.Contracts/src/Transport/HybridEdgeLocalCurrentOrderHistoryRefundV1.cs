/*
 * Defines an immutable JSON transport record for one refund or reversal entry: string and optional
 * numeric identities, amount with currency, status, occurrence and creation times, an optional
 * link back to an original payment, and nested lists of payment allocations, referenced order-item
 * ids and item allocations.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Both canonical ids and every original-payment field are nullable and independent, so an entry
/// may be identified only by its string ids; record equality compares the three list properties by
/// reference, so equal contents in different list instances do not make two instances equal.
/// </summary>
public sealed record HybridEdgeLocalCurrentOrderHistoryRefundV1(
	[property: JsonPropertyName("persistentRefundId")]
	string PersistentRefundId,
	[property: JsonPropertyName("canonicalRefundId")]
	int? CanonicalRefundId,
	[property: JsonPropertyName("canonicalReversalId")]
	int? CanonicalReversalId,
	[property: JsonPropertyName("sourceKind")]
	string SourceKind,
	[property: JsonPropertyName("historicalIdentity")]
	string HistoricalIdentity,
	[property: JsonPropertyName("kind")]
	string Kind,
	[property: JsonPropertyName("sourceOperationId")]
	string SourceOperationId,
	[property: JsonPropertyName("amount")]
	decimal Amount,
	[property: JsonPropertyName("currencyCode")]
	string CurrencyCode,
	[property: JsonPropertyName("status")]
	string Status,
	[property: JsonPropertyName("occurredAtUtc")]
	DateTimeOffset OccurredAtUtc,
	[property: JsonPropertyName("createdAtUtc")]
	DateTimeOffset CreatedAtUtc,
	[property: JsonPropertyName("reason")]
	string? Reason,
	[property: JsonPropertyName("originalPaymentId")]
	int? OriginalPaymentId,
	[property: JsonPropertyName("originalPaymentPersistentId")]
	string? OriginalPaymentPersistentId,
	[property: JsonPropertyName("originalPaymentSourceOperationId")]
	string? OriginalPaymentSourceOperationId,
	[property: JsonPropertyName("paymentAllocations")]
	IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryRefundPaymentAllocationV1> PaymentAllocations,
	[property: JsonPropertyName("referencedOrderItemIds")]
	IReadOnlyList<int> ReferencedOrderItemIds,
	[property: JsonPropertyName("itemAllocations")]
	IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryRefundItemAllocationV1> ItemAllocations);
