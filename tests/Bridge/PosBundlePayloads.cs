using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Tests.Bridge;

/// <summary>
/// Payloads of the signed bundles the cloud serves a terminal's user, built from the bundle
/// contracts and written as the cloud writes them (web JSON), for <see cref="PairedLocalNode.Serve"/>.
/// </summary>
internal static class PosBundlePayloads
{
    /// <summary>The one category and product of the test menu.</summary>
    internal const string CategoryId = "c0ffee00-0000-4000-8000-000000000001";
    internal const string ProductId = "c0ffee00-0000-4000-8000-000000000002";
    internal const decimal ProductPrice = 85m;

    /// <summary>
    /// The bootstrap of a restaurant with takeaway and dine-in, for the terminal's user; with
    /// <paramref name="stockModule"/> its orders move stock through the inventory lifecycle.
    /// </summary>
    internal static JsonElement Bootstrap(
        LocalNodeTerminal terminal, bool owner = true, bool stockModule = false, params string[] permissions)
        => Bootstrap(terminal, null, owner, stockModule, permissions);

    /// <summary>
    /// The bootstrap whose offline user set lists the terminal's user with a password credential
    /// under the SHA-256 of the identifier the user signs in with offline (none when null).
    /// </summary>
    internal static JsonElement Bootstrap(
        LocalNodeTerminal terminal, string? offlineIdentifierSha256, bool owner, bool stockModule, string[] permissions)
    {
        var scope = EdgeUserScopeV1.ComputeSha256(terminal.UserId);
        var capturedAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // A user who signs in offline is listed under the offline user scope of the user id.
        var users = ImmutableArray.Create(new PosOfflineUserPrincipalV1(
            offlineIdentifierSha256 is null
                ? scope
                : DraviLin.Edge.Contracts.Transport.HybridEdgeOfflineUserVerifierKdfV1.ComputeUserScopeSha256(terminal.UserId.ToString("D")),
            PairedLocalNode.RoleVersion, owner, "Kasiyer", offlineIdentifierSha256 is not null,
            [offlineIdentifierSha256 ?? new string('a', 64)], [.. permissions]));
        return Write(new PosBootstrapPayloadV1(
            new PosBootstrapScopeV1(PairedLocalNode.BusinessId, null, scope, PairedLocalNode.RoleVersion),
            new PosBootstrapBusinessSnapshotV1(
                PairedLocalNode.BusinessId, "Lokanta", null, 0,
                posModuleEnabled: true, kitchenModuleEnabled: false, deliveryModuleEnabled: false,
                stockModuleEnabled: stockModule, qrMenuModuleEnabled: false, printerModuleEnabled: false,
                getirProductMappingEnabled: false, allowDineIn: true, allowTakeaway: true, allowDelivery: false,
                customerManagementEnabled: false, stockTrackingEnabled: false, recipeManagementEnabled: false,
                selectedProduct: 1, defaultTaxPercentage: 10m, taxIncludedInPrices: true, defaultCurrency: "TRY",
                timeZone: "Europe/Istanbul", locale: "tr-TR", showProductImagesInPos: false,
                enableBarcodeScanner: false, allowMultiCurrency: false, orderSoundEnabled: false,
                productAddSoundEnabled: false, paymentSoundEnabled: false, qrMenuOrderSoundEnabled: false,
                new PosBootstrapBusinessCapabilitiesV1(true, true, true, true, false, false)),
            new PosBootstrapPrincipalSnapshotV1(scope, PairedLocalNode.RoleVersion, owner, "Kasiyer", permissions),
            new PosOfflineUserSetV1(
                PairedLocalNode.BusinessId, PairedLocalNode.BusinessId, capturedAt, capturedAt.AddHours(8),
                PosOfflineUserSetV1.ComputeRosterVersionSha256(PairedLocalNode.BusinessId, PairedLocalNode.BusinessId, users),
                users)));
    }

