using System.Net;
using System.Net.Http;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Shared.Purchasing;

namespace DraviLin.Tests.Bridge.Inventory;

/// <summary>
/// A purchase document previewed from a terminal through /local-node/purchase-documents/preview
/// once the cloud serves the signed stock and recipe read: the node computes the preview itself.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class PurchaseDocumentWithCatalogTests
{
    private static readonly Guid SupplierId = Guid.Parse("5b1e0000-0000-4000-8000-000000000002");

    [Fact]
    public async Task PreviewIsComputedFromTheSignedStockCatalog()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        node.Serve("pos-bootstrap-v1", PosBundlePayloads.Bootstrap(terminal, stockModule: true), terminal, "pos-bootstrap-v1-1");
        node.Serve("pos-inventory-order-lifecycle-catalog-v2", PosBundlePayloads.InventoryCatalog(node, terminal), terminal,
            "pos-inventory-order-lifecycle-catalog-v2-1");
        node.Serve("pos-stock-recipe-read-v1", StockRecipeRead(terminal), terminal, "pos-stock-recipe-read-v1-1");
        var line = Guid.NewGuid();

        var preview = await node.SendAsync(HttpMethod.Post, "/local-node/purchase-documents/preview", terminal, new
        {
            documentId = Guid.NewGuid(),
            expectedRevision = 0,
            supplierId = SupplierId,
            documentType = "Invoice",
            documentNumber = "A-1",
            documentDate = "2026-12-01",
            calculation = new
            {
                currency = "TRY", baseCurrency = "TRY", exchangeRate = 1m, documentDiscountNet = 0m, includeTaxInCost = false,
                lines = new[]
                {
                    new
                    {
                        id = line, description = "Nakliye", stockKind = "NonStock", stockSourceId = (Guid?)null, baseUnitId = (Guid?)null,
                        quantity = 2m, freeQuantity = 0m, baseUnitsPerUnit = 1m, unitPrice = 50m, discountAmount = 0m, taxRate = 20m,
                        pricesIncludeTax = false,
                    },
                },
            },
        });

        Assert.True(preview.Status == HttpStatusCode.OK, preview.Body.ToString());
        // Two at 50 with 20 % tax on top: 100 net, 20 tax, 120 gross; a line with no stock moves none.
        var calculation = preview.Body.GetProperty("preview").GetProperty("calculation");
        Assert.Equal((100m, 20m, 120m, true), (calculation.GetProperty("netTotal").GetDecimal(), calculation.GetProperty("taxTotal").GetDecimal(),
            calculation.GetProperty("grossTotal").GetDecimal(), calculation.GetProperty("isValid").GetBoolean()));
        Assert.Empty(preview.Body.GetProperty("preview").GetProperty("stockEffects").EnumerateArray());
        Assert.False(string.IsNullOrEmpty(preview.Body.GetProperty("postingId").GetString()));
    }

    /// <summary>The stock and recipe read the cloud signs: the purchasing catalog of one supplier, no stock source yet.</summary>
    private static object StockRecipeRead(LocalNodeTerminal terminal) => new
    {
        contractVersion = 1,
        bundleType = "pos-stock-recipe-read-v1",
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
                name = "responses",
                data = new
                {
                    contractVersion = 1,
                    responses = new[]
                    {
                        new
                        {
                            requestKey = "GET /api/v1/purchase-documents/catalog", status = 200, headers = new { },
                            body = System.Text.Json.JsonSerializer.SerializeToElement(new PurchaseDocumentCatalog(
                                PairedLocalNode.BusinessId, "TRY", [new PurchaseDocumentSupplier(SupplierId, "Toptanci")], [], []),
                                System.Text.Json.JsonSerializerOptions.Web),
                        },
                    },
                },
            },
        },
    };
}
