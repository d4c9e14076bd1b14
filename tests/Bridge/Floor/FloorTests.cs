/*
 * Drives the node's floor endpoints over HTTP against a loopback cloud the tests script. Bundle
 * tests make the cloud serve a signed bundle with node.Serve, then count requests with
 * node.Cloud.To(path) to tell node-answered reads from cloud fetches. Table reads need the floor
 * screen bundle fetched first, because they answer from the node's copy of it. Reservation tests
 * map cloud paths to a status and body, with null for any other path. They call
 * BridgeGuestServiceFollower.DispatchOnceAsync to pull the reservation list and resend queued
 * seats. Permission and policy checks lease a second terminal with one narrow permission, or apply
 * a newer runtime policy as a heartbeat would.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared.HybridEdge;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Floor;

/// <summary>
/// The floor screen through the local-node API: the signed floor bundles, the one-table read over
/// the floor screen copy, and the reservations with their seating.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class FloorTests
{
    /// <summary>
    /// Fixed sync ids let the payload and the assertions name the same tables and order.
    /// </summary>
    private static readonly Guid TableSyncId = Guid.Parse("0b7d5c1e-3f2a-4e6b-9c8d-1a2b3c4d5e6f");
    private static readonly Guid BusyTableSyncId = Guid.Parse("1c8e6d2f-4a3b-4f7c-8d9e-2b3c4d5e6f70");
    /// <summary>
    /// The cloud path the node fetches the floor bundle from: the bundle prefix plus the current
    /// route segment for pos-floor-v3, or the bare prefix if none is known.
    /// </summary>
    private static readonly string FloorBundleCloudPath = HybridEdgeBundleCloudFetcher.BundlePathPrefix +
        (EdgeBundleRouteSegments.TryGetCurrentRouteSegment("pos-floor-v3", out var segment) ? segment : null);
    private static readonly Guid OrderSyncId = Guid.Parse("2d9f7e30-5b4c-4a8d-9eaf-3c4d5e6f7081");

    [Fact]
    public async Task Floor_bundle_is_served_as_the_cloud_signed_it_and_kept_by_the_node_while_the_cloud_is_away()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        // The cloud will answer pos-floor-v3 with this payload, signed, for this terminal.
        node.Serve("pos-floor-v3", new { floor = "Salon" }, terminal);

        var first = await node.SendAsync(HttpMethod.Get, "/local-node/bundles/pos-floor", terminal);
        var second = await node.SendAsync(HttpMethod.Get, "/local-node/bundles/pos-floor", terminal);

        Assert.Equal(HttpStatusCode.OK, first.Status);
        Assert.Equal("pos-floor-v3", first.Body.GetProperty("manifest").GetProperty("bundleType").GetString());
        // The payload comes back as base64 of its canonical JSON, so decoding it gives the exact
        // signed text.
        Assert.Equal("{\"floor\":\"Salon\"}", Encoding.UTF8.GetString(
            Convert.FromBase64String(first.Body.GetProperty("payloadCanonicalJsonBase64").GetString()!)));
        Assert.Equal(HttpStatusCode.OK, second.Status);
        // An equal signature shows the node passed on the cloud's bytes unchanged.
        Assert.Equal(first.Body.GetProperty("signature").ToString(), second.Body.GetProperty("signature").ToString());
        // The second read comes from the node's verified copy, not from the cloud again.
        Assert.Single(node.Cloud.To(FloorBundleCloudPath));
        // With the cloud away, even a forced refresh is answered from that copy.
        await node.Cloud.DisposeAsync();
        // The refresh header asks for a new fetch; with the cloud disposed, the node answers from
        // its kept copy.
        var away = await node.SendAsync(HttpMethod.Get, "/local-node/bundles/pos-floor", terminal, null, ("X-Hybrid-Edge-Bundle-Refresh", "1"));
        Assert.Equal(HttpStatusCode.OK, away.Status);
        Assert.Equal(first.Body.GetProperty("signature").ToString(), away.Body.GetProperty("signature").ToString());
    }

    [Fact]
    public async Task Floor_bundle_stops_when_the_cloud_policy_turns_edge_reads_off_and_needs_a_lease()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        node.Serve("pos-floor-v3", new { floor = "Salon" }, terminal);

        // No terminal token: refused before any feature check.
        var anonymous = await node.SendAsync(HttpMethod.Get, "/local-node/bundles/pos-floor", null);
        // From here the node runs under a policy with edge cache reads off.
        ApplyPolicyWithoutEdgeReads(node);
        var disabled = await node.SendAsync(HttpMethod.Get, "/local-node/bundles/pos-floor", terminal);

        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.Status);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, disabled.Status);
        Assert.Equal("edge_bundle_feature_disabled", disabled.Body.GetProperty("error").GetString());
        // Neither refused read reached the cloud for the bundle.
        Assert.Empty(node.Cloud.To(FloorBundleCloudPath));
    }

    [Fact]
    public async Task Table_read_names_one_table_of_the_floor_screen_copy()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        // Table reads answer from the floor screen copy, so it must be fetched first.
        await LoadFloorScreenAsync(node, terminal);

        var byId = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/operational-read/table?tableId=7", terminal);
        // The sync id is sent in "D" form: hyphenated, with no braces.
        var bySyncId = await node.SendAsync(
            HttpMethod.Get, "/local-node/hybrid-edge/operational-read/table?tableSyncId=" + BusyTableSyncId.ToString("D"), terminal);

        Assert.Equal(HttpStatusCode.OK, byId.Status);
        Assert.Equal("Masa 7", byId.Body.GetProperty("table").GetProperty("name").GetString());
        Assert.Equal(PairedLocalNode.BusinessId, byId.Body.GetProperty("businessId").GetInt32());
        // A free table either has no currentOrder or has it as null.
        Assert.False(byId.Body.TryGetProperty("currentOrder", out var free) && free.ValueKind != JsonValueKind.Null);
        Assert.Equal(HttpStatusCode.OK, bySyncId.Status);
        Assert.Equal(8, bySyncId.Body.GetProperty("table").GetProperty("id").GetInt32());
        // The busy table names the order on it.
        Assert.Equal(OrderSyncId.ToString("D"), bySyncId.Body.GetProperty("currentOrder").GetProperty("syncId").GetString());
        // The version comes from order 501 in the copy's order list.
        Assert.Equal(3, bySyncId.Body.GetProperty("currentOrder").GetProperty("version").GetInt32());
    }

    [Fact]
    public async Task Table_read_refuses_unknown_tables_other_spellings_and_staff_without_the_floor()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        // This terminal holds only CanViewInventory.
        var stocker = await node.LeaseAsync("pos-terminal-2", null, "CanViewInventory");
        await LoadFloorScreenAsync(node, terminal);

        // Table 9 is not on the board, so the answer is not found.
        var unknown = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/operational-read/table?tableId=9", terminal);
        // Only the plain spelling of an id matches the route: "07" and "0" are answered as unknown
        // routes, not as table lookups.
        var leadingZero = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/operational-read/table?tableId=07", terminal);
        var zero = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/operational-read/table?tableId=0", terminal);
        // Table 7 exists; the refusal comes from the stocker's missing permission.
        var forbidden = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/operational-read/table?tableId=7", stocker);

        Assert.Equal(HttpStatusCode.NotFound, unknown.Status);
        Assert.Equal(HttpStatusCode.NotFound, leadingZero.Status);
        Assert.Equal("local_node_route_not_found", leadingZero.Body.GetProperty("error").GetString());
        Assert.Equal("local_node_route_not_found", zero.Body.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, forbidden.Status);
        Assert.Equal("edge_pos_local_operational_table_forbidden", forbidden.Body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Reservations_follow_the_cloud_and_a_seat_reaches_it()
    {
        // One instant anchors every reservation time, so the window checks do not drift while the
        // test runs.
        var now = DateTimeOffset.UtcNow;
        // The handler answers by request path and gives null for any other path.
        await using var node = await PairedLocalNode.StartAsync(request => request.Path switch
        {
            "/api/v1/hybrid-edge/local-current/floor-reservations" => (HttpStatusCode.OK, Reservations(now)),
            "/api/v1/hybrid-edge/local-current/floor-reservations/11/seat" => (HttpStatusCode.OK,
                new HybridEdgeLocalCurrentFloorReservationSeatResponseV1(11, "Completed", null, null).ToJsonUtf8()),
            _ => null,
        });
        var terminal = await node.LeaseAsync();
        // The follower pulls the reservation list; until it has, the node reports the list as not
        // ready.
        await node.Services.GetRequiredService<BridgeGuestServiceFollower>().DispatchOnceAsync(CancellationToken.None);

        var list = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/floor-reservations", terminal);
        var seat = await node.SendAsync(HttpMethod.Post, "/local-node/hybrid-edge/floor-reservations/11/seat", terminal, new { });
        var after = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/floor-reservations", terminal);
        // A second tap on an arrival already seated.
        var again = await node.SendAsync(HttpMethod.Post, "/local-node/hybrid-edge/floor-reservations/11/seat", terminal, new { });

        Assert.Equal(HttpStatusCode.OK, list.Status);
        // The reservation that began longer ago than the late window is left out.
        Assert.Equal([11, 12], list.Body.GetProperty("reservations").EnumerateArray().Select(r => r.GetProperty("id").GetInt32()));
        // Rows keep the cloud's order and carry the guest's name.
        Assert.Equal("Ayşe", list.Body.GetProperty("reservations")[0].GetProperty("guestName").GetString());
        Assert.Equal(HttpStatusCode.OK, seat.Status);
        Assert.Equal("Completed", seat.Body.GetProperty("status").GetString());
        // Once seated, 11 leaves the list.
        Assert.Equal([12], after.Body.GetProperty("reservations").EnumerateArray().Select(r => r.GetProperty("id").GetInt32()));
        // Seated once: a repeated tap is answered from the node without asking the cloud again.
        Assert.Equal(HttpStatusCode.OK, again.Status);
        // Only the first tap reached the cloud.
        Assert.Single(node.Cloud.To("/api/v1/hybrid-edge/local-current/floor-reservations/11/seat"));
    }

    [Fact]
    public async Task A_seat_the_cloud_cannot_take_now_is_queued_once_and_sent_when_it_is_back_and_a_refusal_is_passed_on()
    {
        var now = DateTimeOffset.UtcNow;
        // Flipping this turns the cloud's answer for seating 11 from 503 to 200.
        var cloudBack = false;
        await using var node = await PairedLocalNode.StartAsync(request => request.Path switch
        {
            "/api/v1/hybrid-edge/local-current/floor-reservations" => (HttpStatusCode.OK, Reservations(now)),
            "/api/v1/hybrid-edge/local-current/floor-reservations/11/seat" => cloudBack
                ? (HttpStatusCode.OK, new HybridEdgeLocalCurrentFloorReservationSeatResponseV1(11, "Completed", null, null).ToJsonUtf8())
                : (HttpStatusCode.ServiceUnavailable, null),
            "/api/v1/hybrid-edge/local-current/floor-reservations/12/seat" => (HttpStatusCode.Conflict,
                new HybridEdgeLocalCurrentFloorReservationSeatResponseV1(12, null, "Masa dolu.", "table_occupied").ToJsonUtf8()),
            _ => null,
        });
        var terminal = await node.LeaseAsync();
        var follower = node.Services.GetRequiredService<BridgeGuestServiceFollower>();
        // The first dispatch loads the list while the cloud still refuses seat 11.
        await follower.DispatchOnceAsync(CancellationToken.None);

        // The cloud's 503 makes the node queue the seat and answer 202 with status Pending.
        var queued = await node.SendAsync(HttpMethod.Post, "/local-node/hybrid-edge/floor-reservations/11/seat", terminal, new { });
        // The repeat is also accepted but not queued again, as the pending count of 1 shows.
        var queuedAgain = await node.SendAsync(HttpMethod.Post, "/local-node/hybrid-edge/floor-reservations/11/seat", terminal, new { });
        // A 409 refusal is returned to the terminal with its error code; it is not queued.
        var refused = await node.SendAsync(HttpMethod.Post, "/local-node/hybrid-edge/floor-reservations/12/seat", terminal, new { });
        // The queued arrival already drops out of the list while it waits.
        var offline = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/floor-reservations", terminal);
        cloudBack = true;
        // With the cloud back, this dispatch resends the queued seat.
        await follower.DispatchOnceAsync(CancellationToken.None);
        var online = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/floor-reservations", terminal);

        Assert.Equal(HttpStatusCode.Accepted, queued.Status);
        Assert.Equal("Pending", queued.Body.GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.Accepted, queuedAgain.Status);
        Assert.Equal(HttpStatusCode.Conflict, refused.Status);
        Assert.Equal("table_occupied", refused.Body.GetProperty("errorCode").GetString());
        Assert.Equal(1, offline.Body.GetProperty("pendingSeatCount").GetInt32());
        Assert.Equal([12], offline.Body.GetProperty("reservations").EnumerateArray().Select(r => r.GetProperty("id").GetInt32()));
        // The queued arrival went to the cloud once more when it was back, and is seated now.
        Assert.Equal(2, node.Cloud.To("/api/v1/hybrid-edge/local-current/floor-reservations/11/seat").Length);
        Assert.Equal(0, online.Body.GetProperty("pendingSeatCount").GetInt32());
        Assert.Equal([12], online.Body.GetProperty("reservations").EnumerateArray().Select(r => r.GetProperty("id").GetInt32()));
    }

    [Fact]
    public async Task Reservations_tell_not_ready_from_not_enabled_and_need_an_order_permission()
    {
        // Never set in this test, so the cloud answers the list with 404 throughout.
        var cloudHasReservations = false;
        await using var node = await PairedLocalNode.StartAsync(request =>
            request.Path == "/api/v1/hybrid-edge/local-current/floor-reservations" && !cloudHasReservations
                ? (HttpStatusCode.NotFound, null)
                : null);
        var terminal = await node.LeaseAsync();
        var stocker = await node.LeaseAsync("pos-terminal-2", null, "CanViewInventory");

        // No dispatch has run yet: the node has no answer from the cloud.
        var notReady = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/floor-reservations", terminal);
        await node.Services.GetRequiredService<BridgeGuestServiceFollower>().DispatchOnceAsync(CancellationToken.None);
        // After the cloud's 404 the node reports reservations as not enabled, a different error
        // from not ready.
        var notEnabled = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/floor-reservations", terminal);
        // With no list held, seating is answered as not found.
        var seatNotReady = await node.SendAsync(HttpMethod.Post, "/local-node/hybrid-edge/floor-reservations/11/seat", terminal, new { });
        // An inventory-only terminal lacks the order permission reservations need.
        var forbidden = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/floor-reservations", stocker);
        var anonymous = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/floor-reservations", null);

        Assert.Equal(HttpStatusCode.ServiceUnavailable, notReady.Status);
        Assert.Equal("floor_reservations_not_ready", notReady.Body.GetProperty("error").GetString());
        Assert.Equal("floor_reservations_not_enabled", notEnabled.Body.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.NotFound, seatNotReady.Status);
        Assert.Equal(HttpStatusCode.Forbidden, forbidden.Status);
        Assert.Equal("guest_service_permission_required", forbidden.Body.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.Status);
    }

    /// <summary>A newer cloud runtime policy, applied as a heartbeat applies it, with edge cache reads off.</summary>
    private static void ApplyPolicyWithoutEdgeReads(PairedLocalNode node)
    {
        var configuration = node.Host.Configuration;
        var paired = configuration.GetConfiguration();
        // Revision 2 for this node's business, cloud device, node id and session revision, with
        // edge cache reads off.
        var policy = HybridEdgeRuntimePolicyV1.Create(2, DateTimeOffset.UtcNow, PairedLocalNode.BusinessId,
            PairedLocalNode.CloudDeviceId, paired.LocalNode.NodeId, paired.DeviceSessionRevision,
            edgeCacheReadsEnabled: false, false, [], false, false, false);
        // The policy arrives inside an "ok" heartbeat answer; true means the node applied it.
        Assert.True(configuration.TryApplyHybridEdgeRuntimePolicy(
            BridgeDeviceSessionEvidence.Capture(paired), new BridgeHeartbeatResponseV1("ok", policy), out _));
    }

    /// <summary>The cloud signs the floor screen copy and the terminal opens the floor screen, as it does first.</summary>
    private static async Task LoadFloorScreenAsync(PairedLocalNode node, LocalNodeTerminal terminal)
    {
        // The terminal's first read of the floor screen bundle makes the node fetch and keep the
        // signed copy.
        node.Serve("pos-floor-screen-read-v1", FloorScreenPayload(terminal), terminal);
        var screen = await node.SendAsync(HttpMethod.Get, "/local-node/bundles/pos-floor-screen", terminal);
        Assert.Equal(HttpStatusCode.OK, screen.Status);
    }

    /// <summary>The floor screen copy the cloud signs: its table board, table 7 free and table 8 with an order.</summary>
    private static object FloorScreenPayload(LocalNodeTerminal terminal) =>
        PosBundlePayloads.FloorScreen(
            terminal,
            new object[]
            {
                new
                {
                    // Table 7 has no order fields, so it reads as free.
                    id = 7, syncId = TableSyncId, name = "Masa 7", capacity = 4, isActive = true,
                    status = "Available", businessId = PairedLocalNode.BusinessId, position = 1,
                    createdAt = "2026-01-01T09:00:00Z",
                },
                new
                {
                    id = 8, syncId = BusyTableSyncId, occupyingOrderSyncId = OrderSyncId, name = "Masa 8",
                    capacity = 2, isOccupied = true, isActive = true, status = "Occupied",
                    businessId = PairedLocalNode.BusinessId, position = 2, createdAt = "2026-01-01T09:00:00Z",
                    hasActiveOrder = true, activeOrderId = 501, currentOrderId = 501,
                    orderTotalAmount = 150m, amountDue = 150m, hasUnpaidAmount = true,
                },
            },
            new object[]
            {
                new
                {
                    // Order 501 points back at table 8; its version 3 is what the table read
                    // reports.
                    id = 501, syncId = OrderSyncId, orderNumber = "12", businessId = PairedLocalNode.BusinessId,
                    tableId = 8, tableSyncId = BusyTableSyncId, tableName = "Masa 8", orderType = "DineIn",
                    status = "Preparing", totalAmount = 150m, finalAmount = 150m, amountDue = 150m, version = 3,
                },
            });

    /// <summary>The cloud's reservation list: one begun long ago, one now, one later.</summary>
    private static byte[] Reservations(DateTimeOffset now)
    {
        // Drops the fraction of a second, e.g. 12:00:00.750 becomes 12:00:00, and keeps the offset
        // at UTC.
        var at = DateTimeOffset.FromUnixTimeSeconds(now.ToUnixTimeSeconds());
        // Three reservations: 10 from 40 minutes before to 40 after, 11 from 5 minutes before to
        // 85 after, 12 Pending from 60 to 150 minutes after.
        return new HybridEdgeLocalCurrentFloorReservationsResponseV1(
            1, PairedLocalNode.BusinessId, at, at.AddHours(3), 120, 15,
            [
                new HybridEdgeLocalCurrentFloorReservationV1(10, 3, at.AddMinutes(-40), at.AddMinutes(40), "Mehmet", 2, "Confirmed", null),
                new HybridEdgeLocalCurrentFloorReservationV1(11, 7, at.AddMinutes(-5), at.AddMinutes(85), "Ayşe", 4, "Confirmed", "Cam kenarı"),
                new HybridEdgeLocalCurrentFloorReservationV1(12, 8, at.AddMinutes(60), at.AddMinutes(150), "Can", null, "Pending", null),
            ]).ToJsonUtf8();
    }
}
