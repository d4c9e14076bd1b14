/*
 * Builds the transactional side effect that the command journal applies for an
 * "order.item-cancelled" command. It re-runs the cancel through the kernel evaluator, rejects any
 * result that does not match the journal's expected version and stored evidence hashes, and
 * materializes the linked inventory lifecycle overlays. The kernel transition and each lifecycle
 * overlay become overlay writes, with an optional kitchen-cancellation print effect.
 * CompositeSideEffect chains these so they apply in order on one SQLite connection and
 * transaction. When a connection and transaction are supplied, the evaluator and materializer read
 * through them; otherwise they are called without them.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.Printing;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderItemCancelAggregateTransitionVerifiedSideEffectFactoryV2
    : IHybridEdgeCommandJournalV2VerifiedSideEffectFactory,
      IHybridEdgeCommandJournalV2TransactionalVerifiedSideEffectFactory
{
    private readonly HybridEdgePosOrderItemCancelKernelEvidenceEvaluatorV2 _evaluator;
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;
    private readonly HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 _lifecycleStore;
    private readonly HybridEdgePosOrderItemCancelLinkedInventoryLifecycleMaterializerV2 _inventoryMaterializer;

    public HybridEdgePosOrderItemCancelAggregateTransitionVerifiedSideEffectFactoryV2(
        HybridEdgePosOrderItemCancelKernelEvidenceEvaluatorV2 evaluator,
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 lifecycleStore,
        HybridEdgePosOrderItemCancelLinkedInventoryLifecycleMaterializerV2 inventoryMaterializer)
    {
        _evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
        _overlayStore = overlayStore ?? throw new ArgumentNullException(nameof(overlayStore));
        _lifecycleStore = lifecycleStore ?? throw new ArgumentNullException(nameof(lifecycleStore));
        _inventoryMaterializer = inventoryMaterializer
            ?? throw new ArgumentNullException(nameof(inventoryMaterializer));
    }

    public async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken)
    {
        // Wraps the four inputs into a context whose remaining positional values are fixed, then
        // takes the path with no connection.
        return await CreateAsync(
            new HybridEdgeCommandJournalV2VerifiedSideEffectContext(
                command,
                exactGenerations,
                offlineLeaseBinding,
                kernelEvidence,
                null,
                null,
                null,
                true,
                null),
            cancellationToken).ConfigureAwait(false);
    }

    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
    {
        return CreateCoreAsync(context, connection: null, transaction: null, cancellationToken);
    }

    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        return CreateCoreAsync(context, connection, transaction, cancellationToken);
    }

    private async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateCoreAsync(
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Connection and transaction must be both null or both set, and the transaction must
        // belong to that connection; otherwise evaluation could read outside the journal's
        // transaction.
        if ((connection is null) != (transaction is null) ||
            connection is not null && !ReferenceEquals(transaction!.Connection, connection))
        {
            throw new InvalidDataException("The item-cancel side-effect transaction is invalid.");
        }

        var command = context.Command;
        var exactGenerations = context.ExactGenerations;
        var offlineLeaseBinding = context.OfflineLeaseBinding;
        var kernelEvidence = context.KernelEvidence;
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        ArgumentNullException.ThrowIfNull(kernelEvidence);
        cancellationToken.ThrowIfCancellationRequested();
        // Any other command type yields null, so this factory contributes no side effect for it.
        if (!string.Equals(command.CommandType, "order.item-cancelled", StringComparison.Ordinal))
        {
            return null;
        }

        var evaluation = connection is null
            ? await _evaluator.EvaluateExactAsync(
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken).ConfigureAwait(false)
            : await _evaluator.EvaluateExactAsync(
                connection,
                transaction!,
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken).ConfigureAwait(false);
        // Evidence is checked before materializing, so no overlays are built from a kernel result
        // that differs from the one the journal recorded.
        RequireExactEvidence(command, kernelEvidence, evaluation);
        var lifecycleOverlays = connection is null
            ? await _inventoryMaterializer.MaterializeAsync(
                command,
                offlineLeaseBinding,
                exactGenerations.Require("pos-bootstrap-v1"),
                exactGenerations.Require("pos-inventory-order-lifecycle-catalog-v2"),
                evaluation,
                cancellationToken)
                .ConfigureAwait(false)
            : await _inventoryMaterializer.MaterializeAsync(
                connection,
                transaction!,
                command,
                offlineLeaseBinding,
                exactGenerations.Require("pos-bootstrap-v1"),
                exactGenerations.Require("pos-inventory-order-lifecycle-catalog-v2"),
                evaluation,
                cancellationToken)
                .ConfigureAwait(false);
        var transition = HybridEdgePosOrderItemCancelAggregateTransitionV2.FromKernelResult(
            command.OperationId,
            command.ComputeCanonicalSha256(),
            command.CreatedAtUtc,
            evaluation.KernelResult);
        // Capacity is one aggregate write plus one write per lifecycle overlay.
        var writes = new List<HybridEdgeAggregateOverlayWriteV2>(
            capacity: 1 + lifecycleOverlays.Length);
        AddWrite(
            writes,
            command,
            command.AggregateType,
            command.AggregateId,
            transition.PreviousAggregateVersion,
            transition.ResultingAggregateVersion,
            "pos-order-item-cancel-aggregate-transition-v2",
            transition.GetCanonicalJsonUtf8(),
            transition.KernelResultSha256);
        // Each lifecycle overlay becomes a write keyed by its order item id, with the transition's
        // kernel result hash as parent so every write ties back to the same transition.
        foreach (var lifecycle in lifecycleOverlays)
        {
            AddWrite(
                writes,
                command,
                "order-item-inventory",
                lifecycle.OrderItemStableSyncId,
                lifecycle.PreviousLifecycleVersion,
                lifecycle.ResultingLifecycleVersion,
                "pos-inventory-order-lifecycle-v2",
                lifecycle.GetCanonicalJsonUtf8(),
                transition.KernelResultSha256);
        }

        var aggregateWrites = _overlayStore.CreateCompositeTransactionalSideEffect(writes);
        // When lifecycle overlays exist, the lifecycle store's linked effect is applied before the
        // aggregate writes; with none, only the aggregate writes remain.
        var overlayWrites = !lifecycleOverlays.IsEmpty
            ? (IHybridEdgeCommandJournalV2TransactionalSideEffect)new CompositeSideEffect(
                _lifecycleStore.CreateLinkedTransactionalSideEffect(command, lifecycleOverlays),
                aggregateWrites)
            : aggregateWrites;
        // The print step is skipped only for an existing context with no print authority;
        // otherwise CreatePrintSideEffect runs and may still return null.
        var printSideEffect = context.IsExisting && context.PrintAuthority is null
            ? null
            : CreatePrintSideEffect(
                command,
                evaluation.KernelResult,
                context.PrintAuthority,
                context.FullOfflineShiftPrintAuthority);
        return printSideEffect is null
            ? overlayWrites
            : new CompositeSideEffect(overlayWrites, printSideEffect);
    }

    private static void AddWrite(
        ICollection<HybridEdgeAggregateOverlayWriteV2> writes,
        HybridEdgeTypedPosCommandV2 command,
        string aggregateType,
        string aggregateId,
        long previousVersion,
        long resultingVersion,
        string projectionKind,
        byte[] payload,
        string parentResultSha256)
    {
        // The payload buffer is zeroed in the finally block whether or not the add succeeds, so
        // callers must not reuse the array they passed in.
        try
        {
            writes.Add(new HybridEdgeAggregateOverlayWriteV2(
                command.OperationId,
                command.BusinessId,
                command.NodeId,
                aggregateType,
                aggregateId,
                command.CommandType,
                previousVersion,
                resultingVersion,
                command.ComputeCanonicalSha256(),
                parentResultSha256,
                projectionKind,
                payload));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    private static IHybridEdgeCommandJournalV2TransactionalSideEffect? CreatePrintSideEffect(
        HybridEdgeTypedPosCommandV2 command,
        PosOrderItemCancelResult result,
        HybridEdgeOperationBoundPrintAuthoritySnapshotV1? printAuthority,
        HybridEdgeVerifiedFullOfflineShiftPrintAuthorityV1? fullOfflineShiftPrintAuthority)
    {
        // With no resulting order there is nothing to describe on a ticket, so no print effect is
        // made.
        var resultingOrder = result.ResultingOrder;
        if (resultingOrder is null)
        {
            return null;
        }

        // Cancelled lines whose item is still waiting under PosHeldLineRule are left out of the
        // printable set.
        var waitingIds = resultingOrder.Items
            .Where(PosHeldLineRule.IsWaiting)
            .Select(item => item.OrderItemStableSyncId)
            .ToHashSet(StringComparer.Ordinal);
        // A default or empty array is passed through untouched, because enumerating a default
        // ImmutableArray throws.
        var activeCancelledLines = result.CancelledLines.IsDefaultOrEmpty
            ? result.CancelledLines
            : [.. result.CancelledLines.Where(line => !waitingIds.Contains(line.OrderItemStableSyncId))];
        // Without a print authority, a kitchen-ticket not-prepared notice stands in whenever there
        // are kernel intents or printable cancelled lines.
        if (printAuthority is null)
        {
            return !result.KitchenCancellationIntents.IsDefaultOrEmpty ||
                !activeCancelledLines.IsDefaultOrEmpty
                ? HybridEdgePrintNotPreparedNoticeSideEffectV1.KitchenTicket
                : null;
        }

        // Kernel kitchen-cancellation intents win when present. Only when there are none are the
        // filtered cancelled lines used, and only if the policy has both PrinterModuleEnabled and
        // PrintVoidedItems. Example: no intents, two cancelled lines, one of them waiting, both
        // flags true, gives one tuple.
        var effects = result.KitchenCancellationIntents.IsDefaultOrEmpty
            ? printAuthority.Policy is { PrinterModuleEnabled: true, PrintVoidedItems: true }
                && !activeCancelledLines.IsDefaultOrEmpty
                ? activeCancelledLines
                    .Select(line => (
                        line.OrderItemStableSyncId,
                        line.CancelledQuantity,
                        line.Reason))
                    .ToArray()
                : []
            : result.KitchenCancellationIntents
                .Select(intent => (
                    intent.OrderItemStableSyncId,
                    intent.CancelledQuantity,
                    intent.Reason))
                .ToArray();
        if (effects.Length == 0)
        {
            return null;
        }

        // Item ids must be unique here, since ToDictionary throws on a duplicate key.
        var itemsById = resultingOrder.Items.ToDictionary(
            item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        // Grouping keeps the first line's notes per item, so repeated cancelled lines for one item
        // do not throw.
        var notesById = (result.CancelledLines.IsDefault ? [] : result.CancelledLines)
            .GroupBy(line => line.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Notes, StringComparer.Ordinal);
        // The short id removes dashes and takes the first eight characters, so "ab12-cd34-ef56"
        // becomes "ab12cd34"; an id with fewer than eight characters left would throw.
        var payload = System.Text.Json.JsonSerializer.Serialize(new
        {
            sectionType = "KITCHEN_CANCELLATION",
            kioskMode = true,
            businessName = "İPTAL",
            printCount = 0,
            orderStableSyncId = resultingOrder.OrderStableSyncId,
            orderShortId = resultingOrder.OrderStableSyncId.Replace("-", "", StringComparison.Ordinal)[..8],
            orderType = resultingOrder.OrderType,
            items = effects.Select(intent =>
            {
                // An id not found in the resulting order leaves item null, so the name falls back
                // to the product id and then to a fixed text, and selected options stay empty.
                itemsById.TryGetValue(intent.OrderItemStableSyncId, out var item);
                var note = notesById.GetValueOrDefault(intent.OrderItemStableSyncId);
                var cancellationReason = intent.Reason;
                // The raw reason is sent as-is, while the note merges it with the line's notes
                // through CancellationNote.
                var cancellationNote = CancellationNote(intent.Reason, note);
                return new
                {
                    name = item?.ProductName ?? item?.ProductStableSyncId ?? "Urun",
                    quantity = intent.CancelledQuantity,
                    cancellationReason,
                    cancellationNote,
                    cancelled = true,
                    orderItemStableSyncId = intent.OrderItemStableSyncId,
                    productStableSyncId = item?.ProductStableSyncId,
                    selectedOptions = item?.SelectedOptions.IsDefault == false
                        ? item.SelectedOptions
                            .Select(option => new Dictionary<string, string>
                            {
                                ["name"] = option.OptionName
                            })
                            .ToArray()
                        : []
                };
            }),
            createdAt = command.CreatedAtUtc
        });
        // A single intent, keyed by the order id, goes to the planner together with the serialized
        // payload.
        var intents = System.Collections.Immutable.ImmutableArray.Create(
            new PosSideEffectIntent(
                "kitchen.order-item-cancelled",
                resultingOrder.OrderStableSyncId));
        var plannedIntents = PosOperationBoundPrintIntentPlannerV1
            .FromKernelSideEffects(
                command.OperationId,
                command.CommandType,
                intents,
                payload);
        // The planner may produce no intents, in which case no print effect is returned.
        return plannedIntents.IsDefaultOrEmpty
            ? null
            : new HybridEdgeOperationBoundPrintIntentSideEffectV1(
                plannedIntents,
                printAuthority,
                fullOfflineShiftPrintAuthority,
                null,
                null);
    }

    /// <summary>
    /// Merges a reason with notes. Blank notes, or notes equal to the trimmed reason ignoring case,
    /// return the untrimmed reason (or empty for null). Examples: (" Void ", "void") gives " Void
    /// ", (null, " no salt ") gives "no salt", ("Void", "Guest left") gives "Void; Guest left".
    /// </summary>
    internal static string CancellationNote(string? reason, string? notes)
    {
        var trimmedReason = reason?.Trim() ?? string.Empty;
        var trimmedNotes = notes?.Trim();
        return string.IsNullOrEmpty(trimmedNotes) ||
               string.Equals(trimmedNotes, trimmedReason, StringComparison.OrdinalIgnoreCase)
            ? reason ?? string.Empty
            : trimmedReason.Length == 0
                ? trimmedNotes
                : $"{trimmedReason}; {trimmedNotes}";
    }

    /// <summary>
    /// Needs an expected version on the command, a kernel previous version equal to it, and a
    /// resulting version exactly one higher. It also needs a matching aggregate id and both
    /// evidence hashes matching the journal's. Every failure throws the same exception. The checked
    /// add throws OverflowException when expected is long.MaxValue.
    /// </summary>
    private static void RequireExactEvidence(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandKernelEvidenceV2 journalEvidence,
        HybridEdgePosOrderItemCancelExactEvaluationV2 evaluation)
    {
        var result = evaluation.KernelResult;
        if (command.ExpectedAggregateVersion is not { } expected ||
            result.PreviousOrderVersion != expected ||
            result.ResultingOrderVersion != checked(expected + 1L) ||
            !string.Equals(command.AggregateId, result.OrderStableSyncId, StringComparison.Ordinal) ||
            !FixedSha(
                journalEvidence.KernelCanonicalInputHash,
                evaluation.KernelEvidence.KernelCanonicalInputHash) ||
            !FixedSha(
                journalEvidence.DeterministicResultHash,
                evaluation.KernelEvidence.DeterministicResultHash))
        {
            throw new InvalidDataException(
                "The exact item-cancel aggregate transition is unavailable.");
        }
    }

    /// <summary>
    /// Both values must be well-formed digests before they are compared. Because IsSha fixes both
    /// lengths at 64, FixedTimeEquals always compares equal-length arrays, and the ASCII copies are
    /// zeroed afterwards.
    /// </summary>
    private static bool FixedSha(string? left, string? right)
    {
        if (!IsSha(left) || !IsSha(right))
        {
            return false;
        }

        var leftBytes = Encoding.ASCII.GetBytes(left!);
        var rightBytes = Encoding.ASCII.GetBytes(right!);
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; an uppercase digest or one with surrounding
    /// whitespace is rejected.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is { Length: 64 } && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Applies the first effect and then the second on the same connection and transaction. If the
    /// first throws, the second never runs. Nesting gives the order lifecycle, aggregate writes,
    /// then print.
    /// </summary>
    private sealed class CompositeSideEffect : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private readonly IHybridEdgeCommandJournalV2TransactionalSideEffect _first;
        private readonly IHybridEdgeCommandJournalV2TransactionalSideEffect _second;

        public CompositeSideEffect(
            IHybridEdgeCommandJournalV2TransactionalSideEffect first,
            IHybridEdgeCommandJournalV2TransactionalSideEffect second)
        {
            _first = first;
            _second = second;
        }

        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            await _first.ApplyAsync(connection, transaction, context, cancellationToken)
                .ConfigureAwait(false);
            await _second.ApplyAsync(connection, transaction, context, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
