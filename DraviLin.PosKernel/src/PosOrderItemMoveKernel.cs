/*
 * Decides whether selected lines may move from one dine-in order to another, working only from a
 * supplied snapshot and returning a result record rather than changing any state. Evaluate runs a
 * fixed ladder of checks: input shape, versions, context and snapshot validity, canonical hashing
 * of command and pre-state, policy and branch scope, optimistic version and table-binding checks,
 * per-order refusals, stored-total consistency, line selection, and finally the recomputed totals.
 * Every outcome leaves through BuildResult, which also hashes a canonical JSON of the outcome once
 * both input hashes exist. On acceptance both orders get version plus one and recomputed totals,
 * and the moved lines, with menu instances renumbered when they clash, are appended to the target.
 * Non-accepted results keep previous and resulting versions equal and carry no moved lines.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public static class PosOrderItemMoveKernel
{
    /// <summary>
    /// Must equal the context's engine version exactly, and is written into every hashed result.
    /// </summary>
    public const string EngineVersion = "pos-order-item-move-kernel-v1";
    /// <summary>
    /// Checked against the context and also embedded in both the command payload and the result
    /// payload, so a contract change alters every hash.
    /// </summary>
    public const string ContractVersion = "pos-order-item-move-v1";
    /// <summary>
    /// Upper bound for identity-like strings, the branch id and product or variant names.
    /// </summary>
    private const int MaximumIdentityLength = 256;
    private const int MaximumNoteLength = 1000;
    /// <summary>
    /// Caps lines per order, including the target after the move, and also bounds the manual
    /// discount count.
    /// </summary>
    private const int MaximumItemsPerOrder = 128;
    private const int MaximumOptionsPerItem = 32;
    /// <summary>
    /// Inclusive ceiling used by IsMoney and by per-unit price validation; with the zero floor,
    /// money can never be negative.
    /// </summary>
    private const decimal MaximumMoney = 999999999999.99m;
    /// <summary>
    /// Membership is ordinal and case-sensitive, so "ready" would not count as active.
    /// </summary>
    private static readonly HashSet<string> ActiveOrderStatuses = new(new[]
    {
        "New", "Pending", "Processing", "InProgress", "Preparing",
        "Ready", "Delivered", "PartiallyPaid"
    }, StringComparer.Ordinal);

    /// <summary>
    /// The order of checks is part of the contract: checks before the payload hashes are computed
    /// return results with null hashes and no result hash, and later checks return fully hashed
    /// rejections.
    /// </summary>
    public static PosOrderItemMoveResult Evaluate(
        PosKernelExecutionContext context,
        PosOrderItemMoveCommand command,
        PosOrderItemMoveSnapshot snapshot)
    {
        // Guards every later dereference; with no trusted orders, the id/version overload reports
        // null ids and version 0.
        if (!HasStructuralInput(context, command, snapshot))
        {
            return Reject(null, null, null, 0, null, 0,
                "invalid-kernel-input", "The item-move kernel input is incomplete.");
        }

        var source = snapshot.SourceOrder.Order;
        var target = snapshot.TargetOrder.Order;
        // Version checks run before context validation, so a mismatched engine is reported even
        // when the rest of the context is malformed.
        if (!string.Equals(context.EngineVersion, EngineVersion, StringComparison.Ordinal))
        {
            return Reject(null, null, source, target,
                "kernel-version-mismatch", "The item-move kernel engine version does not match.");
        }

        if (!string.Equals(context.ContractVersion, ContractVersion, StringComparison.Ordinal))
        {
            return Reject(null, null, source, target,
                "kernel-contract-mismatch", "The item-move kernel contract version does not match.");
        }

        if (!HasValidContext(context))
        {
            return Reject(null, null, source, target,
                "invalid-kernel-input", "The execution context is not canonical.");
        }

        if (!HasValidSnapshot(snapshot))
        {
            return Reject(null, null, source, target,
                "invalid-snapshot", "The item-move snapshot is invalid.");
        }

        // After this, a stable item identity names a line in at most one of the two orders.
        if (source.Items.Select(item => item.OrderItemStableSyncId)
            .Intersect(target.Items.Select(item => item.OrderItemStableSyncId), StringComparer.Ordinal)
            .Any())
        {
            return Reject(null, null, source, target,
                "duplicate-order-item-identity",
                "A stable order-item identity appears in both orders.");
        }

        // Short-circuits: when the command payload fails, the pre-state is never hashed, and
        // either failure gives the same code. The command is hashed before HasValidCommand, so
        // malformed commands still get hashes.
        if (!TryComputeCommandPayload(command, out var commandPayload)
            || !TryComputePreStatePayload(context, snapshot, out var preStatePayload))
        {
            return Reject(null, null, source, target,
                "canonical-input-too-large",
                "The canonical item-move input exceeds its bounded profile.");
        }

        var commandSha = commandPayload.Sha256Hex;
        var preStateSha = preStatePayload.Sha256Hex;
        // From here on every outcome carries both hashes and therefore a result hash.
        if (!context.Policy.PosModuleEnabled || !context.Policy.AllowDineIn)
        {
            return Reject(commandSha, preStateSha, source, target,
                "dine-in-disabled",
                "The signed policy does not allow dine-in table operations.");
        }

        // Any non-null branch id, even an empty string, yields RequiresOnline rather than
        // Rejected.
        if (context.BranchId is not null)
        {
            return NonAccepted(
                PosOrderItemMoveDisposition.RequiresOnline,
                commandSha,
                preStateSha,
                source,
                target,
                "branch-offline-unsupported",
                "Branch-scoped item moves require current Cloud authority.");
        }

        if (!HasValidCommand(command))
        {
            return Reject(commandSha, preStateSha, source, target,
                "invalid-item-move-command",
                "The item-move command is not canonical.");
        }

        // Optimistic concurrency: drift in the floor hash, in any of the four expected versions,
        // or in the source order/table binding all map to the one staff code
        // item_move_order_changed.
        if (!string.Equals(command.ExpectedFloorSha256, snapshot.FloorSnapshotSha256, StringComparison.Ordinal)
            || command.ExpectedSourceOrderVersion != source.Version
            || command.ExpectedTargetOrderVersion != target.Version
            || command.ExpectedSourceTableOccupancyVersion != snapshot.SourceTable.OccupancyVersion
            || command.ExpectedTargetTableOccupancyVersion != snapshot.TargetTable.OccupancyVersion
            || !IsExactOccupiedBinding(source, snapshot.SourceTable, command.SourceOrderStableSyncId, command.SourceTableStableSyncId)
            || !IsActiveDineIn(source))
        {
            return Staff(commandSha, preStateSha, source, target, "item_move_order_changed");
        }

        // Target-side binding or status problems get their own code so staff can tell which order
        // is at fault.
        if (!IsExactOccupiedBinding(target, snapshot.TargetTable, command.TargetOrderStableSyncId, command.TargetTableStableSyncId)
            || !IsActiveDineIn(target))
        {
            return Staff(commandSha, preStateSha, source, target, "item_move_target_not_open");
        }

        // Both orders must share a currency that also equals the policy currency; TryTotal repeats
        // the policy comparison per order.
        if (!string.Equals(source.CurrencyCode, target.CurrencyCode, StringComparison.Ordinal)
            || !string.Equals(source.CurrencyCode, context.Policy.CurrencyCode, StringComparison.Ordinal))
        {
            return Reject(commandSha, preStateSha, source, target,
                "currency-mismatch",
                "Both orders must use the signed tenant currency.");
        }

        // The source is checked first and the first non-null code wins, so a source refusal hides
        // any target refusal.
        var staffCode = GetOrderRefusal(snapshot.SourceOrder) ?? GetOrderRefusal(snapshot.TargetOrder);
        if (staffCode is not null)
        {
            return Staff(commandSha, preStateSha, source, target, staffCode);
        }

        // Stored totals must match a recomputation from the lines to the cent; a mismatch
        // escalates to RequiresOnline instead of a staff rejection.
        if (!HasConsistentTotals(source, context.Policy) || !HasConsistentTotals(target, context.Policy))
        {
            return NonAccepted(
                PosOrderItemMoveDisposition.RequiresOnline,
                commandSha,
                preStateSha,
                source,
                target,
                "item_move_totals_unverified",
                PosOrderItemMoveRejections.Message("item_move_totals_unverified"));
        }

        // The partly filled set is discarded when a code comes back.
        var selectionError = SelectLines(command, source, target, out var moved);
        if (selectionError is not null)
        {
            return Staff(commandSha, preStateSha, source, target, selectionError);
        }

        // Keeps the source's original line order for the lines left behind.
        var remainingSource = ImmutableArray.ToImmutableArray(
            source.Items.Where(item => !moved.Contains(item.OrderItemStableSyncId)));
        // At least one live line must stay on the source; cancelled or zero-quantity leftovers do
        // not count.
        if (!remainingSource.Any(IsLive))
        {
            return Staff(commandSha, preStateSha, source, target, "item_move_all_lines");
        }

        // Moved lines keep their source order; only their menu instance numbers may change.
        var movedItems = RenumberMenus(
            source.Items.Where(item => moved.Contains(item.OrderItemStableSyncId)),
            target.Items);
        // Example: a target with 120 lines receiving 10 gives 130, over the 128 cap, so the move
        // is refused.
        if (target.Items.Length + movedItems.Length > MaximumItemsPerOrder)
        {
            return Staff(commandSha, preStateSha, source, target, "item_move_item_limit");
        }

        // The target is totalled as its existing lines followed by the moved lines, the same list
        // that becomes its Items.
        if (!TryTotal(source, remainingSource, context.Policy, out var sourceTotals)
            || !TryTotal(target, target.Items.AddRange(movedItems), context.Policy, out var targetTotals))
        {
            return Reject(commandSha, preStateSha, source, target,
                "order-total-out-of-range", "A resulting order total is outside the persisted money range.");
        }

        // Collected money includes unsettled payments. Example: paid 30.00, unsettled 5.00, new
        // source final 32.00; 32.00 is below 35.00, so the move is refused.
        var sourceCollected = source.AmountPaid + snapshot.SourceOrder.UnsettledPaymentAmount;
        if (sourceTotals.FinalAmount < sourceCollected)
        {
            return Staff(commandSha, preStateSha, source, target, "item_move_below_collected");
        }

        // Amount due subtracts only AmountPaid, not unsettled payments, and is rounded to cents.
        var sourceAmountDue = Round(sourceTotals.FinalAmount - source.AmountPaid);
        // Status becomes "Paid" only when something was paid and the rounded due is exactly zero;
        // validation keeps Version below long.MaxValue, so the checked increment cannot overflow
        // here.
        var nextSource = source with
        {
            Version = checked(source.Version + 1),
            Status = source.AmountPaid > 0m && sourceAmountDue == 0m ? "Paid" : source.Status,
            TotalAmount = sourceTotals.TotalAmount,
            TaxAmount = sourceTotals.TaxAmount,
            FinalAmount = sourceTotals.FinalAmount,
            AmountDue = sourceAmountDue,
            Items = remainingSource
        };

        // True only when the kitchen module is on, the target is Ready or Delivered, and at least
        // one moved line is not yet ReadyForDelivery or Delivered; the target is then reset to
        // "New".
        var ready = context.Policy.KitchenModuleEnabled
                    && target.Status is "Ready" or "Delivered"
                    && movedItems.Any(item => item.PreparationStatus is not ("ReadyForDelivery" or "Delivered"));
        var nextTarget = target with
        {
            Version = checked(target.Version + 1),
            Status = ready ? "New" : target.Status,
            TotalAmount = targetTotals.TotalAmount,
            TaxAmount = targetTotals.TaxAmount,
            FinalAmount = targetTotals.FinalAmount,
            AmountDue = Round(targetTotals.FinalAmount - target.AmountPaid),
            Items = target.Items.AddRange(movedItems)
        };

        // Line results describe the moved lines after renumbering, with their quantity, price and
        // preparation status.
        var lines = ImmutableArray.ToImmutableArray(
            movedItems.Select(item => new PosOrderItemMoveLineResult(
                item.OrderItemStableSyncId,
                item.Quantity,
                item.TotalPrice,
                item.PreparationStatus)));

        // Accepted results carry no rejection code or message and include both resulting orders.
        return BuildResult(
            PosOrderItemMoveDisposition.Accepted, null, null,
            commandSha, preStateSha, source.OrderStableSyncId,
            source.Version, nextSource.Version,
            target.OrderStableSyncId, target.Version, nextTarget.Version,
            lines, nextSource, nextTarget);
    }

    /// <summary>
    /// Staff-facing refusals always use Rejected, with the message looked up from the code.
    /// </summary>
    private static PosOrderItemMoveResult Staff(
        string? commandSha,
        string? preStateSha,
        PosOpenOrderSnapshot source,
        PosOpenOrderSnapshot target,
        string code)
    {
        return NonAccepted(
            PosOrderItemMoveDisposition.Rejected,
            commandSha,
            preStateSha,
            source,
            target,
            code,
            PosOrderItemMoveRejections.Message(code));
    }

    /// <summary>
    /// Passes the caller's message through unchanged, unlike Staff.
    /// </summary>
    private static PosOrderItemMoveResult Reject(
        string? commandSha,
        string? preStateSha,
        PosOpenOrderSnapshot? source,
        PosOpenOrderSnapshot? target,
        string code,
        string message)
    {
        return NonAccepted(
            PosOrderItemMoveDisposition.Rejected,
            commandSha,
            preStateSha,
            source!,
            target!,
            code,
            message);
    }

    /// <summary>
    /// Used when the orders cannot be trusted yet; previous and resulting versions are the same
    /// value.
    /// </summary>
    private static PosOrderItemMoveResult Reject(
        string? commandSha, string? preStateSha,
        string? sourceOrderStableSyncId, long sourceVersion,
        string? targetOrderStableSyncId, long targetVersion,
        string code, string message)
    {
        return BuildResult(
            PosOrderItemMoveDisposition.Rejected, code, message,
            commandSha, preStateSha,
            sourceOrderStableSyncId, sourceVersion, sourceVersion,
            targetOrderStableSyncId, targetVersion, targetVersion,
            ImmutableArray<PosOrderItemMoveLineResult>.Empty);
    }

    /// <summary>
    /// Keeps both versions unchanged, reports no moved lines and leaves both resulting orders null.
    /// </summary>
    private static PosOrderItemMoveResult NonAccepted(
        PosOrderItemMoveDisposition disposition,
        string? commandSha,
        string? preStateSha,
        PosOpenOrderSnapshot source,
        PosOpenOrderSnapshot target,
        string code,
        string message)
    {
        return BuildResult(
            disposition, code, message,
            commandSha, preStateSha,
            source.OrderStableSyncId, source.Version, source.Version,
            target.OrderStableSyncId, target.Version, target.Version,
            ImmutableArray<PosOrderItemMoveLineResult>.Empty);
    }

    /// <summary>
    /// Sole constructor of results; optional resulting orders default to null, so only the accepted
    /// path supplies them.
    /// </summary>
    private static PosOrderItemMoveResult BuildResult(
        PosOrderItemMoveDisposition disposition,
        string? rejectionCode,
        string? rejectionMessage,
        string? commandSha256,
        string? preStateSha256,
        string? sourceOrderStableSyncId,
        long previousSourceOrderVersion,
        long resultingSourceOrderVersion,
        string? targetOrderStableSyncId,
        long previousTargetOrderVersion,
        long resultingTargetOrderVersion,
        ImmutableArray<PosOrderItemMoveLineResult> movedLines,
        PosOpenOrderSnapshot? resultingSourceOrder = null,
        PosOpenOrderSnapshot? resultingTargetOrder = null)
    {
        // Without both input hashes there is nothing to bind a result hash to, so the hash and
        // canonical bytes stay empty.
        if (commandSha256 is null || preStateSha256 is null)
        {
            return new PosOrderItemMoveResult(
                disposition, rejectionCode, rejectionMessage,
                commandSha256, preStateSha256, null,
                ImmutableArray<byte>.Empty,
                sourceOrderStableSyncId, previousSourceOrderVersion, resultingSourceOrderVersion,
                targetOrderStableSyncId, previousTargetOrderVersion, resultingTargetOrderVersion,
                movedLines, resultingSourceOrder, resultingTargetOrder);
        }

        // The rejection message is not part of the hashed object, so rewording a message never
        // changes a result hash; the disposition is hashed by its enum name.
        if (!TryCreatePayload(
                JsonSerializer.Serialize(new
                {
                    engineVersion = EngineVersion,
                    contractVersion = ContractVersion,
                    commandSha256,
                    preStateSha256,
                    disposition = disposition.ToString(),
                    rejectionCode,
                    sourceOrderStableSyncId,
                    previousSourceOrderVersion,
                    resultingSourceOrderVersion,
                    targetOrderStableSyncId,
                    previousTargetOrderVersion,
                    resultingTargetOrderVersion,
                    movedLines,
                    resultingSourceOrder,
                    resultingTargetOrder
                }),
                out var resultHash))
        {
            // An oversized result turns even an accepted move into Rejected, restoring previous
            // versions and dropping moved lines and resulting orders.
            return new PosOrderItemMoveResult(
                PosOrderItemMoveDisposition.Rejected,
                "canonical-result-too-large",
                "The canonical item-move result exceeds its bounded profile.",
                commandSha256, preStateSha256, null, ImmutableArray<byte>.Empty,
                sourceOrderStableSyncId, previousSourceOrderVersion, previousSourceOrderVersion,
                targetOrderStableSyncId, previousTargetOrderVersion, previousTargetOrderVersion,
                ImmutableArray<PosOrderItemMoveLineResult>.Empty, null, null);
        }

        return new PosOrderItemMoveResult(
            disposition, rejectionCode, rejectionMessage,
            commandSha256, preStateSha256, resultHash.Sha256Hex, resultHash.CanonicalUtf8,
            sourceOrderStableSyncId, previousSourceOrderVersion, resultingSourceOrderVersion,
            targetOrderStableSyncId, previousTargetOrderVersion, resultingTargetOrderVersion,
            movedLines, resultingSourceOrder, resultingTargetOrder);
    }

    /// <summary>
    /// A default ImmutableArray has no backing array and cannot be enumerated, so it is refused
    /// here along with nulls.
    /// </summary>
    private static bool HasStructuralInput(
        PosKernelExecutionContext context,
        PosOrderItemMoveCommand command,
        PosOrderItemMoveSnapshot snapshot)
    {
        return context is not null
               && context.Policy is not null
               && command is not null
               && !command.OrderItemStableSyncIds.IsDefault
               && snapshot is not null
               && snapshot.SourceOrder?.Order is not null
               && snapshot.TargetOrder?.Order is not null
               && snapshot.SourceTable is not null
               && snapshot.TargetTable is not null
               && !snapshot.SourceOrder.Order.Items.IsDefault
               && !snapshot.TargetOrder.Order.Items.IsDefault;
    }

    /// <summary>
    /// Requires a positive business id, a zero UTC offset, a three-letter uppercase ASCII currency
    /// and a default tax rate in 0..100; the branch id is only length-checked.
    /// </summary>
    private static bool HasValidContext(PosKernelExecutionContext context)
    {
        var currency = context.Policy.CurrencyCode;
        if (context.BusinessId <= 0
            || context.CreatedAtUtc.Offset != TimeSpan.Zero
            || !IsBoundedIdentity(context.NodeId)
            || !PosDeliveryLifecycleKernel.HasCanonicalLocalDeviceIdentity(context.DeviceId)
            || !IsCanonicalStableId(context.UserId)
            || !IsCanonicalStableId(context.OperationId)
            || !IsBoundedIdentity(context.IdempotencyKey)
            || context.BranchId?.Length > MaximumIdentityLength
            || !IsBoundedIdentity(context.SnapshotVersion)
            || currency is null
            || currency.Length != 3
            || context.Policy.DefaultTaxPercentage is < 0 or > 100
            || !currency.All(character => character is >= 'A' and <= 'Z'))
        {
            return false;
        }

        // Scope hash and role version travel together: either both absent (null and 0) or a
        // lowercase hash with a positive version; a negative version with no hash fails.
        return (context.UserScopeSha256 is null && context.RoleVersion == 0)
               || (IsLowercaseSha256(context.UserScopeSha256) && context.RoleVersion > 0);
    }

    /// <summary>
    /// The four order/table ids must be canonical and pairwise distinct; each expected version is
    /// in 1..long.MaxValue-1, and 1 to 100 item ids are allowed.
    /// </summary>
    private static bool HasValidCommand(
        PosOrderItemMoveCommand command)
    {
        var identities = new[]
        {
            command.SourceOrderStableSyncId,
            command.TargetOrderStableSyncId,
            command.SourceTableStableSyncId,
            command.TargetTableStableSyncId
        };

        if (identities.Any(value => !IsCanonicalStableId(value))
            || identities.Distinct(StringComparer.Ordinal).Count() != identities.Length
            || command.ExpectedSourceOrderVersion <= 0
            || command.ExpectedSourceOrderVersion == long.MaxValue
            || command.ExpectedTargetOrderVersion <= 0
            || command.ExpectedTargetOrderVersion == long.MaxValue
            || command.ExpectedSourceTableOccupancyVersion <= 0
            || command.ExpectedSourceTableOccupancyVersion == long.MaxValue
            || command.ExpectedTargetTableOccupancyVersion <= 0
            || command.ExpectedTargetTableOccupancyVersion == long.MaxValue
            || !IsLowercaseSha256(command.ExpectedFloorSha256)
            || command.OrderItemStableSyncIds.Length is < 1 or > 100)
        {
            return false;
        }

        // Item ids must be strictly ascending by ordinal comparison, which also rules out
        // duplicates, and none may equal an order or table id.
        string? previous = null;
        foreach (var identity in command.OrderItemStableSyncIds)
        {
            if (!IsCanonicalStableId(identity)
                || identities.Contains(identity, StringComparer.Ordinal)
                || (previous is not null && string.CompareOrdinal(previous, identity) >= 0))
            {
                return false;
            }

            previous = identity;
        }

        return true;
    }

    /// <summary>
    /// The floor hash must be lowercase hex and equal both orders' snapshot hashes, and the two
    /// orders and two tables must be distinct.
    /// </summary>
    private static bool HasValidSnapshot(PosOrderItemMoveSnapshot snapshot)
    {
        var source = snapshot.SourceOrder.Order;
        var target = snapshot.TargetOrder.Order;
        return IsLowercaseSha256(snapshot.FloorSnapshotSha256)
               && string.Equals(snapshot.FloorSnapshotSha256, source.SnapshotHash, StringComparison.Ordinal)
               && string.Equals(snapshot.FloorSnapshotSha256, target.SnapshotHash, StringComparison.Ordinal)
               && HasValidOrderState(snapshot.SourceOrder)
               && HasValidOrderState(snapshot.TargetOrder)
               && HasValidTableSnapshot(snapshot.SourceTable)
               && HasValidTableSnapshot(snapshot.TargetTable)
               && !string.Equals(source.OrderStableSyncId, target.OrderStableSyncId, StringComparison.Ordinal)
               && !string.Equals(
                   snapshot.SourceTable.TableStableSyncId,
                   snapshot.TargetTable.TableStableSyncId,
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// Only the currency length is checked here; equality with the policy currency is checked later
    /// in Evaluate and TryTotal.
    /// </summary>
    private static bool HasValidOrderState(PosOrderItemMoveOrderState state)
    {
        var order = state.Order;
        return IsCanonicalStableId(order.OrderStableSyncId)
               && IsCanonicalStableId(order.TableStableSyncId)
               && order.Version is > 0 and < long.MaxValue
               && order.CurrencyCode is { Length: 3 }
               && IsBoundedIdentity(order.OrderType)
               && IsBoundedIdentity(order.Status)
               && state.ActiveManualDiscountCount is >= 0 and <= MaximumItemsPerOrder
               && IsMoney(state.UnsettledPaymentAmount)
               && order.Items.Length <= MaximumItemsPerOrder
               && order.Items.All(HasValidOrderItem)
               && order.Items.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count()
               == order.Items.Length
               && IsMoney(order.TotalAmount)
               && IsMoney(order.DiscountAmount)
               && IsMoney(order.TaxAmount)
               && IsMoney(order.FinalAmount)
               && IsMoney(order.AmountPaid)
               && IsMoney(order.AmountDue)
               && IsMoney(order.ChangeAmount);

    }

    /// <summary>
    /// Zero quantity is allowed only for status "Cancelled" (ordinal), paid quantity may not exceed
    /// quantity, a menu instance if present is positive, and a creation time if present is UTC.
    /// </summary>
    private static bool HasValidOrderItem(PosOpenOrderItemSnapshot item)
    {
        return item is not null
               && IsCanonicalStableId(item.OrderItemStableSyncId)
               && item.Quantity >= 0
               && (item.Quantity > 0 || string.Equals(item.Status, "Cancelled", StringComparison.Ordinal))
               && item.QuantityPaid >= 0
               && item.QuantityPaid <= item.Quantity
               && IsMoney(item.TotalPrice)
               && PosOrderLineMoney.HasValidPerUnitParts(
                   item.UnitPrice, item.OptionsExtraPerUnit, item.ExtraChargePerUnit, MaximumMoney)
               && IsBoundedIdentity(item.Status)
               && IsBoundedIdentity(item.PreparationStatus)
               && item.Version is > 0 and < long.MaxValue
               && (item.ProductStableSyncId is null || IsCanonicalStableId(item.ProductStableSyncId))
               && (item.VariantStableSyncId is null || IsCanonicalStableId(item.VariantStableSyncId))
               && (item.ProductName is null || item.ProductName.Length <= MaximumIdentityLength)
               && (item.VariantName is null || item.VariantName.Length <= MaximumIdentityLength)
               && (item.Notes is null || item.Notes.Length <= MaximumNoteLength)
               && (item.CreatedAtUtc is null || item.CreatedAtUtc.Value.Offset == TimeSpan.Zero)
               && item.MenuInstance is null or > 0
               && !item.SelectedOptions.IsDefault
               && item.SelectedOptions.Length <= MaximumOptionsPerItem
               && item.SelectedOptions.All(option => option is not null
                   && IsCanonicalStableId(option.OptionGroupStableSyncId)
                   && IsCanonicalStableId(option.OptionStableSyncId)
                   && PosOrderLineMoney.IsValidOptionPrice(option.PriceDelta, MaximumMoney))
               && PosOrderTaxCalculator.IsValidRate(item.TaxPercentage);
    }

    /// <summary>
    /// A table may have no occupying order, but a present one must be a canonical id.
    /// </summary>
    private static bool HasValidTableSnapshot(PosTableOccupancySnapshot table)
    {
        return IsCanonicalStableId(table.TableStableSyncId)
               && table.OccupancyVersion is > 0 and < long.MaxValue
               && IsBoundedIdentity(table.Status)
               && (table.OccupyingOrderStableSyncId is null
                   || IsCanonicalStableId(table.OccupyingOrderStableSyncId));
    }

    /// <summary>
    /// A four-way binding: order and table ids match the command, the order points to the table,
    /// the table points back to the order, and the table is active, not closed and exactly
    /// "Occupied".
    /// </summary>
    private static bool IsExactOccupiedBinding(
        PosOpenOrderSnapshot order,
        PosTableOccupancySnapshot table,
        string expectedOrderStableSyncId,
        string expectedTableStableSyncId)
    {
        return string.Equals(order.OrderStableSyncId, expectedOrderStableSyncId, StringComparison.Ordinal)
               && string.Equals(order.TableStableSyncId, expectedTableStableSyncId, StringComparison.Ordinal)
               && string.Equals(table.TableStableSyncId, expectedTableStableSyncId, StringComparison.Ordinal)
               && string.Equals(table.OccupyingOrderStableSyncId, expectedOrderStableSyncId, StringComparison.Ordinal)
               && table.IsActive
               && !table.IsClosed
               && string.Equals(table.Status, "Occupied", StringComparison.Ordinal);
    }

    /// <summary>
    /// Besides type and status, a non-null delivery status or an actually-delivered flag
    /// disqualifies the order, and it needs at least one live line.
    /// </summary>
    private static bool IsActiveDineIn(PosOpenOrderSnapshot order)
    {
        return string.Equals(order.OrderType, "DineIn", StringComparison.Ordinal)
               && ActiveOrderStatuses.Contains(order.Status)
               && order.DeliveryStatus is null
               && !order.IsActuallyDelivered
               && order.Items.Any(IsLive);
    }

    /// <summary>
    /// Cancellation is matched ignoring case here.
    /// </summary>
    private static bool IsLive(PosOpenOrderItemSnapshot item)
    {
        return item.Quantity > 0m
               && !string.Equals(item.Status, "Cancelled", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Priority is prepaid, refund history, any discount, then change owed. Example: AmountPaid
    /// 50.00 with FinalAmount 40.00 gives item_move_change_owed.
    /// </summary>
    private static string? GetOrderRefusal(PosOrderItemMoveOrderState state)
    {
        var order = state.Order;
        if (order.IsPrePaid) return "item_move_prepaid";
        if (order.HasRefundHistory) return "item_move_refund_history";
        if (state.HasActiveCampaign || state.ActiveManualDiscountCount > 0
            || order.DiscountAmount != 0m)
        {
            return "item_move_discounted";
        }

        if (order.ChangeAmount != 0m || order.AmountPaid > order.FinalAmount)
            return "item_move_change_owed";

        return null;
    }

    /// <summary>
    /// Stored values are rounded before comparing, so a stored 10.005 compares as 10.01; amount due
    /// must equal final minus paid to the cent.
    /// </summary>
    private static bool HasConsistentTotals(
        PosOpenOrderSnapshot order,
        PosKernelBusinessPolicy policy)
    {
        if (!TryTotal(order, order.Items, policy, out var totals))
        {
            return false;
        }

        return Round(order.TotalAmount) == totals.TotalAmount
               && Round(order.TaxAmount) == totals.TaxAmount
               && Round(order.FinalAmount) == totals.FinalAmount
               && Round(order.AmountDue) == Round(order.FinalAmount - order.AmountPaid);
    }

    /// <summary>
    /// Cancelled lines (any case) are excluded; the line total is rounded before tax is calculated,
    /// and tax and final amounts are rounded after.
    /// </summary>
    private static bool TryTotal(
        PosOpenOrderSnapshot order,
        ImmutableArray<PosOpenOrderItemSnapshot> items,
        PosKernelBusinessPolicy policy,
        out Totals totals)
    {
        // Left null on failure; callers read it only after a true return.
        totals = null!;
        if (!PosOrderTaxCalculator.HasValidLineRates(items))
        {
            return false;
        }

        try
        {
            var live = items.Where(item =>
                    !string.Equals(item.Status, "Cancelled", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            var total = Round(live.Sum(item => item.TotalPrice));
            if (!IsMoney(total))
            {
                return false;
            }

            var calculated = PosOrderTaxCalculator.Calculate(
                total,
                PosOrderTaxCalculator.Lines(live),
                policy.DefaultTaxPercentage,
                policy.TaxIncludedInPrices);
            if (!IsMoney(calculated.TaxAmount)
                || !IsMoney(calculated.FinalAmount)
                || !string.Equals(order.CurrencyCode, policy.CurrencyCode, StringComparison.Ordinal))
            {
                return false;
            }

            totals = new Totals(total, Round(calculated.TaxAmount), Round(calculated.FinalAmount));
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Ids are checked in the command's ascending order, so the first failing id decides the code.
    /// A line already on the target gives same_order; a missing line gives order_changed; a dead,
    /// refunded or returned line is not movable; any paid quantity or "Paid" status (any case) is
    /// refused.
    /// </summary>
    private static string? SelectLines(
        PosOrderItemMoveCommand command,
        PosOpenOrderSnapshot source,
        PosOpenOrderSnapshot target,
        out HashSet<string> chosen)
    {
        var moved = new HashSet<string>(StringComparer.Ordinal);
        // Assigned before the loop so the out value is set even on an early return.
        chosen = moved;
        var byIdentity = source.Items.ToDictionary(
            item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        foreach (var itemId in command.OrderItemStableSyncIds)
        {
            if (target.Items.Any(item => string.Equals(
                    item.OrderItemStableSyncId, itemId, StringComparison.Ordinal)))
            {
                return "item_move_same_order";
            }

            if (!byIdentity.TryGetValue(itemId, out var item))
            {
                return "item_move_order_changed";
            }

            if (!IsLive(item) || item.Status is "Refunded" or "Returned" or "PartiallyRefunded")
                return "item_move_line_not_movable";
            if (item.QuantityPaid != 0m
                || string.Equals(item.Status, "Paid", StringComparison.OrdinalIgnoreCase))
            {
                return "item_move_line_paid";
            }

            moved.Add(itemId);
        }

        // Example: menu instance 2 has live lines A and B; moving only A leaves B behind, giving
        // item_move_menu_split. Cancelled lines of that instance may stay behind.
        var split = source.Items
            .Where(item => item.MenuInstance is not null && moved.Contains(item.OrderItemStableSyncId))
            .Select(item => item.MenuInstance!.Value)
            .Distinct();
        foreach (var instance in split)
        {
            if (source.Items.Any(item => item.MenuInstance == instance && IsLive(item)
                    && !moved.Contains(item.OrderItemStableSyncId)))
            {
                return "item_move_menu_split";
            }
        }

        return null;
    }

    /// <summary>
    /// When no moved instance clashes with the target's, lines return unchanged. Otherwise every
    /// moved instance, not just the clashing ones, is renumbered upward from the target's maximum
    /// in ascending order. Example: target {1,2} and moved {2,5} map 2 to 3 and 5 to 4.
    /// </summary>
    private static ImmutableArray<PosOpenOrderItemSnapshot> RenumberMenus(
        IEnumerable<PosOpenOrderItemSnapshot> movedItems,
        ImmutableArray<PosOpenOrderItemSnapshot> targetItems)
    {
        var moved = ImmutableArray.ToImmutableArray(movedItems);
        var occupied = targetItems.Where(item => item.MenuInstance is not null)
            .Select(item => item.MenuInstance!.Value)
            .ToHashSet();
        var instances = moved.Where(item => item.MenuInstance is not null)
            .Select(item => item.MenuInstance!.Value)
            .Distinct()
            .Order()
            .ToArray();
        if (!instances.Any(occupied.Contains))
        {
            return moved;
        }

        // Safe here because a clash proves the occupied set is non-empty.
        var next = occupied.Max();
        var map = instances.ToDictionary(instance => instance, _ =>
        {
            next += 1;
            return next;
        });

        return ImmutableArray.ToImmutableArray(moved.Select(item => item.MenuInstance is { } instance
            ? item with { MenuInstance = map[instance] }
            : item));
    }

    /// <summary>
    /// Hashes only the command fields and the contract version; ascending item ids keep equal
    /// selections producing equal payloads.
    /// </summary>
    private static bool TryComputeCommandPayload(
        PosOrderItemMoveCommand command,
        out DeterministicPayload payload)
    {
        return TryCreatePayload(
            JsonSerializer.Serialize(new
            {
                contractVersion = ContractVersion,
                command.SourceOrderStableSyncId,
                command.ExpectedSourceOrderVersion,
                command.TargetOrderStableSyncId,
                command.ExpectedTargetOrderVersion,
                command.SourceTableStableSyncId,
                command.ExpectedSourceTableOccupancyVersion,
                command.TargetTableStableSyncId,
                command.ExpectedTargetTableOccupancyVersion,
                command.ExpectedFloorSha256,
                command.OrderItemStableSyncIds
            }),
            out payload);
    }

    /// <summary>
    /// Covers the whole context, policy and snapshot, so any change in input state changes the
    /// pre-state hash; the timestamp goes through the deterministic formatter instead of the
    /// serializer's default.
    /// </summary>
    private static bool TryComputePreStatePayload(
        PosKernelExecutionContext context,
        PosOrderItemMoveSnapshot snapshot,
        out DeterministicPayload payload)
    {
        return TryCreatePayload(
            JsonSerializer.Serialize(new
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
                snapshot
            }),
            out payload);
    }

    /// <summary>
    /// Only argument and JSON errors become false; any other exception propagates.
    /// </summary>
    private static bool TryCreatePayload(string json, out DeterministicPayload payload)
    {
        try
        {
            payload = DeterministicPayloadV1.Create(json);
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or JsonException)
        {
            payload = null!;
            return false;
        }
    }

    /// <summary>
    /// Requires the hyphenated form that round-trips exactly; since Guid formatting emits lowercase
    /// hex, uppercase input fails, and the all-zero Guid is refused.
    /// </summary>
    private static bool IsCanonicalStableId(string? value)
    {
        return value is not null
               && Guid.TryParseExact(value, "D", out var guid)
               && guid != Guid.Empty
               && string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);
    }

    /// <summary>
    /// Exactly 64 characters, each a digit or a lowercase a-f.
    /// </summary>
    private static bool IsLowercaseSha256(string? value)
    {
        return value is { Length: 64 }
               && value.All(character =>
                   character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Non-empty, at most 256 characters, no surrounding whitespace and no control characters.
    /// </summary>
    private static bool IsBoundedIdentity(string? value)
    {
        return value is { Length: > 0 and <= MaximumIdentityLength }
               && !string.IsNullOrWhiteSpace(value)
               && string.Equals(value, value.Trim(), StringComparison.Ordinal)
               && !value.Any(char.IsControl);
    }

    private static bool IsMoney(decimal value)
    {
        return value >= 0 && value <= MaximumMoney;
    }

    /// <summary>
    /// Rounds to cents with midpoints away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Round(decimal value)
    {
        return decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Holds the rounded line total, tax and final amount produced by TryTotal.
    /// </summary>
    private sealed record Totals(
        decimal TotalAmount,
        decimal TaxAmount,
        decimal FinalAmount);
}
