/*
 * Bundles what a local-current payment-create command needs, namely the order snapshot,
 * payment-type policy, actor, revisions and the item, payment and refund facts, into one record,
 * and derives collected totals from those facts on read.
 */
using System.Collections.Immutable;
using System.Linq;

namespace DraviLin.PosKernel;

public sealed record PosPaymentCreateLocalCurrentInput(
    PosPaymentCreateLocalCurrentCommandKind CommandKind,
    PosKernelExecutionContext Context,
    PosPaymentCreateCommand Command,
    PosOpenOrderSnapshot Order,
    PosPaymentTypePolicySnapshot PaymentType,
    PosPaymentLocalCurrentActor Actor,
    long ExpectedCurrentRevision,
    long CurrentRevision,
    ImmutableArray<PosPaymentLocalCurrentItemFact> ItemFacts,
    ImmutableArray<PosPaymentLocalCurrentPaymentFact> PaymentFacts,
    ImmutableArray<PosPaymentLocalCurrentRefundFact> RefundFacts,
    string OrderRevenueCenterStableSyncId,
    string CustomerStableSyncId,
    bool HasCustomerOrOpenAccountLedgerHistory,
    bool IsCourierCollection,
    bool HasUnsupportedPaymentHistory,
    bool RequiresReceiptSideEffect,
    PosPaymentLocalCurrentCashState? CashState = null,
    bool HasQualifiedItemReturnCollection = false)
{
    /// <summary>
    /// Each total is recomputed on every read. A default (uninitialized) fact array yields null,
    /// while an empty one sums to 0.
    /// </summary>
    public decimal? GrossCollectedAmount => PaymentFacts.IsDefault ? null : PaymentFacts.Sum(fact => fact.GrossAmount);
    /// <summary>
    /// Tendered and captured totals become null if any single fact lacks that amount, rather than
    /// summing the known ones: amounts 10 and null give null, not 10.
    /// </summary>
    public decimal? TenderedCollectedAmount => PaymentFacts.IsDefault || PaymentFacts.Any(fact => fact.TenderedAmount is null) ? null : PaymentFacts.Sum(fact => fact.TenderedAmount!.Value);
    public decimal? CapturedCollectedAmount => PaymentFacts.IsDefault || PaymentFacts.Any(fact => fact.CapturedAmount is null) ? null : PaymentFacts.Sum(fact => fact.CapturedAmount!.Value);
    public decimal? RefundAmount => RefundFacts.IsDefault ? null : RefundFacts.Sum(fact => fact.RefundAmount);
    /// <summary>
    /// Lifted subtraction gives null if either side is null: captured 50 + 30 with refunds of 20
    /// gives 60, but a default RefundFacts gives null. Decimal sums that overflow throw
    /// OverflowException.
    /// </summary>
    public decimal? NetCollectedAmount => CapturedCollectedAmount - RefundAmount;
}
