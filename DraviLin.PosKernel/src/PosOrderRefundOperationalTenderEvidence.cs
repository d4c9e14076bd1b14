/*
 * Holds one payment's tender state for a refund in a positional record; captured, returned and
 * remaining amounts are supplied by the caller, not computed here.
 */
namespace DraviLin.PosKernel;

/// <summary>
/// Equality is by value, so two instances with matching fields compare equal.
/// </summary>
public sealed record PosOrderRefundOperationalTenderEvidence(
    string PaymentSourceOperationId,
    long PaymentRevision,
    string PaymentTypeStableSyncId,
    decimal PaymentAmount,
    string CurrencyCode,
    int CollectionMode,
    bool AffectsCashDrawer,
    string Status,
    bool IsCollectingTender,
    bool IsReversed,
    bool IsLedgerTruthVerified,
    bool HasProviderLedger,
    bool RequiresGiftCardLedger,
    decimal CapturedAmount,
    decimal AlreadyReturnedAmount,
    decimal RemainingReturnCapacity,
    decimal LedgerTotalCaptured,
    decimal LedgerTotalReturned);
