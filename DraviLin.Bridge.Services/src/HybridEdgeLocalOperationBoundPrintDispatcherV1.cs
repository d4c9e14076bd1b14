using System.Globalization;
using DraviLin.Bridge.EscPos;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Dispatches prints bound to local operations. At start-up, a job found executing was cut off by
/// the previous process: the printer may have printed it, so it becomes print-ack-uncertain for the
/// operator to settle instead of printing twice. Each cycle claims the oldest pending job, checks
/// its admission, has the executor render and send it, and marks it printed or uncertain.
/// </summary>
internal sealed class HybridEdgeLocalOperationBoundPrintDispatcherV1
{
    internal const string InterruptedErrorCode = "interrupted_before_ack";
    internal const string SpoolReceiptInvalidErrorCode = "spool_receipt_binding_invalid";
    internal const string UnclassifiedFailureErrorCode = "unclassified_transport_failure";
    private readonly LocalNodeDatabaseService _database;
    private readonly HybridEdgeLocalOperationBoundPrintJobStoreV1 _store;
    private readonly IHybridEdgeLocalOperationBoundPrintDispatchAdmissionV1 _admission;
    private readonly IHybridEdgeLocalOperationBoundPrintExecutorV1 _executor;
    private readonly TimeProvider _time;
    private readonly Guid _processInstanceId = Guid.NewGuid();

    public HybridEdgeLocalOperationBoundPrintDispatcherV1(
        LocalNodeDatabaseService database,
        HybridEdgeLocalOperationBoundPrintJobStoreV1 store,
        IHybridEdgeLocalOperationBoundPrintDispatchAdmissionV1 admission,
        IHybridEdgeLocalOperationBoundPrintExecutorV1 executor,
        TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(database);
        _database = database;
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _admission = admission ?? throw new ArgumentNullException(nameof(admission));
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _time = time ?? TimeProvider.System;
    }

