using System.Net;
using System.Net.Http;
using DraviLin.Bridge.Services;
using DraviLin.Tests.Bridge.Payments;

namespace DraviLin.Tests.Bridge.CashPayments;

/// <summary>
/// A courier's cash collection on an order through the local-node API, and the courier cash list
/// the cash desk reads and takes a handover against.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class CourierTests
{
    [Fact]
    public async Task ACourierCollectionOnAnOrderNotAssignedToTheCourierIsRefused_AndNoCourierCashIsListed()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var courier = await PaymentTests.ReadyTerminalAsync(node, "CanViewDelivery");
        TrustSimply(node);
        var desk = await node.LeaseAsync("pos-terminal-2");
        var (orderId, version) = await PaymentTests.OpenOrderAsync(node);
        var operationId = Guid.NewGuid().ToString("D");

        var (status, body) = await PaymentCloud.PostAsync(node, courier, PaymentCloud.Envelope(
            node, courier, "payment.manual-created", orderId, version, Collection(orderId, version, 10m), operationId,
            "courier-payment:" + operationId));
        var couriers = await node.SendAsync(HttpMethod.Get, "/local-node/cash/couriers", desk);

        // The order names no courier in its local delivery state, so nothing is committed.
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Equal("local-current-courier-collection-unassigned", body.GetProperty("reason").GetString());
        Assert.True(body.GetProperty("knownNotCommitted").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, couriers.Status);
        Assert.Empty(couriers.Body.GetProperty("couriers").EnumerateArray());
    }

    /// <summary>The Bridge keeps its own cash book (the courier cash list among it) only under simple trust.</summary>
    private static void TrustSimply(PairedLocalNode node)
    {
        var configuration = node.Host.Configuration;
        Assert.True(configuration.TryApplySimpleTrust(
            BridgeDeviceSessionEvidence.Capture(configuration.GetConfiguration()), simpleTrust: true));
    }

    /// <summary>The body of a courier's cash collection of <paramref name="amount"/> on the order.</summary>
    internal static object Collection(string orderId, long orderVersion, decimal amount) => new
    {
        amount,
        courierCollection = new { notes = (string?)null },
        currencyCode = "TRY",
        expectedOrderVersion = orderVersion,
        orderSyncId = orderId,
        paidItems = Array.Empty<object>(),
        paymentTypeSyncId = PaymentCloud.CashTypeId,
        printReceipt = false,
    };
}
