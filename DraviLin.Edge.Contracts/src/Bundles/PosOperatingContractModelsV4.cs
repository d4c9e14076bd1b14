/*
 * Defines two immutable records for canonical inventory results: a purchase receipt pairing an
 * operation id with an effects digest, and a stock head for one item's latest applied change. Each
 * checks its fields in its JSON constructor and rejects unknown JSON members.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosInventoryCanonicalPurchaseReceiptV1
{
    [JsonConstructor]
    public PosInventoryCanonicalPurchaseReceiptV1(string operationId, string effectsSha256)
    { OperationId = PosInventoryOrderLifecycleCatalogGuardV2.StableId(operationId, nameof(operationId));
      EffectsSha256 = PosInventoryOrderLifecycleCatalogGuardV2.Sha(effectsSha256, nameof(effectsSha256)); }
    public string OperationId { get; }
    public string EffectsSha256 { get; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosInventoryCanonicalStockHeadV1
{
    [JsonConstructor]
    public PosInventoryCanonicalStockHeadV1(string itemKind, string itemStableSyncId, string operationId,
        long resultingVersion, decimal appliedDelta)
    {
        // Only the three stock item kinds are accepted, matched exactly. Version 1 or below and a
        // zero delta are rejected, so a head always records a real change past the starting
        // version.
        if (itemKind is not "Product" and not "ProductVariant" and not "Ingredient" || resultingVersion <= 1 || appliedDelta == 0M)
            throw new ArgumentException("Canonical stock head is invalid.");
        ItemKind = itemKind; ItemStableSyncId = PosInventoryOrderLifecycleCatalogGuardV2.StableId(itemStableSyncId, nameof(itemStableSyncId));
        OperationId = PosInventoryOrderLifecycleCatalogGuardV2.StableId(operationId, nameof(operationId));
        ResultingVersion = resultingVersion; AppliedDelta = appliedDelta;
    }
    public string ItemKind { get; }
    public string ItemStableSyncId { get; }
    public string OperationId { get; }
    public long ResultingVersion { get; }
    public decimal AppliedDelta { get; }
}
