/*
 * Turns a verified order-create, item-add or item-quantity command into one transactional side
 * effect that writes an order snapshot overlay plus per-item inventory lifecycle overlays. All
 * CreateAsync overloads funnel into CreateCoreAsync, which checks the connection and transaction
 * pair and then dispatches on the command type. Each branch re-runs its kernel evaluator and
 * requires the fresh evidence hashes to equal the ones in the context. It then asks the
 * materializer for lifecycle overlays and passes everything to CreateComposite. CreateComposite
 * builds the overlay writes and, when lifecycle overlays exist, chains the lifecycle store's
 * linked side effect before the overlay store's side effect so both apply on the same connection
 * and transaction.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The only production factory for exact item add/quantity side effects.
/// It accepts already parsed service-owned evidence and fixed store objects;
/// it never trusts command payload identity, store authority, defaults, or
/// caller-supplied settings.
/// </summary>
internal sealed class HybridEdgePosOrderItemInventoryLifecycleVerifiedSideEffectFactoryV2 :
    IHybridEdgeCommandJournalV2VerifiedSideEffectFactory,
    IHybridEdgeCommandJournalV2TransactionalVerifiedSideEffectFactory
{
    private readonly HybridEdgePosOrderCreateKernelEvidenceEvaluatorV2 orderCreateEvaluator;
    private readonly HybridEdgePosOrderItemAddKernelEvidenceEvaluatorV2 addEvaluator;
    private readonly HybridEdgePosOrderItemQuantityKernelEvidenceEvaluatorV2 quantityEvaluator;
    /// <summary>
    /// overlayStore receives the snapshot write and every lifecycle write, while lifecycleStore is
    /// only asked for a linked side effect when at least one lifecycle overlay exists.
    /// </summary>
    private readonly HybridEdgeAggregateOverlayStoreV2 overlayStore;
    private readonly HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 lifecycleStore;
    private readonly HybridEdgePosOrderItemMutationLinkedInventoryLifecycleMaterializerV2
        inventoryMaterializer;

    public HybridEdgePosOrderItemInventoryLifecycleVerifiedSideEffectFactoryV2(
        HybridEdgePosOrderCreateKernelEvidenceEvaluatorV2 orderCreateEvaluator,
        HybridEdgePosOrderItemAddKernelEvidenceEvaluatorV2 addEvaluator,
        HybridEdgePosOrderItemQuantityKernelEvidenceEvaluatorV2 quantityEvaluator,
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 lifecycleStore,
        HybridEdgePosOrderItemMutationLinkedInventoryLifecycleMaterializerV2 inventoryMaterializer)
    {
        this.orderCreateEvaluator = orderCreateEvaluator;
        this.addEvaluator = addEvaluator;
        this.quantityEvaluator = quantityEvaluator;
        this.overlayStore = overlayStore;
        this.lifecycleStore = lifecycleStore;
        this.inventoryMaterializer = inventoryMaterializer;
    }

    /// <summary>
    /// Wraps the four inputs in a context with null for the other optional members and true for the
    /// flag, then takes the path without a connection.
    /// </summary>
    public async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect> CreateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken)
    {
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

    /// <summary>
    /// Passes no connection, so the add and quantity evaluators use their own overload and the
    /// materializer receives null for both connection and transaction.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect> CreateAsync(
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
    {
        return CreateCoreAsync(null, null, context, cancellationToken);
    }

    /// <summary>
    /// Forwards the caller's connection and transaction to the add and quantity evaluators and to
    /// the materializer, so evaluation and materialization run against that transaction.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect> CreateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
    {
        return CreateCoreAsync(connection, transaction, context, cancellationToken);
    }

    private async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect> CreateCoreAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
    {
        // The context is checked before any evaluator runs, and a cancelled token stops work
        // before any evidence is computed.
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();
        // Connection and transaction must be both null or both set, and a supplied transaction
        // must belong to that exact connection instance; for example, a connection with a null
        // transaction, or a transaction opened on another connection, throws Invalid.
        if ((connection is null) != (transaction is null) ||
            (connection is not null && !ReferenceEquals(transaction!.Connection, connection)))
        {
            throw Invalid();
        }
        // Matches the command type by exact string, and any other type yields null rather than an
        // exception, so callers must handle a missing side effect.
        return context.Command.CommandType switch
        {
            "order.created" => await CreateOrderAsync(connection, transaction, context, cancellationToken)
                .ConfigureAwait(false),
            "order.item-added" => await CreateAddAsync(connection, transaction, context, cancellationToken)
                .ConfigureAwait(false),
            "order.item-quantity-updated" => await CreateQuantityAsync(
                connection,
                transaction,
                context,
                cancellationToken).ConfigureAwait(false),
            _ => null!,
        };
    }

    private async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect> CreateOrderAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
    {
        // Order creation always uses the evaluator overload without a connection, even when one is
        // supplied; only the materializer sees the connection here.
        var evaluation = await orderCreateEvaluator.EvaluateExactAsync(
            context.Command,
            context.ExactGenerations,
            context.OfflineLeaseBinding,
            cancellationToken).ConfigureAwait(false);
        // Stops with Invalid before anything is materialized if the context's evidence differs
        // from the freshly evaluated evidence.
        RequireEvidence(context.KernelEvidence, evaluation.KernelEvidence);
        var lifecycle = await inventoryMaterializer.MaterializeOrderCreateAsync(
            connection,
            transaction,
            context.Command,
            context.ExactGenerations.Require("pos-bootstrap-v1"),
            context.ExactGenerations.Require("pos-inventory-order-lifecycle-catalog-v2"),
            evaluation,
            cancellationToken).ConfigureAwait(false);
        // Order creation uses DeterministicResultHash as the parent hash and passes no campaign
        // repricing; a missing order or hash throws Invalid.
        return CreateComposite(
            context.Command,
            evaluation.KernelResult.ResultingOrder ?? throw Invalid(),
            evaluation.KernelResult.DeterministicResultHash ?? throw Invalid(),
            lifecycle);
    }

    private async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect> CreateAddAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
    {
        // When a connection is present, the transaction is also non-null, because CreateCoreAsync
        // rejects mismatched pairs.
        var evaluation = connection is null
            ? await addEvaluator.EvaluateExactAsync(
                context.Command,
                context.ExactGenerations,
                context.OfflineLeaseBinding,
                cancellationToken).ConfigureAwait(false)
            : await addEvaluator.EvaluateExactAsync(
                connection,
                transaction,
                context.Command,
                context.ExactGenerations,
                context.OfflineLeaseBinding,
                cancellationToken).ConfigureAwait(false);
        RequireEvidence(context.KernelEvidence, evaluation.KernelEvidence);
        var lifecycle = await inventoryMaterializer.MaterializeAddAsync(
            connection,
            transaction,
            context.Command,
            context.ExactGenerations.Require("pos-bootstrap-v1"),
            context.ExactGenerations.Require("pos-inventory-order-lifecycle-catalog-v2"),
            evaluation,
            cancellationToken).ConfigureAwait(false);
        // The add result supplies its parent hash from KernelResultSha256, whereas each command
        // type reads a differently named hash from its own kernel result.
        return CreateComposite(
            context.Command,
            evaluation.KernelResult.ResultingOrder ?? throw Invalid(),
            evaluation.KernelResult.KernelResultSha256 ?? throw Invalid(),
            lifecycle,
            evaluation.KernelResult.CampaignRepricing);
    }

    private async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect> CreateQuantityAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
    {
        var evaluation = connection is null
            ? await quantityEvaluator.EvaluateExactAsync(
                context.Command,
                context.ExactGenerations,
                context.OfflineLeaseBinding,
                cancellationToken).ConfigureAwait(false)
            : await quantityEvaluator.EvaluateExactAsync(
                connection,
                transaction,
                context.Command,
                context.ExactGenerations,
                context.OfflineLeaseBinding,
                cancellationToken).ConfigureAwait(false);
        RequireEvidence(context.KernelEvidence, evaluation.KernelEvidence);
        var lifecycle = await inventoryMaterializer.MaterializeQuantityAsync(
            connection,
            transaction,
            context.Command,
            context.ExactGenerations.Require("pos-bootstrap-v1"),
            context.ExactGenerations.Require("pos-inventory-order-lifecycle-catalog-v2"),
            evaluation,
            cancellationToken).ConfigureAwait(false);
        // The quantity result supplies its parent hash from ResultSha256 and forwards its campaign
        // repricing into the snapshot write.
        return CreateComposite(
            context.Command,
            evaluation.KernelResult.ResultingOrder ?? throw Invalid(),
            evaluation.KernelResult.ResultSha256 ?? throw Invalid(),
            lifecycle,
            evaluation.KernelResult.CampaignRepricing);
    }

    private IHybridEdgeCommandJournalV2TransactionalSideEffect CreateComposite(
        HybridEdgeTypedPosCommandV2 command,
        PosOpenOrderSnapshot resultingOrder,
        string parentResultSha256,
        ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2> lifecycle,
        PosOrderItemQuantityCampaignRepricingResult? campaignRepricing = null)
    {
        // Order creation may produce zero lifecycle overlays, while add and quantity need at least
        // one, and every type is capped at 31. For example, an add with an empty array throws, and
        // a create with an empty array returns the snapshot side effect alone.
        var expectedCount = command.CommandType == "order.created" ? 0 : 1;
        if (lifecycle.IsDefault || lifecycle.Length < expectedCount ||
            lifecycle.Length > 31)
        {
            throw Invalid();
        }

        // Capacity is one snapshot write plus one per overlay, and the snapshot write is always
        // placed first in the list.
        var writes = new List<HybridEdgeAggregateOverlayWriteV2>(lifecycle.Length + 1);
        writes.Add(HybridEdgePosOrderSnapshotOverlayV1.CreateWrite(
            command,
            resultingOrder,
            parentResultSha256,
            campaignRepricing));
        foreach (var overlay in lifecycle)
        {
            // The canonical JSON bytes are wiped in the finally block even if building the write
            // throws.
            var bytes = overlay.GetCanonicalJsonUtf8();
            try
            {
                // Each lifecycle write is keyed by the "order-item-inventory" aggregate and the
                // overlay's stable sync id, with the previous and resulting lifecycle versions,
                // the command's canonical hash and the same parent hash as the snapshot write.
                writes.Add(new HybridEdgeAggregateOverlayWriteV2(
                    command.OperationId,
                    command.BusinessId,
                    command.NodeId,
                    "order-item-inventory",
                    overlay.OrderItemStableSyncId,
                    command.CommandType,
                    overlay.PreviousLifecycleVersion,
                    overlay.ResultingLifecycleVersion,
                    command.ComputeCanonicalSha256(),
                    parentResultSha256,
                    "pos-inventory-order-lifecycle-v2",
                    bytes));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        var order = overlayStore.CreateCompositeTransactionalSideEffect(writes);
        // An empty lifecycle can only reach this point for order.created, because of the count
        // check above.
        if (lifecycle.IsEmpty)
        {
            return order;
        }
        // The linked side effect is passed as the first element of CompositeSideEffect, so it
        // applies before the overlay writes.
        var activeLink = lifecycleStore.CreateLinkedTransactionalSideEffect(command, lifecycle);
        return new CompositeSideEffect(activeLink, order);
    }

    /// <summary>
    /// Both the canonical input hash and the deterministic result hash must be well-formed and
    /// equal; either failure throws the same Invalid exception.
    /// </summary>
    private static void RequireEvidence(
        HybridEdgeCommandKernelEvidenceV2 expected,
        HybridEdgeCommandKernelEvidenceV2 actual)
    {
        if (!FixedSha(expected.KernelCanonicalInputHash, actual.KernelCanonicalInputHash) ||
            !FixedSha(expected.DeterministicResultHash, actual.DeterministicResultHash))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Returns false when either side is malformed, even if both strings are equal. Otherwise it
    /// compares the ASCII bytes in fixed time and wipes both buffers afterwards. Both inputs are 64
    /// characters by then, so the lengths always match.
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
    /// Accepts exactly 64 lowercase hex characters; null, uppercase digits, whitespace or any other
    /// length fail.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is { Length: 64 } && value.All(character => (character is >= '0' and <= '9') ||
                                                          (character is >= 'a' and <= 'f'));

    /// <summary>
    /// Every failure path throws this one message, so the exception does not show which check
    /// failed.
    /// </summary>
    private static InvalidDataException Invalid() =>
        new("The order-item inventory lifecycle side effect is unavailable.");

    /// <summary>
    /// Applies first and then second, in order, on the same connection, transaction and write
    /// context; if first throws, second never runs.
    /// </summary>
    private sealed class CompositeSideEffect : IHybridEdgeCommandJournalV2TransactionalSideEffect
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
            await first.ApplyAsync(connection, transaction, context, cancellationToken)
                .ConfigureAwait(false);
            await second.ApplyAsync(connection, transaction, context, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
