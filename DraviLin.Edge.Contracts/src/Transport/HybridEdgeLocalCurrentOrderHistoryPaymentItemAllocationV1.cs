/*
 * Defines an immutable JSON transport record that ties a numeric payment-item id and order-item id
 * to optional quantity, amount and unit price, plus product name and time.
 */
using System;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Each JsonPropertyName fixes the camelCase wire name, so renaming a parameter leaves the JSON
/// unchanged; the three decimals are nullable, letting an unknown value travel as null rather than
/// zero.
/// </summary>
public sealed record HybridEdgeLocalCurrentOrderHistoryPaymentItemAllocationV1(
	[property: JsonPropertyName("persistentAllocationId")]
	string PersistentAllocationId,
	[property: JsonPropertyName("canonicalPaymentItemId")]
	int CanonicalPaymentItemId,
	[property: JsonPropertyName("canonicalOrderItemId")]
	int CanonicalOrderItemId,
	[property: JsonPropertyName("orderItemStableSyncId")]
	string OrderItemStableSyncId,
	[property: JsonPropertyName("allocatedQuantity")]
	decimal? AllocatedQuantity,
	[property: JsonPropertyName("allocatedAmount")]
	decimal? AllocatedAmount,
	[property: JsonPropertyName("unitPrice")]
	decimal? UnitPrice,
	[property: JsonPropertyName("productName")]
	string ProductName,
	[property: JsonPropertyName("occurredAtUtc")]
	DateTimeOffset OccurredAtUtc);
