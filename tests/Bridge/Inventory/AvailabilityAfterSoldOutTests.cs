/*
 * Drives a paired local node over its HTTP endpoints. A terminal is leased, writer authority is
 * held, and a bootstrap bundle with the stock module and an inventory catalog are served for that
 * terminal. The availability view is read once before the command. A canonical sold-out command
 * envelope is then posted for the bundle's product under the terminal's device and user. Posting
 * is retried while the node answers 503. Reading the view again must show the single product
 * explicitly sold out, though the catalog itself is unchanged.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Tests.Bridge.InventoryCustomers;

namespace DraviLin.Tests.Bridge.Inventory;

/// <summary>
/// A product set sold out on this node shows sold out on /local-node/hybrid-edge/inventory/availability
/// while the signed catalog still has it on sale.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class AvailabilityAfterSoldOutTests
{
    private const string AvailabilityPath = "/local-node/hybrid-edge/inventory/availability";

    [Fact]
    public async Task AProductSetSoldOutHereShowsSoldOutOnTheAvailabilityRead()
    {
        // The terminal lease comes first because both bundles and the command are bound to that
        // terminal.
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        await node.HoldWriterAuthorityAsync();
        node.Serve("pos-bootstrap-v1", PosBundlePayloads.Bootstrap(terminal, stockModule: true), terminal, "pos-bootstrap-v1-1");
        // The catalog bundle id gets a fresh suffix on every run.
        node.Serve("pos-inventory-order-lifecycle-catalog-v2", InventoryAvailabilityTests.Catalog(node, terminal), terminal,
            "pos-inventory-order-lifecycle-catalog-v2-" + Guid.NewGuid().ToString("N"));
        var before = await node.SendAsync(HttpMethod.Get, AvailabilityPath, terminal);

        // The canonical payload names the bundle's product and sets its sold-out flag to true.
        using var payload = JsonDocument.Parse(HybridEdgePosProductSoldOutPayloadV1.CreateCanonicalPayload(
            new HybridEdgePosProductSoldOutPayloadV1(PosBundlePayloads.ProductId, true)));
        // Fresh GUIDs give the command its own identifiers. The actor binding ties it to this
        // business, node, terminal device and user. The issue time is cut to whole milliseconds by
        // the Unix-milliseconds round trip.
        var envelope = HybridEdgeOperationalCommandEnvelope.Create(
            HybridEdgePosProductSoldOutContractV1.CommandType, HybridEdgePosProductSoldOutContractV1.CommandContractVersion,
            HybridEdgePosProductSoldOutContractV1.PayloadSchemaVersion, HybridEdgePosProductSoldOutContractV1.EngineVersion,
            Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"), HybridEdgePosProductSoldOutContractV1.AggregateType,
            PosBundlePayloads.ProductId, 1,
            new HybridEdgeOperationalActorBinding(PairedLocalNode.BusinessId, null, node.NodeId, terminal.DeviceId,
                terminal.UserId.ToString("D"), PairedLocalNode.RoleVersion),
            HybridEdgePairedLocalOperationalAuthorityCompatibilityV1.CreateBinding(), [],
            DateTimeOffset.FromUnixTimeMilliseconds(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), payload.RootElement);
        // The posted body is the envelope's exact canonical UTF-8 JSON.
        var body = Encoding.UTF8.GetString(envelope.GetCanonicalJsonUtf8());
        // Until the command's capability lease is held (fetched after the first answer) it answers 503.
        var soldOut = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, body);
        // At most 50 retries 100 ms apart, about five seconds in all, and only while the answer
        // stays 503.
        for (var attempt = 0; attempt < 50 && soldOut.Status == HttpStatusCode.ServiceUnavailable; attempt++)
        {
            await Task.Delay(100);
            soldOut = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, body);
        }

        var after = await node.SendAsync(HttpMethod.Get, AvailabilityPath, terminal);

        // The response body becomes the failure message, so a refusal shows the node's reason.
        Assert.True(soldOut.Status == HttpStatusCode.Accepted, soldOut.Body.ToString());
        Assert.True(after.Status == HttpStatusCode.OK, after.Body.ToString());
        // Requires exactly one product in the view and returns its isExplicitlySoldOut flag.
        static bool SoldOut(JsonElement view) =>
            Assert.Single(view.GetProperty("products").EnumerateArray()).GetProperty("isExplicitlySoldOut").GetBoolean();
        Assert.False(SoldOut(before.Body));
        Assert.True(SoldOut(after.Body));
    }
}
