/*
 * Carries one monetary refund allocation as a sealed, immutable record that System.Text.Json maps
 * to camelCase JSON names. It holds an allocation id, an optional ledger payment id, two ways to
 * point at the original payment (a nullable int and a string), the allocated amount, a source
 * operation id and a timestamp. Record equality compares all seven values.
 */
using System;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport
{
    /// <summary>
    /// One historical, immutable monetary refund allocation.
    /// </summary>
    public sealed record HybridEdgeLocalCurrentOrderHistoryRefundPaymentAllocationV1
    {
        /// <summary>
        /// System.Text.Json binds JSON members to this constructor by matching parameter names to
        /// property names, so renaming one side breaks deserialization of that value.
        /// </summary>
        public HybridEdgeLocalCurrentOrderHistoryRefundPaymentAllocationV1(
            string PersistentAllocationId,
            int? CanonicalLedgerPaymentId,
            int? OriginalPaymentId,
            string OriginalPaymentPersistentId,
            decimal AllocatedAmount,
            string SourceOperationId,
            DateTimeOffset OccurredAtUtc)
        {
            this.PersistentAllocationId = PersistentAllocationId;
            this.CanonicalLedgerPaymentId = CanonicalLedgerPaymentId;
            // The original payment can be referenced by a numeric id, by a string id, or by both.
            // The record stores both values as given and does not check that they agree.
            this.OriginalPaymentId = OriginalPaymentId;
            this.OriginalPaymentPersistentId = OriginalPaymentPersistentId;
            // Unlike the nullable ids, the amount is a plain decimal, so it always holds a number.
            this.AllocatedAmount = AllocatedAmount;
            this.SourceOperationId = SourceOperationId;
            this.OccurredAtUtc = OccurredAtUtc;
        }

        [JsonPropertyName("persistentAllocationId")]
        public string PersistentAllocationId { get; init; }

        [JsonPropertyName("canonicalLedgerPaymentId")]
        public int? CanonicalLedgerPaymentId { get; init; }

        [JsonPropertyName("originalPaymentId")]
        public int? OriginalPaymentId { get; init; }

        [JsonPropertyName("originalPaymentPersistentId")]
        public string OriginalPaymentPersistentId { get; init; }

        [JsonPropertyName("allocatedAmount")]
        public decimal AllocatedAmount { get; init; }

        [JsonPropertyName("sourceOperationId")]
        public string SourceOperationId { get; init; }

        [JsonPropertyName("occurredAtUtc")]
        public DateTimeOffset OccurredAtUtc { get; init; }

        /// <summary>
        /// The outputs are in constructor order so that positional deconstruction lines up with
        /// construction. Several adjacent outputs are strings, so any change of order must be made
        /// in both places.
        /// </summary>
        public void Deconstruct(
            out string PersistentAllocationId,
            out int? CanonicalLedgerPaymentId,
            out int? OriginalPaymentId,
            out string OriginalPaymentPersistentId,
            out decimal AllocatedAmount,
            out string SourceOperationId,
            out DateTimeOffset OccurredAtUtc)
        {
            PersistentAllocationId = this.PersistentAllocationId;
            CanonicalLedgerPaymentId = this.CanonicalLedgerPaymentId;
            OriginalPaymentId = this.OriginalPaymentId;
            OriginalPaymentPersistentId = this.OriginalPaymentPersistentId;
            AllocatedAmount = this.AllocatedAmount;
            SourceOperationId = this.SourceOperationId;
            OccurredAtUtc = this.OccurredAtUtc;
        }
    }
}
