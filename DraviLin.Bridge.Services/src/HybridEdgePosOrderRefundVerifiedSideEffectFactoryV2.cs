/*
 * Turns an accepted order refund into one chained transactional side effect. CreateCoreAsync
 * re-evaluates the refund through the evaluator, using the caller's SQLite connection when one is
 * given. It then checks the kernel result against the command's expected version and the journal's
 * evidence hashes. Next it builds one overlay write for the order and one for each linked
 * inventory lifecycle item. It adds payment-value ledger effects and, on the transactional path
 * only, local cash effects. CompositeSideEffect nests these effects so they apply in a fixed order
 * on one shared connection and transaction.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Composes the exact PosKernel refund result into deterministic local overlays and native payment-value records.
/// </summary>
internal sealed class HybridEdgePosOrderRefundVerifiedSideEffectFactoryV2
    : IHybridEdgeCommandJournalV2VerifiedSideEffectFactory,
      IHybridEdgeCommandJournalV2TransactionalVerifiedSideEffectFactory
{
    /// <summary>
    /// Re-runs the refund so its result and evidence can be compared with what the journal recorded
    /// before any effect is built.
    /// </summary>
    private HybridEdgePosOrderRefundKernelEvidenceEvaluatorV2 evaluator;
    private HybridEdgeAggregateOverlayStoreV2 overlayStore;
    private HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 lifecycleStore;
    private HybridEdgePosOrderItemCancelLinkedInventoryLifecycleMaterializerV2 inventoryMaterializer;
    /// <summary>
    /// Used only when both a connection and a transaction are present, so the non-transactional
    /// path never produces a cash effect.
    /// </summary>
    private HybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1 localCashFactory;
    /// <summary>
    /// May return null for a refund, in which case no value-ledger effect joins the chain.
    /// </summary>
    private HybridEdgePosPaymentValueLedgerStoreV1 valueLedgerStore;

    public HybridEdgePosOrderRefundVerifiedSideEffectFactoryV2(
        HybridEdgePosOrderRefundKernelEvidenceEvaluatorV2 evaluator,
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 lifecycleStore,
        HybridEdgePosOrderItemCancelLinkedInventoryLifecycleMaterializerV2 inventoryMaterializer,
        HybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1 localCashFactory,
        HybridEdgePosPaymentValueLedgerStoreV1 valueLedgerStore
    )
    {
        this.evaluator = evaluator;
        this.overlayStore = overlayStore;
        this.lifecycleStore = lifecycleStore;
        this.inventoryMaterializer = inventoryMaterializer;
        this.localCashFactory = localCashFactory;
        this.valueLedgerStore = valueLedgerStore;
    }

    /// <summary>
    /// Non-transactional entry. It passes no connection or transaction, sets isExisting to false
    /// and gives no cash shift id, so evaluation and materialization use their connection-free
    /// overloads.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect> CreateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken
    )
    {
        return CreateCoreAsync(
            null,
            null,
            command,
            exactGenerations,
            offlineLeaseBinding,
            kernelEvidence,
            false,
            null,
            cancellationToken
        );
    }

    /// <summary>
    /// Transactional entry. It hands over the caller's connection and transaction so evaluation,
    /// inventory materialization and the cash lookup all read inside the same transaction the
    /// effect will later be applied in.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect> CreateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken
    )
    {
        return CreateCoreAsync(
            connection,
            transaction,
            context.Command,
            context.ExactGenerations,
            context.OfflineLeaseBinding,
            context.KernelEvidence,
            context.IsExisting,
            context.LocalOrderRefundCashShiftId,
            cancellationToken
        );
    }

    private async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateCoreAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        bool isExisting,
        string? cashShiftId,
        CancellationToken cancellationToken
    )
    {
        // Any other command type yields null, so this factory contributes nothing for it.
        if (command.CommandType != "order.refunded") return null;
        HybridEdgePosOrderRefundExactEvaluationV2 evaluation = connection is null
            ? await evaluator.EvaluateExactAsync(command, exactGenerations, offlineLeaseBinding, cancellationToken)
                .ConfigureAwait(false)
            : await evaluator.EvaluateExactAsync(connection, transaction, command, exactGenerations, offlineLeaseBinding, cancellationToken)
                .ConfigureAwait(false);
        PosOrderRefundOperationalResult result = evaluation.Runtime.KernelResult;
        // Example: if ExpectedAggregateVersion is 7, the kernel must report previous version 7 and
        // resulting version 8. The checked addition throws OverflowException instead of wrapping
        // when the expected version is long.MaxValue. A missing expected version, a non-accepted
        // disposition or a mismatch in either hash throws InvalidDataException.
        if (
            !command.ExpectedAggregateVersion.HasValue
            || result.Disposition != PosOrderRefundOperationalDisposition.Accepted
            || result.PreviousOrderVersion != command.ExpectedAggregateVersion.Value
            || result.ResultingOrderVersion
                != checked(command.ExpectedAggregateVersion.Value + 1L)
            || !FixedSha(kernelEvidence.KernelCanonicalInputHash, evaluation.Evidence.KernelCanonicalInputHash)
            || !FixedSha(kernelEvidence.DeterministicResultHash, evaluation.Evidence.DeterministicResultHash)
        ) throw new InvalidDataException("The order-refund overlay evidence does not match the journal.");
        HybridEdgePosOrderRefundOverlayV2 overlay = HybridEdgePosOrderRefundOverlayV2.Create(command, evaluation);
        // Three named generations are read from the exact generation set and passed with the
        // evaluation to obtain the lifecycle overlays of linked order items.
        ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2> linked = connection is null
            ? await inventoryMaterializer.MaterializeRefundAsync(
                command,
                exactGenerations.Require("pos-bootstrap-v1"),
                exactGenerations.Require("pos-floor-v2"),
                exactGenerations.Require("pos-inventory-order-lifecycle-catalog-v2"),
                evaluation,
                cancellationToken
            ).ConfigureAwait(false)
            : await inventoryMaterializer.MaterializeRefundAsync(
                connection,
                transaction!,
                command,
                exactGenerations.Require("pos-bootstrap-v1"),
                exactGenerations.Require("pos-floor-v2"),
                exactGenerations.Require("pos-inventory-order-lifecycle-catalog-v2"),
                evaluation,
                cancellationToken
            ).ConfigureAwait(false);
        // Capacity is sized for one order write plus one write per linked item.
        List<HybridEdgeAggregateOverlayWriteV2> writes = new(1 + linked.Length);
        // The order write uses the command's own aggregate type and id, with the version pair
        // taken from the refund overlay.
        AddWrite(writes, command, command.AggregateType, command.AggregateId, overlay.PreviousVersion,
            overlay.ResultingVersion, "pos-order-refund-v1", overlay.GetCanonicalJsonUtf8(),
            overlay.KernelResultSha256);
        // Each linked item becomes an order-item-inventory write keyed by its stable sync id. It
        // carries the order's kernel result hash rather than a hash of its own.
        foreach (HybridEdgePosInventoryOrderLifecycleOverlayV2 item in linked)
        {
            AddWrite(writes, command, "order-item-inventory",
                item.OrderItemStableSyncId, item.PreviousLifecycleVersion, item.ResultingLifecycleVersion,
                "pos-inventory-order-lifecycle-v2", item.GetCanonicalJsonUtf8(),
                overlay.KernelResultSha256);
        }
        IHybridEdgeCommandJournalV2TransactionalSideEffect aggregates =
            overlayStore.CreateCompositeTransactionalSideEffect(writes);
        // The value-ledger effect wraps the overlay effect as its second step, so overlays apply
        // before ledger records.
        IHybridEdgeCommandJournalV2TransactionalSideEffect? value =
            valueLedgerStore.CreateOrderRefundSideEffect(evaluation);
        if (value is not null)
            aggregates = new CompositeSideEffect(aggregates, value);
        // Cash effects need both the connection and the transaction, and they are appended after
        // the overlay and value-ledger effects.
        if (connection is not null && transaction is not null)
        {
            IHybridEdgeCommandJournalV2TransactionalSideEffect? cash = await localCashFactory.CreateOrderRefundAsync(
                connection, transaction, command, evaluation, isExisting, cashShiftId, cancellationToken)
                .ConfigureAwait(false);
            if (cash is not null)
                aggregates = new CompositeSideEffect(aggregates, cash);
        }
        // With linked items, the lifecycle store effect becomes the outer first step and applies
        // before the overlay, value and cash effects. Without them, the overlay-led chain is
        // returned as is.
        if (linked.IsEmpty) return aggregates;
        return new CompositeSideEffect(
            lifecycleStore.CreateLinkedTransactionalSideEffect(command, linked),
            aggregates
        );
    }

    /// <summary>
    /// Returns false unless both strings are exactly 64 characters long, so a null or wrongly sized
    /// hash never matches. Equal-length inputs are compared in constant time over their ASCII
    /// bytes.
    /// </summary>
    private static bool FixedSha(string? left, string? right)
    {
        if (
            left is null
            || left.Length != 64
            || right is null
            || right.Length != 64
        ) return false;
        byte[] leftBytes = Encoding.ASCII.GetBytes(left);
        byte[] rightBytes = Encoding.ASCII.GetBytes(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            // The temporary byte copies are cleared whether the comparison returns or throws.
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Builds one overlay write from the command's identity fields plus the given aggregate,
    /// version pair, projection kind, payload and result hash.
    /// </summary>
    private static void AddWrite(
        ICollection<HybridEdgeAggregateOverlayWriteV2> writes,
        HybridEdgeTypedPosCommandV2 command,
        string aggregateType,
        string aggregateId,
        long previousVersion,
        long resultingVersion,
        string projectionKind,
        byte[] payload,
        string resultSha256
    )
    {
        try
        {
            // The command's canonical SHA-256 is computed again for each write rather than once
            // per refund.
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
                resultSha256,
                projectionKind,
                payload
            ));
        }
        finally
        {
            // The payload array is zeroed whether or not Add succeeds, so the caller must not read
            // that buffer after this call.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Runs two side effects one after the other on the same connection, transaction and write
    /// context. Nesting instances forms a longer ordered chain, and if the first effect throws, the
    /// second is never applied.
    /// </summary>
    private sealed class CompositeSideEffect : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private IHybridEdgeCommandJournalV2TransactionalSideEffect first;
        private IHybridEdgeCommandJournalV2TransactionalSideEffect second;

        public CompositeSideEffect(
            IHybridEdgeCommandJournalV2TransactionalSideEffect first,
            IHybridEdgeCommandJournalV2TransactionalSideEffect second
        )
        {
            this.first = first;
            this.second = second;
        }

        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken
        )
        {
            await first.ApplyAsync(connection, transaction, context, cancellationToken).ConfigureAwait(false);
            await second.ApplyAsync(connection, transaction, context, cancellationToken).ConfigureAwait(false);
        }
    }
}
