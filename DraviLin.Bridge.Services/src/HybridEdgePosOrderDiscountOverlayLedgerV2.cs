namespace DraviLin.Bridge.Services;

/// <summary>
/// Canonical Edge v2 overlay mutation ledger. Monetary amounts are decimal;
/// PercentValue is decimal?.
/// </summary>
internal sealed record HybridEdgePosOrderDiscountOverlayLedgerV2(
    string Action,
    string DiscountSourceOperationId,
    string ReversalSourceOperationId,
    decimal Amount,
    string DiscountType,
    decimal? PercentValue,
    string Reason,
    string ReversalReason,
    string UserId,
    DateTimeOffset OccurredAtUtc,
    string CommandSha256);
