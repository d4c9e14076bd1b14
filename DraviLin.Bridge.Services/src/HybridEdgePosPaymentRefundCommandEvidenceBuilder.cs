using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Evaluates payment refund or reversal kernel evidence against the exact journal generations
/// inside one deferred local transaction.
/// </summary>
internal sealed class HybridEdgePosPaymentRefundCommandEvidenceBuilder
{
    private readonly LocalNodeDatabaseService database;
    private readonly IHybridEdgeCommandJournalV2ExactGenerationReader exactGenerationReader;
    private readonly HybridEdgePosPaymentRefundKernelEvidenceEvaluator evaluator;

    public HybridEdgePosPaymentRefundCommandEvidenceBuilder(
        LocalNodeDatabaseService database,
        IHybridEdgeCommandJournalV2ExactGenerationReader exactGenerationReader,
        HybridEdgePosPaymentRefundKernelEvidenceEvaluator evaluator)
    {
        this.database = database ?? throw new ArgumentNullException(nameof(database));
        this.exactGenerationReader = exactGenerationReader ?? throw new ArgumentNullException(nameof(exactGenerationReader));
        this.evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
    }

    /// <summary>
    /// A refund yields its refund evaluation, a reversal its reversal evaluation; either way the
    /// kernel evidence is what the journal stores.
    /// </summary>
    internal async Task<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding leaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(leaseBinding);
        await using var connection = await database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // One deferred transaction, so the generations and the evaluation read one snapshot.
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            using var exactGenerations = await exactGenerationReader.ReadAsync(
                    connection, transaction, command, leaseBinding, cancellationToken)
                .ConfigureAwait(false);
            var evidence = command.CommandType == "payment.reversed"
                ? (await evaluator.EvaluateReversalExactAsync(
                        command, exactGenerations, leaseBinding, connection, transaction, cancellationToken)
                    .ConfigureAwait(false)).Evidence
                : (await evaluator.EvaluateExactAsync(
                        command, exactGenerations, leaseBinding, connection, transaction, cancellationToken)
                    .ConfigureAwait(false)).Evidence;
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return evidence;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
