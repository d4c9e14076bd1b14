/*
 * Carries one item return disposition as a sealed, immutable record that System.Text.Json reads
 * and writes under camelCase names. Each value is set through the constructor, an object
 * initializer or a with expression, and can be read back positionally through Deconstruct in
 * constructor order.
 */
using System;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport
{
    /// <summary>
    /// One historical, immutable item quantity return disposition.
    /// </summary>
    public sealed record HybridEdgeLocalCurrentOrderHistoryRefundItemAllocationV1
    {
        /// <summary>
        /// The parameter names match the property names, so System.Text.Json can bind JSON members
        /// to this only public constructor when deserializing.
        /// </summary>
        public HybridEdgeLocalCurrentOrderHistoryRefundItemAllocationV1(
            string PersistentAllocationId,
            int? CanonicalOrderItemId,
            string OrderItemStableSyncId,
            decimal? ReturnedQuantity,
            string Disposition,
            DateTimeOffset OccurredAtUtc)
        {
            this.PersistentAllocationId = PersistentAllocationId;
            // The nullable int id and the string item id are stored side by side, and neither is
            // required to be present.
            this.CanonicalOrderItemId = CanonicalOrderItemId;
            this.OrderItemStableSyncId = OrderItemStableSyncId;
            // A null quantity stays distinct from zero here, because the type is decimal? rather
            // than decimal.
            this.ReturnedQuantity = ReturnedQuantity;
            this.Disposition = Disposition;
            this.OccurredAtUtc = OccurredAtUtc;
        }

        [JsonPropertyName("persistentAllocationId")]
        public string PersistentAllocationId { get; init; }

        [JsonPropertyName("canonicalOrderItemId")]
        public int? CanonicalOrderItemId { get; init; }

        [JsonPropertyName("orderItemStableSyncId")]
        public string OrderItemStableSyncId { get; init; }

        [JsonPropertyName("returnedQuantity")]
        public decimal? ReturnedQuantity { get; init; }

        [JsonPropertyName("disposition")]
        public string Disposition { get; init; }

        [JsonPropertyName("occurredAtUtc")]
        public DateTimeOffset OccurredAtUtc { get; init; }

        /// <summary>
        /// The outputs follow the constructor's order. Three of the six are strings, so reordering
        /// one list without the other would silently swap values rather than fail to compile.
        /// </summary>
        public void Deconstruct(
            out string PersistentAllocationId,
            out int? CanonicalOrderItemId,
            out string OrderItemStableSyncId,
            out decimal? ReturnedQuantity,
            out string Disposition,
            out DateTimeOffset OccurredAtUtc)
        {
            PersistentAllocationId = this.PersistentAllocationId;
            CanonicalOrderItemId = this.CanonicalOrderItemId;
            OrderItemStableSyncId = this.OrderItemStableSyncId;
            ReturnedQuantity = this.ReturnedQuantity;
            Disposition = this.Disposition;
            OccurredAtUtc = this.OccurredAtUtc;
        }
    }
}
