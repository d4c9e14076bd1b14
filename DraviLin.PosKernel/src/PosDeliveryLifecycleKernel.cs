/*
 * Decides whether a point-of-sale delivery lifecycle command may be applied to a signed order
 * snapshot, and builds the resulting order as new record copies rather than changing its inputs.
 * The commands are assigning a courier, changing delivery status, marking or undoing item
 * delivery, and confirming customer handover. Evaluate runs a fixed chain of gates in order: input
 * shape, engine and contract versions, context, snapshot, policy, authority, command shape,
 * snapshot and version binding, order type, and lock state. It then hands off to one action
 * method. Every outcome Evaluate returns comes from Accept, Reject or RequiresOnline, which all
 * end in BuildResult. Once the command and pre-state hashes exist, BuildResult also hashes a
 * canonical JSON record of the decision.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public static class PosDeliveryLifecycleKernel
{
    /// <summary>
    /// Must equal context.EngineVersion exactly (ordinal), or Evaluate rejects before any hashing.
    /// It is also written into every hashed result payload.
    /// </summary>
    public const string EngineVersion = "pos-delivery-lifecycle-kernel-v1";
    /// <summary>
    /// Checked against context.ContractVersion the same way. It is part of both the command hash
    /// and the result payload, so changing it changes both digests.
    /// </summary>
    public const string ContractVersion = "pos-delivery-lifecycle-v1";

    /// <summary>
    /// Upper bound on command lines for the three item actions. A command with 501 lines fails
    /// HasValidCommand.
    /// </summary>
    private const int MaximumCommandItems = 500;
    /// <summary>
    /// Length cap used by IsBoundedIdentity and applied directly to BranchId in HasValidContext.
    /// </summary>
    private const int MaximumIdentityLength = 256;
    /// <summary>
    /// Cap shared by the command courier name, the order's courier name and the signed courier
    /// display name.
    /// </summary>
    private const int MaximumCourierNameLength = 100;

    /// <summary>
    /// An order in any of these statuses is locked for every action, including undo, in
    /// IsTerminalDeliveryMutation. Comparison is ordinal, so case must match exactly.
    /// </summary>
    private static readonly HashSet<string> TerminalOrderStatuses = new(
        ["Cancelled", "Refunded", "Merged"],
        StringComparer.Ordinal);

    /// <summary>
    /// If any bound item has one of these statuses, MarkItemsDelivered returns RequiresOnline
    /// rather than a rejection.
    /// </summary>
    private static readonly HashSet<string> OperationallyLockedItemStatuses = new(
        ["Cancelled", "Refunded", "Served"],
        StringComparer.Ordinal);

    /// <summary>
    /// Accepted targets for UpdateStatus, matched case-insensitively after trimming and mapped to
    /// one canonical spelling. OutForDelivery is an alias that yields OnTheWay. Values not listed,
    /// such as Assigned or Cancelled, fail normalization.
    /// </summary>
    private static readonly Dictionary<string, string> AllowedStatusMap = new(
        StringComparer.OrdinalIgnoreCase)
    {
        ["Preparing"] = "Preparing",
        ["ReadyForPickup"] = "ReadyForPickup",
        ["PickedUp"] = "PickedUp",
        ["OnTheWay"] = "OnTheWay",
        ["OutForDelivery"] = "OnTheWay",
        ["Delivered"] = "Delivered",
    };

    /// <summary>
    /// Order statuses in which the assigned courier may move the order to OnTheWay without
    /// delivery-management permission (see IsAssignedCourierOnTheWay).
    /// </summary>
    private static readonly HashSet<string> CourierOnTheWayOpenOrderStatuses = new(
        ["New", "Pending", "Processing", "InProgress", "Ready",
            "Paid", "PartiallyPaid", "PartiallyRefunded"],
        StringComparer.Ordinal);

    /// <summary>
    /// Delivery statuses from which that courier self-service move is allowed. A null delivery
    /// status is allowed separately.
    /// </summary>
    private static readonly HashSet<string> CourierOnTheWayFromDeliveryStatuses = new(
        ["Assigned", "Preparing", "ReadyForPickup", "PickedUp", "OnTheWay"],
        StringComparer.Ordinal);

    /// <summary>
    /// Failures found before the two hashes are computed carry null hashes, and BuildResult then
    /// leaves the result digest empty. The gate order matters. Authority is checked before command
    /// shape, so a user without permission gets a permission outcome even for a malformed command.
    /// </summary>
    public static PosDeliveryLifecycleResult Evaluate(
        PosKernelExecutionContext context,
        PosDeliveryLifecycleCommand command,
        PosDeliveryLifecycleSnapshot snapshot)
    {
        // Must run first, because every later step dereferences context.Policy, snapshot.Order and
        // the item arrays. No order is known yet, so the result carries a null id and version 0.
        if (!HasStructuralInput(context, command, snapshot))
        {
            return Reject(null, null, null, 0, "invalid-kernel-input",
                "The delivery lifecycle kernel input is incomplete.");
        }

        PosDeliveryOrderSnapshot order = snapshot.Order;
        // From here on, rejections echo the order id and version even though the snapshot has not
        // yet been validated.
        if (!string.Equals(context.EngineVersion, EngineVersion, StringComparison.Ordinal))
        {
            return Reject(null, null, order.OrderStableSyncId, order.Version,
                "kernel-version-mismatch", "The delivery lifecycle kernel engine version does not match.");
        }

        if (!string.Equals(context.ContractVersion, ContractVersion, StringComparison.Ordinal))
        {
            return Reject(null, null, order.OrderStableSyncId, order.Version,
                "kernel-contract-mismatch", "The delivery lifecycle kernel contract version does not match.");
        }

        if (!HasValidContext(context))
        {
            return Reject(null, null, order.OrderStableSyncId, order.Version,
                "invalid-kernel-input", "The execution context is not canonical.");
        }

        if (!HasValidSnapshot(snapshot))
        {
            return Reject(null, null, order.OrderStableSyncId, order.Version,
                "invalid-snapshot", "The signed delivery snapshot is invalid.");
        }

        // The hashes are computed only after context and snapshot pass validation. The command
        // hash covers the raw command, so later command-shape rejections still carry it. The
        // pre-state hash covers the whole context and snapshot.
        string commandSha256 = ComputeCommandPayload(command).Sha256Hex;
        string preStateSha256 = ComputePreStatePayload(context, snapshot).Sha256Hex;

        if (!context.Policy.PosModuleEnabled)
        {
            return Reject(commandSha256, preStateSha256, order, "pos-module-disabled",
                "The signed policy does not allow POS operations.");
        }

        if (!context.Policy.DeliveryModuleEnabled)
        {
            return Reject(commandSha256, preStateSha256, order, "delivery-module-disabled",
                "The signed policy does not allow delivery operations.");
        }

        // Any non-null BranchId, even an empty string, is answered with RequiresOnline instead of
        // being decided here.
        if (context.BranchId is not null)
        {
            return RequiresOnline(commandSha256, preStateSha256, order,
                "branch-offline-unsupported", "Branch-scoped delivery lifecycle requires current cloud authority.");
        }

        // ValidateAuthority returns a bare result with no hashes. Only its disposition, code and
        // message are used, and the result is rebuilt here so it carries both digests and the
        // order identity.
        PosDeliveryLifecycleResult? authorityFailure = ValidateAuthority(context, snapshot.Authority, command, order);
        if (authorityFailure is not null)
        {
            return authorityFailure.Disposition == PosDeliveryLifecycleDisposition.RequiresOnline
                ? RequiresOnline(commandSha256, preStateSha256, order,
                    authorityFailure.RejectionCode!, authorityFailure.RejectionMessage!)
                : Reject(commandSha256, preStateSha256, order,
                    authorityFailure.RejectionCode!, authorityFailure.RejectionMessage!);
        }

        if (!HasValidCommand(command))
        {
            return Reject(commandSha256, preStateSha256, order, "invalid-delivery-command",
                "The delivery lifecycle command is not canonical.");
        }

        // Binds the command to one exact signed snapshot by ordinal comparison of the lowercase
        // hex digests. A command prepared against another snapshot fails here before the order
        // version is compared.
        if (!string.Equals(
            command.ExpectedDeliverySnapshotSha256,
            snapshot.SnapshotHash,
            StringComparison.Ordinal))
        {
            return Reject(commandSha256, preStateSha256, order, "delivery-snapshot-mismatch",
                "The command is not bound to the exact signed delivery snapshot.");
        }

        // The order's business must equal the context business. The same business equality was
        // already required of the authority artifact.
        if (order.BusinessId != context.BusinessId)
        {
            return Reject(commandSha256, preStateSha256, order, "order-business-mismatch",
                "The signed order is not bound to this business context.");
        }

        if (!string.Equals(
            command.OrderStableSyncId,
            order.OrderStableSyncId,
            StringComparison.Ordinal))
        {
            return Reject(commandSha256, preStateSha256, order, "order-aggregate-mismatch",
                "The command and signed order do not match.");
        }

        // Optimistic concurrency check. For example, a command expecting version 7 against a
        // snapshot holding version 8 gets stale-order-version.
        if (command.ExpectedOrderVersion != order.Version)
        {
            return Reject(commandSha256, preStateSha256, order, "stale-order-version",
                "The order version is stale.");
        }

        // Besides the per-type rules, this also requires the order currency to equal the policy
        // currency.
        if (!IsOrderTypeAllowed(order, context.Policy, command.Action))
        {
            return Reject(commandSha256, preStateSha256, order, "order-type-disabled",
                "The signed policy does not allow this delivery operation.");
        }

        // Lock check comes after the type check, so the order type is reported first when both
        // would fail.
        if (IsTerminalDeliveryMutation(order, command.Action))
        {
            return Reject(commandSha256, preStateSha256, order, "delivery-order-locked",
                "The delivery order is locked for lifecycle changes.");
        }

        // The discard arm catches enum values outside the five named actions. Such a command only
        // gets this far when it carries no items and no courier fields.
        return command.Action switch
        {
            PosDeliveryLifecycleAction.AssignCourier =>
                AssignCourier(commandSha256, preStateSha256, context, command, snapshot),
            PosDeliveryLifecycleAction.UpdateStatus =>
                UpdateStatus(commandSha256, preStateSha256, context, command, order),
            PosDeliveryLifecycleAction.MarkItemsDelivered =>
                MarkItemsDelivered(commandSha256, preStateSha256, context, command, order),
            PosDeliveryLifecycleAction.UndoDeliveredItems =>
                UndoDeliveredItems(commandSha256, preStateSha256, context, command, order),
            PosDeliveryLifecycleAction.CustomerDelivered =>
                CustomerDelivered(commandSha256, preStateSha256, context, command, order),
            _ => Reject(commandSha256, preStateSha256, order,
                "invalid-delivery-command", "The delivery lifecycle action is unsupported."),
        };
    }

    /// <summary>
    /// Assigns, replaces or clears the courier on a delivery order. If all three courier fields are
    /// null, the assignment is cleared and the signed courier check is skipped.
    /// HasValidCourierCommand has already made the fields all-null or all-set.
    /// </summary>
    private static PosDeliveryLifecycleResult AssignCourier(
        string commandSha256,
        string preStateSha256,
        PosKernelExecutionContext context,
        PosDeliveryLifecycleCommand command,
        PosDeliveryLifecycleSnapshot snapshot)
    {
        PosDeliveryOrderSnapshot order = snapshot.Order;
        if (!string.Equals(order.OrderType, "Delivery", StringComparison.Ordinal))
        {
            return Reject(commandSha256, preStateSha256, order, "order-type-disabled",
                "Courier assignment is only valid for delivery orders.");
        }

        if (IsAssigningCourier(command))
        {
            // An assignment needs a signed courier artifact in the snapshot. Without one the
            // command is deferred online rather than rejected.
            if (snapshot.Courier is null)
            {
                return RequiresOnline(commandSha256, preStateSha256, order,
                    "courier-authority-required", "A signed active courier artifact is required.");
            }

            // All seven conditions must hold. The signed courier belongs to this business, is
            // active and available, and has the revision the command expects. Its two ids and its
            // display name must also match the command exactly (case-sensitive).
            bool courierMatches = snapshot.Courier.BusinessId == context.BusinessId &&
                snapshot.Courier.IsActive &&
                snapshot.Courier.IsAvailable &&
                snapshot.Courier.Revision == command.ExpectedCourierRevision &&
                string.Equals(snapshot.Courier.CourierStableSyncId, command.CourierStableSyncId, StringComparison.Ordinal) &&
                string.Equals(snapshot.Courier.CourierUserStableSyncId, command.CourierUserStableSyncId, StringComparison.Ordinal) &&
                string.Equals(snapshot.Courier.DisplayName, command.CourierName, StringComparison.Ordinal);

            if (!courierMatches)
            {
                return Reject(commandSha256, preStateSha256, order, "courier-authority-mismatch",
                    "The signed courier authority is not bound to this command.");
            }
        }

        // Re-assigning the current courier, or clearing when none is set, is an idempotent accept.
        // The order is unchanged, the version does not move and no event is emitted.
        bool sameCourier =
            string.Equals(order.CourierStableSyncId, command.CourierStableSyncId, StringComparison.Ordinal) &&
            string.Equals(order.CourierUserStableSyncId, command.CourierUserStableSyncId, StringComparison.Ordinal) &&
            string.Equals(order.CourierName, command.CourierName, StringComparison.Ordinal);

        if (sameCourier)
        {
            return Accept(commandSha256, preStateSha256, context, order, order,
                null, null, ImmutableArray<PosDeliveryItemTransition>.Empty, null);
        }

        // Rejects instead of letting order.Version + 1 wrap around.
        if (order.Version == long.MaxValue)
        {
            return Reject(commandSha256, preStateSha256, order, "aggregate-version-overflow",
                "An aggregate version cannot be advanced.");
        }

        // Status fields default to unchanged. Only the bypass-reopen case below alters them.
        string? previousOrderStatus = order.Status;
        string? previousDeliveryStatus = order.DeliveryStatus;
        bool previousBypassed = order.IsDeliveryWorkflowBypassed;
        string? resultingOrderStatus = order.Status;
        string? resultingDeliveryStatus = order.DeliveryStatus;
        bool resultingBypassed = order.IsDeliveryWorkflowBypassed;

        // A bypassed order already marked Delivered is reopened when a courier is assigned.
        // Delivery status returns to Assigned and the bypass is cleared. Order status becomes Paid
        // if financially settled, otherwise Ready. Clearing the courier does not reopen it.
        if (IsAssigningCourier(command) &&
            order.IsDeliveryWorkflowBypassed &&
            string.Equals(order.DeliveryStatus, "Delivered", StringComparison.Ordinal))
        {
            resultingDeliveryStatus = "Assigned";
            resultingBypassed = false;
            resultingOrderStatus = order.IsFinanciallySettled ? "Paid" : "Ready";
        }

        // One version step for the whole order; items are not touched. DeliveryStatus can stay
        // null here, since the ! only silences nullability.
        PosDeliveryOrderSnapshot resultingOrder = order with
        {
            Version = order.Version + 1,
            Status = resultingOrderStatus!,
            DeliveryStatus = resultingDeliveryStatus!,
            IsDeliveryWorkflowBypassed = resultingBypassed,
            CourierStableSyncId = command.CourierStableSyncId,
            CourierUserStableSyncId = command.CourierUserStableSyncId,
            CourierName = command.CourierName,
        };

        // Recorded on every real courier change, with before and after values for each field. It
        // is null on the before side for a first assignment and on the after side for a clear.
        PosDeliveryCourierTransition courierTransition = new(
            order.CourierStableSyncId,
            resultingOrder.CourierStableSyncId,
            order.CourierUserStableSyncId,
            resultingOrder.CourierUserStableSyncId,
            order.CourierName,
            resultingOrder.CourierName);

        // Non-null only when the bypass reopen changed a status or the flag.
        PosDeliveryStatusTransition? statusTransition = StatusTransitionOrNull(
            previousOrderStatus, resultingOrderStatus!,
            previousDeliveryStatus, resultingDeliveryStatus!,
            previousBypassed, resultingBypassed);

        return Accept(commandSha256, preStateSha256, context, order, resultingOrder,
            courierTransition, statusTransition, ImmutableArray<PosDeliveryItemTransition>.Empty,
            "delivery.courier-assigned");
    }

    /// <summary>
    /// Moves the delivery status to a normalized target other than Delivered. Only Delivery orders
    /// reach this method, because IsOrderTypeAllowed limits TakeAway and DineIn to item actions.
    /// </summary>
    private static PosDeliveryLifecycleResult UpdateStatus(
        string commandSha256,
        string preStateSha256,
        PosKernelExecutionContext context,
        PosDeliveryLifecycleCommand command,
        PosDeliveryOrderSnapshot order)
    {
        if (!NormalizeDeliveryStatus(command.TargetDeliveryStatus, out string targetDeliveryStatus))
        {
            return Reject(commandSha256, preStateSha256, order, "invalid-delivery-status",
                "The requested delivery status is not canonical.");
        }

        // Delivered cannot be set by a status update; this path answers RequiresOnline. Within
        // this kernel, only CustomerDelivered writes Delivered as the delivery status.
        if (string.Equals(targetDeliveryStatus, "Delivered", StringComparison.Ordinal))
        {
            return RequiresOnline(commandSha256, preStateSha256, order,
                "delivered-confirmation-online-required",
                "Delivered confirmation requires the online courier completion workflow.");
        }

        // Falls back to the order status when DeliveryStatus is null. For example, a null delivery
        // status with order status Preparing makes a Preparing target a no-op accept with no
        // event.
        string currentDeliveryStatus = CurrentDeliveryStatus(order);
        if (string.Equals(currentDeliveryStatus, targetDeliveryStatus, StringComparison.Ordinal))
        {
            return Accept(commandSha256, preStateSha256, context, order, order, null, null,
                ImmutableArray<PosDeliveryItemTransition>.Empty, null);
        }

        if (order.Version == long.MaxValue)
        {
            return Reject(commandSha256, preStateSha256, order, "aggregate-version-overflow",
                "An aggregate version cannot be advanced.");
        }

        // A bypassed order whose current delivery status is Delivered is being reopened. If its
        // order status is also Delivered, it falls back to Paid when settled, otherwise Ready.
        // Other order statuses are kept.
        bool resolvesBypass = order.IsDeliveryWorkflowBypassed &&
            string.Equals(currentDeliveryStatus, "Delivered", StringComparison.Ordinal);
        string resultingOrderStatus = order.Status;
        if (resolvesBypass && string.Equals(order.Status, "Delivered", StringComparison.Ordinal))
        {
            resultingOrderStatus = order.IsFinanciallySettled ? "Paid" : "Ready";
        }

        // The bypass flag is cleared on every real status change, not only when reopening.
        PosDeliveryOrderSnapshot resultingOrder = order with
        {
            Version = order.Version + 1,
            Status = resultingOrderStatus,
            DeliveryStatus = targetDeliveryStatus,
            IsDeliveryWorkflowBypassed = false,
        };

        // Always non-null here, because the resulting delivery status differs from the previous
        // one, which was either null or a different value.
        PosDeliveryStatusTransition? statusTransition = StatusTransitionOrNull(
            order.Status, resultingOrder.Status,
            order.DeliveryStatus, resultingOrder.DeliveryStatus,
            order.IsDeliveryWorkflowBypassed, resultingOrder.IsDeliveryWorkflowBypassed);

        return Accept(commandSha256, preStateSha256, context, order, resultingOrder,
            null, statusTransition, ImmutableArray<PosDeliveryItemTransition>.Empty,
            "delivery.status-changed");
    }

    /// <summary>
    /// Completes a settled delivery order at handover. Every active item is marked Delivered, and
    /// the order becomes Completed with delivery status Delivered and IsActuallyDelivered set.
    /// Unlike MarkItemsDelivered, the command must list exactly the active items, no more and no
    /// fewer.
    /// </summary>
    private static PosDeliveryLifecycleResult CustomerDelivered(
        string commandSha256,
        string preStateSha256,
        PosKernelExecutionContext context,
        PosDeliveryLifecycleCommand command,
        PosDeliveryOrderSnapshot order)
    {
        // Non-delivery orders and unsettled delivery orders share the same rejection code.
        if (!string.Equals(order.OrderType, "Delivery", StringComparison.Ordinal) ||
            !order.IsFinanciallySettled)
        {
            return Reject(commandSha256, preStateSha256, order,
                "customer-delivery-payment-required",
                "Customer delivery requires a financially settled delivery order.");
        }

        // Both courier ids must be present on the order; the courier name is not required.
        if (order.CourierStableSyncId is null || order.CourierUserStableSyncId is null)
        {
            return Reject(commandSha256, preStateSha256, order,
                "customer-delivery-courier-required",
                "Customer delivery requires the assigned courier authority.");
        }

        // Resolves each command line to its snapshot item and checks the expected item version.
        // The first unknown id or stale version ends the action with that code.
        ImmutableArray<PosDeliveryOrderItemSnapshot> boundItems = BindCommandItems(
            command, order, out (string Code, string Message)? rejected);
        if (rejected is not null)
        {
            return Reject(commandSha256, preStateSha256, order, rejected.Value.Code, rejected.Value.Message);
        }

        // Sorted ordinal id lists make the comparison independent of line order. HasValidCommand
        // forbids duplicate lines, so equality means each active item is listed once and no
        // cancelled or refunded item is listed. For example, active items {a,b} with command {b,a}
        // pass, while {a} or {a,b,c} fail. An order with no active items is rejected.
        string[] orderedIds = order.Items
            .Where(IsActiveOperationalItem)
            .Select(item => item.OrderItemStableSyncId)
            .Order(StringComparer.Ordinal)
            .ToArray();
        string[] commandIds = boundItems
            .Select(item => item.OrderItemStableSyncId)
            .Order(StringComparer.Ordinal)
            .ToArray();
        if (orderedIds.Length == 0 || !orderedIds.SequenceEqual(commandIds, StringComparer.Ordinal))
        {
            return Reject(commandSha256, preStateSha256, order,
                "customer-delivery-items-incomplete",
                "Customer delivery must bind every active order item exactly once.");
        }

        if (order.Version == long.MaxValue || boundItems.Any(item => item.Version == long.MaxValue))
        {
            return Reject(commandSha256, preStateSha256, order, "aggregate-version-overflow",
                "An aggregate version cannot be advanced.");
        }

        // Only items not yet Delivered, or Delivered under a bypass, actually change. An item
        // already Delivered without bypass keeps its version and gets no transition, so
        // BuildItemTransitions sees the same set that gets version bumps.
        ImmutableArray<PosDeliveryOrderItemSnapshot> materialItems = boundItems
            .Where(item =>
                !string.Equals(item.PreparationStatus, "Delivered", StringComparison.Ordinal) ||
                item.IsPreparationWorkflowBypassed)
            .ToImmutableArray();
        HashSet<string> requestedIds = materialItems
            .Select(item => item.OrderItemStableSyncId)
            .ToHashSet(StringComparer.Ordinal);

        // Rebuilds the item list in snapshot order; items not requested pass through unchanged.
        ImmutableArray<PosDeliveryOrderItemSnapshot> resultingItems = order.Items
            .Select(item => requestedIds.Contains(item.OrderItemStableSyncId)
                ? item with
                {
                    Version = item.Version + 1,
                    PreparationStatus = "Delivered",
                    IsPreparationWorkflowBypassed = false,
                }
                : item)
            .ToImmutableArray();

        // The order status becomes Completed whatever it was before, and the bypass flag is
        // cleared.
        PosDeliveryOrderSnapshot resultingOrder = order with
        {
            Version = order.Version + 1,
            Status = "Completed",
            DeliveryStatus = "Delivered",
            IsDeliveryWorkflowBypassed = false,
            IsActuallyDelivered = true,
            Items = resultingItems,
        };

        return Accept(commandSha256, preStateSha256, context, order, resultingOrder,
            null,
            StatusTransitionOrNull(order.Status, resultingOrder.Status, order.DeliveryStatus,
                resultingOrder.DeliveryStatus, order.IsDeliveryWorkflowBypassed,
                resultingOrder.IsDeliveryWorkflowBypassed),
            BuildItemTransitions(materialItems, "Delivered"),
            "delivery.customer-delivered");
    }

    /// <summary>
    /// Marks listed items Delivered for any allowed order type. When this leaves every active item
    /// Delivered, the order status advances as well.
    /// </summary>
    private static PosDeliveryLifecycleResult MarkItemsDelivered(
        string commandSha256,
        string preStateSha256,
        PosKernelExecutionContext context,
        PosDeliveryLifecycleCommand command,
        PosDeliveryOrderSnapshot order)
    {
        ImmutableArray<PosDeliveryOrderItemSnapshot> boundItems = BindCommandItems(
            command, order, out (string Code, string Message)? rejected);
        if (rejected is not null)
        {
            return Reject(commandSha256, preStateSha256, order, rejected.Value.Code, rejected.Value.Message);
        }
        // Checked before the idempotency test, so a Cancelled, Refunded or Served item is deferred
        // online even if it is already Delivered.
        if (boundItems.Any(item => OperationallyLockedItemStatuses.Contains(item.Status)))
        {
            return RequiresOnline(commandSha256, preStateSha256, order, "fulfilled-item-online-required",
                "A fulfilled order item requires current cloud authority.");
        }

        // All listed items are already Delivered: an accepted no-op with no version change and no
        // event.
        if (boundItems.All(item => string.Equals(item.PreparationStatus, "Delivered", StringComparison.Ordinal)))
        {
            return Accept(commandSha256, preStateSha256, context, order, order, null, null,
                ImmutableArray<PosDeliveryItemTransition>.Empty, null);
        }

        // A mixed list fails as a whole. For example, one item Delivered and one ReadyForDelivery
        // is rejected, because the Delivered one is not ReadyForDelivery.
        if (boundItems.Any(item =>
            !string.Equals(item.PreparationStatus, "ReadyForDelivery", StringComparison.Ordinal)))
        {
            return Reject(commandSha256, preStateSha256, order, "item-not-ready-for-delivery",
                "Only ready-for-delivery items can be delivered.");
        }

        if (order.Version == long.MaxValue || boundItems.Any(item => item.Version == long.MaxValue))
        {
            return Reject(commandSha256, preStateSha256, order, "aggregate-version-overflow",
                "An aggregate version cannot be advanced.");
        }

        // Command ids are unique and resolved, so this set selects exactly the bound items inside
        // the snapshot list.
        HashSet<string> requestedIds = boundItems.Select(item => item.OrderItemStableSyncId)
            .ToHashSet(StringComparer.Ordinal);
        ImmutableArray<PosDeliveryOrderItemSnapshot> resultingItems = order.Items
            .Select(item => requestedIds.Contains(item.OrderItemStableSyncId)
                ? item with
                {
                    Version = item.Version + 1,
                    PreparationStatus = "Delivered",
                    IsPreparationWorkflowBypassed = false,
                }
                : item)
            .ToImmutableArray();

        // Evaluated over the resulting items, so items delivered by earlier commands count toward
        // completion. Cancelled and refunded items are ignored.
        bool allDelivered = resultingItems
            .Where(IsActiveOperationalItem)
            .All(item => string.Equals(item.PreparationStatus, "Delivered", StringComparison.Ordinal));
        string resultingOrderStatus = order.Status;
        string resultingDeliveryStatus = order.DeliveryStatus;
        bool resultingBypassed = order.IsDeliveryWorkflowBypassed;
        if (allDelivered)
        {
            // A fully delivered Delivery order becomes Ready with delivery status PickedUp and the
            // bypass cleared. Customer handover is still left to CustomerDelivered.
            if (string.Equals(order.OrderType, "Delivery", StringComparison.Ordinal))
            {
                resultingOrderStatus = "Ready";
                resultingDeliveryStatus = "PickedUp";
                resultingBypassed = false;
            }
            else
            {
                // TakeAway and DineIn orders become Completed when settled, otherwise Delivered.
                // Their delivery status and bypass flag stay as they were.
                resultingOrderStatus = order.IsFinanciallySettled ? "Completed" : "Delivered";
            }
        }

        // The version advances even when no order-level status changes, because item states did
        // change.
        PosDeliveryOrderSnapshot resultingOrder = order with
        {
            Version = order.Version + 1,
            Status = resultingOrderStatus,
            DeliveryStatus = resultingDeliveryStatus,
            IsDeliveryWorkflowBypassed = resultingBypassed,
            Items = resultingItems,
        };

        return Accept(commandSha256, preStateSha256, context, order, resultingOrder, null,
            StatusTransitionOrNull(order.Status, resultingOrder.Status, order.DeliveryStatus,
                resultingOrder.DeliveryStatus, order.IsDeliveryWorkflowBypassed,
                resultingOrder.IsDeliveryWorkflowBypassed),
            BuildItemTransitions(boundItems, "Delivered"), "delivery.items-delivered");
    }

    /// <summary>
    /// Returns Delivered items to ReadyForDelivery. It is the only action
    /// IsTerminalDeliveryMutation lets through on an unbypassed Delivered order. IsOrderTypeAllowed
    /// permits it only for Delivery and TakeAway orders.
    /// </summary>
    private static PosDeliveryLifecycleResult UndoDeliveredItems(
        string commandSha256,
        string preStateSha256,
        PosKernelExecutionContext context,
        PosDeliveryLifecycleCommand command,
        PosDeliveryOrderSnapshot order)
    {
        ImmutableArray<PosDeliveryOrderItemSnapshot> boundItems = BindCommandItems(
            command, order, out (string Code, string Message)? rejected);
        if (rejected is not null)
        {
            return Reject(commandSha256, preStateSha256, order, rejected.Value.Code, rejected.Value.Message);
        }
        // Checked before the idempotency test, so any bypassed item sends the whole command
        // online.
        if (boundItems.Any(item => item.IsPreparationWorkflowBypassed))
        {
            return RequiresOnline(commandSha256, preStateSha256, order,
                "workflow-bypass-online-required",
                "Bypassed delivery preparation requires current cloud authority.");
        }

        // All listed items are already ReadyForDelivery: an accepted no-op with no version change
        // and no event.
        if (boundItems.All(item => string.Equals(item.PreparationStatus, "ReadyForDelivery", StringComparison.Ordinal)))
        {
            return Accept(commandSha256, preStateSha256, context, order, order, null, null,
                ImmutableArray<PosDeliveryItemTransition>.Empty, null);
        }

        // A mix of ReadyForDelivery and Delivered items is rejected, as is any item in another
        // preparation state.
        if (boundItems.Any(item => !string.Equals(item.PreparationStatus, "Delivered", StringComparison.Ordinal)))
        {
            return Reject(commandSha256, preStateSha256, order, "item-not-delivered",
                "Only delivered items can be moved back to ready-for-delivery.");
        }

        if (order.Version == long.MaxValue || boundItems.Any(item => item.Version == long.MaxValue))
        {
            return Reject(commandSha256, preStateSha256, order, "aggregate-version-overflow",
                "An aggregate version cannot be advanced.");
        }

        HashSet<string> requestedIds = boundItems.Select(item => item.OrderItemStableSyncId)
            .ToHashSet(StringComparer.Ordinal);
        ImmutableArray<PosDeliveryOrderItemSnapshot> resultingItems = order.Items
            .Select(item => requestedIds.Contains(item.OrderItemStableSyncId)
                ? item with
                {
                    Version = item.Version + 1,
                    PreparationStatus = "ReadyForDelivery",
                    IsPreparationWorkflowBypassed = false,
                }
                : item)
            .ToImmutableArray();

        // Only a TakeAway order with status Delivered is reopened to Ready. Other orders keep
        // their status, and no order's delivery status or bypass flag changes here.
        string resultingOrderStatus = string.Equals(order.OrderType, "TakeAway", StringComparison.Ordinal) &&
            string.Equals(order.Status, "Delivered", StringComparison.Ordinal)
            ? "Ready"
            : order.Status;
        PosDeliveryOrderSnapshot resultingOrder = order with
        {
            Version = order.Version + 1,
            Status = resultingOrderStatus,
            Items = resultingItems,
        };

        return Accept(commandSha256, preStateSha256, context, order, resultingOrder, null,
            StatusTransitionOrNull(order.Status, resultingOrder.Status, order.DeliveryStatus,
                resultingOrder.DeliveryStatus, order.IsDeliveryWorkflowBypassed,
                resultingOrder.IsDeliveryWorkflowBypassed),
            BuildItemTransitions(boundItems, "ReadyForDelivery"), "delivery.items-delivered-undone");
    }

    /// <summary>
    /// Null and default-array checks that protect every later dereference. Command items may be
    /// default or empty here, since item rules belong to HasValidCommand. Order items must be a
    /// real array, possibly empty, and no element of either array may be null. The authority and
    /// courier artifacts may be null and are handled later.
    /// </summary>
    private static bool HasStructuralInput(
        PosKernelExecutionContext? context,
        PosDeliveryLifecycleCommand? command,
        PosDeliveryLifecycleSnapshot? snapshot)
        => context is not null &&
            context.Policy is not null &&
            command is not null &&
            snapshot?.Order is not null &&
            (command.Items.IsDefaultOrEmpty ||
                command.Items.All(item => item is not null)) &&
            !snapshot.Order.Items.IsDefault &&
            snapshot.Order.Items.All(item => item is not null);

    /// <summary>
    /// Requires a positive business id, a timestamp with zero UTC offset, and bounded node,
    /// idempotency-key and snapshot-version strings. It also requires a device id in the allowed
    /// character set, canonical GUID user and operation ids, and a three-letter uppercase policy
    /// currency. BranchId is only length-capped here, because Evaluate defers any branch online.
    /// </summary>
    private static bool HasValidContext(PosKernelExecutionContext context)
    {
        if (context.BusinessId <= 0 || context.CreatedAtUtc.Offset != TimeSpan.Zero ||
            !IsBoundedIdentity(context.NodeId) ||
            !HasCanonicalLocalDeviceIdentity(context.DeviceId) ||
            !IsCanonicalStableId(context.UserId) ||
            !IsCanonicalStableId(context.OperationId) ||
            !IsBoundedIdentity(context.IdempotencyKey) ||
            !IsBoundedIdentity(context.SnapshotVersion) ||
            context.BranchId?.Length > MaximumIdentityLength ||
            context.Policy.CurrencyCode is not { Length: 3 } currency ||
            !currency.All(character => character is >= 'A' and <= 'Z'))
        {
            return false;
        }

        // Either no user scope with role version 0, or a lowercase SHA-256 scope with a positive
        // role version (&& binds tighter than ||). A role-0 context passes here, but
        // ValidateAuthority then rejects it, since the authority's role version must be positive
        // and equal to the context's.
        return context.UserScopeSha256 is null && context.RoleVersion == 0 ||
            IsLowercaseSha256(context.UserScopeSha256) && context.RoleVersion > 0;
    }

    /// <summary>
    /// Returns null when the user may act. A missing artifact or malformed digest is deferred
    /// online, and an artifact for another business, user, scope or role version is rejected.
    /// Without CanManageDelivery, only the two assigned-courier cases below are allowed.
    /// </summary>
    private static PosDeliveryLifecycleResult? ValidateAuthority(
        PosKernelExecutionContext context,
        PosDeliveryAuthoritySnapshot? authority,
        PosDeliveryLifecycleCommand command,
        PosDeliveryOrderSnapshot order)
    {
        if (authority is null || !IsLowercaseSha256(authority.AuthoritySha256))
        {
            return AuthorityRequiresOnline("delivery-authority-required",
                "A signed delivery authority artifact is required.");
        }

        if (authority.BusinessId != context.BusinessId ||
            !string.Equals(authority.UserStableSyncId, context.UserId, StringComparison.Ordinal) ||
            !string.Equals(authority.UserScopeSha256, context.UserScopeSha256, StringComparison.Ordinal) ||
            authority.RoleVersion != context.RoleVersion || authority.RoleVersion <= 0)
        {
            return AuthorityReject("delivery-authority-mismatch",
                "The signed delivery authority is not bound to this user context.");
        }

        if (!authority.CanManageDelivery && !IsAssignedCourierHandover(context, command, order) &&
            !IsAssignedCourierOnTheWay(context, command, order))
        {
            return AuthorityReject("delivery-permission-denied",
                "The signed user authority does not allow delivery management.");
        }

        return null;
    }

    /// <summary>
    /// Lets the order's assigned courier user confirm customer delivery without management
    /// permission. A null or empty assigned id never matches.
    /// </summary>
    private static bool IsAssignedCourierHandover(
        PosKernelExecutionContext context,
        PosDeliveryLifecycleCommand command,
        PosDeliveryOrderSnapshot order)
        => command.Action == PosDeliveryLifecycleAction.CustomerDelivered &&
            order.CourierUserStableSyncId is { Length: > 0 } assignedCourierId &&
            string.Equals(assignedCourierId, context.UserId, StringComparison.Ordinal);

    /// <summary>
    /// Lets the assigned courier move their own order to OnTheWay. For example, with order status
    /// Paid, delivery status PickedUp and target " outfordelivery ", the target normalizes to
    /// OnTheWay and the check passes. Both status sets are matched ordinally.
    /// </summary>
    private static bool IsAssignedCourierOnTheWay(
        PosKernelExecutionContext context,
        PosDeliveryLifecycleCommand command,
        PosDeliveryOrderSnapshot order)
        => command.Action == PosDeliveryLifecycleAction.UpdateStatus &&
            NormalizeDeliveryStatus(command.TargetDeliveryStatus, out string targetDeliveryStatus) &&
            string.Equals(targetDeliveryStatus, "OnTheWay", StringComparison.Ordinal) &&
            CourierOnTheWayOpenOrderStatuses.Contains(order.Status) &&
            (order.DeliveryStatus is null ||
                CourierOnTheWayFromDeliveryStatuses.Contains(order.DeliveryStatus)) &&
            order.CourierUserStableSyncId is { Length: > 0 } assignedCourierId &&
            string.Equals(assignedCourierId, context.UserId, StringComparison.Ordinal);

    /// <summary>
    /// Bare result with no hashes, order id or versions. Evaluate reads only its disposition, code
    /// and message.
    /// </summary>
    private static PosDeliveryLifecycleResult AuthorityRequiresOnline(string code, string message)
        => new(PosDeliveryLifecycleDisposition.RequiresOnline, code, message,
            null, null, null, ImmutableArray<byte>.Empty, null, 0, 0, null, null,
            ImmutableArray<PosDeliveryItemTransition>.Empty,
            ImmutableArray<PosDeliveryEventIntent>.Empty, null);

    /// <summary>
    /// Same fields as the online variant, copied with the disposition switched to Rejected.
    /// </summary>
    private static PosDeliveryLifecycleResult AuthorityReject(string code, string message)
        => AuthorityRequiresOnline(code, message) with
        {
            Disposition = PosDeliveryLifecycleDisposition.Rejected,
        };

    /// <summary>
    /// Checks command shape: a canonical order id, a positive expected version, a lowercase digest,
    /// and courier fields consistent with the action.
    /// </summary>
    private static bool HasValidCommand(PosDeliveryLifecycleCommand command)
    {
        if (!IsCanonicalStableId(command.OrderStableSyncId) || command.ExpectedOrderVersion <= 0 ||
            !IsLowercaseSha256(command.ExpectedDeliverySnapshotSha256) || !HasValidCourierCommand(command))
        {
            return false;
        }

        // Actions other than the three item actions must carry no item lines at all.
        if (command.Action is not (
            PosDeliveryLifecycleAction.MarkItemsDelivered or
            PosDeliveryLifecycleAction.UndoDeliveredItems or
            PosDeliveryLifecycleAction.CustomerDelivered))
        {
            return command.Items.IsDefaultOrEmpty;
        }

        if (command.Items.IsDefaultOrEmpty || command.Items.Length > MaximumCommandItems)
        {
            return false;
        }

        // Each line needs a canonical id, a positive expected version and an id not seen before;
        // HashSet.Add returning false catches duplicates.
        var lineIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (PosDeliveryLifecycleLineCommand item in command.Items)
        {
            if (!IsCanonicalStableId(item.OrderItemStableSyncId) || item.ExpectedItemVersion <= 0 ||
                !lineIds.Add(item.OrderItemStableSyncId))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Non-assign actions must leave all four courier fields null. For assignment, all three
    /// identity fields null means clear, and then no revision may be given. Otherwise both ids must
    /// be canonical, and the name must be non-null, within length, and free of edge whitespace and
    /// control characters; an empty name passes. The revision must lie between 1 and long.MaxValue
    /// − 1, so an id without a name fails.
    /// </summary>
    private static bool HasValidCourierCommand(PosDeliveryLifecycleCommand command)
    {
        if (command.Action != PosDeliveryLifecycleAction.AssignCourier)
        {
            return command.CourierStableSyncId is null && command.CourierUserStableSyncId is null &&
                command.CourierName is null && command.ExpectedCourierRevision is null;
        }

        if (command.CourierStableSyncId is null && command.CourierUserStableSyncId is null &&
            command.CourierName is null)
        {
            return command.ExpectedCourierRevision is null;
        }

        return IsCanonicalStableId(command.CourierStableSyncId) &&
            IsCanonicalStableId(command.CourierUserStableSyncId) &&
            command.CourierName is not null &&
            IsOptionalText(command.CourierName, MaximumCourierNameLength) &&
            command.ExpectedCourierRevision is > 0 and < long.MaxValue;
    }

    /// <summary>
    /// Structural checks on the signed snapshot. The outer digest must equal the order's own
    /// digest, and the order version must lie in 1..long.MaxValue−1. A present courier artifact
    /// needs canonical ids, a non-empty display name, positive ids and revision, and a non-negative
    /// active delivery count.
    /// </summary>
    private static bool HasValidSnapshot(PosDeliveryLifecycleSnapshot snapshot)
    {
        PosDeliveryOrderSnapshot order = snapshot.Order;
        if (!IsLowercaseSha256(snapshot.SnapshotHash) ||
            !string.Equals(snapshot.SnapshotHash, order.SnapshotHash, StringComparison.Ordinal) ||
            order.BusinessId <= 0 || !IsCanonicalStableId(order.OrderStableSyncId) ||
            !IsOptionalCanonicalStableId(order.TableStableSyncId) ||
            order.Version is <= 0 or >= long.MaxValue ||
            !IsBoundedIdentity(order.OrderType) || !IsBoundedIdentity(order.Status) ||
            order.CurrencyCode is not { Length: 3 } ||
            !order.CurrencyCode.All(character => character is >= 'A' and <= 'Z') ||
            !IsOptionalBoundedIdentity(order.DeliveryStatus) ||
            !IsOptionalCanonicalStableId(order.CourierStableSyncId) ||
            !IsOptionalCanonicalStableId(order.CourierUserStableSyncId) ||
            !IsOptionalText(order.CourierName, MaximumCourierNameLength) ||
            (snapshot.Courier is not null && (
                !IsCanonicalStableId(snapshot.Courier.CourierStableSyncId) ||
                !IsCanonicalStableId(snapshot.Courier.CourierUserStableSyncId) ||
                !IsOptionalText(snapshot.Courier.DisplayName, MaximumCourierNameLength) ||
                string.IsNullOrEmpty(snapshot.Courier.DisplayName) ||
                snapshot.Courier.BusinessId <= 0 || snapshot.Courier.Revision <= 0 ||
                snapshot.Courier.Revision == long.MaxValue ||
                snapshot.Courier.ActiveDeliveryCount < 0)))
        {
            return false;
        }

        // Item ids must be canonical and unique, which BindCommandItems relies on when it builds
        // its dictionary. Quantity zero is allowed only for Cancelled items, and QuantityPaid must
        // stay within 0..Quantity.
        var itemIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (PosDeliveryOrderItemSnapshot item in order.Items)
        {
            if (!IsCanonicalStableId(item.OrderItemStableSyncId) ||
                !itemIds.Add(item.OrderItemStableSyncId) || item.Version <= 0 ||
                item.Version >= long.MaxValue || item.Quantity < 0 ||
                item.Quantity == 0 && !string.Equals(item.Status, "Cancelled", StringComparison.Ordinal) ||
                item.QuantityPaid < 0 || item.QuantityPaid > item.Quantity ||
                !IsBoundedIdentity(item.Status) || !IsBoundedIdentity(item.PreparationStatus))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Currency must match the policy first. Delivery orders allow every action but must have no
    /// table. TakeAway allows only marking and undoing items, without a table. DineIn allows only
    /// marking items and needs a table. Each type also needs its policy flag, and unknown order
    /// types are refused.
    /// </summary>
    private static bool IsOrderTypeAllowed(
        PosDeliveryOrderSnapshot order,
        PosKernelBusinessPolicy policy,
        PosDeliveryLifecycleAction action)
    {
        return string.Equals(order.CurrencyCode, policy.CurrencyCode, StringComparison.Ordinal) && order.OrderType switch
        {
            "Delivery" => order.TableStableSyncId is null && policy.AllowDelivery,
            "TakeAway" => action is PosDeliveryLifecycleAction.MarkItemsDelivered or
                PosDeliveryLifecycleAction.UndoDeliveredItems &&
                    order.TableStableSyncId is null && policy.AllowTakeAway,
            "DineIn" => action == PosDeliveryLifecycleAction.MarkItemsDelivered &&
                order.TableStableSyncId is not null &&
                policy.AllowDineIn,
            _ => false,
        };
    }

    /// <summary>
    /// True means locked. A Cancelled, Refunded or Merged order status, or a Cancelled delivery
    /// status, locks every action. Delivered in either status field locks everything except
    /// UndoDeliveredItems, unless the workflow was bypassed. For example, status Delivered with the
    /// bypass set still allows AssignCourier, which then reopens the order.
    /// </summary>
    private static bool IsTerminalDeliveryMutation(
        PosDeliveryOrderSnapshot order,
        PosDeliveryLifecycleAction action)
    {
        if (TerminalOrderStatuses.Contains(order.Status) ||
            string.Equals(order.DeliveryStatus, "Cancelled", StringComparison.Ordinal))
        {
            return true;
        }

        return action != PosDeliveryLifecycleAction.UndoDeliveredItems &&
            (string.Equals(order.Status, "Delivered", StringComparison.Ordinal) ||
             string.Equals(order.DeliveryStatus, "Delivered", StringComparison.Ordinal)) &&
            !order.IsDeliveryWorkflowBypassed;
    }

    /// <summary>
    /// Any non-null courier field counts as an assignment, because HasValidCourierCommand has
    /// already forced the fields to be all null or all set.
    /// </summary>
    private static bool IsAssigningCourier(PosDeliveryLifecycleCommand command)
        => command.CourierStableSyncId is not null ||
            command.CourierUserStableSyncId is not null ||
            command.CourierName is not null;

    /// <summary>
    /// Trims and looks up case-insensitively. Null, whitespace and unknown values return false with
    /// an empty output.
    /// </summary>
    private static bool NormalizeDeliveryStatus(string? status, out string normalizedStatus)
    {
        normalizedStatus = string.Empty;
        if (string.IsNullOrWhiteSpace(status) || !AllowedStatusMap.TryGetValue(status.Trim(), out string? value))
        {
            return false;
        }

        normalizedStatus = value;
        return true;
    }

    private static string CurrentDeliveryStatus(PosDeliveryOrderSnapshot order)
        => order.DeliveryStatus ?? order.Status;

    /// <summary>
    /// Cancelled and Refunded items are left out of completeness checks; every other status,
    /// including Served, counts as active.
    /// </summary>
    private static bool IsActiveOperationalItem(PosDeliveryOrderItemSnapshot item)
        => !string.Equals(item.Status, "Cancelled", StringComparison.Ordinal) &&
            !string.Equals(item.Status, "Refunded", StringComparison.Ordinal);

    /// <summary>
    /// Returns snapshot items in command-line order. On the first unknown id or version mismatch it
    /// sets rejected and returns an empty array, so callers must test rejected before using the
    /// result.
    /// </summary>
    private static ImmutableArray<PosDeliveryOrderItemSnapshot> BindCommandItems(
        PosDeliveryLifecycleCommand command,
        PosDeliveryOrderSnapshot order,
        out (string Code, string Message)? rejected)
    {
        rejected = null;
        // ToDictionary would throw on duplicate ids, but HasValidSnapshot has already ensured they
        // are unique.
        Dictionary<string, PosDeliveryOrderItemSnapshot> ordered = order.Items.ToDictionary(
            item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);

        ImmutableArray<PosDeliveryOrderItemSnapshot>.Builder bound = ImmutableArray.CreateBuilder<PosDeliveryOrderItemSnapshot>();
        foreach (PosDeliveryLifecycleLineCommand requested in command.Items)
        {
            if (!ordered.TryGetValue(requested.OrderItemStableSyncId, out PosDeliveryOrderItemSnapshot? item))
            {
                rejected = ("item-not-found", "The command references an order item outside the signed order.");
                return ImmutableArray<PosDeliveryOrderItemSnapshot>.Empty;
            }

            if (requested.ExpectedItemVersion != item.Version)
            {
                rejected = ("stale-item-version", "The order item version is stale.");
                return ImmutableArray<PosDeliveryOrderItemSnapshot>.Empty;
            }

            bound.Add(item);
        }

        return bound.ToImmutable();
    }

    /// <summary>
    /// One transition per item, moving version n to n+1 with the bypass cleared. This matches the
    /// with-copies the callers build for the same items.
    /// </summary>
    private static ImmutableArray<PosDeliveryItemTransition> BuildItemTransitions(
        ImmutableArray<PosDeliveryOrderItemSnapshot> items,
        string resultingPreparationStatus)
        => items.Select(item => new PosDeliveryItemTransition(
            item.OrderItemStableSyncId,
            item.Version,
            item.Version + 1,
            item.PreparationStatus,
            resultingPreparationStatus,
            item.IsPreparationWorkflowBypassed,
            false)).ToImmutableArray();

    /// <summary>
    /// Returns null when order status, delivery status and bypass flag are all unchanged, so no-op
    /// paths carry no status transition. Ordinal Equals treats null as equal only to null.
    /// </summary>
    private static PosDeliveryStatusTransition? StatusTransitionOrNull(
        string previousOrderStatus,
        string resultingOrderStatus,
        string previousDeliveryStatus,
        string resultingDeliveryStatus,
        bool previousBypassed,
        bool resultingBypassed)
    {
        if (string.Equals(previousOrderStatus, resultingOrderStatus, StringComparison.Ordinal) &&
            string.Equals(previousDeliveryStatus, resultingDeliveryStatus, StringComparison.Ordinal) &&
            previousBypassed == resultingBypassed)
        {
            return null;
        }

        return new PosDeliveryStatusTransition(
            previousOrderStatus,
            resultingOrderStatus,
            previousDeliveryStatus,
            resultingDeliveryStatus,
            previousBypassed,
            resultingBypassed);
    }

    /// <summary>
    /// Digest of the command as received. Anonymous-type property names become the JSON keys, and
    /// the action is serialized by its name. A default item array is replaced by an empty one so it
    /// serializes like an empty list.
    /// </summary>
    private static DeterministicPayload ComputeCommandPayload(PosDeliveryLifecycleCommand command)
        => DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            ContractVersion,
            command.OrderStableSyncId,
            command.ExpectedOrderVersion,
            command.ExpectedDeliverySnapshotSha256,
            Action = command.Action.ToString(),
            command.TargetDeliveryStatus,
            command.CourierStableSyncId,
            command.CourierUserStableSyncId,
            command.CourierName,
            command.ExpectedCourierRevision,
            Items = command.Items.IsDefault ? ImmutableArray<PosDeliveryLifecycleLineCommand>.Empty : command.Items
        }));

    /// <summary>
    /// Digest of everything the decision depends on: the full context including policy, and the
    /// whole snapshot. The timestamp is formatted by the deterministic formatter rather than by the
    /// serializer's default.
    /// </summary>
    private static DeterministicPayload ComputePreStatePayload(
        PosKernelExecutionContext context,
        PosDeliveryLifecycleSnapshot snapshot)
        => DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            context.BusinessId,
            context.BranchId,
            context.NodeId,
            context.DeviceId,
            context.UserId,
            context.UserScopeSha256,
            context.RoleVersion,
            context.EngineVersion,
            context.ContractVersion,
            context.SnapshotVersion,
            context.OperationId,
            context.IdempotencyKey,
            CreatedAtUtc = DeterministicUtcTimestampV1.Format(context.CreatedAtUtc),
            context.Policy,
            snapshot,
        }));

    /// <summary>
    /// A null eventKind marks an idempotent no-op and produces no event intent. Otherwise exactly
    /// one intent carries the order id, ordinally sorted item ids, actor, operation, time, any
    /// delivery status change, and the resulting courier.
    /// </summary>
    private static PosDeliveryLifecycleResult Accept(
        string commandSha256,
        string preStateSha256,
        PosKernelExecutionContext context,
        PosDeliveryOrderSnapshot previousOrder,
        PosDeliveryOrderSnapshot resultingOrder,
        PosDeliveryCourierTransition? courierTransition,
        PosDeliveryStatusTransition? statusTransition,
        ImmutableArray<PosDeliveryItemTransition> itemTransitions,
        string? eventKind)
    {
        PosDeliveryEventIntent[] events = eventKind is null
            ? []
            : [new(
                eventKind,
                previousOrder.OrderStableSyncId,
                itemTransitions.Select(transition => transition.OrderItemStableSyncId).Order(StringComparer.Ordinal).ToImmutableArray(),
                context.UserId,
                context.OperationId,
                context.CreatedAtUtc,
                statusTransition?.PreviousDeliveryStatus,
                statusTransition?.ResultingDeliveryStatus,
                resultingOrder.CourierStableSyncId,
                resultingOrder.CourierUserStableSyncId)];

        return BuildResult(
            PosDeliveryLifecycleDisposition.Accepted,
            null,
            null,
            commandSha256,
            preStateSha256,
            previousOrder.OrderStableSyncId,
            previousOrder.Version,
            resultingOrder.Version,
            courierTransition,
            statusTransition,
            itemTransitions,
            events.ToImmutableArray(),
            resultingOrder);
    }

    /// <summary>
    /// Convenience overload that takes the order id and version from the snapshot order.
    /// </summary>
    private static PosDeliveryLifecycleResult Reject(
        string? commandSha256,
        string? preStateSha256,
        PosDeliveryOrderSnapshot order,
        string code,
        string message)
        => Reject(commandSha256, preStateSha256, order.OrderStableSyncId, order.Version, code, message);

    /// <summary>
    /// Rejections report the previous version as the resulting version and carry no resulting
    /// order, transitions or events.
    /// </summary>
    private static PosDeliveryLifecycleResult Reject(
        string? commandSha256,
        string? preStateSha256,
        string? orderStableSyncId,
        long previousOrderVersion,
        string code,
        string message)
        => BuildResult(
            PosDeliveryLifecycleDisposition.Rejected,
            code,
            message,
            commandSha256,
            preStateSha256,
            orderStableSyncId,
            previousOrderVersion,
            previousOrderVersion,
            null,
            null,
            ImmutableArray<PosDeliveryItemTransition>.Empty,
            ImmutableArray<PosDeliveryEventIntent>.Empty,
            null);

    /// <summary>
    /// Shaped like a rejection apart from the disposition; the version is unchanged and there is
    /// nothing to apply.
    /// </summary>
    private static PosDeliveryLifecycleResult RequiresOnline(
        string commandSha256,
        string preStateSha256,
        PosDeliveryOrderSnapshot order,
        string code,
        string message)
        => BuildResult(
            PosDeliveryLifecycleDisposition.RequiresOnline,
            code,
            message,
            commandSha256,
            preStateSha256,
            order.OrderStableSyncId,
            order.Version,
            order.Version,
            null,
            null,
            ImmutableArray<PosDeliveryItemTransition>.Empty,
            ImmutableArray<PosDeliveryEventIntent>.Empty,
            null);

    /// <summary>
    /// Without both hashes, the result has no digest and empty canonical bytes. Otherwise the
    /// decision is serialized to canonical UTF-8 and hashed. The rejection message is not in that
    /// payload, only the code. The two PascalCase parameters supply their JSON key names through
    /// the anonymous type.
    /// </summary>
    private static PosDeliveryLifecycleResult BuildResult(
        PosDeliveryLifecycleDisposition disposition,
        string? rejectionCode,
        string? rejectionMessage,
        string? commandSha256,
        string? preStateSha256,
        string? orderStableSyncId,
        long previousOrderVersion,
        long resultingOrderVersion,
        PosDeliveryCourierTransition? CourierTransition,
        PosDeliveryStatusTransition? StatusTransition,
        ImmutableArray<PosDeliveryItemTransition> itemTransitions,
        ImmutableArray<PosDeliveryEventIntent> eventIntents,
        PosDeliveryOrderSnapshot? resultingOrder)
    {
        if (commandSha256 is null || preStateSha256 is null)
        {
            return new PosDeliveryLifecycleResult(disposition, rejectionCode, rejectionMessage, commandSha256,
                preStateSha256, null, ImmutableArray<byte>.Empty, orderStableSyncId, previousOrderVersion,
                resultingOrderVersion, CourierTransition, StatusTransition, itemTransitions, eventIntents, resultingOrder);
        }

        // Engine and contract versions come first in the hashed record, so the same decision under
        // another engine version yields a different digest.
        DeterministicPayload payload = DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            EngineVersion,
            ContractVersion,
            CommandSha256 = commandSha256,
            PreStateSha256 = preStateSha256,
            Disposition = disposition.ToString(),
            RejectionCode = rejectionCode,
            OrderStableSyncId = orderStableSyncId,
            PreviousOrderVersion = previousOrderVersion,
            ResultingOrderVersion = resultingOrderVersion,
            CourierTransition,
            StatusTransition,
            ItemTransitions = itemTransitions,
            EventIntents = eventIntents,
            ResultingOrder = resultingOrder,
        }));

        return new PosDeliveryLifecycleResult(disposition, rejectionCode, rejectionMessage, commandSha256,
            preStateSha256, payload.Sha256Hex, payload.CanonicalUtf8, orderStableSyncId, previousOrderVersion,
            resultingOrderVersion, CourierTransition, StatusTransition, itemTransitions, eventIntents, resultingOrder);
    }

    private static bool IsOptionalCanonicalStableId(string? value)
        => value is null || IsCanonicalStableId(value);

    /// <summary>
    /// Accepts only a non-empty GUID in hyphenated 8-4-4-4-12 form whose text equals its own
    /// lowercase re-rendering. An uppercase GUID parses but fails the round-trip comparison.
    /// </summary>
    private static bool IsCanonicalStableId(string? value)
        => value is not null && Guid.TryParseExact(value, "D", out Guid parsed) &&
           parsed != Guid.Empty &&
           string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// 1 to 128 characters from ASCII letters, digits, '-', '_', '.' and '~'. It is internal rather
    /// than private, so other code in the assembly can call it.
    /// </summary>
    internal static bool HasCanonicalLocalDeviceIdentity(string? value)
        => value is { Length: > 0 and <= 128 } && value.All(character =>
            character is >= 'A' and <= 'Z' or >= 'a' and <= 'z'
            or >= '0' and <= '9' or '-' or '_' or '.' or '~');

    /// <summary>
    /// Exactly 64 lowercase hexadecimal characters; an uppercase digest fails.
    /// </summary>
    private static bool IsLowercaseSha256(string? value)
        => value is { Length: 64 } && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static bool IsOptionalBoundedIdentity(string? value)
        => value is null || IsBoundedIdentity(value);

    /// <summary>
    /// 1 to 256 characters, not all whitespace, no leading or trailing whitespace and no control
    /// characters.
    /// </summary>
    private static bool IsBoundedIdentity(string? value)
        => value is { Length: > 0 and <= MaximumIdentityLength } &&
           !string.IsNullOrWhiteSpace(value) &&
           string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
           !value.Any(char.IsControl);

    /// <summary>
    /// Null and empty strings pass. Otherwise the same edge-whitespace and control-character rules
    /// apply with a caller-supplied length; because &amp;&amp; binds tighter than ||, these rules
    /// apply only to non-null values.
    /// </summary>
    private static bool IsOptionalText(string? value, int maxLength)
        => value is null || value.Length <= maxLength &&
           string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
           !value.Any(char.IsControl);
}
