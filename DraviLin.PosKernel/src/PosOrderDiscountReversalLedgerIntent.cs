using System;

namespace DraviLin.PosKernel;

/// <summary>Ödeme ledger workflow yüzeyine indirim reversal yazımı için güvenli niyet.</summary>
public sealed record PosOrderDiscountLedgerIntent(
    string Action,
    string DiscountSourceOperationId,
    string ReversalSourceOperationId,
    decimal Amount,
    string DiscountType,
    decimal? PercentValue,
    string Reason,
    string? ReversalReason,
    string? UserId,
    DateTimeOffset OccurredAtUtc,
    string CommandSha256);

/// <summary>İndirim ve ödüm lineage kaydı; hassas içerik yok, yalnız idempotency anahtarları ve özet.</summary>
public sealed record PosOrderDiscountAuditIntent(
    string Action,
    string OrderStableSyncId,
    string DiscountSourceOperationId,
    decimal PreviousManualDiscountAmount,
    decimal ManualDiscountAmount,
    decimal CampaignDiscountAmount,
    decimal PreviousFinalAmount,
    decimal FinalAmount,
    decimal PreviousAmountDue,
    decimal AmountDue,
    string PreviousStatus,
    string Status,
    string? UserId,
    string? Reason,
    DateTimeOffset OccurredAtUtc);
