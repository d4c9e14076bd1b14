/*
 * PascalCase values for inventory stock mutations: the kind of item changed, whether a negative
 * result is rejected or clamped to zero, and the mutation action (manual adjustment, waste, or
 * physical count).
 */
namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgePosInventoryItemKindsV1
{
    public const string Product = "Product";
    public const string ProductVariant = "ProductVariant";
    public const string Ingredient = "Ingredient";
}

public static class HybridEdgePosInventoryNegativeStockPoliciesV1
{
    public const string Reject = "Reject";
    public const string ClampToZero = "ClampToZero";
}

public static class HybridEdgePosInventoryStockMutationActionsV1
{
    public const string ManualAdjustment = "ManualAdjustment";
    public const string RecordWaste = "RecordWaste";
    public const string PhysicalCount = "PhysicalCount";
}
