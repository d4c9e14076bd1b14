/*
 * Decides whether an inventory mutation signs a stock delta applied to current stock. The decision
 * uses the action, reason, item kind, negative-stock policy, and whether a parent product exists.
 */
namespace DraviLin.Edge.Contracts.Transport;

/// <summary>Canonical rule for whether an inventory command signs a stock delta.</summary>
public static class HybridEdgeInventoryStockDeltaRuleV1
{
    public const string ProductEditReason = "ProductEdit";

    public static bool AppliesOnCurrentStock(
        string action,
        string? reason,
        string itemKind,
        string negativeStockPolicy,
        bool hasParentProduct)
    {
        // A "ProductEdit" reason, trimmed and matched case-insensitively, overrides every other
        // input. A null reason falls through to the action rules.
        if (string.Equals(reason?.Trim(), ProductEditReason, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Other strings are compared case-sensitively. For example, ManualAdjustment on a Product
        // under ClampToZero with no parent gives true, while the same item under Reject gives
        // false. RecordWaste needs Reject, and any other action gives false.
        return action switch
        {
            "ManualAdjustment" => (itemKind == "Product" && negativeStockPolicy == "ClampToZero" && !hasParentProduct)
                || (itemKind == "Ingredient" && negativeStockPolicy == "Reject" && !hasParentProduct)
                || (itemKind == "ProductVariant" && negativeStockPolicy == "Reject" && hasParentProduct),
            "RecordWaste" => negativeStockPolicy == "Reject"
                && ((itemKind is "Product" or "Ingredient") && !hasParentProduct
                    || (itemKind == "ProductVariant" && hasParentProduct)),
            _ => false
        };
    }

    public static bool AppliesOnCurrentStock(HybridEdgePosInventoryStockMutationPayloadV1 payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // A parent exists whenever ParentProductStableSyncId is non-null.
        return AppliesOnCurrentStock(payload.Action, payload.Reason, payload.ItemKind,
            payload.NegativeStockPolicy, payload.ParentProductStableSyncId is not null);
    }
}
