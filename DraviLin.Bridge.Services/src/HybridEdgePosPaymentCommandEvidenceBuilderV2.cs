/*
 * Opens a local database connection and runs the exact-generation read and the kernel evaluation
 * inside one deferred transaction. It commits when evidence is produced and rolls back on any
 * exception, including a null result. An evaluator that supports transactions gets the same
 * connection and transaction, so its reads share the generation reader's transaction.
 */
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
namespace DraviLin.Bridge.Services;
/// <summary>Binds an exact generation set into narrow V2 kernel evidence.</summary>
internal sealed class HybridEdgePosPaymentCommandEvidenceBuilderV2
{
    private readonly LocalNodeDatabaseService _database;private readonly IHybridEdgeCommandJournalV2ExactGenerationReader _exactGenerationReader;
    private readonly IHybridEdgeCommandJournalV2KernelEvidenceEvaluator _kernelEvaluator;
    public HybridEdgePosPaymentCommandEvidenceBuilderV2(LocalNodeDatabaseService database,IHybridEdgeCommandJournalV2ExactGenerationReader exactGenerationReader,IHybridEdgeCommandJournalV2KernelEvidenceEvaluator kernelEvaluator)
    {_database=database??throw new ArgumentNullException(nameof(database));_exactGenerationReader=exactGenerationReader??throw new ArgumentNullException(nameof(exactGenerationReader));_kernelEvaluator=kernelEvaluator??throw new ArgumentNullException(nameof(kernelEvaluator));}
    internal async Task<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(HybridEdgeTypedPosCommandV2 command,HybridEdgeOfflineCapabilityLeaseBinding leaseBinding,CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);ArgumentNullException.ThrowIfNull(leaseBinding);cancellationToken.ThrowIfCancellationRequested();
        await using var connection=await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // SQLite takes no lock at BEGIN DEFERRED and waits until the first statement touches the
        // database.
        await using var transaction=connection.BeginTransaction(deferred:true);
        try
        {
            // The generation set stays alive for the rest of the try block and is disposed after
            // evaluation and commit.
            using var generations=await _exactGenerationReader.ReadAsync(connection,transaction,command,leaseBinding,cancellationToken).ConfigureAwait(false);
            // Evaluators that also implement the transactional interface are given this connection
            // and transaction. Other evaluators run without them.
            var evidence=_kernelEvaluator is IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator transactional
                ? await transactional.EvaluateAsync(connection,transaction,command,generations,leaseBinding,cancellationToken).ConfigureAwait(false)
                : await _kernelEvaluator.EvaluateAsync(command,generations,leaseBinding,cancellationToken).ConfigureAwait(false);
            if(evidence is null)throw new InvalidDataException("The payment kernel evaluator returned no evidence.");
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return evidence;
        }
        catch
        {
            // CancellationToken.None is used so a cancelled caller cannot skip the rollback, and
            // the original exception is then rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
