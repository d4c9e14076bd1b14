/*
 * Converts a POS order create command into the edge order-create body and reports the outcome as a
 * result holding a success flag, a reason code and the body. Map rejects null commands and
 * uninitialized collections. It then builds each item and the optional delivery context through
 * the body types' Create methods, turning any ArgumentException from them into the invalid result.
 * After building, it compares every mapped field of the body with the command and fails if any
 * differs, so input a Create method alters in any way ends as invalid. The result type accepts
 * only allowlisted failure reasons and hides the body in ToString.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The private constructor means results come only from Success or Failure. A true IsSuccess
/// therefore always pairs with AvailableReason and a non-null Body, and a false one with a null
/// Body.
/// </summary>
internal sealed class HybridEdgePosOrderCreateBodyMapResult
{
    /// <summary>
    /// Reason codes; Failure checks its argument against the two failure codes.
    /// </summary>
    internal const string AvailableReason = "edge_pos_order_body_available";
    internal const string InvalidReason = "edge_pos_order_body_invalid";
    internal const string CampaignsUnsupportedReason = "edge_pos_order_campaigns_unsupported";

    private HybridEdgePosOrderCreateBodyMapResult(
        bool isSuccess,
        string reason,
        HybridEdgePosOrderCreateBodyV1? body)
    {
        IsSuccess = isSuccess;
        Reason = reason;
        Body = body;
    }

    internal bool IsSuccess { get; }
    internal string Reason { get; }
    internal HybridEdgePosOrderCreateBodyV1? Body { get; }

    internal static HybridEdgePosOrderCreateBodyMapResult Success(
        HybridEdgePosOrderCreateBodyV1 body)
    {
        ArgumentNullException.ThrowIfNull(body);
        return new HybridEdgePosOrderCreateBodyMapResult(
            isSuccess: true,
            AvailableReason,
            body);
    }

    internal static HybridEdgePosOrderCreateBodyMapResult Failure(string reason)
    {
        // The available reason and any unknown text both throw. For example,
        // Failure("edge_pos_order_body_available") raises ArgumentOutOfRangeException instead of
        // building a failed result.
        if (reason is not (InvalidReason or CampaignsUnsupportedReason))
            throw new ArgumentOutOfRangeException(
                nameof(reason),
                "The POS order body mapping reason is not allowlisted.");
        return new HybridEdgePosOrderCreateBodyMapResult(
            isSuccess: false,
            reason,
            body: null);
    }

    /// <summary>
    /// Prints the flag and reason, but never the order body.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgePosOrderCreateBodyMapResult)} {{ " +
           $"{nameof(IsSuccess)} = {IsSuccess}, {nameof(Reason)} = {Reason}, " +
           $"{nameof(Body)} = [PROTECTED] }}";
}

internal static class HybridEdgePosOrderCreateBodyMapper
{
    internal static HybridEdgePosOrderCreateBodyMapResult Map(PosOrderCreateCommand? command)
    {
        // Default arrays are caught up front. Enumerating them would throw an exception that the
        // ArgumentException handler below does not catch.
        if (command is null
            || command.Items.IsDefault
            || command.AppliedCampaignStableSyncIds.IsDefault)
            return Invalid();
        // Null items are rejected before the item lambda dereferences them.
        if (command.Items.Any(static item => item is null))
            return Invalid();
        // Only ArgumentException and its subclasses, such as ArgumentNullException and
        // ArgumentOutOfRangeException, become the invalid result. Any other exception propagates
        // to the caller.
        try
        {
            // Select is lazy; ToImmutableArray forces it here, inside the try, so exceptions from
            // item creation are caught.
            var items = command.Items.Select(item =>
            {
                // Thrown as ArgumentException so the handler below maps an uninitialized option
                // list to invalid, just as the top-level checks do for other collections.
                if (item.OptionStableSyncIds.IsDefault)
                    throw new ArgumentException(
                        "The option identity collection is not initialized.",
                        nameof(item));
                return HybridEdgePosOrderCreateItemV1.Create(
                    item.ProductStableSyncId,
                    item.VariantStableSyncId,
                    item.OptionStableSyncIds,
                    item.Quantity,
                    item.Notes,
                    item.MenuStableSyncId,
                    item.MenuInstance,
                    item.MenuItemSyncId,
                    item.MenuItemInstanceIndex,
                    item.MenuItemSelectionType,
                    item.MenuChoiceGroupName,
                    item.ExtraCharge);
            }).ToImmutableArray();
            var body = HybridEdgePosOrderCreateBodyV1.Create(
                command.OrderType,
                command.TableStableSyncId,
                command.CustomerStableSyncId,
                command.AppliedCampaignStableSyncIds,
                items,
                command.Notes,
                command.TakeAwayDisplayName,
                command.Delivery is null
                    ? null
                    : HybridEdgePosOrderDeliveryContextV1.Create(
                        command.Delivery.AddressLine1,
                        command.Delivery.AddressLine2,
                        command.Delivery.District,
                        command.Delivery.City,
                        command.Delivery.PostalCode,
                        command.Delivery.DeliveryNotes,
                        command.Delivery.EstimatedDeliveryMinutes,
                        command.Delivery.PaymentMethod),
                command.RequestedInitialPreparationStatus);
            // A body that was built but does not reproduce the command exactly is reported as
            // invalid, not as success.
            return PreservesExactInput(command, body)
                ? HybridEdgePosOrderCreateBodyMapResult.Success(body)
                : Invalid();
        }
        catch (ArgumentException)
        {
            return Invalid();
        }
    }

    private static bool PreservesExactInput(
        PosOrderCreateCommand command,
        HybridEdgePosOrderCreateBodyV1 body)
    {
        // Strings are compared ordinally, so "dine-in" and "Dine-In" differ. Campaign ids must
        // match in order: the same ids reordered fail. Item counts are compared first because Zip
        // stops at the shorter sequence and would otherwise ignore extra items.
        if (!string.Equals(body.OrderType, command.OrderType, StringComparison.Ordinal)
            || !string.Equals(body.TableStableSyncId, command.TableStableSyncId, StringComparison.Ordinal)
            || !string.Equals(body.CustomerStableSyncId, command.CustomerStableSyncId, StringComparison.Ordinal)
            || !string.Equals(body.Notes, command.Notes, StringComparison.Ordinal)
            || !string.Equals(body.TakeAwayDisplayName, command.TakeAwayDisplayName, StringComparison.Ordinal)
            || !string.Equals(
                body.RequestedInitialPreparationStatus,
                command.RequestedInitialPreparationStatus,
                StringComparison.Ordinal)
            || !PreservesExactDelivery(body.Delivery, command.Delivery)
            || !body.AppliedCampaignStableSyncIds.SequenceEqual(
                command.AppliedCampaignStableSyncIds,
                StringComparer.Ordinal)
            || body.Items.Length != command.Items.Length)
            return false;
        // Items are paired by position, so the body must keep the command's item order.
        return body.Items.Zip(command.Items).All(static pair => PreservesExactInput(pair.First, pair.Second));
    }

    /// <summary>
    /// Checks each item field the mapper copies. Quantity, ExtraCharge and the menu indexes use ==,
    /// and the option ids must match in order.
    /// </summary>
    private static bool PreservesExactInput(
        HybridEdgePosOrderCreateItemV1 body,
        PosOrderItemCreateCommand command)
        => string.Equals(body.ProductStableSyncId, command.ProductStableSyncId, StringComparison.Ordinal)
            && string.Equals(body.VariantStableSyncId, command.VariantStableSyncId, StringComparison.Ordinal)
            && body.Quantity == command.Quantity
            && body.ExtraCharge == command.ExtraCharge
            && string.Equals(body.Notes, command.Notes, StringComparison.Ordinal)
            && body.OptionStableSyncIds.SequenceEqual(command.OptionStableSyncIds, StringComparer.Ordinal)
            && string.Equals(body.MenuStableSyncId, command.MenuStableSyncId, StringComparison.Ordinal)
            && body.MenuInstance == command.MenuInstance
            && string.Equals(body.MenuItemSyncId, command.MenuItemSyncId, StringComparison.Ordinal)
            && body.MenuItemInstanceIndex == command.MenuItemInstanceIndex
            && string.Equals(body.MenuItemSelectionType, command.MenuItemSelectionType, StringComparison.Ordinal)
            && string.Equals(body.MenuChoiceGroupName, command.MenuChoiceGroupName, StringComparison.Ordinal);

    /// <summary>
    /// Two null deliveries match. One null and one present fail. Otherwise every delivery field
    /// must be equal.
    /// </summary>
    private static bool PreservesExactDelivery(
        HybridEdgePosOrderDeliveryContextV1? body,
        PosOrderDeliveryCreateCommand? command)
        => body is null
            ? command is null
            : command is not null
                && body.AddressLine1 == command.AddressLine1
                && body.AddressLine2 == command.AddressLine2
                && body.District == command.District
                && body.City == command.City
                && body.PostalCode == command.PostalCode
                && body.DeliveryNotes == command.DeliveryNotes
                && body.EstimatedDeliveryMinutes == command.EstimatedDeliveryMinutes
                && body.PaymentMethod == command.PaymentMethod;

    /// <summary>
    /// The invalid reason is allowlisted, so this call never throws from the Failure check.
    /// </summary>
    private static HybridEdgePosOrderCreateBodyMapResult Invalid()
        => HybridEdgePosOrderCreateBodyMapResult.Failure(
            HybridEdgePosOrderCreateBodyMapResult.InvalidReason);
}
