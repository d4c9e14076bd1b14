/*
 * Immutable records carry a request to set quantities on order items and a snapshot of an open
 * order with authority flags, discount and commission history flags, stock reversal proofs and
 * optional campaign repricing data.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public sealed record PosOrderItemQuantityCommand(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    ImmutableArray<PosOrderItemQuantityLineCommand> Items
);

public sealed record PosOrderItemQuantityLineCommand(string OrderItemStableSyncId, decimal Quantity);

public sealed record PosOrderItemQuantityAuthoritySnapshot(bool CanCreateNewOrder, bool CanCancelOrder);

public sealed record PosOrderItemQuantitySnapshot(
    string SnapshotHash,
    PosOpenOrderSnapshot Order,
    PosOrderItemQuantityAuthoritySnapshot Authority,
    bool HasDiscountHistory,
    bool HasCommissionHistory,
    ImmutableArray<PosStockReversalProofSnapshot> StockReversalProofs
)
{
    /// <summary>
    /// Omitted from written JSON when null, so a snapshot without campaign repricing serializes
    /// without this key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PosOrderItemQuantityCampaignRepricingSnapshot? CampaignRepricing { get; init; }

    /// <summary>
    /// Omitted from written JSON when false, the bool default.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AcceptsCollectedPayments { get; init; }
}

public sealed record PosOrderItemQuantityCampaignRepricingSnapshot(
    PosCatalogSnapshot Catalog,
    PosOrderCampaignLedgerSnapshot Ledger
);

/// <summary>
/// Pairs a campaign's previous discount amount with its materialization, identified by campaign and
/// source operation ids.
/// </summary>
public sealed record PosOrderItemQuantityCampaignRepricingEntry(
    string CampaignStableSyncId,
    string SourceOperationId,
    decimal PreviousDiscountAmount,
    PosOrderCampaignMaterialization Materialization
);