    /// <summary>
    /// The menu: one active product, untracked stock, no variants or options; set menus and
    /// campaigns only those given.
    /// </summary>
    internal static JsonElement Catalog(
        LocalNodeTerminal terminal, PosCatalogMenuV1[]? menus = null, PosCatalogCampaignV1[]? campaigns = null) => Write(new PosCatalogPayloadV1(
        new PosCatalogScopeV1(
            PairedLocalNode.BusinessId, null, EdgeUserScopeV1.ComputeSha256(terminal.UserId), PairedLocalNode.RoleVersion),
        PosBundleSectionV1<PosCatalogDataV1>.Available(new PosCatalogDataV1(
            [new PosCatalogCategoryV1(CategoryId, "Ana yemek", null, null, null, null, null, 1, true)],
            [new PosCatalogProductV1(
                ProductId, CategoryId, "Adana kebap", "", ProductPrice, 10m, 1, true, false, null, null,
                ProductPrice, ProductPrice, null, false, false, false, false, "adet", false, false)],
            [], [], [.. menus ?? []], [.. campaigns ?? []])),
        PosBundleSectionV1<PosCatalogPaymentTypesDataV1>.Available(new PosCatalogPaymentTypesDataV1([]))));

    /// <summary>The business settings read: kitchen tickets are not printed automatically.</summary>
    internal static JsonElement IdentitySettings(LocalNodeTerminal terminal)
    {
        object Response(string key) => new
        {
            requestKey = key, status = 200, headers = new { }, body = new { autoPrintKitchenOrders = false },
        };
        return JsonSerializer.SerializeToElement(new
        {
            contractVersion = 1,
            bundleType = "pos-identity-settings-read-v1",
            scope = Scope(terminal),
            capturedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", System.Globalization.CultureInfo.InvariantCulture),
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
                            Response("GET /api/v1/business/settings"),
                            Response("GET /api/v1/business/settings/dto"),
                            Response("GET /api/v1/business/settings/wrapped"),
                        },
                    },
                },
            },
        });
    }

    /// <summary>The inventory lifecycle catalog of the menu: its product sellable, with no recipe, for eight hours.</summary>
    internal static JsonElement InventoryCatalog(PairedLocalNode node, LocalNodeTerminal terminal)
    {
        var issuedAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        return Write(new PosInventoryOrderLifecycleCatalogPayloadV2(
            new PosInventoryOrderLifecycleCatalogScopeV2(
                PairedLocalNode.BusinessId, null, node.NodeId, PosInventoryOrderLifecycleDeviceIdentityV2.Normalize(node.NodeId, terminal.DeviceId),
                terminal.UserId.ToString("D"), EdgeUserScopeV1.ComputeSha256(terminal.UserId), PairedLocalNode.RoleVersion, true),
            issuedAt, issuedAt.AddHours(8),
            [new PosInventoryCatalogEntityRevisionPayloadV2("Product", ProductId, null, 1, new string('e', 64), true, false, false)],
            [], []));
    }

    /// <summary>
    /// The floor screen copy the cloud signs for the terminal's user: its table board answer with
    /// these tables and orders.
    /// </summary>
    internal static object FloorScreen(LocalNodeTerminal terminal, object[] tables, object[] orders) => new
    {
        contractVersion = 1,
        bundleType = "pos-floor-screen-read-v1",
        scope = new
        {
            businessId = PairedLocalNode.BusinessId,
            branchId = (int?)null,
            roleVersion = PairedLocalNode.RoleVersion,
            userScopeSha256 = EdgeUserScopeV1.ComputeSha256(terminal.UserId),
        },
        capturedAtUtc = DateTimeOffset.UtcNow.AddSeconds(-10).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'"),
        resources = new object[]
        {
            new
            {
                name = "responses",
                data = new
                {
                    contractVersion = 1,
                    responses = new object[]
                    {
                        new
                        {
                            requestKey = "GET /api/v1/tables/board",
                            status = 200,
                            headers = new { },
                            body = new { generatedAt = "2026-01-01T10:00:00Z", tables, orders },
                        },
                    },
                },
            },
        },
    };

    private static object Scope(LocalNodeTerminal terminal) => new
    {
        businessId = PairedLocalNode.BusinessId,
        branchId = (int?)null,
        userScopeSha256 = EdgeUserScopeV1.ComputeSha256(terminal.UserId),
        roleVersion = PairedLocalNode.RoleVersion,
    };

    private static JsonElement Write<T>(T payload) => JsonSerializer.SerializeToElement(payload, JsonSerializerOptions.Web);
}
