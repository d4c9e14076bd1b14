/*
 * Shows that the cloud's answer to an uploaded cash command overrides the shift figures the node
 * counted locally. The test opens and closes a shift locally at 100 and serves a cash read whose
 * shift list is still empty. Two dispatch passes then send the commands to a loopback cloud, which
 * answers each with an applied disposition and a closed shift settled at 118 of an expected 120.
 * The operational read must then list that shift under the cloud's figures. The shift id is shared
 * through a captured variable: it is filled after the open and read by the cloud handler only once
 * the dispatcher uploads.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Bundles;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.CashPayments;

/// <summary>
/// The cloud's answer to an uploaded shift carries its own state of that shift; the local cash
/// lane keeps it, and the cash read shows the settled figures of a shift the cloud has closed.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class CloudShiftReadTests
{
    /// <summary>
    /// The shift list's request key. It appears both in the served bundle and in the lookup on the
    /// read, so both must stay identical.
    /// </summary>
    private const string CashListKey = "GET /api/v1/cashshifts?page=1&pageSize=25";

    [Fact]
    public async Task The_cloud_settled_close_of_an_uploaded_shift_is_shown_on_the_cash_read()
    {
        // Null until the open returns. The handler below reads it only during dispatch, which runs
        // after it is set, so the null-forgiving operator holds.
        string? shiftId = null;
        // The handler answers only the cash ingest path and returns null for every other request.
        await using var node = await PairedLocalNode.StartAsync(request => request.Path == LocalCashDispatcher.IngestPath
            ? (HttpStatusCode.OK, Applied(request.Body, shiftId!))
            : null);
        var terminal = await node.LeaseAsync();
        // The test fails here if simple trust cannot be applied, rather than later at the cash
        // routes.
        Assert.True(node.Host.Configuration.TryApplySimpleTrust(
            BridgeDeviceSessionEvidence.Capture(node.Host.Configuration.GetConfiguration()), simpleTrust: true));
        var opened = await node.SendAsync(HttpMethod.Post, "/local-node/cash/shift/open", terminal,
            new { operationId = Guid.NewGuid().ToString("D"), openingAmount = 100m });
        // This id is echoed back by the cloud answer as cashShiftSyncId, and the listed row's
        // syncId is compared against it.
        shiftId = opened.Body.GetProperty("shift").GetProperty("shiftSyncId").GetString();
        await node.SendAsync(HttpMethod.Post, "/local-node/cash/shift/close", terminal,
            new { operationId = Guid.NewGuid().ToString("D"), actualClosingAmount = 100m });
        // The served read predates the shift: its list is empty and x-total-count is "0". A row
        // that appears later can only come from the state the cash lane kept from the cloud.
        node.Serve("pos-cash-read-v1", CashRead(terminal), terminal);

        var dispatcher = node.Services.GetRequiredService<LocalCashDispatcher>();
        // Two dispatch passes are run, and exactly two uploads to the ingest path are expected
        // afterwards, one for the open and one for the close.
        await dispatcher.DispatchOnceAsync(CancellationToken.None);
        await dispatcher.DispatchOnceAsync(CancellationToken.None);
        var read = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/operational-read?bundleType=pos-cash-read-v1", terminal);

        Assert.Equal(2, node.Cloud.To(LocalCashDispatcher.IngestPath).Length);
        Assert.True(read.Status == HttpStatusCode.OK, read.Body.ToString());
        // Single throws if the list key is missing from the read or appears more than once.
        var list = read.Body.GetProperty("responses").EnumerateArray()
            .Single(response => response.GetProperty("requestKey").GetString() == CashListKey);
        // The list had no rows when served, so this single row must be the uploaded shift.
        var row = Assert.Single(list.GetProperty("body").EnumerateArray());
        Assert.Equal(shiftId, row.GetProperty("syncId").GetString());
        // The local close counted 100; the cloud settled the shift at 118 of an expected 120.
        Assert.Equal((120m, 118m), (row.GetProperty("expectedClosingAmount").GetDecimal(), row.GetProperty("actualClosingAmount").GetDecimal()));
    }

    /// <summary>The cloud applies each uploaded command and reports the shift as it settled it.</summary>
    private static object Applied(JsonElement request, string shiftId) => new
    {
        contractVersion = 1,
        operationId = request.GetProperty("operationId").GetString(),
        idempotencyKey = request.GetProperty("idempotencyKey").GetString(),
        disposition = "applied",
        reasonCode = "local_current_cash_applied",
        receiptId = Guid.NewGuid().ToString("D"),
        cashShift = new
        {
            cashShiftSyncId = shiftId,
            isOpen = false,
            openedAtUtc = DateTimeOffset.UtcNow.AddHours(-1),
            closedAtUtc = DateTimeOffset.UtcNow,
            openingAmount = 100m,
            expectedClosingAmount = 120m,
            actualClosingAmount = 118m,
        },
    };

    /// <summary>The cash read the cloud signs for the terminal's user, before it has seen this node's shift.</summary>
    private static object CashRead(LocalNodeTerminal terminal) => new
    {
        contractVersion = 1,
        bundleType = "pos-cash-read-v1",
        scope = new
        {
            businessId = PairedLocalNode.BusinessId,
            branchId = (int?)null,
            userScopeSha256 = EdgeUserScopeV1.ComputeSha256(terminal.UserId),
            roleVersion = PairedLocalNode.RoleVersion,
        },
        capturedAtUtc = DateTime.UtcNow.AddSeconds(-5).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'"),
        resources = new[]
        {
            new
            {
                // Each cached answer under "responses" is keyed by its request: the active shift
                // (null body), the shift list, and the payment cash-shift status.
                name = "responses",
                data = new
                {
                    contractVersion = 1,
                    responses = new object[]
                    {
                        new { requestKey = "GET /api/v1/cashshifts/active", status = 200, headers = (object)new { }, body = (object?)null },
                        new { requestKey = CashListKey, status = 200, headers = (object)new Dictionary<string, string> { ["x-total-count"] = "0" }, body = (object?)Array.Empty<object>() },
                        new { requestKey = "GET /api/v1/payments/cash-shift-status", status = 200, headers = (object)new { }, body = (object?)new { hasActiveCashShift = false } },
                    },
                },
            },
        },
    };
}
