using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Tests.Bridge.InventoryCustomers;

/// <summary>What a terminal may still sell, read from /local-node/hybrid-edge/inventory/availability.</summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class InventoryAvailabilityTests
{
    private const string AvailabilityPath = "/local-node/hybrid-edge/inventory/availability";

    [Fact]
    public async Task AvailabilityIsProjectedFromTheSignedCatalogAndTheStockOthersHold()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        // The product's own stock: 10 on hand, 3 held by other orders, 2 taken per portion.
        node.Serve("pos-inventory-order-lifecycle-catalog-v2", Catalog(node, terminal), terminal,
            "pos-inventory-order-lifecycle-catalog-v2-" + Guid.NewGuid().ToString("N"));

        var availability = await node.SendAsync(HttpMethod.Get, AvailabilityPath, terminal);

        Assert.True(availability.Status == HttpStatusCode.OK, availability.Body.ToString());
        Assert.Equal("local-operational", availability.Body.GetProperty("authority").GetString());
        var component = Assert.Single(availability.Body.GetProperty("components").EnumerateArray());
        Assert.Equal(7m, component.GetProperty("availableToSellBaseQuantity").GetDecimal());
        var product = Assert.Single(availability.Body.GetProperty("products").EnumerateArray());
        Assert.Equal(PosBundlePayloads.ProductId, product.GetProperty("productStableSyncId").GetString());
        Assert.Equal(3m, product.GetProperty("availableOrderQuantity").GetDecimal());
    }

    internal static JsonElement Catalog(PairedLocalNode node, LocalNodeTerminal terminal)
    {
        var issuedAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        const string unit = "c0ffee00-0000-4000-8000-0000000000aa";
        return JsonSerializer.SerializeToElement(new PosInventoryOrderLifecycleCatalogPayloadV2(
            new PosInventoryOrderLifecycleCatalogScopeV2(
                PairedLocalNode.BusinessId, null, node.NodeId, PosInventoryOrderLifecycleDeviceIdentityV2.Normalize(node.NodeId, terminal.DeviceId),
                terminal.UserId.ToString("D"), EdgeUserScopeV1.ComputeSha256(terminal.UserId), PairedLocalNode.RoleVersion, true),
            issuedAt, issuedAt.AddHours(8),
            [new PosInventoryCatalogEntityRevisionPayloadV2("Product", PosBundlePayloads.ProductId, null, 1, new string('e', 64), true, false, false)],
            [new PosInventoryCatalogComponentRevisionPayloadV2(
                new string('1', 64), "c0ffee00-0000-4000-8000-0000000000bb", "Product", PosBundlePayloads.ProductId,
                PosBundlePayloads.ProductId, null, null, null, 1, new string('2', 64), "Product", PosBundlePayloads.ProductId,
                unit, 2m, 1, new string('3', 64), true, false, 10m, 3m, 0, new string('4', 64))],
            []), JsonSerializerOptions.Web);
    }
}
