/*
 * Builds the transactional overlay side effect for a journaled item-note command, but only after
 * re-checking its kernel evidence. Every public CreateAsync funnels into CreateCoreAsync, which
 * returns null for other command types. Otherwise it re-evaluates the command through the
 * evaluator, inside the given SQLite transaction when one is supplied. The fresh evaluation must
 * be accepted and must reproduce the journal's input and result hashes. Only then is the resulting
 * order handed to the snapshot overlay factory along with the overlay store; any mismatch throws
 * instead of returning null.
 */
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderItemNoteVerifiedSideEffectFactoryV2 :
    IHybridEdgeCommandJournalV2VerifiedSideEffectFactory,
    IHybridEdgeCommandJournalV2TransactionalVerifiedSideEffectFactory
{
    private readonly HybridEdgePosOrderItemNoteKernelEvidenceEvaluatorV2 _evaluator;
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;

    public HybridEdgePosOrderItemNoteVerifiedSideEffectFactoryV2(
        HybridEdgePosOrderItemNoteKernelEvidenceEvaluatorV2 evaluator,
        HybridEdgeAggregateOverlayStoreV2 overlayStore)
    {
        _evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
        _overlayStore = overlayStore ?? throw new ArgumentNullException(nameof(overlayStore));
    }

    /// <summary>
    /// Non-transactional entry point that takes the parts directly, so the evaluation runs without
    /// a connection.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        DraviLin.Edge.Contracts.Transport.HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        DraviLin.Edge.Contracts.Transport.HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken)
    {
        return CreateCoreAsync(null, null, command, exactGenerations,
            offlineLeaseBinding, kernelEvidence, cancellationToken);
    }

    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        return CreateCoreAsync(null, null, context.Command, context.ExactGenerations,
            context.OfflineLeaseBinding, context.KernelEvidence, cancellationToken);
    }

    /// <summary>
    /// Transactional entry point: the evaluator runs on the caller's connection and transaction, so
    /// the re-evaluation reads within that same transaction.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        Microsoft.Data.Sqlite.SqliteTransaction transaction,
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
        Microsoft.Data.Sqlite.SqliteConnection? connection,
        Microsoft.Data.Sqlite.SqliteTransaction? transaction,
        DraviLin.Edge.Contracts.Transport.HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        DraviLin.Edge.Contracts.Transport.HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        ArgumentNullException.ThrowIfNull(kernelEvidence);
        // The connection and transaction must both be null or both be set, and the transaction
        // must belong to that connection; otherwise it throws.
        if ((connection is null) != (transaction is null)
            || connection is not null && !ReferenceEquals(transaction!.Connection, connection))
        {
            throw new System.IO.InvalidDataException(
                "The item-note side-effect transaction is invalid.");
        }

        // Any other command type returns null, meaning this factory produces no side effect for
        // it.
        if (!string.Equals(
            command.CommandType, "order.item-note-updated", StringComparison.Ordinal))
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
        var result = evaluation.KernelResult;
        // Runs three hash checks: the journal's canonical input hash and result hash must match
        // the fresh evaluation, and the kernel result's own hash must match the evaluation's
        // result hash. A disposition other than Accepted, or a missing resulting order, also
        // throws.
        if (result.Disposition != PosOrderItemNoteDisposition.Accepted
            || result.ResultingOrder is null
            || !FixedSha(
                kernelEvidence.KernelCanonicalInputHash,
                evaluation.KernelEvidence.KernelCanonicalInputHash)
            || !FixedSha(
                kernelEvidence.DeterministicResultHash,
                evaluation.KernelEvidence.DeterministicResultHash)
            || !FixedSha(
                result.ResultSha256,
                evaluation.KernelEvidence.DeterministicResultHash))
        {
            throw new System.IO.InvalidDataException(
                "The item-note overlay evidence does not match the journal.");
        }

        return HybridEdgePosOrderSnapshotOverlayV1.CreateTransactionalSideEffect(
            _overlayStore, command, result.ResultingOrder, result.ResultSha256);
    }

    /// <summary>
    /// Compares two 64-character hashes in constant time; a null or wrong-length side returns false
    /// before any bytes are compared.
    /// </summary>
    private static bool FixedSha(
        string? left,
        string? right)
    {
        if (left is not { Length: 64 }
            || right is not { Length: 64 })
        {
            return false;
        }

        var leftBytes = Encoding.ASCII.GetBytes(left);
        var rightBytes = Encoding.ASCII.GetBytes(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                leftBytes, rightBytes);
        }
        finally
        {
            // The byte copies are cleared in finally, so they are wiped even if the comparison
            // throws.
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }
}
