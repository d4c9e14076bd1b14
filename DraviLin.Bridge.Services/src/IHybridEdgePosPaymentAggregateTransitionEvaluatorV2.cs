/*
 * Contract for evaluating a typed POS payment command into an aggregate transition and into an
 * optional print intent. Each operation has two overloads, one standalone and one running on a
 * caller-supplied SQLite connection and transaction. The print-intent overloads have default
 * bodies, so implementers need not supply them; by default both yield null.
 */
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Transitions;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Evaluates a typed aggregate command against the owner's exact immutable Edge
/// generation.
/// </summary>
internal interface IHybridEdgePosPaymentAggregateTransitionEvaluatorV2
{
    /// <summary>
    /// Standalone evaluation with no connection supplied, bound to the given exact generation set
    /// and offline lease binding.
    /// </summary>
    ValueTask<HybridEdgePosPaymentAggregateTransitionV1> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken);

    /// <summary>
    /// Evaluates the command on an already open journal transaction.
    /// </summary>
    ValueTask<HybridEdgePosPaymentAggregateTransitionV1> EvaluateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken);

    /// <summary>
    /// Builds the exact accepted-result print intent.
    /// </summary>
    ValueTask<PosPaymentCreateResult?> EvaluatePrintIntentAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
        => ValueTask.FromResult<PosPaymentCreateResult?>(null);

    /// <summary>
    /// The default body forwards to the standalone overload and ignores the connection and
    /// transaction, so unless an implementer overrides it, the result does not come from the open
    /// journal transaction; with neither print-intent overload overridden it yields null.
    /// </summary>
    ValueTask<PosPaymentCreateResult?> EvaluatePrintIntentAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
        => EvaluatePrintIntentAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken);
}
