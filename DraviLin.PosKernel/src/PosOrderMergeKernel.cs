/*
 * Decides, without changing its inputs, whether a dine-in source order can be merged into a target
 * order on another occupied table. It returns the verdict together with the merged states that
 * would result. Evaluate runs a fixed chain of gates and stops at the first that fails. Early
 * structural and version failures return no hashes, while later ones carry a command hash and a
 * pre-state hash and get a hashed canonical result from BuildResult. On acceptance the source
 * becomes an empty "Merged" tombstone, the target gains the source's items and summed money, both
 * versions rise by one, and two table transitions free the source table and keep the target table
 * occupied. Rejected marks input that cannot merge, and RequiresOnline marks merges this kernel
 * declines to decide offline.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

/// <summary>Pure reusable order-merge verdict. It does not mutate either order.</summary>
public static class PosOrderMergeKernel
{
    /// <summary>
    /// Both version strings must match the context ordinally before any hashing, and both also
    /// appear in every hashed result payload.
    /// </summary>
    public const string EngineVersion = "pos-order-merge-kernel-v1";
    public const string ContractVersion = "pos-order-merge-v1";
    /// <summary>
    /// Public so callers can recognise the two profile refusals that GetCloudProfileRefusal
    /// produces.
    /// </summary>
    public const string CustomerMismatchCode = "customer-mismatch";
    public const string ManualDiscountsOnBothCode = "manual-discounts-on-both";

    /// <summary>
    /// Upper bound, in UTF-16 code units, for identities and optional names, as checked by
    /// IsBoundedIdentity and IsOptionalBoundedText.
    /// </summary>
    private const int MaximumIdentityLength = 256;
    private const int MaximumNoteLength = 1_000;
    /// <summary>
    /// Applies to each order alone in HasValidOrderState, and to the combined count of both orders
    /// in Evaluate.
    /// </summary>
    private const int MaximumItemsPerOrder = 128;
    private const int MaximumOptionsPerItem = 32;
    /// <summary>
    /// Every money amount must lie between zero and this value, and sums in TryAddMoney are held to
    /// the same ceiling.
    /// </summary>
    private const decimal MaximumMoney = 999_999_999_999.99m;

    /// <summary>
    /// The set is ordinal, so a status that differs only in case is not active. PartiallyPaid is
    /// listed, but such orders are stopped earlier by the financial-history gate, which sends them
    /// online.
    /// </summary>
    private static readonly HashSet<string> ActiveOrderStatuses = new([
        "New", "Pending", "Processing", "InProgress", "Preparing", "Ready", "PartiallyPaid", "Parked"
    ], StringComparer.Ordinal);

    /// <summary>
    /// Gates run in this order and the first failure decides the result. Structural, version,
    /// context, snapshot, duplicate-item and payload-size failures return without hashes. From the
    /// policy check on, each verdict carries commandSha256 and preStateSha256, so it can be tied to
    /// the exact input.
    /// </summary>
    public static PosOrderMergeResult Evaluate(
        PosKernelExecutionContext context,
        PosOrderMergeCommand command,
        PosOrderMergeSnapshot snapshot)
    {
        // Guards the dereferences that follow. Because source and target may be missing here, this
        // verdict carries null order ids and versions of zero.
        if (!HasStructuralInput(context, command, snapshot))
            return NonAccepted(PosOrderMergeDisposition.Rejected, null, null, null, 0, null, 0,
                "invalid-kernel-input", "The order-merge kernel input is incomplete.");

        var source = snapshot.SourceOrder.Order;
        var target = snapshot.TargetOrder.Order;

        // Unsupported contracts are incomparable and cannot produce result hashes or transitions.
        if (!string.Equals(context.EngineVersion, EngineVersion, StringComparison.Ordinal))
            return RejectWithoutHashes(source, target, "kernel-version-mismatch", "The order-merge kernel engine version does not match.");
        if (!string.Equals(context.ContractVersion, ContractVersion, StringComparison.Ordinal))
            return RejectWithoutHashes(source, target, "kernel-contract-mismatch", "The order-merge kernel contract version does not match.");

        // The context is validated before it is hashed into the pre-state payload, so a
        // non-canonical context never yields a hash.
        if (!HasValidContext(context))
            return RejectWithoutHashes(source, target, "invalid-kernel-input", "The execution context is not canonical.");
        // Checks that both orders carry the snapshot's floor hash, that order, item, money and
        // table fields are well formed, and that the two orders and the two tables are distinct.
        if (!HasValidSnapshot(snapshot))
            return RejectWithoutHashes(source, target, "invalid-snapshot", "The signed order-merge snapshot is invalid.");

        // HasValidOrderState already refuses duplicates within one order. This check catches an
        // item id present in both orders, which would collide once the target absorbs the source
        // items.
        if (HasDuplicateItemIdentity(snapshot))
            return RejectWithoutHashes(source, target, "duplicate-order-item-identity", "A stable order-item identity appears in both orders.");

        // Both payloads must exist before any hashed verdict can be built. A failure in either is
        // reported as too large.
        if (!TryComputeCommandPayload(command, out var commandPayload) ||
            !TryComputePreStatePayload(context, snapshot, out var statePayload))
            return RejectWithoutHashes(source, target, "canonical-input-too-large",
                "The canonical merge input exceeds its bounded profile.");
        var commandSha256 = commandPayload.Sha256Hex;
        var preStateSha256 = statePayload.Sha256Hex;

        // From here on every verdict is hashed, including refusals.
        if (!context.Policy.PosModuleEnabled || !context.Policy.AllowDineIn)
            return NonAccepted(PosOrderMergeDisposition.Rejected, commandSha256, preStateSha256, source, target,
                "dine-in-disabled", "The signed policy does not allow dine-in table operations.");

        // Any branch id, even an empty string, routes to the online authority. Only a null branch
        // stays offline.
        if (context.BranchId is not null)
            return NonAccepted(PosOrderMergeDisposition.RequiresOnline, commandSha256, preStateSha256, source, target,
                "branch-offline-unsupported", "Branch-scoped order merges require current cloud authority.");

        // The command is validated after hashing, so even a malformed command gets a command hash
        // in its rejection.
        if (!HasValidCommand(command))
            return NonAccepted(PosOrderMergeDisposition.Rejected, commandSha256, preStateSha256, source, target,
                "invalid-order-merge-command", "The order-merge command is not canonical.");
        // HasValidSnapshot already tied the floor hash to both orders, so this single comparison
        // binds the command to the floor both orders were read from.
        if (!string.Equals(command.ExpectedFloorSha256, snapshot.FloorSnapshotSha256, StringComparison.Ordinal))
            return NonAccepted(PosOrderMergeDisposition.Rejected, commandSha256, preStateSha256, source, target,
                "floor-snapshot-mismatch", "The command is not bound to the exact signed floor.");

        // The first stale version or broken order–table binding found is returned as the
        // rejection.
        var exactBindingRejection = ValidateExactBindings(command, snapshot);
        if (exactBindingRejection is not null)
            return NonAccepted(PosOrderMergeDisposition.Rejected, commandSha256, preStateSha256, source, target,
                exactBindingRejection.Value.Code, exactBindingRejection.Value.Message);

        // The comparison is ordinal, so an order currency of "usd" does not match a policy
        // currency of "USD". HasValidContext requires the policy currency to be three uppercase
        // letters.
        if (!string.Equals(source.CurrencyCode, target.CurrencyCode, StringComparison.Ordinal) ||
            !string.Equals(source.CurrencyCode, context.Policy.CurrencyCode, StringComparison.Ordinal))
            return NonAccepted(PosOrderMergeDisposition.Rejected, commandSha256, preStateSha256, source, target,
                "currency-mismatch", "Both orders must use the signed tenant currency.");

        // This gate has an effect only when both orders disclose profile facts.
        var cloudProfileRefusal = GetCloudProfileRefusal(snapshot);
        if (cloudProfileRefusal is not null)
            return NonAccepted(PosOrderMergeDisposition.Rejected, commandSha256, preStateSha256, source, target,
                cloudProfileRefusal.Value.Code, cloudProfileRefusal.Value.Message);

        // Financial history yields RequiresOnline rather than Rejected: the merge may be valid,
        // but it is not decided here.
        var financialHistoryBoundary = GetFinancialHistoryBoundary(source, target);
        if (financialHistoryBoundary is not null)
            return NonAccepted(PosOrderMergeDisposition.RequiresOnline, commandSha256, preStateSha256, source, target,
                financialHistoryBoundary.Value.Code, financialHistoryBoundary.Value.Message);

        // Each side also needs at least one item. An order holding only cancelled items still
        // qualifies, since cancelled lines remain in Items.
        if (!IsActiveDineIn(source) || !IsActiveDineIn(target))
            return NonAccepted(PosOrderMergeDisposition.Rejected, commandSha256, preStateSha256, source, target,
                "inactive-dine-in-order", "Both merge orders must be active dine-in orders.");

        // Each order alone holds at most 128 items, but their sum can exceed that. For example,
        // 100 + 40 = 140 items is sent online.
        if (source.Items.Length + target.Items.Length > MaximumItemsPerOrder)
            return NonAccepted(PosOrderMergeDisposition.RequiresOnline, commandSha256, preStateSha256, source, target,
                "merged-item-limit-requires-online", "The merged order exceeds the reusable offline item bound.");

        // The target note comes first. The length bound is checked on the joined string,
        // separators included.
        var mergedNotes = MergeNotes(snapshot.TargetOrder.Notes, snapshot.SourceOrder.Notes);
        if (mergedNotes is not null && mergedNotes.Length > MaximumNoteLength)
            return NonAccepted(PosOrderMergeDisposition.RequiresOnline, commandSha256, preStateSha256, source, target,
                "merged-notes-too-long", "The deterministic merged note exceeds the persistence bound.");

        // Only numeric limits can fail at this point: a version at long.MaxValue or a summed
        // amount outside the money range.
        if (!TryBuildAcceptedOrders(snapshot, mergedNotes, out var resultingSource, out var resultingTarget))
            return NonAccepted(PosOrderMergeDisposition.Rejected, commandSha256, preStateSha256, source, target,
                "aggregate-value-overflow", "A merge aggregate value cannot be advanced safely.");

        // Parity is judged on the merged target, because the status recalculation depends on the
        // combined items and the combined final amount.
        var cloudMutationParityBoundary = GetCloudMutationParityBoundary(context, snapshot, resultingTarget.Order);
        if (cloudMutationParityBoundary is not null)
            return NonAccepted(PosOrderMergeDisposition.RequiresOnline, commandSha256, preStateSha256, source, target,
                cloudMutationParityBoundary.Value.Code, cloudMutationParityBoundary.Value.Message);

        // Transitions are built from the pre-merge table snapshots, so their starting versions are
        // the ones the command was bound to.
        var transitions = BuildTableTransitions(snapshot);
        // Accepted verdicts carry no rejection code or message, and they report both the old and
        // the new version of each order.
        return BuildResult(
            PosOrderMergeDisposition.Accepted, null, null, commandSha256, preStateSha256,
            source.OrderStableSyncId, source.Version, resultingSource.Order.Version,
            target.OrderStableSyncId, target.Version, resultingTarget.Order.Version,
            transitions, resultingSource, resultingTarget);
    }

    /// <summary>
    /// Versions are compared before identities, so a stale version is reported even when the ids
    /// also differ. Each expected version must equal the snapshot exactly, so a snapshot version
    /// that is higher or lower both count as stale.
    /// </summary>
    private static (string Code, string Message)? ValidateExactBindings(
        PosOrderMergeCommand command,
        PosOrderMergeSnapshot snapshot)
    {
        var source = snapshot.SourceOrder.Order;
        var target = snapshot.TargetOrder.Order;

        if (command.ExpectedSourceOrderVersion != source.Version)
            return ("stale-source-order-version", "The source order version is stale.");
        if (command.ExpectedTargetOrderVersion != target.Version)
            return ("stale-target-order-version", "The target order version is stale.");
        if (command.ExpectedSourceTableOccupancyVersion != snapshot.SourceTable.OccupancyVersion)
            return ("stale-source-table-version", "The source table occupancy version is stale.");
        if (command.ExpectedTargetTableOccupancyVersion != snapshot.TargetTable.OccupancyVersion)
            return ("stale-target-table-version", "The target table occupancy version is stale.");

        if (!IsExactOccupiedBinding(snapshot.SourceOrder, snapshot.SourceTable, command.SourceOrderStableSyncId, command.SourceTableStableSyncId))
            return ("source-order-table-mismatch", "The source order and occupied source table are not exactly bound.");
        if (!IsExactOccupiedBinding(snapshot.TargetOrder, snapshot.TargetTable, command.TargetOrderStableSyncId, command.TargetTableStableSyncId))
            return ("target-order-table-mismatch", "The target order and occupied target table are not exactly bound.");
        return null;
    }

    /// <summary>
    /// Checks run in the order refund, payment, campaign, then latent state. An order with both
    /// refund and payment history therefore reports the refund code.
    /// </summary>
    private static (string Code, string Message)? GetFinancialHistoryBoundary(PosOpenOrderSnapshot source, PosOpenOrderSnapshot target)
    {
        // Any financial transaction history is online-only, even if it was refunded later.
        if (source.HasRefundHistory || target.HasRefundHistory)
            return ("refund-history-requires-online", "Refund history requires the online merge authority.");
        if (source.HasPaymentHistory || target.HasPaymentHistory)
            return ("payment-history-requires-online", "Payment history requires the online merge authority.");
        if (source.HasCampaignHistory || target.HasCampaignHistory)
            return ("campaign-history-requires-online", "Campaign history requires the online merge authority.");
        if (HasLatentFinancialEvidence(source) || HasLatentFinancialEvidence(target))
            return ("financial-state-requires-online", "Paid, prepaid, or partially-paid state requires online merge authority.");
        return null;
    }

    /// <summary>
    /// Catches money evidence that the history flags may not show: prepayment, a paid or change
    /// amount above zero, a paid-like order status, or any item with a paid quantity or "Paid"
    /// status.
    /// </summary>
    private static bool HasLatentFinancialEvidence(PosOpenOrderSnapshot order) =>
        order.IsPrePaid ||
        order.AmountPaid > 0 ||
        order.ChangeAmount > 0 ||
        order.Status is "PartiallyPaid" or "Paid" or "PartiallyRefunded" or "Refunded" ||
        order.Items.Any(item => item.QuantityPaid > 0 || string.Equals(item.Status, "Paid", StringComparison.Ordinal));

    /// <summary>
    /// Builds both post-merge states with record with-expressions. It returns false, leaving both
    /// outs null, when a version would reach long.MaxValue or a summed amount would leave the money
    /// range.
    /// </summary>
    private static bool TryBuildAcceptedOrders(
        PosOrderMergeSnapshot snapshot,
        string? mergedNotes,
        out PosOrderMergeOrderState resultingSource,
        out PosOrderMergeOrderState resultingTarget)
    {
        // Out parameters must be assigned before the early false return.
        resultingSource = null!;
        resultingTarget = null!;
        var source = snapshot.SourceOrder.Order;
        var target = snapshot.TargetOrder.Order;

        // Keeps every later +1 below long.MaxValue, including the table versions that
        // BuildTableTransitions increments.
        if (source.Version == long.MaxValue || target.Version == long.MaxValue ||
            snapshot.SourceTable.OccupancyVersion == long.MaxValue || snapshot.TargetTable.OccupancyVersion == long.MaxValue ||
            !TryAddMoney(target.TotalAmount, source.TotalAmount, out var totalAmount) ||
            !TryAddMoney(target.DiscountAmount, source.DiscountAmount, out var discountAmount) ||
            !TryAddMoney(target.TaxAmount, source.TaxAmount, out var taxAmount) ||
            !TryAddMoney(target.FinalAmount, source.FinalAmount, out var finalAmount))
            return false;

        // The source keeps its identity, table id and currency but loses every item and amount.
        // MergedIntoOrderStableSyncId records the target; HasValidOrderState requires this field
        // to be null on input.
        resultingSource = snapshot.SourceOrder with
        {
            // The terminal source is a historical tombstone. Its active-order discount
            // facts and stale grandTotal move onto the target; embedding them again
            // would keep a non-authoritative discount active and overstate terminal value.
            ProfileFacts = null,
            Order = source with
            {
            Version = source.Version + 1,
            Status = "Merged",
            TotalAmount = 0m,
            DiscountAmount = 0m,
            TaxAmount = 0m,
            FinalAmount = 0m,
            AmountPaid = 0m,
            AmountDue = 0m,
            ChangeAmount = 0m,
            Items = ImmutableArray<PosOpenOrderItemSnapshot>.Empty
            },
            MergedIntoOrderStableSyncId = target.OrderStableSyncId
        };

        // The target status is left unchanged, and HasCloudStatusParity has checked that the cloud
        // would keep it. AmountPaid is zero and AmountDue equals the summed final amount, because
        // orders with any paid amount were sent online earlier. Source items are appended after
        // target items: 3 target and 2 source items give 5, in that order.
        resultingTarget = snapshot.TargetOrder with
        {
            ProfileFacts = null,
            Order = target with
        {
            Version = target.Version + 1,
            TotalAmount = totalAmount,
            DiscountAmount = discountAmount,
            TaxAmount = taxAmount,
            FinalAmount = finalAmount,
            AmountPaid = 0m,
            AmountDue = finalAmount,
            ChangeAmount = 0m,
            Items = target.Items.AddRange(source.Items)
        },
            Notes = mergedNotes
        };
        return true;
    }

    /// <summary>
    /// The source table moves from its current status to Free and loses its occupying order. The
    /// target table stays Occupied by the same order. Both occupancy versions rise by one, for
    /// example 7 to 8.
    /// </summary>
    private static ImmutableArray<PosTableOccupancyTransition> BuildTableTransitions(PosOrderMergeSnapshot snapshot) =>
    [
        new(snapshot.SourceTable.TableStableSyncId, snapshot.SourceTable.OccupancyVersion, snapshot.SourceTable.OccupancyVersion + 1,
            snapshot.SourceOrder.Order.OrderStableSyncId, null, snapshot.SourceTable.Status, "Free"),
        new(snapshot.TargetTable.TableStableSyncId, snapshot.TargetTable.OccupancyVersion, snapshot.TargetTable.OccupancyVersion + 1,
            snapshot.TargetOrder.Order.OrderStableSyncId, snapshot.TargetOrder.Order.OrderStableSyncId, snapshot.TargetTable.Status, "Occupied")
    ];

    /// <summary>
    /// Used for failures before hashing. The null hashes make BuildResult skip the result payload.
    /// </summary>
    private static PosOrderMergeResult RejectWithoutHashes(
        PosOpenOrderSnapshot source,
        PosOpenOrderSnapshot target,
        string code,
        string message) => NonAccepted(
        PosOrderMergeDisposition.Rejected, null, null, source, target, code, message);

    /// <summary>
    /// Takes the ids and versions from the two order snapshots.
    /// </summary>
    private static PosOrderMergeResult NonAccepted(
        PosOrderMergeDisposition disposition,
        string? commandSha256,
        string? preStateSha256,
        PosOpenOrderSnapshot source,
        PosOpenOrderSnapshot target,
        string code,
        string message) => NonAccepted(
        disposition, commandSha256, preStateSha256,
        source.OrderStableSyncId, source.Version, target.OrderStableSyncId, target.Version,
        code, message);

    /// <summary>
    /// Every non-accepted verdict reports unchanged versions, no table transitions and no resulting
    /// orders, so callers have nothing to apply.
    /// </summary>
    private static PosOrderMergeResult NonAccepted(
        PosOrderMergeDisposition disposition,
        string? commandSha256,
        string? preStateSha256,
        string? sourceOrderStableSyncId,
        long sourceVersion,
        string targetOrderStableSyncId,
        long targetVersion,
        string code,
        string message) => BuildResult(
        disposition, code, message, commandSha256, preStateSha256,
        sourceOrderStableSyncId, sourceVersion, sourceVersion,
        targetOrderStableSyncId, targetVersion, targetVersion,
        ImmutableArray<PosTableOccupancyTransition>.Empty, null, null);

    /// <summary>
    /// Assembles the result. When both input hashes exist, it also serializes the verdict,
    /// including the resulting orders, into a deterministic payload whose hash and canonical bytes
    /// go into the result.
    /// </summary>
    private static PosOrderMergeResult BuildResult(
        PosOrderMergeDisposition disposition,
        string? rejectionCode,
        string? rejectionMessage,
        string? commandSha256,
        string? preStateSha256,
        string? sourceOrderStableSyncId,
        long previousSourceOrderVersion,
        long resultingSourceOrderVersion,
        string targetOrderStableSyncId,
        long previousTargetOrderVersion,
        long resultingTargetOrderVersion,
        ImmutableArray<PosTableOccupancyTransition> tableTransitions,
        PosOrderMergeOrderState? resultingSourceOrder,
        PosOrderMergeOrderState? resultingTargetOrder)
    {
        // Without both input hashes no result hash is produced: the hash field stays null and the
        // canonical bytes are empty.
        if (commandSha256 is null || preStateSha256 is null)
            return new(
                disposition, rejectionCode, rejectionMessage, commandSha256, preStateSha256, null,
                ImmutableArray<byte>.Empty, sourceOrderStableSyncId, previousSourceOrderVersion,
                resultingSourceOrderVersion, targetOrderStableSyncId, previousTargetOrderVersion,
                resultingTargetOrderVersion, tableTransitions, resultingSourceOrder, resultingTargetOrder);

        // The serialized verdict repeats both version strings and both input hashes, so the result
        // hash is tied to the exact command and pre-state it came from.
        if (!TryCreatePayload(JsonSerializer.Serialize(new
        {
            EngineVersion, ContractVersion, CommandSha256 = commandSha256,
            PreStateSha256 = preStateSha256, Disposition = disposition.ToString(),
            RejectionCode = rejectionCode, SourceOrderStableSyncId = sourceOrderStableSyncId,
            PreviousSourceOrderVersion = previousSourceOrderVersion,
            ResultingSourceOrderVersion = resultingSourceOrderVersion,
            TargetOrderStableSyncId = targetOrderStableSyncId,
            PreviousTargetOrderVersion = previousTargetOrderVersion,
            ResultingTargetOrderVersion = resultingTargetOrderVersion,
            TableTransitions = tableTransitions,
            // Both resulting immutable payloads are security output: a post-kernel
            // ledger mutation must fail against DTO-returned hashes and canonicals.
            ResultingSourceOrder = resultingSourceOrder,
            ResultingTargetOrder = resultingTargetOrder
        }), out var payload))
        {
            // A payload failure turns even an accepted verdict into a rejection. It keeps the
            // input hashes but drops the transitions and resulting orders, and reports unchanged
            // versions.
            return new PosOrderMergeResult(
                PosOrderMergeDisposition.Rejected,
                "canonical-result-too-large",
                "The canonical merge result exceeds its bounded profile.",
                commandSha256, preStateSha256, null, ImmutableArray<byte>.Empty,
                sourceOrderStableSyncId, previousSourceOrderVersion, previousSourceOrderVersion,
                targetOrderStableSyncId, previousTargetOrderVersion, previousTargetOrderVersion,
                ImmutableArray<PosTableOccupancyTransition>.Empty, null, null);
        }

        return new PosOrderMergeResult(
            disposition, rejectionCode, rejectionMessage,
            commandSha256, preStateSha256, payload.Sha256Hex, payload.CanonicalUtf8,
            sourceOrderStableSyncId, previousSourceOrderVersion, resultingSourceOrderVersion,
            targetOrderStableSyncId, previousTargetOrderVersion, resultingTargetOrderVersion,
            tableTransitions, resultingSourceOrder, resultingTargetOrder);
    }

    /// <summary>
    /// Also refuses default ImmutableArray item lists, whose Length and enumeration would throw in
    /// the checks that follow.
    /// </summary>
    private static bool HasStructuralInput(
        PosKernelExecutionContext context,
        PosOrderMergeCommand command,
        PosOrderMergeSnapshot snapshot) =>
        context is not null && context.Policy is not null && command is not null && snapshot is not null && snapshot.SourceOrder?.Order is not null &&
        snapshot.TargetOrder?.Order is not null && snapshot.SourceTable is not null && snapshot.TargetTable is not null &&
        !snapshot.SourceOrder.Order.Items.IsDefault && !snapshot.TargetOrder.Order.Items.IsDefault;

    /// <summary>
    /// Every identity must be canonical or bounded, and the timestamp must have a zero UTC offset.
    /// The policy currency must be three ASCII uppercase letters, and its tax rate must be between
    /// 0 and 100.
    /// </summary>
    private static bool HasValidContext(PosKernelExecutionContext context)
    {
        if (context.BusinessId <= 0 || context.CreatedAtUtc.Offset != TimeSpan.Zero ||
            !IsBoundedIdentity(context.NodeId) || !PosDeliveryLifecycleKernel.HasCanonicalLocalDeviceIdentity(context.DeviceId) ||
            !IsCanonicalStableId(context.UserId) || !IsCanonicalStableId(context.OperationId) || !IsBoundedIdentity(context.IdempotencyKey) ||
            !IsBoundedIdentity(context.SnapshotVersion) || context.BranchId is { Length: > MaximumIdentityLength } ||
            context.Policy.CurrencyCode is not { Length: 3 } currency || currency.Any(character => character is < 'A' or > 'Z') ||
            context.Policy.DefaultTaxPercentage is < 0m or > 100m)
            return false;
        // User scope and role version come as a pair. Either both are absent (null hash, version
        // 0) or both are present (lowercase SHA-256 hex, version above zero); a hash with version
        // 0 fails.
        return (context.UserScopeSha256 is null && context.RoleVersion == 0) ||
            (IsLowercaseSha256(context.UserScopeSha256) && context.RoleVersion > 0);
    }

    /// <summary>
    /// All ids must be canonical and all expected versions positive. Source and target must differ
    /// in both order id and table id.
    /// </summary>
    private static bool HasValidCommand(PosOrderMergeCommand command) =>
        IsCanonicalStableId(command.SourceOrderStableSyncId) && command.ExpectedSourceOrderVersion > 0 &&
        IsCanonicalStableId(command.TargetOrderStableSyncId) && command.ExpectedTargetOrderVersion > 0 &&
        IsCanonicalStableId(command.SourceTableStableSyncId) && command.ExpectedSourceTableOccupancyVersion > 0 &&
        IsCanonicalStableId(command.TargetTableStableSyncId) && command.ExpectedTargetTableOccupancyVersion > 0 &&
        !string.Equals(command.SourceOrderStableSyncId, command.TargetOrderStableSyncId, StringComparison.Ordinal) &&
        !string.Equals(command.SourceTableStableSyncId, command.TargetTableStableSyncId, StringComparison.Ordinal) &&
        IsLowercaseSha256(command.ExpectedFloorSha256);

    private static bool HasValidSnapshot(PosOrderMergeSnapshot snapshot)
    {
        var source = snapshot.SourceOrder.Order;
        var target = snapshot.TargetOrder.Order;
        return IsLowercaseSha256(snapshot.FloorSnapshotSha256) &&
            string.Equals(snapshot.FloorSnapshotSha256, source.SnapshotHash, StringComparison.Ordinal) &&
            string.Equals(snapshot.FloorSnapshotSha256, target.SnapshotHash, StringComparison.Ordinal) &&
            HasValidOrderState(snapshot.SourceOrder) && HasValidOrderState(snapshot.TargetOrder) &&
            HasValidTableSnapshot(snapshot.SourceTable) && HasValidTableSnapshot(snapshot.TargetTable) &&
            !string.Equals(source.OrderStableSyncId, target.OrderStableSyncId, StringComparison.Ordinal) &&
            !string.Equals(snapshot.SourceTable.TableStableSyncId, snapshot.TargetTable.TableStableSyncId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Order versions must stay below long.MaxValue so the merge can add one. Item ids must be
    /// distinct within the order, and an input state must not already be merged into another order.
    /// </summary>
    private static bool HasValidOrderState(PosOrderMergeOrderState state)
    {
        var order = state.Order;
        return IsCanonicalStableId(order.OrderStableSyncId) && IsCanonicalStableId(order.TableStableSyncId) &&
            order.Version is > 0 and < long.MaxValue && order.CurrencyCode is { Length: 3 } &&
            IsBoundedIdentity(order.OrderType) && IsBoundedIdentity(order.Status) &&
            state.MergedIntoOrderStableSyncId is null && IsValidNote(state.Notes) &&
            HasValidProfileFacts(state.ProfileFacts) &&
            order.Items.Length <= MaximumItemsPerOrder && order.Items.All(HasValidOrderItem) && order.Items.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() == order.Items.Length && HasValidFinancialState(order);
    }

    /// <summary>
    /// A manual discount count from 0 to 128 is accepted. A known customer may still have a null
    /// id, but an unknown customer must have none.
    /// </summary>
    private static bool HasValidProfileFacts(PosOrderMergeProfileFacts? facts) =>
        facts is null || facts.ActiveManualDiscountCount is >= 0 and <= MaximumItemsPerOrder &&
        (facts.IsCustomerKnown
            ? facts.CustomerStableSyncId is null || IsCanonicalStableId(facts.CustomerStableSyncId)
            : facts.CustomerStableSyncId is null);

    /// <summary>
    /// A disclosed profile is not optional metadata: cloud code stores a single
    /// customer FK and has a single nullable manualDiscount* payload. Therefore a
    /// local merge that touches cloud must either satisfy those singular
    /// invariants or remain offline.
    /// </summary>
    private static (string Code, string Message)? GetCloudProfileRefusal(PosOrderMergeSnapshot snapshot)
    {
        // If either side has no facts, both checks are skipped.
        var source = snapshot.SourceOrder.ProfileFacts;
        var target = snapshot.TargetOrder.ProfileFacts;
        if (source is null || target is null)
            return null;
        // A known customer with a null id differs from one with an id, so that pair is refused.
        // Two known customers that both have null ids pass.
        if (source.IsCustomerKnown && target.IsCustomerKnown &&
            !string.Equals(source.CustomerStableSyncId, target.CustomerStableSyncId, StringComparison.Ordinal))
            return (CustomerMismatchCode, "The two orders belong to different customers.");
        // For example, counts of 1 and 0 pass, while 1 and 1 sum to 2 and are refused.
        if (source.ActiveManualDiscountCount + target.ActiveManualDiscountCount > 1)
            return (ManualDiscountsOnBothCode, "The two orders carry more than one active manual discount.");
        return null;
    }

    /// <summary>
    /// A quantity of zero is allowed only for cancelled items, and the paid quantity cannot exceed
    /// the quantity. Per-unit money is checked by PosOrderLineMoney against the same ceiling, and
    /// each item may have at most 32 options.
    /// </summary>
    private static bool HasValidOrderItem(PosOpenOrderItemSnapshot item) =>
        item is not null && IsCanonicalStableId(item.OrderItemStableSyncId) && item.Quantity >= 0m &&
        (item.Quantity > 0m || string.Equals(item.Status, "Cancelled", StringComparison.Ordinal)) && item.QuantityPaid >= 0m &&
        item.QuantityPaid <= item.Quantity && IsMoney(item.TotalPrice) && PosOrderLineMoney.HasValidPerUnitParts(
            item.UnitPrice, item.OptionsExtraPerUnit, item.ExtraChargePerUnit,
            MaximumMoney) &&
        IsBoundedIdentity(item.Status) && IsBoundedIdentity(item.PreparationStatus) &&
        (item.ProductStableSyncId is null || IsCanonicalStableId(item.ProductStableSyncId)) &&
        (item.VariantStableSyncId is null || IsCanonicalStableId(item.VariantStableSyncId)) &&
        IsOptionalBoundedText(item.ProductName) && IsOptionalBoundedText(item.VariantName) &&
        IsValidNote(item.Notes) && (item.CreatedAtUtc is null || item.CreatedAtUtc.Value.Offset == TimeSpan.Zero) && !item.SelectedOptions.IsDefault &&
        item.SelectedOptions.Length <= MaximumOptionsPerItem && item.SelectedOptions.All(HasValidOption);

    /// <summary>
    /// Option group and option ids must be canonical and their names bounded. The price delta check
    /// is delegated along with the money ceiling.
    /// </summary>
    private static bool HasValidOption(PosOrderCreateSelectedOptionResult option) =>
        option is not null && IsCanonicalStableId(option.OptionGroupStableSyncId) && IsBoundedIdentity(option.OptionGroupName) &&
        IsCanonicalStableId(option.OptionStableSyncId) && IsBoundedIdentity(option.OptionName) &&
        PosOrderLineMoney.IsValidOptionPrice(option.PriceDelta, MaximumMoney);

    /// <summary>
    /// All seven amounts must be in range, and the discount cannot exceed the total. The final
    /// amount must equal total minus discount, with or without tax added, and paid plus due must
    /// equal final plus change. Example: total 100, discount 10, tax 9, final 99, paid 0, due 99
    /// passes; final 90 with due 90 also passes, in the no-tax form.
    /// </summary>
    private static bool HasValidFinancialState(PosOpenOrderSnapshot order)
    {
        if (!IsMoney(order.TotalAmount) || !IsMoney(order.DiscountAmount) || !IsMoney(order.TaxAmount) ||
            !IsMoney(order.FinalAmount) || !IsMoney(order.AmountPaid) || !IsMoney(order.AmountDue) ||
            !IsMoney(order.ChangeAmount) || order.DiscountAmount > order.TotalAmount)
            return false;
        var discountedSubtotal = order.TotalAmount - order.DiscountAmount;
        var expectedWithoutTax = order.FinalAmount == discountedSubtotal;
        var expectedWithTax = order.FinalAmount == discountedSubtotal + order.TaxAmount;
        return (expectedWithoutTax || expectedWithTax) && order.AmountPaid + order.AmountDue == order.FinalAmount + order.ChangeAmount;
    }

    /// <summary>
    /// Versions below long.MaxValue keep the +1 in BuildTableTransitions in range. The occupying
    /// order may be null here, but IsExactOccupiedBinding later requires it to match.
    /// </summary>
    private static bool HasValidTableSnapshot(PosTableOccupancySnapshot table) =>
        IsCanonicalStableId(table.TableStableSyncId) && table.OccupancyVersion is > 0 and < long.MaxValue &&
        IsBoundedIdentity(table.Status) &&
        (table.OccupyingOrderStableSyncId is null || IsCanonicalStableId(table.OccupyingOrderStableSyncId));

    /// <summary>
    /// Ordinal intersection of item ids across the two orders.
    /// </summary>
    private static bool HasDuplicateItemIdentity(PosOrderMergeSnapshot snapshot) =>
        snapshot.SourceOrder.Order.Items.Select(item => item.OrderItemStableSyncId)
            .Intersect(snapshot.TargetOrder.Order.Items.Select(item => item.OrderItemStableSyncId), StringComparer.Ordinal).Any();

    /// <summary>
    /// Every condition must hold: the order and table ids match the command, the order points at
    /// the table, the table points back at the order, and the table is active, not closed and has
    /// status Occupied.
    /// </summary>
    private static bool IsExactOccupiedBinding(
        PosOrderMergeOrderState orderState,
        PosTableOccupancySnapshot table,
        string expectedOrderStableSyncId,
        string expectedTableStableSyncId) =>
        string.Equals(orderState.Order.OrderStableSyncId, expectedOrderStableSyncId, StringComparison.Ordinal) &&
        string.Equals(orderState.Order.TableStableSyncId, expectedTableStableSyncId, StringComparison.Ordinal) &&
        string.Equals(table.TableStableSyncId, expectedTableStableSyncId, StringComparison.Ordinal) &&
        string.Equals(table.OccupyingOrderStableSyncId, expectedOrderStableSyncId, StringComparison.Ordinal) &&
        table.IsActive && !table.IsClosed && string.Equals(table.Status, "Occupied", StringComparison.Ordinal);

    /// <summary>
    /// Status membership is checked ordinally through ActiveOrderStatuses. A delivered order, or
    /// one with no items, is not active.
    /// </summary>
    private static bool IsActiveDineIn(PosOpenOrderSnapshot order) =>
        string.Equals(order.OrderType, "DineIn", StringComparison.Ordinal) &&
        ActiveOrderStatuses.Contains(order.Status) && !order.IsActuallyDelivered && order.Items.Length > 0;

    /// <summary>
    /// Examples: target " Window seat " and source "Window seat" give "Window seat"; target
    /// "Allergy" and source "No ice" give "Allergy, No ice"; two blank notes give null.
    /// </summary>
    private static string? MergeNotes(string? targetNotes, string? sourceNotes)
    {
        var notes = new[] { targetNotes, sourceNotes }
            .Select(NormalizeNote).Where(segment => segment is not null).Select(segment => segment!).Distinct(StringComparer.Ordinal).ToArray();
        return notes.Length == 0 ? null : string.Join(", ", notes);
    }

    /// <summary>
    /// Null, empty or whitespace-only notes count as absent; all others are trimmed at both ends.
    /// </summary>
    private static string? NormalizeNote(string? notes) => string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();

    /// <summary>
    /// Decimal addition throws on overflow instead of wrapping, and the catch turns that into
    /// false. A sum that fits in a decimal but exceeds MaximumMoney also fails.
    /// </summary>
    private static bool TryAddMoney(decimal left, decimal right, out decimal result)
    {
        result = 0m;
        try { result = left + right; return IsMoney(result); }
        catch (OverflowException) { return false; }
    }

    /// <summary>
    /// Lines without a product id go online first. After that, the recalculated status must equal
    /// the merged target's status.
    /// </summary>
    private static (string Code, string Message)? GetCloudMutationParityBoundary(
        PosKernelExecutionContext context,
        PosOrderMergeSnapshot snapshot,
        PosOpenOrderSnapshot resultingTarget)
    {
        if (snapshot.SourceOrder.Order.Items.Any(item => item.ProductStableSyncId is null) ||
            snapshot.TargetOrder.Order.Items.Any(item => item.ProductStableSyncId is null))
            return ("cloud-line-identity-unbound", "A product identity is insufficient to prove cloud line parity.");

        if (!HasCloudStatusParity(context.Policy, resultingTarget))
            return ("cloud-status-recalculation-requires-online", "The cloud merge would produce a different order status.");
        return null;
    }

    /// <summary>End-of-lifecycle effects mirror delivery and kitchen mutations, which have no merge seam.</summary>
    private static bool HasCloudStatusParity(PosKernelBusinessPolicy policy, PosOpenOrderSnapshot resultingTarget)
    {
        // A merged final amount of 0.01 or less always goes online.
        if (resultingTarget.FinalAmount <= 0.01m)
            return false;

        var expectedStatus = resultingTarget.Status;
        // With both kitchen and delivery off, the listed statuses would be reset to New. Other
        // active statuses, such as Preparing or Parked, are kept.
        if (!policy.KitchenModuleEnabled && !policy.DeliveryModuleEnabled)
        {
            if (expectedStatus is "Pending" or "Processing" or "InProgress" or "Ready" or "Delivered" or "Completed" or "Paid")
                expectedStatus = "New";
        }
        else
        {
            // Cancelled lines (compared ignoring case) and zero-quantity lines take no part. If
            // every remaining line is Delivered, the status becomes Delivered. A mix of
            // ReadyForDelivery and Delivered gives Ready. Otherwise a paid, completed, ready or
            // delivered status falls back to Pending.
            var items = resultingTarget.Items.Where(item => item.Quantity > 0 && !string.Equals(item.Status, "Cancelled", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (items.Length > 0 && items.All(item => string.Equals(item.PreparationStatus, "Delivered", StringComparison.Ordinal)))
                expectedStatus = "Delivered";
            else if (items.Length > 0 && items.All(item => item.PreparationStatus is "ReadyForDelivery" or "Delivered"))
                expectedStatus = "Ready";
            else if (expectedStatus is "Paid" or "PartiallyPaid" or "Completed" or "Ready" or "Delivered")
                expectedStatus = "Pending";
        }
        // A target whose status the cloud would change, such as Pending with both modules off, is
        // sent online.
        return string.Equals(expectedStatus, resultingTarget.Status, StringComparison.Ordinal);
    }

    /// <summary>
    /// Hashes the command fields together with the contract version only; the engine version is not
    /// part of this payload.
    /// </summary>
    private static bool TryComputeCommandPayload(
        PosOrderMergeCommand command,
        out DeterministicPayload payload) => TryCreatePayload(JsonSerializer.Serialize(new
    {
        ContractVersion,
        command.SourceOrderStableSyncId,
        command.ExpectedSourceOrderVersion,
        command.TargetOrderStableSyncId,
        command.ExpectedTargetOrderVersion,
        command.SourceTableStableSyncId,
        command.ExpectedSourceTableOccupancyVersion,
        command.TargetTableStableSyncId,
        command.ExpectedTargetTableOccupancyVersion,
        command.ExpectedFloorSha256
    }), out payload);

    /// <summary>
    /// The pre-state covers the whole context, policy included, and the entire snapshot, so a
    /// change in any serialized field changes the hashed input. The timestamp is formatted by
    /// DeterministicUtcTimestampV1 instead of being left to the serializer.
    /// </summary>
    private static bool TryComputePreStatePayload(
        PosKernelExecutionContext context,
        PosOrderMergeSnapshot snapshot,
        out DeterministicPayload payload) => TryCreatePayload(JsonSerializer.Serialize(new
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
        Snapshot = snapshot
    }), out payload);

    /// <summary>
    /// ArgumentException and JsonException from DeterministicPayloadV1.Create both become false,
    /// which callers report as an oversized payload. Other exceptions propagate.
    /// </summary>
    private static bool TryCreatePayload(string json, out DeterministicPayload payload)
    {
        try { payload = DeterministicPayloadV1.Create(json); return true; }
        catch (ArgumentException) { payload = null!; return false; }
        catch (JsonException) { payload = null!; return false; }
    }

    /// <summary>
    /// Accepts only the lowercase, hyphenated, 36-character form of a non-empty GUID, because the
    /// value must equal its own "D" rendering. Uppercase or braced input fails.
    /// </summary>
    private static bool IsCanonicalStableId(string? value) =>
        value is not null && Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty &&
        string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Exactly 64 lowercase hex digits; uppercase hex fails.
    /// </summary>
    private static bool IsLowercaseSha256(string? value) => value is { Length: 64 } &&
        value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Requires 1 to 256 characters, not all whitespace, with no leading or trailing whitespace and
    /// no control characters.
    /// </summary>
    private static bool IsBoundedIdentity(string? value) => value is { Length: > 0 and <= MaximumIdentityLength } &&
        !string.IsNullOrWhiteSpace(value) && string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
        !value.Any(char.IsControl);

    /// <summary>
    /// Optional names are only length-bounded, with no trimming or character rules.
    /// </summary>
    private static bool IsOptionalBoundedText(string? value) => value is null || value.Length <= MaximumIdentityLength;
    private static bool IsValidNote(string? value) => value is null || value.Length <= MaximumNoteLength;
    /// <summary>
    /// Zero is valid money; negative amounts are not.
    /// </summary>
    private static bool IsMoney(decimal value) => value >= 0 && value <= MaximumMoney;
}
