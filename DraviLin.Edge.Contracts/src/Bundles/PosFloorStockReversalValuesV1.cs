/*
 * Lowercase string values for floor stock reversals: the kind of reversal, the kind of item a
 * reversal targets, and one fixed identifier reserved for the campaign discount payment type.
 */
namespace DraviLin.Edge.Contracts.Bundles;

public static class PosFloorStockReversalKindsV1
{
    public const string None = "none";
    public const string Direct = "direct";
    public const string Recipe = "recipe";
    public const string Composite = "composite";
    public const string Unsupported = "unsupported";
}

public static class PosFloorStockReversalTargetKindsV1
{
    public const string Product = "product";
    public const string Variant = "variant";
    public const string Ingredient = "ingredient";
}

public static class PosFloorReservedStableIdentitiesV1
{
    public const string CampaignDiscountPaymentTypeSyncId = "ca6d0000-0000-4000-8000-000000000001";
}
