/*
 * Tests reversal of a whole captured cash payment using only facts held locally. Input assembles a
 * consistent picture: a paid version 5 order with one item, the payment and its allocation to that
 * item, a matching policy, an actor holding lease version 7, and source evidence whose ids,
 * revisions, receipts and hashes agree pairwise. Each refusal test changes one piece of that
 * picture.
 */
using System.Collections.Immutable;
using DraviLin.PosKernel;

namespace DraviLin.Tests.PosKernel;

public sealed class PaymentReversalLocalCurrentTests
{
    private const string Order = "1e2f3a4b-5c6d-4e7f-8a9b-0c1d2e3f4a5b";
    private const string Item = "2f3a4b5c-6d7e-4f8a-9b0c-1d2e3f4a5b6c";
    private const string Payment = "3a4b5c6d-7e8f-4a9b-8c1d-2e3f4a5b6c7d";
    private const string PaymentType = "4b5c6d7e-8f9a-4b0c-9d2e-3f4a5b6c7d8e";
    private const string Lease = "5c6d7e8f-9a0b-4c1d-8e3f-4a5b6c7d8e9f";
    private static readonly string Receipt = "hecv2_" + new string('e', 32);
    private static readonly string ResultSha = new('f', 64);

    /// <summary>
    /// affectsCashDrawer sets the policy's drawer flag, and no cash shift is supplied, so turning
    /// the flag on ends in a cash mismatch.
    /// </summary>
    private static PosPaymentReversalLocalCurrentInput Input(bool affectsCashDrawer = false)
    {
        // Uses the kernel's required engine, contract and snapshot versions with scope hash Sha
        // and role version 3, which the actor below repeats.
        var context = KernelTestData.Context(PosPaymentReversalKernel.RequiredEngineVersion,
            PosPaymentReversalKernel.RequiredContractVersion, PosPaymentReversalKernel.RequiredSnapshotVersion,
            userScopeSha256: KernelTestData.Sha, roleVersion: 3);
        var order = new PosOpenOrderSnapshot(KernelTestData.Sha, Order, 5, null, "TakeAway", "Paid", "TRY",
            100m, 0m, 0m, 100m, 100m, 0m, 0m, false, null!, false, true, false, false,
            [new PosOpenOrderItemSnapshot(Item, 1m, 1m, 100m, "Paid", "Delivered", true,
                SelectedOptions: ImmutableArray<PosOrderCreateSelectedOptionResult>.Empty, Version: 2)]);
        // The payment and source ids share one value, and the single allocation covers the full
        // 100 on quantity 1 of the one item.
        var payment = new PosPaymentLocalCurrentPaymentFact(Payment, Payment, PaymentType, 100m, "TRY", "Completed",
            KernelTestData.Now.AddMinutes(-1), "Cash", "ManualExternalRecord",
            SourceKind: PosPaymentLocalCurrentSourceKind.Historical, TenderedAmount: 100m, CapturedAmount: 100m,
            ItemAllocations: [new PosPaymentLocalCurrentPaymentItemAllocation("alloc-1", Item, 100m, 1m,
                KernelTestData.Now.AddMinutes(-1))],
            Lifecycle: LocalCurrentOrderPaymentLifecycle.Captured);
        // Reverses 100 TRY at order version 5 under lease version 7, the same values the order,
        // actor and evidence carry.
        return new PosPaymentReversalLocalCurrentInput(
            context,
            new PosPaymentReversalCommand(Order, 5, Payment, PaymentType, 100m, "TRY", "Yanlış ödeme", Lease, 7),
            order,
            new PosPaymentTypePolicySnapshot(KernelTestData.Sha, PaymentType, "Nakit", true, PosPaymentTenderCategory.Cash,
                PosPaymentCollectionMode.ManualExternalRecord, 0m, 1000m, true, false, 0m, 0m, false,
                affectsCashDrawer, false, ImmutableArray<string>.Empty),
            new PosPaymentReversalLocalCurrentActor(42, "node-1", "till-01", KernelTestData.UserId, Lease, 7, true, true,
                KernelTestData.Sha, 3),
            5, 5,
            [new PosPaymentLocalCurrentItemFact(Item, 2, 1m, 1m, 0m)],
            [payment],
            ImmutableArray<PosPaymentLocalCurrentRefundFact>.Empty,
            new PosPaymentReversalLocalCurrentSourceEvidence(Payment, Payment, 4, 4, Receipt, Receipt, ResultSha, ResultSha,
                100m, true),
            false, false, false);
    }

    [Fact]
    public void ReversesTheWholePaymentAndReopensTheOrder()
    {
        // Reversing all 100 reopens the order: version 5 to 6, Paid to Pending, amount paid 0 and
        // due 100, and the item's paid quantity falls to 0. With the drawer flag off, no cash
        // movement is produced.
        var result = PosPaymentReversalKernel.EvaluateLocalCurrent(Input());

        Assert.True(result.IsAccepted, result.KernelResult.RejectionCode);
        Assert.Equal(6, result.ResultingOrder!.Version);
        Assert.Equal("Pending", result.ResultingOrder.Status);
        Assert.Equal(0m, result.ResultingOrder.AmountPaid);
        Assert.Equal(100m, result.ResultingOrder.AmountDue);
        Assert.Equal(0m, Assert.Single(result.ResultingItemFacts).QuantityPaid);
        Assert.Equal(Payment, Assert.Single(result.KernelResult.ReversalIntents).PaymentSourceOperationId);
        Assert.Null(result.CashMovementIntent);
    }

    [Fact]
    public void RefusesDrawerTenderWithoutItsCashShift_AndARefundedPayment()
    {
        var drawer = PosPaymentReversalKernel.EvaluateLocalCurrent(Input(affectsCashDrawer: true));
        // A completed refund against the same payment blocks the reversal even though every other
        // fact still agrees.
        var refunded = PosPaymentReversalKernel.EvaluateLocalCurrent(Input() with
        {
            RefundFacts = [new PosPaymentLocalCurrentRefundFact("refund-1", KernelTestData.OperationId, Payment, 100m,
                "TRY", "Completed", KernelTestData.Now, RefundKind: PosPaymentLocalCurrentRefundKind.Payment)],
        });

        Assert.False(drawer.IsAccepted);
        Assert.Equal("local-reversal-cash-mismatch", drawer.KernelResult.RejectionCode);
        Assert.Equal("local-reversal-source-refunded", refunded.KernelResult.RejectionCode);
    }
}
