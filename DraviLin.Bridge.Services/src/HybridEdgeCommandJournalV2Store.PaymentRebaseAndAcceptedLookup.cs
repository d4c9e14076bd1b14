/*
 * Moves quarantined local-current payment journal rows back to pending under narrow conditions,
 * and answers replay lookups for payment operations the journal already holds. Each requeue runs
 * in one SQLite transaction: re-read and check the candidate, replace the transport and quarantine
 * transition triggers with versions that admit the recovery move, append a pending status event,
 * update the row with a compare-and-set WHERE, reinstall the original trigger text, commit, and
 * only then publish the event. The rebase path also keeps a per-operation requeue counter in
 * local_node_metadata, which its candidate query reads back to limit how often and how soon a
 * payment is requeued. The accepted lookup validates the request, compares the stored identity and
 * command bytes with it, and returns result evidence parsed from the stored blob, zeroing the byte
 * buffers it reads along the way.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store : IHybridEdgeCommandDispatchStoreV2, IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Returns true only after committing a requeue of this exact candidate. It returns false when
    /// simple trust is off, when the session is no longer current, or when the fresh read no longer
    /// matches. It throws, after rolling back, when the candidate cannot be inlined into trigger
    /// text or when the update does not hit exactly one row.
    /// </summary>
    public async Task<bool> TryRequeuePaymentForRebaseAsync(
        HybridEdgeLocalCurrentPaymentRebaseCandidateV1 candidate,
        Func<bool> isCurrentSession,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(isCurrentSession);
        // The session is checked here, again after the re-read, and once more just before commit,
        // so a session change at any of these points abandons the work.
        if (!IsSimpleTrustActive || !isCurrentSession())
        {
            return false;
        }

        await using var connection = await _database.OpenConnectionAsync(cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        // Separates a failure after commit, such as one raised while publishing, from one before
        // it, so the catch rolls back only a transaction that is still open.
        var committed = false;
        try
        {
            // All queue, session and identity re-reads happen before the trigger
            // tunnel.
            var reread = await ReadPaymentRebaseCandidateAsync(
                connection, transaction, candidate.BusinessId, candidate.NodeId,
                RequireStrictUtcNow("local-current payment rebase"), cancellationToken);
            // ReadPaymentRebaseCandidateAsync returns only the lowest-sequence eligible row, or
            // null. The call gives up if nothing is eligible any more, if a different row now
            // comes first, or if its counts have moved since the caller read it.
            if (reread != candidate || !isCurrentSession())
            {
                return false;
            }

            // The original trigger texts are kept so they can be reinstalled verbatim before
            // commit. The extended versions exist only inside this transaction and are never
            // committed.
            var originalTransportTrigger = await ReadTransportTransitionTriggerAsync(
                connection, transaction, cancellationToken);
            var originalQuarantineTrigger = await ReadTransitionTriggerAsync(
                connection, transaction, QuarantineTransitionGuardTriggerName, cancellationToken);
            // Built before any trigger is replaced, so a candidate whose values fail validation
            // throws while the triggers are still untouched.
            var exactException = CreateExactPaymentRebaseException(candidate);
            // The same exact clause is added to both guards, so the one quarantined-to-pending
            // move has to pass the transport trigger and the quarantine trigger alike.
            await ReplaceTransportTransitionTriggerAsync(
                connection, transaction, TransportTransitionTriggerName,
                ExtendReversalRecoveryTrigger(originalTransportTrigger, exactException, afterNewFields: false),
                cancellationToken);
            await ReplaceTransportTransitionTriggerAsync(
                connection, transaction, QuarantineTransitionGuardTriggerName,
                ExtendReversalRecoveryTrigger(originalQuarantineTrigger, exactException, afterNewFields: true),
                cancellationToken);

            var nowText = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(
                RequireStrictUtcNow("local-current payment rebase"));
            // The status event is written inside the same transaction, so a rollback removes it
            // together with the row update.
            var statusEvent = await LocalNodeDurableEventStore.AppendHybridEdgeCommandV2StatusAsync(
                connection, transaction, candidate.ReceiptId,
                candidate.BusinessId, candidate.NodeId, "pending", nowText, cancellationToken);
            await using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                // The WHERE repeats every condition the candidate was read with, which makes this
                // a compare-and-set. For example, a row at retry_count 2 with last_error_code x
                // becomes pending with retry_count 3 and the PaymentRebaseRequeued code, and
                // next_attempt_at_utc is cleared.
                update.CommandText = """
                    UPDATE hybrid_edge_command_v2_journal
                    SET transport_state='pending', retry_count=retry_count+1,
                        next_attempt_at_utc=NULL, last_error_code=$reason, updated_at_utc=$now
                    WHERE operation_id=$operation AND receipt_id=$receipt AND local_sequence=$sequence
                      AND source_kind='local-current'
                      AND command_type IN ('payment.cash-created', 'payment.manual-created', 'payment.reversed', 'payment.refunded')
                      AND transport_state='quarantined' AND retry_count=$priorRetry AND last_error_code=$prior
                      AND source_dispatch_attempt_id IS NULL AND source_dispatch_claim_token_sha256 IS NULL
                      AND source_dispatcher_id IS NULL AND source_dispatch_expires_at_utc IS NULL
                      AND source_ack_response_blob IS NULL AND cloud_receipt_id IS NULL
                      AND server_watermark IS NULL AND acked_at_utc IS NULL;
                    """;
                AddParameter(update, "$operation", candidate.OperationId);
                AddParameter(update, "$receipt", candidate.ReceiptId);
                AddParameter(update, "$sequence", candidate.LocalSequence);
                AddParameter(update, "$priorRetry", candidate.RetryCount);
                AddParameter(update, "$prior", candidate.LastErrorCode);
                AddParameter(update, "$reason", PaymentRebaseRequeued);
                AddParameter(update, "$now", nowText);
                // Zero rows means the row changed after it was read. Throwing here lets the catch
                // roll back the trigger replacements as well.
                if (await update.ExecuteNonQueryAsync(cancellationToken) != 1)
                {
                    throw new InvalidDataException("The payment rebase candidate changed.");
                }
            }
            await using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                // An upsert of the requeue counter. It is stored as invariant text (Requeues 1 is
                // written as "2") and read back with CAST AS INTEGER under the key prefix plus the
                // operation id.
                update.CommandText = """
                    INSERT INTO local_node_metadata (key, value, updated_at_utc)
                    VALUES ($key, $value, $now)
                    ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at_utc = excluded.updated_at_utc;
                    """;
                AddParameter(update, "$key", PaymentRebaseRequeueKeyPrefix + candidate.OperationId);
                AddParameter(update, "$value", (candidate.Requeues + 1).ToString(CultureInfo.InvariantCulture));
                AddParameter(update, "$now", nowText);
                await update.ExecuteNonQueryAsync(cancellationToken);
            }
            // The triggers are restored in the reverse order of their replacement, and both are
            // restored before the commit.
            await ReplaceTransportTransitionTriggerAsync(
                connection, transaction, QuarantineTransitionGuardTriggerName, originalQuarantineTrigger,
                cancellationToken);
            await ReplaceTransportTransitionTriggerAsync(
                connection, transaction, TransportTransitionTriggerName, originalTransportTrigger, cancellationToken);
            // Returning here leaves the transaction uncommitted, so none of the trigger
            // replacements, the event or the writes become durable.
            if (!isCurrentSession())
            {
                return false;
            }
            await transaction.CommitAsync(cancellationToken);
            committed = true;
            // Publishing waits until after the commit, so listeners never see an event for a write
            // that was rolled back.
            PublishCommitted(statusEvent);
            return true;
        }
        catch
        {
            if (!committed)
            {
                // CancellationToken.None lets the rollback run even when cancellation caused the
                // failure.
                await transaction.RollbackAsync(CancellationToken.None);
            }
            throw;
        }
    }

    /// <summary>
    /// Re-queues the only quarantined local-current manual or cash payment whose Cloud result did
    /// not match, within the journal high-water mark of a fenced supervisor snapshot. Null when no
    /// single such payment exists. The temporary transition triggers admit exactly the cash
    /// recovery move and are restored before commit.
    /// </summary>
    internal async Task<RecoverableLocalCurrentCashCandidate?> TryRequeueSingleFencedResultMismatchPaymentAsync(
        int businessId,
        string nodeId,
        long journalHighWater,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nodeId);
        // Non-positive identifiers or a non-positive high-water mark end the call before any
        // writer turn or connection is taken.
        if (businessId <= 0 || journalHighWater <= 0)
        {
            return null;
        }

        // The background writer turn is held for the whole transaction and released when the
        // method exits, after commit or rollback.
        using var writerTurn = await _database.WriterQueue.AcquireBackgroundAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // A non-deferred transaction takes SQLite's write lock at begin rather than at the first
        // write, so the select and the update run against the same state.
        await using var transaction = connection.BeginTransaction(deferred: false);
        var committed = false;
        try
        {
            // Reading at most two rows is enough to tell exactly one candidate apart from several.
            var candidates = new List<RecoverableLocalCurrentCashCandidate>(2);
            await using (var select = connection.CreateCommand())
            {
                select.Transaction = transaction;
                // The retry bounds are the ones the temporary triggers accept.
                select.CommandText = """
                    SELECT operation_id, receipt_id, business_id, node_id, local_sequence,
                           retry_count, transport_state, last_error_code
                    FROM hybrid_edge_command_v2_journal
                    WHERE business_id = $business AND node_id = $node
                      AND source_kind = 'local-current'
                      AND command_type IN ('payment.manual-created', 'payment.cash-created')
                      AND transport_state = 'quarantined'
                      AND last_error_code = $reason
                      AND local_sequence <= $highWater
                      AND (retry_count = 1 OR (command_type = 'payment.cash-created' AND retry_count BETWEEN 1 AND 3))
                      AND cloud_receipt_id IS NULL AND server_watermark IS NULL AND acked_at_utc IS NULL
                    ORDER BY local_sequence
                    LIMIT 2;
                    """;
                AddParameter(select, "$business", businessId);
                AddParameter(select, "$node", nodeId);
                AddParameter(select, "$reason", RecoverablePaymentResultMismatchReason);
                AddParameter(select, "$highWater", journalHighWater);
                await using var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // The reader ordinals follow the SELECT column list, so any change there must
                    // change these as well.
                    candidates.Add(new RecoverableLocalCurrentCashCandidate(
                        reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetString(3),
                        reader.GetInt64(4), reader.GetInt64(5), reader.GetString(6), reader.GetString(7)));
                }
            }
            // Several matches are treated like none: the transaction is rolled back and the caller
            // gets null.
            if (candidates.Count != 1)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return null;
            }

            var candidate = candidates[0];
            var originalTransportTrigger = await ReadTransportTransitionTriggerAsync(
                connection, transaction, cancellationToken).ConfigureAwait(false);
            var originalQuarantineTrigger = await ReadTransitionTriggerAsync(
                connection, transaction, QuarantineTransitionGuardTriggerName, cancellationToken).ConfigureAwait(false);
            // Unlike the rebase path, these temporary triggers are built from the original trigger
            // text alone, with no candidate identity inlined.
            await ReplaceTransportTransitionTriggerAsync(
                connection, transaction, TransportTransitionTriggerName,
                CreateTemporaryCashRecoveryTransitionTrigger(originalTransportTrigger), cancellationToken)
                .ConfigureAwait(false);
            await ReplaceTransportTransitionTriggerAsync(
                connection, transaction, QuarantineTransitionGuardTriggerName,
                CreateTemporaryQuarantinedPaymentRecoveryGuard(originalQuarantineTrigger), cancellationToken)
                .ConfigureAwait(false);
            var nowText = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(
                RequireStrictUtcNow("fenced local-current payment recovery"));
            var statusEvent = await LocalNodeDurableEventStore.AppendHybridEdgeCommandV2StatusAsync(
                connection, transaction, candidate.ReceiptId, candidate.BusinessId, candidate.NodeId,
                "pending", nowText, cancellationToken).ConfigureAwait(false);
            await using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                // Besides the compare-and-set checks, this update clears the source dispatch and
                // ack columns. The select did not require those columns to be null.
                update.CommandText = """
                    UPDATE hybrid_edge_command_v2_journal
                    SET transport_state = 'pending', retry_count = retry_count + 1,
                        next_attempt_at_utc = NULL, last_error_code = $requeued,
                        source_dispatch_attempt_id = NULL, source_dispatch_claim_token_sha256 = NULL,
                        source_dispatcher_id = NULL, source_dispatch_expires_at_utc = NULL,
                        source_ack_response_blob = NULL, updated_at_utc = $now
                    WHERE operation_id = $operation AND receipt_id = $receipt AND local_sequence = $sequence
                      AND source_kind = 'local-current' AND transport_state = 'quarantined'
                      AND retry_count = $priorRetry AND last_error_code = $prior
                      AND cloud_receipt_id IS NULL AND server_watermark IS NULL AND acked_at_utc IS NULL;
                    """;
                AddParameter(update, "$requeued", CashRecoveryRequeuedReason);
                AddParameter(update, "$now", nowText);
                AddParameter(update, "$operation", candidate.OperationId);
                AddParameter(update, "$receipt", candidate.ReceiptId);
                AddParameter(update, "$sequence", candidate.LocalSequence);
                AddParameter(update, "$priorRetry", candidate.RetryCount);
                AddParameter(update, "$prior", candidate.LastErrorCode);
                if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    throw new InvalidDataException("The fenced payment recovery candidate changed.");
                }
            }
            await ReplaceTransportTransitionTriggerAsync(
                connection, transaction, QuarantineTransitionGuardTriggerName, originalQuarantineTrigger,
                cancellationToken).ConfigureAwait(false);
            await ReplaceTransportTransitionTriggerAsync(
                connection, transaction, TransportTransitionTriggerName, originalTransportTrigger,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            committed = true;
            PublishCommitted(statusEvent);
            // The returned value reflects the row as written, without reading it again. For
            // example, retry 1 becomes 2, the state becomes pending and the code becomes
            // CashRecoveryRequeuedReason.
            return candidate with
            {
                TransportState = "pending",
                RetryCount = candidate.RetryCount + 1,
                LastErrorCode = CashRecoveryRequeuedReason
            };
        }
        catch
        {
            if (!committed)
            {
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }
            throw;
        }
    }

    /// <summary>
    /// Returns the lowest-sequence row for the business and node that may be rebased now, with its
    /// requeue counter, or null. Both the requeue path and its caller rely on this one query to
    /// decide eligibility.
    /// </summary>
    private static async Task<HybridEdgeLocalCurrentPaymentRebaseCandidateV1?> ReadPaymentRebaseCandidateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        await using var select = connection.CreateCommand();
        select.Transaction = transaction;
        // A counter of 0 or 1 qualifies at once, because $maximumRequeues is 2. At 2 or more, the
        // counter row must be older than $slowDue and still below the total cap. Any earlier
        // command on the same order that is not acked, rejected or dependency_rejected blocks the
        // candidate. Time bounds are compared as formatted text.
        select.CommandText = """
            SELECT candidate.operation_id, candidate.receipt_id, candidate.local_sequence,
                   candidate.retry_count, candidate.last_error_code,
                   COALESCE((SELECT CAST(requeues.value AS INTEGER) FROM local_node_metadata requeues
                       WHERE requeues.key = $requeuePrefix || candidate.operation_id), 0)
            FROM hybrid_edge_command_v2_journal candidate
            WHERE candidate.business_id=$business AND candidate.node_id=$node
              AND candidate.source_kind='local-current'
              AND candidate.command_type IN ('payment.cash-created', 'payment.manual-created', 'payment.reversed', 'payment.refunded')
              AND candidate.aggregate_type='order' AND candidate.branch_id IS NULL
              AND candidate.transport_state='quarantined'
              -- Quarantined within the last 72 hours.
              AND candidate.updated_at_utc >= $quarantineWindowStart
              -- Every conflict code; it goes into the
              -- temporary trigger's text, so only the reason-code alphabet.
              AND length(candidate.last_error_code) BETWEEN 1 AND 128
              AND candidate.last_error_code NOT GLOB '*[^a-z0-9._-]*'
              AND candidate.retry_count >= 1
              AND (COALESCE((SELECT CAST(requeues.value AS INTEGER) FROM local_node_metadata requeues
                  WHERE requeues.key = $requeuePrefix || candidate.operation_id), 0) < $maximumRequeues
                -- Then the slow timer, 30 minutes after the last
                -- requeue, up to the fixed number of requeues.
                OR EXISTS (SELECT 1 FROM local_node_metadata requeues
                  WHERE requeues.key = $requeuePrefix || candidate.operation_id
                    AND CAST(requeues.value AS INTEGER) < $maximumTotalRequeues
                    AND requeues.updated_at_utc <= $slowDue))
              AND candidate.source_dispatch_attempt_id IS NULL AND candidate.source_dispatch_claim_token_sha256 IS NULL
              AND candidate.source_dispatcher_id IS NULL AND candidate.source_dispatch_expires_at_utc IS NULL
              AND candidate.source_ack_response_blob IS NULL AND candidate.cloud_receipt_id IS NULL
              AND candidate.server_watermark IS NULL AND candidate.acked_at_utc IS NULL
              AND NOT EXISTS (SELECT 1 FROM hybrid_edge_command_v2_dispatch_claims claim
                  WHERE claim.operation_id=candidate.operation_id)
              -- As for a reversal: a predecessor Cloud rejected no longer holds it.
              AND NOT EXISTS (SELECT 1 FROM hybrid_edge_command_v2_journal predecessor
                  WHERE predecessor.business_id=candidate.business_id
                    AND predecessor.aggregate_type='order' AND predecessor.aggregate_id=candidate.aggregate_id
                    AND predecessor.local_sequence<candidate.local_sequence
                    AND predecessor.transport_state NOT IN ('acked', 'rejected', 'dependency_rejected'))
            ORDER BY candidate.local_sequence LIMIT 1;
            """;
        AddParameter(select, "$business", businessId);
        AddParameter(select, "$node", nodeId);
        AddParameter(select, "$requeuePrefix", PaymentRebaseRequeueKeyPrefix);
        // The literal 2 is the number of requeues allowed before the slow timer applies.
        AddParameter(select, "$maximumRequeues", 2);
        AddParameter(select, "$maximumTotalRequeues", MaximumTotalPaymentRebaseRequeues);
        AddParameter(
            select, "$slowDue",
            HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now - SlowPaymentRebaseInterval));
        AddParameter(select, "$quarantineWindowStart",
            HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now - MoneyRequeueQuarantineWindow));
        await using var reader = await select.ExecuteReaderAsync(cancellationToken);
        // Column 5 is the requeue counter, defaulted to 0 by COALESCE when no metadata row exists.
        return await reader.ReadAsync(cancellationToken)
            ? new HybridEdgeLocalCurrentPaymentRebaseCandidateV1(
                businessId, nodeId, reader.GetString(0), reader.GetString(1),
                reader.GetInt64(2), reader.GetInt32(3), reader.GetString(4), reader.GetInt32(5))
            : null;
    }

    /// <summary>
    /// A shared FROM and WHERE fragment for unclaimed, quarantined local-current money rows last
    /// updated before $windowStart. The caller must bind $business, $node and $windowStart.
    /// COALESCE keeps rows with a NULL error code, which a bare NOT IN would drop.
    /// </summary>
    private static string ExpiredMoneyQuarantineFromWhereSql =>
        $"""
        FROM hybrid_edge_command_v2_journal AS candidate
        WHERE business_id = $business AND node_id = $node
          AND source_kind = 'local-current'
          AND command_type IN {RequeuedMoneyCommandTypes}
          AND aggregate_type = 'order'
          AND transport_state = 'quarantined'
          AND updated_at_utc < $windowStart
          AND COALESCE(last_error_code, '') NOT IN {OnCloudMoneyConflictCodesSql}
          AND source_dispatch_attempt_id IS NULL AND source_dispatch_claim_token_sha256 IS NULL
          AND source_dispatcher_id IS NULL AND source_dispatch_expires_at_utc IS NULL
          AND cloud_receipt_id IS NULL AND acked_at_utc IS NULL
          AND NOT EXISTS (SELECT 1 FROM hybrid_edge_command_v2_dispatch_claims claim
              WHERE claim.operation_id = candidate.operation_id)
        """;

    /// <summary>
    /// Builds a SQL boolean clause that admits only the quarantined-to-rejected move of one
    /// identified row, with MoneyQuarantineExpiredReason and an unchanged retry count. Its values
    /// are inlined into trigger text.
    /// </summary>
    private static string CreateExactQuarantineExpiryException(
        int businessId, string operationId, string receiptId)
    {
        // The operation id is inlined without escaping, so it must first pass canonical GUID
        // validation.
        ValidateCanonicalGuid(operationId, nameof(operationId));
        if (businessId <= 0 || receiptId.Length is < 1 or > 128)
        {
            throw new InvalidDataException("Invalid quarantine expiry identity.");
        }
        // Doubling single quotes keeps the receipt inside one SQL string literal, so a'b becomes
        // 'a''b'.
        var escaped = receiptId.Replace("'", "''", StringComparison.Ordinal);
        // businessId is inlined as a literal, not a parameter: the trigger body
        // outlives this execution, where a bound value is gone — an unmatched
        // $param inside a statement body would reject every later UPDATE.
        return $"""
            (OLD.operation_id='{operationId}' AND OLD.receipt_id='{escaped}'
             AND OLD.business_id={businessId.ToString(CultureInfo.InvariantCulture)}
             AND OLD.source_kind='local-current'
             AND OLD.command_type IN {RequeuedMoneyCommandTypes}
             AND OLD.transport_state='quarantined' AND NEW.transport_state='rejected'
             AND NEW.last_error_code='{MoneyQuarantineExpiredReason}'
             AND NEW.retry_count=OLD.retry_count AND NEW.next_attempt_at_utc IS NULL
             AND NEW.cloud_receipt_id IS NULL AND NEW.server_watermark IS NULL AND NEW.acked_at_utc IS NULL)
            """;
    }

    /// <summary>
    /// Builds the clause that admits exactly one rebase move of this candidate. Requeues must be
    /// below the total cap because this requeue adds one to it, and the error code must fit the
    /// reason alphabet because it is inlined unescaped.
    /// </summary>
    private static string CreateExactPaymentRebaseException(
        HybridEdgeLocalCurrentPaymentRebaseCandidateV1 candidate)
    {
        ValidateCanonicalGuid(candidate.OperationId, nameof(candidate.OperationId));
        if (candidate.LocalSequence <= 0 || candidate.BusinessId <= 0
            || candidate.ReceiptId.Length is < 1 or > 128
            || candidate.RetryCount < 1
            || candidate.Requeues is < 0 or >= MaximumTotalPaymentRebaseRequeues
            || !IsReasonCodeAlphabet(candidate.LastErrorCode))
        {
            throw new InvalidDataException("Invalid payment rebase identity.");
        }
        var receipt = candidate.ReceiptId.Replace("'", "''", StringComparison.Ordinal);
        // prior and next pin the retry increment, so RetryCount 2 gives OLD.retry_count=2 AND
        // NEW.retry_count=3, matching retry_count+1 in the UPDATE.
        var prior = candidate.RetryCount.ToString(CultureInfo.InvariantCulture);
        var next = (candidate.RetryCount + 1).ToString(CultureInfo.InvariantCulture);
        // businessId is inlined as a literal, not a parameter: the trigger body
        // outlives this execution, where a bound value is gone — an unmatched
        // $param inside a statement body would reject every later UPDATE.
        return
            $"""
            (OLD.operation_id='{candidate.OperationId}' AND OLD.receipt_id='{receipt}'
             AND OLD.local_sequence={candidate.LocalSequence.ToString(CultureInfo.InvariantCulture)}
             AND OLD.business_id={candidate.BusinessId.ToString(CultureInfo.InvariantCulture)}
             AND OLD.source_kind='local-current'
             AND OLD.command_type IN {RequeuedMoneyCommandTypes}
             AND OLD.transport_state='quarantined' AND OLD.retry_count={prior}
             AND OLD.last_error_code='{candidate.LastErrorCode}' AND NEW.transport_state='pending'
             AND NEW.retry_count={next} AND NEW.last_error_code='{PaymentRebaseRequeued}'
             AND NEW.next_attempt_at_utc IS NULL AND NEW.source_dispatch_attempt_id IS NULL
             AND NEW.source_dispatch_claim_token_sha256 IS NULL AND NEW.source_dispatcher_id IS NULL
             AND NEW.source_dispatch_expires_at_utc IS NULL AND NEW.source_ack_response_blob IS NULL
             AND NEW.cloud_receipt_id IS NULL AND NEW.server_watermark IS NULL AND NEW.acked_at_utc IS NULL)
            """;
    }

    // A reason code is inlined into trigger text: only the closed alphabet is sound.
    private static bool IsReasonCodeAlphabet(string? code) =>
        code is { Length: > 0 and <= 128 }
        && code.All(character => character is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '.' or '_' or '-');

    /// <summary>
    /// Runs without a transaction. It returns null unless exactly one stored row is found and every
    /// identity field and the command bytes match. The local result bytes are returned only for
    /// command types IsLocalCurrentReturn accepts.
    /// </summary>
    public async Task<HybridEdgeLocalCurrentPaymentJournalAcceptedLookupResultV1?> ReadAcceptedAsync(
        HybridEdgeLocalCurrentPaymentJournalAcceptedLookupRequestV1 request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateAcceptedLookupRequest(request);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken);
        // The schema is checked before any identity read.
        await RequireLocalCurrentSourceSchemaAsync(connection, transaction: null, cancellationToken);
        var stored = await ReadLocalCurrentPaymentIdentityAsync(
            connection, transaction: null, request.OperationId, request.IdempotencyKey, cancellationToken);
        // More than one stored row is treated the same as none.
        if (stored.Count != 1 || !IsExactAcceptedLookupIdentity(stored[0], request))
        {
            return null;
        }

        var row = stored[0];
        // The blob is parsed again here because the identity comparison zeroed the buffers it
        // read.
        var resultEvidence = ReadResultEvidence(row.SourceCommandBlob);
        byte[]? localResult = IsLocalCurrentReturn(request.CommandType)
            ? ReadCanonicalLocalResult(row.SourceCommandBlob)
            : null;
        return new HybridEdgeLocalCurrentPaymentJournalAcceptedLookupResultV1(
            row.OperationId,
            row.IdempotencyKey,
            row.ReceiptId,
            row.LocalSequence,
            row.DeterministicResultHash,
            resultEvidence,
            localResult);
    }

    /// <summary>
    /// Throws ArgumentException for any field out of range. CreatedAtUtc must be non-default with a
    /// zero offset because it is compared as formatted text with the stored value, and
    /// ExpectedOrderRevision must be positive and below long.MaxValue.
    /// </summary>
    private static void ValidateAcceptedLookupRequest(
        HybridEdgeLocalCurrentPaymentJournalAcceptedLookupRequestV1 request)
    {
        if (request.BusinessId <= 0 || request.RoleVersion <= 0
            || request.ExpectedOrderRevision is <= 0 or long.MaxValue
            || request.CreatedAtUtc == default
            || request.CreatedAtUtc.Offset != TimeSpan.Zero
            || request.CanonicalPaymentJsonUtf8 is not { Length: > 0 }
            || request.CanonicalPaymentJsonUtf8.Length > MaximumCanonicalPaymentOperationBytes)
        {
            throw new ArgumentException(
                "The local-current payment replay lookup is invalid.",
                nameof(request));
        }

        ValidateBoundedIdentity(request.NodeId, 128, nameof(request));
        ValidateLocalCurrentDeviceId(request.DeviceId);
        ValidateCanonicalGuid(request.UserId, nameof(request));
        ValidateCanonicalGuid(request.OperationId, nameof(request));
        ValidateCanonicalGuid(request.OrderStableSyncId, nameof(request));
        ValidateLocalCurrentIdempotencyKey(request.IdempotencyKey);
        // The same four payment command types that the journal queries filter on.
        if (request.CommandType is not ("payment.manual-created"
            or "payment.cash-created" or "payment.reversed" or "payment.refunded"))
        {
            throw new ArgumentException(
                "The local-current payment command type is invalid.",
                nameof(request));
        }
    }

    /// <summary>
    /// A field-by-field ordinal comparison of the stored row with the request, followed by a check
    /// of the command bytes against the request's canonical payment JSON.
    /// </summary>
    private static bool IsExactAcceptedLookupIdentity(
        LocalCurrentPaymentStoredIdentity stored,
        HybridEdgeLocalCurrentPaymentJournalAcceptedLookupRequestV1 request)
    {
        if (!string.Equals(stored.SourceKind, "local-current", StringComparison.Ordinal)
            || !string.Equals(stored.OperationId, request.OperationId, StringComparison.Ordinal)
            || !string.Equals(stored.IdempotencyKey, request.IdempotencyKey, StringComparison.Ordinal)
            || !string.Equals(stored.CommandType, request.CommandType, StringComparison.Ordinal)
            || stored.BusinessId != request.BusinessId
            || !string.Equals(stored.NodeId, request.NodeId, StringComparison.Ordinal)
            || !string.Equals(stored.DeviceId, request.DeviceId, StringComparison.Ordinal)
            || !string.Equals(stored.UserId, request.UserId, StringComparison.Ordinal)
            || stored.RoleVersion != request.RoleVersion
            || !string.Equals(stored.AggregateId, request.OrderStableSyncId, StringComparison.Ordinal)
            || !string.Equals(
                stored.CreatedAtUtc,
                HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(request.CreatedAtUtc),
                StringComparison.Ordinal)
            || !HybridEdgeLocalCurrentPaymentCanonicalOperationV1.IsSha256(stored.DeterministicResultHash)
            || stored.LocalSequence <= 0
            || stored.SourceCommandBlob is not { Length: > 0 })
        {
            return false;
        }

        // This overload also yields the stored order revision, which the non-return comparison
        // needs.
        if (!HybridEdgeLocalCurrentPaymentJournalSourcePayloadV1.TryReadStoredBlob(
                stored.SourceCommandBlob,
                out var storedCommand,
                out var storedResultEvidence,
                out var orderRevision))
        {
            return false;
        }

        try
        {
            // For return types, the stored command must equal the request bytes exactly, compared
            // in fixed time. Other types go through the revision binding check. In both cases the
            // stored result evidence must be canonical or absent.
            return (IsLocalCurrentReturn(request.CommandType)
                    ? CryptographicOperations.FixedTimeEquals(
                        storedCommand,
                        request.CanonicalPaymentJsonUtf8)
                    : HybridEdgeLocalCurrentPaymentRevisionBinding.IsExactRequestedPayment(
                        storedCommand,
                        stored.ExpectedAggregateVersion,
                        orderRevision,
                        request.CanonicalPaymentJsonUtf8,
                        request.ExpectedOrderRevision))
                && IsResultEvidenceCanonicalOrAbsent(storedResultEvidence);
        }
        finally
        {
            // The buffers are zeroed in finally, so this also happens when a comparison throws.
            CryptographicOperations.ZeroMemory(storedCommand);
            if (storedResultEvidence is not null)
            {
                CryptographicOperations.ZeroMemory(storedResultEvidence);
            }
        }
    }

    /// <summary>
    /// Returns the deserialized evidence, or null when the blob is empty, unreadable, lacks
    /// evidence, is not canonical or fails JSON parsing.
    /// </summary>
    private static DraviLin.Edge.Contracts.Transport
        .HybridEdgeLocalCurrentPaymentResultEvidenceV1?
        ReadResultEvidence(byte[]? sourceCommandBlob)
    {
        if (sourceCommandBlob is not { Length: > 0 }
            || !HybridEdgeLocalCurrentPaymentJournalSourcePayloadV1.TryReadStoredBlob(
                sourceCommandBlob,
                out var commandBytes,
                out var resultBytes))
        {
            return null;
        }
        // Only the result part is needed, so the command bytes are cleared at once.
        CryptographicOperations.ZeroMemory(commandBytes);
        if (resultBytes is not { Length: > 0 })
        {
            return null;
        }

        try
        {
            // Only canonical JSON whose root is an object reaches the deserializer.
            return IsResultEvidenceCanonicalOrAbsent(resultBytes)
                ? System.Text.Json.JsonSerializer.Deserialize<
                    DraviLin.Edge.Contracts.Transport.HybridEdgeLocalCurrentPaymentResultEvidenceV1>(
                    resultBytes)
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(resultBytes);
        }
    }

    /// <summary>
    /// On success it returns the evidence buffer itself, unzeroed, and the caller owns it from then
    /// on. On rejection the buffer is zeroed before null is returned.
    /// </summary>
    private static byte[]? ReadCanonicalLocalResult(byte[]? sourceCommandBlob)
    {
        if (sourceCommandBlob is not { Length: > 0 }
            || !HybridEdgeLocalCurrentPaymentJournalSourcePayloadV1.TryReadStoredBlob(
                sourceCommandBlob,
                out var commandBytes,
                out var resultBytes))
        {
            return null;
        }
        CryptographicOperations.ZeroMemory(commandBytes);
        if (resultBytes is not { Length: > 0 })
        {
            return null;
        }

        if (IsResultEvidenceCanonicalOrAbsent(resultBytes))
        {
            return resultBytes;
        }
        CryptographicOperations.ZeroMemory(resultBytes);
        return null;
    }

    /// <summary>
    /// Null counts as valid, meaning no evidence. Present bytes must be 1 to 16384 long, must equal
    /// their own canonical re-encoding byte for byte, and must parse to a JSON object. Any input
    /// that canonicalization would rewrite fails.
    /// </summary>
    private static bool IsResultEvidenceCanonicalOrAbsent(byte[]? value)
    {
        if (value is null)
        {
            return true;
        }
        if (value.Length is <= 0 or > 16 * 1024)
        {
            return false;
        }

        // Starting empty lets the finally skip zeroing when canonicalization threw before
        // producing bytes.
        var canonical = Array.Empty<byte>();
        try
        {
            canonical = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(value);
            if (!CryptographicOperations.FixedTimeEquals(value, canonical))
            {
                return false;
            }
            // Parsing runs after the equality check only to require an object root. It rejects
            // comments, trailing commas and nesting deeper than 32, and a JsonException yields
            // false.
            using var document = System.Text.Json.JsonDocument.Parse(
                value,
                new System.Text.Json.JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = System.Text.Json.JsonCommentHandling.Disallow,
                    MaxDepth = 32,
                });
            return document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
        finally
        {
            if (canonical.Length > 0)
            {
                CryptographicOperations.ZeroMemory(canonical);
            }
        }
    }
}
