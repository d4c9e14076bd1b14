/*
 * Previews and posts a purchase document through the local node once the bootstrap, inventory
 * catalog and stock-recipe read bundles are served. PreviewAsync serves those three bundles and
 * posts a single non-stock line; the first test checks the totals the node computes. The second
 * test turns the preview's reviewedRequest, reviewSha256 and postingId into a
 * purchase-document.post envelope, then resends it until the lease the preview prepared is held.
 * Posting depends on values only the preview returns, so the preview always comes first.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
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
    /// <summary>
    /// The preview request names this supplier and the served catalog lists it, so both read the
    /// same value.
    /// </summary>
    private static readonly Guid SupplierId = Guid.Parse("5b1e0000-0000-4000-8000-000000000002");

    [Fact]
    public async Task PreviewIsComputedFromTheSignedStockCatalog()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        var preview = await PreviewAsync(node, terminal, Guid.NewGuid());

        // On failure the assertion message carries the response body.
        Assert.True(preview.Status == HttpStatusCode.OK, preview.Body.ToString());
        // Two at 50 with 20 % tax on top: 100 net, 20 tax, 120 gross; a line with no stock moves none.
        var calculation = preview.Body.GetProperty("preview").GetProperty("calculation");
        // Net 2 × 50 = 100, tax 20 % of 100 = 20, gross 100 + 20 = 120, and the calculation is
        // marked valid.
        Assert.Equal((100m, 20m, 120m, true), (calculation.GetProperty("netTotal").GetDecimal(), calculation.GetProperty("taxTotal").GetDecimal(),
            calculation.GetProperty("grossTotal").GetDecimal(), calculation.GetProperty("isValid").GetBoolean()));
        // The only line is NonStock with no stock source, so no stock effect is produced.
        Assert.Empty(preview.Body.GetProperty("preview").GetProperty("stockEffects").EnumerateArray());
        // The posting id returned here is used as the operation id of the posting envelope in the
        // next test.
        Assert.False(string.IsNullOrEmpty(preview.Body.GetProperty("postingId").GetString()));
    }

    /// <summary>
    /// The reviewed document posted through /local-node/operations: the preview prepares the
    /// posting's capability lease, and the journal takes the posting in.
    /// </summary>
    [Fact]
    public async Task APreviewedDocumentIsPostedAndAccepted()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        await node.HoldWriterAuthorityAsync();
        var documentId = Guid.NewGuid();
        var preview = await PreviewAsync(node, terminal, documentId);
        Assert.True(preview.Status == HttpStatusCode.OK, preview.Body.ToString());

        var reviewed = preview.Body.GetProperty("preview");
        // The posting carries the reviewed request and its review hash exactly as the preview
        // returned them, and a time truncated to whole milliseconds.
        var payload = PurchaseDocumentCommandCodec.Encode(new PurchaseDocumentPostRequest(
            reviewed.GetProperty("reviewedRequest").Deserialize<PurchaseDocumentPreviewRequest>(JsonSerializerOptions.Web)!,
            reviewed.GetProperty("reviewSha256").GetString()!,
            DateTimeOffset.FromUnixTimeMilliseconds(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), []));
        // Looks up the registered descriptor for purchase-document.post, contract version 1 and
        // the posting engine; its fields fill the envelope header below.
        var descriptor = HybridEdgePosCommandRegistryV2.Require("purchase-document.post", 1, "purchase-document-posting-v1");
        using var canonical = JsonDocument.Parse(payload);
        // The envelope uses the preview's posting id as operation id and the document id as
        // entity, with base version 0 to match the preview's expectedRevision 0.
        var envelope = HybridEdgeOperationalCommandEnvelope.Create(
            descriptor.CommandType, descriptor.CommandContractVersion, descriptor.PayloadSchemaVersion, descriptor.EngineVersion,
            preview.Body.GetProperty("postingId").GetString()!, Guid.NewGuid().ToString("D"), "purchase-document",
            documentId.ToString("D"), 0,
            new HybridEdgeOperationalActorBinding(PairedLocalNode.BusinessId, null, node.NodeId, terminal.DeviceId,
                terminal.UserId.ToString("D"), PairedLocalNode.RoleVersion),
            HybridEdgePairedLocalOperationalAuthorityCompatibilityV1.CreateBinding(), [],
            DateTimeOffset.FromUnixTimeMilliseconds(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), canonical.RootElement);
        // The body is a fixed canonical JSON string, so every retry sends the same bytes.
        var body = Encoding.UTF8.GetString(envelope.GetCanonicalJsonUtf8());
        // The preparation the preview queued runs after its answer: until its lease is held the
        // posting answers 503 and is sent again, as a terminal does.
        var posted = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, body);
        // Only 503 is retried, up to 50 times 100 ms apart (about five seconds); any other status
        // ends the loop.
        for (var attempt = 0; attempt < 50 && posted.Status == HttpStatusCode.ServiceUnavailable; attempt++)
        {
            await Task.Delay(100);
            posted = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, body);
        }

        // An accepted posting answers 200 (HybridEdgePurchaseDocumentHostAdapterV1), with its journal receipt.
        Assert.True(posted.Status == HttpStatusCode.OK, posted.Body.ToString());
        Assert.True(posted.Body.GetProperty("accepted").GetBoolean());
        // An accepted posting has a positive journal sequence.
        Assert.True(posted.Body.GetProperty("localSequence").GetInt64() > 0);
    }

    /// <summary>Serves the signed inputs of a purchase document and previews one service line (two at 50, 20 % tax).</summary>
    private static Task<(HttpStatusCode Status, JsonElement Body)> PreviewAsync(
        PairedLocalNode node, LocalNodeTerminal terminal, Guid documentId)
    {
        // Each bundle is served under its own explicit id; the bootstrap has the stock module
        // turned on.
        node.Serve("pos-bootstrap-v1", PosBundlePayloads.Bootstrap(terminal, stockModule: true), terminal, "pos-bootstrap-v1-1");
        node.Serve("pos-inventory-order-lifecycle-catalog-v2", PosBundlePayloads.InventoryCatalog(node, terminal), terminal,
            "pos-inventory-order-lifecycle-catalog-v2-1");
        node.Serve("pos-stock-recipe-read-v1", StockRecipeRead(terminal), terminal, "pos-stock-recipe-read-v1-1");
        return node.SendAsync(HttpMethod.Post, "/local-node/purchase-documents/preview", terminal, new
        {
            documentId,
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
                        // A service line with no stock source or base unit: 2 units at 50, no
                        // discount, 20 % tax added on top.
                        id = Guid.NewGuid(), description = "Nakliye", stockKind = "NonStock", stockSourceId = (Guid?)null,
                        baseUnitId = (Guid?)null, quantity = 2m, freeQuantity = 0m, baseUnitsPerUnit = 1m, unitPrice = 50m,
                        discountAmount = 0m, taxRate = 20m, pricesIncludeTax = false,
                    },
                },
            },
        });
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
                // The "responses" resource holds recorded cloud answers keyed by request; here it
                // holds only the purchase-document catalog GET.
                name = "responses",
                data = new
                {
                    contractVersion = 1,
                    responses = new[]
                    {
                        new
                        {
                            // The recorded catalog answer lists a single supplier, in TRY, with
                            // empty remaining lists.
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
