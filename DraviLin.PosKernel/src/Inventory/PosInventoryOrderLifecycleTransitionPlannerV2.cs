/*
 * Decides the stock action for order lifecycle events: whether a status change consumes stock, and
 * whether a cancellation or refund releases the reservation, records waste or restores stock. All
 * status checks are exact ordinal string matches. PlanItemCancellation routes its cases into the
 * PlanCancellation overloads. PlanRefund takes a cancellation action the caller has already worked
 * out and uses it as its fallback.
 */
using System;
using System.Collections.Generic;

namespace DraviLin.PosKernel.Inventory;

/// <summary>Order lifecycle stock action kernel parity V3.7.0'da sabit release sözleşmesini V2 platform kökünde taşır.</summary>
public static class PosInventoryOrderLifecycleTransitionPlannerV2
{
    /// <summary>
    /// Only the pair Pending → Delivered returns true; any other pair returns false, including null
    /// values or different casing.
    /// </summary>
    public static bool ShouldConsumeOnDeliveryTransition(
        string previousPreparationStatus,
        string resultingPreparationStatus)
    {
        return previousPreparationStatus == "Pending"
            && resultingPreparationStatus == "Delivered";
    }

    /// <summary>
    /// True only on entering Preparing from any other status, null included; Preparing → Preparing
    /// returns false, so a repeated update does not consume again.
    /// </summary>
    public static bool ShouldConsumeOnItemStatusTransition(
        string previousStatus,
        string resultingStatus)
    {
        return !string.Equals(
                previousStatus,
                "Preparing",
                StringComparison.Ordinal)
            && string.Equals(
                resultingStatus,
                "Preparing",
                StringComparison.Ordinal);
    }

    public static PosInventoryOrderLifecycleActionV2 PlanCancellation(
        bool isPreparationWorkflowBypassed,
        string itemStatus,
        string preparationStatus)
    {
        // Unless the workflow is bypassed, this is waste when the item is Preparing or preparation
        // has left Pending. For example, item "Pending" with preparation "Delivered" gives waste,
        // while "Pending"/"Pending" gives release.
        var waste = !isPreparationWorkflowBypassed
            && (string.Equals(
                    itemStatus,
                    "Preparing",
                    StringComparison.Ordinal)
                || !string.Equals(
                    preparationStatus,
                    "Pending",
                    StringComparison.Ordinal));
        return waste
            ? PosInventoryOrderLifecycleActionV2.RecordAuthorizedWaste
            : PosInventoryOrderLifecycleActionV2.Release;
    }

    public static PosInventoryOrderLifecycleActionV2 PlanItemCancellation(
        bool kitchenModuleEnabled,
        bool isPreparationWorkflowBypassed,
        string itemStatus,
        string preparationStatus,
        bool isReservationFullyConsumed = false)
    {
        // Consumption is irreversible. When kitchen preparation and delivery confirmation
        // already settled the full reservation, delegate to existing fail-closed branches
        // (Preparing guard / waste planner) instead of silently releasing.
        if (isReservationFullyConsumed)
            return PlanCancellation(isPreparationWorkflowBypassed, itemStatus, preparationStatus, isReservationFullyConsumed);

        // Without the kitchen module, a non-bypassed item that is not Preparing and whose
        // preparation is ReadyForDelivery is released, where the general rule below would record
        // waste.
        if (!kitchenModuleEnabled
            && !isPreparationWorkflowBypassed
            && !string.Equals(
                itemStatus,
                "Preparing",
                StringComparison.Ordinal)
            && string.Equals(
                preparationStatus,
                "ReadyForDelivery",
                StringComparison.Ordinal))
        {
            return PosInventoryOrderLifecycleActionV2.Release;
        }

        return PlanCancellation(
            isPreparationWorkflowBypassed,
            itemStatus,
            preparationStatus);
    }

    public static PosInventoryOrderLifecycleActionV2 PlanCancellation(
        bool isPreparationWorkflowBypassed,
        string itemStatus,
        string preparationStatus,
        bool isReservationFullyConsumed)
    {
        // A fully consumed reservation always becomes waste, whatever the statuses.
        if (isReservationFullyConsumed)
            return PosInventoryOrderLifecycleActionV2.RecordAuthorizedWaste;

        return PlanCancellation(
            isPreparationWorkflowBypassed,
            itemStatus,
            preparationStatus);
    }

    public static PosInventoryOrderLifecycleActionV2 PlanRefund(
        bool? returnToStock,
        PosInventoryOrderLifecycleActionV2 cancellation)
    {
        // Only an explicit true restores stock; false and null both fall back to the cancellation
        // action.
        return returnToStock == true
            ? PosInventoryOrderLifecycleActionV2.RestoreRefunded
            : cancellation;
    }

    public static bool? ReturnToStockDefault(
        IEnumerable<PosInventoryItemKind> componentKinds)
    {
        ArgumentNullException.ThrowIfNull(componentKinds);
        var hasInventoryComponent = false;
        // The first Ingredient returns false at once. Otherwise the result is true if there was at
        // least one kind, and null for an empty sequence.
        foreach (var kind in componentKinds)
        {
            if (kind == PosInventoryItemKind.Ingredient)
                return false;
            hasInventoryComponent = true;
        }

        return hasInventoryComponent ? true : null;
    }
}
