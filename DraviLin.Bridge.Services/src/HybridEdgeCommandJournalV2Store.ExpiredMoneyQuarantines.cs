/*
 * Ends local-current money commands for one business and node that have stayed quarantined past
 * the requeue window, marking each rejected and recording a staff-visible not-applied outcome. A
 * cheap existence query runs first, so the usual empty case never opens a write transaction.
 * Inside one immediate transaction it reads up to 20 rows, swaps in a transition trigger extended
 * to match exactly those rows, rejects each, then restores the saved trigger before commit.
 * Durable events are published only after commit, and any failure rolls back the whole batch,
 * trigger swap included.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store : IHybridEdgeCommandDispatchStoreV2, IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>Ends expired current-money quarantines and returns the ended rows.</summary>
    public async Task<IReadOnlyList<HybridEdgeLocalCurrentExpiredMoneyQuarantineV1>> EndLocalCurrentExpiredMoneyQuarantinesAsync(int businessId, string nodeId, CancellationToken cancellationToken)
    {
        // Returns an empty list without opening a connection when simple trust is inactive, the
        // business id is zero or negative, or the node id is blank.
        if (!IsSimpleTrustActive || businessId <= 0 || string.IsNullOrWhiteSpace(nodeId)) return [];
        var now = RequireStrictUtcNow("local-current money quarantine window");
        var nowText = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now);
        // The window start is now minus MoneyRequeueQuarantineWindow, formatted like every other
        // timestamp here and bound as $windowStart for the shared expiry fragment.
        var windowStart = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now - MoneyRequeueQuarantineWindow);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using (var check = connection.CreateCommand())
        {
            check.CommandText = "SELECT EXISTS (SELECT 1 " + ExpiredMoneyQuarantineFromWhereSql + ");";
            AddParameter(check, "$business", businessId);
            AddParameter(check, "$node", nodeId);
            AddParameter(check, "$windowStart", windowStart);
            // A zero result means nothing qualifies, so the method returns before taking any write
            // lock.
            if (Convert.ToInt64(await check.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture) == 0) return [];
        }

        // A non-deferred transaction takes SQLite's write lock at once, so the rows read next
        // cannot be changed by another writer before they are updated.
        await using var transaction = connection.BeginTransaction(deferred: false);
        var committed = false;
        var endedRows = new List<HybridEdgeLocalCurrentExpiredMoneyQuarantineV1>();
        var events = new List<LocalNodeDurableEventWriteResult>();
        try
        {
            var paymentRows = new List<(string OperationId, string ReceiptId, string AggregateId, string EventType, string LastError, decimal? Amount)>();
            await using (var select = connection.CreateCommand())
            {
                select.Transaction = transaction;
                // Rows come oldest first by local_sequence, at most 20 per call; any further
                // expired rows wait for a later call.
                select.CommandText = """
SELECT operation_id, receipt_id, aggregate_id, command_type,
       COALESCE(last_error_code, ''), source_command_blob

""" + ExpiredMoneyQuarantineFromWhereSql + """

ORDER BY local_sequence
LIMIT 20;
""";
                AddParameter(select, "$business", businessId);
                AddParameter(select, "$node", nodeId);
                AddParameter(select, "$windowStart", windowStart);
                await using var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var eventType = reader.GetString(3);
                    decimal? amount = null;
                    if (!reader.IsDBNull(5))
                    {
                        var stored = (byte[])reader.GetValue(5);
                        try
                        {
                            // The amount is read only if the stored blob parses; otherwise it
                            // stays null. Reversals read reversedAmount, refunds read
                            // refundedAmount, and every other type, cash-created included, reads
                            // capturedAmount.
                            if (HybridEdgeLocalCurrentPaymentJournalSourcePayloadV1.TryReadStoredBlob(stored, out _, out var body))
                            {
                                var property = eventType switch
                                {
                                    "payment.reversed" => "reversedAmount",
                                    "payment.refunded" => "refundedAmount",
                                    _ => "capturedAmount",
                                };
                                amount = ReadReturnAmount(body, property);
                            }
                        }
                        finally
                        {
                            // Zeroes the blob buffer in a finally block, so it is cleared even
                            // when parsing throws.
                            System.Security.Cryptography.CryptographicOperations.ZeroMemory(stored);
                        }
                    }

                    paymentRows.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), eventType, reader.GetString(4), amount));
                }
            }

            // The existence check ran outside the transaction, so the rows may already be gone;
            // disposing the uncommitted transaction then ends it with no changes.
            if (paymentRows.Count == 0)
            {
                return [];
            }

            // Keeps the current trigger definition so it can be put back unchanged before commit.
            var trigger = await ReadTransitionTriggerAsync(connection, transaction, "trg_he_command_conflict_repair_journal_transition_v1", cancellationToken).ConfigureAwait(false);
            // The match condition ORs one clause per row on operation, receipt, aggregate and
            // command type, with values inlined through SqlLiteral; two rows give "((…) OR (…))".
            await ReplaceTransportTransitionTriggerAsync(
                    connection,
                    transaction,
                    "trg_he_command_conflict_repair_journal_transition_v1",
                    ExtendReversalRecoveryTrigger(
                        trigger,
                        "(" + string.Join(" OR ", paymentRows.Select(row => "(q.operation_id = " + SqlLiteral(row.OperationId) + " AND q.receipt_id = " + SqlLiteral(row.ReceiptId) + " AND q.aggregate_id = " + SqlLiteral(row.AggregateId) + " AND q.command_type = " + SqlLiteral(row.EventType) + ")")) + ")",
                        true),
                    cancellationToken)
                .ConfigureAwait(false);
            foreach (var item in paymentRows)
            {
                // Appends a rejected status event for each receipt inside the transaction; the
                // results are held until commit.
                events.Add(await LocalNodeDurableEventStore.AppendHybridEdgeCommandV2StatusAsync(
                        connection,
                        transaction,
                        item.ReceiptId,
                        businessId,
                        nodeId,
                        "rejected",
                        nowText,
                        cancellationToken)
                    .ConfigureAwait(false));
                await using (var requeueOff = connection.CreateCommand())
                {
                    requeueOff.Transaction = transaction;
                    requeueOff.CommandText = """
UPDATE hybrid_edge_command_v2_journal
SET transport_state = 'rejected', next_attempt_at_utc = NULL,
    last_error_code = $reason, updated_at_utc = $now
WHERE operation_id = $operation AND receipt_id = $receipt
  AND source_kind = 'local-current' AND transport_state = 'quarantined'
  AND source_dispatch_attempt_id IS NULL AND source_dispatcher_id IS NULL
  AND cloud_receipt_id IS NULL AND acked_at_utc IS NULL;
""";
                    AddParameter(requeueOff, "$reason", MoneyQuarantineExpiredReason);
                    AddParameter(requeueOff, "$now", nowText);
                    AddParameter(requeueOff, "$operation", item.OperationId);
                    AddParameter(requeueOff, "$receipt", item.ReceiptId);
                    // Exactly one row must change. If the row is no longer quarantined, has a
                    // dispatch attempt or dispatcher, a cloud receipt or an ack, the count is 0
                    // and the throw rolls back the whole batch.
                    if (await requeueOff.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                    {
                        throw new InvalidDataException("The quarantined money row changed while it was ended.");
                    }
                }

                await RemoveMoneyWaitingNoticeAsync(connection, transaction, item.OperationId, cancellationToken).ConfigureAwait(false);
                // Reversals and refunds get their own not-applied codes, cash-created gets
                // cash_payment_not_applied, and every other type gets PaymentNotAppliedOutcome.
                var reasonCode = item.EventType switch
                {
                    "payment.reversed" => ReversalNotAppliedOutcome,
                    "payment.refunded" => RefundNotAppliedOutcome,
                    "payment.cash-created" => "cash_payment_not_applied",
                    _ => PaymentNotAppliedOutcome,
                };
                // Records the outcome against the order aggregate with the parsed amount, which
                // may be null, and marks it staff-visible.
                await RecordSyncOutcomeAsync(
                        connection,
                        transaction,
                        item.OperationId,
                        item.EventType,
                        "order",
                        item.AggregateId,
                        reasonCode,
                        canonicalResultJson: null,
                        nowText,
                        item.Amount,
                        staffVisible: true,
                        cancellationToken)
                    .ConfigureAwait(false);
                endedRows.Add(new HybridEdgeLocalCurrentExpiredMoneyQuarantineV1(item.OperationId, item.AggregateId, item.EventType, item.LastError, item.Amount));
            }

            // Restoring the saved trigger before commit keeps the extended trigger from ever
            // persisting; on an earlier failure the rollback undoes the swap instead.
            await ReplaceTransportTransitionTriggerAsync(connection, transaction, "trg_he_command_conflict_repair_journal_transition_v1", trigger, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            committed = true;
            // Events are published only after a successful commit, so listeners never see statuses
            // that were rolled back.
            PublishCommitted(events);
            return endedRows;
        }
        catch
        {
            if (!committed)
            {
                // Rollback uses CancellationToken.None so a cancelled caller token cannot stop the
                // undo.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }

            // Rethrows the original exception after the rollback.
            throw;
        }
    }
}
