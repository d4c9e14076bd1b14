/*
 * Evaluates a cash-shift lifecycle command against the exact journal generations it is bound to,
 * and defines the intake result record with its reason codes. The builder opens a database
 * connection and starts a deferred transaction. It reads the generations for the command and lease
 * binding under that transaction, passes them to the evaluator, and commits. If any step throws,
 * it rolls back and rethrows. The result record maps two online-only reasons to the RequiresOnline
 * kind and every other rejection to Rejected.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Builds the immutable authority commitment used by the exact cash-shift materializer.
/// </summary>
internal sealed class HybridEdgePosCashShiftLifecycleCommandEvidenceBuilderV2
{
    private readonly LocalNodeDatabaseService _database;
    private readonly IHybridEdgeCommandJournalV2ExactGenerationReader _exactGenerationReader;
    private readonly HybridEdgePosCashShiftLifecycleKernelEvidenceEvaluatorV2 _evaluator;

    public HybridEdgePosCashShiftLifecycleCommandEvidenceBuilderV2(
        LocalNodeDatabaseService database,
        IHybridEdgeCommandJournalV2ExactGenerationReader exactGenerationReader,
        HybridEdgePosCashShiftLifecycleKernelEvidenceEvaluatorV2 evaluator)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _exactGenerationReader = exactGenerationReader
            ?? throw new ArgumentNullException(nameof(exactGenerationReader));
        _evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
    }

    /// <summary>
    /// Any exception from reading or evaluating propagates to the caller after rollback. The
    /// evaluation result is returned only after the commit succeeds.
    /// </summary>
    internal async Task<HybridEdgePosCashShiftLifecycleExactEvaluationV2> EvaluateAsync(
        DraviLin.Edge.Contracts.Transport.HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding leaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(leaseBinding);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // A deferred SQLite transaction takes no lock until its first statement. The generation
        // read performed inside it is covered by the same commit or rollback.
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            // The generations object is disposed when the try block exits, which is after the
            // commit on success, or before the catch runs on failure.
            using var generations = await _exactGenerationReader.ReadAsync(
                connection,
                transaction,
                command,
                leaseBinding,
                cancellationToken).ConfigureAwait(false);
            var result = await _evaluator.EvaluateExactAsync(
                command,
                generations,
                leaseBinding,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return result;
        }
        catch
        {
            // CancellationToken.None is used so a cancelled token cannot stop the rollback. The
            // bare throw keeps the original exception and its stack.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}

/// <summary>
/// ReceiptId and LocalSequence are set only by Accepted. Rejected leaves both null, along with
/// ResultSha256.
/// </summary>
internal sealed record HybridEdgePosCashShiftLifecycleIntakeResultV2(
    HybridEdgePosCashShiftLifecycleIntakeResultKindV2 Kind,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256 = null)
{
    internal const string AcceptedReason = "edge_pos_cash_shift_command_accepted";
    internal const string DisabledReason = "edge_pos_cash_shift_offline_writes_disabled";
    internal const string UnsupportedReason = "edge_pos_cash_shift_operation_unsupported";
    internal const string BodyInvalidReason = "edge_pos_cash_shift_body_invalid";
    internal const string BindingRejectedReason = "edge_pos_cash_shift_acquisition_binding_rejected";
    internal const string ArtifactUnavailableReason = "edge_pos_cash_shift_artifact_unavailable";
    internal const string LeaseUnavailableReason = "edge_pos_cash_shift_capability_lease_unavailable";
    internal const string RegisterOpenPermitPreparingReason =
        "edge_pos_cash_shift_register_open_permit_preparing";
    internal const string LeaseRejectedReason = "edge_pos_cash_shift_capability_lease_rejected";
    internal const string KernelRejectedReason = "edge_pos_cash_shift_kernel_rejected";
    internal const string CloudRejectedCashShiftOnlineOnlyReason =
        "edge_pos_cash_shift_cloud_rejected_movement_online_only";
    internal const string RequiresOnlineReason = "edge_pos_cash_shift_requires_online";
    internal const string JournalConflictReason = "edge_pos_cash_shift_journal_conflict";
    internal const string RuntimeUnavailableReason = "edge_pos_cash_shift_runtime_unavailable";

    /// <summary>
    /// Acceptance is decided by Kind alone; Reason is not consulted.
    /// </summary>
    internal bool IsAccepted
        => Kind == HybridEdgePosCashShiftLifecycleIntakeResultKindV2.Accepted;

    internal static HybridEdgePosCashShiftLifecycleIntakeResultV2 Accepted(
        string receiptId,
        long localSequence,
        string? resultSha256 = null)
        => new(
            HybridEdgePosCashShiftLifecycleIntakeResultKindV2.Accepted,
            AcceptedReason,
            receiptId,
            localSequence,
            resultSha256);

    /// <summary>
    /// For example, Rejected(RequiresOnlineReason) and
    /// Rejected(CloudRejectedCashShiftOnlineOnlyReason) yield Kind RequiresOnline, while
    /// Rejected(KernelRejectedReason) yields Kind Rejected. The match uses the constant strings.
    /// </summary>
    internal static HybridEdgePosCashShiftLifecycleIntakeResultV2 Rejected(string reason)
        => new(
            reason is RequiresOnlineReason or CloudRejectedCashShiftOnlineOnlyReason
                ? HybridEdgePosCashShiftLifecycleIntakeResultKindV2.RequiresOnline
                : HybridEdgePosCashShiftLifecycleIntakeResultKindV2.Rejected,
            reason,
            ReceiptId: null,
            LocalSequence: null,
            ResultSha256: null);
}
