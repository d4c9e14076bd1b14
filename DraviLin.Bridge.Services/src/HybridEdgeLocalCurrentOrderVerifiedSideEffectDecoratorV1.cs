/*
 * Builds the transactional side effect that the command journal applies for a verified command,
 * taking one of two paths. A "purchase-document.post" command is evaluated again inside the
 * caller's SQLite transaction. Its evidence must equal the verified kernel evidence, and the
 * evaluation then becomes an overlay write. Any other command gets a domain effect from the inner
 * aggregate factory and a local effect from the current-order factory. The two are merged so that
 * both run in one transaction, with the domain effect first. A connection and a transaction must
 * be passed together, and the transaction must belong to that connection.
 */
namespace DraviLin.Bridge.Services;
internal sealed class HybridEdgeLocalCurrentOrderVerifiedSideEffectDecoratorV1
    : IHybridEdgeCommandJournalV2VerifiedSideEffectFactory,
        IHybridEdgeCommandJournalV2TransactionalVerifiedSideEffectFactory
{
    private readonly HybridEdgePosAggregateTransitionSideEffectFactoryV2 _inner;
    private readonly HybridEdgeLocalCurrentOrderVerifiedSideEffectFactoryV1
        _localCurrent;
    private readonly HybridEdgePurchaseDocumentEvaluator _purchaseDocuments;
    private readonly HybridEdgeAggregateOverlayStoreV2 _purchaseOverlays;

    public HybridEdgeLocalCurrentOrderVerifiedSideEffectDecoratorV1(
        HybridEdgePosAggregateTransitionSideEffectFactoryV2 inner,
        HybridEdgeLocalCurrentOrderVerifiedSideEffectFactoryV1 localCurrent,
        HybridEdgePurchaseDocumentEvaluator purchaseDocuments,
        HybridEdgeAggregateOverlayStoreV2 purchaseOverlays)
    {
        _purchaseDocuments = purchaseDocuments;
        _purchaseOverlays = purchaseOverlays;
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _localCurrent = localCurrent
            ?? throw new ArgumentNullException(nameof(localCurrent));
    }

    /// <summary>
    /// Wraps the arguments in a context with no print or register authorities, IsExisting false and
    /// no refund shift, then takes the path without a connection. A purchase post that reaches it
    /// is therefore rejected by the transaction requirement.
    /// </summary>
    public async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?>
        CreateAsync(
            Edge.Contracts.Transport.HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
            HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
            Edge.Contracts.Transport.HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
            CancellationToken cancellationToken)
        => await CreateAsync(new HybridEdgeCommandJournalV2VerifiedSideEffectContext(
                command, exactGenerations, offlineLeaseBinding, kernelEvidence,
                    PrintAuthority: null!,
                    FullOfflineShiftPrintAuthority: null!,
                    RegisterOpenAuthority: null!,
                    IsExisting: false,
                    LocalOrderRefundCashShiftId: null),
                    cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Without a connection, the inner factory is called through its connectionless overload.
    /// Purchase posting throws here unless the context is marked existing.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
        => CreateCoreAsync(null, null, context, cancellationToken);

    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        Microsoft.Data.Sqlite.SqliteConnection? connection,
        Microsoft.Data.Sqlite.SqliteTransaction? transaction,
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
        => CreateCoreAsync(connection, transaction, context, cancellationToken);

    private async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?>
        CreateCoreAsync(
            Microsoft.Data.Sqlite.SqliteConnection? connection,
            Microsoft.Data.Sqlite.SqliteTransaction? transaction,
            HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Rejects a connection without a transaction, a transaction without a connection, and a
        // transaction opened on a different connection. For example, connection A with a
        // transaction from connection B fails before any evaluation.
        if ((connection is null) != (transaction is null)
            || (connection is not null && !ReferenceEquals(transaction!.Connection, connection)))
            throw new InvalidDataException(
                "The local current-order decorator transaction is invalid.");
        if (context.Command.CommandType == "purchase-document.post")
        {
            // An existing command yields no purchase side effect, and this check runs before the
            // transaction requirement.
            if (context.IsExisting) return null;
            if (connection == null || transaction == null)
                throw new InvalidDataException(
                    "Purchase posting requires the journal transaction.");
            // The evaluation reads through the journal's own connection and transaction, so it
            // sees the same uncommitted state the write will land in.
            HybridEdgePurchaseDocumentEvaluation evaluation =
                await _purchaseDocuments.EvaluateAsync(connection, transaction,
                context.Command, context.ExactGenerations,
                context.OfflineLeaseBinding, cancellationToken);
            // Any difference between the freshly computed evidence and the evidence the journal
            // verified aborts the post, so the overlay is built only from matching evidence.
            if (evaluation.Evidence != context.KernelEvidence)
                throw new InvalidDataException(
                    "Purchase posting evidence changed.");
            HybridEdgePurchaseDocumentPostingOverlayV1 overlay =
                HybridEdgePurchaseDocumentPostingOverlayV1.Create(context.Command,
                    evaluation.Preview, evaluation.Balances);
            // The overlay write is targeted at the command's node, and the store wraps it as the
            // single side effect for this command.
            return _purchaseOverlays.CreateTransactionalSideEffect(
                overlay.CreateWrite(context.Command.NodeId));
        }
        IHybridEdgeCommandJournalV2TransactionalSideEffect? domain;
        // The pairing check above guarantees transaction is non-null whenever connection is set.
        if (connection == null)
            domain = await _inner.CreateAsync(context, cancellationToken)
                .ConfigureAwait(false);
        else
            domain = await _inner.CreateAsync(connection, transaction!,
                context, cancellationToken).ConfigureAwait(false);
        // The local effect is requested whether or not the domain effect is null, and it may
        // itself be null.
        var localCurrent = await _localCurrent.CreateAsync(
            connection, transaction, context, cancellationToken)
                .ConfigureAwait(false);
        return Compose(domain, localCurrent);
    }

    /// <summary>
    /// Null parts are dropped: if both are null the result is null, and if one is null the other is
    /// returned unwrapped. Only two non-null effects get a composite, which keeps the domain effect
    /// in the first position.
    /// </summary>
    private static IHybridEdgeCommandJournalV2TransactionalSideEffect? Compose(
        IHybridEdgeCommandJournalV2TransactionalSideEffect? first,
        IHybridEdgeCommandJournalV2TransactionalSideEffect? second)
        => first is null ? second : second is null ? first
            : new CompositeSideEffect(first, second);

    /// <summary>
    /// Applies the two effects one after another with the same connection, transaction and write
    /// context. If the first throws, the second is not run.
    /// </summary>
    private sealed class CompositeSideEffect
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private readonly IHybridEdgeCommandJournalV2TransactionalSideEffect
            _first;
        private readonly IHybridEdgeCommandJournalV2TransactionalSideEffect
            _second;

        public CompositeSideEffect(
            IHybridEdgeCommandJournalV2TransactionalSideEffect first,
            IHybridEdgeCommandJournalV2TransactionalSideEffect second)
        {
            _first = first;
            _second = second;
        }

        public async ValueTask ApplyAsync(
            Microsoft.Data.Sqlite.SqliteConnection connection,
            Microsoft.Data.Sqlite.SqliteTransaction transaction,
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
