/*
 * Builds the transactional side effect for an "order.item-options-replaced" command and returns
 * null for every other command type. It re-runs the evaluator on the command, inside the caller's
 * SQLite transaction when one is given, and checks the fresh hashes against the kernel evidence it
 * was handed. It then turns the result into one order-snapshot overlay write plus one inventory
 * overlay write per order item. The aggregate-store side effect and the inventory-store side
 * effect are combined into a single returned effect.
 */
using System.Security.Cryptography;
using System.Text;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderItemOptionsDeliveryLockedException : Exception
{
    public HybridEdgePosOrderItemOptionsDeliveryLockedException() : base("The delivery has advanced beyond the item-edit boundary.") { }
}

/// <summary>
/// Both CreateAsync entry points funnel into CreateCoreAsync and differ only in whether a
/// connection and transaction are supplied.
/// </summary>
internal sealed class HybridEdgePosOrderItemOptionsVerifiedSideEffectFactoryV2
    : IHybridEdgeCommandJournalV2VerifiedSideEffectFactory,
        IHybridEdgeCommandJournalV2TransactionalVerifiedSideEffectFactory
{
    private readonly HybridEdgePosOrderItemOptionsKernelEvidenceEvaluatorV2 _evaluator;
    private readonly HybridEdgeAggregateOverlayStoreV2 _aggregateStore;
    private readonly HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 _inventoryStore;

    public HybridEdgePosOrderItemOptionsVerifiedSideEffectFactoryV2(
        HybridEdgePosOrderItemOptionsKernelEvidenceEvaluatorV2 evaluator,
        HybridEdgeAggregateOverlayStoreV2 aggregateStore,
        HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 inventoryStore)
    {
        _evaluator = evaluator;
        _aggregateStore = aggregateStore;
        _inventoryStore = inventoryStore;
    }

    /// <summary>
    /// Passes null connection and transaction, so the evaluator runs its own standalone read rather
    /// than joining a caller's transaction.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken)
        => CreateCoreAsync(connection: null, transaction: null, command, exactGenerations, offlineLeaseBinding, kernelEvidence, cancellationToken);

    /// <summary>
    /// Unpacks the context and forwards the caller's connection and transaction, so evaluation
    /// reads the same state the journal append will commit against.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
        => CreateCoreAsync(connection, transaction, context.Command, context.ExactGenerations, context.OfflineLeaseBinding, context.KernelEvidence, cancellationToken);

    private async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateCoreAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken)
    {
        // The match is an exact ordinal string comparison; null tells the caller this factory
        // produced nothing for the command.
        if (command.CommandType != "order.item-options-replaced")
        {
            return null;
        }

        // The choice of overload depends only on the connection being null; the transaction is
        // passed through as given.
        var evaluation = connection is null
            ? await _evaluator.EvaluateExactAsync(command, exactGenerations, offlineLeaseBinding, cancellationToken).ConfigureAwait(false)
            : await _evaluator.EvaluateExactAsync(
                connection,
                transaction,
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken).ConfigureAwait(false);
        // Throws unless both hash pairs are 64 characters long and equal, the result carries an
        // order and a hash, and there are between 1 and 31 inventory overlays. For example, 32
        // overlays or an empty array both throw.
        if (!Fixed(kernelEvidence.KernelCanonicalInputHash, evaluation.Evidence.KernelCanonicalInputHash) ||
            !Fixed(kernelEvidence.DeterministicResultHash, evaluation.Evidence.DeterministicResultHash) ||
            evaluation.Result.ResultingOrder is null ||
            evaluation.Result.ResultSha256 is null ||
            evaluation.InventoryOverlays.IsDefaultOrEmpty ||
            evaluation.InventoryOverlays.Length > 31)
        {
            throw new InvalidDataException("The verified item-options side effect evidence is invalid.");
        }

        // The snapshot write is always first, and the capacity reserves one slot for it beyond the
        // overlay count.
        var aggregates = new List<HybridEdgeAggregateOverlayWriteV2>(evaluation.InventoryOverlays.Length + 1)
        {
            HybridEdgePosOrderSnapshotOverlayV1.CreateWrite(command, evaluation.Result.ResultingOrder, evaluation.Result.ResultSha256, null)
        };
        foreach (var overlay in evaluation.InventoryOverlays)
        {
            var payload = overlay.GetCanonicalJsonUtf8();
            try
            {
                // Each inventory write is keyed by the kind "order-item-inventory" and the item's
                // stable sync id, and records the move from the previous to the resulting
                // lifecycle version together with the command hash and the result hash.
                aggregates.Add(new HybridEdgeAggregateOverlayWriteV2(
                    command.OperationId,
                    command.BusinessId,
                    command.NodeId,
                    "order-item-inventory",
                    overlay.OrderItemStableSyncId,
                    command.CommandType,
                    overlay.PreviousLifecycleVersion,
                    overlay.ResultingLifecycleVersion,
                    command.ComputeCanonicalSha256(),
                    evaluation.Result.ResultSha256,
                    "pos-inventory-order-lifecycle-v2",
                    payload));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payload);
            }
        }

        // The snapshot writes and the inventory overlays go to different stores; Compose joins the
        // two side effects with the inventory effect passed first.
        var snapshot = _aggregateStore.CreateCompositeTransactionalSideEffect(aggregates);
        var inventory = _inventoryStore.CreateLinkedTransactionalSideEffect(command, evaluation.InventoryOverlays);
        return HybridEdgePosOrderSnapshotOverlayV1.Compose(inventory, snapshot);
    }

    /// <summary>
    /// Returns false without comparing when either value is null or not exactly 64 characters (a
    /// 63-character hash fails here). Otherwise it compares the ASCII bytes in fixed time and
    /// zeroes both byte copies afterwards.
    /// </summary>
    private static bool Fixed(string left, string right)
    {
        if (left is null || left.Length != 64 || right is null || right.Length != 64)
        {
            return false;
        }
        var leftBytes = Encoding.ASCII.GetBytes(left);
        var rightBytes = Encoding.ASCII.GetBytes(right);
        try { return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes); }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }
}
