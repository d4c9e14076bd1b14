/*
 * Builds the staged side effect for "order.menu-amended" commands by having the evaluator
 * recompute the amendment, with or without the caller's SQLite connection and transaction. The
 * recomputed evidence hashes must match the journal's kernel evidence before anything is built.
 * One order-snapshot write plus one write per inventory overlay goes into a composite aggregate
 * side effect. When overlays exist, a linked inventory side effect is composed with it. Any other
 * command type yields null.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Creates the authority-derived menu-amend side effect that V2 local replay stages in the SQLite operational
/// transaction. The side effect binds one exact order aggregate write and the inventory lifecycle
/// aggregate set, within the existing 32-aggregate journal invariant.
/// </summary>
internal sealed class HybridEdgePosOrderMenuAmendVerifiedSideEffectFactoryV2
    : IHybridEdgeCommandJournalV2VerifiedSideEffectFactory,
      IHybridEdgeCommandJournalV2TransactionalVerifiedSideEffectFactory
{
    /// <summary>
    /// Recomputes the order result and the inventory overlays; its evidence hashes are what the
    /// kernel evidence is compared against.
    /// </summary>
    private readonly HybridEdgePosOrderMenuAmendKernelEvidenceEvaluatorV2 evaluator;
    private readonly HybridEdgeAggregateOverlayStoreV2 aggregateStore;
    /// <summary>
    /// Used only when the evaluation produced at least one inventory overlay.
    /// </summary>
    private readonly HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 inventoryStore;

    public HybridEdgePosOrderMenuAmendVerifiedSideEffectFactoryV2(
        HybridEdgePosOrderMenuAmendKernelEvidenceEvaluatorV2 evaluator,
        HybridEdgeAggregateOverlayStoreV2 aggregateStore,
        HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 inventoryStore)
    {
        this.evaluator = evaluator;
        this.aggregateStore = aggregateStore;
        this.inventoryStore = inventoryStore;
    }

    /// <summary>
    /// Non-transactional entry: passes null connection and transaction, which makes CreateCoreAsync
    /// call the evaluator overload that takes no connection.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding? offlineLeaseBinding,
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
    /// Transactional entry: unpacks the context and hands the caller's connection and transaction
    /// to the evaluator's transactional overload.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
    {
        return CreateCoreAsync(
            connection,
            transaction,
            context.Command,
            context.ExactGenerations,
            context.OfflineLeaseBinding,
            context.KernelEvidence,
            cancellationToken);
    }

    private async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateCoreAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding? offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken)
    {
        // Other command types get no side effect from this factory, signalled by null rather than
        // an exception.
        if (command.CommandType != "order.menu-amended")
            return null;

        // Connection presence picks the overload; a non-null connection only arrives through the
        // transactional entry, whose transaction parameter is non-nullable.
        HybridEdgePosOrderMenuAmendExactEvaluationV2 exact = connection is null
            ? await evaluator.EvaluateExactAsync(
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    cancellationToken)
                .ConfigureAwait(false)
            : await evaluator.EvaluateExactAsync(
                    connection,
                    transaction!,
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    cancellationToken)
                .ConfigureAwait(false);

        // Both hash pairs must be 64-character strings that match exactly; a null order, null
        // result hash or default overlay array also fails. The overlay cap keeps the total writes
        // at 32 or fewer: 31 overlays plus the order write is 32, while 32 overlays throw here.
        if (!Fixed(kernelEvidence.KernelCanonicalInputHash, exact.Evidence.KernelCanonicalInputHash) ||
            !Fixed(kernelEvidence.DeterministicResultHash, exact.Evidence.DeterministicResultHash) ||
            exact.Result.ResultingOrder is null ||
            exact.Result.ResultSha256 is null ||
            exact.InventoryOverlays.IsDefault ||
            exact.InventoryOverlays.Length > 31)
        {
            throw new InvalidDataException(
                "The verified menu change side effect evidence is invalid.");
        }

        // Capacity is overlays plus one because the order snapshot write always comes first,
        // followed by one write per overlay in evaluation order.
        var aggregateWrites =
            new List<HybridEdgeAggregateOverlayWriteV2>(exact.InventoryOverlays.Length + 1)
            {
                HybridEdgePosOrderSnapshotOverlayV1.CreateWrite(
                    command,
                    exact.Result.ResultingOrder,
                    exact.Result.ResultSha256)
            };

        foreach (HybridEdgePosInventoryOrderLifecycleOverlayV2 overlay in exact.InventoryOverlays)
        {
            // Each overlay gets its own canonical JSON buffer, which is wiped in the finally block
            // even if building the write throws.
            byte[] payload = overlay.GetCanonicalJsonUtf8();
            try
            {
                // Each inventory write is keyed by the order item's stable sync id and carries the
                // lifecycle version transition from previous to resulting. It records the
                // canonical command hash and the same result hash as the order write.
                aggregateWrites.Add(new HybridEdgeAggregateOverlayWriteV2(
                    command.OperationId,
                    command.BusinessId,
                    command.NodeId,
                    "order-item-inventory",
                    overlay.OrderItemStableSyncId,
                    command.CommandType,
                    overlay.PreviousLifecycleVersion,
                    overlay.ResultingLifecycleVersion,
                    command.ComputeCanonicalSha256(),
                    exact.Result.ResultSha256,
                    "pos-inventory-order-lifecycle-v2",
                    payload));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payload);
            }
        }

        IHybridEdgeCommandJournalV2TransactionalSideEffect aggregateSideEffect =
            aggregateStore.CreateCompositeTransactionalSideEffect(aggregateWrites);
        // With no overlays, only the order write is staged and no inventory side effect is
        // created.
        IHybridEdgeCommandJournalV2TransactionalSideEffect? inventorySideEffect =
            exact.InventoryOverlays.IsEmpty
                ? null
                : inventoryStore.CreateLinkedTransactionalSideEffect(command, exact.InventoryOverlays);

        return HybridEdgePosOrderSnapshotOverlayV1.Compose(
            inventorySideEffect,
            aggregateSideEffect);
    }

    /// <summary>
    /// Returns false unless both values are exactly 64 characters, then compares their ASCII bytes
    /// in fixed time and wipes both buffers afterwards.
    /// </summary>
    private static bool Fixed(string? left, string? right)
    {
        if (left is null || left.Length != 64 || right is null || right.Length != 64)
            return false;

        byte[] leftAscii = Encoding.ASCII.GetBytes(left);
        byte[] rightAscii = Encoding.ASCII.GetBytes(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftAscii, rightAscii);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftAscii);
            CryptographicOperations.ZeroMemory(rightAscii);
        }
    }
}
