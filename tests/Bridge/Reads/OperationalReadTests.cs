/*
 * Checks the node's generic operational read, which returns a read bundle the cloud signed for a
 * user, and the operational authority endpoint. The first test reads the printer-settings bundle
 * with the cloud up and again after disposing it, and requires both reads to name the same source
 * generation. The second covers the refusals: a bundle type that is not a read, a user without the
 * needed permission, a read bundle never served, and a call with no lease. The third starts a node
 * with no branch authority bound and expects the authority and readiness endpoints both to report
 * that.
 */
using System.Net;
using System.Net.Http;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Tests.Bridge.Reads;

/// <summary>
/// The operational read: a read bundle as the cloud signed it, with this node's local work joined
/// on, served to the terminal while the cloud is away; and the operational authority it works
/// under.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class OperationalReadTests
{
    private const string ReadPath = "/local-node/hybrid-edge/operational-read";
    private const string PrinterSettingsRead = "/local-node/hybrid-edge/operational-read?bundleType=pos-printer-settings-read-v1";

    [Fact]
    public async Task AReadBundleIsServedAsTheNodesOperationalReadWhileTheCloudIsAway()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        // Served for this terminal's user, so the signed scope matches the lease used for both
        // reads below.
        node.Serve("pos-printer-settings-read-v1", PrinterSettingsReadPayload(terminal), terminal);

        var online = await node.SendAsync(HttpMethod.Get, PrinterSettingsRead, terminal);
        await node.Cloud.DisposeAsync();
        var offline = await node.SendAsync(HttpMethod.Get, PrinterSettingsRead, terminal);

        Assert.Equal(HttpStatusCode.OK, online.Status);
        Assert.Equal("local-operational", online.Body.GetProperty("authority").GetString());
        Assert.Equal("pos-printer-settings-read-v1", online.Body.GetProperty("sourceBundleType").GetString());
        var response = Assert.Single(online.Body.GetProperty("responses").EnumerateArray());
        Assert.Equal("GET /api/v1/printers", response.GetProperty("requestKey").GetString());
        Assert.Equal("Kitchen", Assert.Single(response.GetProperty("body").EnumerateArray()).GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.OK, offline.Status);
        // The same generation id online and offline shows the offline answer is the bundle fetched
        // while the cloud was up.
        Assert.Equal(
            online.Body.GetProperty("sourceGenerationId").GetString(),
            offline.Body.GetProperty("sourceGenerationId").GetString());
    }

    [Fact]
    public async Task AnOperationalReadNeedsAReadBundleItsUserMayReadAndTheCloudGave()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var owner = await node.LeaseAsync();
        // A second lease whose only permission is inventory viewing.
        var stockKeeper = await node.LeaseAsync("pos-terminal-2", null, "Permissions.Inventory.View");
        // The bundle is served for this user, so the refusal below comes from the permission check
        // and not from a missing bundle.
        node.Serve("pos-printer-settings-read-v1", PrinterSettingsReadPayload(stockKeeper), stockKeeper);

        // pos-catalog-v1 is a bundle but not a read bundle, so the node answers BadRequest.
        var notARead = await node.SendAsync(HttpMethod.Get, $"{ReadPath}?bundleType=pos-catalog-v1", owner);
        var forbidden = await node.SendAsync(HttpMethod.Get, PrinterSettingsRead, stockKeeper);
        // A read bundle type the fake cloud was never given; the node answers ServiceUnavailable
        // with edge_bundle_cloud_not_found.
        var neverGiven = await node.SendAsync(HttpMethod.Get, $"{ReadPath}?bundleType=pos-cash-read-v1", owner);
        // No lease at all, so the node answers Unauthorized.
        var anonymous = await node.SendAsync(HttpMethod.Get, PrinterSettingsRead, null);

        Assert.Equal(HttpStatusCode.BadRequest, notARead.Status);
        Assert.Equal(HttpStatusCode.Forbidden, forbidden.Status);
        Assert.Equal("edge_pos_operational_read_forbidden", forbidden.Body.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.ServiceUnavailable, neverGiven.Status);
        Assert.Equal("edge_bundle_cloud_not_found", neverGiven.Body.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.Status);
    }

    [Fact]
    public async Task TheOperationalAuthorityIsUnavailableUntilABranchAuthorityIsBound()
    {
        await using var node = await PairedLocalNode.StartAsync();
        // Unlike the order tests, this test never calls HoldWriterAuthorityAsync, so no branch
        // authority is bound.
        var terminal = await node.LeaseAsync();

        var current = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/operational-authority/current", terminal);
        var readiness = await node.SendAsync(HttpMethod.Get, "/local-node/readiness", terminal);

        Assert.Equal(HttpStatusCode.ServiceUnavailable, current.Status);
        Assert.Equal("branch_authority_not_bound", current.Body.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.ServiceUnavailable, readiness.Status);
        Assert.Equal("LanUnavailable", readiness.Body.GetProperty("state").GetString());
        Assert.Equal("branch_authority_not_bound", readiness.Body.GetProperty("reason").GetString());
    }

    /// <summary>The printer-settings read the cloud signs for the terminal's user: one captured response.</summary>
    private static object PrinterSettingsReadPayload(LocalNodeTerminal terminal) => new
    {
        contractVersion = 1,
        bundleType = "pos-printer-settings-read-v1",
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
                // The single resource whose data carries the captured responses; the read returns
                // its request key and body in its responses array.
                name = "responses",
                data = new
                {
                    contractVersion = 1,
                    responses = new[]
                    {
                        new { requestKey = "GET /api/v1/printers", status = 200, headers = new { }, body = new[] { new { name = "Kitchen", enabled = true } } },
                    },
                },
            },
        },
    };
}
