/*
 * Finds signed edge-v2 journal entries rejected under one of four dispatch error codes, proves
 * each rejection was a recoverable technical one, and moves at most one of them back to pending so
 * it is dispatched again. A throttled probe reads up to 16 candidates past a remembered sequence
 * cursor. It then rechecks each candidate inside one immediate transaction: recovery markers, the
 * stored binding, the signed terminal rejection and, for shape rejections, the current local order
 * owner. For the chosen entry it widens the transport transition trigger, appends a pending status
 * event, updates the row and restores a discarded discount overlay where one applies. It then puts
 * the original trigger back, reconciles fence heads and writes a recovery marker before committing
 * and publishing. The probe deadline and the cursor are instance fields shared across calls.
 */
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>Edge-v2 command journal store.</summary>
internal sealed partial class HybridEdgeCommandJournalV2Store :
    IHybridEdgeCommandDispatchStoreV2, IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Returns true only after one entry was requeued and committed. It returns false when
    /// throttled, when no candidate exists, or when every candidate was skipped, so one call
    /// requeues at most one entry.
    /// </summary>
    public async Task<bool> TryReconcileProvableTechnicalRejectionToPendingAsync(
        CancellationToken cancellationToken)
    {
        // This clock value drives the throttle, the retry window and every timestamp written
        // below.
        var verifiedNow = RequireStrictUtcNow("technical rejection reconciliation");
        // A call made before the stored probe deadline returns false without opening the database.
        if (verifiedNow.UtcTicks < Interlocked.Read(
            ref _nextTechnicalRecoveryProbeTicks))
        {
            return false;
        }
        // The deadline moves 5 seconds ahead before any work, so a probe at time T blocks further
        // probes until T+5s, even if this probe later skips everything or throws.
        _ = Interlocked.Exchange(
            ref _nextTechnicalRecoveryProbeTicks,
            verifiedNow.AddSeconds(5).UtcTicks);
        // A build-identity marker updated after this moment still blocks its entry, while an older
        // one lets the entry be tried again. For example, if the interval were ten minutes and now
        // were 12:00, a marker from 11:55 blocks and one from 11:45 does not.
        var retryBefore = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(
            verifiedNow - TechnicalRecoveryRetryInterval);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken);
        var candidates = new List<(string OperationId, long LocalSequence)>();
        await using (var select = connection.CreateCommand())
        {
            // Selects rejected entries past the cursor that have retry_count at least 1 and one of
            // four codes. An entry is excluded if it has an ended marker or a recent same-build
            // marker. It is also excluded if another entry for the same business, aggregate and
            // expected version is in a state other than rejected or dependency_rejected. Its
            // predecessor must be absent, or acked on the same business and node. Ordering by
            // sequence with LIMIT 16 bounds each probe to one batch.
            select.CommandText = """
                SELECT journal.operation_id, journal.local_sequence
                FROM hybrid_edge_command_v2_journal journal
                LEFT JOIN hybrid_edge_command_v2_journal predecessor
                  ON predecessor.operation_id = journal.predecessor_operation_id
                WHERE journal.source_kind = 'signed-v2'
                  AND journal.local_sequence > $after_sequence
                  AND journal.transport_state = 'rejected' AND journal.retry_count >= 1
                  AND journal.last_error_code IN ('hybrid_edge_v2_dispatch_validation_failed',
                      'hybrid_edge_v2_dispatch_edge_v2_terminal_receipt_conflict',
                      'hybrid_edge_v2_dispatch_dependency_rejected',
                      'hybrid_edge_v2_dispatch_branch_authority_superseded_not_applied')
                  AND NOT EXISTS (
                      SELECT 1 FROM local_node_metadata recovery
                      WHERE recovery.key = $recoveryPrefix || journal.operation_id
                        AND (recovery.value = $recoveryEnded OR
                             recovery.value = $recoveryBuild AND recovery.updated_at_utc > $retryBefore))
                  AND NOT EXISTS (
                      SELECT 1 FROM hybrid_edge_command_v2_journal successor
                      WHERE successor.business_id = journal.business_id
                        AND successor.aggregate_type = journal.aggregate_type
                        AND successor.aggregate_id = journal.aggregate_id
                        AND successor.expected_aggregate_version = journal.expected_aggregate_version
                        AND successor.transport_state NOT IN ('rejected', 'dependency_rejected'))
                  AND (journal.predecessor_operation_id IS NULL OR
                      (predecessor.business_id = journal.business_id
                       AND predecessor.node_id = journal.node_id
                       AND predecessor.transport_state = 'acked'))
                ORDER BY journal.local_sequence LIMIT 16;
                """;
            // Entries at or below the cursor were examined by earlier calls and are passed over
            // until the cursor resets.
            select.Parameters.AddWithValue(
                "$after_sequence", _technicalRecoveryAfterSequence);
            select.Parameters.AddWithValue(
                "$recoveryPrefix", TechnicalRecoveryMetadataPrefix);
            select.Parameters.AddWithValue(
                "$recoveryBuild", TechnicalRecoveryBuildIdentity);
            select.Parameters.AddWithValue("$recoveryEnded", TechnicalRecoveryEnded);
            select.Parameters.AddWithValue("$retryBefore", retryBefore);
            await using var reader = await select.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                candidates.Add((reader.GetString(0), reader.GetInt64(1)));
            }
        }
        if (candidates.Count == 0)
        {
            // An empty batch resets the cursor to 0, so the next probe scans from the start and
            // re-examines entries skipped earlier.
            _technicalRecoveryAfterSequence = 0;
            return false;
        }

        // A non-deferred transaction reserves the write lock at once, so the rechecks below and
        // the writes that follow run against the same state.
        await using var transaction = connection.BeginTransaction(deferred: false);
        foreach (var candidate in candidates)
        {
            // The cursor advances before any check, so a candidate that is skipped or throws is
            // not picked again until the cursor wraps to 0.
            _technicalRecoveryAfterSequence = candidate.LocalSequence;
            var operationId = candidate.OperationId;
            await using (var endedCheck = connection.CreateCommand())
            {
                endedCheck.Transaction = transaction;
                // Repeats the marker test of the selection inside the transaction, since a marker
                // may have been written between the read and the lock.
                endedCheck.CommandText = """
                    SELECT EXISTS (SELECT 1 FROM local_node_metadata
                        WHERE key = $key AND (value = $ended OR
                            value = $build AND updated_at_utc > $retryBefore));
                    """;
                AddParameter(endedCheck, "$key",
                    TechnicalRecoveryMetadataPrefix + operationId);
                AddParameter(endedCheck, "$build", TechnicalRecoveryBuildIdentity);
                AddParameter(endedCheck, "$ended", TechnicalRecoveryEnded);
                AddParameter(endedCheck, "$retryBefore", retryBefore);
                if (Convert.ToInt64(await endedCheck.ExecuteScalarAsync(cancellationToken)) != 0)
                {
                    continue;
                }
            }
            // The binding is reread inside the transaction, and its state, retry count and stored
            // identity are checked again before any proof is attempted.
            var binding = await ReadRequiredDispatchBindingAsync(
                connection, transaction, operationId, cancellationToken);
            if (binding.TransportState != "rejected" || binding.RetryCount < 1 ||
                !HasValidStoredIdentity(binding))
            {
                continue;
            }
            // The first attempt runs with the legacy terminal-receipt path unfenced.
            var terminal = await HasExactSignedTerminalRejectionAsync(
                connection, transaction, binding, cancellationToken, legacyTerminalReceiptFenced: false);
            // For these command types, verify again with the legacy
            // terminal-receipt path fenced when Edge's ReasonCode is
            // edge_v2_terminal_receipt_conflict.
            if (!terminal.IsVerified &&
                (binding.CommandType is "order.item-added"
                    or "payment.change-confirmed"
                    or "order.status-changed"
                    or "order.completed"
                    or "order.operations-finalized"
                    or "order.item-status-changed") &&
                binding.LastErrorCode == "hybrid_edge_v2_dispatch_edge_v2_terminal_receipt_conflict" &&
                terminal.FailureReason == "terminal-rejection-claims" &&
                terminal.ReasonCode == "edge_v2_terminal_receipt_conflict")
            {
                terminal = await HasExactSignedTerminalRejectionAsync(
                    connection, transaction, binding, cancellationToken,
                    legacyTerminalReceiptFenced: true);
            }
            // Requeueing needs both a verified signed rejection and a classification of its reason
            // codes as technically recoverable for this command type.
            if (!terminal.IsVerified || !IsTechnicallyRecoverableRejection(
                binding.CommandType,
                terminal.ReasonCode,
                terminal.CanonicalReasonCode,
                binding.LastErrorCode))
            {
                continue;
            }
            // A shape rejection is only recovered while a non-superseded
            // local order still owns this aggregate on the same table.
            if (terminal.ReasonCode == "edge_pos_order_create_shape_not_supported")
            {
                // Yields 1 only when a non-invalidated local order with this aggregate id exists
                // for the business and node. No later non-invalidated order on the same table with
                // a different id may have a status outside Completed, Cancelled, Refunded and
                // Merged.
                await using (var staleOwner = connection.CreateCommand())
                {
                    staleOwner.Transaction = transaction;
                    staleOwner.CommandText = """
                        SELECT EXISTS (SELECT 1 FROM hybrid_edge_local_current_orders local
                            WHERE local.business_id=$business AND local.node_id=$node
                              AND local.order_stable_sync_id=$order AND local.is_invalidated=0
                              AND NOT EXISTS (SELECT 1 FROM hybrid_edge_local_current_orders later
                                  WHERE later.business_id=local.business_id AND later.node_id=local.node_id
                                    AND later.table_stable_sync_id=local.table_stable_sync_id
                                    AND later.order_stable_sync_id<>local.order_stable_sync_id
                                    AND later.updated_at_utc>local.updated_at_utc AND later.is_invalidated=0
                                    AND later.status NOT IN ('Completed','Cancelled','Refunded','Merged')));
                        """;
                    staleOwner.Parameters.AddWithValue("$business", binding.BusinessId);
                    staleOwner.Parameters.AddWithValue("$node", binding.NodeId);
                    staleOwner.Parameters.AddWithValue("$order", binding.AggregateId);
                    if (Convert.ToInt64(await staleOwner.ExecuteScalarAsync(
                        cancellationToken)) != 1)
                    {
                        continue;
                    }
                }
            }
            // A true result means recovery for this entry ends here, and the loop moves to the
            // next candidate.
            if (await EndTechnicalRecoveryAfterBoundAsync(
                connection, transaction, binding, verifiedNow, cancellationToken))
            {
                continue;
            }
            // Runs before any trigger change, so a command that fails here throws and the disposed
            // transaction rolls back without commit.
            UnprotectAndVerifyCommand(binding);
            var trigger = await ReadTransportTransitionTriggerAsync(
                connection, transaction, cancellationToken);
            // Line endings are normalized so that the "\nBEGIN" search matches whichever style the
            // stored trigger uses.
            var normalizedTrigger = trigger.Replace("\r\n", "\n", StringComparison.Ordinal);
            // The insertion point is the last ')' before the last "\nBEGIN", which closes the WHEN
            // NOT condition. For "WHEN NOT (a OR b)\nBEGIN" the clause lands before that ')',
            // giving "WHEN NOT (a OR b\nOR (...))\nBEGIN". A beginIndex of 0 or -1 yields -1.
            var beginIndex = normalizedTrigger.LastIndexOf("\nBEGIN", StringComparison.Ordinal);
            var insertionIndex = beginIndex > 0
                ? normalizedTrigger.LastIndexOf(')', beginIndex - 1)
                : -1;
            if (insertionIndex < 0 ||
                !normalizedTrigger.Contains("WHEN NOT (", StringComparison.Ordinal))
            {
                // A trigger of any other shape aborts the probe before anything is written.
                throw new InvalidDataException("Unsupported transport transition trigger.");
            }
            // Admits exactly the rejected-to-pending change made below: retry count up by one, the
            // requeue error code, and receipt, watermark and ack time all null.
            const string release =
                "OR (OLD.transport_state = 'rejected' AND NEW.transport_state = 'pending'\n" +
                "    AND OLD.source_kind = 'signed-v2' AND OLD.retry_count >= 1\n" +
                "    AND NEW.retry_count = OLD.retry_count + 1\n" +
                "    AND OLD.last_error_code IN ('hybrid_edge_v2_dispatch_validation_failed',\n" +
                "        'hybrid_edge_v2_dispatch_edge_v2_terminal_receipt_conflict',\n" +
                "        'hybrid_edge_v2_dispatch_dependency_rejected',\n" +
                "        'hybrid_edge_v2_dispatch_branch_authority_superseded_not_applied')\n" +
                "    AND NEW.last_error_code = 'technical_rejection_reconciliation_requeued'\n" +
                "    AND NEW.cloud_receipt_id IS NULL AND NEW.server_watermark IS NULL\n" +
                "    AND NEW.acked_at_utc IS NULL)";
            // The widened trigger exists only inside this transaction, so the UPDATE below can
            // pass it.
            await ReplaceTransportTransitionTriggerAsync(
                connection, transaction,
                normalizedTrigger.Insert(insertionIndex, "\n" + release),
                cancellationToken);
            var verifiedAt = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(verifiedNow);
            // The status event is appended in the same transaction, and it is published only after
            // the commit.
            var statusEvent = await LocalNodeDurableEventStore.AppendHybridEdgeCommandV2StatusAsync(
                connection,
                transaction,
                binding.ReceiptId,
                binding.BusinessId,
                binding.NodeId,
                "pending",
                verifiedAt,
                cancellationToken);
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Repeats the guards of the selection on the row itself and clears
                // next_attempt_at_utc. Any count other than 1 throws, which rolls back the trigger
                // swap and the event with it.
                command.CommandText = """
                    UPDATE hybrid_edge_command_v2_journal SET transport_state='pending',
                        retry_count=retry_count+1, next_attempt_at_utc=NULL, last_error_code=$reason, updated_at_utc=$now
                    WHERE operation_id=$operation AND transport_state='rejected' AND retry_count>=1
                      AND cloud_receipt_id IS NULL AND server_watermark IS NULL AND acked_at_utc IS NULL
                      AND NOT EXISTS (
                          SELECT 1 FROM hybrid_edge_command_v2_journal successor
                          WHERE successor.business_id=hybrid_edge_command_v2_journal.business_id
                            AND successor.aggregate_type=hybrid_edge_command_v2_journal.aggregate_type
                            AND successor.aggregate_id=hybrid_edge_command_v2_journal.aggregate_id
                            AND successor.expected_aggregate_version=hybrid_edge_command_v2_journal.expected_aggregate_version
                            AND successor.transport_state NOT IN ('rejected', 'dependency_rejected'))
                      AND (predecessor_operation_id IS NULL OR EXISTS (
                          SELECT 1 FROM hybrid_edge_command_v2_journal predecessor
                          WHERE predecessor.operation_id=hybrid_edge_command_v2_journal.predecessor_operation_id
                            AND predecessor.business_id=hybrid_edge_command_v2_journal.business_id
                            AND predecessor.node_id=hybrid_edge_command_v2_journal.node_id
                            AND predecessor.transport_state='acked'));
                    """;
                AddParameter(command, "$reason", TechnicalRecoveryReason);
                AddParameter(command, "$now", verifiedAt);
                AddParameter(command, "$operation", operationId);
                if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
                {
                    throw new InvalidDataException("Technical recovery predecessor changed.");
                }
            }
            // Discount commands also need their discarded overlay, matched by receipt, sequence
            // and result hash, set active again. Missing evidence throws and undoes the whole
            // requeue.
            if (binding.CommandType is "order.discount-applied" or "order.discount-reversed")
            {
                await using var restore = connection.CreateCommand();
                restore.Transaction = transaction;
                restore.CommandText = """
                    UPDATE hybrid_edge_order_discount_overlays
                    SET state='active', updated_at_utc=$now
                    WHERE operation_id=$operation AND business_id=$business AND node_id=$node
                      AND receipt_id=$receipt AND local_sequence=$sequence
                      AND result_sha256=$result AND state='discarded';
                    """;
                AddParameter(restore, "$now", verifiedAt);
                AddParameter(restore, "$operation", operationId);
                AddParameter(restore, "$business", binding.BusinessId);
                AddParameter(restore, "$node", binding.NodeId);
                AddParameter(restore, "$receipt", binding.ReceiptId);
                AddParameter(restore, "$sequence", binding.LocalSequence);
                AddParameter(restore, "$result", binding.DeterministicResultHash);
                if (await restore.ExecuteNonQueryAsync(cancellationToken) != 1)
                {
                    throw new InvalidDataException("Discount recovery evidence is unavailable.");
                }
            }
            // The original text, not the normalized one, is reinstalled before commit, so the
            // stored trigger text is unchanged once committed.
            await ReplaceTransportTransitionTriggerAsync(
                connection, transaction, trigger, cancellationToken);
            // Runs within the same transaction after the row has returned to pending.
            await LocalNodeDatabaseService.ReconcileDirectStaleReceiptVersionSlotFenceHeadsAsync(
                connection,
                transaction,
                cancellationToken);
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // The upsert stamps the marker with this build and time, so the selection skips
                // this entry until the marker is older than retryBefore.
                command.CommandText = """
                    INSERT INTO local_node_metadata (key, value, updated_at_utc)
                    VALUES ($key, $build, $now)
                    ON CONFLICT(key) DO UPDATE SET value = excluded.value,
                        updated_at_utc = excluded.updated_at_utc;
                    """;
                AddParameter(command, "$key", TechnicalRecoveryMetadataPrefix + operationId);
                AddParameter(command, "$build", TechnicalRecoveryBuildIdentity);
                AddParameter(command, "$now", verifiedAt);
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            // Commit comes before publish, so subscribers never see an event that could still roll
            // back. Later candidates in the batch wait for a later call.
            await transaction.CommitAsync(cancellationToken);
            PublishCommitted(statusEvent);
            return true;
        }
        // Every candidate was skipped. The cursor stays at the last candidate, so the next probe
        // continues after this batch.
        await transaction.CommitAsync(cancellationToken);
        return false;
    }
}
