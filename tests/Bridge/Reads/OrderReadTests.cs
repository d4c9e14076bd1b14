/*
 * Reads orders from a paired local node that learned them from the cloud's order history feed, and
 * checks how those reads refuse bad input. Tests that need a held order start the node with a fake
 * cloud handler that answers the history path only once the captured history variable is set. They
 * build that history from CloudHistory and CloudOrder after the node id is known, then run the
 * feed's bootstrapper once to apply it. After that the cloud may be disposed, and the reads go to
 * the node alone. The remaining tests use a node holding no such order to check not-found,
 * bad-request, unauthorized and forbidden answers.
 */
using System.Net;
using System.Net.Http;
using DraviLin.Bridge.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Reads;

/// <summary>
/// The operational order reads a terminal makes through the local node while the cloud is away.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class OrderReadTests
{
    private const string OrdersPath = "/local-node/hybrid-edge/operational-read/orders";

    [Fact]
    public async Task AnOrderTheNodeHoldsIsReadBySyncIdWhileTheCloudIsAway()
    {
        // Starts null, so the handler returns null for every request until the history is
        // assigned. The lambda reads the variable when it is called, so the later assignment is
        // what it serves.
        object? history = null;
        await using var node = await PairedLocalNode.StartAsync(
            request => request.Path == HybridEdgeLocalCurrentOrderHistoryCloudClientV1.HistoryPath && history is not null
                ? (HttpStatusCode.OK, history)
                : null);
        var terminal = await node.LeaseAsync();
        var orderSyncId = Guid.NewGuid().ToString("D");
        // Built only now because CloudHistory needs node.NodeId, which exists only once the node
        // has started.
        history = CloudHistory(node.NodeId, CloudOrder(orderSyncId, "Pending"));
        // One bootstrap pass pulls the history page into the node, and its result kind must be
        // Applied.
        var applied = await node.Services.GetRequiredService<HybridEdgeLocalCurrentOrderHistoryFeedV1>()
            .CreateBootstrapper().RunOnceAsync(CancellationToken.None);
        // From here the read can only be answered from what the bootstrap stored.
        await node.Cloud.DisposeAsync();

        var read = await node.SendAsync(HttpMethod.Get, $"{OrdersPath}?orderSyncId={orderSyncId}", terminal);

        Assert.Equal(HybridEdgeLocalCurrentStateBootstrapResultKindV1.Applied, applied.Kind);
        Assert.Equal(HttpStatusCode.OK, read.Status);
        var order = Assert.Single(read.Body.GetProperty("orders").EnumerateArray());
        Assert.Equal(orderSyncId, order.GetProperty("orderStableSyncId").GetString());
        // 90 is CloudOrder's finalAmount: two teas at 45 each.
        Assert.Equal(90m, order.GetProperty("snapshot").GetProperty("finalAmount").GetDecimal());
    }

    [Fact]
    public async Task AClosedOrderTheNodeHoldsIsReadWithItsRange()
    {
        object? history = null;
        await using var node = await PairedLocalNode.StartAsync(
            request => request.Path == HybridEdgeLocalCurrentOrderHistoryCloudClientV1.HistoryPath && history is not null
                ? (HttpStatusCode.OK, history)
                : null);
        var terminal = await node.LeaseAsync();
        var orderSyncId = Guid.NewGuid().ToString("D");
        // Cancelled makes CloudOrder set cancelledAtUtc five minutes after its creation time,
        // which is about five minutes ago.
        history = CloudHistory(node.NodeId, CloudOrder(orderSyncId, "Cancelled"));
        await node.Services.GetRequiredService<HybridEdgeLocalCurrentOrderHistoryFeedV1>()
            .CreateBootstrapper().RunOnceAsync(CancellationToken.None);
        // Taken after the bootstrap, so the range from one hour back to one minute ahead holds the
        // cancel time of roughly now minus five minutes.
        var now = DateTimeOffset.UtcNow;

        var closed = await node.SendAsync(
            HttpMethod.Get,
            $"{OrdersPath}/closed?from={Uri.EscapeDataString(now.AddHours(-1).ToString("O"))}&to={Uri.EscapeDataString(now.AddMinutes(1).ToString("O"))}",
            terminal);
        var open = await node.SendAsync(HttpMethod.Get, $"{OrdersPath}?orderSyncId={orderSyncId}", terminal);

        Assert.Equal(HttpStatusCode.OK, closed.Status);
        var order = Assert.Single(closed.Body.GetProperty("orders").EnumerateArray());
        Assert.Equal(orderSyncId, order.GetProperty("orderStableSyncId").GetString());
        // The one closed order returned is not counted as unverified.
        Assert.Equal(0, closed.Body.GetProperty("unverifiedCount").GetInt32());
        // A closed order is no longer one of the node's open orders.
        Assert.Equal(HttpStatusCode.NotFound, open.Status);
    }

    [Fact]
    public async Task AnOrderWhoseCloudCopyIsAheadReadsAsCloudBehind()
    {
        object? history = null;
        await using var node = await PairedLocalNode.StartAsync(
            request => request.Path == HybridEdgeLocalCurrentOrderHistoryCloudClientV1.HistoryPath && history is not null
                ? (HttpStatusCode.OK, history)
                : null);
        var terminal = await node.LeaseAsync();
        var orderSyncId = Guid.NewGuid().ToString("D");
        history = CloudHistory(node.NodeId, CloudOrder(orderSyncId, "Pending"));
        await node.Services.GetRequiredService<HybridEdgeLocalCurrentOrderHistoryFeedV1>()
            .CreateBootstrapper().RunOnceAsync(CancellationToken.None);
        // The cloud's order heads show the order at revision 5; the node holds revision 3.
        await node.Services.GetRequiredService<HybridEdgeCloudOrderHeadObserverV1>().ObserveAsync(
            [new DraviLin.Edge.Contracts.Transport.HybridEdgeBridgeOrderHeadV1(orderSyncId, 5)], CancellationToken.None);

        // Reads the order's cloud-behind state, expected to be behind with a positive number of
        // milliseconds remaining.
        var behind = await node.SendAsync(HttpMethod.Get, $"/local-node/hybrid-edge/orders/cloud-behind?orderSyncId={orderSyncId}", terminal);
        // cloudBehind=v1 asks the order read to attach a cloudBehind sidecar to the order.
        var read = await node.SendAsync(HttpMethod.Get, $"{OrdersPath}?orderSyncId={orderSyncId}&cloudBehind=v1", terminal);

        Assert.Equal(HttpStatusCode.OK, behind.Status);
        Assert.Equal("behind", behind.Body.GetProperty("state").GetString());
        Assert.True(behind.Body.GetProperty("remainingMs").GetInt64() > 0);
        var sidecar = Assert.Single(read.Body.GetProperty("orders").EnumerateArray()).GetProperty("cloudBehind");
        // The target is the revision the head observer was given: 5.
        Assert.Equal(5, sidecar.GetProperty("targetVersion").GetInt64());
    }

    [Fact]
    public async Task AnOrderTheNodeDoesNotHoldIsNotFoundByAnyOfItsReads()
    {
        // No history handler and no bootstrap, so the node holds no orders.
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        var orderSyncId = Guid.NewGuid().ToString("D");

        var receipt = await node.SendAsync(HttpMethod.Get, $"{OrdersPath}/terminal?orderSyncId={orderSyncId}", terminal);
        // Selects by cloud order id instead of sync id. 7 is positive, so it passes validation and
        // is simply not found.
        var receiptByCloudId = await node.SendAsync(HttpMethod.Get, $"{OrdersPath}/terminal?orderId=7", terminal);
        var cloudBehind = await node.SendAsync(HttpMethod.Get, $"/local-node/hybrid-edge/orders/cloud-behind?orderSyncId={orderSyncId}", terminal);

        Assert.Equal(HttpStatusCode.NotFound, receipt.Status);
        Assert.Equal(HttpStatusCode.NotFound, receiptByCloudId.Status);
        Assert.Equal(HttpStatusCode.NotFound, cloudBehind.Status);
        Assert.Equal("order_not_cloud_behind", cloudBehind.Body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task AnOrderReadNamesItsOrderBySyncId()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();

        // No orderSyncId at all.
        var none = await node.SendAsync(HttpMethod.Get, OrdersPath, terminal);
        // The N format drops the hyphens. The read accepts only the hyphenated D form and answers
        // BadRequest instead of looking the id up.
        var notCanonical = await node.SendAsync(HttpMethod.Get, $"{OrdersPath}?orderSyncId={Guid.NewGuid():N}", terminal);
        var unknown = await node.SendAsync(HttpMethod.Get, $"{OrdersPath}?orderSyncId={Guid.NewGuid():D}", terminal);
        // Payments for an unknown order are NotFound, like the order itself.
        var unknownPayments = await node.SendAsync(HttpMethod.Get, $"{OrdersPath}/payments?orderSyncId={Guid.NewGuid():D}", terminal);

        Assert.Equal(HttpStatusCode.BadRequest, none.Status);
        Assert.Equal("edge_pos_local_operational_order_selector_invalid", none.Body.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, notCanonical.Status);
        Assert.Equal(HttpStatusCode.NotFound, unknown.Status);
        Assert.Equal("edge_pos_local_operational_orders_not_found", unknown.Body.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.NotFound, unknownPayments.Status);
    }

    [Fact]
    public async Task OrderReadsNeedALeaseAndAFloorReadPermission()
    {
        await using var node = await PairedLocalNode.StartAsync();
        // A lease with only inventory viewing and no floor-read permission.
        var stockKeeper = await node.LeaseAsync("pos-terminal-2", null, "Permissions.Inventory.View");
        var path = $"{OrdersPath}?orderSyncId={Guid.NewGuid():D}";

        var anonymous = await node.SendAsync(HttpMethod.Get, path, null);
        // The order id is random, yet the test expects 403 and not 404, so the permission check
        // must come before the order lookup.
        var forbidden = await node.SendAsync(HttpMethod.Get, path, stockKeeper);

        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.Status);
        Assert.Equal(HttpStatusCode.Forbidden, forbidden.Status);
        Assert.Equal("edge_pos_local_operational_orders_forbidden", forbidden.Body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task RangedReadsNeedAnOrderedRangeAndReceiptReadsAPositiveCloudId()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        var now = DateTimeOffset.UtcNow;

        // from is now and to is one day earlier, which is a reversed range.
        var reversed = await node.SendAsync(
            HttpMethod.Get,
            $"{OrdersPath}/payment-history?from={Uri.EscapeDataString(now.ToString("O"))}&to={Uri.EscapeDataString(now.AddDays(-1).ToString("O"))}",
            terminal);
        // The day summary without any date parameter.
        var noDate = await node.SendAsync(HttpMethod.Get, $"{OrdersPath}/day-payment-summary", terminal);
        // from equals to, and the test expects this to be rejected too, so the bounds must be
        // strictly ordered.
        var closedReversed = await node.SendAsync(
            HttpMethod.Get,
            $"{OrdersPath}/closed?from={Uri.EscapeDataString(now.ToString("O"))}&to={Uri.EscapeDataString(now.ToString("O"))}",
            terminal);
        // A cloud order id of 0 is not positive, so it gets BadRequest where the id 7 above got
        // NotFound.
        var receiptByZeroId = await node.SendAsync(HttpMethod.Get, $"{OrdersPath}/terminal?orderId=0", terminal);

        Assert.Equal(HttpStatusCode.BadRequest, reversed.Status);
        Assert.Equal(HttpStatusCode.BadRequest, noDate.Status);
        Assert.Equal(HttpStatusCode.BadRequest, closedReversed.Status);
        Assert.Equal(HttpStatusCode.BadRequest, receiptByZeroId.Status);
    }

    /// <summary>The cloud's history page of this node's orders, as the history feed reads it.</summary>
    private static object CloudHistory(string nodeId, object order) => new
    {
        contractType = "hybrid-edge-local-current-order-history-v1",
        contractVersion = 1,
        sourceKind = "historical-api-v1",
        businessId = PairedLocalNode.BusinessId,
        nodeId,
        sourceGenerationId = "generation-1",
        coverageWatermark = "watermark-1",
        capturedAtUtc = DateTimeOffset.UtcNow,
        nextCursor = "cursor-1",
        hasMore = false,
        orders = new[] { order },
    };

    /// <summary>A takeaway order of two teas (90.00, unpaid) as the cloud holds it.</summary>
    private static object CloudOrder(string orderSyncId, string status)
    {
        // Ten minutes ago; updatedAtUtc, and cancelledAtUtc for a cancelled order, sit five
        // minutes later.
        var createdAt = DateTimeOffset.UtcNow.AddMinutes(-10);
        // Revision 3 is what the node holds after bootstrap, which the cloud-behind test compares
        // with the cloud head of 5. sourceWatermark and sourceGenerationId equal the values in
        // CloudHistory.
        return new
        {
            orderStableSyncId = orderSyncId,
            canonicalOrderId = 501,
            canonicalLogicalOrderRevision = 3,
            sourceWatermark = "watermark-1",
            sourceGenerationId = "generation-1",
            orderNumber = "A-501",
            orderType = "TakeAway",
            status,
            currencyCode = "TRY",
            totalAmount = 90m,
            discountAmount = 0m,
            taxAmount = 0m,
            finalAmount = 90m,
            grossTenderedAmount = (decimal?)null,
            amountPaid = 0m,
            netCapturedAmount = (decimal?)null,
            amountDue = 90m,
            changeAmount = 0m,
            isPrePaid = false,
            tableStableSyncId = (string?)null,
            createdAtUtc = createdAt,
            updatedAtUtc = createdAt.AddMinutes(5),
            completedAtUtc = (DateTimeOffset?)null,
            cancelledAtUtc = status == "Cancelled" ? createdAt.AddMinutes(5) : (DateTimeOffset?)null,
            refundedAtUtc = (DateTimeOffset?)null,
            items = new[]
            {
                new
                {
                    // Item and product sync ids are fresh GUIDs on each call, and quantity 2 at 45
                    // gives the 90 total.
                    orderItemStableSyncId = Guid.NewGuid().ToString("D"),
                    canonicalOrderItemId = 9001,
                    revision = 1,
                    quantity = 2m,
                    quantityPaid = 0m,
                    returnedQuantity = (decimal?)null,
                    totalPrice = 90m,
                    unitPrice = 45m,
                    extraCharge = 0m,
                    productStableSyncId = Guid.NewGuid().ToString("D"),
                    productName = "Tea",
                    status = "Active",
                    preparationStatus = "Pending",
                    isPreparationWorkflowBypassed = false,
                    createdAtUtc = createdAt,
                    options = Array.Empty<object>(),
                },
            },
            payments = Array.Empty<object>(),
            refunds = Array.Empty<object>(),
            stockReferences = Array.Empty<object>(),
            paymentLedgerState = "Complete",
            refundLedgerState = "Complete",
            stockMovementState = "Complete",
            opaqueStockMovements = Array.Empty<object>(),
        };
    }
}
