using System.Net;
using System.Net.Http;

namespace DraviLin.Tests.Bridge.InventoryCustomers;

/// <summary>A purchase document previewed from a terminal through /local-node/purchase-documents/preview.</summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class PurchaseDocumentPreviewTests
{
    private const string PreviewPath = "/local-node/purchase-documents/preview";

    [Fact]
    public async Task PreviewWithoutTheSignedStockCatalogAnswersThatItNeedsTheCloud()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();

        // No signed stock and recipe catalog is held and the cloud serves none.
        var preview = await node.SendAsync(HttpMethod.Post, PreviewPath, terminal, new
        {
            documentId = Guid.NewGuid(),
            expectedRevision = 0,
            supplierId = Guid.NewGuid(),
            documentType = "Invoice",
            documentNumber = "A-1",
            documentDate = "2026-12-01",
            calculation = new
            {
                currency = "TRY", baseCurrency = "TRY", exchangeRate = 1m, documentDiscountNet = 0m, includeTaxInCost = false,
                lines = Array.Empty<object>(),
            },
        });

        Assert.Equal(HttpStatusCode.Conflict, preview.Status);
        Assert.False(string.IsNullOrWhiteSpace(preview.Body.GetProperty("error").GetString()));
    }
}
