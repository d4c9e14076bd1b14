using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Bridge.Services;
using DraviLin.Cloud.StandIn;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Tests.Bridge.Payments;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.CashPayments;

/// <summary>
/// A terminal reads the cash payment context of its register before a cash payment: the Bridge
/// holds the payment's fenced capability lease, which the cloud issues with the open fence and
/// the signed snapshot of the shift it holds open on the register, and answers that shift.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class CashPaymentContextTests
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    [Fact]
    public async Task After_a_cash_open_the_cash_payment_context_answers_the_shift_the_clouds_fenced_lease_holds_open()
    {
        PairedLocalNode? node = null;
        await using var started = node = await PairedLocalNode.StartAsync(request => FencedCashCloud(node!, request));
        var terminal = await PaymentTests.ReadyTerminalAsync(node);
        PreparedAuthorityTests.ServeEmptyFloor(node, terminal);
        await node.HoldWriterAuthorityAsync();
        var opened = await node.SendAsync(HttpMethod.Post, "/local-node/cash/shift/open", terminal,
            new { operationId = Guid.NewGuid().ToString("D"), openingAmount = 100m });
        await node.Services.GetRequiredService<LocalCashDispatcher>().DispatchOnceAsync(CancellationToken.None);

        // The first read finds no lease and fetches it after its answer.
        var first = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/payments/cash-context", terminal);
        var context = first;
        for (var attempt = 0; attempt < 40 && context.Status != HttpStatusCode.OK; attempt++)
        {
            await Task.Delay(250);
            context = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/payments/cash-context", terminal);
        }

        Assert.Equal(HttpStatusCode.ServiceUnavailable, first.Status);
        Assert.Equal("edge_pos_cash_context_local_pending", first.Body.GetProperty("error").GetString());
        Assert.True(context.Status == HttpStatusCode.OK, context.Body.ToString());
        var shift = opened.Body.GetProperty("shift");
        Assert.Equal(PairedLocalNode.CloudDeviceId.ToString("D"), context.Body.GetProperty("registerSyncId").GetString());
        Assert.Equal(shift.GetProperty("shiftSyncId").GetString(), context.Body.GetProperty("cashShiftSyncId").GetString());
        Assert.Equal((1L, 100m), (context.Body.GetProperty("cashShiftVersion").GetInt64(),
            context.Body.GetProperty("expectedClosingAmount").GetDecimal()));
    }

    /// <summary>
    /// The cloud's side, as the cloud stand-in keeps it: each uploaded cash command applied to its
    /// copy of the shift, and the cash payment lease with the fence and snapshot of the shift it
    /// holds open (refused while none is).
    /// </summary>
    private static (HttpStatusCode Status, object? Body)? FencedCashCloud(PairedLocalNode node, LoopbackCloudRequest request)
    {
        if (request.Path == CashRoutes.IngestPath)
        {
            return (HttpStatusCode.OK, CashRoutes.Ingest(JsonNode.Parse(request.Body.GetRawText()) as JsonObject)!.ToJsonUtf8());
        }

        if (request.Path != HybridEdgeOfflineCapabilityLeaseCloudClientV2.LeasePath ||
            request.Body.GetProperty("commandType").GetString() != "payment.cash-created")
        {
            return null;
        }

        var lease = JsonSerializer.Deserialize<HybridEdgeOfflineCapabilityLeaseResponseV2>(
            JsonSerializer.SerializeToElement(node.IssueCapabilityLease(request), Web), Web)!;
        return CashRoutes.FindOpenLifecycleShift(lease.Scope.CloudBridgeDeviceId.ToString("D"), lease.Scope.UserId.ToString("D"))
            is not { } openShift
            ? (HttpStatusCode.Conflict, new { error = "cash_shift_not_open" })
            : (HttpStatusCode.OK, CashPaymentLeaseSigning.Sign(
                node.Host.TrustKey, PairedLocalNode.BusinessId, lease, PairedLocalNode.WriterFencingEpoch, openShift));
    }
}
