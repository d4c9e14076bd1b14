/*
 * Settles a claimed local-current payment dispatch inside one SQLite write transaction, turning
 * the dispatcher's completion into journal state, status events and staff-facing outcomes.
 * CompleteClaimAsync checks both inputs, takes the background writer lease, and then, for each
 * completion kind, appends a status event and moves the journal row out of 'dispatching'. That
 * update matches only while the claim's attempt, token hash, dispatcher and unexpired lease all
 * still hold. Acked completions also store the verified response and may record rebase outcomes
 * and cloud rebuild markers. Retries are rescheduled with the cloud's time or a local back-off,
 * while rejections and quarantines record money notices and, outside Simple Trust, reject the
 * pending dependent suffix.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Data;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
{
    /// <summary>
    /// Applies one completion to the claim it answers. Inputs are checked before any connection is
    /// opened. Every database write then shares a single transaction, so the status event, the
    /// journal update and any outcomes either all commit or all roll back. Committed events are
    /// published only after the commit succeeds.
    /// </summary>
    public async Task CompleteClaimAsync(
        HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim,
        HybridEdgeLocalCurrentPaymentDispatchCompletionV1 completion,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(claim);
        ArgumentNullException.ThrowIfNull(completion);
        // Both validators throw on the first bad field, so a malformed claim or completion never
        // reaches the database or the writer queue.
        ValidateLocalCurrentDispatchClaim(claim);
        ValidateLocalCurrentDispatchCompletion(completion);
        // A single timestamp is taken once and reused for the status events, the updated_at and
        // acked_at columns, and the lease-expiry comparison, so every row written here carries the
        // same instant.
        var now = RequireStrictUtcNow("local-current payment completion");
        var nowText = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now);

        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // The writer lease is declared after the connection and before the transaction. Disposal
        // therefore releases it after the transaction is disposed and before the connection
        // closes, so the writer queue is held for the whole write.
        using var writerLease = await _database.WriterQueue.AcquireBackgroundAsync(
            cancellationToken).ConfigureAwait(false);
        // A non-deferred transaction is requested so that the write intent is taken at the start
        // rather than at the first write.
        await using var transaction = connection.BeginTransaction(false);
        var committed = false;
        // Starts as an empty array so the zeroing in the finally block is harmless on the retry,
        // rejected and quarantined paths, which never fill it.
        var responseBytes = Array.Empty<byte>();
        // Defaults to an empty list so the second publish after commit sends nothing unless a
        // rejected payment's dependents were actually moved.
        var dependentStatusEvents =
            Array.Empty<LocalNodeDurableEventWriteResult>() as
                IReadOnlyList<LocalNodeDurableEventWriteResult>;
        try
        {
            await RequireLocalCurrentSourceSchemaAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            string? retryAtUtc = null;
            string stateToAudit;
            LocalNodeDurableEventWriteResult statusEvent;
            // Each handled branch assigns statusEvent and stateToAudit before it breaks. The
            // validator has already rejected undefined kinds, so the default arm is reached only
            // by a defined kind that no case lists.
            switch (completion.Kind)
            {
                case HybridEdgeLocalCurrentPaymentDispatchCompletionKindV1.Acked:
                    // The response is checked against the claim and serialized before anything is
                    // written. The returned bytes belong to this method and are wiped in the
                    // finally block.
                    responseBytes = ValidateAckedLocalCurrentResponse(claim, completion);
                    stateToAudit = "acked";
                    // The event is appended before the guarded journal update. If the update then
                    // finds the claim no longer owned and throws, the rollback removes this event
                    // as well.
                    statusEvent = await LocalNodeDurableEventStore
                        .AppendHybridEdgeCommandV2StatusAsync(
                            connection,
                            transaction,
                            claim.ReceiptId,
                            claim.BusinessId,
                            claim.NodeId,
                            stateToAudit,
                            nowText,
                            cancellationToken).ConfigureAwait(false);
                    await MarkLocalCurrentPaymentAckedAsync(
                        connection,
                        transaction,
                        claim,
                        responseBytes,
                        nowText,
                        cancellationToken).ConfigureAwait(false);
                    // The operation reached the cloud, so a staff notice
                    // raised while sync was ambiguous describes a condition
                    // that no longer exists.
                    await RemoveMoneyWaitingNoticeAsync(
                        connection,
                        transaction,
                        claim.OperationId,
                        cancellationToken).ConfigureAwait(false);
                    // A rebased reversal records a hidden outcome carrying the reversed amount
                    // read from the response, and a rebuild marker typed 'payment.reversed'.
                    if (string.Equals(
                        completion.ReasonCode,
                        "local_current_reversal_rebased",
                        StringComparison.Ordinal))
                    {
                        await RecordSyncOutcomeAsync(
                            connection,
                            transaction,
                            claim.OperationId,
                            "payment.reversed",
                            "order",
                            claim.OrderStableSyncId,
                            ReversalRebasedOutcome,
                            canonicalResultJson: null,
                            nowText,
                            ReadReversedAmount(completion.Response!),
                            staffVisible: false,
                            cancellationToken).ConfigureAwait(false);
                        await RecordCloudRebuildMarkerAsync(
                            connection,
                            transaction,
                            claim,
                            "payment.reversed",
                            nowText,
                            cancellationToken).ConfigureAwait(false);
                    }
                    else if (HybridEdgeLocalCurrentPaymentCloudSenderV1
                        .IsRebasedPaymentReasonCode(completion.ReasonCode))
                    {
                        // Among rebased payment codes, only 'local_current_payment_overpaid'
                        // produces a staff-visible outcome, with the amount owed back. The other
                        // rebased codes record a hidden outcome with the payment amount, and
                        // courier collections record none.
                        var overpaid = string.Equals(
                            completion.ReasonCode,
                            "local_current_payment_overpaid",
                            StringComparison.Ordinal);
                        // The command type is read from the claim, not fixed, so the outcome and
                        // the rebuild marker are labelled with the payment's own operation type.
                        var commandType = ReadLocalCurrentPaymentCommandType(claim);
                        // A courier collection records no staff outcome of
                        // its own.
                        if (!string.Equals(
                            completion.ReasonCode,
                            "local_current_payment_courier_collected",
                            StringComparison.Ordinal))
                        {
                            await RecordSyncOutcomeAsync(
                                connection,
                                transaction,
                                claim.OperationId,
                                commandType,
                                "order",
                                claim.OrderStableSyncId,
                                overpaid ? PaymentOverpaidOutcome : PaymentRebasedOutcome,
                                canonicalResultJson: null,
                                nowText,
                                overpaid
                                    ? ReadOwedBackAmount(claim, completion.Response!)
                                    : ReadPaymentAmount(completion.Response!),
                                staffVisible: overpaid,
                                cancellationToken).ConfigureAwait(false);
                        }
                        // Every rebased payment code gets a rebuild marker, including courier
                        // collections that skipped the outcome above.
                        await RecordCloudRebuildMarkerAsync(
                            connection,
                            transaction,
                            claim,
                            commandType,
                            nowText,
                            cancellationToken).ConfigureAwait(false);
                    }
                    else if (HybridEdgeLocalCurrentPaymentCloudSenderV1
                        .IsLocalCurrentRefundClaim(claim))
                    {
                        // A refund that was acked without a rebase reason still gets a rebuild
                        // marker, typed 'payment.refunded'.
                        await RecordCloudRebuildMarkerAsync(
                            connection,
                            transaction,
                            claim,
                            "payment.refunded",
                            nowText,
                            cancellationToken).ConfigureAwait(false);
                    }

                    break;
                case HybridEdgeLocalCurrentPaymentDispatchCompletionKindV1.Retry:
                    // A retry time supplied by the cloud is used as-is; it has already been
                    // checked as non-default strict UTC.
                    var scheduled = completion.RetryAtUtc;
                    if (scheduled is null)
                    {
                        // Without a retry time from the cloud, the local
                        // cadence provides a bounded back-off.
                        var priorRetries = await ReadLocalCurrentRetryCountAsync(
                            connection,
                            transaction,
                            claim,
                            cancellationToken).ConfigureAwait(false);
                        // For example, with a stored retry_count of 5 the exponent is (5 - 1) / 2
                        // = 2, so the delay is four times the initial failure back-off, capped by
                        // the maximum.
                        scheduled = now.Add(LocalCurrentRetryBackoff(priorRetries));
                    }

                    // Formatted the same way as nowText so that the stored next_attempt_at_utc
                    // matches the other timestamps in the journal.
                    retryAtUtc = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(scheduled.Value);
                    stateToAudit = "pending";
                    statusEvent = await LocalNodeDurableEventStore
                        .AppendHybridEdgeCommandV2StatusAsync(
                            connection,
                            transaction,
                            claim.ReceiptId,
                            claim.BusinessId,
                            claim.NodeId,
                            stateToAudit,
                            nowText,
                            cancellationToken).ConfigureAwait(false);
                    // Returns the row to 'pending', clears the dispatch lease columns and
                    // increments retry_count, all only if this claim still owns the row.
                    await MarkLocalCurrentPaymentPendingAsync(
                        connection,
                        transaction,
                        claim,
                        completion.ReasonCode,
                        retryAtUtc,
                        nowText,
                        cancellationToken).ConfigureAwait(false);
                    break;
                case HybridEdgeLocalCurrentPaymentDispatchCompletionKindV1.Rejected:
                case HybridEdgeLocalCurrentPaymentDispatchCompletionKindV1.Quarantined:
                    // Both terminal kinds share the event and the journal update; the kind then
                    // decides which notices and outcomes follow.
                    var terminalState = completion.Kind == HybridEdgeLocalCurrentPaymentDispatchCompletionKindV1.Rejected
                        ? "rejected"
                        : "quarantined";
                    stateToAudit = terminalState;
                    statusEvent = await LocalNodeDurableEventStore
                        .AppendHybridEdgeCommandV2StatusAsync(
                            connection,
                            transaction,
                            claim.ReceiptId,
                            claim.BusinessId,
                            claim.NodeId,
                            stateToAudit,
                            nowText,
                            cancellationToken).ConfigureAwait(false);
                    await MarkLocalCurrentPaymentTerminalAsync(
                        connection,
                        transaction,
                        claim,
                        completion.ReasonCode,
                        terminalState,
                        nowText,
                        cancellationToken).ConfigureAwait(false);
                    // Under Simple Trust a quarantined payment raises a single
                    // money-waiting notice for staff.
                    var raiseMoneyWaitingNotice =
                        completion.Kind == HybridEdgeLocalCurrentPaymentDispatchCompletionKindV1.Quarantined
                        && IsSimpleTrustActive
                        && !await HasMoneyWaitingNoticeAsync(
                            connection,
                            transaction,
                            claim.OperationId,
                            cancellationToken).ConfigureAwait(false);
                    // The existence check keeps repeated quarantines of the same operation to one
                    // notice. The notice is keyed by the prefix plus the operation id, which is
                    // the key RemoveMoneyWaitingNoticeAsync uses to clear it later on an ack or a
                    // rejection.
                    if (raiseMoneyWaitingNotice)
                    {
                        var (_, attemptedType, attemptedAmount) = LocalCurrentMoneyNotApplied(claim);
                        await RecordSyncOutcomeAsync(
                            connection,
                            transaction,
                            claim.OperationId,
                            attemptedType,
                            "order",
                            claim.OrderStableSyncId,
                            MoneyWaitingOutcome,
                            canonicalResultJson: null,
                            nowText,
                            attemptedAmount,
                            staffVisible: false,
                            cancellationToken,
                            attentionId: MoneyWaitingNoticePrefix + claim.OperationId).ConfigureAwait(false);
                    }

                    // A rejection first clears any waiting notice an earlier quarantine raised. It
                    // then records the not-applied reason and attempted amount as a staff-visible
                    // outcome.
                    if (completion.Kind == HybridEdgeLocalCurrentPaymentDispatchCompletionKindV1.Rejected)
                    {
                        await RemoveMoneyWaitingNoticeAsync(
                            connection,
                            transaction,
                            claim.OperationId,
                            cancellationToken).ConfigureAwait(false);
                        var (reason, attemptedType, attemptedAmount) =
                            LocalCurrentMoneyNotApplied(claim);
                        await RecordSyncOutcomeAsync(
                            connection,
                            transaction,
                            claim.OperationId,
                            attemptedType,
                            "order",
                            claim.OrderStableSyncId,
                            reason,
                            canonicalResultJson: null,
                            nowText,
                            attemptedAmount,
                            staffVisible: true,
                            cancellationToken).ConfigureAwait(false);
                    }

                    // Only outside Simple Trust does a rejection cascade: later pending
                    // local-current payments chained behind this one are rejected in the same
                    // transaction.
                    if (completion.Kind == HybridEdgeLocalCurrentPaymentDispatchCompletionKindV1.Rejected
                        && !IsSimpleTrustActive)
                    {
                        dependentStatusEvents = await MarkLocalCurrentDependentSuffixRejectedAsync(
                            connection,
                            transaction,
                            claim.OperationId,
                            nowText,
                            cancellationToken).ConfigureAwait(false);
                    }

                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(completion));
            }

            // Publishing follows the commit, so subscribers never see an event whose rows were
            // rolled back. committed is set first so that a failure while publishing does not
            // attempt a rollback of a finished transaction.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            committed = true;
            PublishCommitted(statusEvent);
            PublishCommitted(dependentStatusEvents);
        }
        catch
        {
            // Rollback runs only when the commit has not happened. It uses CancellationToken.None
            // so that a cancelled caller token cannot skip undoing the partial writes.
            if (!committed)
            {
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }

            throw;
        }
        finally
        {
            // Runs on success and failure alike, wiping the serialized response from memory after
            // it has been written or abandoned.
            CryptographicOperations.ZeroMemory(responseBytes);
        }
    }

    /// <summary>
    /// Rejects every pending local-current operation that depends on the rejected one, directly or
    /// transitively, through 'aggregate_fifo' edges. It returns one status event per rejected row
    /// for publishing after commit.
    /// </summary>
    private static async Task<IReadOnlyList<LocalNodeDurableEventWriteResult>>
        MarkLocalCurrentDependentSuffixRejectedAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            string rejectedOperationId,
            string nowText,
            CancellationToken cancellationToken)
    {
        // All rows are read into memory first, so the reader is closed before the per-row updates
        // run on the same connection and transaction.
        var dependents = new List<(
            string OperationId,
            string ReceiptId,
            int BusinessId,
            string NodeId)>();
        await using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            // The recursive CTE starts with direct dependents of the rejected operation and then
            // follows dependency edges from each found operation. Every step is limited to
            // 'aggregate_fifo' edges into local-current rows. UNION drops duplicates, which also
            // ends the walk if edges loop back. The walk passes through rows in any transport
            // state, but only pending rows are returned, ordered by local_sequence. For example,
            // with chain A→B→C where B is already acked, rejecting A still returns C if C is
            // pending.
            select.CommandText = """
WITH RECURSIVE dependent_suffix(operation_id) AS (
    SELECT dependency.operation_id
    FROM hybrid_edge_command_v2_dependencies AS dependency
    INNER JOIN hybrid_edge_command_v2_journal AS dependent
      ON dependent.operation_id = dependency.operation_id
    WHERE dependency.prerequisite_operation_id =
              $rejectedOperationId
      AND dependency.dependency_kind = 'aggregate_fifo'
      AND dependent.source_kind = $sourceKind

    UNION

    SELECT dependency.operation_id
    FROM hybrid_edge_command_v2_dependencies AS dependency
    INNER JOIN dependent_suffix AS predecessor
      ON predecessor.operation_id =
              dependency.prerequisite_operation_id
    INNER JOIN hybrid_edge_command_v2_journal AS dependent
      ON dependent.operation_id = dependency.operation_id
    WHERE dependency.dependency_kind = 'aggregate_fifo'
      AND dependent.source_kind = $sourceKind
)
SELECT journal.operation_id,
       journal.receipt_id,
       journal.business_id,
       journal.node_id
FROM hybrid_edge_command_v2_journal AS journal
INNER JOIN dependent_suffix
  ON dependent_suffix.operation_id = journal.operation_id
WHERE journal.source_kind = $sourceKind
  AND journal.transport_state = 'pending'
ORDER BY journal.local_sequence;
""";
            AddParameter(select, "$rejectedOperationId", rejectedOperationId);
            AddParameter(select, "$sourceKind", "local-current");
            // business_id is read with GetInt32, so the column must hold values that fit in an
            // int.
            await using var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                dependents.Add((
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetInt32(2),
                    reader.GetString(3)));
            }
        }

        // Sized to the dependent count because exactly one event is added per dependent.
        var statusEvents = new List<LocalNodeDurableEventWriteResult>(dependents.Count);
        foreach (var dependent in dependents)
        {
            // As in the main path, the event is appended before the update, so a failed update
            // rolls the event back together with everything else.
            statusEvents.Add(await LocalNodeDurableEventStore
                .AppendHybridEdgeCommandV2StatusAsync(
                    connection,
                    transaction,
                    dependent.ReceiptId,
                    dependent.BusinessId,
                    dependent.NodeId,
                    "dependency_rejected",
                    nowText,
                    cancellationToken).ConfigureAwait(false));
            await using var update = connection.CreateCommand();
            update.Transaction = transaction;
            // The update repeats the pending check and clears the dispatch lease columns. A row
            // that changed state since the select therefore matches zero rows instead of being
            // overwritten.
            update.CommandText = """
UPDATE hybrid_edge_command_v2_journal
SET transport_state = 'dependency_rejected',
    next_attempt_at_utc = NULL,
    last_error_code = $reasonCode,
    source_dispatch_attempt_id = NULL,
    source_dispatch_claim_token_sha256 = NULL,
    source_dispatcher_id = NULL,
    source_dispatch_expires_at_utc = NULL,
    updated_at_utc = $updatedAtUtc
WHERE operation_id = $operationId
  AND source_kind = $sourceKind
  AND transport_state = 'pending';
""";
            AddParameter(update, "$reasonCode", LocalCurrentDependencyRejectedReason);
            AddParameter(update, "$updatedAtUtc", nowText);
            AddParameter(update, "$operationId", dependent.OperationId);
            AddParameter(update, "$sourceKind", "local-current");
            // Anything other than one affected row throws, which fails the whole completion and
            // rolls back the rejection itself, not just this dependent.
            if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                throw new InvalidDataException(
                    "The local-current dependent payment was not rejected exactly once.");
            }
        }

        return statusEvents;
    }

    /// <summary>
    /// Checks the claim's shape only: identifier formats, lengths, hash formats and numeric ranges.
    /// Ownership of the journal row is enforced later by the guarded updates.
    /// </summary>
    private static void ValidateLocalCurrentDispatchClaim(
        HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim)
    {
        ValidateCanonicalGuid(claim.OperationId, nameof(claim));
        ValidateCanonicalGuid(claim.ReceiptId, nameof(claim));
        ValidateCanonicalGuid(claim.UserId, nameof(claim));
        ValidateCanonicalGuid(claim.OrderStableSyncId, nameof(claim));
        ValidateCanonicalGuid(claim.AttemptId, nameof(claim));
        ValidateLocalCurrentIdempotencyKey(claim.IdempotencyKey);
        ValidateLocalCurrentDeviceId(claim.DeviceId);
        ValidateBoundedIdentity(claim.NodeId, 128, nameof(claim));
        ValidateBoundedIdentity(claim.DispatcherId, MaximumRebasedOrders, nameof(claim));
        ValidateSha256(claim.ResultSha256, nameof(claim));
        ValidateSha256(claim.ClaimTokenSha256, nameof(claim));
        // LocalSequence and ExpectedOrderRevision must lie in 1 through long.MaxValue - 1. The
        // payment JSON must be present, non-empty and within
        // MaximumCanonicalPaymentOperationBytes. The 'is not > 0' pattern also rejects a missing
        // RoleVersion.
        if (claim.BusinessId <= 0
            || claim.RoleVersion is not > 0
            || claim.LocalSequence is <= 0 or long.MaxValue
            || claim.ExpectedOrderRevision is <= 0 or long.MaxValue
            || claim.CanonicalPaymentJsonUtf8 is null
            || claim.CanonicalPaymentJsonUtf8.Length == 0
            || claim.CanonicalPaymentJsonUtf8.Length > MaximumCanonicalPaymentOperationBytes)
        {
            throw new ArgumentException(
                "The local-current payment dispatch claim is invalid.",
                nameof(claim));
        }

        // The canonical local result is checked last, after every other field has passed.
        ValidateCanonicalLocalResult(claim.CanonicalLocalResultJsonUtf8);
    }

    /// <summary>
    /// Enforces which evidence each kind may carry. Acked needs a response and no retry time, Retry
    /// may carry a retry time but no response, and Rejected or Quarantined carry neither.
    /// </summary>
    private static void ValidateLocalCurrentDispatchCompletion(
        HybridEdgeLocalCurrentPaymentDispatchCompletionV1 completion)
    {
        if (!Enum.IsDefined(completion.Kind))
        {
            throw new ArgumentOutOfRangeException(nameof(completion));
        }

        ValidateLocalCurrentReasonCode(completion.ReasonCode);
        // A supplied retry time must be non-default and have a zero offset, so a local-offset time
        // such as 10:00+02:00 is refused rather than converted.
        if (completion.RetryAtUtc is { } retryAt
            && (retryAt == default || retryAt.Offset != TimeSpan.Zero))
        {
            throw new ArgumentException(
                "The local-current retry time must be strict UTC.",
                nameof(completion));
        }

        // An acknowledgement carrying a retry time is refused, so a single completion cannot both
        // ack and reschedule.
        if (completion.Kind == HybridEdgeLocalCurrentPaymentDispatchCompletionKindV1.Acked)
        {
            if (completion.Response is null || completion.RetryAtUtc is not null)
            {
                throw new ArgumentException(
                    "An acknowledged local-current completion requires one response.",
                    nameof(completion));
            }
        }
        else if (completion.Response is not null
            || (completion.Kind != HybridEdgeLocalCurrentPaymentDispatchCompletionKindV1.Retry
                && completion.RetryAtUtc is not null))
        {
            throw new ArgumentException(
                "The local-current completion evidence is invalid.",
                nameof(completion));
        }
    }

    /// <summary>
    /// Accepts 1 to 128 characters drawn only from lowercase ASCII letters, digits, underscore,
    /// hyphen and period. For example, 'local_current_payment_overpaid' passes, while 'Overpaid' or
    /// a code containing a space throws.
    /// </summary>
    private static void ValidateLocalCurrentReasonCode(string? reasonCode)
    {
        if (reasonCode is null || reasonCode.Length is <= 0 or > 128
            || reasonCode.Any(character => character is not (>= 'a' and <= 'z'
                or >= '0' and <= '9' or '_' or '-' or '.')))
        {
            throw new ArgumentException(
                "The local-current completion reason is invalid.",
                nameof(reasonCode));
        }
    }

    /// <summary>
    /// Binds the cloud response to the exact claim before it is trusted, then returns its canonical
    /// UTF-8 bytes, which the caller must zero.
    /// </summary>
    private static byte[] ValidateAckedLocalCurrentResponse(
        HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim,
        HybridEdgeLocalCurrentPaymentDispatchCompletionV1 completion)
    {
        var response = completion.Response
            ?? throw new ArgumentException(
                "The local-current acknowledgement has no response.",
                nameof(completion));
        // Only 'applied' or 'replayed' dispositions are accepted. The response must echo the
        // completion's reason code and the claim's operation id, idempotency key, receipt id,
        // local sequence and expected revision. The result hash goes through the fixed-time
        // comparison helper, and the cloud sender must also report verified applied-or-replayed
        // evidence for this claim.
        if (response.Disposition is not ("applied" or "replayed")
            || !string.Equals(
                completion.ReasonCode,
                response.ReasonCode,
                StringComparison.Ordinal)
            || !string.Equals(response.OperationId, claim.OperationId, StringComparison.Ordinal)
            || !string.Equals(response.IdempotencyKey, claim.IdempotencyKey, StringComparison.Ordinal)
            || !string.Equals(response.LocalReceiptId, claim.ReceiptId, StringComparison.Ordinal)
            || response.LocalSequence != claim.LocalSequence
            || response.ExpectedOrderRevision != claim.ExpectedOrderRevision
            || !FixedTimeSha256Equals(response.ResultSha256, claim.ResultSha256)
            || !HybridEdgeLocalCurrentPaymentCloudSenderV1
                .HasVerifiedCloudAppliedOrReplayedEvidence(claim, response))
        {
            throw new ArgumentException(
                "The local-current acknowledgement is not bound to its claim.",
                nameof(completion));
        }

        // The canonical form is produced only after binding succeeds, so a mismatched response is
        // never serialized.
        var canonical = response.GetCanonicalJsonUtf8();
        // Empty output or output above 98304 bytes is refused, and the buffer is wiped before
        // throwing because the caller never receives it to zero.
        if (canonical.Length is 0 or > 98304)
        {
            CryptographicOperations.ZeroMemory(canonical);
            throw new InvalidDataException(
                "The local-current acknowledgement response is oversized.");
        }

        return canonical;
    }

    /// <summary>
    /// Moves the claimed row to 'acked' and stores the response blob with its SHA-256. It clears
    /// the response signature, cloud receipt and watermark columns along with the dispatch lease
    /// fields.
    /// </summary>
    private static async Task MarkLocalCurrentPaymentAckedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim,
        byte[] responseBytes,
        string nowText,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The WHERE clause is the ownership check. The row must still be 'dispatching' under this
        // claim's attempt id, claim-token hash and dispatcher, with a lease expiry later than now.
        // A stolen, expired or already-settled claim matches no row.
        command.CommandText = """
UPDATE hybrid_edge_command_v2_journal
SET transport_state = 'acked',
    response_sha256 = $responseSha256,
    response_signing_key_id = NULL,
    response_signature = NULL,
    canonical_response_body = NULL,
    cloud_receipt_id = NULL,
    server_watermark = NULL,
    source_ack_response_blob = $sourceAckResponseBlob,
    acked_at_utc = $ackedAtUtc,
    next_attempt_at_utc = NULL,
    last_error_code = NULL,
    source_dispatch_attempt_id = NULL,
    source_dispatch_claim_token_sha256 = NULL,
    source_dispatcher_id = NULL,
    source_dispatch_expires_at_utc = NULL,
    updated_at_utc = $ackedAtUtc
WHERE operation_id = $operationId
  AND receipt_id = $receiptId
  AND source_kind = $sourceKind
  AND transport_state = 'dispatching'
  AND source_dispatch_attempt_id = $attemptId
  AND source_dispatch_claim_token_sha256 = $claimTokenSha256
  AND source_dispatcher_id = $dispatcherId
  AND source_dispatch_expires_at_utc > $ackedAtUtc;
""";
        // The stored hash is computed over the same bytes written as the blob, so both columns
        // describe one response.
        AddParameter(command, "$responseSha256", ComputeSha256(responseBytes));
        AddParameter(command, "$sourceAckResponseBlob", responseBytes);
        AddParameter(command, "$ackedAtUtc", nowText);
        AddClaimBindingParameters(command, claim);
        // Zero matched rows means the claim was lost. Throwing here rolls back the status event
        // and everything else already written in the transaction.
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The local-current acknowledgement no longer owns its claim.");
        }
    }

    /// <summary>
    /// Doubles the delay every two recorded retries. The exponent is clamped to 0 through 30, the
    /// result is capped at MaximumFailureBackoff, and it never falls below InitialFailureBackoff.
    /// For example, with a 1 s initial value and 60 s maximum, retry counts 0 to 2 give 1 s, 3 and
    /// 4 give 2 s, and 13 gives min(64 s, 60 s) = 60 s.
    /// </summary>
    private TimeSpan LocalCurrentRetryBackoff(long retryCount)
    {
        // Integer division truncates toward zero, so a count of 0 gives (-1) / 2 = 0 and the clamp
        // keeps the exponent at zero.
        var exponent = (int)Math.Clamp((retryCount - 1) / 2, 0, 30);
        var milliseconds = Math.Min(
            _dispatchWorkerOptions.InitialFailureBackoff.TotalMilliseconds * Math.Pow(2, exponent),
            _dispatchWorkerOptions.MaximumFailureBackoff.TotalMilliseconds);
        // The outer Max keeps the delay at InitialFailureBackoff even when the configured maximum
        // is smaller than the initial value.
        return TimeSpan.FromMilliseconds(Math.Max(
            milliseconds,
            _dispatchWorkerOptions.InitialFailureBackoff.TotalMilliseconds));
    }

    /// <summary>
    /// Reads the stored retry count for the claim's operation and receipt, with no lease check;
    /// ownership is enforced afterwards by the pending update.
    /// </summary>
    private static async Task<long> ReadLocalCurrentRetryCountAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT retry_count FROM hybrid_edge_command_v2_journal
WHERE operation_id = $operationId AND receipt_id = $receiptId;
""";
        AddParameter(command, "$operationId", claim.OperationId);
        AddParameter(command, "$receiptId", claim.ReceiptId);
        // A missing row or a non-integer value, such as NULL, yields 0, which
        // LocalCurrentRetryBackoff maps to the initial delay.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is long value
            ? value
            : 0;
    }

    /// <summary>
    /// Returns an owned dispatching row to 'pending' with the next attempt time and reason code,
    /// and releases the dispatch lease so another attempt can claim the row later.
    /// </summary>
    private static async Task MarkLocalCurrentPaymentPendingAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim,
        string reasonCode,
        string retryAtUtc,
        string nowText,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // retry_count is incremented inside the guarded update, so a retry that lost its claim
        // does not count toward the back-off.
        command.CommandText = """
UPDATE hybrid_edge_command_v2_journal
SET transport_state = 'pending',
    retry_count = retry_count + 1,
    next_attempt_at_utc = $retryAtUtc,
    last_error_code = $reasonCode,
    source_dispatch_attempt_id = NULL,
    source_dispatch_claim_token_sha256 = NULL,
    source_dispatcher_id = NULL,
    source_dispatch_expires_at_utc = NULL,
    updated_at_utc = $updatedAtUtc
WHERE operation_id = $operationId
  AND receipt_id = $receiptId
  AND source_kind = $sourceKind
  AND transport_state = 'dispatching'
  AND source_dispatch_attempt_id = $attemptId
  AND source_dispatch_claim_token_sha256 = $claimTokenSha256
  AND source_dispatcher_id = $dispatcherId
  AND source_dispatch_expires_at_utc > $updatedAtUtc;
""";
        AddParameter(command, "$retryAtUtc", retryAtUtc);
        AddParameter(command, "$reasonCode", reasonCode);
        AddParameter(command, "$updatedAtUtc", nowText);
        AddClaimBindingParameters(command, claim);
        // As with the ack path, failing to match exactly one owned row aborts the completion and
        // rolls back the appended pending event.
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The local-current retry no longer owns its claim.");
        }
    }

    /// <summary>
    /// Writes a terminal state for an owned dispatching row. It clears the next attempt time and
    /// the lease columns so the row cannot be rescheduled or re-claimed from these fields.
    /// </summary>
    private static async Task MarkLocalCurrentPaymentTerminalAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim,
        string reasonCode,
        string terminalState,
        string nowText,
        CancellationToken cancellationToken)
    {
        // The state is bound as a parameter, so this guard is what keeps the column limited to
        // 'rejected' or 'quarantined' on this path.
        if (terminalState is not ("rejected" or "quarantined"))
        {
            throw new ArgumentOutOfRangeException(nameof(terminalState));
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
UPDATE hybrid_edge_command_v2_journal
SET transport_state = $terminalState,
    next_attempt_at_utc = NULL,
    last_error_code = $reasonCode,
    source_dispatch_attempt_id = NULL,
    source_dispatch_claim_token_sha256 = NULL,
    source_dispatcher_id = NULL,
    source_dispatch_expires_at_utc = NULL,
    updated_at_utc = $updatedAtUtc
WHERE operation_id = $operationId
  AND receipt_id = $receiptId
  AND source_kind = $sourceKind
  AND transport_state = 'dispatching'
  AND source_dispatch_attempt_id = $attemptId
  AND source_dispatch_claim_token_sha256 = $claimTokenSha256
  AND source_dispatcher_id = $dispatcherId
  AND source_dispatch_expires_at_utc > $updatedAtUtc;
""";
        AddParameter(command, "$reasonCode", reasonCode);
        AddParameter(command, "$terminalState", terminalState);
        AddParameter(command, "$updatedAtUtc", nowText);
        AddClaimBindingParameters(command, claim);
        // Zero matched rows means the lease expired or passed to another attempt. Throwing keeps
        // the terminal event from committing without its state change.
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The local-current reconciliation state no longer owns its claim.");
        }
    }

    /// <summary>
    /// Supplies the six parameters that the ack, pending and terminal updates use to match the row
    /// to the claim. Those statements must keep these exact placeholder names, and each adds its
    /// own remaining values separately.
    /// </summary>
    private static void AddClaimBindingParameters(
        SqliteCommand command,
        HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim)
    {
        AddParameter(command, "$operationId", claim.OperationId);
        AddParameter(command, "$receiptId", claim.ReceiptId);
        AddParameter(command, "$sourceKind", "local-current");
        AddParameter(command, "$attemptId", claim.AttemptId);
        AddParameter(command, "$claimTokenSha256", claim.ClaimTokenSha256);
        AddParameter(command, "$dispatcherId", claim.DispatcherId);
    }
}
