using System.Collections.Immutable;

namespace DraviLin.PosKernel;

// A payment can be taken back only by the person who took it, within a short
// window, until that bill has been changed, and free of the things a reversal
// cannot undo. Everything else stays behind the refund authority.
//
// Pure: this class reads no table, talks to no device, and owns no clock.
public static class PosPaymentOwnUndoRule
{
    /// <summary>
    /// Reason and the messages are user-facing Turkish text; the codes below are the stable
    /// identifiers to match on.
    /// </summary>
    public const string Reason = "Yanlışlıkla alınan ödeme (alan kişi geri aldı)";

    // The window is fixed at two minutes.
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(120);

    // ±5 s: the clock that stamped the payment and this one are not
    // guaranteed synced, and a reversal the taker made a moment after the
    // payment must not be refused for that.
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromSeconds(5);

    public const string RefusalCodePrefix = "local-reversal-own-undo-";

    public const string ReportDetail = "kendi ödemesini geri aldı";
    public const string AskRefunderStep = "İade Yap yetkisi olan birine söyleyin.";

    /// <summary>
    /// Every refusal code shares RefusalCodePrefix, e.g. "local-reversal-own-undo-clock", so
    /// callers can recognise this rule's refusals by prefix.
    /// </summary>
    public const string WindowPassedCode = RefusalCodePrefix + "window-passed";
    public const string NotTakerCode = RefusalCodePrefix + "not-taker";
    public const string NotLatestCode = RefusalCodePrefix + "not-latest";
    public const string KindExcludedCode = RefusalCodePrefix + "kind-excluded";
    public const string BillChangedCode = RefusalCodePrefix + "bill-changed";
    public const string ClockCode = RefusalCodePrefix + "clock";

    // A payment whose time was set elsewhere, under the branch's Bridge
    // arrangement, cannot be taken back from this device.
    public const string BridgePaymentCode = RefusalCodePrefix + "bridge-payment";

    public const string WindowPassedMessage = "Bu ödemeyi geri almak için İade Yap yetkisi gerekir; 2 dakikalık süre doldu.";
    public const string NotTakerMessage = "Bu ödemeyi başka biri aldı; geri almak için İade Yap yetkisi gerekir.";
    public const string NotLatestMessage = "Yalnız hesaba en son alınan ödeme geri alınabilir; bu ödemeden sonra başka bir ödeme alındı. Geri almak için İade Yap yetkisi gerekir.";
    public static string KindExcludedMessage(string methodLabel)
        => (string.IsNullOrWhiteSpace(methodLabel) ? "Bu yöntemle" : methodLabel.Trim() + " ile")
           + " alınan ödeme burada geri alınamaz; İade Yap yetkisi olan biri İade ile geri verebilir.";
    public const string BillChangedMessage = "Bu hesapta ödemeden sonra başka bir işlem yapıldı (iade, iptal, birleştirme ya da hesap kapandıktan sonra bir değişiklik); ödemeyi geri almak için İade Yap yetkisi gerekir.";
    public const string BridgePaymentMessage = "Bu ödeme şubenin Bridge düzeniyle kaydedildi; böyle bir ödeme şimdilik bu cihazdan geri alınamaz, ödeme geri alınmadı. İade Yap yetkisi olan birine söyleyin.";
    public const string ClockMessage = "Ödemenin saati ile bu işlemin saati uyuşmuyor; ödeme geri alınmadı. Birkaç saniye sonra yeniden deneyin; olmazsa İade Yap yetkisi olan birine söyleyin.";

    // A payment on a bill tied to a customer is not a bare tender: the
    // customer's account has moved, and removing only the payment row would
    // leave that fact standing.
    public const string CustomerBillMessage = "Müşteriye bağlı hesapta ödeme burada geri alınamaz; İade Yap yetkisi olan biri geri alabilir.";

    // A courier collection: the courier holds the cash, so a local takeback
    // would mark money in the till while no till holds it.
    public const string CourierCollectionMessage = "Kurye tahsilatı burada geri alınamaz; İade Yap yetkisi olan biri geri alabilir.";

    // A plain tender that issued change goes to refund authority, which can
    // return the change alongside the payment.
    public const string ChangeIssueMessage = "Bu ödemenin alınan tutarı ile para üstü kaydı uyuşmuyor; geri almak için İade Yap yetkisi gerekir.";

    // The refusal names the reason the payment is not a plain manual tender.
    private static string KindExcludedMessage(PosPaymentOwnUndoFacts facts)
    {
        // Customer ledger is checked before courier collection, so a payment that is both gets the
        // customer-bill message.
        if (facts.HasCustomerLedger)
        {
            return CustomerBillMessage;
        }

        if (facts.IsCourierCollection)
        {
            return CourierCollectionMessage;
        }

        // Reaching a plain tender kind here means the exclusion came from HasChangeIssue, the only
        // remaining condition IsPlainManualTender adds.
        return IsPlainTenderKind(facts)
            ? ChangeIssueMessage
            : KindExcludedMessage(facts.PaymentMethodLabel);
    }

