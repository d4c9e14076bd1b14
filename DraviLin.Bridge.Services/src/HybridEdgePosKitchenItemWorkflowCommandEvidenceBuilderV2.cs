/*
 * Builds the evidence for a kitchen item workflow command from the local SQLite database inside
 * one transaction. It first reads the journal generations that match the command and lease
 * binding. The evaluator then binds the command to the current order state and evaluates the bound
 * command against those generations and that order read. The possibly rebound command is returned
 * with the evaluation. Each stage is marked on a timing scope, the transaction commits only after
 * evaluation succeeds, and any failure rolls it back before the exception is rethrown.
 */
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosKitchenItemWorkflowCommandEvidenceBuilderV2
{
    private LocalNodeDatabaseService database;

    private IHybridEdgeCommandJournalV2ExactGenerationReader exactGenerationReader;

    private HybridEdgePosKitchenItemWorkflowKernelEvidenceEvaluatorV2 evaluator;

    public HybridEdgePosKitchenItemWorkflowCommandEvidenceBuilderV2(LocalNodeDatabaseService database, IHybridEdgeCommandJournalV2ExactGenerationReader exactGenerationReader, HybridEdgePosKitchenItemWorkflowKernelEvidenceEvaluatorV2 evaluator)
    {
        this.database = database;
        this.exactGenerationReader = exactGenerationReader;
        this.evaluator = evaluator;
    }

    internal async Task<(HybridEdgeTypedPosCommandV2 Command, HybridEdgePosKitchenItemWorkflowExactEvaluationV2 Evaluation)> EvaluateAsync(HybridEdgeTypedPosCommandV2 command, HybridEdgeOfflineCapabilityLeaseBinding leaseBinding, System.Threading.CancellationToken cancellationToken)
    {
        System.ArgumentNullException.ThrowIfNull(command, "command");
        System.ArgumentNullException.ThrowIfNull(leaseBinding, "leaseBinding");
        using HybridEdgeLocalOperationTiming versionTiming = new HybridEdgeLocalOperationTiming("kitchen.evidence-read");
        SqliteConnection connection = await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            versionTiming.Mark("connection");
            // The generation read, the current binding and the evaluation all share this
            // transaction, so they work against one database state.
            SqliteTransaction transaction = connection.BeginTransaction(deferred: true);
            try
            {
                versionTiming.Mark("read-snapshot");
                try
                {
                    // Generations must be read before binding and evaluation, because evaluation
                    // takes the set as input; the set is disposed once the result is built.
                    using (HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations = await exactGenerationReader.ReadAsync(connection, transaction, command, leaseBinding, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
                    {
                        versionTiming.Mark("generations");
                        (HybridEdgeTypedPosCommandV2 Command, LocalCurrentOrderReadResult current) tuple = await evaluator.BindCurrentCommandAsync(connection, transaction, command, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                        // From here on the bound command replaces the caller's command, both for
                        // evaluation and in the returned tuple.
                        command = tuple.Command;
                        versionTiming.Mark("current-binding");
                        HybridEdgePosKitchenItemWorkflowExactEvaluationV2 evaluation = await evaluator.EvaluateExactAsync(connection, transaction, command, exactGenerations, leaseBinding, cancellationToken, tuple.current).ConfigureAwait(continueOnCapturedContext: false);
                        versionTiming.Mark("evaluate");
                        // The commit ends a read-only sequence; nothing in this method writes.
                        await transaction.CommitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                        return (Command: command, Evaluation: evaluation);
                    }
                }
                catch
                {
                    // Rollback uses CancellationToken.None so it still runs when the failure came
                    // from the caller's token being cancelled.
                    await transaction.RollbackAsync(System.Threading.CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
                    throw;
                }
            }
            finally
            {
                if (transaction != null)
                {
                    await transaction.DisposeAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
            }
        }
        finally
        {
            if (connection != null)
            {
                await connection.DisposeAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
        }
    }
}
