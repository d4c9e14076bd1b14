using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// Everything PosPaymentOwnUndoRule judges for one payment: who took it and who undoes it, the
/// payment time, the undo stamp and the judging time, the tender's kind, what moved with it, and
/// the bill's state and full payment history.
/// </summary>
public sealed record PosPaymentOwnUndoFacts(
    string PaymentKey,
    string ActorUserId,
    string PaymentTakerUserId,
    DateTimeOffset PaymentTakenAtUtc,
    DateTimeOffset UndoStampUtc,
    DateTimeOffset JudgedAtUtc,
    bool PaymentTimeSetElsewhere,
    PosPaymentCollectionMode CollectionMode,
    PosPaymentTenderCategory Category,
    PosPaymentValueLedgerKind ValueLedger,
    string PaymentMethodLabel,
    bool IsCourierCollection,
    bool HasCustomerLedger,
    bool HasChangeIssue,
    bool PaymentHasReturns,
    bool BillHasRefund,
    bool BillIsOpen,
    bool BillClosedByThisPaymentUnchanged,
    ImmutableArray<PosPaymentOwnUndoBillPayment> ActiveBillPayments);
