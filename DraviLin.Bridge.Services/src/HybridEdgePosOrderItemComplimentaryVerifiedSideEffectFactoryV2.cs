/*
 * Builds the journal's write of the resulting order for a complimentary command after re-running
 * the evaluator and checking its hashes against the evidence the journal already holds. Other
 * command types get null. When a connection is given, evaluation and the side effect both use that
 * transaction.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Depends on the evaluator's exact overloads to recover the resulting order, which the journal
/// evidence alone does not contain.
/// </summary>
internal sealed class HybridEdgePosOrderItemComplimentaryVerifiedSideEffectFactoryV2 :
    IHybridEdgeCommandJournalV2VerifiedSideEffectFactory,
    IHybridEdgeCommandJournalV2TransactionalVerifiedSideEffectFactory
{
    HybridEdgePosOrderItemComplimentaryKernelEvidenceEvaluatorV2 _evaluator;
    HybridEdgeAggregateOverlayStoreV2 _aggregateStore;

    public HybridEdgePosOrderItemComplimentaryVerifiedSideEffectFactoryV2(
        HybridEdgePosOrderItemComplimentaryKernelEvidenceEvaluatorV2 evaluator,
        HybridEdgeAggregateOverlayStoreV2 aggregateStore)
    {
        _evaluator = evaluator;
        _aggregateStore = aggregateStore;
    }

    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken) =>
        CreateCoreAsync(
            null,
            null,
            command,
            exactGenerations,
            offlineLeaseBinding,
            kernelEvidence,
            cancellationToken);

    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken) =>
        CreateCoreAsync(
            connection,
            transaction,
            context.Command,
            context.ExactGenerations,
            context.OfflineLeaseBinding,
            context.KernelEvidence,
            cancellationToken);

    async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?>
        CreateCoreAsync(
            SqliteConnection? connection,
            SqliteTransaction? transaction,
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
            HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
            HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
            CancellationToken cancellationToken)
    {
        // Null signals that this factory does not handle the command type.
        if (command.CommandType != "order.item-complimentary")
        {
            return null;
        }

        // Re-evaluates with the same inputs; the hashes must then match the evidence the journal
        // already holds.
        var evaluation = connection is null
            ? await _evaluator.EvaluateExactAsync(
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    cancellationToken)
                .ConfigureAwait(false)
            : await _evaluator.EvaluateExactAsync(
                    connection,
                    transaction!,
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    cancellationToken)
                .ConfigureAwait(false);
        // The evidence hashes must equal those from re-evaluation, and the result must carry an
        // order and result hash before anything is written.
        if (!Fixed(
                kernelEvidence.KernelCanonicalInputHash,
                evaluation.Evidence.KernelCanonicalInputHash) ||
            !Fixed(
                kernelEvidence.DeterministicResultHash,
                evaluation.Evidence.DeterministicResultHash) ||
            evaluation.Result.ResultingOrder is null ||
            evaluation.Result.ResultSha256 is null)
        {
            throw new InvalidDataException(
                "The verified ikram side effect evidence is invalid.");
        }

        // The order snapshot write is keyed by the command and stamped with the kernel's result
        // hash.
        return _aggregateStore.CreateTransactionalSideEffect(
            HybridEdgePosOrderSnapshotOverlayV1.CreateWrite(
                command,
                evaluation.Result.ResultingOrder,
                evaluation.Result.ResultSha256));
    }

    /// <summary>
    /// Compares the ASCII text, so unlike the evaluator's hex decoding it is case-sensitive;
    /// anything other than 64 characters fails.
    /// </summary>
    static bool Fixed(string? left, string? right)
    {
        if (left is not { Length: 64 } || right is not { Length: 64 })
        {
            return false;
        }
        var leftBytes = Encoding.ASCII.GetBytes(left);
        var rightBytes = Encoding.ASCII.GetBytes(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                leftBytes,
                rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }
}
