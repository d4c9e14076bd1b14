/*
 * Turns a "delivery.lifecycle" command into a transactional side effect that writes overlays. Both
 * CreateAsync overloads funnel into CreateCoreAsync. Without a connection, the evaluator runs
 * EvaluateExactAsync; with one, it supplies the validated evaluation on that transaction. An
 * accepted result whose evidence hashes match the journal produces one aggregate write for the
 * order plus one per linked inventory overlay. When inventory overlays exist, the lifecycle
 * store's side effect is applied before the aggregate writes.
 */
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

// Residuals derive from exact lifecycle/inventory kernel results, not raw parent
// evidence. Any mismatch aborts with an exception.
internal sealed class HybridEdgePosDeliveryLifecycleVerifiedSideEffectFactoryV2
    : IHybridEdgeCommandJournalV2VerifiedSideEffectFactory,
        IHybridEdgeCommandJournalV2TransactionalVerifiedSideEffectFactory
{
    /// <summary>
    /// Produces the kernel evaluation whose result and evidence drive every write built here.
    /// </summary>
    private readonly HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2 evaluator;
    /// <summary>
    /// Builds the single transactional side effect that applies all collected aggregate overlay
    /// writes.
    /// </summary>
    private readonly HybridEdgeAggregateOverlayStoreV2 overlayStore;
    /// <summary>
    /// Supplies the extra side effect needed only when the evaluation links inventory overlays.
    /// </summary>
    private readonly HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 lifecycleStore;

    public HybridEdgePosDeliveryLifecycleVerifiedSideEffectFactoryV2(
        HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2 evaluator,
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 lifecycleStore)
    {
        this.evaluator = evaluator;
        this.overlayStore = overlayStore;
        this.lifecycleStore = lifecycleStore;
    }

    /// <summary>
    /// Non-transactional entry: passes null connection and transaction, which selects the exact
    /// evaluation path.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding? offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2? kernelEvidence,
        CancellationToken cancellationToken) =>
        CreateCoreAsync(null, null, command, exactGenerations, offlineLeaseBinding, kernelEvidence, cancellationToken);

    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(context);
        return CreateCoreAsync(connection, transaction, context.Command, context.ExactGenerations,
            context.OfflineLeaseBinding, context.KernelEvidence, cancellationToken);
    }

    private async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateCoreAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding? offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2? kernelEvidence,
        CancellationToken cancellationToken)
    {
        // Connection and transaction must both be present or both absent, and a supplied
        // transaction must belong to the supplied connection.
        if ((connection is null) != (transaction is null)
            || (connection is not null && !ReferenceEquals(transaction!.Connection, connection)))
        {
            throw new InvalidDataException("The delivery lifecycle side-effect transaction is invalid.");
        }
        // Other command types yield null, meaning this factory contributes no side effect.
        if (!string.Equals(command.CommandType, "delivery.lifecycle", StringComparison.Ordinal))
        {
            return null;
        }

        var evaluation = connection is null
            ? await evaluator.EvaluateExactAsync(
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken).ConfigureAwait(false)
            : await evaluator.TakeValidatedSideEffectEvaluationAsync(
                connection,
                transaction!,
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken).ConfigureAwait(false);
        // Only an accepted result is written. Its canonical input hash and deterministic result
        // hash must equal the journal's kernel evidence in fixed-time comparison, otherwise the
        // whole side effect aborts.
        if (evaluation.KernelResult.Disposition != DraviLin.PosKernel.PosDeliveryLifecycleDisposition.Accepted
            || !FixedSha(kernelEvidence!.KernelCanonicalInputHash, evaluation.Evidence.KernelCanonicalInputHash)
            || !FixedSha(kernelEvidence.DeterministicResultHash, evaluation.Evidence.DeterministicResultHash))
        {
            throw new InvalidDataException("The delivery lifecycle overlay evidence does not match the journal.");
        }
        // An evaluation the evaluator reports as unchanged needs no overlay writes.
        if (HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2.IsUnchanged(evaluation))
        {
            return null;
        }

        var lifecycleOverlay = HybridEdgePosDeliveryLifecycleOverlayV2.Create(command, evaluation);
        // The capacity is one write for the order aggregate plus one per linked inventory overlay.
        // For example, two inventory overlays give three writes.
        var writes = new List<HybridEdgeAggregateOverlayWriteV2>(1 + evaluation.LinkedInventoryOverlays.Length);
        // The order aggregate write takes its version pair from the validated overlay. The
        // evidence's deterministic result hash is passed as the parent result hash for this write
        // and every inventory write.
        AddWrite(writes, command, lifecycleOverlay.PreviousVersion, lifecycleOverlay.ResultingVersion,
            command.AggregateType, command.AggregateId,
            "pos-delivery-lifecycle-v1",
            lifecycleOverlay.GetCanonicalJsonUtf8(), evaluation.Evidence.DeterministicResultHash);
        foreach (var inventoryOverlay in evaluation.LinkedInventoryOverlays)
        {
            // Each inventory write is keyed by its order item id under the "order-item-inventory"
            // aggregate type, with that overlay's own lifecycle version pair.
            AddWrite(writes, command, inventoryOverlay.PreviousLifecycleVersion,
                inventoryOverlay.ResultingLifecycleVersion, "order-item-inventory",
                inventoryOverlay.OrderItemStableSyncId,
                "pos-inventory-order-lifecycle-v2",
                inventoryOverlay.GetCanonicalJsonUtf8(), evaluation.Evidence.DeterministicResultHash);
        }

        var aggregateSideEffect = overlayStore.CreateCompositeTransactionalSideEffect(writes);
        // With no linked inventory overlays, the aggregate side effect alone is returned.
        // Otherwise it is wrapped with the lifecycle store's side effect.
        return evaluation.LinkedInventoryOverlays.IsEmpty
            ? aggregateSideEffect
            : new CompositeSideEffect(
                lifecycleStore.CreateLinkedTransactionalSideEffect(command, evaluation.LinkedInventoryOverlays),
                aggregateSideEffect);
    }

    /// <summary>
    /// Applies the lifecycle store's side effect first, then the aggregate writes, on the same
    /// connection and transaction. If the first throws, the second never runs.
    /// </summary>
    private sealed class CompositeSideEffect : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private readonly IHybridEdgeCommandJournalV2TransactionalSideEffect lifecycle;
        private readonly IHybridEdgeCommandJournalV2TransactionalSideEffect aggregates;

        public CompositeSideEffect(
            IHybridEdgeCommandJournalV2TransactionalSideEffect lifecycle,
            IHybridEdgeCommandJournalV2TransactionalSideEffect aggregates)
        {
            this.lifecycle = lifecycle;
            this.aggregates = aggregates;
        }

        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            await lifecycle.ApplyAsync(connection, transaction, context, cancellationToken).ConfigureAwait(false);
            await aggregates.ApplyAsync(connection, transaction, context, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds one overlay write from the command's identity fields and its freshly computed
    /// canonical hash. The payload buffer is zeroed in finally, even when construction throws.
    /// </summary>
    private static void AddWrite(
        ICollection<HybridEdgeAggregateOverlayWriteV2> writes,
        HybridEdgeTypedPosCommandV2 command,
        long previousVersion,
        long resultingVersion,
        string aggregateType,
        string aggregateId,
        string projectionKind,
        byte[] payload,
        string parentResultSha256)
    {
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
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    /// <summary>
    /// Both values must be 64 characters, so null or any other length returns false before
    /// comparing. The ASCII byte copies are compared in fixed time, then zeroed.
    /// </summary>
    private static bool FixedSha(string? left, string? right)
    {
        if (left is not { Length: 64 } || right is not { Length: 64 }) return false;
        var leftBytes = System.Text.Encoding.ASCII.GetBytes(left);
        var rightBytes = System.Text.Encoding.ASCII.GetBytes(right);
        try { return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes); }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }
}
