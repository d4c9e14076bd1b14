/*
 * Checks the day payment summary against payments the node learned from the cloud's payment
 * history and against its own cash shift. The stub cloud answers only the history path, with one
 * order carrying two payments. The test turns on simple trust, opens a cash shift of 100 and adds
 * a cash-in of 25. It then runs one history follow and reads the summary for today, for a day with
 * no activity and for a malformed date. The history follow has to run before the read, or the
 * summary would hold no payments.
 */
using System.Net;
using System.Net.Http;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Reads;

/// <summary>
/// The day payment summary read: the payments the node holds for a business day, from the cloud's
/// payment history the history worker follows, totalled per payment type, with the local cash
/// lane's shifts of that day.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class DayPaymentSummaryTests
{
    private const string SummaryPath = "/local-node/hybrid-edge/operational-read/orders/day-payment-summary";

    [Fact]
    public async Task The_days_payments_from_the_cloud_history_are_totalled_with_the_open_cash_shift()
    {
        // Captured by the stub's lambda and read each time a request arrives. It is null while the
        // node starts and is set once NodeId is known, so the history answers carry the real node
        // id.
        string? nodeId = null;
        var paidAt = DateTimeOffset.UtcNow;
        var orderSyncId = Guid.NewGuid().ToString("D");
        // The handler returns null for every path except the history path. That path gets a single
        // page: hasMore is false and the cursor is "position:1".
        await using var node = await PairedLocalNode.StartAsync(request =>
            request.Path != HybridEdgePaymentHistoryCloudClientV1.HistoryPath ? null : (HttpStatusCode.OK, new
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
                        // Matches the orderId and orderVersion in Payment, so both payments belong
                        // to this order.
                        canonicalOrderId = 501,
                        orderStableSyncId = orderSyncId,
                        orderRevision = 4L,
                        payments = new[]
                        {
                            Payment(7001, 90m, "Cash", paidAt, orderSyncId),
                            Payment(7002, 35.50m, "CreditCard", paidAt, orderSyncId),
                        },
                    },
                },
            }));
        // Filled in here because the node id exists only after StartAsync returns; the history
        // follow that uses it runs later.
        nodeId = node.NodeId;
        var terminal = await node.LeaseAsync();
        var configuration = node.Host.Configuration;
        // Simple trust is applied through the same session-evidence check as the other
        // configuration changes, before any cash route is called.
        Assert.True(configuration.TryApplySimpleTrust(
            BridgeDeviceSessionEvidence.Capture(configuration.GetConfiguration()), simpleTrust: true));
        // The answers to the open and cash-in calls are not checked here; the summary's shift
        // figures below show their effect.
        await node.SendAsync(HttpMethod.Post, "/local-node/cash/shift/open", terminal,
            new { operationId = Guid.NewGuid().ToString("D"), openingAmount = 100m });
        await node.SendAsync(HttpMethod.Post, "/local-node/cash/movements", terminal,
            new { operationId = Guid.NewGuid().ToString("D"), movementType = "CashIn", amount = 25m, description = "Kasa" });
        // A single follow of the history path, run by hand rather than by a worker; the summary
        // reads only what it stored.
        await node.Services.GetRequiredService<HybridEdgePaymentHistoryCloudClientV1>().FollowOnceAsync(CancellationToken.None);

        // The business date is the local calendar date of paidAt, in the yyyy-MM-dd form the route
        // expects.
        var today = DateOnly.FromDateTime(paidAt.LocalDateTime).ToString("yyyy-MM-dd");
        var summary = await node.SendAsync(HttpMethod.Get, $"{SummaryPath}?businessDate={today}", terminal);
        var empty = await node.SendAsync(HttpMethod.Get, $"{SummaryPath}?businessDate=2020-01-01", terminal);
        var badDate = await node.SendAsync(HttpMethod.Get, $"{SummaryPath}?businessDate=01-01-2020", terminal);

        Assert.Equal(HttpStatusCode.OK, summary.Status);
        var body = summary.Body;
        // Cash 90 plus card 35.50 gives a net of 125.50; no payment uses another method, so
        // otherTotal is 0.
        Assert.Equal((90m, 35.50m, 0m, 125.50m), (body.GetProperty("cashTotal").GetDecimal(), body.GetProperty("cardTotal").GetDecimal(),
            body.GetProperty("otherTotal").GetDecimal(), body.GetProperty("netTotal").GetDecimal()));
        // One entry per payment method present: Cash and CreditCard.
        Assert.Equal(2, body.GetProperty("paymentTypes").GetArrayLength());
        // hasMore was false, so the node holds the whole history.
        Assert.True(body.GetProperty("historyComplete").GetBoolean());
        var cash = body.GetProperty("cash");
        var shift = Assert.Single(cash.GetProperty("shifts").EnumerateArray());
        Assert.True(shift.GetProperty("isOpen").GetBoolean());
        // The open shift's closing amount is its opening plus cash-in: 100 + 25 = 125.
        Assert.Equal((100m, 25m, 125m), (shift.GetProperty("dayOpeningAmount").GetDecimal(),
            shift.GetProperty("cashInTotal").GetDecimal(), shift.GetProperty("dayClosingAmount").GetDecimal()));
        Assert.Equal(25m, cash.GetProperty("totalCashIn").GetDecimal());
        // A day without payments or shifts is answered with zero totals; a date not in its form is refused.
        Assert.Equal(HttpStatusCode.OK, empty.Status);
        // 2020-01-01 has no payments and no shifts, so it gets zero totals and a shift count of 0,
        // not an error.
        Assert.Equal((0m, 0), (empty.Body.GetProperty("netTotal").GetDecimal(), empty.Body.GetProperty("cash").GetProperty("shiftCount").GetInt32()));
        // 01-01-2020 isn't in yyyy-MM-dd form and is refused with
        // local_day_payment_summary_date_invalid.
        Assert.Equal(HttpStatusCode.BadRequest, badDate.Status);
        Assert.Equal("local_day_payment_summary_date_invalid", badDate.Body.GetProperty("error").GetString());
    }

    /// <summary>
    /// Builds one history payment tied to order 501 at version 4, with paidAt written as a
    /// round-trip ("O") timestamp.
    /// </summary>
    private static object Payment(int id, decimal amount, string method, DateTimeOffset paidAt, string orderSyncId) => new
    {
        id, businessId = PairedLocalNode.BusinessId, orderId = 501, orderVersion = 4L,
        orderSyncId, amount, paymentMethod = method, paymentDate = paidAt.ToString("O"),
    };
}
