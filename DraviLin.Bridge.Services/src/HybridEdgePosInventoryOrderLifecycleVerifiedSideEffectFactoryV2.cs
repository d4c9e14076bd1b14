/*
 * Rebuilds the transactional overlay writes for a journaled "inventory.order-stock-lifecycle"
 * command. It reruns the lifecycle evaluation against the exact generations and lease binding it
 * is given. Then it checks that the recomputed input and result hashes match the kernel evidence
 * the journal supplied and that the kernel accepted the command. Only when the lifecycle version
 * actually moves does it return two side effects, a typed lifecycle overlay and a generic
 * aggregate overlay built from the same canonical JSON. A composite applies the two in order on
 * the caller's connection and transaction. Other command types, duplicates and unchanged versions
 * yield null, meaning no side effect.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.Inventory;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Verifies lifecycle evidence beneath the durable append gate and atomically
/// joins its source-neutral aggregate overlay to the same journal transaction.
/// </summary>
internal sealed class HybridEdgePosInventoryOrderLifecycleVerifiedSideEffectFactoryV2
    : IHybridEdgeCommandJournalV2VerifiedSideEffectFactory
{
    /// <summary>
    /// Produces the kernel result, catalog data and evidence hashes that CreateAsync compares
    /// against the journal's evidence.
    /// </summary>
    private readonly HybridEdgePosInventoryOrderLifecycleKernelEvidenceEvaluatorV2 evaluator;
    private readonly HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 lifecycleStore;
    private readonly HybridEdgeAggregateOverlayStoreV2 aggregateStore;

    public HybridEdgePosInventoryOrderLifecycleVerifiedSideEffectFactoryV2(
        HybridEdgePosInventoryOrderLifecycleKernelEvidenceEvaluatorV2 evaluator,
        HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 lifecycleStore,
        HybridEdgeAggregateOverlayStoreV2 aggregateStore)
    {
        this.evaluator = evaluator;
        this.lifecycleStore = lifecycleStore;
        this.aggregateStore = aggregateStore;
    }

    public async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?>
        CreateAsync(
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
            HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
            HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
            CancellationToken cancellationToken)
    {
        // Null means this factory contributes nothing for the command; only this one command type
        // is handled here.
        if (command.CommandType != "inventory.order-stock-lifecycle")
        {
            return null;
        }

        // The evaluation uses the generations and lease binding passed in rather than fresher
        // state, so its hashes can be compared with the evidence recorded for this exact append.
        HybridEdgePosInventoryOrderLifecycleExactEvaluationV2 exact =
            await evaluator.EvaluateExactAsync(
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken).ConfigureAwait(false);
        PosInventoryOrderLifecycleResultV2 kernel = exact.KernelResult;

        // A hash mismatch or a non-Accepted disposition throws instead of returning null, so bad
        // evidence is never treated the same as "no side effect".
        if (!FixedSha(
                kernelEvidence.KernelCanonicalInputHash,
                exact.Evidence.KernelCanonicalInputHash) ||
            !FixedSha(
                kernelEvidence.DeterministicResultHash,
                exact.Evidence.DeterministicResultHash) ||
            kernel.Disposition !=
                PosInventoryOrderLifecycleDispositionV2.Accepted)
        {
            throw new InvalidDataException(
                "Inventory lifecycle side-effect evidence is invalid.");
        }

        // A duplicate, or a result whose version does not move (for example 4 to 4), changes no
        // state, so no overlay rows are written.
        if (kernel.IsDuplicate ||
            kernel.ResultingLifecycleVersion == kernel.PreviousLifecycleVersion)
        {
            return null;
        }

        HybridEdgePosInventoryOrderLifecycleOverlayV2 typedOverlay =
            HybridEdgePosInventoryOrderLifecycleOverlayV2.Create(
                command,
                kernel,
                exact.Catalog,
                exact.CatalogAvailability);
        // These canonical bytes feed only the aggregate write and are cleared when the method
        // exits, including when creating either side effect throws.
        byte[] canonicalOverlay = typedOverlay.GetCanonicalJsonUtf8();
        try
        {
            IHybridEdgeCommandJournalV2TransactionalSideEffect typed =
                lifecycleStore.CreateTransactionalSideEffect(typedOverlay);
            // The aggregate row takes its identity fields from the command, the version step and
            // kernel result hash from the typed overlay, the command's own canonical SHA-256, and
            // a fixed overlay kind label.
            IHybridEdgeCommandJournalV2TransactionalSideEffect aggregate =
                aggregateStore.CreateTransactionalSideEffect(
                    new HybridEdgeAggregateOverlayWriteV2(
                        command.OperationId,
                        command.BusinessId,
                        command.NodeId,
                        command.AggregateType,
                        command.AggregateId,
                        command.CommandType,
                        typedOverlay.PreviousLifecycleVersion,
                        typedOverlay.ResultingLifecycleVersion,
                        command.ComputeCanonicalSha256(),
                        typedOverlay.KernelResultSha256,
                        "pos-inventory-order-lifecycle-v2",
                        canonicalOverlay));
            // The typed overlay is applied first and the aggregate overlay second.
            return new CompositeSideEffect(typed, aggregate);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalOverlay);
        }
    }

    /// <summary>
    /// Both values must be non-null and exactly 64 characters long, the length of a hex SHA-256,
    /// before any comparison happens; for example, a 63-character value returns false at once. The
    /// ASCII bytes are then compared in fixed time, and the comparison is case-sensitive.
    /// </summary>
    private static bool FixedSha(string? left, string? right)
    {
        if (left == null || left.Length != 64 || right == null ||
            right.Length != 64)
        {
            return false;
        }

        byte[] leftBytes = Encoding.ASCII.GetBytes(left);
        byte[] rightBytes = Encoding.ASCII.GetBytes(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                leftBytes,
                rightBytes);
        }
        finally
        {
            // Both byte buffers are cleared whether the comparison returns or throws.
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Runs two side effects on the same connection and transaction, one after the other. If the
    /// first throws, the second never runs, and commit or rollback stays with whoever owns the
    /// transaction.
    /// </summary>
    private sealed class CompositeSideEffect :
        IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private readonly IHybridEdgeCommandJournalV2TransactionalSideEffect first;
        private readonly IHybridEdgeCommandJournalV2TransactionalSideEffect second;

        public CompositeSideEffect(
            IHybridEdgeCommandJournalV2TransactionalSideEffect first,
            IHybridEdgeCommandJournalV2TransactionalSideEffect second)
        {
            this.first = first;
            this.second = second;
        }

        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            await first.ApplyAsync(
                connection,
                transaction,
                context,
                cancellationToken).ConfigureAwait(false);
            await second.ApplyAsync(
                connection,
                transaction,
                context,
                cancellationToken).ConfigureAwait(false);
        }
    }
}
