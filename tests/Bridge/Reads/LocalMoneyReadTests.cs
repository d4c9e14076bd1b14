/*
 * Drives a paired local node through one card payment against an order the node holds as verified
 * and unpaid, then reads that payment back through the node's order, payment-history,
 * unsynced-money-work and floor reads. Each test starts its own node, leases a terminal, marks the
 * subscription standing paid, serves the payment bundles and seeds the order through
 * OpenOrderAsync before posting the payment. The floor test also serves a signed floor-screen copy
 * that shows the order unpaid at version 1. It then disposes the cloud, so the later read is
 * answered by the node alone. Reads are taken before and after the payment, so each assertion
 * compares the two states.
 */
using System.Net;
using System.Net.Http;
using DraviLin.Bridge.Services;
using DraviLin.PosKernel;
using DraviLin.Tests.Bridge.Payments;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Reads;

/// <summary>
/// Reads of the money a terminal took on this node while the cloud is away: the order and the
/// cloud's floor copy as the node shows them, with the local payment joined on, the payment
/// history page, and whether the order still holds money work the cloud has not taken.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class LocalMoneyReadTests
{
    private const string OrdersPath = "/local-node/hybrid-edge/operational-read/orders";
    /// <summary>
    /// Two of the test product. This matches the quantity seeded in OpenOrderAsync and the full
    /// amount the card payment posts, so after the payment the amount due falls to 0.
    /// </summary>
    private const decimal OrderTotal = 2 * PosBundlePayloads.ProductPrice;

    [Fact]
    public async Task APaymentTakenOnTheNodeIsReadBackOnTheOrderInTheHistoryAndAsUnsyncedMoneyWork()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        node.Services.GetRequiredService<BridgeSubscriptionStanding>().SetPaidForTest();
        PaymentCloud.ServePaymentBundles(node, terminal);
        var orderId = await OpenOrderAsync(node);
        // Taken before any payment, while the seeded order holds no money work; the assertions
        // below expect false here and true after the payment.
        var before = await node.SendAsync(HttpMethod.Get, $"{OrdersPath}/unsynced-money-work?orderSyncId={orderId}", terminal);

        // The card payment covers the whole OrderTotal, which is why the order later reads as Paid
        // with amountDue 0. The response's receiptId is matched below against the order's
        // operationalPredecessor.
        var paid = await PaymentCloud.PostAsync(node, terminal, PaymentCloud.Envelope(
            node, terminal, "payment.manual-created", orderId, 1, PaymentCloud.CardPayment(orderId, 1, OrderTotal)));
        var after = await node.SendAsync(HttpMethod.Get, $"{OrdersPath}/unsynced-money-work?orderSyncId={orderId}", terminal);
        var read = await node.SendAsync(HttpMethod.Get, $"{OrdersPath}?orderSyncId={orderId}", terminal);
        // Captured after the payment, so the range from one hour back to one minute ahead contains
        // the payment's time.
        var now = DateTimeOffset.UtcNow;
        var page = await node.SendAsync(
            HttpMethod.Get,
            $"{OrdersPath}/payment-history?from={Uri.EscapeDataString(now.AddHours(-1).ToString("O"))}&to={Uri.EscapeDataString(now.AddMinutes(1).ToString("O"))}",
            terminal);

        Assert.Equal(HttpStatusCode.Accepted, paid.Status);
        Assert.False(before.Body.GetProperty("hasUnsyncedMoneyWork").GetBoolean());
        Assert.True(after.Body.GetProperty("hasUnsyncedMoneyWork").GetBoolean());
        // The order as the node shows it: its held row with the local payment joined on.
        Assert.Equal(HttpStatusCode.OK, read.Status);
        var order = Assert.Single(read.Body.GetProperty("orders").EnumerateArray());
        // The seeded order starts at version 1, and the local payment takes it to 2.
        Assert.Equal(2, order.GetProperty("aggregateVersion").GetInt64());
        Assert.Equal("Paid", order.GetProperty("snapshot").GetProperty("status").GetString());
        Assert.Equal(0m, order.GetProperty("snapshot").GetProperty("amountDue").GetDecimal());
        Assert.Equal(paid.Body.GetProperty("receiptId").GetString(), order.GetProperty("operationalPredecessor").GetProperty("receiptId").GetString());
        // The page must hold exactly one payment: the one posted above, for the full order total.
        var payment = Assert.Single(page.Body.GetProperty("payments").EnumerateArray());
        Assert.Equal(orderId, payment.GetProperty("orderSyncId").GetString());
        Assert.Equal(OrderTotal, payment.GetProperty("amount").GetDecimal());
    }

    [Fact]
    public async Task TheFloorReadShowsTheCloudsOrderWithTheLocalPaymentJoinedOn()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        node.Services.GetRequiredService<BridgeSubscriptionStanding>().SetPaidForTest();
        PaymentCloud.ServePaymentBundles(node, terminal);
        var orderId = await OpenOrderAsync(node);
        // Served before the first read, so the before read shows the cloud's copy untouched:
        // Pending, OrderTotal due, version 1.
        node.Serve("pos-floor-screen-read-v1", FloorScreenPayload(terminal, orderId), terminal);
        var before = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/operational-read", terminal);

        var paid = await PaymentCloud.PostAsync(node, terminal, PaymentCloud.Envelope(
            node, terminal, "payment.manual-created", orderId, 1, PaymentCloud.CardPayment(orderId, 1, OrderTotal)));
        // Disposing the cloud makes the after read come from the node alone, and it must still
        // answer OK with the payment joined on.
        await node.Cloud.DisposeAsync();
        var after = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/operational-read", terminal);

        Assert.Equal(HttpStatusCode.Accepted, paid.Status);
        var cloudCopy = BoardOrder(before.Body);
        Assert.Equal(("Pending", OrderTotal, 1L), (cloudCopy.GetProperty("status").GetString(), cloudCopy.GetProperty("amountDue").GetDecimal(), cloudCopy.GetProperty("version").GetInt64()));
        Assert.Equal(HttpStatusCode.OK, after.Status);
        var joined = BoardOrder(after.Body);
        // Joining the payment moves the copy from Pending, OrderTotal due, version 1 to Paid, 0
        // due, version 2, and amountPaid becomes OrderTotal.
        Assert.Equal(("Paid", 0m, 2L), (joined.GetProperty("status").GetString(), joined.GetProperty("amountDue").GetDecimal(), joined.GetProperty("version").GetInt64()));
        Assert.Equal(OrderTotal, joined.GetProperty("amountPaid").GetDecimal());
    }

    /// <summary>The one order on the floor read's table board.</summary>
    private static System.Text.Json.JsonElement BoardOrder(System.Text.Json.JsonElement read)
    {
        // The read must carry exactly one captured response, and it must be the table board
        // request; Assert.Single fails the test on zero or several.
        var board = Assert.Single(read.GetProperty("responses").EnumerateArray());
        Assert.Equal("GET /api/v1/tables/board", board.GetProperty("requestKey").GetString());
        return Assert.Single(board.GetProperty("body").GetProperty("orders").EnumerateArray());
    }

    /// <summary>The floor screen copy the cloud signs: the board with the order unpaid at version 1.</summary>
    private static object FloorScreenPayload(LocalNodeTerminal terminal, string orderId) =>
        PosBundlePayloads.FloorScreen(
            terminal,
            Array.Empty<object>(),
            new object[]
            {
                new
                {
                    // syncId is the same orderId that the node seeded and that the payment names.
                    // status, amountDue and version are the values the before read is checked
                    // against.
                    id = 501, syncId = orderId, orderNumber = "12", businessId = PairedLocalNode.BusinessId,
                    orderType = "TakeAway", status = "Pending", totalAmount = OrderTotal, finalAmount = OrderTotal,
                    amountDue = OrderTotal, version = 1,
                },
            });

    /// <summary>
    /// An unpaid takeaway order of two of the test product that the node holds as verified, as it
    /// holds an order it learned from the cloud; version 1.
    /// </summary>
    private static async Task<string> OpenOrderAsync(PairedLocalNode node)
    {
        // Hyphenated D form; the order reads answer BadRequest to the unhyphenated form.
        var orderId = Guid.NewGuid().ToString("D");
        // Pending at version 1, with one item of quantity 2 whose total is OrderTotal.
        var snapshot = new PosOpenOrderSnapshot(
            new string('c', 64), orderId, 1, null, "TakeAway", "Pending", "TRY", OrderTotal, 0m, 15.45m, OrderTotal, 0m,
            OrderTotal, 0m, false, "None", false, false, false, false,
            [new PosOpenOrderItemSnapshot(
                Guid.NewGuid().ToString("D"), 2m, 0m, OrderTotal, "Pending", "Pending", true, PosBundlePayloads.ProductId,
                "Adana kebap", SelectedOptions: [], UnitPrice: PosBundlePayloads.ProductPrice, TaxPercentage: 10m)]);
        // The store reports whether it took the seed, so a refusal fails the test here rather than
        // in a later read.
        Assert.True(await node.Services.GetRequiredService<ILocalCurrentOrderStore>().SeedVerifiedUnpaidOperationalOrderAsync(
            PairedLocalNode.BusinessId,
            node.NodeId,
            new HybridEdgeLocalOperationalOrderView(
                orderId, null, 1, snapshot, new HybridEdgeLocalOperationalOrderNoteSnapshot("", orderId, 1), null, false),
            CancellationToken.None));
        return orderId;
    }
}
