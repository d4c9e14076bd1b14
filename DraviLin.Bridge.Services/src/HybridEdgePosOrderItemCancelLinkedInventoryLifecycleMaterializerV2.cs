/*
 * Builds inventory reservation lifecycle overlays for accepted order-item cancellations and
 * refunds. Each affected item is handled in ordinal order of its stable sync id. A child operation
 * already stored under its derived id is checked and reused. Otherwise the item's lifecycle head
 * is read, a baseline reservation is resolved, a lifecycle command and payload are built and run
 * through the inventory runtime adapter, and the result must advance the lifecycle version by
 * exactly one. Each entry point has two overloads: one lets the store and availability
 * materializer read on their own, the other reads inside a caller's SQLite connection and
 * transaction, which must be supplied together. Child ids derive from the parent's ids, the item
 * id and the action name, so materializing the same parent again yields the same children.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.PosKernel.EdgeAdapter.Inventory;
using DraviLin.PosKernel.Inventory;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Recomputes deterministic linked inventory reservation lifecycle overlays for an order-item cancellation or refund.
/// Child identities are derived from the signed parent command, cancellation item identity, and lifecycle action.
/// </summary>
internal sealed class HybridEdgePosOrderItemCancelLinkedInventoryLifecycleMaterializerV2
{
    /// <summary>
    /// Upper bound on cancellation lines and refund returns per parent command; a command with 32
    /// or more entries is rejected with Invalid() before any store read.
    /// </summary>
    private const int MaximumLinkedLifecycleCount = 31;
    /// <summary>
    /// Permission text stamped on every authorized waste reference built here, by both CreateWaste
    /// for cancellations and CreateRefundWaste for refunds.
    /// </summary>
    private const string WastePermission = "inventory.order-item.cancel-after-prep";
    /// <summary>
    /// Source of previously stored linked child operations and of per-item lifecycle heads; every
    /// read goes through it either standalone or inside the caller's transaction.
    /// </summary>
    private readonly HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 _lifecycleStore;
    /// <summary>
    /// Produces the effective component availability that every line of one parent command shares.
    /// </summary>
    private readonly HybridEdgePosInventoryLocalAvailabilityMaterializerV2 _availabilityMaterializer;

    public HybridEdgePosOrderItemCancelLinkedInventoryLifecycleMaterializerV2(
        HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 lifecycleStore,
        HybridEdgePosInventoryLocalAvailabilityMaterializerV2 availabilityMaterializer)
    {
        // Both collaborators are required; a null argument fails at construction rather than on
        // the first materialization.
        _lifecycleStore = lifecycleStore ?? throw new ArgumentNullException(nameof(lifecycleStore));
        _availabilityMaterializer = availabilityMaterializer
            ?? throw new ArgumentNullException(nameof(availabilityMaterializer));
    }

    /// <summary>
    /// Standalone cancellation entry point: passes null for both connection and transaction, so the
    /// store and the availability materializer perform their own reads.
    /// </summary>
    internal ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>> MaterializeAsync(
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        HybridEdgePosOrderItemCancelExactEvaluationV2 evaluation,
        CancellationToken cancellationToken)
        => MaterializeCoreAsync(null, null, parentCommand, lease, bootstrapGeneration, inventoryGeneration, evaluation,
            cancellationToken);

    /// <summary>
    /// Transactional cancellation entry point; every store read runs inside the given transaction.
    /// </summary>
    internal ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>> MaterializeAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        HybridEdgePosOrderItemCancelExactEvaluationV2 evaluation,
        CancellationToken cancellationToken)
    {
        // Nulls are rejected here explicitly; the core also requires the transaction to belong to
        // this same connection.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);

        return MaterializeCoreAsync(connection, transaction, parentCommand, lease, bootstrapGeneration, inventoryGeneration,
            evaluation, cancellationToken);
    }

    /// <summary>
    /// Validates the accepted cancellation, reads availability once, then materializes one overlay
    /// per product-bound line in ordinal item-id order.
    /// </summary>
    private async ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>> MaterializeCoreAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        HybridEdgePosOrderItemCancelExactEvaluationV2 evaluation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(parentCommand);
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(bootstrapGeneration);
        ArgumentNullException.ThrowIfNull(inventoryGeneration);
        ArgumentNullException.ThrowIfNull(evaluation);
        cancellationToken.ThrowIfCancellationRequested();
        // Rejects a connection without a transaction or the reverse, a transaction opened on
        // another connection, a kernel result other than Accepted, an empty or default line list,
        // and more than 31 lines.
        if ((connection is null) != (transaction is null) ||
            (connection is not null && !ReferenceEquals(transaction!.Connection, connection)) ||
            evaluation.KernelResult.Disposition != PosOrderItemCancelDisposition.Accepted ||
            evaluation.Command.Items.IsDefaultOrEmpty ||
            evaluation.Command.Items.Length > MaximumLinkedLifecycleCount)
        {
            throw Invalid();
        }

        PosOpenOrderSnapshot order = evaluation.CurrentState.Order;
        // Indexes the order's current items by ordinal stable sync id; a duplicate item id in the
        // order makes ToDictionary throw ArgumentException.
        Dictionary<string, PosOpenOrderItemSnapshot> items = order.Items.ToDictionary(
            static value => value.OrderItemStableSyncId,
            StringComparer.Ordinal);
        // Availability is read once and shared by every line, so all lines of one parent see the
        // same stock picture.
        ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> effective = connection is null
            ? await _availabilityMaterializer
                .MaterializeAsync(evaluation.InventoryCatalog, cancellationToken)
                .ConfigureAwait(false)
            : await _availabilityMaterializer
                .MaterializeAsync(connection, transaction!, evaluation.InventoryCatalog, cancellationToken)
                .ConfigureAwait(false);

        // Capacity is the line count, but skipped menu-only lines can leave fewer overlays than
        // lines.
        ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>.Builder overlays =
            ImmutableArray.CreateBuilder<HybridEdgePosInventoryOrderLifecycleOverlayV2>(
                evaluation.Command.Items.Length);
        // Ordinal sorting makes the overlay order independent of the command's line order; for
        // example ids "b2", "A1", "a1" are handled as "A1", "a1", "b2".
        foreach (PosOrderItemCancelLineCommand line in evaluation.Command.Items
            .OrderBy(static value => value.OrderItemStableSyncId, StringComparer.Ordinal))
        {
            // A cancellation line naming an item that is not in the current order is rejected
            // instead of skipped.
            if (!items.TryGetValue(line.OrderItemStableSyncId, out PosOpenOrderItemSnapshot? item))
            {
                throw Invalid();
            }

            // Items with a menu id but no product id carry no inventory reservation and yield no
            // overlay. An item with neither id still reaches MaterializeLineAsync, which rejects
            // it.
            if (item.ProductStableSyncId is null && item.MenuStableSyncId is not null)
            {
                continue;
            }

            // Lines are awaited one at a time, so store reads for different items never overlap on
            // the shared connection.
            overlays.Add(await MaterializeLineAsync(parentCommand, lease, bootstrapGeneration, inventoryGeneration,
                evaluation, effective, order, item, line, connection, transaction, cancellationToken)
                .ConfigureAwait(false));
        }

        return overlays.ToImmutable();
    }

    /// <summary>
    /// Standalone refund entry point with no caller transaction.
    /// </summary>
    internal async ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>> MaterializeRefundAsync(
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration floorGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        HybridEdgePosOrderRefundExactEvaluationV2 evaluation,
        CancellationToken cancellationToken)
        => await MaterializeRefundCoreAsync(null, null, parentCommand, bootstrapGeneration, floorGeneration,
            inventoryGeneration, evaluation, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Transactional refund entry point; the core only checks that connection and transaction are
    /// both present or both absent.
    /// </summary>
    internal ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>> MaterializeRefundAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration floorGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        HybridEdgePosOrderRefundExactEvaluationV2 evaluation,
        CancellationToken cancellationToken)
        => MaterializeRefundCoreAsync(connection, transaction, parentCommand, bootstrapGeneration, floorGeneration,
            inventoryGeneration, evaluation, cancellationToken);

    /// <summary>
    /// Validates the accepted refund, resolves the order snapshot, reads availability and per-item
    /// choices, then materializes an overlay per returned item. Lines that yield no overlay are
    /// left out of the result.
    /// </summary>
    private async ValueTask<ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>>
        MaterializeRefundCoreAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration floorGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        HybridEdgePosOrderRefundExactEvaluationV2 evaluation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(parentCommand);
        ArgumentNullException.ThrowIfNull(evaluation);
        cancellationToken.ThrowIfCancellationRequested();

        ImmutableArray<PosOrderRefundOperationalItem> returns = evaluation.Runtime.KernelResult.ItemReturns;
        // Refunds the kernel did not accept, or that return more than 31 items, are rejected
        // before any order or store read.
        if (evaluation.Runtime.KernelResult.Disposition != PosOrderRefundOperationalDisposition.Accepted ||
            returns.Length > MaximumLinkedLifecycleCount)
        {
            throw Invalid();
        }

        // A refund with no item returns produces no overlays and skips order resolution and the
        // availability read entirely.
        if (returns.IsEmpty)
        {
            return ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>.Empty;
        }

        // Prefers the order from the local current proof. Without one, the order is mapped from
        // the floor generation's canonical payload, checked against its pinned SHA-256, and scoped
        // to the parent's business, user scope, role version and the refund's order id.
        PosOpenOrderSnapshot order = evaluation.Runtime.LocalCurrentBase?.LocalCurrentProof?.OrderState.Order
            ?? PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigestForItemCancel(
                floorGeneration.CanonicalPayloadUtf8,
                floorGeneration.Pin.PayloadSha256,
                parentCommand.BusinessId,
                parentCommand.UserScopeSha256,
                parentCommand.RoleVersion,
                evaluation.Runtime.Command.OrderStableSyncId).Order;
        Dictionary<string, PosOpenOrderItemSnapshot> items = order.Items.ToDictionary(
            static value => value.OrderItemStableSyncId,
            StringComparer.Ordinal);
        // Only the both-or-neither rule is enforced here, after the order is resolved but before
        // any store or availability read.
        if ((connection is null) != (transaction is null))
        {
            throw Invalid();
        }

        ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> effective = connection is null
            ? await _availabilityMaterializer
                .MaterializeAsync(evaluation.InventoryCatalog, cancellationToken).ConfigureAwait(false)
            : await _availabilityMaterializer
                .MaterializeAsync(connection, transaction!, evaluation.InventoryCatalog, cancellationToken)
                .ConfigureAwait(false);
        // Per-item return-to-stock choices come from the parent's signed payload; items without an
        // explicit choice are absent and get null below.
        IReadOnlyDictionary<string, bool> returnToStock = ReadReturnToStockChoices(parentCommand);
        // Item ids whose stock reversal is owned elsewhere; for these a missing baseline yields no
        // overlay instead of an error.
        HashSet<string> cloudOwned = ReadCloudOwnedStockLines(evaluation);
        var overlays = ImmutableArray.CreateBuilder<HybridEdgePosInventoryOrderLifecycleOverlayV2>(returns.Length);
        foreach (PosOrderRefundOperationalItem line in returns.OrderBy(
            static value => value.OrderItemStableSyncId, StringComparer.Ordinal))
        {
            if (!items.TryGetValue(line.OrderItemStableSyncId, out PosOpenOrderItemSnapshot? item))
            {
                throw Invalid();
            }

            // The return-to-stock lookup turns a missing choice into null, which is distinct from
            // an explicit false when planning the refund action.
            HybridEdgePosInventoryOrderLifecycleOverlayV2? overlay =
                await MaterializeRefundLineAsync(parentCommand, bootstrapGeneration, inventoryGeneration, evaluation,
                    effective, order, item, line,
                    returnToStock.TryGetValue(line.OrderItemStableSyncId, out bool shouldReturn) ? shouldReturn : null,
                    cloudOwned.Contains(line.OrderItemStableSyncId), connection, transaction, cancellationToken).ConfigureAwait(false);
            // MaterializeRefundLineAsync returns null only for a line in the cloud-owned set that
            // has no baseline reservation.
            if (overlay is not null)
            {
                overlays.Add(overlay);
            }
        }

        return overlays.ToImmutable();
    }

    /// <summary>
    /// Collects ids of items whose stock reversal proof has kind "none" and no components. With no
    /// local base, no proof or a default proofs array, the set is empty and every item needs a
    /// baseline.
    /// </summary>
    private static HashSet<string> ReadCloudOwnedStockLines(
        HybridEdgePosOrderRefundExactEvaluationV2 evaluation)
    {
        ImmutableArray<PosStockReversalProofSnapshot>? proofs = evaluation.Runtime.LocalCurrentBase?.LocalCurrentProof?
            .OrderState.StockReversalProofs;
        if (proofs is not { IsDefault: false } values)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        return values
            .Where(proof => proof.Kind == "none" && proof.Components.IsDefaultOrEmpty)
            .Select(proof => proof.OrderItemStableSyncId)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Parses the parent's canonical refund payload and maps each item with an explicit
    /// ReturnToStock to its value, keyed ordinally. Two such entries for one item id make
    /// ToDictionary throw.
    /// </summary>
    private static IReadOnlyDictionary<string, bool> ReadReturnToStockChoices(
        HybridEdgeTypedPosCommandV2 parentCommand)
    {
        byte[] canonicalUtf8 = parentCommand.GetCanonicalPayloadJsonUtf8();
        try
        {
            return HybridEdgePosOrderRefundPayloadV1.Parse(canonicalUtf8).Items
                .Where(static item => item.ReturnToStock.HasValue)
                .ToDictionary(
                    static item => item.OrderItemStableSyncId,
                    static item => item.ReturnToStock!.Value,
                    StringComparer.Ordinal);
        }
        finally
        {
            // The canonical payload buffer is wiped in finally, so it is cleared even when parsing
            // throws.
            CryptographicOperations.ZeroMemory(canonicalUtf8);
        }
    }

    /// <summary>
    /// Produces the refund overlay for one returned item, reusing a stored child when one exists
    /// under any candidate action name. Returns null only for a cloud-owned item with no baseline.
    /// </summary>
    private async ValueTask<HybridEdgePosInventoryOrderLifecycleOverlayV2?> MaterializeRefundLineAsync(
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        HybridEdgePosOrderRefundExactEvaluationV2 evaluation,
        ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> effective,
        PosOpenOrderSnapshot order,
        PosOpenOrderItemSnapshot item,
        PosOrderRefundOperationalItem line,
        bool? returnToStock,
        bool cloudOwnsStock,
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // Requires a product-bound item, a refund built against the item's current version, and a
        // quantity in the range (0, 1000]; for example 0 or 1000.5 are rejected.
        if (item.ProductStableSyncId is null ||
            line.ExpectedItemVersion != item.Version ||
            line.Quantity <= 0m ||
            line.Quantity > 1000m)
        {
            throw Invalid();
        }

        // Candidate actions are planned from item status alone, without the prepared-components
        // flag used later, because that flag needs the baseline read that a reused child skips.
        PosInventoryOrderLifecycleActionV2 sourceAction =
            PosInventoryOrderLifecycleTransitionPlannerV2.PlanCancellation(
                item.IsPreparationWorkflowBypassed,
                item.Status,
                item.PreparationStatus);
        // An explicit return to stock can only have stored RestoreRefunded. A Release plan is
        // widened to Release and RecordAuthorizedWaste so a child stored under either name is
        // found. Any other plan is tried as-is.
        ImmutableArray<PosInventoryOrderLifecycleActionV2> actions = returnToStock is true
            ? [PosInventoryOrderLifecycleActionV2.RestoreRefunded]
            : sourceAction == PosInventoryOrderLifecycleActionV2.Release
                ? [sourceAction, PosInventoryOrderLifecycleActionV2.RecordAuthorizedWaste]
                : [sourceAction];

        // The first candidate with a stored linked operation wins; its overlay is checked and
        // returned without reading the head or running the runtime.
        foreach (PosInventoryOrderLifecycleActionV2 candidate in actions)
        {
            string candidateOperationId = HybridEdgePosLinkedInventoryOperationV2.DeriveOperationId(
                parentCommand.OperationId,
                item.OrderItemStableSyncId,
                candidate.ToString());
            HybridEdgePosInventoryOrderLifecycleLinkedOperationV2? existing = connection is null
                ? await _lifecycleStore.ReadLinkedOperationAsync(parentCommand.BusinessId, parentCommand.NodeId,
                    parentCommand.OperationId, candidateOperationId, item.OrderItemStableSyncId, cancellationToken)
                    .ConfigureAwait(false)
                : await _lifecycleStore.ReadLinkedOperationAsync(connection, transaction!, parentCommand.BusinessId,
                    parentCommand.NodeId, parentCommand.OperationId, candidateOperationId, item.OrderItemStableSyncId,
                    cancellationToken).ConfigureAwait(false);
            if (existing is not null)
            {
                // A stored overlay that disagrees with the current parent, order or item throws
                // instead of being replaced.
                RequireExistingRefund(parentCommand, order, item, line, candidate, candidateOperationId, existing.Overlay);
                return existing.Overlay;
            }
        }

        // Option ids are sorted ordinally so the command, the payload and the stored-overlay
        // comparison all use one order; a repeated option id is rejected.
        ImmutableArray<string> options = item.SelectedOptions
            .Select(static value => value.OptionStableSyncId).Order(StringComparer.Ordinal).ToImmutableArray();
        if (options.Distinct(StringComparer.Ordinal).Count() != options.Length)
        {
            throw Invalid();
        }

        HybridEdgePosInventoryOrderLifecycleHeadV2 head = connection is null
            ? await _lifecycleStore.ReadHeadAsync(parentCommand.BusinessId, parentCommand.NodeId,
                item.OrderItemStableSyncId, cancellationToken).ConfigureAwait(false)
            : await _lifecycleStore.ReadHeadAsync(connection, transaction!, parentCommand.BusinessId, parentCommand.NodeId,
                item.OrderItemStableSyncId, cancellationToken).ConfigureAwait(false);
        // Resolves the item's current reservation from the lifecycle head and the order via the
        // kitchen materializer; null means no reservation is bound to this item.
        HybridEdgePosKitchenLinkedInventoryLifecycleMaterializerV2.LifecycleBaseline? baseline =
            HybridEdgePosKitchenLinkedInventoryLifecycleMaterializerV2.ResolveCurrentLifecycleBaseline(
                evaluation.InventoryCatalog,
                head,
                order.OrderStableSyncId,
                item.OrderItemStableSyncId,
                order);
        // Without a baseline, only a cloud-owned item may be skipped; any other item is rejected.
        if (baseline is null)
        {
            if (!cloudOwnsStock)
            {
                throw Invalid();
            }

            return null;
        }

        // The baseline must belong to this order, its version must equal the reservation's
        // version, and its reserved quantity must cover the refund; for example desired 1 against
        // a refund of 2 is rejected.
        if (!string.Equals(baseline.OrderStableSyncId, order.OrderStableSyncId, StringComparison.Ordinal) ||
            baseline.ResultingLifecycleVersion != baseline.Reservation.LifecycleVersion ||
            baseline.Reservation.DesiredOrderItemQuantity < line.Quantity)
        {
            throw Invalid();
        }
        ImmutableArray<PosInventoryReservationComponentSnapshotV2> existingComponents =
            baseline.Reservation.Components;
        // True only when components exist, none is still reserved, and at least one consumed more
        // than was wasted. For example reserved 0, consumed 2, waste 0 gives true; reserved 0,
        // consumed 2, waste 2 gives false.
        bool hasPreparedComponents = !existingComponents.IsDefaultOrEmpty &&
            existingComponents.All(static component => component.ReservedBaseQuantity == 0m) &&
            existingComponents.Any(static component => component.ConsumedBaseQuantity > component.WasteBaseQuantity);
        // The cancellation plan, now aware of prepared components, is refined by the
        // return-to-stock choice into the refund action.
        PosInventoryOrderLifecycleActionV2 action =
            PosInventoryOrderLifecycleTransitionPlannerV2.PlanRefund(returnToStock,
                PosInventoryOrderLifecycleTransitionPlannerV2.PlanCancellation(item.IsPreparationWorkflowBypassed,
                    item.Status, item.PreparationStatus, hasPreparedComponents));
        // Refunds may only release, record authorized waste or restore refunded stock; any other
        // planned action is rejected.
        if (!IsRefundLifecycleAction(action))
        {
            throw Invalid();
        }
        // The enum member name feeds both id derivations, so renaming a member changes the derived
        // child ids and stored children would no longer be found.
        string actionText = action.ToString();
        string childOperationId = HybridEdgePosLinkedInventoryOperationV2.DeriveOperationId(
            parentCommand.OperationId, item.OrderItemStableSyncId, actionText);
        string childIdempotencyKey = HybridEdgePosLinkedInventoryOperationV2.DeriveIdempotencyKey(
            parentCommand.IdempotencyKey, item.OrderItemStableSyncId, actionText);
        // Remaining desired quantity after the refund; for example a baseline of 3 and a refund of
        // 1 leave 2.
        decimal desiredQuantity = baseline.Reservation.DesiredOrderItemQuantity - line.Quantity;
        var refundCommand = new PosInventoryOrderLifecycleCommandV2(
            order.OrderStableSyncId, item.OrderItemStableSyncId, baseline.ResultingLifecycleVersion, action,
            item.ProductStableSyncId, item.VariantStableSyncId, options, desiredQuantity, line.Quantity,
            new string('0', 64));
        // The catalog revision is chosen from the command and the baseline's catalog, and
        // availability is recomputed against that revision using the baseline reservation and the
        // shared effective stock.
        PosInventoryCatalogRevisionSnapshotV2 catalog = PosInventoryOrderLifecycleRuntimeAdapterV2
            .SelectCatalogSnapshot(evaluation.InventoryCatalog, refundCommand, baseline.Catalog);
        ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> result = PosInventoryOrderLifecycleRuntimeAdapterV2
            .MaterializeCatalogAvailability(evaluation.InventoryCatalog, catalog, baseline.Reservation,
                effective, baseline.CatalogAvailability);
        // Only RecordAuthorizedWaste carries a waste reference; refund waste is tied to the refund
        // kernel result hash.
        HybridEdgePosInventoryAuthorizedWasteReferenceV2? waste = action == PosInventoryOrderLifecycleActionV2.RecordAuthorizedWaste
            ? CreateRefundWaste(parentCommand, evaluation.Runtime.KernelResult.ResultSha256, order.OrderStableSyncId,
                item.OrderItemStableSyncId, childOperationId)
            : null;
        // Maps the action to the child payload's command type; the fallback cannot be reached
        // after the IsRefundLifecycleAction check but still throws.
        string childCommandType = action switch
        {
            PosInventoryOrderLifecycleActionV2.Release => "Release",
            PosInventoryOrderLifecycleActionV2.RecordAuthorizedWaste => "RecordAuthorizedWaste",
            PosInventoryOrderLifecycleActionV2.RestoreRefunded => "RestoreRefunded",
            _ => throw Invalid(),
        };
        var payload = new HybridEdgePosInventoryOrderLifecyclePayloadV2(
            childCommandType, waste, desiredQuantity, catalog.CatalogRevisionSha256,
            baseline.ResultingLifecycleVersion, item.OrderItemStableSyncId, order.OrderStableSyncId,
            item.ProductStableSyncId, options, line.Quantity, item.VariantStableSyncId);
        byte[] childPayload = HybridEdgePosInventoryOrderLifecyclePayloadV2.CreateCanonicalPayload(payload);
        CryptographicOperations.ZeroMemory(childPayload);
        // Copies the bridge-side waste reference field by field into the kernel's waste reference
        // type for the runtime request.
        PosInventoryAuthorizedWasteReferenceV2? wasteReference = waste is null ? null : new PosInventoryAuthorizedWasteReferenceV2(
            waste.AuthorityReceiptStableSyncId, waste.AuthorityReceiptSha256, waste.ActorUserStableSyncId,
            waste.Permission, waste.BusinessId, waste.BranchId, waste.OrderStableSyncId, waste.OrderItemStableSyncId,
            waste.SourceOperationStableSyncId, waste.IssuedAtUtc, waste.ExpiresAtUtc);
        // The bootstrap snapshot is mapped from the bootstrap generation's canonical payload and
        // checked against its pinned digest, scoped to the parent's business, user scope and role
        // version.
        PosBootstrapKernelSnapshot bootstrap = PosBootstrapKernelSnapshotMapper
            .MapCanonicalPayloadWithTrustedDigest(bootstrapGeneration.CanonicalPayloadUtf8,
                bootstrapGeneration.Pin.PayloadSha256, parentCommand.BusinessId, parentCommand.UserScopeSha256,
                parentCommand.RoleVersion);
        // The runtime receives both pinned snapshot versions, the derived child ids, the parent's
        // creation time, the baseline reservation and the recomputed availability.
        PosInventoryOrderLifecycleResultV2 lifecycle = PosInventoryOrderLifecycleRuntimeAdapterV2.Execute(
            new PosInventoryOrderLifecycleRuntimeRequestV2(
                bootstrapGeneration.Pin.SnapshotVersion, inventoryGeneration.Pin.SnapshotVersion,
                childOperationId, childIdempotencyKey, parentCommand.CreatedAtUtc, payload, baseline.Reservation,
                null, wasteReference, result, baseline.Catalog), bootstrap, evaluation.InventoryCatalog);
        // The result must be accepted, new, complete, and advance the lifecycle from the baseline
        // by exactly one; for example baseline 4 requires previous 4 and resulting 5. The checked
        // addition throws OverflowException at long.MaxValue.
        if (lifecycle.Disposition != PosInventoryOrderLifecycleDispositionV2.Accepted || lifecycle.IsDuplicate ||
            lifecycle.ResultingReservation is null || lifecycle.CommandSha256 is null || lifecycle.ResultSha256 is null ||
            lifecycle.PreviousLifecycleVersion != baseline.ResultingLifecycleVersion ||
            lifecycle.ResultingLifecycleVersion != checked(baseline.ResultingLifecycleVersion + 1L))
        {
            throw Invalid();
        }

        // The overlay is linked to the parent command under the derived child operation id and
        // carries the selected catalog and recomputed availability.
        return HybridEdgePosInventoryOrderLifecycleOverlayV2.CreateLinked(parentCommand, childOperationId,
            lifecycle, catalog, result);
    }

    /// <summary>
    /// True for exactly the three actions a refund may produce.
    /// </summary>
    internal static bool IsRefundLifecycleAction(PosInventoryOrderLifecycleActionV2 action)
        => action is PosInventoryOrderLifecycleActionV2.Release
            or PosInventoryOrderLifecycleActionV2.RecordAuthorizedWaste
            or PosInventoryOrderLifecycleActionV2.RestoreRefunded;

    /// <summary>
    /// Builds the waste authority for a refund. The receipt id is the parent's operation id and the
    /// receipt hash is the refund result hash. There is no branch, and validity runs from the
    /// parent's creation time to one tick later.
    /// </summary>
    internal static HybridEdgePosInventoryAuthorizedWasteReferenceV2 CreateRefundWaste(
        HybridEdgeTypedPosCommandV2 command,
        string refundResultSha256,
        string orderId,
        string itemId,
        string childOperationId)
    {
        // The refund result hash must be exactly 64 lowercase hexadecimal characters; uppercase or
        // missing hashes are rejected.
        if (!IsLowercaseSha256(refundResultSha256))
        {
            throw Invalid();
        }
        return new(command.OperationId, refundResultSha256, command.UserId, WastePermission, command.BusinessId, null,
            orderId, itemId, childOperationId, command.CreatedAtUtc, command.CreatedAtUtc.AddTicks(1));
    }

    /// <summary>
    /// Checks that a stored refund overlay matches the parent's business, a null branch, the child
    /// id, order, item, action, creation time, product, variant, ordinally sorted options, and the
    /// source id of every component delta.
    /// </summary>
    private static void RequireExistingRefund(HybridEdgeTypedPosCommandV2 command, PosOpenOrderSnapshot order,
        PosOpenOrderItemSnapshot item, PosOrderRefundOperationalItem line, PosInventoryOrderLifecycleActionV2 action,
        string childOperationId, HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay)
    {
        // The quantity check allows a non-negative desired quantity whose sum with the refund
        // quantity does not exceed the item's quantity; for item quantity 3 and refund 1, a stored
        // desired 2 passes and 3 fails.
        if (overlay.BusinessId != command.BusinessId || overlay.BranchId is not null ||
            !string.Equals(overlay.OperationStableSyncId, childOperationId, StringComparison.Ordinal) ||
            !string.Equals(overlay.OrderStableSyncId, order.OrderStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(overlay.OrderItemStableSyncId, item.OrderItemStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(overlay.Action, action.ToString(), StringComparison.Ordinal) ||
            overlay.OccurredAtUtc != command.CreatedAtUtc ||
            !string.Equals(overlay.Catalog.Product.StableSyncId, item.ProductStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(overlay.Catalog.Variant?.StableSyncId, item.VariantStableSyncId, StringComparison.Ordinal) ||
            !overlay.Catalog.SelectedOptions.Select(static value => value.StableSyncId)
                .SequenceEqual(item.SelectedOptions.Select(static value => value.OptionStableSyncId).Order(StringComparer.Ordinal),
                    StringComparer.Ordinal) ||
            overlay.ComponentDeltas.Any(value => !string.Equals(value.SourceOperationStableSyncId, childOperationId, StringComparison.Ordinal)) ||
            overlay.Reservation.DesiredOrderItemQuantity < 0m ||
            overlay.Reservation.DesiredOrderItemQuantity + line.Quantity > item.Quantity)
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Accepts only non-null 64-character strings of digits and lowercase a to f.
    /// </summary>
    private static bool IsLowercaseSha256(string? value) =>
        value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Produces the cancellation overlay for one line. A single planned action is looked up, and a
    /// matching stored child is reused. Otherwise the baseline is resolved and the lifecycle
    /// runtime is run.
    /// </summary>
    private async ValueTask<HybridEdgePosInventoryOrderLifecycleOverlayV2> MaterializeLineAsync(
        HybridEdgeTypedPosCommandV2 parentCommand,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration,
        HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration,
        HybridEdgePosOrderItemCancelExactEvaluationV2 evaluation,
        ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> effective,
        PosOpenOrderSnapshot order,
        PosOpenOrderItemSnapshot item,
        PosOrderItemCancelLineCommand line,
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // Requires a product-bound item and a cancelled quantity in the range (0, 1000].
        if (item.ProductStableSyncId is null || line.CancelledQuantity <= 0m || line.CancelledQuantity > 1000m)
        {
            throw Invalid();
        }

        // The action depends on whether the kitchen module is enabled and on the item's
        // preparation state; the trailing false is passed as the prepared-components flag.
        PosInventoryOrderLifecycleActionV2 action =
            PosInventoryOrderLifecycleTransitionPlannerV2.PlanItemCancellation(
                evaluation.Bootstrap.Policy.KitchenModuleEnabled, item.IsPreparationWorkflowBypassed, item.Status,
                item.PreparationStatus, false);
        string actionText = action.ToString();
        string childOperationId = HybridEdgePosLinkedInventoryOperationV2.DeriveOperationId(
            parentCommand.OperationId, item.OrderItemStableSyncId, actionText);
        string childIdempotencyKey = HybridEdgePosLinkedInventoryOperationV2.DeriveIdempotencyKey(
            parentCommand.IdempotencyKey, item.OrderItemStableSyncId, actionText);
        ImmutableArray<string> options = item.SelectedOptions.Select(static value => value.OptionStableSyncId)
            .Order(StringComparer.Ordinal).ToImmutableArray();
        if (options.Distinct(StringComparer.Ordinal).Count() != options.Length)
        {
            throw Invalid();
        }

        // The stored child is looked up before the head, so a repeated materialization reuses the
        // earlier result without running the runtime again.
        HybridEdgePosInventoryOrderLifecycleLinkedOperationV2? existing = connection is null
            ? await _lifecycleStore.ReadLinkedOperationAsync(parentCommand.BusinessId, parentCommand.NodeId,
                parentCommand.OperationId, childOperationId, item.OrderItemStableSyncId, cancellationToken)
                .ConfigureAwait(false)
            : await _lifecycleStore.ReadLinkedOperationAsync(connection, transaction!, parentCommand.BusinessId,
                parentCommand.NodeId, parentCommand.OperationId, childOperationId, item.OrderItemStableSyncId,
                cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            RequireExisting(parentCommand, item, line, action, childOperationId, existing.Overlay);
            return existing.Overlay;
        }

        HybridEdgePosInventoryOrderLifecycleHeadV2 head = connection is null
            ? await _lifecycleStore.ReadHeadAsync(parentCommand.BusinessId, parentCommand.NodeId,
                item.OrderItemStableSyncId, cancellationToken).ConfigureAwait(false)
            : await _lifecycleStore.ReadHeadAsync(connection, transaction!, parentCommand.BusinessId, parentCommand.NodeId,
                item.OrderItemStableSyncId, cancellationToken).ConfigureAwait(false);
        // Unlike refunds, a missing baseline always throws the dedicated stock-unbound exception
        // rather than Invalid().
        HybridEdgePosKitchenLinkedInventoryLifecycleMaterializerV2.LifecycleBaseline baseline =
            HybridEdgePosKitchenLinkedInventoryLifecycleMaterializerV2.ResolveCurrentLifecycleBaseline(
                evaluation.InventoryCatalog, head, order.OrderStableSyncId,
                item.OrderItemStableSyncId, order) ?? throw new HybridEdgeOrderItemCancelStockUnboundException();
        // Same baseline rules as refunds: same order, consistent version, and enough reserved
        // quantity to cover the cancelled amount.
        if (!string.Equals(baseline.OrderStableSyncId, order.OrderStableSyncId, StringComparison.Ordinal) ||
            baseline.ResultingLifecycleVersion != baseline.Reservation.LifecycleVersion ||
            baseline.Reservation.DesiredOrderItemQuantity < line.CancelledQuantity)
        {
            throw Invalid();
        }

        // Remaining desired quantity; for example a baseline of 5 with 2 cancelled leaves 3.
        decimal desiredQuantity = baseline.Reservation.DesiredOrderItemQuantity - line.CancelledQuantity;
        var command = new PosInventoryOrderLifecycleCommandV2(
            order.OrderStableSyncId,
            item.OrderItemStableSyncId,
            baseline.ResultingLifecycleVersion,
            action,
            item.ProductStableSyncId,
            item.VariantStableSyncId,
            options,
            desiredQuantity,
            line.CancelledQuantity,
            new string('0', 64));
        PosInventoryCatalogRevisionSnapshotV2 catalog = PosInventoryOrderLifecycleRuntimeAdapterV2
            .SelectCatalogSnapshot(evaluation.InventoryCatalog, command, baseline.Catalog);
        string resultCatalogSha256 = catalog.CatalogRevisionSha256;
        ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> result = PosInventoryOrderLifecycleRuntimeAdapterV2
            .MaterializeCatalogAvailability(evaluation.InventoryCatalog, catalog, baseline.Reservation,
                effective, baseline.CatalogAvailability);
        // Cancellation waste is authorized by the offline capability lease rather than by a kernel
        // result hash.
        HybridEdgePosInventoryAuthorizedWasteReferenceV2? waste = action == PosInventoryOrderLifecycleActionV2.RecordAuthorizedWaste
            ? CreateWaste(parentCommand, lease, order.OrderStableSyncId, item.OrderItemStableSyncId,
                childOperationId)
            : null;
        // Cancellations may only release or record authorized waste; any other planned action is
        // rejected here.
        string childCommandType = action switch
        {
            PosInventoryOrderLifecycleActionV2.Release => "Release",
            PosInventoryOrderLifecycleActionV2.RecordAuthorizedWaste => "RecordAuthorizedWaste",
            _ => throw Invalid(),
        };
        var payload = new HybridEdgePosInventoryOrderLifecyclePayloadV2(
            childCommandType,
            waste,
            desiredQuantity,
            resultCatalogSha256,
            baseline.ResultingLifecycleVersion,
            item.OrderItemStableSyncId,
            order.OrderStableSyncId,
            item.ProductStableSyncId,
            options,
            line.CancelledQuantity,
            item.VariantStableSyncId);
        byte[] childPayload = HybridEdgePosInventoryOrderLifecyclePayloadV2.CreateCanonicalPayload(payload);
        CryptographicOperations.ZeroMemory(childPayload);
        PosInventoryAuthorizedWasteReferenceV2? wasteReference = waste is null ? null : new PosInventoryAuthorizedWasteReferenceV2(
            waste.AuthorityReceiptStableSyncId,
            waste.AuthorityReceiptSha256,
            waste.ActorUserStableSyncId,
            waste.Permission,
            waste.BusinessId,
            waste.BranchId,
            waste.OrderStableSyncId,
            waste.OrderItemStableSyncId,
            waste.SourceOperationStableSyncId,
            waste.IssuedAtUtc,
            waste.ExpiresAtUtc);
        // Unlike refunds, the bootstrap snapshot comes straight from the evaluation instead of
        // being mapped from the bootstrap generation.
        PosInventoryOrderLifecycleResultV2 lifecycle = PosInventoryOrderLifecycleRuntimeAdapterV2.Execute(
            new PosInventoryOrderLifecycleRuntimeRequestV2(
                bootstrapGeneration.Pin.SnapshotVersion,
                inventoryGeneration.Pin.SnapshotVersion,
                childOperationId,
                childIdempotencyKey,
                parentCommand.CreatedAtUtc,
                payload,
                baseline.Reservation,
                null,
                wasteReference,
                result,
                baseline.Catalog),
            evaluation.Bootstrap,
            evaluation.InventoryCatalog);
        // Same acceptance rules as refunds: accepted, not a duplicate, complete, and exactly one
        // version past the baseline.
        if (lifecycle.Disposition != PosInventoryOrderLifecycleDispositionV2.Accepted ||
            lifecycle.IsDuplicate ||
            lifecycle.ResultingReservation is null ||
            lifecycle.CommandSha256 is null ||
            lifecycle.ResultSha256 is null ||
            lifecycle.PreviousLifecycleVersion != baseline.ResultingLifecycleVersion ||
            lifecycle.ResultingLifecycleVersion != checked(baseline.ResultingLifecycleVersion + 1L))
        {
            throw Invalid();
        }

        return HybridEdgePosInventoryOrderLifecycleOverlayV2.CreateLinked(
            parentCommand,
            childOperationId,
            lifecycle,
            catalog,
            result);
    }

    /// <summary>
    /// The waste receipt id is the lease id and the receipt hash is the capability token hash;
    /// validity spans one tick from the parent's creation time.
    /// </summary>
    private static HybridEdgePosInventoryAuthorizedWasteReferenceV2 CreateWaste(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        string orderId,
        string itemId,
        string childOperationId) =>
        new(lease.LeaseId, lease.CapabilityTokenSha256, command.UserId, WastePermission,
            command.BusinessId, null, orderId, itemId, childOperationId,
            command.CreatedAtUtc, command.CreatedAtUtc.AddTicks(1));

    /// <summary>
    /// Checks that a stored cancellation overlay matches the parent, child id, item, action,
    /// creation time, catalog product, variant and options, and that every component delta came
    /// from this child.
    /// </summary>
    private static void RequireExisting(
        HybridEdgeTypedPosCommandV2 command,
        PosOpenOrderItemSnapshot item,
        PosOrderItemCancelLineCommand line,
        PosInventoryOrderLifecycleActionV2 action,
        string childOperationId,
        HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay)
    {
        // The quantity must match exactly: for item quantity 5 and 2 cancelled, the stored desired
        // quantity must be 3.
        if (overlay.BusinessId != command.BusinessId ||
            overlay.BranchId is not null ||
            !string.Equals(overlay.OperationStableSyncId, childOperationId, StringComparison.Ordinal) ||
            !string.Equals(overlay.OrderItemStableSyncId, item.OrderItemStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(overlay.Action, action.ToString(), StringComparison.Ordinal) ||
            overlay.OccurredAtUtc != command.CreatedAtUtc ||
            !string.Equals(overlay.Catalog.Product.StableSyncId, item.ProductStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(overlay.Catalog.Variant?.StableSyncId, item.VariantStableSyncId, StringComparison.Ordinal) ||
            !overlay.Catalog.SelectedOptions.Select(static value => value.StableSyncId)
                .SequenceEqual(item.SelectedOptions.Select(static value => value.OptionStableSyncId).Order(StringComparer.Ordinal),
                    StringComparer.Ordinal) ||
            overlay.ComponentDeltas.Any(value => !string.Equals(
                value.SourceOperationStableSyncId, childOperationId, StringComparison.Ordinal)) ||
            overlay.Reservation.DesiredOrderItemQuantity != item.Quantity - line.CancelledQuantity)
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Builds the single exception used for every rejection in both paths; callers throw the
    /// returned instance.
    /// </summary>
    private static InvalidDataException Invalid()
        => new("The signed order cancellation inventory lifecycle binding is unavailable.");
}
