using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Tests.Bridge.OrderCommands;
using DraviLin.Tests.Bridge.Payments;

namespace DraviLin.Tests.Bridge.CashPayments;

/// <summary>
/// The assigned courier's cash collection on a delivery order this node created, and the courier
/// cash list that then names the courier.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class CourierCollectionTests
{
    [Fact]
    public async Task TheAssignedCourierCollectionIsAccepted_AndTheCourierIsListed()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var (order, terminal, courier, courierId) = await DiscountDeliveryTests.AssignCourierAsync(node);
        PaymentCloud.ServePaymentBundles(node, courier);
        var operationId = Guid.NewGuid().ToString("D");
        // The collection takes the whole amount due of the created order (170), at the version the
        // assignment left it (2).

        var (status, body) = await PaymentCloud.PostAsync(node, courier, PaymentCloud.Envelope(
            node, courier, "payment.manual-created", order, 2, CourierTests.Collection(order, 2, 170m), operationId,
            "courier-payment:" + operationId));
        var couriers = await node.SendAsync(HttpMethod.Get, "/local-node/cash/couriers", terminal);

        Assert.True(status == HttpStatusCode.Accepted, body.ToString());
        Assert.Equal(HttpStatusCode.OK, couriers.Status);
        Assert.Contains(couriers.Body.GetProperty("couriers").EnumerateArray(),
            entry => entry.GetProperty("courierStableSyncId").GetString() == courierId);
    }
}
