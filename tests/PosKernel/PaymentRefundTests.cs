/*
 * Covers refunds of recorded payments and the rule that lets a cashier undo their own latest
 * payment. Refund tests build a command and a snapshot from the same ids, revisions and hashes,
 * then change one side to reach each branch. Undo tests vary the judging time, actor, payment key
 * and tender category around a fixed payment time.
 */
using System.Collections.Immutable;
using DraviLin.PosKernel;

namespace DraviLin.Tests.PosKernel;

public sealed class PaymentRefundKernelTests
{
    private const string Order = "1a2b3c4d-5e6f-4a7b-8c9d-0e1f2a3b4c5d";
    private const string Payment = "2b3c4d5e-6f7a-4b8c-9d0e-1f2a3b4c5d6e";
    private const string PaymentType = "3c4d5e6f-7a8b-4c9d-8e1f-2a3b4c5d6e7f";
    private const string Register = "4d5e6f7a-8b9c-4d0e-9f2a-3b4c5d6e7f8a";
    private const string Shift = "5e6f7a8b-9c0d-4e1f-8a3b-4c5d6e7f8a9b";
    private static readonly string Receipt = "hecv2_" + new string('b', 32);
    private static readonly string ResultSha = new('c', 64);
    private static readonly string Proof = new('d', 64);

    /// <summary>
    /// The cash register claim names the register and shift, versions 2 and 9, and an expected
    /// closing amount of 120.00, matching the snapshot's cash state field for field.
    /// </summary>
    private static PosPaymentRefundCommand Command(decimal amount) => new(
        KernelTestData.OperationId, "refund-1", Order, 7, Payment, 3, PaymentType, amount, "TRY",
        "Müşteri iade istedi", Receipt, ResultSha, Proof, KernelTestData.Now,
        new PosCashRegisterClaim(Register, Shift, 2, 9, 120.00m));

    /// <summary>
    /// Mirrors the command's ids, revisions, receipt and hashes; only the collection mode can be
    /// changed through the parameter.
    /// </summary>
    private static PosPaymentRefundSnapshot Snapshot(
        PosPaymentCollectionMode mode = PosPaymentCollectionMode.ManualExternalRecord) => new(
        Order, 7, Payment, 3, PaymentType, "TRY", Receipt, ResultSha, Proof, mode,
        50.00m, 10.00m, 40.00m, 0m, true,
        new PosPaymentRefundCashStateSnapshot(Register, Shift, 2, 9, 120.00m, "TRY", true));

    [Fact]
    public void RefundsCashAndTakesItOutOfTheDrawer()
    {
        // A 20.25 cash refund takes the drawer from 120.00 to 99.75 and the register from version
        // 9 to 10, and the order moves from 7 to 8.
        var result = PosPaymentRefundKernel.Evaluate(Command(20.25m), Snapshot());

        Assert.True(result.IsAccepted);
        Assert.Equal(8, result.ResultingOrderVersion);
        var cash = result.CashMovementIntent!;
        Assert.Equal(99.75m, cash.ResultingExpectedClosingAmount);
        Assert.Equal(10, cash.ResultingVersion);
        Assert.Equal("Outflow", cash.Direction);
    }

    [Fact]
    public void RefusesMoreThanRemainsAndDefersProviderPayments()
    {
        // 40.01 is refused as exceeding what remains, while 20.25 above passes. A
        // provider-integrated payment is not refunded locally and is sent to the cloud, and the
        // rejection still carries a command hash.
        var tooMuch = PosPaymentRefundKernel.Evaluate(Command(40.01m), Snapshot());
        var provider = PosPaymentRefundKernel.Evaluate(Command(5m),
            Snapshot(PosPaymentCollectionMode.ProviderIntegrated));

        Assert.Equal(PosPaymentRefundDisposition.Rejected, tooMuch.Disposition);
        Assert.Equal("payment_refund_amount_exceeds_remaining", tooMuch.ReasonCode);
        Assert.NotNull(tooMuch.CommandSha256);
        Assert.Equal(PosPaymentRefundDisposition.RequiresCloud, provider.Disposition);
    }

    [Fact]
    public void RefusesSnapshotThatDriftedFromTheCommand()
    {
        // Only the payment revision differs, 4 in the snapshot against 3 in the command, and that
        // alone is enough to reject with no cash movement.
        var drifted = PosPaymentRefundKernel.Evaluate(Command(5m), Snapshot() with { PaymentRevision = 4 });

        Assert.Equal("payment_refund_snapshot_drift", drifted.ReasonCode);
        Assert.Null(drifted.CashMovementIntent);
    }
}

public sealed class PaymentOwnUndoRuleTests
{
    private static readonly DateTimeOffset TakenAt = KernelTestData.Now;

    /// <summary>
    /// Payment p2 was taken by user-a at TakenAt and is numbered 2 after p1's 1 on the same bill,
    /// so by default it is the latest payment and the actor is its taker.
    /// </summary>
    private static PosPaymentOwnUndoFacts Facts(DateTimeOffset judgedAt, string actor = "user-a") => new(
        "p2", actor, "user-a", TakenAt, judgedAt, judgedAt, false,
        PosPaymentCollectionMode.ManualExternalRecord, PosPaymentTenderCategory.Cash,
        PosPaymentValueLedgerKind.None, "Nakit", false, false, false, false, false, true, false,
        [new PosPaymentOwnUndoBillPayment("p1", TakenAt.AddMinutes(-5), 1),
         new PosPaymentOwnUndoBillPayment("p2", TakenAt, 2)]);

    [Fact]
    public void TakerMayUndoLatestPlainPaymentWithinTheWindow()
    {
        // 119 seconds after the payment is still inside the window; 121 seconds, below, is past
        // it.
        Assert.True(PosPaymentOwnUndoRule.Evaluate(Facts(TakenAt.AddSeconds(119))).IsAllowed);
    }

    [Fact]
    public void RefusesOtherUserLateUndoEarlierPaymentAndExcludedTender()
    {
        // A judging time six seconds before the payment is refused as a clock problem, undoing p1
        // fails because p2 came later, and an integrated card tender is excluded, with a code that
        // starts with RefusalCodePrefix.
        var other = PosPaymentOwnUndoRule.Evaluate(Facts(TakenAt.AddSeconds(10), "user-b"));
        var late = PosPaymentOwnUndoRule.Evaluate(Facts(TakenAt.AddSeconds(121)));
        var clock = PosPaymentOwnUndoRule.Evaluate(Facts(TakenAt.AddSeconds(-6)));
        var earlier = PosPaymentOwnUndoRule.Evaluate(Facts(TakenAt.AddSeconds(10)) with { PaymentKey = "p1" });
        var card = PosPaymentOwnUndoRule.Evaluate(Facts(TakenAt.AddSeconds(10))
            with { Category = PosPaymentTenderCategory.CardIntegrated });

        Assert.Equal(PosPaymentOwnUndoRule.NotTakerCode, other.Code);
        Assert.Equal(PosPaymentOwnUndoRule.WindowPassedCode, late.Code);
        Assert.Equal(PosPaymentOwnUndoRule.ClockCode, clock.Code);
        Assert.Equal(PosPaymentOwnUndoRule.NotLatestCode, earlier.Code);
        Assert.Equal(PosPaymentOwnUndoRule.KindExcludedCode, card.Code);
        Assert.StartsWith(PosPaymentOwnUndoRule.RefusalCodePrefix, card.Code);
    }
}
