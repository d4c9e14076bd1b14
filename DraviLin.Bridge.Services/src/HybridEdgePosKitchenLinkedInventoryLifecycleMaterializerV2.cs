/*
 * Turns accepted kitchen, delivery and item-status changes on an order into linked Inventory
 * "Consume" lifecycle overlays, one for each affected order item. Each entry point wraps a core
 * method in BindOrSkipAsync, which turns rejections into an empty overlay array and a deduplicated
 * log line, so the parent command still succeeds without local stock bookkeeping. The cores check
 * that the parent result, the order versions and the optional SQLite connection/transaction pair
 * agree. They then load effective component availability and walk the changed items in ordinal id
 * order. For each item, an already stored linked operation is reused; otherwise a baseline is
 * resolved from the local head and any canonical head in the catalog, and the Inventory runtime
 * adapter executes Consume at the next lifecycle version. The only mutable state is the last
 * reported skip reason.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.PosKernel.EdgeAdapter.Inventory;
using DraviLin.PosKernel.Inventory;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Creates one child lifecycle command for each kitchen item that leaves preparation.
/// The child reuses the normal Inventory success path, so the later Cloud command
/// contains the exact reservation needed for its product sale.
/// </summary>
internal sealed class HybridEdgePosKitchenLinkedInventoryLifecycleMaterializerV2(
    HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 lifecycleStore,
    HybridEdgePosInventoryLocalAvailabilityMaterializerV2 availabilityMaterializer,
    HybridEdgeSimpleTrustPolicy? simpleTrust = null,
    Microsoft.Extensions.Logging.ILogger<HybridEdgePosKitchenLinkedInventoryLifecycleMaterializerV2>? logger = null)
{
    /// <summary>
    /// Upper bound on item transitions linked from one parent command; a larger set is rejected as
    /// a whole and, through BindOrSkipAsync, yields no overlays rather than a partial set.
    /// </summary>
    private const int MaximumLinkedLifecycleCount = 31;
    /// <summary>
    /// Fallback wording shared with callers; it matches the opening of the warning that
    /// ReportSkippedStockOverlay writes.
    /// </summary>
    internal const string StockOverlaySkippedMessage = "Command accepted without its local stock overlay; Cloud consumes the stock.";
    private readonly HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 _lifecycleStore =
        lifecycleStore ?? throw new ArgumentNullException(nameof(lifecycleStore));
    private readonly HybridEdgePosInventoryLocalAvailabilityMaterializerV2 _availabilityMaterializer =
        availabilityMaterializer ?? throw new ArgumentNullException(nameof(availabilityMaterializer));
    /// <summary>
    /// Last reported skip detail, or null while overlays are being produced; it is swapped
    /// atomically so concurrent commands compare against one shared value and only a change of
    /// condition is logged.
    /// </summary>
    private string? _skippedStockOverlay;

    /// <summary>
    /// Runs one materialization and maps its outcome: success returns the overlays and clears the
    /// skip state, while the listed exception types produce an empty array. These types include the
    /// InvalidDataException from Invalid() and ArgumentNullException, which is an
    /// ArgumentException. Any other exception, such as an OverflowException from a checked version
    /// increment, propagates to the caller.
    /// </summary>
    private async ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>> BindOrSkipAsync(
        HybridEdgeTypedPosCommandV2 parentCommand,
        Func<ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>>> materialize)
    {
        // Backward compatibility is a product availability promise: an unchanged command
        // whose v2 overlay was rejected or had no Inventory authority still succeeds locally.
        try
        {
            var overlays = await materialize().ConfigureAwait(false);
            // Clearing the state here logs the "carry their overlay again" line only when the
            // previous call had skipped.
            ReportSkippedStockOverlay(null);
            return overlays;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates unchanged and leaves the reported skip state as it was.
            throw;
        }
        catch (Exception ex) when (
            ex is ArgumentException or InvalidDataException or InvalidOperationException or FormatException or NotSupportedException)
        {
            // The detail joins exception type and message, so two failures that differ only in
            // message count as different conditions and each is logged when it replaces the other.
            ReportSkippedStockOverlay($"{ex.GetType().Name}:{ex.Message}", parentCommand.CommandType, ex.GetType().Name);
            return ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>.Empty;
        }
    }

    /// <summary>
    /// Reports the local-stock fallback once per condition rather than once per
    /// command.
    /// </summary>
    private void ReportSkippedStockOverlay(string? skipped, string? commandType = null, string? failureType = null)
    {
        // Exchange stores the new value and returns the old one; equal values mean the condition
        // hasn't changed, so nothing is logged. Example: failure A, failure A, success, success
        // logs one warning, nothing, one information line, then nothing. Without a logger the
        // state is still updated.
        if (string.Equals(Interlocked.Exchange(ref _skippedStockOverlay, skipped), skipped, StringComparison.Ordinal) || logger is null)
            return;
        if (skipped is null)
        {
            logger.LogInformation("Commands carry their local stock overlay again.");
            return;
        }

        // The detail is cut to 400 characters plus an ellipsis so that a long exception message
        // stays bounded in the log.
        logger.LogWarning(
            "Command accepted without its local stock overlay; Cloud consumes the stock. Kind={Kind}, Reason={Reason}, Detail={Detail}",
            commandType ?? "unknown",
            failureType ?? "unknown",
            skipped.Length <= 400 ? skipped : skipped[..400] + "...");
    }

    /// <summary>
    /// Kitchen path: validates an accepted MarkReady result against the order snapshot taken before
    /// it, then builds one Consume overlay for each item leaving Pending, passing over Category
    /// rows.
    /// </summary>
    private async ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>> MaterializeCoreAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgePosKitchenItemWorkflowPayloadV1 kitchenPayload,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        PosBootstrapKernelSnapshot bootstrap,
        PosOpenOrderSnapshot order,
        PosKitchenItemWorkflowResult kitchenResult,
        CancellationToken cancellationToken)
    {
        // A null argument throws ArgumentNullException, which BindOrSkipAsync catches as an
        // ArgumentException and reports as a skip.
        ArgumentNullException.ThrowIfNull(parentCommand);
        ArgumentNullException.ThrowIfNull(kitchenPayload);
        ArgumentNullException.ThrowIfNull(bootstrapGeneration);
        ArgumentNullException.ThrowIfNull(inventoryGeneration);
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(kitchenResult);
        cancellationToken.ThrowIfCancellationRequested();
        // The connection and transaction must both be null or both be set, and the transaction
        // must belong to that same connection so that every read shares it.
        if ((connection is null) != (transaction is null) || (connection is not null && transaction!.Connection != connection))
            throw Invalid();

        // The catalog is parsed and checked against the parent command's identity before the
        // action test, so even UndoReady with a mismatched catalog fails and is reported as a
        // skip.
        var catalog = HybridEdgeInventoryCatalogCache.ParseAndValidate(
            inventoryGeneration.CanonicalPayloadUtf8,
            expectedBusinessId: parentCommand.BusinessId,
            expectedBranchId: null,
            // Inventory commands canonicalize an absent branch to normalized NodeId.
            // Kitchen commands may carry a branch; their Inventory child must not.
            expectedNodeId: parentCommand.NodeId,
            expectedDeviceStableSyncId: PosInventoryOrderLifecycleDeviceIdentityV2.Normalize(parentCommand.NodeId, parentCommand.DeviceId),
            expectedUserStableSyncId: parentCommand.UserId,
            expectedUserScopeSha256: parentCommand.UserScopeSha256,
            expectedRoleVersion: parentCommand.RoleVersion);

        // UndoReady links nothing here; the empty result also clears any reported skip state.
        if (kitchenPayload.Action == "UndoReady")
            return ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>.Empty;
        // Any other action, a result that isn't accepted, or more than 31 transitions is rejected.
        if (kitchenPayload.Action != "MarkReady" ||
            kitchenResult.Disposition != PosKitchenItemWorkflowDisposition.Accepted ||
            kitchenResult.ItemTransitions.Length > MaximumLinkedLifecycleCount)
            throw Invalid();
        // Kitchen row transitions are definitive. Order.Status/Version can move or
        // legitimately remain unchanged when other items already inflated the order.
        if (kitchenResult.ItemTransitions.IsEmpty)
            return ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>.Empty;
        // The snapshot must be the order the kitchen command expected, and the result must advance
        // it by exactly one. Example: ExpectedOrderVersion 7 requires order.Version 7,
        // PreviousOrderVersion 7 and ResultingOrderVersion 8. Rejecting long.MaxValue keeps
        // Version + 1 from overflowing.
        if (!string.Equals(order.OrderStableSyncId, kitchenPayload.OrderSyncId, StringComparison.Ordinal) ||
            order.Version <= 0 ||
            order.Version == long.MaxValue ||
            order.Version != kitchenPayload.ExpectedOrderVersion ||
            kitchenResult.PreviousOrderVersion != order.Version ||
            kitchenResult.ResultingOrderVersion != order.Version + 1 ||
            order.Items.IsDefault)
            throw Invalid();

        // Effective availability is read once and shared by all items of this command.
        var effectiveAvailability = connection is null
            ? await _availabilityMaterializer.MaterializeAsync(catalog, cancellationToken).ConfigureAwait(false)
            : await _availabilityMaterializer.MaterializeAsync(connection, transaction!, catalog, cancellationToken).ConfigureAwait(false);
        // ToDictionary throws ArgumentException on a duplicate item id, which BindOrSkipAsync
        // turns into a skip for the whole command.
        var items = order.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        var overlays = ImmutableArray.CreateBuilder<HybridEdgePosInventoryOrderLifecycleOverlayV2>(kitchenResult.ItemTransitions.Length);
        // Ordinal id order makes the overlay sequence independent of the order in which
        // transitions arrive.
        foreach (var transition in kitchenResult.ItemTransitions
                     .OrderBy(value => value.OrderItemStableSyncId, StringComparer.Ordinal))
        {
            // A transition for an item missing from the snapshot rejects the whole command, not
            // just that item.
            if (!items.TryGetValue(transition.OrderItemStableSyncId, out var item))
                throw Invalid();
            // Legacy Category rows have no runnable catalog entity.
            // Keep them as harmless no-overlay rows.
            if (item.ProductStableSyncId is null && item.MenuStableSyncId is not null)
                continue;

            // The expected target follows the delivery module: when enabled, the item must go from
            // Pending to ReadyForDelivery; when disabled, from Pending to Delivered; anything else
            // is rejected.
            var expectedResultStatus = bootstrap.Policy.DeliveryModuleEnabled
                ? "ReadyForDelivery"
                : "Delivered";
            if (transition.PreviousPreparationStatus != "Pending" ||
                transition.ResultingPreparationStatus != expectedResultStatus)
                throw Invalid();

            // Each item passes its version from before the transition, which MaterializeItemAsync
            // compares with the snapshot item's version.
            overlays.Add(await MaterializeItemAsync(
                parentCommand,
                bootstrapGeneration,
                inventoryGeneration,
                bootstrap,
                catalog,
                effectiveAvailability,
                order,
                item,
                transition.PreviousItemVersion,
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false));
        }

        return overlays.ToImmutable();
    }

    /// <summary>
    /// Transactional kitchen entry point; the null guards run before BindOrSkipAsync, so a null
    /// connection or transaction throws to the caller instead of becoming a skip.
    /// </summary>
    internal ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>> MaterializeAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgePosKitchenItemWorkflowPayloadV1 kitchenPayload,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        PosBootstrapKernelSnapshot bootstrap,
        PosOpenOrderSnapshot order,
        PosKitchenItemWorkflowResult kitchenResult,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        return BindOrSkipAsync(parentCommand, () => MaterializeCoreAsync(
            connection, transaction, parentCommand, kitchenPayload, bootstrapGeneration, inventoryGeneration,
            bootstrap, order, kitchenResult, cancellationToken));
    }

    /// <summary>
    /// Kitchen entry point without a caller transaction; the stores and the availability
    /// materializer are read through their connectionless overloads.
    /// </summary>
    internal ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>> MaterializeAsync(
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgePosKitchenItemWorkflowPayloadV1 kitchenPayload,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        PosBootstrapKernelSnapshot bootstrap,
        PosOpenOrderSnapshot order,
        PosKitchenItemWorkflowResult kitchenResult,
        CancellationToken cancellationToken) =>
        BindOrSkipAsync(parentCommand, () => MaterializeCoreAsync(
            null, null, parentCommand, kitchenPayload, bootstrapGeneration, inventoryGeneration,
            bootstrap, order, kitchenResult, cancellationToken));

    /// <summary>
    /// Delivery entry point; a connection passed with a null transaction fails the pairing check in
    /// the core and yields a skip.
    /// </summary>
    internal ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>> MaterializeDeliveryAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        PosBootstrapKernelSnapshot bootstrap,
        PosOpenOrderSnapshot order,
        PosDeliveryLifecycleResult result,
        CancellationToken cancellationToken) =>
        BindOrSkipAsync(parentCommand, () => MaterializeDeliveryCoreAsync(
            connection, transaction, parentCommand, bootstrapGeneration, inventoryGeneration,
            bootstrap, order, result, cancellationToken));

    /// <summary>
    /// Delivery path: consumes stock only for items whose preparation status crosses into local
    /// delivery, as decided by the transition planner.
    /// </summary>
    private async ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>> MaterializeDeliveryCoreAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        PosBootstrapKernelSnapshot bootstrap,
        PosOpenOrderSnapshot order,
        PosDeliveryLifecycleResult result,
        CancellationToken cancellationToken)
    {
        // The parent must be a v2 delivery.lifecycle command whose aggregate id is this order, and
        // the order snapshot must be the version the result started from.
        if (parentCommand.CommandType != "delivery.lifecycle" ||
            parentCommand.CommandContractVersion != 2 ||
            result.Disposition != PosDeliveryLifecycleDisposition.Accepted ||
            order.OrderStableSyncId != parentCommand.AggregateId ||
            order.Version != result.PreviousOrderVersion ||
            (connection is null) != (transaction is null) ||
            (connection is not null && connection != transaction!.Connection))
            throw Invalid();

        // Only rows crossing the local-delivered boundary are linked;
        // stock-neutral transitions are ignored.
        var transitions = result.ItemTransitions
            .Where(value => PosInventoryOrderLifecycleTransitionPlannerV2.ShouldConsumeOnDeliveryTransition(
                value.PreviousPreparationStatus, value.ResultingPreparationStatus))
            .ToArray();
        // With nothing to consume, the method returns before the count and version-step checks, so
        // those checks apply only to results that actually consume stock.
        if (transitions.Length == 0)
            return ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>.Empty;
        // Example: order.Version 12 requires ResultingOrderVersion 13.
        if (transitions.Length > MaximumLinkedLifecycleCount || result.ResultingOrderVersion != order.Version + 1)
            throw Invalid();

        var catalog = HybridEdgeInventoryCatalogCache.ParseAndValidate(
            inventoryGeneration.CanonicalPayloadUtf8,
            expectedBusinessId: parentCommand.BusinessId,
            expectedBranchId: null,
            expectedNodeId: parentCommand.NodeId,
            expectedDeviceStableSyncId: PosInventoryOrderLifecycleDeviceIdentityV2.Normalize(parentCommand.NodeId, parentCommand.DeviceId),
            expectedUserStableSyncId: parentCommand.UserId,
            expectedUserScopeSha256: parentCommand.UserScopeSha256,
            expectedRoleVersion: parentCommand.RoleVersion);
        var availability = connection is null
            ? await _availabilityMaterializer.MaterializeAsync(catalog, cancellationToken).ConfigureAwait(false)
            : await _availabilityMaterializer.MaterializeAsync(connection, transaction!, catalog, cancellationToken).ConfigureAwait(false);
        // Duplicate item ids throw ArgumentException here and turn into a skip.
        var items = order.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        var overlays = ImmutableArray.CreateBuilder<HybridEdgePosInventoryOrderLifecycleOverlayV2>();
        foreach (var transition in transitions.OrderBy(value => value.OrderItemStableSyncId, StringComparer.Ordinal))
        {
            if (!items.TryGetValue(transition.OrderItemStableSyncId, out var item))
                throw Invalid();
            // Legacy MenuStableSyncId rows are Category envelopes, not runnable
            // catalog entities. They remain bound in the signed delivery command.
            if (item.ProductStableSyncId is null)
            {
                // Unlike the kitchen path, a row with neither a product id nor a menu id is
                // rejected here directly.
                if (item.MenuStableSyncId is not null)
                    continue;
                throw Invalid();
            }

            // MaterializeItemAsync also requires the item to still be Pending, so the order
            // snapshot must come from before the delivery transition.
            overlays.Add(await MaterializeItemAsync(
                parentCommand, bootstrapGeneration, inventoryGeneration, bootstrap, catalog,
                availability, order, item, transition.PreviousItemVersion, connection, transaction, cancellationToken)
                .ConfigureAwait(false));
        }

        return overlays.ToImmutable();
    }

    /// <summary>
    /// Operational-state entry point without a transaction; the inventory catalog comes from the
    /// evaluation rather than from the inventory generation.
    /// </summary>
    internal async ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>> MaterializeOperationalStateAsync(
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        HybridEdgePosOrderOperationalStateExactEvaluationV2 evaluation,
        CancellationToken cancellationToken) =>
        await BindOrSkipAsync(parentCommand, () => MaterializeOperationalStateCoreAsync(
            null, null, parentCommand, bootstrapGeneration, inventoryGeneration,
            evaluation, cancellationToken)).ConfigureAwait(false);

    /// <summary>
    /// No null guards run here: a pair that is fully null reaches the core and is read without a
    /// connection, and a half-null pair becomes a skip.
    /// </summary>
    internal ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>> MaterializeOperationalStateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        HybridEdgePosOrderOperationalStateExactEvaluationV2 evaluation,
        CancellationToken cancellationToken) =>
        BindOrSkipAsync(parentCommand, () => MaterializeOperationalStateCoreAsync(
            connection, transaction, parentCommand, bootstrapGeneration, inventoryGeneration,
            evaluation, cancellationToken));

    /// <summary>
    /// Item-status path: links each changed item whose status move consumes stock according to the
    /// planner, using the evaluation's inventory catalog and input order.
    /// </summary>
    private async ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>> MaterializeOperationalStateCoreAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        HybridEdgePosOrderOperationalStateExactEvaluationV2 evaluation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(parentCommand);
        ArgumentNullException.ThrowIfNull(evaluation);
        cancellationToken.ThrowIfCancellationRequested();
        // The evaluation must carry an inventory catalog and an accepted result.
        if (evaluation.InventoryCatalog is null ||
            evaluation.Result.Disposition != PosOrderOperationalStateDisposition.Accepted)
            throw Invalid();

        // Only item status transitions that consume stock are linked.
        var transitions = evaluation.Result.ChangedItems.Where(value =>
            PosInventoryOrderLifecycleTransitionPlannerV2.ShouldConsumeOnItemStatusTransition(
                value.PreviousStatus, value.ResultingStatus)).ToImmutableArray();
        if (transitions.IsEmpty)
            return ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>.Empty;
        if (transitions.Length > MaximumLinkedLifecycleCount)
            throw Invalid();

        // Duplicate item ids in the input order throw ArgumentException here and become a skip.
        var items = evaluation.InputOrder.Items.ToDictionary(value => value.OrderItemStableSyncId, StringComparer.Ordinal);
        // The connection and transaction must both be null or both be set.
        if ((connection is null) != (transaction is null))
            throw Invalid();
        var effective = connection is null
            ? await _availabilityMaterializer.MaterializeAsync(evaluation.InventoryCatalog, cancellationToken).ConfigureAwait(false)
            : await _availabilityMaterializer.MaterializeAsync(connection, transaction!, evaluation.InventoryCatalog, cancellationToken).ConfigureAwait(false);
        var overlays = ImmutableArray.CreateBuilder<HybridEdgePosInventoryOrderLifecycleOverlayV2>(transitions.Length);
        foreach (var transition in transitions.OrderBy(value => value.OrderItemStableSyncId, StringComparer.Ordinal))
        {
            if (!items.TryGetValue(transition.OrderItemStableSyncId, out var item))
                throw Invalid();
            overlays.Add(await MaterializeOperationalItemAsync(
                parentCommand, bootstrapGeneration, inventoryGeneration, evaluation, effective,
                item, transition, connection, transaction, cancellationToken).ConfigureAwait(false));
        }

        // MoveToImmutable requires the builder to hold exactly its capacity, the transition count;
        // each pass adds one overlay or throws, so passing over an item here would make the whole
        // command a skip.
        return overlays.MoveToImmutable();
    }

    /// <summary>
    /// Builds or reuses the Consume overlay for one item of an operational-state change. It
    /// requires an existing local lifecycle head, so an item with no prior local lifecycle step is
    /// rejected on this path.
    /// </summary>
    private async ValueTask<HybridEdgePosInventoryOrderLifecycleOverlayV2> MaterializeOperationalItemAsync(
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        HybridEdgePosOrderOperationalStateExactEvaluationV2 evaluation,
        ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> effectiveAvailability,
        PosOpenOrderItemSnapshot item,
        PosOrderOperationalStateItemResult transition,
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // Modifier and Category rows are intentionally outside this normalized v2
        // inventory overlay. They own no runnable catalog entity or lifecycle head.
        if (item.ProductStableSyncId is null || transition.PreviousVersion != item.Version ||
            !PosInventoryOrderLifecycleTransitionPlannerV2.ShouldConsumeOnItemStatusTransition(transition.PreviousStatus, transition.ResultingStatus))
            throw Invalid();
        // Option ids are sorted ordinally and must be unique. Example: options [b, a] become [a,
        // b], while [a, a] is rejected.
        var optionIds = item.SelectedOptions.Select(value => value.OptionStableSyncId).Order(StringComparer.Ordinal).ToImmutableArray();
        if (optionIds.Distinct(StringComparer.Ordinal).Count() != optionIds.Length)
            throw Invalid();
        string childAction = "Consume";
        // The child ids are derived from the parent's ids, the item id and the action; the child
        // operation id is the key used to look up an earlier linked operation below.
        var childOperationId = HybridEdgePosLinkedInventoryOperationV2.DeriveOperationId(
            parentCommand.OperationId,
            item.OrderItemStableSyncId,
            childAction);
        var childIdempotencyKey = HybridEdgePosLinkedInventoryOperationV2.DeriveIdempotencyKey(
            parentCommand.IdempotencyKey,
            item.OrderItemStableSyncId,
            childAction);
        var existing = connection is null
            ? await _lifecycleStore.ReadLinkedOperationAsync(
                parentCommand.BusinessId, parentCommand.NodeId, parentCommand.OperationId,
                childOperationId, item.OrderItemStableSyncId, cancellationToken).ConfigureAwait(false)
            : await _lifecycleStore.ReadLinkedOperationAsync(
                connection!, transaction!, parentCommand.BusinessId, parentCommand.NodeId,
                parentCommand.OperationId, childOperationId, item.OrderItemStableSyncId, cancellationToken)
                .ConfigureAwait(false);
        // A stored child is returned as it is once its action, order and quantity match, so
        // processing the same parent again doesn't execute Consume a second time.
        if (existing is not null)
        {
            if (!string.Equals(existing.Overlay.Action, childAction, StringComparison.Ordinal) ||
                !string.Equals(existing.Overlay.OrderStableSyncId, evaluation.InputOrder.OrderStableSyncId, StringComparison.Ordinal) ||
                existing.Overlay.Reservation.DesiredOrderItemQuantity != item.Quantity)
                throw Invalid();
            return existing.Overlay;
        }

        // A missing local head is rejected on this path.
        var localHead = (connection is null
            ? await _lifecycleStore.ReadHeadAsync(
                parentCommand.BusinessId, parentCommand.NodeId, item.OrderItemStableSyncId, cancellationToken).ConfigureAwait(false)
            : await _lifecycleStore.ReadHeadAsync(
                connection!, transaction!, parentCommand.BusinessId, parentCommand.NodeId,
                item.OrderItemStableSyncId, cancellationToken).ConfigureAwait(false))
            ?? throw Invalid();
        // The head must belong to this order, and its resulting version must equal its
        // reservation's lifecycle version.
        if (!string.Equals(localHead.Overlay.OrderStableSyncId, evaluation.InputOrder.OrderStableSyncId, StringComparison.Ordinal) ||
            localHead.Overlay.ResultingLifecycleVersion != localHead.Overlay.Reservation.LifecycleVersion)
            throw Invalid();

        // This request only drives catalog snapshot selection; the payload executed below carries
        // the selected catalog's digest instead.
        var request = new PosInventoryOrderLifecycleCommandV2(
            OrderStableSyncId: evaluation.InputOrder.OrderStableSyncId,
            OrderItemStableSyncId: item.OrderItemStableSyncId,
            ExpectedOrderItemLifecycleVersion: localHead.Overlay.ResultingLifecycleVersion,
            Action: PosInventoryOrderLifecycleActionV2.Consume,
            ProductStableSyncId: item.ProductStableSyncId,
            VariantStableSyncId: item.VariantStableSyncId,
            SelectedOptionStableSyncIds: optionIds,
            DesiredOrderItemQuantity: item.Quantity,
            TransitionOrderItemQuantity: item.Quantity,
            ExpectedCatalogRevisionSha256: new string('0', 64));
        // SelectCatalogSnapshot receives the head's persisted catalog. Availability combines the
        // evaluation catalog, the selected snapshot, the head's reservation, the shared effective
        // availability and the head's recorded availability.
        var catalog = PosInventoryOrderLifecycleRuntimeAdapterV2.SelectCatalogSnapshot(evaluation.InventoryCatalog, request, localHead.Overlay.Catalog);
        var availability = PosInventoryOrderLifecycleRuntimeAdapterV2.MaterializeCatalogAvailability(
            evaluation.InventoryCatalog, catalog, localHead.Overlay.Reservation, effectiveAvailability, localHead.Overlay.CatalogAvailability);
        var inventoryPayload = new HybridEdgePosInventoryOrderLifecyclePayloadV2(
            Action: childAction,
            AuthorizedWaste: null,
            DesiredOrderItemQuantity: item.Quantity,
            ExpectedCatalogRevisionSha256: catalog.CatalogRevisionSha256,
            ExpectedOrderItemLifecycleVersion: localHead.Overlay.ResultingLifecycleVersion,
            OrderItemStableSyncId: item.OrderItemStableSyncId,
            OrderStableSyncId: evaluation.InputOrder.OrderStableSyncId,
            ProductStableSyncId: item.ProductStableSyncId,
            SelectedOptionStableSyncIds: optionIds,
            TransitionOrderItemQuantity: item.Quantity,
            VariantStableSyncId: item.VariantStableSyncId);
        // The head's reservation is passed as the starting reservation, and the head's catalog as
        // the persisted one.
        var runtimeRequest = new PosInventoryOrderLifecycleRuntimeRequestV2(
            bootstrapGeneration.Pin.SnapshotVersion,
            inventoryGeneration.Pin.SnapshotVersion,
            childOperationId,
            childIdempotencyKey,
            parentCommand.CreatedAtUtc,
            inventoryPayload,
            localHead.Overlay.Reservation,
            null,
            null,
            EffectiveAvailability: availability,
            PersistedCatalog: localHead.Overlay.Catalog);
        // The bootstrap snapshot is mapped from the bootstrap generation's canonical payload with
        // its pinned digest and the parent's business, scope and role, but only when the
        // evaluation produced a resulting order.
        var baseline = evaluation.Result.ResultingOrder is null
            ? throw Invalid()
            : PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                bootstrapGeneration.CanonicalPayloadUtf8,
                bootstrapGeneration.Pin.PayloadSha256,
                expectedBusinessId: parentCommand.BusinessId,
                expectedUserScopeSha256: parentCommand.UserScopeSha256,
                expectedRoleVersion: parentCommand.RoleVersion);
        var result = PosInventoryOrderLifecycleRuntimeAdapterV2.Execute(runtimeRequest, baseline, evaluation.InventoryCatalog);
        // The child must be accepted, new rather than a duplicate, carry a reservation and a
        // result digest, and advance exactly one step. Example: a head at version 4 requires
        // version 5. Checked addition throws OverflowException at long.MaxValue, which
        // BindOrSkipAsync does not catch.
        if (result.Disposition != PosInventoryOrderLifecycleDispositionV2.Accepted ||
            result.IsDuplicate || result.ResultingReservation is null || result.ResultSha256 is null ||
            result.ResultingLifecycleVersion != checked(localHead.Overlay.ResultingLifecycleVersion + 1))
        {
            throw Invalid();
        }

        return HybridEdgePosInventoryOrderLifecycleOverlayV2.CreateLinked(
            parentCommand, childOperationId, result, catalog, availability);
    }

    /// <summary>
    /// Kitchen and delivery per-item step: reuses a stored child operation or executes a new
    /// Consume. Unlike the operational path, it accepts an item with no lifecycle history and
    /// starts it at version 0.
    /// </summary>
    private async ValueTask<HybridEdgePosInventoryOrderLifecycleOverlayV2> MaterializeItemAsync(
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        PosBootstrapKernelSnapshot bootstrap,
        PosInventoryOrderLifecycleCatalogPayloadV2 catalog,
        ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> effectiveAvailability,
        PosOpenOrderSnapshot order,
        PosOpenOrderItemSnapshot item,
        long previousItemVersion,
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // The item must be a product row with an initialized options array, its version must equal
        // the transition's previous version, and it must still be Pending.
        if (item.ProductStableSyncId is null ||
            item.SelectedOptions.IsDefault ||
            previousItemVersion != item.Version ||
            item.PreparationStatus != "Pending")
            throw Invalid();
        // Same option rule as the operational path: sorted ordinally and free of repeats.
        var optionIds = item.SelectedOptions.Select(value => value.OptionStableSyncId).Order(StringComparer.Ordinal).ToImmutableArray();
        if (optionIds.Distinct(StringComparer.Ordinal).Count() != optionIds.Length)
            throw Invalid();

        const string childAction = "Consume";
        var childOperationId = HybridEdgePosLinkedInventoryOperationV2.DeriveOperationId(
            parentCommand.OperationId, item.OrderItemStableSyncId, childAction);
        var childIdempotencyKey = HybridEdgePosLinkedInventoryOperationV2.DeriveIdempotencyKey(
            parentCommand.IdempotencyKey, item.OrderItemStableSyncId, childAction);
        var existing = connection is null
            ? await _lifecycleStore.ReadLinkedOperationAsync(
                parentCommand.BusinessId, parentCommand.NodeId, parentCommand.OperationId,
                childOperationId, item.OrderItemStableSyncId, cancellationToken).ConfigureAwait(false)
            : await _lifecycleStore.ReadLinkedOperationAsync(
                connection, transaction!, parentCommand.BusinessId, parentCommand.NodeId, parentCommand.OperationId,
                childOperationId, item.OrderItemStableSyncId, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            // RequireExisting checks the stored overlay in full against this parent, order and
            // item before it is reused.
            RequireExisting(parentCommand, order, item, childOperationId, existing.Overlay);
            return existing.Overlay;
        }

        // A missing local head is allowed here; the catalog's canonical heads are consulted next.
        var localHead = connection is null
            ? await _lifecycleStore.ReadHeadAsync(
                parentCommand.BusinessId, parentCommand.NodeId, item.OrderItemStableSyncId, cancellationToken).ConfigureAwait(false)
            : await _lifecycleStore.ReadHeadAsync(
                connection, transaction!, parentCommand.BusinessId, parentCommand.NodeId, item.OrderItemStableSyncId,
                cancellationToken).ConfigureAwait(false);

        // The baseline is null only when neither a local head nor a canonical head exists;
        // otherwise ResolveLifecycleBaseline picks one or throws.
        var baseline = localHead is null && FindCanonicalLifecycleHead(catalog, item.OrderItemStableSyncId) is null
            ? null
            : ResolveLifecycleBaseline(catalog, localHead, order, item);
        var request = new PosInventoryOrderLifecycleCommandV2(
            OrderStableSyncId: order.OrderStableSyncId,
            OrderItemStableSyncId: item.OrderItemStableSyncId,
            ExpectedOrderItemLifecycleVersion: baseline?.ResultingLifecycleVersion ?? 0,
            Action: PosInventoryOrderLifecycleActionV2.Consume,
            ProductStableSyncId: item.ProductStableSyncId,
            VariantStableSyncId: item.VariantStableSyncId,
            SelectedOptionStableSyncIds: optionIds,
            DesiredOrderItemQuantity: item.Quantity,
            TransitionOrderItemQuantity: item.Quantity,
            ExpectedCatalogRevisionSha256: new string('0', 64));
        var componentCatalog = PosInventoryOrderLifecycleRuntimeAdapterV2.SelectCatalogSnapshot(
            catalog, request, baseline?.Catalog);
        // Without a baseline, no prior reservation is passed along, so only a catalog snapshot
        // without components is accepted; a product with components needs an earlier lifecycle
        // step.
        if (baseline is null && componentCatalog.Components.Length != 0)
            throw Invalid();

        var catalogSha256 = componentCatalog.CatalogRevisionSha256;
        var availability = PosInventoryOrderLifecycleRuntimeAdapterV2.MaterializeCatalogAvailability(
            catalog, componentCatalog, baseline?.Reservation, effectiveAvailability, baseline?.CatalogAvailability);
        var inventoryPayload = new HybridEdgePosInventoryOrderLifecyclePayloadV2(
            Action: "Consume",
            AuthorizedWaste: null,
            DesiredOrderItemQuantity: item.Quantity,
            ExpectedCatalogRevisionSha256: catalogSha256,
            ExpectedOrderItemLifecycleVersion: baseline?.ResultingLifecycleVersion ?? 0,
            OrderItemStableSyncId: item.OrderItemStableSyncId,
            OrderStableSyncId: order.OrderStableSyncId,
            ProductStableSyncId: item.ProductStableSyncId,
            SelectedOptionStableSyncIds: optionIds,
            TransitionOrderItemQuantity: item.Quantity,
            VariantStableSyncId: item.VariantStableSyncId);
        // The canonical payload is built and its bytes are cleared at once; only an exception
        // thrown while building it affects the outcome.
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(
            HybridEdgePosInventoryOrderLifecyclePayloadV2.CreateCanonicalPayload(inventoryPayload));
        var runtimeRequest = new PosInventoryOrderLifecycleRuntimeRequestV2(
            bootstrapGeneration.Pin.SnapshotVersion,
            inventoryGeneration.Pin.SnapshotVersion,
            childOperationId,
            childIdempotencyKey,
            parentCommand.CreatedAtUtc,
            inventoryPayload,
            baseline?.Reservation,
            null,
            null,
            EffectiveAvailability: availability,
            PersistedCatalog: baseline?.Catalog);
        // Unlike the operational path, the bootstrap snapshot supplied by the caller is used
        // directly.
        var result = PosInventoryOrderLifecycleRuntimeAdapterV2.Execute(runtimeRequest, bootstrap, catalog);
        // Example: baseline version 3 requires PreviousLifecycleVersion 3 and
        // ResultingLifecycleVersion 4; with no baseline they must be 0 and 1. This path also
        // requires the command digest.
        if (result.Disposition != PosInventoryOrderLifecycleDispositionV2.Accepted ||
            result.IsDuplicate || result.ResultingReservation is null || result.CommandSha256 is null || result.ResultSha256 is null ||
            result.PreviousLifecycleVersion != (baseline?.ResultingLifecycleVersion ?? 0) ||
            result.ResultingLifecycleVersion != checked((baseline?.ResultingLifecycleVersion ?? 0) + 1))
        {
            throw Invalid();
        }

        return HybridEdgePosInventoryOrderLifecycleOverlayV2.CreateLinked(
            parentCommand, childOperationId, result, componentCatalog, availability);
    }

    /// <summary>
    /// A null baseline is rejected here because the caller resolves one only when at least one head
    /// exists.
    /// </summary>
    private static LifecycleBaseline ResolveLifecycleBaseline(
        PosInventoryOrderLifecycleCatalogPayloadV2 catalog,
        HybridEdgePosInventoryOrderLifecycleHeadV2? localHead,
        PosOpenOrderSnapshot order,
        PosOpenOrderItemSnapshot item) =>
        ResolveCurrentLifecycleBaseline(catalog, localHead, order.OrderStableSyncId, item.OrderItemStableSyncId, order)
        ?? throw Invalid();

    /// <summary>
    /// Chooses between the local head and the catalog's canonical head for one item. If only one
    /// exists, that one is used after validation. With both, a newer canonical head replaces the
    /// local one only once the local head is Cloud-acknowledged; an equal version must match in
    /// source operation, action and content; an older canonical head leaves the local one in force.
    /// Example: local 2 acknowledged and canonical 3 gives canonical; local 3 and canonical 2 gives
    /// local.
    /// </summary>
    internal static LifecycleBaseline? ResolveCurrentLifecycleBaseline(
        PosInventoryOrderLifecycleCatalogPayloadV2 catalog,
        HybridEdgePosInventoryOrderLifecycleHeadV2? localHead,
        string orderId,
        string itemId,
        PosOpenOrderSnapshot? verifiedCurrentOrder = null)
    {
        var canonicalHead = FindCanonicalLifecycleHead(catalog, itemId);
        if (localHead is null)
        {
            return canonicalHead is null
                ? null
                : MaterializeCanonicalLifecycleBaseline(catalog, canonicalHead, orderId, itemId, verifiedCurrentOrder);
        }

        // The local head is copied into a baseline, moved onto the current order when its order id
        // differs, and then validated against the requested ids.
        var local = new LifecycleBaseline(
            localHead.Overlay.OrderStableSyncId,
            localHead.Overlay.OrderItemStableSyncId,
            localHead.Overlay.ResultingLifecycleVersion,
            localHead.Overlay.Catalog,
            localHead.Overlay.CatalogAvailability,
            localHead.Overlay.Reservation);
        local = BindCurrentOrder(catalog, local, orderId, itemId, verifiedCurrentOrder);
        RequireLifecycleBaseline(catalog, local, orderId, itemId);
        if (canonicalHead is null)
            return local;

        var canonical = MaterializeCanonicalLifecycleBaseline(catalog, canonicalHead, orderId, itemId, verifiedCurrentOrder);
        if (canonical.ResultingLifecycleVersion > local.ResultingLifecycleVersion)
        {
            // A Cloud head may be older than the command that started preparation.
            // Once acknowledged, the exact prior local head is obsolete and the
            // bound Cloud v2 head is the successive durable baseline.
            if (!localHead.IsCloudAcknowledged)
                throw Invalid();
            return canonical;
        }

        if (canonical.ResultingLifecycleVersion == local.ResultingLifecycleVersion)
        {
            if (!string.Equals(canonicalHead.SourceOperationStableSyncId, localHead.Overlay.OperationStableSyncId, StringComparison.Ordinal) ||
                !string.Equals(canonicalHead.Action, localHead.Overlay.Action, StringComparison.Ordinal) ||
                !HasSameLifecycleBaseline(canonical, local))
                throw Invalid();
        }

        return local;
    }

    private static PosInventoryCanonicalLifecycleHeadPayloadV2? FindCanonicalLifecycleHead(
        PosInventoryOrderLifecycleCatalogPayloadV2 catalog,
        string itemId)
    {
        // Take(2) is enough to tell one head from several without scanning the rest; two or more
        // heads for one item are rejected.
        var heads = catalog.CanonicalLifecycleHeads is { } value
            ? value.Where(value => string.Equals(value.OrderItemStableSyncId, itemId, StringComparison.Ordinal)).Take(2).ToArray()
            : [];
        return heads.Length switch
        {
            0 => null,
            1 => heads[0],
            _ => throw Invalid()
        };
    }

    /// <summary>
    /// Rebuilds a baseline from a canonical head's three JSON snapshots, each of which must already
    /// be in canonical form. The head's catalog digest must equal the parsed catalog's, and the
    /// reservation's lifecycle version must equal the head's. Parsing and argument failures become
    /// the same InvalidDataException used for every other rejection.
    /// </summary>
    private static LifecycleBaseline MaterializeCanonicalLifecycleBaseline(
        PosInventoryOrderLifecycleCatalogPayloadV2 catalog,
        PosInventoryCanonicalLifecycleHeadPayloadV2 head,
        string orderId,
        string itemId,
        PosOpenOrderSnapshot? verifiedCurrentOrder)
    {
        try
        {
            // Every row of the exact-bound snapshot is signed authority. A single
            // deserialized object or array must therefore be the entire
            // canonical value, including trailing whitespace or a second value.
            var componentCatalog = ParseCanonicalSnapshot<PosInventoryCatalogRevisionSnapshotV2>(
                head.CatalogSnapshotCanonicalJson,
                JsonValueKind.Object);
            var availability = ParseCanonicalSnapshot<PosInventoryComponentAvailabilitySnapshotV2[]>(
                head.CatalogAvailabilityCanonicalJson,
                JsonValueKind.Array).ToImmutableArray();
            var reservation = ParseCanonicalSnapshot<PosInventoryReservationSnapshotV2>(
                head.ReservationSnapshotCanonicalJson,
                JsonValueKind.Object);
            var baseline = new LifecycleBaseline(
                head.OrderStableSyncId,
                head.OrderItemStableSyncId,
                head.ResultingLifecycleVersion,
                componentCatalog,
                availability,
                reservation);
            if (!string.Equals(head.CatalogRevisionSha256, componentCatalog.CatalogRevisionSha256, StringComparison.Ordinal) ||
                reservation.LifecycleVersion != head.ResultingLifecycleVersion)
                throw Invalid();
            baseline = BindCurrentOrder(catalog, baseline, orderId, itemId, verifiedCurrentOrder);
            RequireLifecycleBaseline(catalog, baseline, orderId, itemId);
            return baseline;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or JsonException or NotSupportedException or OverflowException)
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Moves a baseline onto the current order when its lifecycle was recorded under a different
    /// order id. It requires a verified current order with the requested id that holds exactly one
    /// item with this item id.
    /// </summary>
    private static LifecycleBaseline BindCurrentOrder(
        PosInventoryOrderLifecycleCatalogPayloadV2 catalog,
        LifecycleBaseline baseline,
        string orderId,
        string itemId,
        PosOpenOrderSnapshot? verifiedCurrentOrder)
    {
        // The baseline is checked against its own order id first; the caller checks it again
        // against the requested id after any move.
        RequireLifecycleBaseline(catalog, baseline, baseline.OrderStableSyncId, itemId);
        if (string.Equals(baseline.OrderStableSyncId, orderId, StringComparison.Ordinal))
            return baseline;
        if (verifiedCurrentOrder is null ||
            !string.Equals(verifiedCurrentOrder.OrderStableSyncId, orderId, StringComparison.Ordinal) ||
            verifiedCurrentOrder.Items.Count(value => value.OrderItemStableSyncId == itemId) != 1)
        {
            throw Invalid();
        }

        // Only the owner order's identity is rebound to the verified current order.
        // The item key, catalog/reservation digests and quantity remain governed
        // by the lifecycle requirement checks.
        return baseline with
        {
            OrderStableSyncId = orderId,
            Reservation = baseline.Reservation with { OrderStableSyncId = orderId }
        };
    }

    /// <summary>
    /// Validates a baseline against the requested ids and the catalog's business and branch. The
    /// version must be positive and equal the reservation's, both snapshots must be valid, catalog
    /// and reservation digests must be equal, and the reservation ids must match the baseline.
    /// </summary>
    private static void RequireLifecycleBaseline(
        PosInventoryOrderLifecycleCatalogPayloadV2 catalog,
        LifecycleBaseline baseline,
        string orderId,
        string itemId)
    {
        // The availability snapshot must list exactly the union of catalog and reservation
        // component keys, each once and in ordinal order. Example: catalog keys {b, a} and
        // reservation keys {a, c} require availability keys [a, b, c] in that order.
        var catalogAvailabilityIds = baseline.Catalog.Components.Select(value => value.ComponentKeySha256)
            .Concat(baseline.Reservation.Components.Select(value => value.ComponentKeySha256))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal);
        if (!string.Equals(baseline.OrderStableSyncId, orderId, StringComparison.Ordinal) ||
            !string.Equals(baseline.OrderItemStableSyncId, itemId, StringComparison.Ordinal) ||
            baseline.ResultingLifecycleVersion <= 0 ||
            baseline.ResultingLifecycleVersion != baseline.Reservation.LifecycleVersion ||
            !PosInventoryOrderLifecycleKernelV2.IsValidCatalogSnapshot(baseline.Catalog) ||
            baseline.Catalog.BusinessId != catalog.Scope.BusinessId ||
            !string.Equals(baseline.Catalog.BranchId, catalog.Scope.BranchId, StringComparison.Ordinal) ||
            !PosInventoryOrderLifecycleKernelV2.IsValidAvailabilitySnapshot(baseline.CatalogAvailability) ||
            !string.Equals(baseline.Catalog.CatalogRevisionSha256, baseline.Reservation.CatalogRevisionSha256, StringComparison.Ordinal) ||
            baseline.Reservation.BusinessId != catalog.Scope.BusinessId ||
            !string.Equals(baseline.Reservation.BranchId, catalog.Scope.BranchId, StringComparison.Ordinal) ||
            !string.Equals(baseline.Reservation.OrderStableSyncId, baseline.OrderStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(baseline.Reservation.OrderItemStableSyncId, baseline.OrderItemStableSyncId, StringComparison.Ordinal) ||
            !baseline.CatalogAvailability.Select(value => value.ComponentKeySha256).SequenceEqual(catalogAvailabilityIds, StringComparer.Ordinal))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Compares ids, version and the canonical JSON of catalog and reservation; availability is not
    /// part of the comparison.
    /// </summary>
    private static bool HasSameLifecycleBaseline(LifecycleBaseline left, LifecycleBaseline right) =>
        string.Equals(left.OrderStableSyncId, right.OrderStableSyncId, StringComparison.Ordinal) &&
        string.Equals(left.OrderItemStableSyncId, right.OrderItemStableSyncId, StringComparison.Ordinal) &&
        left.ResultingLifecycleVersion == right.ResultingLifecycleVersion &&
        HasSameCanonicalJson(left.Catalog, right.Catalog) &&
        HasSameCanonicalJson(left.Reservation, right.Reservation);

    /// <summary>
    /// Both values are serialized, canonicalized and compared byte for byte, so differences in
    /// field order or spacing don't count; FixedTimeEquals returns false when lengths differ. All
    /// four buffers are zeroed afterwards, even when canonicalization throws and a buffer is still
    /// the empty array.
    /// </summary>
    private static bool HasSameCanonicalJson<T>(T left, T right)
    {
        var leftRaw = JsonSerializer.SerializeToUtf8Bytes(left);
        var rightRaw = JsonSerializer.SerializeToUtf8Bytes(right);
        var leftBytes = Array.Empty<byte>();
        var rightBytes = Array.Empty<byte>();
        try
        {
            leftBytes = CanonicalJsonV1.CanonicalizeToUtf8(leftRaw);
            rightBytes = CanonicalJsonV1.CanonicalizeToUtf8(rightRaw);
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(leftRaw);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(rightRaw);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(leftBytes);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Accepts the string only when its UTF-8 bytes already equal their canonical form and the root
    /// is the expected JSON kind; a null deserialization result is rejected. Both buffers are
    /// zeroed on every exit.
    /// </summary>
    private static T ParseCanonicalSnapshot<T>(string value, JsonValueKind expectedKind)
    {
        var raw = System.Text.Encoding.UTF8.GetBytes(value);
        var canonical = Array.Empty<byte>();
        try
        {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(raw);
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(raw, canonical))
                throw Invalid();
            using var document = JsonDocument.Parse(canonical);
            if (document.RootElement.ValueKind != expectedKind)
                throw Invalid();
            return JsonSerializer.Deserialize<T>(canonical)
                ?? throw Invalid();
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(raw);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Lifecycle state that a Consume starts from: owner order and item, last lifecycle version,
    /// catalog snapshot, its availability and the reservation. As a record, it lets
    /// BindCurrentOrder move the order id with a with-expression.
    /// </summary>
    internal sealed record LifecycleBaseline(
        string OrderStableSyncId,
        string OrderItemStableSyncId,
        long ResultingLifecycleVersion,
        PosInventoryCatalogRevisionSnapshotV2 Catalog,
        ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> CatalogAvailability,
        PosInventoryReservationSnapshotV2 Reservation);

    /// <summary>
    /// Checks a reused overlay against the parent and item it serves: business, no branch, child
    /// operation id, order and item ids, Consume action, parent timestamp, quantity, product,
    /// variant and sorted options. Every component delta must also name this child as its source.
    /// </summary>
    private static void RequireExisting(
        HybridEdgeTypedPosCommandV2 parentCommand,
        PosOpenOrderSnapshot order,
        PosOpenOrderItemSnapshot item,
        string childOperationId,
        HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay)
    {
        if (overlay.BusinessId != parentCommand.BusinessId ||
            overlay.BranchId is not null ||
            !string.Equals(overlay.OperationStableSyncId, childOperationId, StringComparison.Ordinal) ||
            !string.Equals(overlay.OrderStableSyncId, order.OrderStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(overlay.OrderItemStableSyncId, item.OrderItemStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(overlay.Action, PosInventoryOrderLifecycleActionV2.Consume.ToString(), StringComparison.Ordinal) ||
            overlay.OccurredAtUtc != parentCommand.CreatedAtUtc ||
            overlay.Reservation.DesiredOrderItemQuantity != item.Quantity ||
            !string.Equals(overlay.Catalog.Product.StableSyncId, item.ProductStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(overlay.Catalog.Variant?.StableSyncId, item.VariantStableSyncId, StringComparison.Ordinal) ||
            !overlay.Catalog.SelectedOptions.Select(value => value.StableSyncId).SequenceEqual(
                item.SelectedOptions.Select(value => value.OptionStableSyncId).Order(StringComparer.Ordinal), StringComparer.Ordinal) ||
            overlay.ComponentDeltas.Any(value => !string.Equals(value.SourceOperationStableSyncId, childOperationId, StringComparison.Ordinal)))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Every rejection uses this one exception type, which BindOrSkipAsync catches, so a failed
    /// check yields no overlays and a logged skip instead of failing the parent command.
    /// </summary>
    private static InvalidDataException Invalid() =>
        new("The signed kitchen inventory lifecycle binding is unavailable.");
}
