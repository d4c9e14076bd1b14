using DraviLin.Shared.Enums;

namespace DraviLin.Shared.Authorization;

/// <summary>
/// Physical table-workflow authority, deliberately independent of the licence
/// order modes that may also publish a table QR menu.
/// </summary>
public readonly record struct BusinessTableWorkflowCapabilities(
    bool TableManagementAvailable,
    bool PosFloorAvailable);

/// <summary>
/// The single business x licence x setting product rule. UI modules, final
/// actions and cached read authority must all evaluate their own input
/// authoritatively against this model.
/// </summary>
public static class BusinessOperationalCapabilityPolicy
{
    /// <summary>
    /// Fast service needs a non-retail business, food-platform work needs a restaurant, and every
    /// entry point requires the POS module; dine-in gates fast service and food-platform work
    /// alike.
    /// </summary>
    public static Shared.DTOs.BusinessOperationalCapabilities Evaluate(
        BusinessType businessType,
        bool posModuleEnabled,
        bool qrMenuModuleEnabled,
        bool allowDineIn,
        bool allowTakeaway,
        bool allowDelivery)
    {
        // Table capabilities come from the shared table-workflow rule so both entry points agree.
        var tableWorkflow = EvaluateTableWorkflow(
            businessType,
            posModuleEnabled,
            qrMenuModuleEnabled,
            allowDineIn);

        var isRetail = businessType == BusinessType.Retail;
        return new Shared.DTOs.BusinessOperationalCapabilities(
            TableManagementAvailable: tableWorkflow.TableManagementAvailable,
            PosFloorAvailable: tableWorkflow.PosFloorAvailable,
            FastServiceEntryAvailable:
                !isRetail && posModuleEnabled && allowDineIn,
            PickupEntryAvailable: posModuleEnabled && allowTakeaway,
            DeliveryEntryAvailable: posModuleEnabled && allowDelivery,
            FoodPlatformOpsAvailable:
                businessType == BusinessType.Restaurant
                && posModuleEnabled
                && allowDineIn);
    }

    public static BusinessTableWorkflowCapabilities EvaluateTableWorkflow(
        BusinessType businessType,
        bool posModuleEnabled,
        bool qrMenuModuleEnabled,
        bool allowDineIn)
    {
        // General businesses qualify only when dine-in is allowed; Retail and other types never
        // qualify.
        var hasSeatedServiceProfile = businessType is
            BusinessType.Restaurant or BusinessType.Veterinary or BusinessType.Salon
            || (businessType == BusinessType.General && allowDineIn);

        // Retail has no table workflow and no table setting can re-enable it.
        if (!hasSeatedServiceProfile)
        {
            return new BusinessTableWorkflowCapabilities(false, false);
        }

        // Table management needs dine-in plus either module, so a QR-menu-only business still
        // manages tables but gets no POS floor.
        var tableManagement = allowDineIn
            && (posModuleEnabled || qrMenuModuleEnabled);
        var posFloor = posModuleEnabled && allowDineIn;

        return new BusinessTableWorkflowCapabilities(
            TableManagementAvailable: tableManagement,
            PosFloorAvailable: posFloor);
    }
}
