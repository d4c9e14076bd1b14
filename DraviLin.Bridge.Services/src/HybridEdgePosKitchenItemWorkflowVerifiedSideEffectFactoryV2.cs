/*
 * Turns a verified "kitchen.item-workflow" journal command into a transactional side effect that
 * writes aggregate overlays. Both CreateAsync overloads lead into CreateCoreAsync. Without a
 * connection it re-evaluates the command through EvaluateExactAsync; inside a transaction it takes
 * the already validated evaluation. It then requires an accepted kernel result whose hashes match
 * the journal evidence, and it skips unchanged results. One write is built for the kitchen
 * aggregate and one for each linked inventory lifecycle overlay. When linked overlays exist, the
 * lifecycle side effect is applied before the aggregate writes.
 */
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Creates the kitchen item-workflow aggregate overlay and, when inventory overlays are linked,
/// lifecycle side effects for a verified item-workflow command.
/// </summary>
internal sealed class HybridEdgePosKitchenItemWorkflowVerifiedSideEffectFactoryV2 :
    IHybridEdgeCommandJournalV2VerifiedSideEffectFactory,
    IHybridEdgeCommandJournalV2TransactionalVerifiedSideEffectFactory
{
    private HybridEdgePosKitchenItemWorkflowKernelEvidenceEvaluatorV2 _evaluator;
    private HybridEdgeAggregateOverlayStoreV2 _overlayStore;
    private HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 _lifecycleStore;

    public HybridEdgePosKitchenItemWorkflowVerifiedSideEffectFactoryV2(
        HybridEdgePosKitchenItemWorkflowKernelEvidenceEvaluatorV2 evaluator,
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 lifecycleStore)
    {
        _evaluator = evaluator;
        _overlayStore = overlayStore;
        _lifecycleStore = lifecycleStore;
    }

    /// <summary>
    /// Non-transactional entry point: passing null for both connection and transaction makes
    /// CreateCoreAsync evaluate the command afresh with EvaluateExactAsync.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken)
    {
        return CreateCoreAsync(
            null,
            null,
            command,
            exactGenerations,
            offlineLeaseBinding,
            kernelEvidence,
            cancellationToken);
    }

    /// <summary>
    /// Transactional entry point: the argument checks throw ArgumentNullException before any
    /// evaluation, and the context's fields are unpacked into CreateCoreAsync.
    /// </summary>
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
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken)
    {
        // Connection and transaction must both be null or both be set, and a supplied transaction
        // must belong to that exact connection; any other combination throws instead of
        // proceeding.
        if ((connection == null) != (transaction == null) ||
            (connection != null && transaction!.Connection != connection))
        {
            throw new InvalidDataException(
                "The kitchen item-workflow side-effect transaction is invalid.");
        }
        // Other command types yield null, meaning no side effect from this factory; the ordinal
        // comparison makes the type name case-sensitive.
        if (!string.Equals(command.CommandType, "kitchen.item-workflow", StringComparison.Ordinal))
        {
            return null;
        }
        // Inside a transaction the evaluator is read with the same connection and transaction, so
        // the evaluation comes from the caller's transactional view.
        HybridEdgePosKitchenItemWorkflowExactEvaluationV2 exact = connection == null
            ? await _evaluator.EvaluateExactAsync(
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken).ConfigureAwait(false)
            : await _evaluator.TakeValidatedSideEffectEvaluationAsync(
                connection,
                transaction!,
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken).ConfigureAwait(false);
        // A rejected result or any hash mismatch throws rather than returning null, so an
        // inconsistent journal entry never silently produces no effect.
        if (exact.KernelResult.Disposition !=
                DraviLin.PosKernel.PosKitchenItemWorkflowDisposition.Accepted ||
            !FixedSha(kernelEvidence.KernelCanonicalInputHash, exact.Evidence.KernelCanonicalInputHash) ||
            !FixedSha(kernelEvidence.DeterministicResultHash, exact.Evidence.DeterministicResultHash))
        {
            throw new InvalidDataException(
                "The kitchen item-workflow overlay evidence does not match the journal.");
        }
        // An accepted but unchanged result needs no overlay, so no writes are made.
        if (HybridEdgePosKitchenItemWorkflowKernelEvidenceEvaluatorV2.IsUnchanged(exact))
        {
            return null;
        }
        HybridEdgePosKitchenItemWorkflowOverlayV2 overlay =
            HybridEdgePosKitchenItemWorkflowOverlayV2.Create(command, exact);
        // Capacity is one aggregate write plus one per linked overlay; with two linked overlays
        // the list holds three writes.
        var writes = new List<HybridEdgeAggregateOverlayWriteV2>(
            1 + exact.LinkedInventoryOverlays.Length);
        // The kitchen aggregate write is keyed by the command's own aggregate type and id and
        // takes its versions from the built overlay.
        AddWrite(
            writes,
            command,
            overlay.PreviousVersion,
            overlay.ResultingVersion,
            command.AggregateType,
            command.AggregateId,
            "pos-kitchen-item-workflow-v1",
            overlay.GetCanonicalJsonUtf8(),
            exact.Evidence.DeterministicResultHash);
        // Each linked lifecycle overlay is keyed by its order-item sync id and carries the same
        // parent result hash as the aggregate write.
        foreach (HybridEdgePosInventoryOrderLifecycleOverlayV2 lifecycle in exact.LinkedInventoryOverlays)
        {
            AddWrite(
                writes,
                command,
                lifecycle.PreviousLifecycleVersion,
                lifecycle.ResultingLifecycleVersion,
                "order-item-inventory",
                lifecycle.OrderItemStableSyncId,
                "pos-inventory-order-lifecycle-v2",
                lifecycle.GetCanonicalJsonUtf8(),
                exact.Evidence.DeterministicResultHash);
        }
        IHybridEdgeCommandJournalV2TransactionalSideEffect aggregateEffect =
            _overlayStore.CreateCompositeTransactionalSideEffect(writes);
        // With no linked inventory overlays the store's composite effect is enough, so no
        // lifecycle wrapper is created.
        if (exact.LinkedInventoryOverlays.IsEmpty)
        {
            return aggregateEffect;
        }
        return new CompositeSideEffect(
            _lifecycleStore.CreateLinkedTransactionalSideEffect(
                command,
                exact.LinkedInventoryOverlays),
            aggregateEffect);
    }

    /// <summary>
    /// Runs a lifecycle side effect and an aggregate-overlay side effect in sequence on one
    /// connection and transaction.
    /// </summary>
    private sealed class CompositeSideEffect : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private IHybridEdgeCommandJournalV2TransactionalSideEffect _lifecycle;
        private IHybridEdgeCommandJournalV2TransactionalSideEffect _aggregates;

        public CompositeSideEffect(
            IHybridEdgeCommandJournalV2TransactionalSideEffect lifecycle,
            IHybridEdgeCommandJournalV2TransactionalSideEffect aggregates)
        {
            _lifecycle = lifecycle;
            _aggregates = aggregates;
        }

        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            // Lifecycle rows are written first; if that call throws, the aggregate writes are not
            // attempted.
            await _lifecycle.ApplyAsync(connection, transaction, context, cancellationToken)
                .ConfigureAwait(false);
            await _aggregates.ApplyAsync(connection, transaction, context, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds one overlay write record stamped with the command's identity fields and canonical
    /// hash, then zeroes the payload array.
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
        // The finally block zeroes the payload even when constructing or adding the write throws,
        // and the caller's array is cleared too.
        try
        {
            // ComputeCanonicalSha256 is called once for each write rather than once per command.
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

    /// <summary>
    /// Compares two hash strings that must each be exactly 64 characters; null or wrong-length
    /// input returns false instead of throwing.
    /// </summary>
    private static bool FixedSha(string left, string right)
    {
        if (left == null || left.Length != 64 || right == null || right.Length != 64)
        {
            return false;
        }
        // The strings are turned into byte arrays so that FixedTimeEquals can compare them in time
        // that does not depend on where they first differ.
        byte[] leftBytes = Encoding.ASCII.GetBytes(left);
        byte[] rightBytes = Encoding.ASCII.GetBytes(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            // Both temporary byte copies are cleared whether the comparison returns or throws.
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }
}
