/*
 * Runs the delivery lifecycle preflight for a typed command inside one SQLite transaction on a
 * newly opened connection. The exact bundle generations are read first and then passed, with the
 * same connection and transaction, to the kernel evaluator. The transaction commits only after
 * evaluation returns; on any exception it is rolled back and the exception is rethrown.
 */
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosDeliveryLifecycleCommandEvidenceBuilderV2
{
    private readonly LocalNodeDatabaseService _database;
    private readonly IHybridEdgeCommandJournalV2ExactGenerationReader _exactGenerationReader;
    private readonly HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2 _evaluator;

    public HybridEdgePosDeliveryLifecycleCommandEvidenceBuilderV2(
        LocalNodeDatabaseService database,
        IHybridEdgeCommandJournalV2ExactGenerationReader exactGenerationReader,
        HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2 evaluator)
    {
        _database = database;
        _exactGenerationReader = exactGenerationReader;
        _evaluator = evaluator;
    }

    internal async Task<HybridEdgePosDeliveryLifecycleExactEvaluationV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding leaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(leaseBinding);

        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Deferred mode takes no lock at BEGIN, so SQLite acquires locks only when the reader and
        // evaluator first touch the database.
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            // This is disposed when the try block ends, which is after the commit on success and
            // before the rollback on failure.
            using var generations = await _exactGenerationReader.ReadAsync(
                connection,
                transaction,
                command,
                leaseBinding,
                cancellationToken).ConfigureAwait(false);
            var result = await _evaluator.EvaluatePreflightAsync(
                connection,
                transaction,
                command,
                generations,
                leaseBinding,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return result;
        }
        catch
        {
            // Passing CancellationToken.None lets the rollback run even when the caller's token
            // caused the failure.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
