/*
 * Builds the transactional side effect for campaign-applied and campaign-reversed POS order
 * commands. It first re-derives their kernel evidence and checks it against the evidence the
 * journal supplied. The three public CreateAsync overloads all funnel into CreateCoreAsync. Only
 * the overload given a SQLite connection and transaction passes them on to the evaluator; the
 * other two pass neither. Commands of other types yield null, so the factory contributes nothing
 * for them. When both hashes match, the evaluated resulting order and its deterministic result
 * hash go to the snapshot overlay, which creates the side effect over the injected overlay store.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderCampaignVerifiedSideEffectFactoryV2 :
    IHybridEdgeCommandJournalV2VerifiedSideEffectFactory,
    IHybridEdgeCommandJournalV2TransactionalVerifiedSideEffectFactory
{
    /// <summary>
    /// Re-runs the campaign evaluation so the supplied evidence can be checked, not trusted as
    /// given.
    /// </summary>
    private readonly HybridEdgePosOrderCampaignKernelEvidenceEvaluatorV2 _evaluator;
    /// <summary>
    /// Only passed through to the overlay when the side effect is created.
    /// </summary>
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;

    public HybridEdgePosOrderCampaignVerifiedSideEffectFactoryV2(
        HybridEdgePosOrderCampaignKernelEvidenceEvaluatorV2 evaluator,
        HybridEdgeAggregateOverlayStoreV2 overlayStore)
    {
        _evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
        _overlayStore = overlayStore ?? throw new ArgumentNullException(nameof(overlayStore));
    }

    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken)
    {
        return CreateCoreAsync(
            connection: null,
            transaction: null,
            command,
            exactGenerations,
            offlineLeaseBinding,
            kernelEvidence,
            cancellationToken);
    }

    /// <summary>
    /// Unpacks the context and runs without a transaction, the same as the first overload.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        return CreateCoreAsync(
            connection: null,
            transaction: null,
            context.Command,
            context.ExactGenerations,
            context.OfflineLeaseBinding,
            context.KernelEvidence,
            cancellationToken);
    }

    /// <summary>
    /// The only path where the evaluator is given the caller's connection and transaction.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(context);
        return CreateCoreAsync(
            connection,
            transaction,
            context.Command,
            context.ExactGenerations,
            context.OfflineLeaseBinding,
            context.KernelEvidence,
            cancellationToken);
    }

    private async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateCoreAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        ArgumentNullException.ThrowIfNull(kernelEvidence);
        // Connection and transaction must be supplied together or not at all, and the transaction
        // must belong to that connection. A transaction opened on another connection is rejected
        // before any evaluation.
        if ((connection is null) != (transaction is null)
            || (connection is not null && !ReferenceEquals(transaction!.Connection, connection)))
            throw new InvalidDataException("The campaign side-effect transaction is invalid.");
        // Cancellation is checked before the command-type filter, so even unsupported commands
        // throw once cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        // Returning null here skips the evaluator entirely for every other command type.
        if (command.CommandType is not ("order.campaign-applied"
            or "order.campaign-reversed"))
            return null;

        var evaluated = connection is null
            ? await _evaluator
                .EvaluateExactAsync(command, exactGenerations, offlineLeaseBinding, cancellationToken)
                .ConfigureAwait(false)
            : await _evaluator
                .EvaluateExactAsync(
                    connection,
                    transaction!,
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    cancellationToken)
                .ConfigureAwait(false);
        // Both the canonical input hash and the result hash must match. A mismatch or a malformed
        // hash throws instead of returning null, so no side effect is built from differing
        // evidence.
        if (!FixedSha256(kernelEvidence.KernelCanonicalInputHash, evaluated.KernelEvidence.KernelCanonicalInputHash)
            || !FixedSha256(
                kernelEvidence.DeterministicResultHash,
                evaluated.KernelEvidence.DeterministicResultHash))
        {
            throw new InvalidDataException("The campaign side effect does not match its exact kernel evidence.");
        }

        // The deterministic result hash passed here equals the supplied one, since the check above
        // has just succeeded.
        return HybridEdgePosOrderSnapshotOverlayV1.CreateTransactionalSideEffect(
            _overlayStore,
            command,
            evaluated.ResultingOrder,
            evaluated.KernelEvidence.DeterministicResultHash);
    }

    /// <summary>
    /// Returns false unless both values are 64 lowercase hex characters; a hash that differs only
    /// in letter case counts as a mismatch. The ASCII bytes are compared with FixedTimeEquals,
    /// whose running time does not depend on where the first difference lies. The byte copies are
    /// zeroed in finally, even if the comparison throws.
    /// </summary>
    private static bool FixedSha256(string left, string right)
    {
        if (!IsSha256(left) || !IsSha256(right)) return false;
        var leftBytes = Encoding.ASCII.GetBytes(left);
        var rightBytes = Encoding.ASCII.GetBytes(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// The pattern groups as (a to f) or (0 to 9) because "and" binds tighter than "or". So "3f"
    /// passes each character test, while 'A' and 'g' fail. Null and any length other than 64 fail
    /// before characters are examined.
    /// </summary>
    private static bool IsSha256(string? value)
        => value is { Length: 64 } && value.All(static character => character is >= 'a' and <= 'f' or >= '0' and <= '9');
}
