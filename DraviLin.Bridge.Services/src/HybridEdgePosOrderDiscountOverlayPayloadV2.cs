using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Canonical order_discount overlay body payload. Order versions are long
/// and monetary fields are decimal.
/// </summary>
internal sealed record HybridEdgePosOrderDiscountOverlayPayloadV2(
    int Version,
    string OperationId,
    string CommandType,
    string OrderStableSyncId,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    decimal ManualDiscountAmount,
    decimal CampaignDiscountAmount,
    decimal TotalDiscountAmount,
    decimal TaxAmount,
    decimal FinalAmount,
    decimal TenderPaidTotal,
    decimal AmountDue,
    decimal ChangeAmount,
    string Status,
    string CommandSha256,
    string ResultSha256,
    ImmutableArray<HybridEdgePosOrderDiscountOverlayLedgerV2> Ledger);
