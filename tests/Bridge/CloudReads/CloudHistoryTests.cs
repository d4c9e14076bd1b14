/*
 * Runs a paired local node against a scripted cloud and checks two flows that start from cloud
 * history. In the first, the state bootstrap worker is started, and a payment history page must
 * produce a payment.history.updated frame on the order stream and appear on the payment history
 * read. In the second, an order history bootstrapper runs twice. At revision 3, while the cloud
 * heads report revision 5, the order reads as behind. After revision 5 is applied, the order is
 * announced and its cloud-behind mark is released. The stream is opened with the terminal's access
 * token and parsed by EventStream.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.CloudReads;

/// <summary>
/// Reads and the order stream follow the cloud: a payment history page the history bootstrap
/// worker follows is shown on the payment history read, and an order applied from cloud history
/// is announced and released from cloud-behind.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class CloudHistoryTests
{
    /// <summary>
    /// Subscribes to the order stream only. Both tests read its frames in arrival order.
    /// </summary>
    private const string StreamPath = "/local-node/events/stream?streams=order";

    [Fact]
    public async Task A_payment_history_page_from_the_cloud_is_shown_on_the_read_and_announced_on_the_stream()
    {
        // Null until the node has started. The responder captures this variable and reads it when
        // a request arrives, so the page carries the node id once it is assigned below.
        string? nodeId = null;
        var paidAt = DateTimeOffset.UtcNow.AddMinutes(-5);
        var orderSyncId = Guid.NewGuid().ToString("D");
        await using var node = await PairedLocalNode.StartAsync(request =>
        {
            // Only the payment history path is scripted; the responder returns null for every
            // other request.
            if (request.Path != HybridEdgePaymentHistoryCloudClientV1.HistoryPath)
            {
                return null;
            }

            return (HttpStatusCode.OK, new
            {
                contractVersion = 1,
                businessId = PairedLocalNode.BusinessId,
                nodeId,
                nextCursor = "position:1",
                hasMore = false,
                orders = new[]
                {
                    new
                    {
                        // Order 501 at revision 4, with payment 7001 of 90. The read assertions
                        // below check these values.
                        canonicalOrderId = 501,
                        orderStableSyncId = orderSyncId,
                        orderRevision = 4L,
                        payments = new[]
                        {
                            new
                            {
                                id = 7001, businessId = PairedLocalNode.BusinessId, orderId = 501, orderVersion = 4L,
                                orderSyncId, amount = 90m, paymentMethod = "Cash", paymentDate = paidAt.ToString("O"),
                            },
                        },
                    },
                },
            });
        });
        // Assigned after start so the scripted page echoes the node's own id.
        nodeId = node.NodeId;
        var terminal = await node.LeaseAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The first frame on a new stream is local-node-cursor. It is consumed here so the next
        // frame read is the one caused by the bootstrap.
        using var listening = await OpenAsync(node, terminal, timeout.Token);
        Assert.Equal("local-node-cursor", (await listening.NextFrameAsync(timeout.Token)).Event);

        // The worker starts only after the stream is open and its cursor frame consumed, so the
        // next frame is expected to be the announcement.
        node.Services.GetRequiredService<HybridEdgeLocalCurrentStateBootstrapWorkerV1>().Start();
        var announced = await listening.NextFrameAsync(timeout.Token);
        // A two-hour window centred on the payment time. For a payment five minutes ago it runs
        // from 65 minutes ago to 55 minutes ahead.
        var range = $"from={Uri.EscapeDataString(paidAt.AddHours(-1).ToString("O"))}&to={Uri.EscapeDataString(paidAt.AddHours(1).ToString("O"))}";
        var read = await node.SendAsync(HttpMethod.Get, $"/local-node/hybrid-edge/operational-read/orders/payment-history?{range}", terminal);

        Assert.Equal("payment.history.updated", announced.Data.GetProperty("operationType").GetString());
        Assert.Equal(HttpStatusCode.OK, read.Status);
        var payment = Assert.Single(read.Body.GetProperty("payments").EnumerateArray());
        Assert.Equal(7001, payment.GetProperty("id").GetInt32());
        Assert.Equal(90m, payment.GetProperty("amount").GetDecimal());
        // The read must report the range as fully covered, not only return the payment.
        Assert.True(read.Body.GetProperty("coverageComplete").GetBoolean());
    }

    [Fact]
    public async Task An_order_applied_from_cloud_history_is_announced_and_released_from_cloud_behind()
    {
        // Null until a page is assigned, so the scripted cloud answers the order history path only
        // after that. Both bootstrapper runs read whichever page this variable holds at the time.
        object? history = null;
        await using var node = await PairedLocalNode.StartAsync(
            request => request.Path == HybridEdgeLocalCurrentOrderHistoryCloudClientV1.HistoryPath && history is not null
                ? (HttpStatusCode.OK, history)
                : null);
        var terminal = await node.LeaseAsync();
        var orderSyncId = Guid.NewGuid().ToString("D");
        // The same bootstrapper instance runs both passes.
        var bootstrapper = node.Services.GetRequiredService<HybridEdgeLocalCurrentOrderHistoryFeedV1>().CreateBootstrapper();
        // The first page holds the order at revision 3, behind the head of revision 5 observed
        // next.
        history = CloudHistory(node.NodeId, orderSyncId, 3, "cursor-1");
        await bootstrapper.RunOnceAsync(CancellationToken.None);
        // The cloud's order heads show the order at revision 5; the node holds revision 3.
        await node.Services.GetRequiredService<HybridEdgeCloudOrderHeadObserverV1>().ObserveAsync(
            [new HybridEdgeBridgeOrderHeadV1(orderSyncId, 5)], CancellationToken.None);
        // Read once while the node holds revision 3 and once after revision 5 is applied. The same
        // query shows the mark as behind and then as released.
        var behindPath = $"/local-node/hybrid-edge/orders/cloud-behind?orderSyncId={orderSyncId}";
        var behind = await node.SendAsync(HttpMethod.Get, behindPath, terminal);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var listening = await OpenAsync(node, terminal, timeout.Token);
        // The first frame is read and discarded without checking its event, so the next read is
        // the one caused by the second pass.
        await listening.NextFrameAsync(timeout.Token);

        // Revision 5 matches the observed head. The new cursor and watermark make this a distinct
        // page.
        history = CloudHistory(node.NodeId, orderSyncId, 5, "cursor-2");
        var applied = await bootstrapper.RunOnceAsync(CancellationToken.None);
        var announced = await listening.NextFrameAsync(timeout.Token);
        var released = await node.SendAsync(HttpMethod.Get, behindPath, terminal);

        // Checked after the second pass, but this body was read before it, while the node held
        // revision 3.
        Assert.Equal("behind", behind.Body.GetProperty("state").GetString());
        Assert.Equal(HybridEdgeLocalCurrentStateBootstrapResultKindV1.Applied, applied.Kind);
        Assert.Equal("order", announced.Data.GetProperty("entityType").GetString());
        Assert.Equal(orderSyncId, announced.Data.GetProperty("entityId").GetString());
        Assert.Equal(HttpStatusCode.OK, released.Status);
        Assert.Equal("released", released.Body.GetProperty("state").GetString());
        Assert.Equal(HybridEdgeCloudBehindOrderMarksV1.AppliedReleaseReason, released.Body.GetProperty("releaseReason").GetString());
    }

    /// <summary>
    /// Builds one order history page for order 501 whose figures follow the revision. At revision 3
    /// the total, final and due amounts are 270 and the item quantity is 6. At revision 5 they are
    /// 450 and 10. The watermark and the updated time also change with the revision.
    /// </summary>
    private static object CloudHistory(string nodeId, string orderSyncId, long revision, string cursor)
    {
        // Ten minutes ago. The updated time adds the revision in minutes, so at revision 5 it is
        // five minutes ago.
        var createdAt = DateTimeOffset.UtcNow.AddMinutes(-10);
        return new
        {
            contractType = "hybrid-edge-local-current-order-history-v1",
            contractVersion = 1,
            sourceKind = "historical-api-v1",
            businessId = PairedLocalNode.BusinessId,
            nodeId,
            sourceGenerationId = "generation-1",
            coverageWatermark = "watermark-" + revision,
            capturedAtUtc = DateTimeOffset.UtcNow,
            nextCursor = cursor,
            hasMore = false,
            orders = new[]
            {
                new
                {
                    orderStableSyncId = orderSyncId, canonicalOrderId = 501, canonicalLogicalOrderRevision = revision,
                    sourceWatermark = "watermark-" + revision, sourceGenerationId = "generation-1", orderNumber = "A-501",
                    orderType = "TakeAway", status = "Pending", currencyCode = "TRY", totalAmount = 90m * revision,
                    discountAmount = 0m, taxAmount = 0m, finalAmount = 90m * revision, grossTenderedAmount = (decimal?)null,
                    amountPaid = 0m, netCapturedAmount = (decimal?)null, amountDue = 90m * revision, changeAmount = 0m,
                    isPrePaid = false, tableStableSyncId = (string?)null, createdAtUtc = createdAt,
                    updatedAtUtc = createdAt.AddMinutes(revision), completedAtUtc = (DateTimeOffset?)null,
                    cancelledAtUtc = (DateTimeOffset?)null, refundedAtUtc = (DateTimeOffset?)null,
                    items = new[]
                    {
                        new
                        {
                            // Fixed item and product sync ids, so both pages describe the same
                            // line item.
                            orderItemStableSyncId = "6f0c2d1e-0000-4000-8000-000000000001", canonicalOrderItemId = 9001,
                            revision = 1, quantity = 2m * revision, quantityPaid = 0m, returnedQuantity = (decimal?)null,
                            totalPrice = 90m * revision, unitPrice = 45m, extraCharge = 0m,
                            productStableSyncId = "6f0c2d1e-0000-4000-8000-000000000002", productName = "Tea",
                            status = "Active", preparationStatus = "Pending", isPreparationWorkflowBypassed = false,
                            createdAtUtc = createdAt, options = Array.Empty<object>(),
                        },
                    },
                    payments = Array.Empty<object>(), refunds = Array.Empty<object>(), stockReferences = Array.Empty<object>(),
                    paymentLedgerState = "Complete", refundLedgerState = "Complete", stockMovementState = "Complete",
                    opaqueStockMovements = Array.Empty<object>(),
                },
            },
        };
    }

    /// <summary>
    /// ResponseHeadersRead returns once the headers arrive, so the open-ended event body is read as
    /// it streams instead of being buffered to its end.
    /// </summary>
    private static async Task<EventStream> OpenAsync(PairedLocalNode node, LocalNodeTerminal terminal, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, StreamPath);
        request.Headers.Add("X-Local-Node-Access-Token", terminal.AccessToken);
        var response = await node.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // EventStream takes both the response and the reader and disposes them together.
        return new EventStream(response, new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken)));
    }

    private sealed record SseFrame(string Event, JsonElement Data);

    private sealed record EventStream(HttpResponseMessage Response, StreamReader Reader) : IDisposable
    {
        /// <summary>The next frame with an id; comments and heartbeats are skipped.</summary>
        internal async Task<SseFrame> NextFrameAsync(CancellationToken cancellationToken)
        {
            // Parts of the frame being read. A frame is returned only when id, event and data have
            // all arrived before its blank line.
            string? id = null, name = null, data = null;
            while (await Reader.ReadLineAsync(cancellationToken) is { } line)
            {
                if (line.Length == 0 && id is not null && name is not null && data is not null)
                    return new SseFrame(name, JsonDocument.Parse(data).RootElement.Clone());
                if (line.Length == 0)
                    (id, name, data) = (null, null, null);
                else if (line.StartsWith("id: ", StringComparison.Ordinal))
                    id = line[4..];
                else if (line.StartsWith("event: ", StringComparison.Ordinal))
                    name = line[7..];
                else if (line.StartsWith("data: ", StringComparison.Ordinal))
                    data = line[6..];
            }

            // Reached when the server closes the stream before a complete frame arrives.
            throw new EndOfStreamException("The event stream ended.");
        }

        public void Dispose()
        {
            Reader.Dispose();
            Response.Dispose();
        }
    }
}
