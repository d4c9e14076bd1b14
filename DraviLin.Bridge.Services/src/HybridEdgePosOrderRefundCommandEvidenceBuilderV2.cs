/*
 * Opens a local database connection and starts a deferred transaction. It reads the exact journal
 * generations for the command and lease binding, then has the evaluator judge the refund evidence
 * against them on the same connection and transaction. Because both steps run inside one
 * transaction, they see one consistent view of the journal. Success commits and returns the
 * evaluator's result; any exception rolls back and is rethrown.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Evaluates refund kernel evidence against the exact journal generations inside one deferred local transaction.
/// </summary>
internal sealed class HybridEdgePosOrderRefundCommandEvidenceBuilderV2
{
    private readonly LocalNodeDatabaseService database;
    private readonly IHybridEdgeCommandJournalV2ExactGenerationReader exactGenerationReader;
    private readonly HybridEdgePosOrderRefundKernelEvidenceEvaluatorV2 evaluator;

    public HybridEdgePosOrderRefundCommandEvidenceBuilderV2(
        LocalNodeDatabaseService database,
        IHybridEdgeCommandJournalV2ExactGenerationReader exactGenerationReader,
        HybridEdgePosOrderRefundKernelEvidenceEvaluatorV2 evaluator)
    {
        this.database = database;
        this.exactGenerationReader = exactGenerationReader;
        this.evaluator = evaluator;
    }

    internal async Task<HybridEdgePosOrderRefundExactEvaluationV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding leaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(leaseBinding);
        await using var connection = await database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // Deferred mode takes no lock at the start; it is opened here so the reader and the
        // evaluator share it rather than each reading outside a transaction.
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            using var exactGenerations = await exactGenerationReader.ReadAsync(
                    connection, transaction, command, leaseBinding, cancellationToken)
                .ConfigureAwait(false);
            var results = await evaluator.EvaluateExactAsync(
                    connection, transaction, command, exactGenerations, leaseBinding, cancellationToken)
                .ConfigureAwait(false);
            // Commits before returning, so the transaction ends explicitly rather than through
            // disposal.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return results;
        }
        catch
        {
            // Uses CancellationToken.None so that a cancelled caller token, which may be the very
            // cause of the failure, cannot stop the rollback; the original exception is then
            // rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
