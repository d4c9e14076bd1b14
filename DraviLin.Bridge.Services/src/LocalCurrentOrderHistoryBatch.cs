using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

/// <summary>
/// One order's history as a source delivered it, at one logical revision: the snapshot and the
/// ledgers that AvailableFacts says it carries. A default ledger array means the source did not
/// carry that ledger; an empty one means it carried none.
/// </summary>
internal sealed record LocalCurrentOrderHistoryBatch(
    LocalCurrentOrderKey Key,
    long LogicalCanonicalRevision,
    string SourceKind,
    string SourceGenerationId,
    string SourceWatermark,
    string? SourcePayloadSha256,
    LocalCurrentOrderSnapshot? Snapshot,
    ImmutableArray<LocalCurrentOrderPaymentLedgerFact> PaymentLedger,
    ImmutableArray<LocalCurrentOrderRefundLedgerFact> RefundLedger,
    ImmutableArray<LocalCurrentOrderStockMovementReference> StockMovementReferences,
    LocalCurrentOrderHistoryFactSet AvailableFacts,
    LocalCurrentOrderHistoryFactSet MissingFacts,
    ImmutableArray<LocalCurrentOrderOpaqueStockMovementFact> OpaqueStockMovements,
    ImmutableArray<LocalCurrentOrderHistoricalRefundBinding> RefundOverlayBindings,
    LocalCurrentOrderDisplayIdentity? DisplayIdentity,
    ImmutableArray<LocalCurrentCanonicalPaymentAlias> CanonicalPaymentAliases,
    LocalCurrentOrderCloudHistorySidecarsV1? CloudSidecars);
