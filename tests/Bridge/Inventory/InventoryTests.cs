/*
 * Drives the local node's inventory routes the way a POS terminal does: each test starts its own
 * paired node, leases a terminal, sends HTTP requests and asserts on the status code and JSON
 * body. The count-session tests walk a draft through start, save by revision, prepare, finish and
 * cancel, and check what each step refuses. The other tests post stock-mutation and purchase-order
 * operation envelopes to /local-node/operations, read back a served inventory authority bundle,
 * and query availability. A bundle given to node.Serve has to be in place before the request that
 * depends on it, which is why the stock-mutation test sends the same operation before and after
 * serving. The helpers at the end build the count start body, the signed authority payload and the
 * stock-mutation envelope.
 */
using System.Collections.Immutable;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Tests.Bridge.Inventory;

/// <summary>
/// Stock counts, stock adjustments, purchase orders and availability, sent as a POS terminal sends
/// them to the local node.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class InventoryTests
{
    /// <summary>
    /// Base route for count sessions; a session id and then an action (save, prepare, finish,
    /// cancel) are appended as path segments.
    /// </summary>
    private const string Counts = "/local-node/inventory/count-sessions";

    [Fact]
    public async Task CountSessionIsStartedCountedAndReadBack()
    {
        // Each test starts its own node and disposes it through await using when the test ends.
        await using var node = await PairedLocalNode.StartAsync();
        // The default lease carries the rights to start and edit counts, as the owner lease in the
        // rights test also shows.
        var terminal = await node.LeaseAsync();

        // Baseline 10 for the single line, so the counted 7 saved below gives a variance of -3.
        var started = await node.SendAsync(HttpMethod.Post, Counts, terminal, StartBody(10m));
        Assert.Equal(HttpStatusCode.OK, started.Status);
        var id = started.Body.GetProperty("id").GetInt64();
        // A draft created on the node carries a negative id, and its first line is addressed as -1
        // in the same way.
        Assert.True(id < 0);
        // Revision 1 is the revision of the fresh draft; a save carrying it is accepted and moves
        // the local revision to 2, as read back below.
        var saved = await node.SendAsync(HttpMethod.Post, $"{Counts}/{id}/save", terminal,
            new { revision = 1, lines = new[] { new { lineId = -1, countedQuantity = 7m } } });
        Assert.Equal(HttpStatusCode.OK, saved.Status);

        var read = await node.SendAsync(HttpMethod.Get, $"{Counts}/{id}", terminal);
        Assert.Equal(HttpStatusCode.OK, read.Status);
        Assert.Equal(2, read.Body.GetProperty("localRevision").GetInt32());
        var line = read.Body.GetProperty("lines")[0];
        Assert.Equal(7m, line.GetProperty("countedQuantity").GetDecimal());
        // Variance is counted minus baseline: 7 - 10 = -3.
        Assert.Equal(-3m, line.GetProperty("variance").GetDecimal());
        var list = await node.SendAsync(HttpMethod.Get, Counts, terminal);
        Assert.Equal(id, Assert.Single(list.Body.EnumerateArray()).GetProperty("id").GetInt64());
        // The list entry reports one local line, the single line from StartBody.
        Assert.Equal(1, list.Body[0].GetProperty("localLineCount").GetInt32());
        // A second start returns the open draft instead of opening another.
        var again = await node.SendAsync(HttpMethod.Post, Counts, terminal, StartBody(99m));
        // The baseline of 99 in this second start is ignored; the call returns the existing
        // draft's id.
        Assert.Equal(id, again.Body.GetProperty("id").GetInt64());
    }

    [Fact]
    public async Task CountSessionRefusesStaleAndClosedEdits()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        var id = (await node.SendAsync(HttpMethod.Post, Counts, terminal, StartBody(10m))).Body.GetProperty("id").GetInt64();
        // The same edit is sent twice: the first save moves the revision from 1 to 2, so the
        // second send still carries 1 and is stale.
        var edit = new { revision = 1, lines = new[] { new { lineId = -1, countedQuantity = 4m } } };
        Assert.Equal(HttpStatusCode.OK, (await node.SendAsync(HttpMethod.Post, $"{Counts}/{id}/save", terminal, edit)).Status);

        // Another device saved revision 1 first: the stale edit is refused with the screen's message.
        var stale = await node.SendAsync(HttpMethod.Post, $"{Counts}/{id}/save", terminal, edit);
        Assert.Equal(HttpStatusCode.Conflict, stale.Status);
        Assert.Equal("inventory_count_refused", stale.Body.GetProperty("error").GetString());
        Assert.Contains("başka bir cihazda", stale.Body.GetProperty("message").GetString());
        // Revision 2 is current here, but line -9 does not exist in the session, so the save is
        // refused with 409 rather than 404.
        var badLine = await node.SendAsync(HttpMethod.Post, $"{Counts}/{id}/save", terminal,
            new { revision = 2, lines = new[] { new { lineId = -9, countedQuantity = 1m } } });
        Assert.Equal(HttpStatusCode.Conflict, badLine.Status);
        // Finishing is refused while the changed line has no stock movement with a receipt behind
        // it, as the prepare test shows in more detail.
        var finishEarly = await node.SendAsync(HttpMethod.Post, $"{Counts}/{id}/finish", terminal, new { revision = 2 });
        Assert.Equal(HttpStatusCode.Conflict, finishEarly.Status);

        // Cancel at the current revision 2 closes the count and reports the status Cancelled.
        var cancelled = await node.SendAsync(HttpMethod.Post, $"{Counts}/{id}/cancel", terminal, new { revision = 2 });
        Assert.Equal("Cancelled", cancelled.Body.GetProperty("status").GetString());
        // Cancelling again replays; any other change to a closed count is refused.
        Assert.Equal(HttpStatusCode.OK, (await node.SendAsync(HttpMethod.Post, $"{Counts}/{id}/cancel", terminal, new { })).Status);
        // Revision 3 follows the cancel, yet the save is still refused because the count is
        // closed.
        var closed = await node.SendAsync(HttpMethod.Post, $"{Counts}/{id}/save", terminal,
            new { revision = 3, lines = new[] { new { lineId = -1, countedQuantity = 5m } } });
        Assert.Equal(HttpStatusCode.Conflict, closed.Status);
        Assert.Contains("kapanmış", closed.Body.GetProperty("message").GetString());
        // A well-formed but unknown id answers 409, not 404; 404 is kept for paths whose id or
        // action does not match the route (see the rights test).
        Assert.Equal(HttpStatusCode.Conflict, (await node.SendAsync(HttpMethod.Post, $"{Counts}/-77/save", terminal, edit)).Status);
    }

    [Fact]
    public async Task CountSessionPrepareBindsEachChangedLineToOneStockMovement()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        var started = await node.SendAsync(HttpMethod.Post, Counts, terminal, StartBody(10m));
        var id = started.Body.GetProperty("id").GetInt64();
        // StartBody generates a fresh item sync id on every call, so the delivery below must read
        // it back from the started session.
        var item = started.Body.GetProperty("lines")[0].GetProperty("itemSyncId").GetString();
        await node.SendAsync(HttpMethod.Post, $"{Counts}/{id}/save", terminal,
            new { revision = 1, lines = new[] { new { lineId = -1, countedQuantity = 7m } } });

        // Builds the prepare body for revision 2, the revision after the save: line -1 with its
        // counted 7 bound to a PhysicalCount delivery whose quantityDelta is under test, with a
        // new source operation id on every call.
        object Candidate(decimal delta) => new
        {
            revision = 2,
            lines = new[]
            {
                new
                {
                    line = new { id = -1 },
                    countedQuantity = 7m,
                    delivery = new
                    {
                        action = "PhysicalCount", itemKind = "Product", itemStableSyncId = item,
                        quantityDelta = delta, sourceOperationId = Guid.NewGuid().ToString("D"),
                    },
                },
            },
        };
        // The movement must carry counted minus baseline.
        var wrong = await node.SendAsync(HttpMethod.Post, $"{Counts}/{id}/prepare", terminal, Candidate(-2m));
        // -2 is not 7 - 10, so the candidate is refused.
        Assert.Equal(HttpStatusCode.Conflict, wrong.Status);
        // -3 equals counted minus baseline, so the line is bound to its movement.
        var prepared = await node.SendAsync(HttpMethod.Post, $"{Counts}/{id}/prepare", terminal, Candidate(-3m));
        Assert.Equal(HttpStatusCode.OK, prepared.Status);
        // The list of operation ids accepted locally is empty: preparing binds a movement but does
        // not accept one yet.
        Assert.Empty(prepared.Body.GetProperty("localAcceptedOperationIds").EnumerateArray());

        // No stock receipt stands for the movement yet, so the count cannot finish, and its
        // counted quantities stay fixed.
        var finish = await node.SendAsync(HttpMethod.Post, $"{Counts}/{id}/finish", terminal, new { revision = 3 });
        Assert.Equal(HttpStatusCode.Conflict, finish.Status);
        var save = await node.SendAsync(HttpMethod.Post, $"{Counts}/{id}/save", terminal,
            new { revision = 3, lines = new[] { new { lineId = -1, countedQuantity = 8m } } });
        Assert.Equal(HttpStatusCode.Conflict, save.Status);
        // The refused finish and save leave the session open as a Draft.
        Assert.Equal("Draft", (await node.SendAsync(HttpMethod.Get, $"{Counts}/{id}", terminal)).Body.GetProperty("status").GetString());
    }

    [Fact]
    public async Task CountSessionRoutesNeedALeaseAndInventoryRights()
    {
        await using var node = await PairedLocalNode.StartAsync();
        // With no lease at all the route answers 401 before any rights are checked.
        Assert.Equal(HttpStatusCode.Unauthorized, (await node.SendAsync(HttpMethod.Get, Counts, null)).Status);
        // A lease holding only CanViewInventory may list counts, but starting one needs more than
        // viewing and answers 403.
        var viewer = await node.LeaseAsync("pos-terminal-2", null, "CanViewInventory");
        Assert.Equal(HttpStatusCode.OK, (await node.SendAsync(HttpMethod.Get, Counts, viewer)).Status);
        var start = await node.SendAsync(HttpMethod.Post, Counts, viewer, StartBody(1m));
        Assert.Equal(HttpStatusCode.Forbidden, start.Status);
        // A lease without inventory rights cannot even list counts.
        var waiter = await node.LeaseAsync("pos-terminal-3", null, "CanCreateNewOrder");
        Assert.Equal(HttpStatusCode.Forbidden, (await node.SendAsync(HttpMethod.Get, Counts, waiter)).Status);
        var owner = await node.LeaseAsync();
        // A non-numeric id and an unknown action both miss the route and answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await node.SendAsync(HttpMethod.Post, Counts + "/abc/save", owner, new { })).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await node.SendAsync(HttpMethod.Post, Counts + "/-1/read", owner, new { })).Status);
        // A start body with no lines reaches the handler and is refused with 409, not 400.
        var invalid = await node.SendAsync(HttpMethod.Post, Counts, owner, new { session = new { lines = Array.Empty<object>() } });
        Assert.Equal(HttpStatusCode.Conflict, invalid.Status);
    }

    [Fact]
    public async Task StockAdjustmentIsTakenByTheStockIntakeAndWaitsForItsCapabilityLease()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        var item = Guid.NewGuid().ToString("D");
        // No bundle has been served yet, so the stock intake has nothing to check the mutation
        // against.
        var unserved = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, StockMutation(terminal, item, 5m));
        // Without the signed inventory inputs nothing is written and the terminal may retry.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, unserved.Status);
        Assert.Equal("edge_pos_inventory_stock_mutation_runtime_unavailable", unserved.Body.GetProperty("result").GetString());
        // knownNotCommitted tells the terminal that nothing was written, so sending the same
        // operation again is allowed.
        Assert.True(unserved.Body.GetProperty("knownNotCommitted").GetBoolean());

        // With the bootstrap and the authority served, the mutation gets past the runtime check
        // and stops at the next one, its capability lease.
        node.Serve("pos-bootstrap-v1", PosBundlePayloads.Bootstrap(terminal), terminal);
        node.Serve("pos-inventory-authority-v1", Authority(node, terminal), terminal);
        var adjusted = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, StockMutation(terminal, item, 5m));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, adjusted.Status);
        Assert.Equal("edge_pos_inventory_stock_mutation_capability_lease_unavailable", adjusted.Body.GetProperty("result").GetString());
        // terminal false marks the 503 as retryable, and no receipt id is issued because nothing
        // was written.
        Assert.False(adjusted.Body.GetProperty("terminal").GetBoolean());
        Assert.Equal(JsonValueKind.Null, adjusted.Body.GetProperty("receiptId").ValueKind);
        // The missing lease makes the node ask the cloud for one; the recorded request names the
        // stock-mutation command type.
        var leaseRequests = node.Cloud.To(HybridEdgeOfflineCapabilityLeaseCloudClientV2.LeasePath);
        Assert.NotEmpty(leaseRequests);
        Assert.Equal("inventory.stock-mutation", leaseRequests[0].Body.GetProperty("commandType").GetString());

        // A payload that names another item than the envelope is refused as final.
        var mismatched = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal,
            StockMutation(terminal, item, 5m, Guid.NewGuid().ToString("D")));
        Assert.Equal(HttpStatusCode.BadRequest, mismatched.Status);
        Assert.True(mismatched.Body.GetProperty("terminal").GetBoolean());
        Assert.Equal("edge_pos_inventory_stock_mutation_body_invalid", mismatched.Body.GetProperty("result").GetString());
        // Without a lease the operation is refused with 401 before its body is checked.
        var unleased = await node.SendAsync(HttpMethod.Post, "/local-node/operations", null, StockMutation(terminal, item, 5m));
        Assert.Equal(HttpStatusCode.Unauthorized, unleased.Status);
    }

    [Fact]
    public async Task PurchaseOrderIsTakenByItsIntake()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        var order = Guid.NewGuid().ToString("D");
        // Builds a purchase-order Cancel envelope; the payload's expected revision is 1, so only a
        // baseVersion of "1" agrees with it.
        object Operation(string baseVersion) => new
        {
            operationId = Guid.NewGuid().ToString("D"), deviceId = terminal.DeviceId, userId = terminal.UserId.ToString("D"),
            entityType = "purchase-order", entityId = order, operationType = "purchase-order.lifecycle", baseVersion,
            payload = JsonDocument.Parse(HybridEdgePosPurchaseOrderLifecyclePayloadV1.CreateCanonicalPayload(
                new("Cancel", null, 1, [], null, null, order, null))).RootElement,
            idempotencyKey = Guid.NewGuid().ToString("D"), schemaVersion = 1, createdAtUtc = DateTimeOffset.UtcNow,
        };

        // baseVersion "1" matches the payload, so the command is well formed.
        var cancelled = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, Operation("1"));
        // A well-formed command without its signed stock read locally is sent on online, not refused as malformed.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, cancelled.Status);
        // 422 with no receipt id: no signed stock read is served here, so the node writes nothing
        // and the command goes on to the cloud.
        Assert.Equal("purchase_order_lifecycle_signed_snapshot_unavailable", cancelled.Body.GetProperty("result").GetString());
        Assert.Equal(JsonValueKind.Null, cancelled.Body.GetProperty("receiptId").ValueKind);
        // The envelope's base version must be the payload's expected revision.
        var stale = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, Operation("2"));
        Assert.Equal(HttpStatusCode.BadRequest, stale.Status);
        Assert.Equal("purchase_order_lifecycle_body_invalid", stale.Body.GetProperty("result").GetString());
    }

    [Fact]
    public async Task InventoryAuthorityBundleIsServedToTheTerminal()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        // The same element is served and kept for comparison with what the terminal reads back.
        var authority = Authority(node, terminal);
        node.Serve("pos-inventory-authority-v1", authority, terminal);

        var read = await node.SendAsync(HttpMethod.Get, "/local-node/bundles/pos-inventory-authority", terminal);
        Assert.Equal(HttpStatusCode.OK, read.Status);
        Assert.Equal("pos-inventory-authority-v1", read.Body.GetProperty("manifest").GetProperty("bundleType").GetString());
        // The bundle route returns the payload as base64 of its canonical JSON, so it is decoded
        // and parsed before the comparison.
        var served = JsonDocument.Parse(Convert.FromBase64String(read.Body.GetProperty("payloadCanonicalJsonBase64").GetString()!));
        // Matching generation hashes show the terminal received the payload that was served.
        Assert.Equal(authority.GetProperty("generationSha256").GetString(), served.RootElement.GetProperty("generationSha256").GetString());
    }

    [Fact]
    public async Task AvailabilityIsUnavailableWithoutALocalView()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        // No local availability view exists on a fresh node, so the route answers 503 with its own
        // error code.
        var availability = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/inventory/availability", terminal);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, availability.Status);
        Assert.Equal("inventory-availability-local-unavailable", availability.Body.GetProperty("error").GetString());
        // A lease holding only CanManageKitchen is forbidden from reading availability.
        var waiter = await node.LeaseAsync("pos-terminal-2", null, "CanManageKitchen");
        Assert.Equal(HttpStatusCode.Forbidden,
            (await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/inventory/availability", waiter)).Status);
    }

    /// <summary>The signed inventory authority of the terminal's user, with no stocked item yet.</summary>
    private static JsonElement Authority(PairedLocalNode node, LocalNodeTerminal terminal)
    {
        // Issued-at is taken in whole seconds, five seconds back, and the authority runs 30
        // minutes from it; for example, 12:00:07.6 becomes 12:00:02, expiring 12:30:02.
        var issued = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5);
        // Web options give camelCase names, which is why the served payload is read through
        // "generationSha256".
        return JsonSerializer.SerializeToElement(
            new PosInventoryAuthorityPayloadV1(
                new PosInventoryAuthorityScopeV1(PairedLocalNode.BusinessId, null, node.NodeId, terminal.DeviceId,
                    terminal.UserId.ToString("D"), EdgeUserScopeV1.ComputeSha256(terminal.UserId), PairedLocalNode.RoleVersion),
                issued, issued.AddMinutes(30), ImmutableArray<PosInventoryAuthorityItemV1>.Empty),
            JsonSerializerOptions.Web);
    }

    /// <summary>
    /// A single Product line with the given baseline quantity and a new item sync id on every call.
    /// </summary>
    private static object StartBody(decimal baseline) => new
    {
        session = new
        {
            note = "Akşam sayımı",
            lines = new[]
            {
                new { itemType = "Product", itemSyncId = Guid.NewGuid().ToString("D"), itemId = 1, baselineQuantity = baseline, itemName = "Ayran" },
            },
        },
    };

    /// <summary>
    /// Stock-mutation envelope for item: the payload's itemStableSyncId falls back to the
    /// envelope's entity id unless payloadItem is given, which is how the mismatch case is built.
    /// baseVersion "1" agrees with expectedItemVersion 1.
    /// </summary>
    private static object StockMutation(LocalNodeTerminal terminal, string item, decimal delta, string? payloadItem = null) => new
    {
        operationId = Guid.NewGuid().ToString("D"),
        deviceId = terminal.DeviceId,
        userId = terminal.UserId.ToString("D"),
        entityType = "inventory-item",
        entityId = item,
        operationType = "inventory.stock-mutation",
        baseVersion = "1",
        payload = new
        {
            action = "ManualAdjustment",
            expectedInventorySnapshotSha256 = new string('a', 64),
            expectedItemVersion = 1,
            itemKind = "Product",
            itemStableSyncId = payloadItem ?? item,
            negativeStockPolicy = "Reject",
            note = (string?)null,
            parentProductStableSyncId = (string?)null,
            quantityDelta = delta,
            reason = "Sayım farkı",
        },
        idempotencyKey = Guid.NewGuid().ToString("D"),
        schemaVersion = 1,
        createdAtUtc = DateTimeOffset.UtcNow,
    };
}
