/*
 * Carries one historical stock reference as a sealed, immutable twelve-value record that
 * System.Text.Json maps to camelCase names. It ties a persistent reference id and a source kind to
 * an order item (by nullable int id and by string id), to a movement (by string id, an optional
 * quantity delta, a type and a reason), and to a timestamp and a stored SHA-256 result string. The
 * record only stores these values. It neither computes nor validates any of them, including the
 * hash. Because it is a record, equality compares all twelve values.
 */
using System;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport
{
    /// <summary>
    /// One immutable historical stock reference or forward ledger reference.
    /// No mutable live stock projection field is part of this contract.
    /// </summary>
    public sealed record HybridEdgeLocalCurrentOrderHistoryStockReferenceV1
    {
        /// <summary>
        /// Parameter names mirror the property names so that System.Text.Json can use this only
        /// public constructor during deserialization.
        /// </summary>
        public HybridEdgeLocalCurrentOrderHistoryStockReferenceV1(
            string PersistentReferenceId,
            string SourceKind,
            string HistoricalIdentity,
            string SourceOperationId,
            int? CanonicalOrderItemId,
            string OrderItemStableSyncId,
            string MovementStableSyncId,
            decimal? QuantityDelta,
            string MovementType,
            string Reason,
            DateTimeOffset OccurredAtUtc,
            string ResultSha256)
        {
            this.PersistentReferenceId = PersistentReferenceId;
            this.SourceKind = SourceKind;
            this.HistoricalIdentity = HistoricalIdentity;
            this.SourceOperationId = SourceOperationId;
            // The item is identified twice, by a nullable int and by a string, and the record
            // stores both without relating them.
            this.CanonicalOrderItemId = CanonicalOrderItemId;
            this.OrderItemStableSyncId = OrderItemStableSyncId;
            this.MovementStableSyncId = MovementStableSyncId;
            this.QuantityDelta = QuantityDelta;
            this.MovementType = MovementType;
            this.Reason = Reason;
            this.OccurredAtUtc = OccurredAtUtc;
            this.ResultSha256 = ResultSha256;
        }

        [JsonPropertyName("persistentReferenceId")]
        public string PersistentReferenceId { get; init; }

        [JsonPropertyName("sourceKind")]
        public string SourceKind { get; init; }

        [JsonPropertyName("historicalIdentity")]
        public string HistoricalIdentity { get; init; }

        [JsonPropertyName("sourceOperationId")]
        public string SourceOperationId { get; init; }

        [JsonPropertyName("canonicalOrderItemId")]
        public int? CanonicalOrderItemId { get; init; }

        [JsonPropertyName("orderItemStableSyncId")]
        public string OrderItemStableSyncId { get; init; }

        [JsonPropertyName("movementStableSyncId")]
        public string MovementStableSyncId { get; init; }

        /// <summary>
        /// Being decimal?, a missing delta is kept as null and is not turned into zero.
        /// </summary>
        [JsonPropertyName("quantityDelta")]
        public decimal? QuantityDelta { get; init; }

        [JsonPropertyName("movementType")]
        public string MovementType { get; init; }

        [JsonPropertyName("reason")]
        public string Reason { get; init; }

        [JsonPropertyName("occurredAtUtc")]
        public DateTimeOffset OccurredAtUtc { get; init; }

        /// <summary>
        /// The hash is held as plain text exactly as supplied. Nothing in this type derives it from
        /// the other fields.
        /// </summary>
        [JsonPropertyName("resultSha256")]
        public string ResultSha256 { get; init; }

        /// <summary>
        /// The twelve outputs follow the constructor's order. Runs of adjacent strings (SourceKind
        /// through SourceOperationId, and MovementType with Reason) mean a reorder on one side only
        /// would compile and silently misassign values.
        /// </summary>
        public void Deconstruct(
            out string PersistentReferenceId,
            out string SourceKind,
            out string HistoricalIdentity,
            out string SourceOperationId,
            out int? CanonicalOrderItemId,
            out string OrderItemStableSyncId,
            out string MovementStableSyncId,
            out decimal? QuantityDelta,
            out string MovementType,
            out string Reason,
            out DateTimeOffset OccurredAtUtc,
            out string ResultSha256)
        {
            PersistentReferenceId = this.PersistentReferenceId;
            SourceKind = this.SourceKind;
            HistoricalIdentity = this.HistoricalIdentity;
            SourceOperationId = this.SourceOperationId;
            CanonicalOrderItemId = this.CanonicalOrderItemId;
            OrderItemStableSyncId = this.OrderItemStableSyncId;
            MovementStableSyncId = this.MovementStableSyncId;
            QuantityDelta = this.QuantityDelta;
            MovementType = this.MovementType;
            Reason = this.Reason;
            OccurredAtUtc = this.OccurredAtUtc;
            ResultSha256 = this.ResultSha256;
        }
    }
}
