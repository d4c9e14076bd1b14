/*
 * Turns accepted kernel results for order creation, line addition, quantity change and menu
 * amendment into inventory lifecycle overlays, one for each affected order line, each tied to a
 * child operation derived from the parent command. The entry points check the kernel result, build
 * sorted Line requests (or, for menu removals, release candidates) and pass them to
 * MaterializeAsync or MaterializeReleaseLineAsync. Those compute component availability once, then
 * for each line either replay a stored linked operation after matching it field by field, or read
 * the line's lifecycle head, resolve a baseline and run one reconcile or release through the
 * runtime adapter. When a connection is supplied, every store and availability read uses the
 * overload that takes it and the transaction. Mismatches raise one shared InvalidDataException;
 * for create and add, failures that fit an outdated catalog are rewrapped as a catalog-behind
 * exception.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.PosKernel.EdgeAdapter.Inventory;
using DraviLin.PosKernel.Inventory;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>The signed-catalog-only inventory materializer for commands that create or mutate order lines.</summary>
internal sealed class HybridEdgePosOrderItemMutationLinkedInventoryLifecycleMaterializerV2
{
    /// <summary>
    /// Upper bound on lines handled in one call; create, add, quantity and MaterializeAsync check
    /// it against their line count, and menu amend checks it against added plus removed lines
    /// together.
    /// </summary>
    private const int MaximumLinkedLifecycleCount = 31;

    /// <summary>
    /// Source of previously recorded linked operations and of each order line's lifecycle head;
    /// both are read before anything new is executed.
    /// </summary>
    private readonly HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 _lifecycleStore;
    /// <summary>
    /// Produces the effective component availability snapshot, computed once per batch and shared
    /// by every line in it.
    /// </summary>
    private readonly HybridEdgePosInventoryLocalAvailabilityMaterializerV2 _availabilityMaterializer;

    public HybridEdgePosOrderItemMutationLinkedInventoryLifecycleMaterializerV2(
        HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 lifecycleStore,
        HybridEdgePosInventoryLocalAvailabilityMaterializerV2 availabilityMaterializer)
    {
        _lifecycleStore = lifecycleStore ??
            throw new ArgumentNullException(nameof(lifecycleStore));
        _availabilityMaterializer = availabilityMaterializer ??
            throw new ArgumentNullException(nameof(availabilityMaterializer));
    }

    /// <summary>
    /// Builds one reservation reconcile for every line of a newly created order that references a
    /// product, with the line's own quantity as the desired quantity and no existing lifecycle head
    /// allowed.
    /// </summary>
    internal async ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>> MaterializeOrderCreateAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        HybridEdgePosOrderCreateExactEvaluationV2 evaluation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(evaluation);
        // The pattern both requires acceptance and binds the resulting order; a rejected result or
        // a missing order fails the same way.
        if (evaluation.KernelResult is not { Accepted: true, ResultingOrder: { } resultingOrder })
        {
            throw Invalid();
        }

        // Lines without a product carry no inventory and are dropped; the rest are sorted by item
        // id so the execution order, and so the overlay order, is the same on every attempt.
        var lines = resultingOrder.Items
            .Where(static value => value.ProductStableSyncId is not null)
            .Select(static value => Line.Create(value, value.Quantity, false))
            .OrderBy(static value => value.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToImmutableArray();
        // ToImmutableArray does not produce a default array, so in practice this rejects only
        // orders with more than 31 product lines.
        if (lines.IsDefault || lines.Length > MaximumLinkedLifecycleCount)
        {
            throw Invalid();
        }

        // An order with no product lines needs no inventory work; returning here avoids
        // MaterializeAsync, which rejects an empty line set.
        if (lines.IsEmpty) return [];
        // The filter on the catch converts a failure into a catalog-behind exception only when
        // IsCatalogBehind finds a line the catalog cannot sell; any other failure propagates
        // unchanged.
        try
        {
            return await MaterializeAsync(
                    connection,
                    transaction,
                    parentCommand,
                    bootstrapGeneration,
                    inventoryGeneration,
                    evaluation.Bootstrap,
                    evaluation.InventoryCatalog,
                    resultingOrder,
                    lines,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsCatalogBehind(
            exception,
            evaluation.InventoryCatalog,
            lines))
        {
            throw new HybridEdgePosInventoryCatalogBehindException(exception);
        }
    }

    /// <summary>
    /// Builds reconciles only for the lines the kernel reports as added, cross-checked against the
    /// command's items and the resulting order before anything is executed.
    /// </summary>
    internal async ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>> MaterializeAddAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        HybridEdgePosOrderItemAddExactEvaluationV2 evaluation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(evaluation);
        // An accepted result must report between 1 and 31 added lines and carry the resulting
        // order; this is why no empty-array shortcut is needed below.
        if (evaluation.KernelResult.Disposition != PosOrderItemAddDisposition.Accepted ||
            evaluation.KernelResult.AddedLines.IsDefaultOrEmpty ||
            evaluation.KernelResult.AddedLines.Length > MaximumLinkedLifecycleCount ||
            evaluation.KernelResult.ResultingOrder is not { } resultingOrder)
        {
            throw Invalid();
        }

        // ToDictionary throws on a repeated item id, so a command or order listing the same line
        // twice fails here, outside the catalog-behind conversion.
        var commandLines = evaluation.Command.Items.ToDictionary(
            static value => value.OrderItemStableSyncId,
            StringComparer.Ordinal);
        var resultItems = resultingOrder.Items.ToDictionary(
            static value => value.OrderItemStableSyncId,
            StringComparer.Ordinal);
        // The lambda runs when ToImmutableArray enumerates, which is still before the try block,
        // so a mismatch or a Line.Create rejection here is never rewrapped as catalog-behind.
        var requests = evaluation.KernelResult.AddedLines
            .Select(line =>
            {
                // An added line is accepted only if it appears in both the command and the
                // resulting order, both name the same product, and the kernel's added quantity
                // equals the commanded quantity; for example a command for 2 that the kernel
                // reports as 3 is rejected.
                if (!commandLines.TryGetValue(
                        line.OrderItemStableSyncId,
                        out var command) ||
                    !resultItems.TryGetValue(
                        line.OrderItemStableSyncId,
                        out var item) ||
                    !string.Equals(
                        command.ProductStableSyncId,
                        item.ProductStableSyncId,
                        StringComparison.Ordinal) ||
                    command.Quantity != line.Quantity)
                {
                    throw Invalid();
                }

                return Line.Create(item, line.Quantity, false);
            })
            .OrderBy(static value => value.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToImmutableArray();
        // Same catalog-behind conversion as in order creation, evaluated against the requests
        // built above.
        try
        {
            return await MaterializeAsync(
                    connection,
                    transaction,
                    parentCommand,
                    bootstrapGeneration,
                    inventoryGeneration,
                    evaluation.Bootstrap,
                    evaluation.InventoryCatalog,
                    resultingOrder,
                    requests,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsCatalogBehind(
            exception,
            evaluation.InventoryCatalog,
            requests))
        {
            throw new HybridEdgePosInventoryCatalogBehindException(exception);
        }
    }

    /// <summary>
    /// Used as an exception filter: true only for InvalidOperationException or InvalidDataException
    /// that is not already a catalog-behind exception, and only when at least one line has a
    /// product, variant or option the catalog cannot sell. A line without a variant also counts
    /// when the catalog lists any ProductVariant under its product, since such a line names a
    /// product that now has variants.
    /// </summary>
    private static bool IsCatalogBehind(
        Exception exception,
        PosInventoryOrderLifecycleCatalogPayloadV2 catalog,
        ImmutableArray<Line> lines) =>
        exception is InvalidOperationException or InvalidDataException &&
        exception is not HybridEdgePosInventoryCatalogBehindException &&
        lines.Any(line =>
            !IsSellable(catalog, "Product", line.ProductStableSyncId) ||
            (line.VariantStableSyncId is { } variant
                ? !IsSellable(catalog, "ProductVariant", variant)
                : catalog.Entities.Any(value =>
                    value.EntityKind == "ProductVariant" &&
                    string.Equals(
                        value.ParentProductStableSyncId,
                        line.ProductStableSyncId,
                        StringComparison.Ordinal))) ||
            line.OptionStableSyncIds.Any(option =>
                !IsSellable(catalog, "ProductOption", option)));

    /// <summary>
    /// Taking two matches is enough to tell a single entry from a duplicate; zero or two matches
    /// are both treated as not sellable, as is a single entry that is inactive or explicitly sold
    /// out.
    /// </summary>
    private static bool IsSellable(
        PosInventoryOrderLifecycleCatalogPayloadV2 catalog,
        string entityKind,
        string? stableSyncId)
    {
        var matches = catalog.Entities
            .Where(value =>
                value.EntityKind == entityKind &&
                string.Equals(value.StableSyncId, stableSyncId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        // Example: one active entry that is not sold out gives true; the same entry listed twice
        // gives Length 2 and false.
        return matches.Length == 1 &&
            matches[0] is { IsActive: true, IsExplicitlySoldOut: false };
    }

    /// <summary>
    /// Removing preparation-bearing lines releases their component demand through
    /// the signed-catalog adapter; added lines reconcile their reservations
    /// against the same signed catalog.
    /// </summary>
    internal async ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>> MaterializeMenuAmendAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        PosBootstrapKernelSnapshot bootstrap,
        PosInventoryOrderLifecycleCatalogPayloadV2 catalog,
        PosOpenOrderSnapshot inputOrder,
        PosOrderMenuAmendResult result,
        CancellationToken cancellationToken)
    {
        // Both inputs are required: removed lines are looked up in the order before the amendment,
        // added lines in the resulting order.
        ArgumentNullException.ThrowIfNull(inputOrder);
        ArgumentNullException.ThrowIfNull(result);
        // The combined cap means, for example, 20 added and 12 removed lines (32) are rejected
        // even though each side alone is under 31.
        if (result.Disposition != PosOrderMenuAmendDisposition.Accepted ||
            result.ResultingOrder is not { } resultingOrder ||
            result.AddedLines.Length + result.RemovedLines.Length >
            MaximumLinkedLifecycleCount)
        {
            throw Invalid();
        }

        // Release overlays are added first, then reconcile overlays, so the returned array lists
        // removals before additions.
        var overlays = ImmutableArray.CreateBuilder<HybridEdgePosInventoryOrderLifecycleOverlayV2>();
        // Removed lines no longer exist in the resulting order, so their product, options and
        // quantity must come from the input order.
        var inputItems = inputOrder.Items.ToDictionary(
            static value => value.OrderItemStableSyncId,
            StringComparer.Ordinal);
        // The lookup runs before the product filter, so an unknown removed id still fails even if
        // it would have been dropped; removals are then sorted by item id for a repeatable order.
        var removed = result.RemovedLines
            .Select(line =>
            {
                if (!inputItems.TryGetValue(
                        line.OrderItemStableSyncId,
                        out var item))
                {
                    throw Invalid();
                }

                return item;
            })
            .Where(static item => item.ProductStableSyncId is not null)
            .OrderBy(static item => item.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToArray();
        // Availability is computed only when there is at least one removal to release, and this
        // computation is separate from the one MaterializeAsync makes for added lines.
        if (removed.Length > 0)
        {
            // A null connection selects the overload without connection and transaction.
            var effective = connection is null
                ? await _availabilityMaterializer.MaterializeAsync(catalog, cancellationToken).ConfigureAwait(false)
                : await _availabilityMaterializer
                    .MaterializeAsync(connection, transaction, catalog, cancellationToken)
                    .ConfigureAwait(false);
            // Releases run one after another in sorted order, each awaited before the next starts.
            foreach (var item in removed)
            {
                var overlay = await MaterializeReleaseLineAsync(
                        connection,
                        transaction,
                        parentCommand,
                        bootstrapGeneration,
                        inventoryGeneration,
                        bootstrap,
                        catalog,
                        effective,
                        inputOrder,
                        item,
                        cancellationToken)
                    .ConfigureAwait(false);
                // A null overlay means the item had no lifecycle baseline to release, so it
                // contributes nothing to the result.
                if (overlay is not null) overlays.Add(overlay);
            }
        }

        // Added lines go through the regular reconcile path; unlike create and add, no
        // catalog-behind conversion is applied here.
        if (!result.AddedLines.IsEmpty)
        {
            // Keyed by item id; ToDictionary throws if the resulting order repeats an id.
            var resultItems = resultingOrder.Items.ToDictionary(
                static value => value.OrderItemStableSyncId,
                StringComparer.Ordinal);
            // Every added line must be present in the resulting order, otherwise the whole
            // amendment is rejected.
            var requests = result.AddedLines
                .Select(line =>
                {
                    if (!resultItems.TryGetValue(
                            line.OrderItemStableSyncId,
                            out var item))
                    {
                        throw Invalid();
                    }

                    // The desired quantity comes from the resulting order item rather than from
                    // the added-line record, and a new lifecycle head is required to be absent.
                    return Line.Create(item, item.Quantity, false);
                })
                .OrderBy(static value => value.OrderItemStableSyncId, StringComparer.Ordinal)
                .ToImmutableArray();
            // MaterializeAsync revalidates connection pairing, aggregate id and count for the
            // added subset before computing its own availability.
            overlays.AddRange(await MaterializeAsync(
                    connection,
                    transaction,
                    parentCommand,
                    bootstrapGeneration,
                    inventoryGeneration,
                    bootstrap,
                    catalog,
                    resultingOrder,
                    requests,
                    cancellationToken)
                .ConfigureAwait(false));
        }

        // ToImmutable is used instead of MoveToImmutable because the builder had no preset
        // capacity and skipped releases make the final count variable.
        return overlays.ToImmutable();
    }

    /// <summary>
    /// Releases the reservation held by one removed order line, returning a stored overlay on
    /// replay, null when the line has no lifecycle baseline, and otherwise the overlay of a freshly
    /// executed release.
    /// </summary>
    private async ValueTask<HybridEdgePosInventoryOrderLifecycleOverlayV2?> MaterializeReleaseLineAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        PosBootstrapKernelSnapshot bootstrap,
        PosInventoryOrderLifecycleCatalogPayloadV2 catalog,
        ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> effective,
        PosOpenOrderSnapshot inputOrder,
        PosOpenOrderItemSnapshot item,
        CancellationToken cancellationToken)
    {
        // The planner decides from the kitchen policy and the item's workflow and preparation
        // state what cancelling this item should do; any answer other than Release is rejected
        // below rather than handled.
        var action = PosInventoryOrderLifecycleTransitionPlannerV2.PlanItemCancellation(
            bootstrap.Policy.KitchenModuleEnabled,
            item.IsPreparationWorkflowBypassed,
            item.Status,
            item.PreparationStatus,
            false);
        // Besides the planned action, the item must reference a product, have a quantity in the
        // range above 0 up to 1000, and have its selected options array initialised.
        if (action != PosInventoryOrderLifecycleActionV2.Release ||
            item.ProductStableSyncId is null ||
            item.Quantity <= 0 ||
            item.Quantity > 1000 ||
            item.SelectedOptions.IsDefault)
        {
            throw Invalid();
        }

        // The child operation id and idempotency key are derived from the parent's values, the
        // item id and the action name, so a retry of the same parent command produces the same
        // identifiers and finds its earlier record.
        var orderStableSyncId = inputOrder.OrderStableSyncId;
        var childOperationId = HybridEdgePosLinkedInventoryOperationV2.DeriveOperationId(
            parentCommand.OperationId,
            item.OrderItemStableSyncId,
            action.ToString());
        var childIdempotencyKey = HybridEdgePosLinkedInventoryOperationV2.DeriveIdempotencyKey(
            parentCommand.IdempotencyKey,
            item.OrderItemStableSyncId,
            action.ToString());
        // Option ids are sorted ordinally so the same set in any order gives the same payload; for
        // example ["b","a"] becomes ["a","b"].
        var options = item.SelectedOptions
            .Select(static value => value.OptionStableSyncId)
            .Order(StringComparer.Ordinal)
            .ToImmutableArray();
        // A repeated option such as ["a","a"] would leave fewer distinct values than entries and
        // is rejected.
        if (options.Distinct(StringComparer.Ordinal).Count() != options.Length)
        {
            throw Invalid();
        }

        // Looks up an already recorded child operation for this parent, child id and item, through
        // the connection when one is given.
        var existing = connection is null
            ? await _lifecycleStore
                .ReadLinkedOperationAsync(
                    parentCommand.BusinessId,
                    parentCommand.NodeId,
                    parentCommand.OperationId,
                    childOperationId,
                    item.OrderItemStableSyncId,
                    cancellationToken)
                .ConfigureAwait(false)
            : await _lifecycleStore
                .ReadLinkedOperationAsync(
                    connection,
                    transaction,
                    parentCommand.BusinessId,
                    parentCommand.NodeId,
                    parentCommand.OperationId,
                    childOperationId,
                    item.OrderItemStableSyncId,
                    cancellationToken)
                .ConfigureAwait(false);
        // A recorded release is replayed only when it matches this request; it must have no
        // branch, the same business, child id, item, action and timestamp, and a desired quantity
        // of zero, because a release always targets zero.
        if (existing is not null)
        {
            var existingOverlay = existing.Overlay;
            if (existingOverlay.BusinessId != parentCommand.BusinessId ||
                existingOverlay.BranchId is not null ||
                !string.Equals(
                    existingOverlay.OperationStableSyncId,
                    childOperationId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    existingOverlay.OrderItemStableSyncId,
                    item.OrderItemStableSyncId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    existingOverlay.Action,
                    action.ToString(),
                    StringComparison.Ordinal) ||
                existingOverlay.OccurredAtUtc != parentCommand.CreatedAtUtc ||
                existingOverlay.Reservation.DesiredOrderItemQuantity != 0)
            {
                throw Invalid();
            }

            // The stored overlay is returned without executing the release again.
            return existingOverlay;
        }

        // No recorded operation exists, so the line's current lifecycle head is read to find the
        // reservation being released.
        var head = connection is null
            ? await _lifecycleStore
                .ReadHeadAsync(
                    parentCommand.BusinessId,
                    parentCommand.NodeId,
                    item.OrderItemStableSyncId,
                    cancellationToken)
                .ConfigureAwait(false)
            : await _lifecycleStore
                .ReadHeadAsync(
                    connection,
                    transaction,
                    parentCommand.BusinessId,
                    parentCommand.NodeId,
                    item.OrderItemStableSyncId,
                    cancellationToken)
                .ConfigureAwait(false);
        // The baseline is resolved from the catalog, the stored head and the input order by a
        // method of the kitchen materializer.
        var baseline = HybridEdgePosKitchenLinkedInventoryLifecycleMaterializerV2
            .ResolveCurrentLifecycleBaseline(
                catalog,
                head,
                orderStableSyncId,
                item.OrderItemStableSyncId,
                inputOrder);
        // Without a baseline there is no reservation to release, so the item is skipped instead of
        // rejected.
        if (baseline is null) return null;
        // The baseline must belong to this order, its resulting version must equal its
        // reservation's version, and the reserved quantity must equal the item quantity; for
        // example a reservation for 3 on an item of quantity 2 is rejected.
        if (!string.Equals(baseline.OrderStableSyncId, orderStableSyncId, StringComparison.Ordinal) ||
            baseline.ResultingLifecycleVersion != baseline.Reservation.LifecycleVersion ||
            baseline.Reservation.DesiredOrderItemQuantity != item.Quantity)
        {
            throw Invalid();
        }

        // The release command sets the desired quantity to 0 and the release quantity to the item
        // quantity, with the baseline's version as the expected previous version.
        var command = new PosInventoryOrderLifecycleCommandV2(
            orderStableSyncId,
            item.OrderItemStableSyncId,
            baseline.ResultingLifecycleVersion,
            PosInventoryOrderLifecycleActionV2.Release,
            item.ProductStableSyncId,
            item.VariantStableSyncId,
            options,
            0,
            item.Quantity,
            new string('0', 64),
            null);
        // The catalog snapshot is chosen by the adapter from the signed catalog, the command and
        // the catalog recorded on the baseline.
        var selectedCatalog = PosInventoryOrderLifecycleRuntimeAdapterV2.SelectCatalogSnapshot(
            catalog,
            command,
            baseline.Catalog);
        // Availability is computed against the baseline reservation, the shared effective snapshot
        // and the baseline's recorded availability, so each release is evaluated with its own
        // reservation in view.
        var catalogAvailability = PosInventoryOrderLifecycleRuntimeAdapterV2.MaterializeCatalogAvailability(
            catalog,
            selectedCatalog,
            baseline.Reservation,
            effective,
            baseline.CatalogAvailability);
        // The payload mirrors the command: action Release, desired 0, the selected catalog
        // revision, the baseline version, and the released quantity.
        var payload = new HybridEdgePosInventoryOrderLifecyclePayloadV2(
            "Release",
            null,
            0,
            selectedCatalog.CatalogRevisionSha256,
            baseline.ResultingLifecycleVersion,
            item.OrderItemStableSyncId,
            orderStableSyncId,
            item.ProductStableSyncId,
            options,
            item.Quantity,
            item.VariantStableSyncId);
        // The canonical byte form of the payload is built and the returned buffer is wiped at
        // once; nothing from it is kept by this method.
        CryptographicOperations.ZeroMemory(
            HybridEdgePosInventoryOrderLifecyclePayloadV2.CreateCanonicalPayload(payload));
        // Both generation pins supply snapshot versions, and the child ids plus the parent's
        // creation time make the execution repeatable for the same parent command.
        var result = PosInventoryOrderLifecycleRuntimeAdapterV2.Execute(
            new PosInventoryOrderLifecycleRuntimeRequestV2(
                bootstrapGeneration.Pin.SnapshotVersion,
                inventoryGeneration.Pin.SnapshotVersion,
                childOperationId,
                childIdempotencyKey,
                parentCommand.CreatedAtUtc,
                payload,
                baseline.Reservation,
                null,
                null,
                catalogAvailability,
                baseline.Catalog),
            bootstrap,
            catalog);
        // Acceptance alone is not enough: a duplicate or a result missing its reservation or
        // hashes is rejected, and the version must advance by exactly one, for example from 4 to
        // 5; checked makes an overflowing version throw OverflowException.
        if (result.Disposition != PosInventoryOrderLifecycleDispositionV2.Accepted ||
            result.IsDuplicate ||
            result.ResultingReservation is null ||
            result.CommandSha256 is null ||
            result.ResultSha256 is null ||
            result.PreviousLifecycleVersion !=
                baseline.ResultingLifecycleVersion ||
            result.ResultingLifecycleVersion !=
                checked(baseline.ResultingLifecycleVersion + 1))
        {
            throw new InvalidDataException(
                "The signed menu component inventory release was rejected by the " +
                $"shared kernel. Disposition={result.Disposition}; " +
                $"RejectionCode={result.RejectionCode ?? "none"}.");
        }

        // The overlay is built from the parent command, the child id, the adapter result and the
        // catalog inputs used for this release.
        return HybridEdgePosInventoryOrderLifecycleOverlayV2.CreateLinked(
            parentCommand,
            childOperationId,
            result,
            selectedCatalog,
            catalogAvailability);
    }

    /// <summary>
    /// Builds reconciles for lines whose quantity the kernel changed; each line must already have a
    /// lifecycle head, and the order before the change is used as context.
    /// </summary>
    internal async ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>> MaterializeQuantityAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        HybridEdgePosOrderItemQuantityExactEvaluationV2 evaluation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(evaluation);
        // An accepted result must report between 1 and 31 updated lines.
        if (evaluation.KernelResult.Disposition != PosOrderItemQuantityDisposition.Accepted ||
            evaluation.KernelResult.UpdatedLines.IsDefaultOrEmpty ||
            evaluation.KernelResult.UpdatedLines.Length > MaximumLinkedLifecycleCount)
        {
            throw Invalid();
        }

        // Current quantities come from the state before the change, which is what the baseline
        // reservation was built from.
        var currentItems = evaluation.CurrentState.Order.Items.ToDictionary(
            static value => value.OrderItemStableSyncId,
            StringComparer.Ordinal);
        // Each updated line must exist in the current order and actually change quantity; for
        // example an update from 2 to 2 is rejected as a no-op.
        var requests = evaluation.KernelResult.UpdatedLines
            .Select(line =>
            {
                if (!currentItems.TryGetValue(
                        line.OrderItemStableSyncId,
                        out var current) ||
                    line.Quantity == current.Quantity)
                {
                    throw Invalid();
                }

                // The new quantity becomes the desired quantity, and requireHead true makes
                // MaterializeLineAsync insist on an existing baseline.
                return Line.Create(current, line.Quantity, true);
            })
            .OrderBy(static value => value.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToImmutableArray();
        // No catalog-behind conversion is applied on this path; failures propagate as thrown.
        return await MaterializeAsync(
                connection,
                transaction,
                parentCommand,
                bootstrapGeneration,
                inventoryGeneration,
                evaluation.Bootstrap,
                evaluation.InventoryCatalog,
                evaluation.CurrentState.Order,
                requests,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Shared reconcile batch: validates the transaction context and the batch, computes
    /// availability once, then materializes each line in the given order.
    /// </summary>
    private async ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>> MaterializeAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        PosBootstrapKernelSnapshot bootstrap,
        PosInventoryOrderLifecycleCatalogPayloadV2 catalog,
        PosOpenOrderSnapshot currentOrder,
        ImmutableArray<Line> lines,
        CancellationToken cancellationToken)
    {
        // These three are checked here because every entry point, including menu amend, funnels
        // through this method for reconciles.
        ArgumentNullException.ThrowIfNull(parentCommand);
        ArgumentNullException.ThrowIfNull(bootstrapGeneration);
        ArgumentNullException.ThrowIfNull(inventoryGeneration);

        var orderStableSyncId = currentOrder.OrderStableSyncId;
        // Cancellation is checked once before any store access; later awaits receive the token as
        // well.
        cancellationToken.ThrowIfCancellationRequested();
        // Connection and transaction must be both null or both set, with the transaction belonging
        // to that connection; the command's aggregate id must be this order, and the batch must
        // hold 1 to 31 lines.
        if (((connection is null) != (transaction is null)) ||
            (connection is not null &&
                !ReferenceEquals(transaction!.Connection, connection)) ||
            !string.Equals(
                parentCommand.AggregateId,
                orderStableSyncId,
                StringComparison.Ordinal) ||
            lines.IsDefaultOrEmpty ||
            lines.Length > MaximumLinkedLifecycleCount)
        {
            throw Invalid();
        }

        // One availability snapshot is shared by every line in the batch, so all lines are
        // evaluated against the same starting availability.
        var effective = connection is null
            ? await _availabilityMaterializer
                .MaterializeAsync(catalog, cancellationToken)
                .ConfigureAwait(false)
            : await _availabilityMaterializer
                .MaterializeAsync(connection, transaction, catalog, cancellationToken)
                .ConfigureAwait(false);
        // Capacity equals the line count, and each iteration adds exactly one overlay, which
        // MoveToImmutable requires when it is called at the end.
        var overlays = ImmutableArray.CreateBuilder<HybridEdgePosInventoryOrderLifecycleOverlayV2>(
            lines.Length);
        // Lines are awaited one at a time in their sorted order, so store reads and executions
        // never overlap.
        foreach (var line in lines)
        {
            overlays.Add(await MaterializeLineAsync(
                    connection,
                    transaction,
                    parentCommand,
                    bootstrapGeneration,
                    inventoryGeneration,
                    bootstrap,
                    catalog,
                    effective,
                    currentOrder,
                    line,
                    cancellationToken)
                .ConfigureAwait(false));
        }

        // MoveToImmutable hands over the builder's storage without copying; it throws if the count
        // differs from the capacity.
        return overlays.MoveToImmutable();
    }

    /// <summary>
    /// Reconciles the reservation of one order line to its desired quantity, replaying a matching
    /// stored operation or executing a new one from the current lifecycle head.
    /// </summary>
    private async ValueTask<HybridEdgePosInventoryOrderLifecycleOverlayV2> MaterializeLineAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        PosBootstrapKernelSnapshot bootstrap,
        PosInventoryOrderLifecycleCatalogPayloadV2 catalog,
        ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> effective,
        PosOpenOrderSnapshot currentOrder,
        Line line,
        CancellationToken cancellationToken)
    {
        var orderStableSyncId = currentOrder.OrderStableSyncId;
        // Derived from the parent operation, the item id and the ReconcileReservation action name,
        // so a replay of the parent maps each line to the same child operation.
        var childOperationId = HybridEdgePosLinkedInventoryOperationV2.DeriveOperationId(
            parentCommand.OperationId,
            line.OrderItemStableSyncId,
            PosInventoryOrderLifecycleActionV2.ReconcileReservation.ToString());
        var childIdempotencyKey = HybridEdgePosLinkedInventoryOperationV2.DeriveIdempotencyKey(
            parentCommand.IdempotencyKey,
            line.OrderItemStableSyncId,
            PosInventoryOrderLifecycleActionV2.ReconcileReservation.ToString());
        // A stored child operation for this parent and item means the line was already reconciled
        // by an earlier attempt.
        var existing = connection is null
            ? await _lifecycleStore
                .ReadLinkedOperationAsync(
                    parentCommand.BusinessId,
                    parentCommand.NodeId,
                    parentCommand.OperationId,
                    childOperationId,
                    line.OrderItemStableSyncId,
                    cancellationToken)
                .ConfigureAwait(false)
            : await _lifecycleStore
                .ReadLinkedOperationAsync(
                    connection,
                    transaction,
                    parentCommand.BusinessId,
                    parentCommand.NodeId,
                    parentCommand.OperationId,
                    childOperationId,
                    line.OrderItemStableSyncId,
                    cancellationToken)
                .ConfigureAwait(false);
        // A stored operation is returned only after RequireExisting has confirmed it matches this
        // line field by field.
        if (existing is not null)
        {
            RequireExisting(parentCommand, line, childOperationId, existing.Overlay);
            return existing.Overlay;
        }

        // Reads the line's lifecycle head to find its current reservation, if any.
        var head = connection is null
            ? await _lifecycleStore.ReadHeadAsync(
                    parentCommand.BusinessId,
                    parentCommand.NodeId,
                    line.OrderItemStableSyncId,
                    cancellationToken)
                .ConfigureAwait(false)
            : await _lifecycleStore.ReadHeadAsync(
                    connection,
                    transaction,
                    parentCommand.BusinessId,
                    parentCommand.NodeId,
                    line.OrderItemStableSyncId,
                    cancellationToken)
                .ConfigureAwait(false);
        // The baseline is resolved the same way as for releases and is null when the line has no
        // lifecycle yet.
        var baseline = HybridEdgePosKitchenLinkedInventoryLifecycleMaterializerV2
            .ResolveCurrentLifecycleBaseline(
                catalog,
                head,
                orderStableSyncId,
                line.OrderItemStableSyncId,
                currentOrder);
        // RequireHead must agree with whether a baseline exists: create and add demand none,
        // quantity changes demand one. An existing baseline must also belong to this order and
        // have its version equal to its reservation's version.
        if (line.RequireHead != (baseline is not null) ||
            (baseline is not null &&
                (!string.Equals(
                        baseline.OrderStableSyncId,
                        orderStableSyncId,
                        StringComparison.Ordinal) ||
                    baseline.ResultingLifecycleVersion !=
                        baseline.Reservation.LifecycleVersion)))
        {
            throw Invalid();
        }

        // A new line starts at version 0, so its first reconcile must come back as version 1; an
        // existing line at version 6 must come back as 7.
        var previousVersion = baseline?.ResultingLifecycleVersion ?? 0;
        // The command carries the desired quantity and a release quantity of 0, with options
        // already sorted and checked for uniqueness.
        var command = new PosInventoryOrderLifecycleCommandV2(
            orderStableSyncId,
            line.OrderItemStableSyncId,
            previousVersion,
            PosInventoryOrderLifecycleActionV2.ReconcileReservation,
            line.ProductStableSyncId,
            line.VariantStableSyncId,
            line.OptionStableSyncIds,
            line.DesiredQuantity,
            0,
            new string('0', 64),
            null);
        // When no baseline exists, null is passed as the previous catalog and the adapter chooses
        // from the signed catalog and the command alone.
        var selectedCatalog = PosInventoryOrderLifecycleRuntimeAdapterV2.SelectCatalogSnapshot(
            catalog,
            command,
            baseline?.Catalog);
        var catalogRevisionSha256 = selectedCatalog.CatalogRevisionSha256;
        // Baseline reservation and availability are null for a new line; the shared effective
        // snapshot is always passed.
        var catalogAvailability = PosInventoryOrderLifecycleRuntimeAdapterV2.MaterializeCatalogAvailability(
            catalog,
            selectedCatalog,
            baseline?.Reservation,
            effective,
            baseline?.CatalogAvailability);
        // The payload repeats the command values, including the catalog revision chosen above, so
        // the executed request and the catalog used agree.
        var payload = new HybridEdgePosInventoryOrderLifecyclePayloadV2(
            PosInventoryOrderLifecycleActionV2.ReconcileReservation.ToString(),
            null,
            line.DesiredQuantity,
            catalogRevisionSha256,
            previousVersion,
            line.OrderItemStableSyncId,
            orderStableSyncId,
            line.ProductStableSyncId,
            line.OptionStableSyncIds,
            0,
            line.VariantStableSyncId);
        // As in the release path, the canonical bytes are produced and the returned buffer is
        // wiped immediately.
        CryptographicOperations.ZeroMemory(
            HybridEdgePosInventoryOrderLifecyclePayloadV2.CreateCanonicalPayload(payload));
        // The request carries the child ids and the parent's creation time, so the same parent
        // command yields the same request.
        var result = PosInventoryOrderLifecycleRuntimeAdapterV2.Execute(
            new PosInventoryOrderLifecycleRuntimeRequestV2(
                bootstrapGeneration.Pin.SnapshotVersion,
                inventoryGeneration.Pin.SnapshotVersion,
                childOperationId,
                childIdempotencyKey,
                parentCommand.CreatedAtUtc,
                payload,
                baseline?.Reservation,
                null,
                null,
                catalogAvailability,
                baseline?.Catalog),
            bootstrap,
            catalog);
        // Rejected or duplicate results, or results missing the reservation or either hash, fail
        // here, as does any result whose versions do not move from previousVersion to
        // previousVersion + 1.
        if (result.Disposition != PosInventoryOrderLifecycleDispositionV2.Accepted ||
            result.IsDuplicate ||
            result.ResultingReservation is null ||
            result.CommandSha256 is null ||
            result.ResultSha256 is null ||
            result.PreviousLifecycleVersion != previousVersion ||
            result.ResultingLifecycleVersion != checked(previousVersion + 1))
        {
            throw new InvalidDataException(
                "The signed order-item inventory reconciliation binding was " +
                "rejected by the shared kernel. " +
                $"Disposition={result.Disposition}; " +
                $"RejectionCode={result.RejectionCode ?? "none"}.");
        }

        // Builds the overlay tying this result to the parent command and the child operation.
        return HybridEdgePosInventoryOrderLifecycleOverlayV2.CreateLinked(
            parentCommand,
            childOperationId,
            result,
            selectedCatalog,
            catalogAvailability);
    }

    /// <summary>
    /// Verifies that an already recorded linked reconciliation matches the
    /// requested line exactly before it is replayed.
    /// </summary>
    private static void RequireExisting(
        HybridEdgeTypedPosCommandV2 command,
        Line line,
        string childOperationId,
        HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay)
    {
        // Beyond identity and timestamp, the stored catalog must name the same product, variant
        // and options in the same order; because line options are sorted, a stored record in
        // another order does not match. The desired quantity must match, and every component delta
        // must come from this child operation.
        if (overlay.BusinessId != command.BusinessId ||
            overlay.BranchId is not null ||
            !string.Equals(
                overlay.OperationStableSyncId,
                childOperationId,
                StringComparison.Ordinal) ||
            !string.Equals(
                overlay.OrderItemStableSyncId,
                line.OrderItemStableSyncId,
                StringComparison.Ordinal) ||
            !string.Equals(
                overlay.Action,
                PosInventoryOrderLifecycleActionV2.ReconcileReservation.ToString(),
                StringComparison.Ordinal) ||
            overlay.OccurredAtUtc != command.CreatedAtUtc ||
            !string.Equals(
                overlay.Catalog.Product.StableSyncId,
                line.ProductStableSyncId,
                StringComparison.Ordinal) ||
            !string.Equals(
                overlay.Catalog.Variant?.StableSyncId,
                line.VariantStableSyncId,
                StringComparison.Ordinal) ||
            !overlay.Catalog.SelectedOptions
                .Select(static value => value.StableSyncId)
                .SequenceEqual(line.OptionStableSyncIds, StringComparer.Ordinal) ||
            overlay.Reservation.DesiredOrderItemQuantity != line.DesiredQuantity ||
            overlay.ComponentDeltas.Any(value =>
                !string.Equals(
                    value.SourceOperationStableSyncId,
                    childOperationId,
                    StringComparison.Ordinal)))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Every validation failure in this class uses this one message, so a caller cannot tell which
    /// check failed from the message alone.
    /// </summary>
    private static InvalidDataException Invalid() =>
        new("The signed order-item inventory reconciliation binding is unavailable.");

    /// <summary>
    /// A validated reconcile request for one order line; instances are made only through Create.
    /// </summary>
    private sealed record Line(
        string OrderItemStableSyncId,
        string? ProductStableSyncId,
        string? VariantStableSyncId,
        ImmutableArray<string> OptionStableSyncIds,
        decimal DesiredQuantity,
        bool RequireHead)
    {
        /// <summary>
        /// Validates the item and the desired quantity and normalises the options before building
        /// the record.
        /// </summary>
        internal static Line Create(
            PosOpenOrderItemSnapshot item,
            decimal desiredQuantity,
            bool requireHead)
        {
            // Rejects lines without a product, desired quantities outside the range above 0 up to
            // 1000, and uninitialised option arrays; for example 0 and 1000.5 both fail.
            if (item.ProductStableSyncId is null ||
                desiredQuantity <= 0 ||
                desiredQuantity > 1000 ||
                item.SelectedOptions.IsDefault)
            {
                throw HybridEdgePosOrderItemMutationLinkedInventoryLifecycleMaterializerV2.Invalid();
            }

            // Options are sorted ordinally so equal selections produce equal requests regardless
            // of their order on the item.
            var options = item.SelectedOptions
                .Select(static value => value.OptionStableSyncId)
                .Order(StringComparer.Ordinal)
                .ToImmutableArray();
            // Duplicate option ids are rejected rather than merged.
            if (options.Distinct(StringComparer.Ordinal).Count() !=
                options.Length)
            {
                throw HybridEdgePosOrderItemMutationLinkedInventoryLifecycleMaterializerV2.Invalid();
            }

            // The item's own quantity is ignored here; the caller decides the desired quantity.
            return new Line(
                item.OrderItemStableSyncId,
                item.ProductStableSyncId,
                item.VariantStableSyncId,
                options,
                desiredQuantity,
                requireHead);
        }
    }
}
