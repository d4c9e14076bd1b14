namespace DraviLin.Shared.DTOs;

/// <summary>
/// Operational entry points a business may use, as evaluated by
/// BusinessOperationalCapabilityPolicy. None grants nothing.
/// </summary>
public readonly record struct BusinessOperationalCapabilities(
    bool TableManagementAvailable,
    bool PosFloorAvailable,
    bool FastServiceEntryAvailable,
    bool PickupEntryAvailable,
    bool DeliveryEntryAvailable,
    bool FoodPlatformOpsAvailable)
{
    public static BusinessOperationalCapabilities None => default;
}
