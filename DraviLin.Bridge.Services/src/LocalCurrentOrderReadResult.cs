/*
 * Holds the outcome of reading one locally stored current order: whether it was available, missing
 * or stale, plus the snapshot and the ledger, allocation and stock facts that come with an
 * available read. The three factory methods build each kind. Missing and Stale leave the snapshot
 * null, give Empty arrays for the three required fact lists and set every fact state to Unknown.
 * Available takes the revision and migration flag from the snapshot itself. Init-only properties
 * outside the positional list are not set by any factory, so callers add them with an object
 * initializer or a with expression.
 */
using System.Collections.Immutable;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services
{
    /// <summary>
    /// Optional array parameters that are left out stay default ImmutableArray values rather than
    /// Empty, so check IsDefault before enumerating them or reading Length.
    /// </summary>
    internal sealed record LocalCurrentOrderReadResult(
        LocalCurrentOrderReadKind Kind,
        LocalCurrentOrderKey Key,
        LocalCurrentOrderSnapshot? Current,
        ImmutableArray<LocalCurrentOrderPaymentLedgerFact> PaymentLedger,
        ImmutableArray<LocalCurrentOrderRefundLedgerFact> RefundLedger,
        ImmutableArray<LocalCurrentOrderStockMovementReference> StockMovementReferences,
        LocalCurrentOrderFactState PaymentLedgerState,
        LocalCurrentOrderFactState RefundLedgerState,
        LocalCurrentOrderFactState StockMovementState,
        long? ObservedRevision,
        bool MigrationPending,
        string? Reason,
        ImmutableArray<LocalCurrentOrderPaymentItemAllocationFact> PaymentItemAllocations = default,
        ImmutableArray<LocalCurrentOrderRefundPaymentAllocationFact> RefundPaymentAllocations = default,
        ImmutableArray<LocalCurrentOrderItemReturnFact> ItemReturnFacts = default,
        long? LogicalCanonicalRevision = null,
        string? SourceKind = null,
        string? SourceGenerationId = null,
        string? SourceWatermark = null,
        ImmutableArray<LocalCurrentOrderOpaqueStockMovementFact> OpaqueStockMovements = default,
        HybridEdgeLocalOperationalOrderPredecessorV1? OperationalPredecessor = null,
        LocalCurrentOrderDisplayIdentity? DisplayIdentity = null,
        string? LocalOrderNumber = null)
    {
        /// <summary>
        /// These flags test only Kind. Results built by Missing or Stale carry a null Current, so
        /// check IsAvailable before reading the snapshot.
        /// </summary>
        internal bool IsAvailable => Kind == LocalCurrentOrderReadKind.Available;
        internal bool IsMissing => Kind == LocalCurrentOrderReadKind.Missing;
        internal bool IsStale => Kind == LocalCurrentOrderReadKind.Stale;

        /// <summary>
        /// No factory sets this, so it stays a default ImmutableArray until an initializer supplies
        /// pairs.
        /// </summary>
        internal ImmutableArray<(string SourceOperationId, string HistoricalOperationId)> VerifiedPaymentAliases { get; init; }
        internal string? LastAcceptedOperationId { get; init; }
        internal string? LastAcceptedResultSha256 { get; init; }
        internal HybridEdgeLocalDailyOrderNumberV1.DisplayDaily? LocalDaily { get; init; }

        /// <summary>
        /// Prefers LocalDaily and falls back to the Daily of DisplayIdentity, giving null when both
        /// are absent. For example, a result with LocalDaily unset and a DisplayIdentity present
        /// reports that identity's Daily.
        /// </summary>
        internal HybridEdgeLocalDailyOrderNumberV1.DisplayDaily? Daily =>
            LocalDaily ?? (DisplayIdentity is not { } identity ? null : identity.Daily);

        /// <summary>
        /// No factory sets this, so it keeps its type's default value unless an initializer assigns
        /// it.
        /// </summary>
        internal LocalCurrentOrderCloudDeliveryFactsV1 DeliveryFacts { get; init; }

        /// <summary>
        /// With no row found there is no revision to report, so ObservedRevision is null and
        /// MigrationPending is false; the reason may be omitted.
        /// </summary>
        internal static LocalCurrentOrderReadResult Missing(LocalCurrentOrderKey key, string? reason = null)
            => new(LocalCurrentOrderReadKind.Missing, key, null,
                ImmutableArray<LocalCurrentOrderPaymentLedgerFact>.Empty,
                ImmutableArray<LocalCurrentOrderRefundLedgerFact>.Empty,
                ImmutableArray<LocalCurrentOrderStockMovementReference>.Empty,
                LocalCurrentOrderFactState.Unknown, LocalCurrentOrderFactState.Unknown,
                LocalCurrentOrderFactState.Unknown, null, false, reason);

        /// <summary>
        /// Keeps the observed revision and migration flag so callers can tell what was seen, and
        /// requires a reason.
        /// </summary>
        internal static LocalCurrentOrderReadResult Stale(LocalCurrentOrderKey key, long? observedRevision, bool migrationPending, string reason)
            => new(LocalCurrentOrderReadKind.Stale, key, null,
                ImmutableArray<LocalCurrentOrderPaymentLedgerFact>.Empty,
                ImmutableArray<LocalCurrentOrderRefundLedgerFact>.Empty,
                ImmutableArray<LocalCurrentOrderStockMovementReference>.Empty,
                LocalCurrentOrderFactState.Unknown, LocalCurrentOrderFactState.Unknown,
                LocalCurrentOrderFactState.Unknown, observedRevision, migrationPending, reason);

        /// <summary>
        /// Reads Revision and MigrationPending from current, so current must not be null. It also
        /// means ObservedRevision and MigrationPending always match the snapshot. Reason is null
        /// for available reads.
        /// </summary>
        internal static LocalCurrentOrderReadResult Available(
            LocalCurrentOrderKey key, LocalCurrentOrderSnapshot current,
            ImmutableArray<LocalCurrentOrderPaymentLedgerFact> paymentLedger,
            ImmutableArray<LocalCurrentOrderRefundLedgerFact> refundLedger,
            ImmutableArray<LocalCurrentOrderStockMovementReference> stockRefs,
            LocalCurrentOrderFactState paymentState,
            LocalCurrentOrderFactState refundState,
            LocalCurrentOrderFactState stockState,
            ImmutableArray<LocalCurrentOrderPaymentItemAllocationFact> paymentItemAllocations = default,
            ImmutableArray<LocalCurrentOrderRefundPaymentAllocationFact> refundPaymentAllocations = default,
            ImmutableArray<LocalCurrentOrderItemReturnFact> itemReturnFacts = default,
            long? logicalCanonicalRevision = null,
            string? sourceKind = null,
            string? sourceGenerationId = null,
            string? sourceWatermark = null,
            ImmutableArray<LocalCurrentOrderOpaqueStockMovementFact> opaqueStockMovements = default,
            HybridEdgeLocalOperationalOrderPredecessorV1? operationalPredecessor = null,
            LocalCurrentOrderDisplayIdentity? displayIdentity = null,
            string? localOrderNumber = null)
            => new(LocalCurrentOrderReadKind.Available, key, current,
                paymentLedger, refundLedger, stockRefs,
                paymentState, refundState, stockState,
                current.Revision, current.MigrationPending, null,
                paymentItemAllocations, refundPaymentAllocations, itemReturnFacts,
                logicalCanonicalRevision, sourceKind, sourceGenerationId, sourceWatermark,
                opaqueStockMovements, operationalPredecessor, displayIdentity,
                localOrderNumber);
    }
}
