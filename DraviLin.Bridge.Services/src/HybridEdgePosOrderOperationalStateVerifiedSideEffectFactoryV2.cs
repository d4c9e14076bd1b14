/*
 * Builds the transactional side effect that persists a verified change to an order's operational
 * state. Command types outside the order-operational-state set get null. Otherwise the evaluator
 * recomputes the command, inside the caller's SQLite transaction when one is given, and both
 * recomputed evidence hashes must match the supplied kernel evidence. Every accepted command
 * produces an order snapshot overlay write. An item status change can also produce inventory
 * lifecycle records, and then a composite applies the lifecycle store effect first and the overlay
 * writes second.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Implements both the standalone and the transactional factory contracts, and both entry points
/// funnel into one core method.
/// </summary>
internal sealed class HybridEdgePosOrderOperationalStateVerifiedSideEffectFactoryV2
    : IHybridEdgeCommandJournalV2VerifiedSideEffectFactory,
        IHybridEdgeCommandJournalV2TransactionalVerifiedSideEffectFactory {
    private readonly HybridEdgePosOrderOperationalStateKernelEvidenceEvaluatorV2 evaluator;
    private readonly HybridEdgeAggregateOverlayStoreV2 overlayStore;
    private readonly HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 lifecycleStore;
    private readonly HybridEdgePosKitchenLinkedInventoryLifecycleMaterializerV2 inventoryMaterializer;
    public HybridEdgePosOrderOperationalStateVerifiedSideEffectFactoryV2(
        HybridEdgePosOrderOperationalStateKernelEvidenceEvaluatorV2 evaluator,
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 lifecycleStore,
        HybridEdgePosKitchenLinkedInventoryLifecycleMaterializerV2 inventoryMaterializer) {
        this.evaluator = evaluator; this.overlayStore = overlayStore; this.lifecycleStore = lifecycleStore; this.inventoryMaterializer = inventoryMaterializer; }

    /// <summary>
    /// Passes null for the connection and transaction, so the core calls the evaluator and
    /// materializer overloads that take no connection.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(HybridEdgeTypedPosCommandV2 command, HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations, HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding, HybridEdgeCommandKernelEvidenceV2 kernelEvidence, CancellationToken cancellationToken)
        => CreateCoreAsync(null, null, command, exactGenerations, offlineLeaseBinding, kernelEvidence, cancellationToken);

    /// <summary>
    /// Unpacks the context and hands the caller's connection and transaction through, so evaluation
    /// and materialization run on them.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(SqliteConnection connection, SqliteTransaction transaction, HybridEdgeCommandJournalV2VerifiedSideEffectContext context, CancellationToken cancellationToken)
        => CreateCoreAsync(connection, transaction, context.Command, context.ExactGenerations, context.OfflineLeaseBinding, context.KernelEvidence, cancellationToken);

    private async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateCoreAsync(SqliteConnection? connection, SqliteTransaction? transaction, HybridEdgeTypedPosCommandV2 command, HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations, HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding, HybridEdgeCommandKernelEvidenceV2 kernelEvidence, CancellationToken cancellationToken) {
        if (!HybridEdgePosOrderOperationalStateCommandV1.IsCommandType(command.CommandType)) return null;
        // The null-forgiving transaction relies on the transactional entry point being the only
        // caller that supplies a connection, and it always supplies a transaction with it.
        HybridEdgePosOrderOperationalStateExactEvaluationV2 exact = connection is null
            ? await evaluator.EvaluateExactAsync(command, exactGenerations, offlineLeaseBinding, cancellationToken).ConfigureAwait(false)
            : await evaluator.EvaluateExactAsync(connection, transaction!, command, exactGenerations, offlineLeaseBinding, cancellationToken).ConfigureAwait(false);
        // Any mismatch in either hash, or a result lacking the order or its hash, throws instead
        // of returning an effect, so nothing is written from unverified evidence.
        if (!Fixed(kernelEvidence.KernelCanonicalInputHash, exact.Evidence.KernelCanonicalInputHash) || !Fixed(kernelEvidence.DeterministicResultHash, exact.Evidence.DeterministicResultHash) || exact.Result.ResultingOrder is null || exact.Result.ResultSha256 is null)
            throw new InvalidDataException("The verified order-state side-effect evidence is invalid.");
        HybridEdgeAggregateOverlayWriteV2 orderWrite = HybridEdgePosOrderSnapshotOverlayV1.CreateWrite(command, exact.Result.ResultingOrder, exact.Result.ResultSha256, null);
        // Only item status changes involve inventory. Every other accepted command type writes
        // just the order snapshot.
        if (command.CommandType != "order.item-status-changed") return overlayStore.CreateTransactionalSideEffect(orderWrite);
        // Both named generations are taken from the exact generation set and passed to whichever
        // materializer overload matches the connection mode.
        var materialized = connection is null
            ? await inventoryMaterializer.MaterializeOperationalStateAsync(command, exactGenerations.Require("pos-bootstrap-v1"), exactGenerations.Require("pos-inventory-order-lifecycle-catalog-v2"), exact, cancellationToken).ConfigureAwait(false)
            : await inventoryMaterializer.MaterializeOperationalStateAsync(connection, transaction!, command, exactGenerations.Require("pos-bootstrap-v1"), exactGenerations.Require("pos-inventory-order-lifecycle-catalog-v2"), exact, cancellationToken).ConfigureAwait(false);
        // When no inventory lifecycle records are produced, the result is the same single order
        // write as for other command types.
        if (materialized.IsEmpty) return overlayStore.CreateTransactionalSideEffect(orderWrite);
        // Capacity is the record count plus one, because the order write goes first.
        var writes = new List<HybridEdgeAggregateOverlayWriteV2>(materialized.Length + 1) { orderWrite };
        // Each record becomes an "order-item-inventory" write keyed by its order item stable sync
        // id. It carries the previous and resulting lifecycle versions, the command's canonical
        // hash and the result hash. The canonical JSON buffer is zeroed in finally once the write
        // is built.
        writes.AddRange(materialized.Select(value => { byte[] bytes = value.GetCanonicalJsonUtf8(); try { return new HybridEdgeAggregateOverlayWriteV2(command.OperationId, command.BusinessId, command.NodeId, "order-item-inventory", value.OrderItemStableSyncId, command.CommandType, value.PreviousLifecycleVersion, value.ResultingLifecycleVersion, command.ComputeCanonicalSha256(), exact.Result.ResultSha256, "pos-inventory-order-lifecycle-v2", bytes); } finally { CryptographicOperations.ZeroMemory(bytes); } }));
        IHybridEdgeCommandJournalV2TransactionalSideEffect orders = overlayStore.CreateCompositeTransactionalSideEffect(writes);
        // The lifecycle store effect is passed as the first argument, so it is applied before the
        // order and inventory overlay writes.
        return new CompositeSideEffect(lifecycleStore.CreateLinkedTransactionalSideEffect(command, materialized), orders);
    }

    /// <summary>
    /// Returns false unless both strings are exactly 64 characters. A 63-character hash is rejected
    /// before any comparison. Otherwise the ASCII bytes are compared in fixed time, and both
    /// buffers are zeroed afterwards.
    /// </summary>
    private static bool Fixed(string left, string right) {
        if (left is not { Length: 64 } || right is not { Length: 64 }) return false;
        byte[] a = Encoding.ASCII.GetBytes(left), b = Encoding.ASCII.GetBytes(right);
        try { return CryptographicOperations.FixedTimeEquals(a, b); }
        finally { CryptographicOperations.ZeroMemory(a); CryptographicOperations.ZeroMemory(b); }
    }
    private sealed class CompositeSideEffect(IHybridEdgeCommandJournalV2TransactionalSideEffect first, IHybridEdgeCommandJournalV2TransactionalSideEffect second) : IHybridEdgeCommandJournalV2TransactionalSideEffect {
        /// <summary>
        /// Both effects run in sequence on the same connection and transaction, and if the first
        /// throws, the second is never applied.
        /// </summary>
        public async ValueTask ApplyAsync(SqliteConnection connection, SqliteTransaction transaction, HybridEdgeCommandJournalV2TransactionalWriteContext context, CancellationToken cancellationToken) { await first.ApplyAsync(connection, transaction, context, cancellationToken).ConfigureAwait(false); await second.ApplyAsync(connection, transaction, context, cancellationToken).ConfigureAwait(false); }
    }
}
