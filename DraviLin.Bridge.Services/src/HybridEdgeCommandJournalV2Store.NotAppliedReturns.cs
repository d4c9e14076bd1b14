/*
 * Ends local refunds and reversals whose source payment was rejected and never got a cloud
 * receipt, and marks them rejected in one SQLite transaction. An EXISTS probe runs first using the
 * same filter as the main select. Up to 20 matching returns are then read in local sequence order,
 * each with a comma-joined list of earlier rejected payments on the same order. Each return's
 * stored blob is decoded to find the payment it returns, and only returns whose payment is in that
 * list are ended. Status events are appended inside the transaction and published only after
 * commit.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
    : IHybridEdgeCommandDispatchStoreV2, IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Returns the returns that were ended, or an empty list when nothing qualifies.
    /// </summary>
    public async Task<IReadOnlyList<HybridEdgeLocalCurrentEndedReturnV1>> EndReturnsOfNotAppliedPaymentsAsync(
        long businessId,
        string nodeId,
        CancellationToken cancellationToken)
    {
        // These guards return an empty list before any connection is opened.
        if (!IsSimpleTrustActive || businessId <= 0 || string.IsNullOrWhiteSpace(nodeId))
        {
            return Array.Empty<HybridEdgeLocalCurrentEndedReturnV1>();
        }

        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        // The probe shares ReturnsOfNotAppliedFromWhereSql with the later select, so the usual
        // case with no matching rows ends here without starting a transaction.
        await using (var probe = connection.CreateCommand())
        {
            probe.CommandText = string.Concat("SELECT EXISTS (SELECT 1 ", ReturnsOfNotAppliedFromWhereSql, ");");
            AddParameter(probe, "$business", businessId);
            AddParameter(probe, "$node", nodeId);
            var exists = await probe.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // EXISTS yields 0 or 1, so 0 means no return row matches the filter.
            if (Convert.ToInt64(exists, CultureInfo.InvariantCulture) == 0L)
            {
                return Array.Empty<HybridEdgeLocalCurrentEndedReturnV1>();
            }
        }

        // The transaction is not deferred, so SQLite takes its write lock when the transaction
        // begins, before the candidates are read.
        await using var transaction = connection.BeginTransaction(false);
        // This flag stops the catch block from rolling back after a successful commit, for example
        // if PublishCommitted throws.
        var committed = false;
        var ended = new List<HybridEdgeLocalCurrentEndedReturnV1>();
        // These event results are held back and published only once the commit has succeeded.
        var written = new List<LocalNodeDurableEventWriteResult>();
        try
        {
            var candidates = new List<(string Operation, string Receipt, string Aggregate, string CommandType, string Source, decimal? Amount)>();

            await using (var select = connection.CreateCommand())
            {
                select.Transaction = transaction;
                // For each return row, the subquery lists earlier cash or manual payments on the
                // same order aggregate that are rejected, have no cloud receipt and whose error
                // code is not a cloud money conflict. Rows without such a payment get NULL in
                // column 5.
                select.CommandText =
                    "SELECT r.operation_id, r.receipt_id, r.aggregate_id, r.command_type, r.source_command_blob,\n" +
                    "       (SELECT group_concat(p.operation_id, ',') FROM hybrid_edge_command_v2_journal p\n" +
                    "        WHERE p.business_id = r.business_id AND p.node_id = r.node_id\n" +
                    "          AND p.source_kind = 'local-current'\n" +
                    "          AND p.command_type IN ('payment.cash-created', 'payment.manual-created')\n" +
                    "          AND p.aggregate_type = 'order' AND p.aggregate_id = r.aggregate_id\n" +
                    "          AND p.local_sequence < r.local_sequence\n" +
                    "          AND p.transport_state = 'rejected' AND p.cloud_receipt_id IS NULL\n" +
                    $"          AND COALESCE(p.last_error_code, '') NOT IN {OnCloudMoneyConflictCodesSql})\n" +
                    $"{ReturnsOfNotAppliedFromWhereSql}\n" +
                    "ORDER BY r.local_sequence\n" +
                    "LIMIT 20;";
                AddParameter(select, "$business", businessId);
                AddParameter(select, "$node", nodeId);

                await using var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // A row is skipped when it has no source blob or no rejected earlier payment.
                    if (reader.IsDBNull(4) || reader.IsDBNull(5))
                    {
                        continue;
                    }

                    var blob = (byte[])reader.GetValue(4);
                    try
                    {
                        // A blob that cannot be read is skipped rather than failing the batch.
                        if (!HybridEdgeLocalCurrentPaymentJournalSourcePayloadV1.TryReadStoredBlob(blob, out var envelope, out var payload))
                        {
                            continue;
                        }

                        var source = ReadReturnSource(payload, envelope);
                        if (source is null)
                        {
                            continue;
                        }

                        // For example, the list "op-a,op-b" with source "op-b" matches, but a
                        // return of "op-c" is skipped. The comparison is ordinal.
                        var rejectedPayments = reader.GetString(5).Split(',', StringSplitOptions.RemoveEmptyEntries);
                        if (!rejectedPayments.Contains(source, StringComparer.Ordinal))
                        {
                            continue;
                        }

                        var commandType = reader.GetString(3);
                        // The amount is read from reversedAmount for payment.reversed and from
                        // refundedAmount for every other command type.
                        candidates.Add((
                            reader.GetString(0),
                            reader.GetString(1),
                            reader.GetString(2),
                            commandType,
                            source,
                            ReadReturnAmount(payload, commandType == "payment.reversed" ? "reversedAmount" : "refundedAmount")));
                    }
                    finally
                    {
                        // The decoded blob is zeroed on every path, including rows that are
                        // skipped.
                        CryptographicOperations.ZeroMemory(blob);
                    }
                }
            }

            if (candidates.Count == 0)
            {
                // Returning here leaves the transaction uncommitted, and it is disposed by await
                // using, so nothing is written.
                return Array.Empty<HybridEdgeLocalCurrentEndedReturnV1>();
            }

            // All returns in the batch share a single strict UTC timestamp.
            var now = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(
                RequireStrictUtcNow("local-current return of a not-applied payment"));

            foreach (var candidate in candidates)
            {
                written.Add(await LocalNodeDurableEventStore.AppendHybridEdgeCommandV2StatusAsync(
                    connection, transaction, candidate.Receipt, businessId, nodeId, "rejected", now, cancellationToken)
                    .ConfigureAwait(false));

                await using (var update = connection.CreateCommand())
                {
                    update.Transaction = transaction;
                    // Only rows that are still pending and not claimed by a dispatcher are
                    // changed. If a row no longer matches, the count is not 1 and the exception
                    // rolls back the whole batch, including rows already handled.
                    update.CommandText =
                        "UPDATE hybrid_edge_command_v2_journal\n" +
                        "SET transport_state = 'rejected', next_attempt_at_utc = NULL,\n" +
                        "    last_error_code = $reason, updated_at_utc = $now\n" +
                        "WHERE operation_id = $operation AND receipt_id = $receipt\n" +
                        "  AND source_kind = 'local-current' AND transport_state = 'pending'\n" +
                        "  AND source_dispatch_attempt_id IS NULL AND source_dispatcher_id IS NULL;";
                    AddParameter(update, "$reason", ReturnSourceNotAppliedReason);
                    AddParameter(update, "$now", now);
                    AddParameter(update, "$operation", candidate.Operation);
                    AddParameter(update, "$receipt", candidate.Receipt);
                    if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                    {
                        throw new InvalidDataException("The local return changed while it was ended.");
                    }
                }

                // The money-waiting notice for this return is cleared inside the same transaction
                // as its status change.
                await RemoveMoneyWaitingNoticeAsync(connection, transaction, candidate.Operation, cancellationToken)
                    .ConfigureAwait(false);
                // The outcome is the reversal constant for payment.reversed and the refund
                // constant otherwise, with the return's amount, which may be null.
                await RecordSyncOutcomeAsync(
                    connection,
                    transaction,
                    candidate.Operation,
                    candidate.CommandType,
                    "order",
                    candidate.Aggregate,
                    candidate.CommandType == "payment.reversed" ? ReversalNotAppliedOutcome : RefundNotAppliedOutcome,
                    null,
                    now,
                    candidate.Amount,
                    true,
                    cancellationToken,
                    null,
                    null).ConfigureAwait(false);

                ended.Add(new HybridEdgeLocalCurrentEndedReturnV1(
                    candidate.Operation, candidate.Aggregate, candidate.CommandType, candidate.Source, candidate.Amount));
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            committed = true;
            PublishCommitted(written);
            return ended;
        }
        catch
        {
            if (!committed)
            {
                // CancellationToken.None is used so that a cancelled caller still gets the
                // rollback.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }

            throw;
        }
    }
}
