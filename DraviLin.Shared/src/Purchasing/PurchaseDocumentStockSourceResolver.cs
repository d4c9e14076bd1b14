/*
 * Checks a purchase line's chosen stock source, and for a variant its parent product, then picks
 * the one inventory item that stock should post to. Resolve returns either that item with the
 * variant id and a hash of the deciding fields, or only an issue for the line; IsValid tells the
 * two apart.
 */
namespace DraviLin.Shared.Purchasing;

public sealed record PurchaseDocumentSourceResolution(
    PurchaseDocumentStockSource? Source,
    Guid? MatchedVariantId,
    string? ConfigurationSha256,
    PurchaseDocumentIssue? Issue)
{
    public bool IsValid => Source is not null && Issue is null;
}

public static class PurchaseDocumentStockSourceResolver
{
    /// <summary>
    /// Resolves the schema-defined product/variant choice into one authoritative inventory item.
    /// </summary>
    public static PurchaseDocumentSourceResolution Resolve(
        Guid lineId,
        PurchaseDocumentStockSource selected,
        PurchaseDocumentStockSource? parent = null)
    {
        ArgumentNullException.ThrowIfNull(selected);

        // Every rejection has this shape, with no source, variant or hash and only an issue tied
        // to the line's stockSourceId field, so IsValid is false.
        PurchaseDocumentSourceResolution Invalid(string code, string message) => new(
            null,
            null,
            null,
            new PurchaseDocumentIssue(lineId, "stockSourceId", code, message));

        // Undefined kinds, non-stock items, empty ids and inactive sources are rejected before any
        // variant check runs.
        if (!Enum.IsDefined<PurchaseStockKind>(selected.Kind) || selected.Kind == PurchaseStockKind.NonStock || selected.Id == Guid.Empty || !selected.IsActive)
        {
            return Invalid(
                "stock_source_inactive",
                "Seçilen stok kaynağı bulunamadı veya aktif değil.");
        }

        var inventoryItem = selected;
        Guid? variantId = null;

        if (selected.Kind == PurchaseStockKind.ProductVariant)
        {
            // The parent is not looked up here: the caller must pass the active product whose id
            // matches the variant's ParentProductId.
            if (parent is null || parent.Kind != PurchaseStockKind.Product || parent.Id != selected.ParentProductId || !parent.IsActive)
            {
                return Invalid(
                    "variant_parent_invalid",
                    "Varyantın bağlı olduğu ürün bulunamadı veya aktif değil.");
            }

            if (!parent.HasVariants || !parent.StockTrackingEnabled)
            {
                return Invalid(
                    "variant_stock_unavailable",
                    "Bu varyant doğrudan stok girişi kullanmıyor; ürünün stok kaynağını kontrol ediniz.");
            }

            // A null UsesProductStock means the variant's stock location was never chosen, so the
            // line cannot resolve yet.
            if (selected.UsesProductStock == null)
            {
                return Invalid(
                    "inventory_unit_configuration_required",
                    "Varyantın stok kaynağını ürün düzenleme ekranında seçiniz.");
            }

            variantId = selected.Id;
            // variantId keeps the selected variant even when stock posts to the parent, which
            // happens when UsesProductStock is true.
            inventoryItem = selected.UsesProductStock.Value ? parent : selected;
        }

        if (!inventoryItem.StockTrackingEnabled || inventoryItem.HasRecipe)
        {
            return Invalid(
                "direct_stock_required",
                "Bu kalem doğrudan stok takibi kullanmıyor; satın alınan hammaddeyi veya stoklu ürünü seçiniz.");
        }

        // A product with variants holds stock itself only when the variants share it; otherwise a
        // variant must be chosen.
        if (inventoryItem.Kind == PurchaseStockKind.Product && inventoryItem.HasVariants && !inventoryItem.HasSharedVariantStock)
        {
            return Invalid(
                "variant_selection_required",
                "Bu ürünün stokları varyantlarında tutuluyor; ilgili varyantı seçiniz.");
        }

        if (inventoryItem.UnitId is null || inventoryItem.UnitId == Guid.Empty || string.IsNullOrWhiteSpace(inventoryItem.UnitSymbol))
        {
            return Invalid(
                "inventory_unit_configuration_required",
                "Stok kaynağının geçerli temel ölçü birimini tanımlayınız.");
        }

        // The versioned hash covers the selection and the resolved item's settings, so a change to
        // any of them gives a different ConfigurationSha256.
        var payloadHash = PurchaseDocumentIdentity.GetPayloadHash(new
        {
            Version = 1,
            selected.Kind,
            selected.Id,
            selected.UsesProductStock,
            selected.ParentProductId,
            InventoryKind = inventoryItem.Kind,
            InventoryId = inventoryItem.Id,
            inventoryItem.UnitId,
            inventoryItem.StockTrackingEnabled,
            inventoryItem.HasRecipe,
            inventoryItem.HasVariants,
            inventoryItem.HasSharedVariantStock
        });

        return new(inventoryItem, variantId, payloadHash, null);
    }
}
