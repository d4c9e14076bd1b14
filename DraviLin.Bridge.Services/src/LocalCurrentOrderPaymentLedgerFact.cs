/*
 * Holds one payment entry for a local current order and derives its entry id, tendered amount and
 * captured amount from optional fields with fallbacks.
 */
using System.Collections.Immutable;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed record LocalCurrentOrderPaymentLedgerFact(
    string PaymentStableSyncId,
    string SourceOperationId,
    string PaymentTypeStableSyncId,
    decimal Amount,
    string CurrencyCode,
    string Status,
    DateTimeOffset OccurredAtUtc,
    string? TenderCategory = null,
    string? CollectionMode = null,
    string? IdempotencyKey = null,
    string? ResultSha256 = null,
    string SourceKind = "local-operation",
    string? HistoricalIdentity = null,
    LocalCurrentOrderPaymentLifecycle Lifecycle = LocalCurrentOrderPaymentLifecycle.Unknown,
    ImmutableArray<LocalCurrentOrderPaymentItemAllocationFact> ItemAllocations =
        default,
    decimal? TenderedAmount = null,
    decimal? CapturedAmount = null)
{
    internal string EntryId =>
        PaymentStableSyncId;
    /// <summary>
    /// Falls back to Amount when no separate tendered figure is set.
    /// </summary>
    internal decimal Tendered =>
        TenderedAmount ?? Amount;
    /// <summary>
    /// An explicit CapturedAmount wins; otherwise a Captured lifecycle with initialized allocations
    /// sums them (allocations of 4 and 6 give 10, an empty array gives 0). The IsDefault check
    /// keeps Sum off an uninitialized array; any other case yields null.
    /// </summary>
    internal decimal? Captured =>
        CapturedAmount ?? (
            Lifecycle == LocalCurrentOrderPaymentLifecycle.Captured &&
            !ItemAllocations.IsDefault
                ? ItemAllocations.Sum(value => value.AllocatedAmount)
                : null);
}
