namespace DraviLin.Shared.Services;

/// <summary>
/// Defaults derived from a business sector.
/// </summary>
public sealed record SectorDefaults(
    bool AllowDineIn,
    bool AllowTakeaway,
    bool AllowDelivery,
    bool KitchenModuleEnabled,
    bool DeliveryModuleEnabled,
    bool RecipeManagementEnabled,
    bool StockTrackingEnabled,
    bool StockModuleEnabled,
    bool CustomerManagementEnabled,
    bool QrMenuModuleEnabled,
    int RecommendedPackageId);
