/*
 * Evaluates an offline cash-movement command against exact journal generations, and defines the
 * intake outcome returned for such commands. EvaluateAsync opens a database connection and starts
 * a deferred transaction. The exact generation set is read and the evaluator runs as a fresh
 * intake (isExisting false) on that same connection and transaction. The transaction is committed
 * on success and rolled back on any exception. The result record carries a kind, a reason code
 * and, when accepted, a receipt id and local sequence. Its factories derive the kind from the
 * reason.
 */
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>Reads the exact journal generations for the offline cash-movement evaluator.</summary>
internal sealed class HybridEdgePosCashMovementCommandEvidenceBuilderV2
{
    private readonly LocalNodeDatabaseService _database;
    private readonly IHybridEdgeCommandJournalV2ExactGenerationReader _exactGenerationReader;
    private readonly HybridEdgePosCashMovementKernelEvidenceEvaluatorV2 _evaluator;

    public HybridEdgePosCashMovementCommandEvidenceBuilderV2(
        LocalNodeDatabaseService database,
        IHybridEdgeCommandJournalV2ExactGenerationReader exactGenerationReader,
        HybridEdgePosCashMovementKernelEvidenceEvaluatorV2 evaluator)
    {
        _database = database;
        _exactGenerationReader = exactGenerationReader;
        _evaluator = evaluator;
    }

    internal async Task<HybridEdgePosCashMovementExactEvaluationV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding leaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(leaseBinding);
        // Both the connection and the transaction are disposed by await using, the transaction
        // first because it was declared later.
        await using SqliteConnection connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // The argument true makes the Microsoft.Data.Sqlite transaction deferred. The reader and
        // the evaluator both receive this connection and transaction, so their database work
        // shares one transaction.
        await using var transaction = connection.BeginTransaction(true);
        try
        {
            using HybridEdgeCommandJournalV2ExactGenerationSet generations =
                await _exactGenerationReader.ReadAsync(
                    connection,
                    transaction,
                    command,
                    leaseBinding,
                    cancellationToken).ConfigureAwait(false);
            // A fresh intake is evaluated, never the replay of an already journaled command.
            HybridEdgePosCashMovementExactEvaluationV2 evaluation =
                await _evaluator.EvaluateExactAsync(
                    command,
                    generations,
                    leaseBinding,
                    cancellationToken,
                    connection,
                    transaction,
                    isExisting: false).ConfigureAwait(false);
            // Commits only after the evaluation has completed. The generation set is disposed at
            // the end of the try block, after this commit.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return evaluation;
        }
        catch
        {
            // CancellationToken.None lets the rollback proceed even when the caller's token is
            // what caused the failure. The bare throw then rethrows the original exception.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}

/// <summary>The outcome of an offline cash-movement intake.</summary>
internal sealed record HybridEdgePosCashMovementIntakeResultV2(
    HybridEdgePosCashMovementIntakeResultKindV2 Kind,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256 = null)
{
    /// <summary>
    /// Callers compare against these reason codes. Rejected maps RequiresOnlineReason and
    /// CloudRejectedCashShiftOnlineOnlyReason to their own kind.
    /// </summary>
    internal const string AcceptedReason = "edge_pos_cash_movement_command_accepted";
    internal const string DisabledReason = "edge_pos_cash_movement_offline_writes_disabled";
    internal const string UnsupportedReason = "edge_pos_cash_movement_operation_unsupported";
    internal const string BodyInvalidReason = "edge_pos_cash_movement_body_invalid";
    internal const string BindingRejectedReason = "edge_pos_cash_movement_acquisition_binding_rejected";
    internal const string ArtifactUnavailableReason = "edge_pos_cash_movement_artifact_unavailable";
    internal const string LeaseUnavailableReason = "edge_pos_cash_movement_capability_lease_unavailable";
    internal const string LeaseRejectedReason = "edge_pos_cash_movement_capability_lease_rejected";
    internal const string KernelRejectedReason = "edge_pos_cash_movement_kernel_rejected";
    internal const string CloudRejectedCashShiftOnlineOnlyReason =
        "edge_pos_cash_shift_cloud_rejected_movement_online_only";
    internal const string RequiresOnlineReason = "edge_pos_cash_movement_requires_online";
    internal const string JournalConflictReason = "edge_pos_cash_movement_journal_conflict";
    internal const string RuntimeUnavailableReason = "edge_pos_cash_movement_runtime_unavailable";

    internal bool IsAccepted => Kind == HybridEdgePosCashMovementIntakeResultKindV2.Accepted;

    /// <summary>
    /// The reason is always AcceptedReason, and the result digest is optional.
    /// </summary>
    internal static HybridEdgePosCashMovementIntakeResultV2 Accepted(
        string receiptId,
        long localSequence,
        string? resultSha256 = null)
        => new(
            HybridEdgePosCashMovementIntakeResultKindV2.Accepted,
            AcceptedReason,
            receiptId,
            localSequence,
            resultSha256);

    /// <summary>
    /// For example, Rejected(RequiresOnlineReason) yields kind RequiresOnline with that reason,
    /// whereas Rejected(KernelRejectedReason) yields kind Rejected. Receipt id and local sequence
    /// are null in both cases.
    /// </summary>
    internal static HybridEdgePosCashMovementIntakeResultV2 Rejected(string reason)
        => new((reason is RequiresOnlineReason or CloudRejectedCashShiftOnlineOnlyReason)
                ? HybridEdgePosCashMovementIntakeResultKindV2.RequiresOnline
                : HybridEdgePosCashMovementIntakeResultKindV2.Rejected,
            reason,
            null,
            null);
}
