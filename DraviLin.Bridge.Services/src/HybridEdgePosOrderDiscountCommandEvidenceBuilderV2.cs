/*
 * Evaluates discount commands against the journal generations they were issued for, and turns
 * accepted results into journal evidence. Both evaluation paths open a fresh connection and begin
 * a deferred SQLite transaction. They read the exact generations for the command and lease
 * binding, pass them to the kernel evaluator, and then commit; any exception rolls back and is
 * rethrown. EvaluateNewAsync also hands the evaluator the retained prior overlays, and
 * CreateEvidence reduces an accepted evaluation to its pre-state and result hashes.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Evaluates a discount command against its exact journal generations inside one deferred local
/// transaction, and turns an accepted evaluation into journal kernel evidence.
/// </summary>
internal sealed class HybridEdgePosOrderDiscountCommandEvidenceBuilderV2
{
    /// <summary>
    /// All three collaborators are required; the constructor throws ArgumentNullException for any
    /// null one.
    /// </summary>
    private readonly LocalNodeDatabaseService _database;
    private readonly IHybridEdgeCommandJournalV2ExactGenerationReader _exactGenerationReader;
    private readonly HybridEdgePosOrderDiscountKernelEvidenceEvaluatorV2 _evaluator;

    public HybridEdgePosOrderDiscountCommandEvidenceBuilderV2(
        LocalNodeDatabaseService database,
        IHybridEdgeCommandJournalV2ExactGenerationReader exactGenerationReader,
        HybridEdgePosOrderDiscountKernelEvidenceEvaluatorV2 evaluator)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _exactGenerationReader = exactGenerationReader ?? throw new ArgumentNullException(nameof(exactGenerationReader));
        _evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
    }

    /// <summary>
    /// Journal evidence of an accepted evaluation: the kernel's pre-state and result hashes.
    /// </summary>
    internal static HybridEdgeCommandKernelEvidenceV2 CreateEvidence(
        HybridEdgePosOrderDiscountRuntimeEvaluationV2 evaluation)
    {
        ArgumentNullException.ThrowIfNull(evaluation);
        // Any disposition other than Accepted throws InvalidDataException, so evidence is only
        // ever built from an accepted kernel result.
        if (evaluation.Disposition != DraviLin.PosKernel.PosOrderDiscountDisposition.Accepted)
        {
            throw new InvalidDataException("Only an accepted discount evaluation has journal evidence.");
        }

        // The evidence pairs the kernel's pre-state hash with its result hash, in that order.
        return new HybridEdgeCommandKernelEvidenceV2(
            evaluation.KernelResult.PreStateSha256,
            evaluation.KernelResult.ResultSha256);
    }

    /// <summary>
    /// Evaluates a new command: its prior claims are composed from the given retained overlays,
    /// and the composed command comes back with its accepted evaluation.
    /// </summary>
    internal async Task<HybridEdgePosOrderDiscountComposedRuntimeEvaluationV2> EvaluateNewAsync(
        HybridEdgeTypedPosCommandV2 provisionalCommand,
        HybridEdgeOfflineCapabilityLeaseBinding leaseBinding,
        IReadOnlyList<HybridEdgePosOrderDiscountPriorArtifactV2> priorArtifacts,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(provisionalCommand);
        ArgumentNullException.ThrowIfNull(leaseBinding);
        ArgumentNullException.ThrowIfNull(priorArtifacts);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // A deferred transaction takes no lock until its first read, after which the generation
        // read runs against one consistent view of the database.
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            // The generations object is disposed when the try block exits, which is after the
            // evaluator has used it and after the commit.
            using var generations = await _exactGenerationReader.ReadAsync(
                    connection,
                    transaction,
                    provisionalCommand,
                    leaseBinding,
                    cancellationToken)
                .ConfigureAwait(false);
            // Only this path passes prior artifacts; EvaluateAsync evaluates an already composed
            // command without them.
            var composed = await _evaluator.EvaluateNewResultAsync(
                    provisionalCommand,
                    generations,
                    leaseBinding,
                    priorArtifacts,
                    cancellationToken)
                .ConfigureAwait(false);
            // The commit comes only after the evaluation has completed, so a throw from either the
            // read or the evaluation reaches the rollback below instead.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return composed;
        }
        catch
        {
            // Rollback ignores the caller's token, so a cancelled request still ends the
            // transaction before the original exception is rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Re-evaluates an existing command under the same transaction pattern as EvaluateNewAsync,
    /// without prior artifacts, and returns the evaluation alone.
    /// </summary>
    internal async Task<HybridEdgePosOrderDiscountRuntimeEvaluationV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding leaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(leaseBinding);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            using var generations = await _exactGenerationReader.ReadAsync(
                    connection,
                    transaction,
                    command,
                    leaseBinding,
                    cancellationToken)
                .ConfigureAwait(false);
            var evaluation = await _evaluator.EvaluateResultAsync(
                    command,
                    generations,
                    leaseBinding,
                    cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return evaluation;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