    // Everything that must be true for the taker to undo his own payment.
    // The caller fills the full facts shape so this stays one place holding the
    // contract rather than several call sites holding weaker subsets of it.
    public static PosPaymentOwnUndoVerdict Evaluate(PosPaymentOwnUndoFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        // Taker identity is compared trimmed and case-insensitively; a blank actor or taker always
        // refuses as not-taker rather than matching two blanks.
        if (string.IsNullOrWhiteSpace(facts.ActorUserId)
            || string.IsNullOrWhiteSpace(facts.PaymentTakerUserId)
            || !string.Equals(facts.ActorUserId.Trim(), facts.PaymentTakerUserId.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return PosPaymentOwnUndoVerdict.Refuse(NotTakerCode, NotTakerMessage);
        }

        // Checked before any time comparison, because such a payment's stamp cannot be judged
        // against this device's clock.
        if (facts.PaymentTimeSetElsewhere)
        {
            return PosPaymentOwnUndoVerdict.Refuse(BridgePaymentCode, BridgePaymentMessage);
        }

        // Clock check comes before the window check: a stamp more than 5 s before the payment time
        // means clocks disagree; a stamp up to 5 s early is accepted and counts as within the
        // window.
        if (facts.UndoStampUtc < facts.PaymentTakenAtUtc - ClockTolerance
            || facts.JudgedAtUtc < facts.PaymentTakenAtUtc - ClockTolerance)
        {
            return PosPaymentOwnUndoVerdict.Refuse(ClockCode, ClockMessage);
        }

        // Both the undo stamp and the judging time must fall within 120 s of the payment; e.g.
        // taken 12:00:00, judged 12:02:01 is refused even if stamped 12:01:59.
        if (facts.JudgedAtUtc - facts.PaymentTakenAtUtc > Window
            || facts.UndoStampUtc - facts.PaymentTakenAtUtc > Window)
        {
            return PosPaymentOwnUndoVerdict.Refuse(WindowPassedCode, WindowPassedMessage);
        }

        // Kind is judged before bill history so a non-plain payment gets the kind-specific message
        // regardless of later changes.
        if (!IsPlainManualTender(facts))
        {
            return PosPaymentOwnUndoVerdict.Refuse(KindExcludedCode, KindExcludedMessage(facts));
        }

        // A payment that was partly returned, or a bill that was refunded, has
        // been changed after it.
        if (facts.PaymentHasReturns || facts.BillHasRefund)
        {
            return PosPaymentOwnUndoVerdict.Refuse(BillChangedCode, BillChangedMessage);
        }

        // Only the latest payment on the bill may be taken back. The check
        // reads the whole bill history, so a later payment that was itself taken
        // back still counts — the bill was changed after this payment.
        if (!IsLatestActivePayment(facts.PaymentKey, facts.ActiveBillPayments))
        {
            return PosPaymentOwnUndoVerdict.Refuse(NotLatestCode, NotLatestMessage);
        }

        // A bill that is no longer open may still be undone when this payment
        // closed it and nothing changed since; any other change goes to refund
        // authority.
        if (!facts.BillIsOpen && !facts.BillClosedByThisPaymentUnchanged)
        {
            return PosPaymentOwnUndoVerdict.Refuse(BillChangedCode, BillChangedMessage);
        }

        return PosPaymentOwnUndoVerdict.Allowed;
    }

    // A plain manual tender: a plain tender kind, and nothing else in the
    // payment's own chain moved — no customer balance, no courier ledger, no
    // change to give back.
    private static bool IsPlainManualTender(PosPaymentOwnUndoFacts facts)
        => IsPlainTenderKind(facts)
           && !facts.IsCourierCollection
           && !facts.HasCustomerLedger
           && !facts.HasChangeIssue;

    // A manually recorded tender outside the excluded categories that moves
    // no value ledger.
    private static bool IsPlainTenderKind(PosPaymentOwnUndoFacts facts)
        => facts.CollectionMode == PosPaymentCollectionMode.ManualExternalRecord
           && facts.Category is not (PosPaymentTenderCategory.CardIntegrated
               or PosPaymentTenderCategory.CustomerAccount
               or PosPaymentTenderCategory.OnlinePlatform
               or PosPaymentTenderCategory.Complimentary)
           && facts.ValueLedger == PosPaymentValueLedgerKind.None;

    // The active payment with the greatest (TakenAtUtc, Sequence) must be this
    // one, and this payment must appear on the bill exactly once.
    private static bool IsLatestActivePayment(
        string paymentKey,
        ImmutableArray<PosPaymentOwnUndoBillPayment> payments)
    {
        // An empty or default bill list, or a blank key, refuses as not-latest.
        if (string.IsNullOrWhiteSpace(paymentKey) || payments.IsDefaultOrEmpty)
        {
            return false;
        }

        PosPaymentOwnUndoBillPayment? latest = null;
        foreach (var payment in payments)
        {
            // Strictly greater on both keys, so with equal time and sequence the first one listed
            // stays latest.
            if (latest is null
                || payment.TakenAtUtc > latest.TakenAtUtc
                || (payment.TakenAtUtc == latest.TakenAtUtc && payment.Sequence > latest.Sequence))
            {
                latest = payment;
            }
        }

        // A key appearing twice is refused even when it is the latest, so duplicated rows cannot
        // be undone locally.
        return latest is not null
            && string.Equals(latest.PaymentKey, paymentKey, StringComparison.Ordinal)
            && payments.Count(payment => string.Equals(payment.PaymentKey, paymentKey, StringComparison.Ordinal)) == 1;
    }
}

// One payment on the bill being judged. Sequence tie-breaks payments taken at
// the same moment deterministically.
public sealed record PosPaymentOwnUndoBillPayment(
    string PaymentKey,
    DateTimeOffset TakenAtUtc,
    long Sequence);
