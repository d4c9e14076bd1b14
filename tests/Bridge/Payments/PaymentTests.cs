/*
 * Runs the local node's payment commands end to end. Each test starts a paired node and leases a
 * terminal, marks the subscription paid, serves the payment bundles and seeds one verified unpaid
 * order at version 1. Commands are posted as canonical operational envelopes built by
 * PaymentCloud. Results are checked both in the command answer and by reading the order's payments
 * back. Reversals and refunds are built from the row read back: they name its receipt as a
 * dependency and expect the order version the payment produced.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Payments;

/// <summary>
/// A terminal takes a card payment on an order through the local-node API, reverses or refunds
/// it, and the rules the local payment rests on: the permission, the amount due, the repeated
/// command, the signed evidence a refund intent needs.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class PaymentTests
{
    /// <summary>
    /// This is two units of the test product, matching the seeded order's one line of quantity 2.
    /// </summary>
    private const decimal OrderTotal = 2 * PosBundlePayloads.ProductPrice;

    [Fact]
    public async Task ACardPaymentPaysTheOrder_AndThePaymentIsReadBack()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await ReadyTerminalAsync(node);
        var (orderId, version) = await OpenOrderAsync(node);

        // The card payment is for exactly the order total, so the answer must show nothing left
        // due.
        var (status, body) = await PaymentCloud.PostAsync(node, terminal, PaymentCloud.Envelope(
            node, terminal, "payment.manual-created", orderId, version, PaymentCloud.CardPayment(orderId, version, OrderTotal)));

        Assert.Equal(HttpStatusCode.Accepted, status);
        Assert.True(body.GetProperty("accepted").GetBoolean());
        Assert.Equal(0m, body.GetProperty("result").GetProperty("amountDue").GetDecimal());
        var payment = Assert.Single(await ReadPaymentsAsync(node, terminal, orderId));
        Assert.Equal(OrderTotal, payment.GetProperty("amount").GetDecimal());
        // The row read back names the command's receipt as its original, which ties the stored
        // payment to this answer.
        Assert.Equal(body.GetProperty("receiptId").GetString(), payment.GetProperty("originalPaymentReceiptId").GetString());
    }

    [Fact]
    public async Task AReversedPaymentLeavesTheOrderDueAgain()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await ReadyTerminalAsync(node);
        var (orderId, version) = await OpenOrderAsync(node);
        var paid = await PaymentCloud.PostAsync(node, terminal, PaymentCloud.Envelope(
            node, terminal, "payment.manual-created", orderId, version, PaymentCloud.CardPayment(orderId, version, OrderTotal)));
        var payment = Assert.Single(await ReadPaymentsAsync(node, terminal, orderId));
        // The terminal first asks whether this node may return the payment now.
        var authority = await node.SendAsync(HttpMethod.Post, "/local-node/hybrid-edge/payments/return-authority-context",
            terminal, new { commandType = "payment.reversed", affectsCashDrawer = false });

        // The reversal expects the order version the payment produced, not the seeded version 1,
        // because paying advanced the order.
        var (status, body) = await PaymentCloud.PostAsync(node, terminal, Reversal(
            node, terminal, orderId, paid.Body.GetProperty("result").GetProperty("resultingOrderVersion").GetInt64(), payment));

        // The authority body is passed as the message so a failure shows why the node was not
        // ready.
        Assert.True(authority.Body.GetProperty("ready").GetBoolean(), authority.Body.ToString());
        Assert.True(status == HttpStatusCode.Accepted, body.ToString());
        // After the reversal the full total is due again, and the same single row is now marked
        // reversed.
        Assert.Equal(OrderTotal, body.GetProperty("result").GetProperty("amountDue").GetDecimal());
        var reversed = Assert.Single(await ReadPaymentsAsync(node, terminal, orderId));
        Assert.True(reversed.GetProperty("isReversed").GetBoolean());
        // A whole reversal uses up all of the payment's return capacity.
        Assert.Equal(0m, reversed.GetProperty("remainingReturnCapacity").GetDecimal());
    }

    [Fact]
    public async Task PartOfACardPaymentIsRefundedLocallyOnlyUnderSimpleTrust_AndItsReturnCapacityShrinks()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await ReadyTerminalAsync(node);
        var (orderId, version) = await OpenOrderAsync(node);
        var paid = await PaymentCloud.PostAsync(node, terminal, PaymentCloud.Envelope(
            node, terminal, "payment.manual-created", orderId, version, PaymentCloud.CardPayment(orderId, version, OrderTotal)));
        var payment = Assert.Single(await ReadPaymentsAsync(node, terminal, orderId));
        // The refund is stated against the order version after payment, read from the payment's
        // answer.
        var paidVersion = paid.Body.GetProperty("result").GetProperty("resultingOrderVersion").GetInt64();
        var sourceOperationId = payment.GetProperty("sourceOperationId").GetString()!;
        var receiptId = payment.GetProperty("originalPaymentReceiptId").GetString()!;
        var resultSha256 = payment.GetProperty("originalPaymentResultSha256").GetString()!;
        // The last argument, 50, is the amount the read-back later shows as refunded. The payload
        // names the same writer proof that every envelope carries as its authority.
        var refund = new HybridEdgePosPaymentRefundPayloadV1(
            false, 0m, PaymentCloud.WriterProofSha256, null, OrderTotal, 0m, "TRY", paidVersion,
            payment.GetProperty("expectedPaymentRevision").GetInt64(), orderId, receiptId, resultSha256, sourceOperationId,
            PaymentCloud.CardTypeId, "Müşteri iadesi", OrderTotal, 50m);
        // A refund's operation id is derived from its idempotency key.
        var key = "refund-" + Guid.NewGuid().ToString("N");
        // The Guid is built from the first 16 bytes of the SHA-256 of the key's UTF-8 bytes, so
        // the envelope's operation id and idempotency key agree.
        var operationId = new Guid(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)).AsSpan(0, 16));

        // The refund payload goes through its canonical form into the envelope, and the original
        // payment's receipt is its one dependency.
        var command = PaymentCloud.Envelope(
            node, terminal, "payment.refunded", orderId, paidVersion,
            JsonDocument.Parse(refund.CreateCanonicalPayload()).RootElement.Clone(), operationId.ToString("D"), key,
            new HybridEdgeOperationalDependencyReceipt(sourceOperationId, receiptId, resultSha256));

        // Without simple trust the node keeps no cash book of its own: the refund is the cloud's.
        var online = await PaymentCloud.PostAsync(node, terminal, command);
        // The same command string is posted again after simple trust is applied to the running
        // host, using evidence captured from the host's current configuration.
        var configuration = node.Host.Configuration;
        Assert.True(configuration.TryApplySimpleTrust(
            BridgeDeviceSessionEvidence.Capture(configuration.GetConfiguration()), simpleTrust: true));
        var (status, body) = await PaymentCloud.PostAsync(node, terminal, command);

        // Before simple trust the node answers 422, with a reason naming the online requirement.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, online.Status);
        Assert.Equal("edge_pos_payment_refund_kernel_requires_online", online.Body.GetProperty("reason").GetString());
        Assert.True(status == HttpStatusCode.Accepted, body.ToString());
        var refunded = Assert.Single(await ReadPaymentsAsync(node, terminal, orderId));
        Assert.Equal(50m, refunded.GetProperty("refundedAmount").GetDecimal());
        // Refunding 50 shrinks the capacity from OrderTotal by exactly 50.
        Assert.Equal(OrderTotal - 50m, refunded.GetProperty("remainingReturnCapacity").GetDecimal());
    }

    [Fact]
    public async Task CashTenderedAboveTheAmountDueGivesChange_AndTheDrawerExpectsOnlyTheAmountDue()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await ReadyTerminalAsync(node);
        // Simple trust is applied first so the node keeps its own cash book and can open a shift
        // here.
        var configuration = node.Host.Configuration;
        Assert.True(configuration.TryApplySimpleTrust(
            BridgeDeviceSessionEvidence.Capture(configuration.GetConfiguration()), simpleTrust: true));
        // The shift opens with 100 in the drawer.
        var opened = await node.SendAsync(HttpMethod.Post, "/local-node/cash/shift/open", terminal,
            new { operationId = Guid.NewGuid().ToString("D"), openingAmount = 100m });
        Assert.True(opened.Status == HttpStatusCode.OK, opened.Body.ToString());
        var (orderId, version) = await OpenOrderAsync(node);
        // The cash context supplies the shift and register ids, versions and expected closing
        // amount that CashPayment copies into its cash claim.
        var cash = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/payments/cash-context?localCurrent=true", terminal);
        Assert.True(cash.Status == HttpStatusCode.OK, cash.Body.ToString());

        // The test tenders 200 in cash against the order total.
        var (status, body) = await PaymentCloud.PostAsync(node, terminal, PaymentCloud.Envelope(
            node, terminal, "payment.cash-created", orderId, version, PaymentCloud.CashPayment(orderId, version, 200m, cash.Body)));

        Assert.True(status == HttpStatusCode.Accepted, body.ToString());
        // 200 tendered less 30 in change means OrderTotal is 170, so the product price is 85.
        Assert.Equal(30m, body.GetProperty("result").GetProperty("changeAmount").GetDecimal());
        var drawer = await node.SendAsync(HttpMethod.Get, "/local-node/cash/state", terminal);
        // The drawer grows by the amount due, not by the 200 tendered: 100 + 170 = 270 expected at
        // closing.
        Assert.Equal(100m + OrderTotal, drawer.Body.GetProperty("openShift").GetProperty("expectedClosingAmount").GetDecimal());
    }

    [Fact]
    public async Task ARepeatedPaymentCommandAnswersItsFirstReceipt_AndPaysOnce()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await ReadyTerminalAsync(node);
        var (orderId, version) = await OpenOrderAsync(node);
        // One envelope string is posted twice, so both posts carry the same operation id and
        // idempotency key.
        var envelope = PaymentCloud.Envelope(
            node, terminal, "payment.manual-created", orderId, version, PaymentCloud.CardPayment(orderId, version, 100m));

        var first = await PaymentCloud.PostAsync(node, terminal, envelope);
        // The second post must be answered from the first result instead of paying again.
        var again = await PaymentCloud.PostAsync(node, terminal, envelope);

        Assert.Equal(HttpStatusCode.Accepted, first.Status);
        Assert.Equal(HttpStatusCode.Accepted, again.Status);
        Assert.Equal(first.Body.GetProperty("receiptId").GetString(), again.Body.GetProperty("receiptId").GetString());
        Assert.Equal(first.Body.GetProperty("resultSha256").GetString(), again.Body.GetProperty("resultSha256").GetString());
        // Exactly one payment row shows that only one payment was written.
        Assert.Single(await ReadPaymentsAsync(node, terminal, orderId));
    }

    [Fact]
    public async Task ACardPaymentAboveTheAmountDueIsRefusedWithNothingWritten()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await ReadyTerminalAsync(node);
        var (orderId, version) = await OpenOrderAsync(node);

        // The test offers a card payment 10 above the total.
        var (status, body) = await PaymentCloud.PostAsync(node, terminal, PaymentCloud.Envelope(
            node, terminal, "payment.manual-created", orderId, version, PaymentCloud.CardPayment(orderId, version, OrderTotal + 10m)));

        // Only cash may be tendered above what is due (the drawer gives change).
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Equal("over-tender-requires-cash-drawer", body.GetProperty("reason").GetString());
        // An empty read-back shows the refusal wrote no payment.
        Assert.Empty(await ReadPaymentsAsync(node, terminal, orderId));
    }

    [Fact]
    public async Task ATerminalWhoseUserMayNotTakePaymentsIsRefusedBeforeAnythingIsRead()
    {
        await using var node = await PairedLocalNode.StartAsync();
        // The lease gets only CanViewDelivery, a permission set the node refuses for payments, as
        // asserted below.
        var waiter = await ReadyTerminalAsync(node, "CanViewDelivery");
        // The order id is fresh and never seeded, so the refusal cannot come from an order lookup.
        var orderId = Guid.NewGuid().ToString("D");

        var (status, body) = await PaymentCloud.PostAsync(node, waiter, PaymentCloud.Envelope(
            node, waiter, "payment.manual-created", orderId, 1, PaymentCloud.CardPayment(orderId, 1, OrderTotal)));

        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Equal("local-current-payment-actor-unauthorized", body.GetProperty("reason").GetString());
        // The answer marks the command as known not committed, so the terminal can treat it as not
        // applied.
        Assert.True(body.GetProperty("knownNotCommitted").GetBoolean());
    }

    [Fact]
    public async Task RefundIntentsAreComposedOnlyFromSignedLocalEvidence()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await ReadyTerminalAsync(node);
        // This order is never seeded, so the node holds no signed evidence for it.
        var orderId = Guid.NewGuid().ToString("D");

        // No signed reversal targets are held for this payment: only the cloud can decide.
        var payment = await node.SendAsync(HttpMethod.Post, "/local-node/hybrid-edge/refund-intents/payment", terminal, new
        {
            authorizationProofSha256 = new string('0', 64), expectedOrderVersion = 1, orderStableSyncId = orderId,
            paymentId = 1, paymentSourceOperationId = Guid.NewGuid().ToString("D"), reason = "Iade", requestedAmount = 5m,
        });
        // This is a preview of a whole-order refund intent for the same unknown order.
        var preview = await node.SendAsync(HttpMethod.Post, "/local-node/hybrid-edge/refund-intents/order/preview", terminal,
            new { expectedOrderVersion = 1, orderStableSyncId = orderId });
        // A JSON array in place of an object is the malformed body, and the node rejects it with
        // 400.
        var malformed = await node.SendAsync(HttpMethod.Post, "/local-node/hybrid-edge/refund-intents/order", terminal, "[]");
        // No terminal is passed, so the request carries no lease token and must be refused as
        // unauthorized.
        var unleased = await node.SendAsync(HttpMethod.Post, "/local-node/hybrid-edge/refund-intents/order/preview", null,
            new { expectedOrderVersion = 1, orderStableSyncId = orderId });

        Assert.Equal(HttpStatusCode.ServiceUnavailable, payment.Status);
        Assert.Equal("local-source-authority-unavailable", payment.Body.GetProperty("reason").GetString());
        // refundIntent is present in the refusal but holds null.
        Assert.Equal(JsonValueKind.Null, payment.Body.GetProperty("refundIntent").ValueKind);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, preview.Status);
        Assert.False(preview.Body.GetProperty("ready").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, malformed.Status);
        Assert.Equal(HttpStatusCode.Unauthorized, unleased.Status);
    }

    /// <summary>
    /// Leases a terminal with the given permissions, sets the subscription standing to paid, and
    /// serves the bootstrap, payment policy and open-orders bundles for that terminal's user.
    /// </summary>
    internal static async Task<LocalNodeTerminal> ReadyTerminalAsync(PairedLocalNode node, params string[] permissions)
    {
        var terminal = await node.LeaseAsync(permissions: permissions);
        // Sets the paid standing through a test hook before any command is posted.
        node.Services.GetRequiredService<BridgeSubscriptionStanding>().SetPaidForTest();
        PaymentCloud.ServePaymentBundles(node, terminal);
        return terminal;
    }

    /// <summary>
    /// An unpaid takeaway order of two of the test product that the node holds as verified, as
    /// its operational order read seeds an order it learned from the cloud; version 1.
    /// </summary>
    internal static async Task<(string OrderId, long Version)> OpenOrderAsync(PairedLocalNode node)
    {
        var orderId = Guid.NewGuid().ToString("D");
        // 15.45 is the 10% tax contained in 170 (170 × 10 / 110 ≈ 15.45), matching the item's
        // TaxPercentage.
        var snapshot = new PosOpenOrderSnapshot(
            new string('c', 64), orderId, 1, null, "TakeAway", "Pending", "TRY", OrderTotal, 0m, 15.45m, OrderTotal, 0m,
            OrderTotal, 0m, false, "None", false, false, false, false,
            [new PosOpenOrderItemSnapshot(
                Guid.NewGuid().ToString("D"), 2m, 0m, OrderTotal, "Pending", "Pending", true, PosBundlePayloads.ProductId,
                "Adana kebap", SelectedOptions: [], UnitPrice: PosBundlePayloads.ProductPrice, TaxPercentage: 10m)]);
        // The store must accept the seed, and the test stops here if it returns false.
        Assert.True(await node.Services.GetRequiredService<ILocalCurrentOrderStore>().SeedVerifiedUnpaidOperationalOrderAsync(
            PairedLocalNode.BusinessId,
            node.NodeId,
            new HybridEdgeLocalOperationalOrderView(
                orderId, null, 1, snapshot, new HybridEdgeLocalOperationalOrderNoteSnapshot("", orderId, 1), null, false),
            CancellationToken.None));
        // Version 1 matches the version given in both the order view and its note snapshot.
        return (orderId, 1);
    }

    /// <summary>The reversal of a whole payment, built from the payment as the node reads it back.</summary>
    private static string Reversal(PairedLocalNode node, LocalNodeTerminal terminal, string orderId, long orderVersion, JsonElement payment)
    {
        var sourceOperationId = payment.GetProperty("sourceOperationId").GetString()!;
        var receiptId = payment.GetProperty("originalPaymentReceiptId").GetString()!;
        var resultSha256 = payment.GetProperty("originalPaymentResultSha256").GetString()!;
        // The whole remaining return capacity is used as the amount, so a fresh payment is
        // reversed in full.
        var amount = payment.GetProperty("remainingReturnCapacity").GetDecimal();
        // The cash-drawer flag, collection mode and payment category are copied from the row so
        // the reversal matches the payment it returns, and the source operation id is passed
        // twice.
        var reversal = new HybridEdgePosPaymentReversalPayloadV1(
            payment.GetProperty("affectsCashDrawer").GetBoolean(), amount, null, payment.GetProperty("collectionMode").GetInt32(),
            "TRY", orderVersion, payment.GetProperty("expectedPaymentRevision").GetInt64(), orderId, receiptId, resultSha256,
            sourceOperationId, sourceOperationId, payment.GetProperty("paymentTypeCategory").GetInt32(),
            PaymentCloud.CardTypeId, "Müşteri vazgeçti", amount);
        // The original payment's receipt is the only dependency, and the operation id and
        // idempotency key come from Envelope's defaults.
        return PaymentCloud.Envelope(
            node, terminal, "payment.reversed", orderId, orderVersion,
            JsonDocument.Parse(reversal.CreateCanonicalPayload()).RootElement.Clone(),
            dependencies: [new HybridEdgeOperationalDependencyReceipt(sourceOperationId, receiptId, resultSha256)]);
    }

    /// <summary>
    /// Reads the order's payments through the operational read API and fails the test unless the
    /// node answers 200. It returns the elements of the payments array.
    /// </summary>
    private static async Task<JsonElement[]> ReadPaymentsAsync(PairedLocalNode node, LocalNodeTerminal terminal, string orderId)
    {
        var (status, body) = await node.SendAsync(
            HttpMethod.Get, "/local-node/hybrid-edge/operational-read/orders/payments?orderSyncId=" + orderId, terminal);
        Assert.True(status == HttpStatusCode.OK, body.ToString());
        return [.. body.GetProperty("payments").EnumerateArray()];
    }
}
