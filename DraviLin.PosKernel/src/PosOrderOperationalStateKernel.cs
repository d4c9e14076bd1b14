/*
 * Decides whether one operational order action may be applied to a signed open-order snapshot, and
 * returns either an accepted successor snapshot or a non-accepted result; the input records are
 * never modified. Evaluate checks the context, the command shape and the order shape, then the
 * binding to the exact order version, module policy, branch scope and locked state, and finally
 * dispatches by action to SetStatus, Complete, SetItemStatus or ConfirmChange. Each handler builds
 * its successor with record `with` expressions and checked version increments, then hands it to
 * Accept. Accept derives the side-effect intents and a result hash. All hashes come from JSON
 * serialization fed through DeterministicPayloadV1, and the transition tables are built once as
 * static immutable dictionaries.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

/// <summary>Evaluates completion and non-financial order-state drift against one signed order tree.</summary>
public static class PosOrderOperationalStateKernel
{
    /// <summary>
    /// Together with ContractVersion, this must equal the context's value exactly, so a context
    /// prepared for any other engine or contract is rejected as a binding failure.
    /// </summary>
    public const string EngineVersion = "pos-order-operational-state-kernel-v1";
    public const string ContractVersion = "pos-order-operational-state-v1";
    /// <summary>
    /// Half a cent is treated as zero. For example, an AmountDue of 0.004 counts as settled, while
    /// 0.006 does not.
    /// </summary>
    private const decimal MoneyTolerance = 0.005m;

    /// <summary>
    /// Membership is case-insensitive. An order in any of these statuses is locked before dispatch,
    /// so every action is rejected for it.
    /// </summary>
    private static readonly ImmutableHashSet<string> TerminalOrderStatuses = ImmutableHashSet.Create(
        StringComparer.OrdinalIgnoreCase, "Completed", "Cancelled", "Refunded", "PartiallyRefunded", "Merged");

    /// <summary>
    /// These are the only legal SetStatus targets, compared ordinally, so "ready" fails where
    /// "Ready" passes. Because "Completed" and "Paid" are absent, SetStatus can never complete or
    /// pay an order.
    /// </summary>
    private static readonly ImmutableHashSet<string> OperationalOrderStatuses = ImmutableHashSet.Create(
        StringComparer.Ordinal, "Pending", "New", "Processing", "InProgress", "Ready", "Verified",
        "Preparing", "Parked");

    /// <summary>
    /// Maps a current order status to the targets it may move to. Keys match case-insensitively,
    /// but targets match ordinally.
    /// </summary>
    private static readonly ImmutableDictionary<string, ImmutableHashSet<string>> OrderTransitions =
        BuildOrderTransitions();

    /// <summary>
    /// Item statuses only move forward, from Pending through Preparing and Ready to Served.
    /// </summary>
    private static readonly ImmutableDictionary<string, ImmutableHashSet<string>> ItemTransitions =
        BuildItemTransitions();

    /// <summary>Evaluates one open-order action against an exact immutable signed order tree.</summary>
    /// <param name="context">Permission and Private Server execution context.</param>
    /// <param name="command">Exact mutation command.</param>
    /// <param name="order">Signed current order tree including every item.</param>
    /// <returns>Versioned successor order, item trails, and kernel-owned transaction side-effect intents.</returns>
    public static PosOrderOperationalStateResult Evaluate(
        PosKernelExecutionContext context,
        PosOrderOperationalStateCommand command,
        PosOpenOrderSnapshot order)
    {
        // These checks must run before hashing. A default ImmutableArray throws when enumerated,
        // so IsDefault is tested here. The rejection carries null hashes, and NonAccepted then
        // leaves the result hash null.
        if (context is null || command is null || order is null || order.Items.IsDefault)
        {
            return Reject(null, null, order, "invalid-kernel-input", "The order-state kernel input is incomplete.");
        }

        // Both hashes are computed before validation so that binding rejections still carry them.
        // The pre-state hash covers the context and the order together.
        string commandSha = Hash(command);
        string preStateSha = Hash(new { context, order });
        // The command must name this order and its current version. For example, a command
        // expecting version 7 against an order now at version 8 is rejected as stale.
        if (!ValidContext(context) || context.EngineVersion != EngineVersion ||
            context.ContractVersion != ContractVersion || !ValidCommand(command) || !ValidOrder(order) ||
            command.OrderStableSyncId != order.OrderStableSyncId || command.ExpectedOrderVersion != order.Version)
        {
            return Reject(commandSha, preStateSha, order, "order-state-binding-invalid",
                "The command does not match the exact signed order state.");
        }

        if (!context.Policy.PosModuleEnabled)
        {
            return Reject(commandSha, preStateSha, order, "pos-module-disabled", "POS module is disabled.");
        }

        // A branch-scoped context gets a RequiresOnline disposition rather than a rejection.
        if (context.BranchId is not null)
        {
            return RequiresOnline(commandSha, preStateSha, order, "branch-offline-unsupported",
                "Branch-scoped order state requires current Cloud authority.");
        }

        // long.MaxValue is refused here because the handlers' checked increment would otherwise
        // throw OverflowException.
        return order.Version == long.MaxValue || TerminalOrderStatuses.Contains(order.Status)
            ? Reject(
                commandSha,
                preStateSha,
                order,
                "order-state-locked",
                "The order state is terminal or exhausted.")
            : command.Action switch
            {
                PosOrderOperationalStateActions.SetStatus =>
                    SetStatus(context, command, order, commandSha, preStateSha),
                PosOrderOperationalStateActions.Complete =>
                    Complete(context, command, order, commandSha, preStateSha, false),
                PosOrderOperationalStateActions.FinalizeOperations =>
                    Complete(context, command, order, commandSha, preStateSha, true),
                PosOrderOperationalStateActions.SetItemStatus =>
                    SetItemStatus(context, command, order, commandSha, preStateSha),
                PosOrderOperationalStateActions.ConfirmChange =>
                    ConfirmChange(context, command, order, commandSha, preStateSha),
                _ => Reject(
                    commandSha,
                    preStateSha,
                    order,
                    "order-state-action-invalid",
                    "The action is not supported."),
            };
    }

    private static PosOrderOperationalStateResult SetStatus(
        PosKernelExecutionContext context,
        PosOrderOperationalStateCommand command,
        PosOpenOrderSnapshot order,
        string commandSha,
        string preStateSha)
    {
        // The null-forgiving operator is backed by ValidCommand, which requires TargetStatus for
        // SetStatus.
        string target = command.TargetStatus!;
        // For example, Paid to Ready passes. Ready to Pending fails because Pending is not a
        // target of Ready. Any status to itself fails inside CanTransition.
        if (!OperationalOrderStatuses.Contains(target) || !CanTransition(OrderTransitions, order.Status, target))
        {
            return Reject(
                commandSha,
                preStateSha,
                order,
                "order-status-transition-invalid",
                "The requested operational order transition is invalid.");
        }

        // Only the status and version change, so no item results are produced, the order is not
        // completed and the table is not released.
        return Accept(
            context,
            command,
            order,
            order with { Status = target, Version = checked(order.Version + 1L) },
            commandSha,
            preStateSha,
            ImmutableArray<PosOrderOperationalStateItemResult>.Empty,
            false,
            false);
    }

    /// <summary>
    /// finalizeOperations is true only for FinalizeOperations. Plain Complete leaves every item and
    /// the delivery fields untouched.
    /// </summary>
    private static PosOrderOperationalStateResult Complete(
        PosKernelExecutionContext context,
        PosOrderOperationalStateCommand command,
        PosOpenOrderSnapshot order,
        string commandSha,
        string preStateSha,
        bool finalizeOperations)
    {
        // The order must be allowed to reach Completed and be settled within tolerance. For
        // example, AmountDue -0.003 passes, but an overpaid -0.01 is rejected. Pending and Parked
        // cannot complete directly.
        if (!CanTransition(OrderTransitions, order.Status, "Completed") ||
            order.AmountDue > MoneyTolerance || order.AmountDue < -MoneyTolerance)
        {
            return Reject(
                commandSha,
                preStateSha,
                order,
                "order-completion-invariant-invalid",
                "The order is not financially settled or cannot be completed.");
        }

        ImmutableArray<PosOrderOperationalStateItemResult>.Builder changed = ImmutableArray.CreateBuilder<PosOrderOperationalStateItemResult>();
        // The capacity is exactly the item count, because MoveToImmutable throws unless the count
        // matches. Every loop pass therefore adds exactly one item or returns a rejection.
        ImmutableArray<PosOpenOrderItemSnapshot>.Builder nextItems = ImmutableArray.CreateBuilder<PosOpenOrderItemSnapshot>(order.Items.Length);
        foreach (PosOpenOrderItemSnapshot item in order.Items)
        {
            bool waiting = PosHeldLineRule.IsWaiting(item);
            // An item is kept as is when not finalizing, when it is cancelled (case-insensitive),
            // or when it is already Delivered (ordinal) and not waiting. A Delivered item that is
            // still waiting is processed again so that it gets fired.
            if (!finalizeOperations ||
                string.Equals(item.Status, "Cancelled", StringComparison.OrdinalIgnoreCase) ||
                (string.Equals(item.PreparationStatus, "Delivered", StringComparison.Ordinal) && !waiting))
            {
                nextItems.Add(item);
                continue;
            }

            // This rejects the whole command rather than letting the checked increment throw
            // partway through the items.
            if (item.Version == long.MaxValue)
            {
                return Reject(
                    commandSha,
                    preStateSha,
                    order,
                    "order-item-version-overflow",
                    "An order-item version cannot advance.");
            }

            // The workflow bypass is cleared on delivery. Waiting items get a fire time derived
            // from the context's creation time, and others keep theirs.
            PosOpenOrderItemSnapshot delivered = item with
            {
                PreparationStatus = "Delivered",
                IsPreparationWorkflowBypassed = false,
                Version = checked(item.Version + 1L),
                FiredAtUtc = waiting ? PosOrderItemFireRule.FireTime(context.CreatedAtUtc) : item.FiredAtUtc,
            };
            nextItems.Add(delivered);
            // The item's Status is reported unchanged on both sides, because only the preparation
            // lane moves here.
            changed.Add(new PosOrderOperationalStateItemResult(
                item.OrderItemStableSyncId,
                item.Status,
                item.Status,
                item.PreparationStatus,
                delivered.PreparationStatus,
                delivered.IsPreparationWorkflowBypassed,
                item.Version,
                delivered.Version));
        }

        // Delivery fields change only when finalizing an order whose OrderType is exactly
        // "Delivery" (ordinal). IsActuallyDelivered never goes from true to false.
        PosOpenOrderSnapshot successor = order with
        {
            Status = "Completed",
            DeliveryStatus = finalizeOperations && order.OrderType == "Delivery" ? "Delivered" : order.DeliveryStatus,
            IsDeliveryWorkflowBypassed = finalizeOperations && order.OrderType == "Delivery"
                ? false
                : order.IsDeliveryWorkflowBypassed,
            IsActuallyDelivered = finalizeOperations && order.OrderType == "Delivery" || order.IsActuallyDelivered,
            Version = checked(order.Version + 1L),
            Items = nextItems.MoveToImmutable(),
        };
        // Completion is always reported here. The table is released only when the order is bound
        // to a table.
        return Accept(
            context,
            command,
            order,
            successor,
            commandSha,
            preStateSha,
            changed.ToImmutable(),
            true,
            order.TableStableSyncId is not null);
    }

    private static PosOrderOperationalStateResult SetItemStatus(
        PosKernelExecutionContext context,
        PosOrderOperationalStateCommand command,
        PosOpenOrderSnapshot order,
        string commandSha,
        string preStateSha)
    {
        int index = -1;
        // This is a linear ordinal search, and the first matching item id is used.
        for (int i = 0; i < order.Items.Length; i++)
        {
            if (order.Items[i].OrderItemStableSyncId == command.OrderItemStableSyncId)
            {
                index = i;
                break;
            }
        }

        if (index < 0)
        {
            return Reject(
                commandSha,
                preStateSha,
                order,
                "order-item-binding-missing",
                "The signed item is unavailable.");
        }

        PosOpenOrderItemSnapshot current = order.Items[index];
        // The item version is checked against the command as an optimistic-concurrency guard. The
        // other two checks cover an item version that cannot advance and an illegal transition.
        if (current.Version != command.ExpectedOrderItemVersion ||
            current.Version == long.MaxValue ||
            !CanTransition(ItemTransitions, current.Status, command.TargetStatus!))
        {
            return Reject(
                commandSha,
                preStateSha,
                order,
                "order-item-status-transition-invalid",
                "The requested item transition is invalid or stale.");
        }

        // Only Status and Version change. Preparation fields are carried over, so the result
        // reports the same old and new preparation status.
        PosOpenOrderItemSnapshot successor = current with
        {
            Status = command.TargetStatus!,
            Version = checked(current.Version + 1L),
        };
        // SetItem returns a new array and leaves the input order's items intact.
        ImmutableArray<PosOpenOrderItemSnapshot> items = order.Items.SetItem(index, successor);
        ImmutableArray<PosOrderOperationalStateItemResult> changed =
        [
            new PosOrderOperationalStateItemResult(
                current.OrderItemStableSyncId,
                current.Status,
                successor.Status,
                current.PreparationStatus,
                successor.PreparationStatus,
                successor.IsPreparationWorkflowBypassed,
                current.Version,
                successor.Version
            ),
        ];
        // The order version also advances, so an item change invalidates any pending command bound
        // to the old order version.
        return Accept(
            context,
            command,
            order,
            order with { Version = checked(order.Version + 1L), Items = items },
            commandSha,
            preStateSha,
            changed,
            false,
            false);
    }

    private static PosOrderOperationalStateResult ConfirmChange(
        PosKernelExecutionContext context,
        PosOrderOperationalStateCommand command,
        PosOpenOrderSnapshot order,
        string commandSha,
        string preStateSha)
    {
        // A change amount must exceed the tolerance. For example, 0.005 is rejected and 0.01 is
        // accepted.
        if (order.ChangeAmount <= MoneyTolerance)
        {
            return Reject(
                commandSha,
                preStateSha,
                order,
                "order-change-unavailable",
                "The order has no unconfirmed change amount.");
        }

        // This status is chosen directly and bypasses OrderTransitions: Completed when every lane
        // is finished, otherwise Paid. Both money fields are then zeroed.
        bool operationallyComplete = IsOperationallyComplete(order);
        string status = operationallyComplete ? "Completed" : "Paid";
        PosOpenOrderSnapshot successor = order with
        {
            Status = status,
            AmountDue = 0m,
            ChangeAmount = 0m,
            Version = checked(order.Version + 1L),
        };
        return Accept(
            context,
            command,
            order,
            successor,
            commandSha,
            preStateSha,
            ImmutableArray<PosOrderOperationalStateItemResult>.Empty,
            operationallyComplete,
            operationallyComplete && order.TableStableSyncId is not null);
    }

    /// <summary>Returns whether every active order and item lane is already operationally finished.</summary>
    public static bool IsOperationallyComplete(PosOpenOrderSnapshot order)
    {
        ArgumentNullException.ThrowIfNull(order);
        // Active items have a positive quantity and are not cancelled. With no active items, the
        // item rule below counts as complete.
        PosOpenOrderItemSnapshot[] active = order.Items.Where(
            item => item.Quantity > 0m && !string.Equals(item.Status, "Cancelled", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (order.OrderType != "Delivery")
        {
            return active.Length == 0 || active.All(IsDelivered);
        }

        // For delivery orders without a workflow bypass, only IsActuallyDelivered matters and the
        // items are ignored. With a bypass, the item rule applies instead.
        return !order.IsDeliveryWorkflowBypassed
            ? order.IsActuallyDelivered
            : active.Length == 0 || active.All(IsDelivered);
    }

    /// <summary>
    /// An item needs an ordinal "Delivered" preparation status and must also be fired according to
    /// PosHeldLineRule.
    /// </summary>
    private static bool IsDelivered(PosOpenOrderItemSnapshot item) =>
        string.Equals(item.PreparationStatus, "Delivered", StringComparison.Ordinal) && PosHeldLineRule.IsFired(item);

    private static PosOrderOperationalStateResult Accept(
        PosKernelExecutionContext context,
        PosOrderOperationalStateCommand command,
        PosOpenOrderSnapshot previous,
        PosOpenOrderSnapshot resulting,
        string commandSha,
        string preStateSha,
        ImmutableArray<PosOrderOperationalStateItemResult> changed,
        bool completesOrder,
        bool releasesTable)
    {
        // The intents are appended in a fixed order, and that order feeds the result hash. The
        // state-changed intent is always first, followed by the kitchen, delivery and table
        // intents when their conditions hold.
        ImmutableArray<PosSideEffectIntent>.Builder intents = ImmutableArray.CreateBuilder<PosSideEffectIntent>();
        intents.Add(new PosSideEffectIntent("order.operational-state-changed", previous.OrderStableSyncId));
        if (changed.Length > 0 && context.Policy.KitchenModuleEnabled)
        {
            intents.Add(new PosSideEffectIntent("kitchen.order-updated", previous.OrderStableSyncId));
        }

        if (previous.OrderType == "Delivery" && context.Policy.DeliveryModuleEnabled)
        {
            intents.Add(new PosSideEffectIntent("delivery.order-updated", previous.OrderStableSyncId));
        }

        if (releasesTable)
        {
            intents.Add(new PosSideEffectIntent("table.order-released", previous.OrderStableSyncId));
        }
        ImmutableArray<PosSideEffectIntent> sideEffects = intents.ToImmutable();
        // The result hash binds both input hashes, both snapshots, the item results, the intents
        // and the flags. A change to any of them changes the hash.
        string resultSha = Hash(new
        {
            commandSha,
            preStateSha,
            disposition = PosOrderOperationalStateDisposition.Accepted.ToString(),
            previous,
            resulting,
            changed,
            sideEffects,
            completesOrder,
            releasesTable,
        });
        // An accepted result carries a null reason code and a null reason message.
        return new PosOrderOperationalStateResult(
            PosOrderOperationalStateDisposition.Accepted,
            null,
            null,
            commandSha,
            preStateSha,
            resultSha,
            previous.OrderStableSyncId,
            previous.Version,
            resulting.Version,
            previous.Status,
            resulting.Status,
            completesOrder,
            releasesTable,
            changed,
            sideEffects,
            resulting);
    }

    private static bool ValidCommand(PosOrderOperationalStateCommand value)
    {
        // The order id must be a canonical GUID and the expected version must be positive,
        // whatever the action.
        if (!PosOrderOperationalStateActions.IsSupported(value.Action) ||
            !CanonicalGuid(value.OrderStableSyncId) || value.ExpectedOrderVersion <= 0L)
        {
            return false;
        }

        // Each action requires a specific field shape. For example, Complete with TargetStatus
        // "Completed" is invalid, and SetItemStatus needs a positive expected item version.
        return value.Action switch
        {
            PosOrderOperationalStateActions.SetStatus =>
                value.TargetStatus is not null && value.OrderItemStableSyncId is null &&
                value.ExpectedOrderItemVersion is null,
            PosOrderOperationalStateActions.Complete or PosOrderOperationalStateActions.FinalizeOperations or
                PosOrderOperationalStateActions.ConfirmChange =>
                value.TargetStatus is null && value.OrderItemStableSyncId is null &&
                value.ExpectedOrderItemVersion is null,
            PosOrderOperationalStateActions.SetItemStatus =>
                value.TargetStatus is not null && CanonicalGuid(value.OrderItemStableSyncId) &&
                value.ExpectedOrderItemVersion is > 0L,
            _ => false,
        };
    }

    private static bool ValidOrder(PosOpenOrderSnapshot value)
    {
        // AmountDue may be negative within the bound, while ChangeAmount must be non-negative. All
        // status strings must be 1 to 64 characters long. Duplicate item ids are not checked.
        return CanonicalGuid(value.OrderStableSyncId) && IsSha(value.SnapshotHash) && value.Version > 0L &&
            value.Status is { Length: > 0 and <= 64 } &&
            value.AmountDue is >= -999_999_999_999_999.99m and <= 999_999_999_999_999.99m &&
            value.ChangeAmount is >= 0m and <= 999_999_999_999_999.99m &&
            value.Items.All(item => CanonicalGuid(item.OrderItemStableSyncId) && item.Version > 0L &&
                item.Status is { Length: > 0 and <= 64 } &&
                item.PreparationStatus is { Length: > 0 and <= 64 });
    }

    /// <summary>
    /// The creation time must be set and in UTC, with offset zero. Validation of the device
    /// identity is delegated to PosDeliveryLifecycleKernel.
    /// </summary>
    private static bool ValidContext(PosKernelExecutionContext value) =>
        value.BusinessId > 0 && value.RoleVersion > 0L &&
        value.CreatedAtUtc != default && value.CreatedAtUtc.Offset == TimeSpan.Zero &&
        PosDeliveryLifecycleKernel.HasCanonicalLocalDeviceIdentity(value.DeviceId) &&
        CanonicalGuid(value.UserId) && CanonicalGuid(value.OperationId) && IsSha(value.UserScopeSha256) &&
        Bounded(value.NodeId, 128) && Bounded(value.IdempotencyKey, 128);

    /// <summary>
    /// A status never transitions to itself. A current status with no table entry, such as Served
    /// for items, allows no transition.
    /// </summary>
    private static bool CanTransition(
        ImmutableDictionary<string, ImmutableHashSet<string>> transitions,
        string current,
        string target) =>
        current != target && transitions.TryGetValue(current, out ImmutableHashSet<string>? values) &&
        values.Contains(target);

    /// <summary>
    /// Delivered, HandedOver, PartiallyPaid and Paid appear only as sources, since SetStatus cannot
    /// target them. Parked can return only to New, Processing or InProgress.
    /// </summary>
    private static ImmutableDictionary<string, ImmutableHashSet<string>> BuildOrderTransitions() =>
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Pending"] = ["New", "Processing", "InProgress", "Verified", "Preparing", "Parked"],
            ["New"] = ["Processing", "InProgress", "Verified", "Preparing", "Parked", "Completed"],
            ["Processing"] = ["Ready", "Preparing", "Parked", "Completed"],
            ["InProgress"] = ["Ready", "Parked", "Completed"],
            ["Ready"] = ["Parked", "Completed"],
            ["Delivered"] = ["Completed"],
            ["Verified"] = ["Preparing", "Parked", "Completed"],
            ["Preparing"] = ["Parked", "Completed"],
            ["HandedOver"] = ["Parked", "Completed"],
            ["PartiallyPaid"] = ["Processing", "InProgress", "Ready", "Parked", "Completed"],
            ["Paid"] = ["Processing", "InProgress", "Ready", "Parked", "Completed"],
            ["Parked"] = ["New", "Processing", "InProgress"],
        }.ToImmutableDictionary(
            pair => pair.Key,
            pair => pair.Value.ToImmutableHashSet(StringComparer.Ordinal),
            StringComparer.OrdinalIgnoreCase);

    private static ImmutableDictionary<string, ImmutableHashSet<string>> BuildItemTransitions() =>
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Pending"] = ["Preparing", "Ready", "Served"],
            ["Preparing"] = ["Ready", "Served"],
            ["Ready"] = ["Served"],
        }.ToImmutableDictionary(
            pair => pair.Key,
            pair => pair.Value.ToImmutableHashSet(StringComparer.Ordinal),
            StringComparer.OrdinalIgnoreCase);

    private static PosOrderOperationalStateResult RequiresOnline(
        string commandSha,
        string preStateSha,
        PosOpenOrderSnapshot order,
        string code,
        string message) => NonAccepted(
        PosOrderOperationalStateDisposition.RequiresOnline,
        commandSha,
        preStateSha,
        order,
        code,
        message);

    private static PosOrderOperationalStateResult Reject(
        string? commandSha,
        string? preStateSha,
        PosOpenOrderSnapshot? order,
        string code,
        string message) => NonAccepted(
        PosOrderOperationalStateDisposition.Rejected,
        commandSha,
        preStateSha,
        order,
        code,
        message);

    /// <summary>
    /// The result hash exists only when both input hashes exist. It covers the disposition and the
    /// code but not the message. Both version fields repeat the current version, or 0 without an
    /// order, and no successor snapshot is returned.
    /// </summary>
    private static PosOrderOperationalStateResult NonAccepted(
        PosOrderOperationalStateDisposition disposition,
        string? commandSha,
        string? preStateSha,
        PosOpenOrderSnapshot? order,
        string code,
        string message) =>
        new(
            disposition,
            code,
            message,
            commandSha,
            preStateSha,
            commandSha is null || preStateSha is null
                ? null
                : Hash(new { commandSha, preStateSha, disposition = disposition.ToString(), code }),
            order?.OrderStableSyncId,
            order?.Version ?? 0L,
            order?.Version ?? 0L,
            order?.Status,
            order?.Status,
            false,
            false,
            ImmutableArray<PosOrderOperationalStateItemResult>.Empty,
            ImmutableArray<PosSideEffectIntent>.Empty,
            null);

    /// <summary>
    /// This uses default System.Text.Json settings, so property order and names in the anonymous
    /// types directly shape each hash.
    /// </summary>
    private static string Hash(object? value) =>
        DeterministicPayloadV1.Create(JsonSerializer.Serialize(value)).Sha256Hex;

    /// <summary>
    /// The value must be the non-empty, lowercase, hyphenated "D" form. Uppercase input parses but
    /// then differs from ToString("D"), so it fails.
    /// </summary>
    private static bool CanonicalGuid(string? value) =>
        Guid.TryParseExact(value, "D", out Guid guid) && guid != Guid.Empty && value == guid.ToString("D");

    private static bool IsSha(string? value)
    {
        // Accepts exactly 64 lowercase hexadecimal characters.
        return value is { Length: 64 } &&
            value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// The value must be non-empty, within the maximum length, have no leading or trailing
    /// whitespace, and contain no control characters.
    /// </summary>
    private static bool Bounded(string? value, int maximum) =>
        value is { Length: > 0 } && value.Length <= maximum && value == value.Trim() &&
        !value.Any(char.IsControl);
}
