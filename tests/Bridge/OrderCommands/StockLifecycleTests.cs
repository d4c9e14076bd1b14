using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter.Inventory;
using static DraviLin.Tests.Bridge.OrderCommands.OrderReadAndRepairTests;

namespace DraviLin.Tests.Bridge.OrderCommands;

/// <summary>
/// The stock lifecycle of an order's item (its reservation consumed as the kitchen prepares it),
/// taken into the journal once the Bridge holds the capability lease of the command's action.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class StockLifecycleTests
{
    [Fact]
    public async Task AnItemsReservedStockIsConsumedOnACreatedOrderOnceTheActionsLeaseIsHeld()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        var order = await CreateOrderAsync(node, terminal);
        ServeEmptyFloors(node, terminal);
        var item = await FirstItemAsync(node, terminal, order);
        // Creating the order reserved its two portions (lifecycle version 1) under the signed
        // catalog's revision of the product; the kitchen consumes both.
        var consume = new HybridEdgePosInventoryOrderLifecyclePayloadV2(
            "Consume", null, 2m, new string('0', 64), 1, item, order, PosBundlePayloads.ProductId, [], 2m, null);
        var catalog = JsonSerializer.Deserialize<PosInventoryOrderLifecycleCatalogPayloadV2>(
            PosBundlePayloads.InventoryCatalog(node, terminal), JsonSerializerOptions.Web)!;
        consume = consume with
        {
            ExpectedCatalogRevisionSha256 = PosInventoryOrderLifecycleRuntimeAdapterV2
                .MaterializeCatalog(catalog, PosInventoryOrderLifecycleRuntimeAdapterV2.MapCommand(consume)).Catalog.CatalogRevisionSha256,
        };
        using var payload = JsonDocument.Parse(HybridEdgePosInventoryOrderLifecyclePayloadV2.CreateCanonicalPayload(consume));
        var descriptor = HybridEdgePosCommandRegistryV2.Require("inventory.order-stock-lifecycle", 2, "pos-inventory-order-lifecycle-kernel-v2");
        var body = System.Text.Encoding.UTF8.GetString(HybridEdgeOperationalCommandEnvelope.Create(
            descriptor.CommandType, descriptor.CommandContractVersion, descriptor.PayloadSchemaVersion, descriptor.EngineVersion,
            Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"), "order-item-inventory", item, 1,
            new HybridEdgeOperationalActorBinding(PairedLocalNode.BusinessId, null, node.NodeId, terminal.DeviceId,
                terminal.UserId.ToString("D"), PairedLocalNode.RoleVersion),
            HybridEdgePairedLocalOperationalAuthorityCompatibilityV1.CreateBinding(), [],
            DateTimeOffset.FromUnixTimeMilliseconds(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), payload.RootElement)
            .GetCanonicalJsonUtf8());

        // The first send finds no lease of the action held and has the Bridge ask for it after
        // answering; the terminal sends again (bounded).
        var first = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, body);
        var answer = first;
        for (var attempt = 0; attempt < 50 && answer.Status == HttpStatusCode.ServiceUnavailable; attempt++)
        {
            await Task.Delay(100);
            answer = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, body);
        }

        Assert.Equal(HttpStatusCode.ServiceUnavailable, first.Status);
        Assert.Equal("capability_lease_unavailable", first.Body.GetProperty("reason").GetString());
        Assert.True(answer.Status == HttpStatusCode.Accepted, answer.Body.ToString());
        Assert.True(answer.Body.GetProperty("localSequence").GetInt64() > 0);
    }
}