    internal async Task<int> RecoverInterruptedAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText =
            "UPDATE " + HybridEdgeLocalOperationBoundPrintJobMigrationV1.TableName + " " +
            "SET state = $uncertain, last_error_code = $errorCode, updated_at_utc = $now " +
            "WHERE state = $executing;";
        command.Parameters.AddWithValue("$uncertain", HybridEdgeLocalOperationBoundPrintJobStatesV1.PrintAckUncertain);
        command.Parameters.AddWithValue("$errorCode", InterruptedErrorCode);
        command.Parameters.AddWithValue(
            "$now",
            _time.GetUtcNow().UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$executing", "executing");
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// One dispatch: the oldest pending job, if admitted, is claimed and printed. A deferred job
    /// stays pending; a refused one is quarantined with the admission's reason.
    /// </summary>
    internal async Task<HybridEdgeLocalOperationBoundPrintDispatchOutcomeV1> DispatchNextAsync(
        CancellationToken cancellationToken = default)
    {
        var job = await _store.ReadNextPendingAsync(cancellationToken).ConfigureAwait(false);
        if (job is null)
        {
            return HybridEdgeLocalOperationBoundPrintDispatchOutcomeV1.NoWork;
        }

        var now = _time.GetUtcNow().ToUniversalTime();
        var decision = await _admission.EvaluateAsync(job, now, cancellationToken).ConfigureAwait(false);
        switch (decision.Kind)
        {
            case HybridEdgeLocalOperationBoundPrintDispatchDecisionKindV1.Deferred:
                return HybridEdgeLocalOperationBoundPrintDispatchOutcomeV1.Deferred;
            case HybridEdgeLocalOperationBoundPrintDispatchDecisionKindV1.Quarantined:
                await _store.CompleteQuarantineAsync(job.LocalJobId, decision.Reason, now, cancellationToken).ConfigureAwait(false);
                return HybridEdgeLocalOperationBoundPrintDispatchOutcomeV1.Quarantined;
        }

        var attempt = Guid.NewGuid();
        if (!await _store.TryClaimAsync(job.LocalJobId, HybridEdgeLocalOperationBoundPrintJobStatesV1.Pending,
                _processInstanceId, attempt, now, cancellationToken).ConfigureAwait(false))
        {
            return HybridEdgeLocalOperationBoundPrintDispatchOutcomeV1.Deferred;
        }

        return await ExecuteClaimedAsync(
            job with
            {
                State = "executing",
                ProcessInstanceId = _processInstanceId,
                ExecutionAttemptId = attempt,
                ClaimedAtUtc = now,
            },
            reprint: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Claims a job again for an operator's reprint, from <paramref name="fromState"/>; null when it
    /// left that state first.
    /// </summary>
    internal async Task<HybridEdgeLocalOperationBoundPrintJobV1?> TryClaimForReprintAsync(
        HybridEdgeLocalOperationBoundPrintJobV1 job, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(job);
        var now = _time.GetUtcNow().ToUniversalTime();
        var attempt = Guid.NewGuid();
        return await _store.TryClaimAsync(job.LocalJobId, job.State, _processInstanceId, attempt, now, cancellationToken)
            .ConfigureAwait(false)
            ? job with { State = "executing", ProcessInstanceId = _processInstanceId, ExecutionAttemptId = attempt, ClaimedAtUtc = now }
            : null;
    }

    /// <summary>
    /// Sends a claimed job and records what came of it. Paper the transport never took leaves the
    /// job pending for the next cycle (or quarantined as not submitted when it could not be
    /// rendered); paper that may have reached the printer without a full acknowledgement is
    /// uncertain, for the operator to settle.
    /// </summary>
    internal async Task<HybridEdgeLocalOperationBoundPrintDispatchOutcomeV1> ExecuteClaimedAsync(
        HybridEdgeLocalOperationBoundPrintJobV1 job, bool reprint)
    {
        ArgumentNullException.ThrowIfNull(job);
        var attempt = job.ExecutionAttemptId ?? throw new ArgumentException("The job is not claimed.", nameof(job));
        string state;
        string? errorCode;
        try
        {
            // The printer is not stopped half way through a ticket: the send is not cancelled.
            var receipt = await _executor.ExecuteAsync(job, reprint, CancellationToken.None).ConfigureAwait(false);
            (state, errorCode) = receipt.AcceptedByteCount > 0 && !string.IsNullOrWhiteSpace(receipt.AcknowledgementCode)
                ? ("printed_waiting_cloud", reprint ? "operator_reprinted" : null)
                : (HybridEdgeLocalOperationBoundPrintJobStatesV1.PrintAckUncertain, SpoolReceiptInvalidErrorCode);
        }
        catch (RawPrintNotSubmittedException exception)
        {
            (state, errorCode) = string.Equals(exception.ReasonCode,
                HybridEdgeLocalOperationBoundPrintJobStatesV1.NotSubmittedErrorCode, StringComparison.Ordinal)
                ? (HybridEdgeLocalOperationBoundPrintJobStatesV1.Quarantined, exception.ReasonCode)
                : (reprint ? HybridEdgeLocalOperationBoundPrintJobStatesV1.PrintAckUncertain
                    : HybridEdgeLocalOperationBoundPrintJobStatesV1.Pending, exception.ReasonCode);
        }
        catch (RawPrintAckUncertainException exception)
        {
            (state, errorCode) = (HybridEdgeLocalOperationBoundPrintJobStatesV1.PrintAckUncertain, exception.ReasonCode);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            (state, errorCode) = (HybridEdgeLocalOperationBoundPrintJobStatesV1.PrintAckUncertain, UnclassifiedFailureErrorCode);
        }

        await _store.CompleteExecutionAsync(job.LocalJobId, attempt, state, errorCode,
            _time.GetUtcNow().ToUniversalTime(), CancellationToken.None).ConfigureAwait(false);
        return state switch
        {
            "printed_waiting_cloud" => HybridEdgeLocalOperationBoundPrintDispatchOutcomeV1.PrintedWaitingCloud,
            HybridEdgeLocalOperationBoundPrintJobStatesV1.PrintAckUncertain => HybridEdgeLocalOperationBoundPrintDispatchOutcomeV1.PrintAckUncertain,
            HybridEdgeLocalOperationBoundPrintJobStatesV1.Quarantined => HybridEdgeLocalOperationBoundPrintDispatchOutcomeV1.Quarantined,
            _ => HybridEdgeLocalOperationBoundPrintDispatchOutcomeV1.Deferred,
        };
    }
}
