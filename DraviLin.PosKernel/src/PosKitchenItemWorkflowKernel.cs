/*
 * Decides whether a command that marks order items kitchen-ready, or returns them to pending, may
 * be applied locally to a signed order snapshot, and if so computes the resulting order. Evaluate
 * runs an ordered chain of checks and returns at the first failure with a Rejected or
 * RequiresOnline result: input structure, engine and contract versions, context and snapshot
 * shape, policy modules, branch scope, signed authority, command shape, order binding and version,
 * order status, delivery progress and per-item state. A command that passes every check goes to
 * MarkReady or UndoReady, which bump item and order versions and may move the order and delivery
 * status. Every result is assembled by BuildResult, which hashes the outcome once both the command
 * hash and the pre-state hash exist. All working state comes from the arguments, and the static
 * status sets are only read.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public static class PosKitchenItemWorkflowKernel
{
    /// <summary>
    /// Must equal the context's EngineVersion by ordinal comparison, or Evaluate rejects with
    /// kernel-version-mismatch; it is also part of every result hash.
    /// </summary>
    public const string EngineVersion = "pos-kitchen-item-workflow-kernel-v1";
    /// <summary>
    /// Checked against the context and written into both the command payload and the result hash,
    /// so changing it changes every hash this kernel produces.
    /// </summary>
    public const string ContractVersion = "pos-kitchen-item-workflow-v1";
    /// <summary>
    /// HasValidCommand accepts between 1 and 500 command items inclusive.
    /// </summary>
    private const int MaximumCommandItems = 500;
    /// <summary>
    /// Upper length limit for bounded identities and for a non-null BranchId.
    /// </summary>
    private const int MaximumIdentityLength = 256;
    /// <summary>
    /// Orders in these statuses are rejected with kitchen-order-locked; the match is ordinal and
    /// case-sensitive, so "cancelled" would not lock an order.
    /// </summary>
    private static readonly HashSet<string> TerminalOrderStatuses = new(new[]
    {
        "Cancelled",
        "Refunded",
        "Merged",
    }, StringComparer.Ordinal);

    /// <summary>
    /// MarkReady leaves these statuses in place instead of moving the order to Ready.
    /// </summary>
    private static readonly HashSet<string> SettledOrderStatuses = new(new[]
    {
        "Paid",
        "Completed",
    }, StringComparer.Ordinal);

    /// <summary>
    /// UndoReady moves these statuses back to New or Paid when an item returns to pending; "Paid"
    /// and "Completed" also appear in the settled set.
    /// </summary>
    private static readonly HashSet<string> ReopenableOrderStatuses = new(new[]
    {
        "Ready",
        "Paid",
        "Completed",
        "Delivered",
    }, StringComparer.Ordinal);

    /// <summary>
    /// An item in one of these statuses sends the whole command to RequiresOnline rather than to
    /// rejection.
    /// </summary>
    private static readonly HashSet<string> OperationallyLockedItemStatuses = new(new[]
    {
        "Cancelled",
        "Refunded",
        "Served",
    }, StringComparer.Ordinal);

    /// <summary>
    /// Delivery statuses that IsDeliveryWorkflowAdvanced counts as progress past the kitchen, and
    /// only while the delivery module is enabled.
    /// </summary>
    private static readonly HashSet<string> AdvancedDeliveryStatuses = new(new[]
    {
        "PickedUp",
        "OnTheWay",
        "OutForDelivery",
        "HandedOver",
        "Delivered",
    }, StringComparer.Ordinal);

    /// <summary>
    /// Until the hashes are computed, rejections carry null hashes, and BuildResult then leaves the
    /// result hash empty; later outcomes carry all three hashes.
    /// </summary>
    public static PosKitchenItemWorkflowResult Evaluate(
        PosKernelExecutionContext context,
        PosKitchenItemWorkflowCommand command,
        PosKitchenItemWorkflowSnapshot snapshot)
    {
        // Runs first because every following step dereferences the context, policy, snapshot order
        // and item arrays.
        if (!HasStructuralInput(context, command, snapshot))
        {
            return Reject(null, null, null, 0, "invalid-kernel-input", "The kitchen workflow kernel input is incomplete.");
        }

        // The order is known to be non-null here, so each later outcome can report its id and
        // version.
        var order = snapshot.Order;
        if (!string.Equals(context.EngineVersion, EngineVersion, StringComparison.Ordinal))
        {
            return Reject(null, null, order.OrderStableSyncId, order.Version, "kernel-version-mismatch", "The kitchen workflow kernel engine version does not match.");
        }
        if (!string.Equals(context.ContractVersion, ContractVersion, StringComparison.Ordinal))
        {
            return Reject(null, null, order.OrderStableSyncId, order.Version, "kernel-contract-mismatch", "The kitchen workflow kernel contract version does not match.");
        }
        // Runs after the version checks, so a version mismatch is reported even when the context
        // is also malformed.
        if (!HasValidContext(context))
        {
            return Reject(null, null, order.OrderStableSyncId, order.Version, "invalid-kernel-input", "The execution context is not canonical.");
        }
        if (!HasValidSnapshot(snapshot))
        {
            return Reject(null, null, order.OrderStableSyncId, order.Version, "invalid-snapshot", "The signed kitchen snapshot is invalid.");
        }

        // Both hashes are taken before the policy, authority and command checks, so those outcomes
        // are hashed as well; a command that later fails HasValidCommand is still hashed here.
        var commandHash = ComputeCommandPayload(command).Sha256Hex;
        var preStateHash = ComputePreStatePayload(context, snapshot).Sha256Hex;

        // The policy gates are checked POS first, then kitchen, so with both disabled the code is
        // pos-module-disabled.
        if (!context.Policy.PosModuleEnabled)
        {
            return Reject(commandHash, preStateHash, order, "pos-module-disabled", "The signed policy does not allow POS operations.");
        }
        if (!context.Policy.KitchenModuleEnabled)
        {
            return Reject(commandHash, preStateHash, order, "kitchen-module-disabled", "The signed policy does not allow kitchen operations.");
        }
        // Any non-null BranchId, including an empty string, ends evaluation here; HasValidContext
        // only bounded its length.
        if (context.BranchId is not null)
        {
            return RequiresOnline(
                commandHash,
                preStateHash,
                order,
                "branch-offline-unsupported",
                "Branch-scoped kitchen workflow requires current cloud authority.");
        }

        // Null means the authority passed; otherwise the returned template's hashes and versions
        // are discarded and only its disposition, code and message are re-issued with the real
        // hashes.
        var authorityResult = ValidateAuthority(context, snapshot.Authority);
        if (authorityResult is not null)
        {
            return authorityResult.Disposition == PosKitchenItemWorkflowDisposition.RequiresOnline
                ? RequiresOnline(commandHash, preStateHash, order, authorityResult.RejectionCode!, authorityResult.RejectionMessage!)
                : Reject(commandHash, preStateHash, order, authorityResult.RejectionCode!, authorityResult.RejectionMessage!);
        }

        if (!HasValidCommand(command))
        {
            return Reject(commandHash, preStateHash, order, "invalid-kitchen-command", "The kitchen workflow command is not canonical.");
        }
        if (order.BusinessId != context.BusinessId)
        {
            return Reject(commandHash, preStateHash, order, "order-business-mismatch", "The signed order is not bound to this business context.");
        }
        if (!string.Equals(command.OrderStableSyncId, order.OrderStableSyncId, StringComparison.Ordinal))
        {
            return Reject(commandHash, preStateHash, order, "order-aggregate-mismatch", "The command and signed order do not match.");
        }
        // Exact equality, so an expected version that is either older or newer than the snapshot's
        // is treated as stale.
        if (command.ExpectedOrderVersion != order.Version)
        {
            return Reject(commandHash, preStateHash, order, "stale-order-version", "The order version is stale.");
        }
        if (!IsOrderTypeAllowed(order, context.Policy))
        {
            return Reject(commandHash, preStateHash, order, "order-type-disabled", "The signed policy does not allow this order type.");
        }
        if (TerminalOrderStatuses.Contains(order.Status))
        {
            return Reject(commandHash, preStateHash, order, "kitchen-order-locked", "The order is locked for kitchen workflow changes.");
        }
        // Runs before the item loop, so a delivery-progress problem wins over any per-item error.
        if (RequiresOnlineForDeliveryWorkflow(command.Action, order, context.Policy.DeliveryModuleEnabled))
        {
            return RequiresOnline(
                commandHash,
                preStateHash,
                order,
                "delivery-workflow-online-required",
                "The delivery workflow has advanced beyond safe local kitchen edits.");
        }

        // HasValidCommand has already ruled out duplicate ids, so this set holds exactly one entry
        // per command item.
        var requestedIds = command.Items.Select(item => item.OrderItemStableSyncId).ToHashSet(StringComparer.Ordinal);
        // ToDictionary would throw on a repeated key, but HasValidSnapshot has already rejected
        // orders with duplicate item ids.
        var itemsById = order.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        // Items are checked in command order, and for each one: existence, held, version, then
        // fulfilment. A held item with a stale version therefore reports held-line-not-fired, and
        // the first failing item decides the outcome.
        foreach (var requested in command.Items)
        {
            if (!itemsById.TryGetValue(requested.OrderItemStableSyncId, out var item))
            {
                return Reject(commandHash, preStateHash, order, "item-not-found", "The command references an order item outside the signed order.");
            }
            if (item.IsHeld)
            {
                return Reject(commandHash, preStateHash, order, "held-line-not-fired", PosOrderItemFireRejections.Message("held-line-not-fired"));
            }
            if (requested.ExpectedItemVersion != item.Version)
            {
                return Reject(commandHash, preStateHash, order, "stale-item-version", "The order item version is stale.");
            }
            // A preparation status of "Delivered" counts as fulfilled only with the delivery
            // module on; with it off, "Delivered" is the ready status itself and must stay
            // undoable.
            if (OperationallyLockedItemStatuses.Contains(item.Status)
                || (context.Policy.DeliveryModuleEnabled
                    && string.Equals(item.PreparationStatus, "Delivered", StringComparison.Ordinal)))
            {
                return RequiresOnline(
                    commandHash,
                    preStateHash,
                    order,
                    "fulfilled-item-online-required",
                    "A fulfilled order item requires current cloud authority.");
            }
        }

        // Any action value other than MarkReady is routed to UndoReady.
        return command.Action == PosKitchenItemWorkflowAction.MarkReady
            ? MarkReady(commandHash, preStateHash, context, order, requestedIds)
            : UndoReady(commandHash, preStateHash, context, order, requestedIds);
    }

    /// <summary>
    /// Moves every requested item from Pending to the policy's ready status and may then mark the
    /// whole order, and its delivery, ready.
    /// </summary>
    private static PosKitchenItemWorkflowResult MarkReady(
        string commandHash,
        string preStateHash,
        PosKernelExecutionContext context,
        PosKitchenOrderSnapshot order,
        HashSet<string> requestedIds)
    {
        // ReadyForDelivery with the delivery module on, Delivered with it off.
        var readyStatus = ReadyStatus(context.Policy.DeliveryModuleEnabled);
        // When every requested item is already ready, the order is accepted unchanged with no
        // transitions and no version bump, and Accept then emits no event intent.
        if (order.Items.Where(item => requestedIds.Contains(item.OrderItemStableSyncId))
            .All(item => string.Equals(item.PreparationStatus, readyStatus, StringComparison.Ordinal)))
        {
            return Accept(commandHash, preStateHash, context, order, ImmutableArray<PosKitchenItemPreparationTransition>.Empty, order, "kitchen.items-ready.idempotent");
        }
        // A mix of ready and pending items is rejected as a whole. Example: A is Pending and B is
        // ReadyForDelivery, so B fails this test and nothing changes.
        if (order.Items.Where(item => requestedIds.Contains(item.OrderItemStableSyncId))
            .Any(item => !string.Equals(item.PreparationStatus, "Pending", StringComparison.Ordinal)))
        {
            return Reject(commandHash, preStateHash, order, "item-not-pending", "Only pending kitchen items can be marked ready.");
        }
        // Checked before any increment so that no version + 1 can wrap around.
        if (order.Version == long.MaxValue || order.Items.Any(item => requestedIds.Contains(item.OrderItemStableSyncId) && item.Version == long.MaxValue))
        {
            return Reject(commandHash, preStateHash, order, "aggregate-version-overflow", "An aggregate version cannot be advanced.");
        }

        // Only requested items change; each gets version + 1, the ready status and a cleared
        // bypass flag, and the item order is kept.
        var updatedItems = order.Items.Select(item => requestedIds.Contains(item.OrderItemStableSyncId)
            ? item with
            {
                Version = item.Version + 1,
                PreparationStatus = readyStatus,
                IsPreparationWorkflowBypassed = false,
            }
            : item).ToImmutableArray();
        // Looks at every active item in the order, not only the requested ones. Example: A was
        // already ready and B is readied now, so the result is true; with no active items, All
        // returns true.
        var allActiveReady = updatedItems.Where(IsActiveOperationalItem)
            .All(item => string.Equals(item.PreparationStatus, readyStatus, StringComparison.Ordinal));
        var status = order.Status;
        var delivery = order.DeliveryStatus;
        var bypassed = order.IsDeliveryWorkflowBypassed;
        // Evaluated on the pre-command order; when it is true, the order and delivery status are
        // left as they were.
        var deliveryAdvanced = IsDeliveryAdvancedBeyondKitchen(order, context.Policy.DeliveryModuleEnabled);
        // The order moves to Ready only if it is not Paid, Completed or PartiallyRefunded; any
        // other status is overwritten.
        if (allActiveReady && !deliveryAdvanced && !IsSettledOrderStatus(order.Status) && !string.Equals(order.Status, "PartiallyRefunded", StringComparison.Ordinal))
        {
            status = "Ready";
        }
        // For delivery orders this runs independently of the status rule above, so a Paid delivery
        // order keeps Paid but still has its delivery status moved.
        if (allActiveReady && !deliveryAdvanced && string.Equals(order.OrderType, "Delivery", StringComparison.Ordinal))
        {
            // With the delivery module off, the delivery status goes straight to Delivered and the
            // bypass flag is set; with it on, it becomes ReadyForPickup and the flag is cleared.
            delivery = context.Policy.DeliveryModuleEnabled ? "ReadyForPickup" : "Delivered";
            bypassed = !context.Policy.DeliveryModuleEnabled;
        }

        // The order version rises by exactly one per accepted change, however many items moved.
        // Example: an order at version 7 with three requested items goes to 8, and each item goes
        // up by one.
        var resulting = order with { Version = order.Version + 1, Status = status, DeliveryStatus = delivery, IsDeliveryWorkflowBypassed = bypassed, Items = updatedItems };
        // Built from the original items, so from-version and from-status are the pre-command
        // values; entries follow the order's item sequence, not the command's.
        var transitions = order.Items.Where(item => requestedIds.Contains(item.OrderItemStableSyncId)).Select(item => new PosKitchenItemPreparationTransition(
            item.OrderItemStableSyncId,
            item.Version,
            item.Version + 1,
            item.PreparationStatus,
            readyStatus,
            item.IsPreparationWorkflowBypassed,
            false)).ToImmutableArray();
        return Accept(commandHash, preStateHash, context, order, transitions, resulting, "kitchen.items-ready");
    }

    /// <summary>
    /// Mirror of MarkReady: returns kitchen-ready items to Pending and may reopen the order and its
    /// delivery.
    /// </summary>
    private static PosKitchenItemWorkflowResult UndoReady(
        string commandHash,
        string preStateHash,
        PosKernelExecutionContext context,
        PosKitchenOrderSnapshot order,
        HashSet<string> requestedIds)
    {
        var readyStatus = ReadyStatus(context.Policy.DeliveryModuleEnabled);
        // When all requested items are already Pending, the order is accepted unchanged with no
        // transitions or event intents.
        if (order.Items.Where(item => requestedIds.Contains(item.OrderItemStableSyncId))
            .All(item => string.Equals(item.PreparationStatus, "Pending", StringComparison.Ordinal)))
        {
            return Accept(commandHash, preStateHash, context, order, ImmutableArray<PosKitchenItemPreparationTransition>.Empty, order, "kitchen.items-ready-undone.idempotent");
        }
        // The test uses the current policy's ready status. Example: with the module now off, an
        // item left at ReadyForDelivery is not "Delivered" and is rejected.
        if (order.Items.Where(item => requestedIds.Contains(item.OrderItemStableSyncId))
            .Any(item => !string.Equals(item.PreparationStatus, readyStatus, StringComparison.Ordinal)))
        {
            return Reject(commandHash, preStateHash, order, "item-not-kitchen-ready", "Only kitchen-ready items can be undone.");
        }
        if (order.Version == long.MaxValue || order.Items.Any(item => requestedIds.Contains(item.OrderItemStableSyncId) && item.Version == long.MaxValue))
        {
            return Reject(commandHash, preStateHash, order, "aggregate-version-overflow", "An aggregate version cannot be advanced.");
        }

        var updatedItems = order.Items.Select(item => requestedIds.Contains(item.OrderItemStableSyncId)
            ? item with
            {
                Version = item.Version + 1,
                PreparationStatus = "Pending",
                IsPreparationWorkflowBypassed = false,
            }
            : item).ToImmutableArray();
        // This is true whenever at least one requested item is active, since those items were just
        // set to Pending; items that were already pending also count.
        var anyReturnedToPending = updatedItems.Where(IsActiveOperationalItem)
            .Any(item => string.Equals(item.PreparationStatus, "Pending", StringComparison.Ordinal));
        var status = order.Status;
        var delivery = order.DeliveryStatus;
        var bypassed = order.IsDeliveryWorkflowBypassed;
        // Only Ready, Paid, Completed and Delivered reopen. Example: a Completed order with
        // IsFinanciallySettled false becomes New; a New or PartiallyRefunded order keeps its
        // status.
        if (CanReopenOrderStatus(order.Status) && anyReturnedToPending)
        {
            status = order.IsFinanciallySettled ? "Paid" : "New";
            if (string.Equals(order.OrderType, "Delivery", StringComparison.Ordinal))
            {
                // With the module on, delivery goes back to Preparing; with it off, delivery stays
                // Delivered and the bypass flag is set.
                delivery = context.Policy.DeliveryModuleEnabled ? "Preparing" : "Delivered";
                bypassed = !context.Policy.DeliveryModuleEnabled;
            }
        }

        // Same single-step order version increase as MarkReady.
        var resulting = order with { Version = order.Version + 1, Status = status, DeliveryStatus = delivery, IsDeliveryWorkflowBypassed = bypassed, Items = updatedItems };
        var transitions = order.Items.Where(item => requestedIds.Contains(item.OrderItemStableSyncId)).Select(item => new PosKitchenItemPreparationTransition(
            item.OrderItemStableSyncId,
            item.Version,
            item.Version + 1,
            item.PreparationStatus,
            "Pending",
            item.IsPreparationWorkflowBypassed,
            false)).ToImmutableArray();
        return Accept(commandHash, preStateHash, context, order, transitions, resulting, "kitchen.items-ready-undone");
    }

    /// <summary>
    /// The IsDefault tests come before the All calls because enumerating a default ImmutableArray
    /// throws; the short-circuit order here matters.
    /// </summary>
    private static bool HasStructuralInput(PosKernelExecutionContext context, PosKitchenItemWorkflowCommand command, PosKitchenItemWorkflowSnapshot snapshot) =>
        context is not null
        && context.Policy is not null
        && command is not null
        && snapshot is not null
        && snapshot.Order is not null
        && !command.Items.IsDefault
        && !snapshot.Order.Items.IsDefault
        && command.Items.All(item => item is not null)
        && snapshot.Order.Items.All(item => item is not null);

    /// <summary>
    /// UserScopeSha256 and RoleVersion must agree: null with 0, or a lowercase hash with a positive
    /// value. A currency such as "usd" fails the A–Z check. The offset must be zero, not merely a
    /// UTC-equivalent time.
    /// </summary>
    private static bool HasValidContext(PosKernelExecutionContext context) =>
        context.BusinessId > 0
        && context.CreatedAtUtc.Offset == TimeSpan.Zero
        && IsBoundedIdentity(context.NodeId)
        && HasCanonicalLocalDeviceIdentity(context.DeviceId)
        && IsCanonicalStableId(context.UserId)
        && IsCanonicalStableId(context.OperationId)
        && IsBoundedIdentity(context.IdempotencyKey)
        && IsBoundedIdentity(context.SnapshotVersion)
        && (context.BranchId is null || context.BranchId.Length <= MaximumIdentityLength)
        && context.Policy.CurrencyCode is { Length: 3 } currency
        && currency.All(character => character is >= 'A' and <= 'Z')
        && ((context.UserScopeSha256 is null && context.RoleVersion == 0)
            || (IsLowercaseSha256(context.UserScopeSha256) && context.RoleVersion > 0));

    /// <summary>
    /// A missing authority or a malformed authority hash needs the cloud; a binding mismatch or
    /// missing permission is a rejection. A context with no user scope and role version 0 passes
    /// HasValidContext but fails here on the RoleVersion test.
    /// </summary>
    private static PosKitchenItemWorkflowResult? ValidateAuthority(PosKernelExecutionContext context, PosKitchenAuthoritySnapshot? authority)
    {
        if (authority is null || !IsLowercaseSha256(authority.AuthoritySha256))
        {
            return AuthorityRequiresOnline("kitchen-authority-required", "A signed kitchen authority artifact is required.");
        }
        if (authority.BusinessId != context.BusinessId
            || !string.Equals(authority.UserStableSyncId, context.UserId, StringComparison.Ordinal)
            || !string.Equals(authority.UserScopeSha256, context.UserScopeSha256, StringComparison.Ordinal)
            || authority.RoleVersion != context.RoleVersion
            || authority.RoleVersion <= 0)
        {
            return AuthorityReject("kitchen-authority-mismatch", "The signed kitchen authority is not bound to this user context.");
        }
        return authority.CanManageKitchen
            ? null
            : AuthorityReject("kitchen-permission-denied", "The signed user authority does not allow kitchen management.");
    }

    /// <summary>
    /// A placeholder result with null hashes, empty bytes and zero versions; Evaluate reads only
    /// its disposition, code and message.
    /// </summary>
    private static PosKitchenItemWorkflowResult AuthorityRequiresOnline(string code, string message) => new(
        PosKitchenItemWorkflowDisposition.RequiresOnline,
        code,
        message,
        null,
        null,
        null,
        ImmutableArray<byte>.Empty,
        null,
        0,
        0,
        ImmutableArray<PosKitchenItemPreparationTransition>.Empty,
        null,
        ImmutableArray<PosKitchenEventIntent>.Empty,
        null);

    /// <summary>
    /// Copies the placeholder and changes only the disposition.
    /// </summary>
    private static PosKitchenItemWorkflowResult AuthorityReject(string code, string message) =>
        AuthorityRequiresOnline(code, message) with { Disposition = PosKitchenItemWorkflowDisposition.Rejected };

    private static bool HasValidCommand(PosKitchenItemWorkflowCommand command)
    {
        // ExpectedKitchenSnapshotSha256 is checked here only for shape; it also enters the command
        // hash.
        if (!IsCanonicalStableId(command.OrderStableSyncId)
            || command.ExpectedOrderVersion <= 0
            || !IsLowercaseSha256(command.ExpectedKitchenSnapshotSha256)
            || command.Items.Length is < 1 or > MaximumCommandItems)
        {
            return false;
        }
        // HashSet.Add returns false on a repeated id, which makes the command invalid.
        var identities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in command.Items)
        {
            if (!IsCanonicalStableId(item.OrderItemStableSyncId) || item.ExpectedItemVersion <= 0 || !identities.Add(item.OrderItemStableSyncId))
            {
                return false;
            }
        }
        return true;
    }

    private static bool HasValidSnapshot(PosKitchenItemWorkflowSnapshot snapshot)
    {
        var order = snapshot.Order;
        // The outer snapshot hash must equal the order's own hash. The version must be at least 1
        // and below long.MaxValue, which leaves room for one increment.
        if (!IsLowercaseSha256(snapshot.SnapshotHash) || !string.Equals(snapshot.SnapshotHash, order.SnapshotHash, StringComparison.Ordinal)
            || order.BusinessId <= 0
            || !IsCanonicalStableId(order.OrderStableSyncId)
            || !IsOptionalCanonicalStableId(order.TableStableSyncId)
            || order.Version <= 0
            || order.Version == long.MaxValue
            || !IsBoundedIdentity(order.OrderType)
            || !IsBoundedIdentity(order.Status)
            || order.CurrencyCode is not { Length: 3 } currency
            || !currency.All(character => character is >= 'A' and <= 'Z')
            || !IsOptionalBoundedIdentity(order.DeliveryStatus))
        {
            return false;
        }
        var identities = new HashSet<string>(StringComparer.Ordinal);
        // A zero quantity is allowed only on Cancelled items, and QuantityPaid must lie within
        // 0..Quantity. Example: Quantity 2 with QuantityPaid 3 is invalid. An order with no items
        // passes this check.
        foreach (var item in order.Items)
        {
            if (!IsCanonicalStableId(item.OrderItemStableSyncId) || !identities.Add(item.OrderItemStableSyncId)
                || item.Version <= 0 || item.Version == long.MaxValue || item.Quantity < 0
                || (item.Quantity == 0 && !string.Equals(item.Status, "Cancelled", StringComparison.Ordinal))
                || item.QuantityPaid < 0
                || item.QuantityPaid > item.Quantity || !IsBoundedIdentity(item.Status) || !IsBoundedIdentity(item.PreparationStatus))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// DineIn requires a table, while TakeAway and Delivery require none. Unknown types are never
    /// allowed, and the order currency must also equal the policy currency.
    /// </summary>
    private static bool IsOrderTypeAllowed(PosKitchenOrderSnapshot order, PosKernelBusinessPolicy policy)
    {
        var orderTypeValid = order.OrderType switch
        {
            "DineIn" => order.TableStableSyncId is not null && policy.AllowDineIn,
            "TakeAway" => order.TableStableSyncId is null && policy.AllowTakeAway,
            "Delivery" => order.TableStableSyncId is null && policy.AllowDelivery,
            _ => false,
        };
        return orderTypeValid && string.Equals(order.CurrencyCode, policy.CurrencyCode, StringComparison.Ordinal);
    }

    /// <summary>
    /// Applies only to delivery orders. An actually delivered order always goes online. Otherwise,
    /// once delivery has advanced, UndoReady goes online, and MarkReady goes online only when the
    /// status is not beyond the kitchen. Example: a MarkReady at PickedUp proceeds, while a
    /// MarkReady at a non-synthetic "Delivered" goes online.
    /// </summary>
    private static bool RequiresOnlineForDeliveryWorkflow(
        PosKitchenItemWorkflowAction action,
        PosKitchenOrderSnapshot order,
        bool deliveryModuleEnabled) =>
        action is PosKitchenItemWorkflowAction.MarkReady or PosKitchenItemWorkflowAction.UndoReady
            && string.Equals(order.OrderType, "Delivery", StringComparison.Ordinal)
            && (order.IsActuallyDelivered
                || (IsDeliveryWorkflowAdvanced(order, deliveryModuleEnabled)
                    && (action != PosKitchenItemWorkflowAction.MarkReady
                        || !IsDeliveryAdvancedBeyondKitchen(order, deliveryModuleEnabled))));

    /// <summary>
    /// False when the delivery module is off, the status is null or not in the advanced set, or
    /// PosDeliveryWorkflowBypass.IsSyntheticMarker returns true for the order's type, status and
    /// flags.
    /// </summary>
    private static bool IsDeliveryWorkflowAdvanced(PosKitchenOrderSnapshot order, bool deliveryModuleEnabled) =>
        deliveryModuleEnabled
        && order.DeliveryStatus is not null
        && AdvancedDeliveryStatuses.Contains(order.DeliveryStatus)
        && !PosDeliveryWorkflowBypass.IsSyntheticMarker(
            order.OrderType,
            order.DeliveryStatus,
            order.IsDeliveryWorkflowBypassed,
            order.IsActuallyDelivered);

    /// <summary>
    /// Excludes "Delivered" and actually delivered orders, so it covers only the in-transit
    /// statuses.
    /// </summary>
    private static bool IsDeliveryAdvancedBeyondKitchen(PosKitchenOrderSnapshot order, bool deliveryModuleEnabled) =>
        string.Equals(order.OrderType, "Delivery", StringComparison.Ordinal)
        && !order.IsActuallyDelivered
        && !string.Equals(order.DeliveryStatus, "Delivered", StringComparison.Ordinal)
        && IsDeliveryWorkflowAdvanced(order, deliveryModuleEnabled);

    /// <summary>
    /// With the delivery module off, the ready state collapses to Delivered.
    /// </summary>
    private static string ReadyStatus(bool deliveryModuleEnabled) =>
        deliveryModuleEnabled ? "ReadyForDelivery" : "Delivered";

    private static bool IsSettledOrderStatus(string status) => SettledOrderStatuses.Contains(status);
    private static bool CanReopenOrderStatus(string status) => ReopenableOrderStatuses.Contains(status);
    /// <summary>
    /// Everything except Cancelled and Refunded counts as active, so Served items still take part
    /// in the all-ready and reopen tests.
    /// </summary>
    private static bool IsActiveOperationalItem(PosKitchenOrderItemSnapshot item) =>
        !string.Equals(item.Status, "Cancelled", StringComparison.Ordinal)
        && !string.Equals(item.Status, "Refunded", StringComparison.Ordinal);

    /// <summary>
    /// The Sha256Hex of this payload becomes the command hash; the action is serialized by enum
    /// name, and the contract version is included.
    /// </summary>
    private static DeterministicPayload ComputeCommandPayload(PosKitchenItemWorkflowCommand command) =>
        DeterministicPayloadV1.Create(System.Text.Json.JsonSerializer.Serialize(new
        {
            contractVersion = ContractVersion,
            command.OrderStableSyncId,
            command.ExpectedOrderVersion,
            command.ExpectedKitchenSnapshotSha256,
            action = command.Action.ToString(),
            command.Items,
        }));

    /// <summary>
    /// Includes OperationId, IdempotencyKey and the formatted creation time, so two runs that
    /// differ only in those values produce different pre-state hashes.
    /// </summary>
    private static DeterministicPayload ComputePreStatePayload(PosKernelExecutionContext context, PosKitchenItemWorkflowSnapshot snapshot) =>
        DeterministicPayloadV1.Create(System.Text.Json.JsonSerializer.Serialize(new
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
            createdAtUtc = DeterministicUtcTimestampV1.Format(context.CreatedAtUtc),
            context.Policy,
            snapshot,
        }));

    private static PosKitchenItemWorkflowResult Accept(
        string commandHash,
        string preStateHash,
        PosKernelExecutionContext context,
        PosKitchenOrderSnapshot previousOrder,
        ImmutableArray<PosKitchenItemPreparationTransition> transitions,
        PosKitchenOrderSnapshot resultingOrder,
        string eventKind)
    {
        // Null when the status, delivery status and bypass flag are all unchanged, which is always
        // the case on the idempotent paths.
        var statusTransition = string.Equals(previousOrder.Status, resultingOrder.Status, StringComparison.Ordinal)
            && string.Equals(previousOrder.DeliveryStatus, resultingOrder.DeliveryStatus, StringComparison.Ordinal)
            && previousOrder.IsDeliveryWorkflowBypassed == resultingOrder.IsDeliveryWorkflowBypassed
            ? null
            : new PosKitchenOrderStatusTransition(
                previousOrder.Status,
                resultingOrder.Status,
                previousOrder.DeliveryStatus,
                resultingOrder.DeliveryStatus,
                previousOrder.IsDeliveryWorkflowBypassed,
                resultingOrder.IsDeliveryWorkflowBypassed);

        // One intent per accepted change, carrying the changed item ids sorted ordinally; an empty
        // transition list yields no intent.
        var intents = transitions.Length == 0
            ? ImmutableArray<PosKitchenEventIntent>.Empty
            : ImmutableArray.Create(new PosKitchenEventIntent(
                eventKind,
                previousOrder.OrderStableSyncId,
                transitions.Select(transition => transition.OrderItemStableSyncId).Order(StringComparer.Ordinal).ToImmutableArray(),
                context.UserId,
                context.OperationId,
                context.CreatedAtUtc));
        return BuildResult(
            PosKitchenItemWorkflowDisposition.Accepted,
            null,
            null,
            commandHash,
            preStateHash,
            previousOrder.OrderStableSyncId,
            previousOrder.Version,
            resultingOrder.Version,
            transitions,
            statusTransition,
            intents,
            resultingOrder);
    }

    /// <summary>
    /// Convenience overload that takes the id and version from the order.
    /// </summary>
    private static PosKitchenItemWorkflowResult Reject(
        string? commandHash,
        string? preStateHash,
        PosKitchenOrderSnapshot order,
        string code,
        string message) => Reject(commandHash, preStateHash, order.OrderStableSyncId, order.Version, code, message);

    /// <summary>
    /// The previous and resulting versions are the same, with no transitions and no resulting
    /// order; the hashes may be null only on the early paths.
    /// </summary>
    private static PosKitchenItemWorkflowResult Reject(
        string? commandHash,
        string? preStateHash,
        string? orderStableSyncId,
        long previousOrderVersion,
        string code,
        string message) => BuildResult(
            PosKitchenItemWorkflowDisposition.Rejected,
            code,
            message,
            commandHash,
            preStateHash,
            orderStableSyncId,
            previousOrderVersion,
            previousOrderVersion,
            ImmutableArray<PosKitchenItemPreparationTransition>.Empty,
            null,
            ImmutableArray<PosKitchenEventIntent>.Empty,
            null);

    /// <summary>
    /// Same shape as a rejection, but the hashes are required, so a result hash is always produced.
    /// </summary>
    private static PosKitchenItemWorkflowResult RequiresOnline(
        string commandHash,
        string preStateHash,
        PosKitchenOrderSnapshot order,
        string code,
        string message) => BuildResult(
            PosKitchenItemWorkflowDisposition.RequiresOnline,
            code,
            message,
            commandHash,
            preStateHash,
            order.OrderStableSyncId,
            order.Version,
            order.Version,
            ImmutableArray<PosKitchenItemPreparationTransition>.Empty,
            null,
            ImmutableArray<PosKitchenEventIntent>.Empty,
            null);

    private static PosKitchenItemWorkflowResult BuildResult(
        PosKitchenItemWorkflowDisposition disposition,
        string? rejectionCode,
        string? rejectionMessage,
        string? commandHash,
        string? preStateHash,
        string? orderStableSyncId,
        long previousOrderVersion,
        long resultingOrderVersion,
        ImmutableArray<PosKitchenItemPreparationTransition> itemTransitions,
        PosKitchenOrderStatusTransition? orderStatusTransition,
        ImmutableArray<PosKitchenEventIntent> eventIntents,
        PosKitchenOrderSnapshot? resultingOrder)
    {
        // Early rejections that have no input hashes get a null result hash and empty canonical
        // bytes.
        if (commandHash is null || preStateHash is null)
        {
            return new PosKitchenItemWorkflowResult(
                disposition,
                rejectionCode,
                rejectionMessage,
                commandHash,
                preStateHash,
                null,
                ImmutableArray<byte>.Empty,
                orderStableSyncId,
                previousOrderVersion,
                resultingOrderVersion,
                itemTransitions,
                orderStatusTransition,
                eventIntents,
                resultingOrder);
        }

        // rejectionMessage is left out, so changing only the message text never changes the result
        // hash.
        var resultHashInput = DeterministicPayloadV1.Create(System.Text.Json.JsonSerializer.Serialize(new
        {
            engineVersion = EngineVersion,
            contractVersion = ContractVersion,
            commandHash,
            preStateHash,
            disposition = disposition.ToString(),
            rejectionCode,
            orderStableSyncId,
            previousOrderVersion,
            resultingOrderVersion,
            itemTransitions,
            orderStatusTransition,
            eventIntents,
            resultingOrder,
        }));
        return new PosKitchenItemWorkflowResult(
            disposition,
            rejectionCode,
            rejectionMessage,
            commandHash,
            preStateHash,
            resultHashInput.Sha256Hex,
            resultHashInput.CanonicalUtf8,
            orderStableSyncId,
            previousOrderVersion,
            resultingOrderVersion,
            itemTransitions,
            orderStatusTransition,
            eventIntents,
            resultingOrder);
    }

    private static bool IsOptionalCanonicalStableId(string? value) => value is null || IsCanonicalStableId(value);
    /// <summary>
    /// Requires the lowercase hyphenated "D" form of a non-empty GUID that round-trips exactly; an
    /// uppercase GUID string parses but fails the comparison.
    /// </summary>
    private static bool IsCanonicalStableId(string? value) =>
        value is not null && Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty && string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);
    /// <summary>
    /// Requires 1 to 128 characters, drawn only from ASCII letters, digits, '.', '-', '_' and '~'.
    /// </summary>
    internal static bool HasCanonicalLocalDeviceIdentity(string? value) => value is { Length: > 0 and <= 128 }
        && value.All(character => character is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '.' or '-' or '_' or '~');

    /// <summary>
    /// Exactly 64 characters of lowercase hexadecimal; uppercase digits fail.
    /// </summary>
    private static bool IsLowercaseSha256(string? value) => value is { Length: 64 }
        && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static bool IsOptionalBoundedIdentity(string? value) => value is null || IsBoundedIdentity(value);
    /// <summary>
    /// Non-blank, at most 256 characters, no leading or trailing whitespace and no control
    /// characters. Example: " New" fails the Trim comparison.
    /// </summary>
    private static bool IsBoundedIdentity(string? value) => value is { Length: > 0 }
        && value.Length <= MaximumIdentityLength
        && !string.IsNullOrWhiteSpace(value)
        && string.Equals(value, value.Trim(), StringComparison.Ordinal)
        && value.All(character => !char.IsControl(character));
}
