/*
 * Matches local payment facts against acknowledged journal entries, and turns cloud-rejected
 * orders into refresh requests. ResolveVerifiedPaymentAliasesAsync confirms both journal tables
 * exist. It then reads the acked payment journal rows for one order in local_sequence order and
 * pairs each row found in the local facts with a verified alias.
 * AcknowledgeCloudRejectedRefreshAsync reads rejected candidates and records refused cash payment
 * notices for the ones not yet requested, all inside a single transaction. Only after commit does
 * it update the shared _cloudRejectedRefreshRequested map and queue the orders as behind.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using DraviLin.Shared;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore :
    ILocalCurrentOrderStore,
    ILocalCurrentOrderHistoryCursorStore,
    ILocalCurrentOrderHistoryRepairStore
{
    public static async Task<IReadOnlyList<(string OperationId, string Alias)>>
        ResolveVerifiedPaymentAliasesAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            LocalCurrentOrderKey key,
            IReadOnlyDictionary<string, LocalCurrentOrderPaymentLedgerFact>
                local,
            long currentRevision,
            CancellationToken cancellationToken)
    {
        // Caps the journal rows scanned per order; the query fetches one row more so that an
        // overflow can be detected rather than silently truncated.
        const int maximumRows = 8_192;
        const int maximumAckBytes = 96 * 1024;
        const int maximumSourceBytes = 49_216;
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT COUNT(*) FROM sqlite_schema
            WHERE type = 'table' AND name IN ($journalTable, $identityTable);
            """;
        AddParameter(command, "$journalTable",
            "hybrid_edge_command_v2_journal");
        AddParameter(command, "$identityTable",
            "hybrid_edge_command_v2_operational_identities");
        // When either table is absent the count is below 2 and an empty list is returned, which
        // differs from the null returned for a failed verification.
        if (Convert.ToInt32(
                await command.ExecuteScalarAsync(cancellationToken)
                    .ConfigureAwait(false),
                CultureInfo.InvariantCulture) != 2)
        {
            return Array.Empty<
                (string OperationId, string Alias)>();
        }
        // The same command object is reused, so the table-name parameters must be cleared before
        // the key and size parameters are added.
        command.Parameters.Clear();
        command.CommandText =
            """
            SELECT journal.operation_id, journal.idempotency_key,
                   journal.receipt_id, journal.local_sequence,
                   journal.expected_aggregate_version, journal.deterministic_result_hash,
                   journal.response_sha256, journal.source_ack_response_blob,
                   journal.source_command_blob, journal.command_sha256,
                   journal.command_payload_sha256, journal.device_id,
                   journal.user_id, journal.role_version, journal.command_type
            FROM hybrid_edge_command_v2_journal AS journal
            JOIN hybrid_edge_command_v2_operational_identities AS identity
              ON identity.operation_id = journal.operation_id
             AND identity.idempotency_key = journal.idempotency_key
             AND identity.business_id = journal.business_id
             AND identity.node_id = journal.node_id
             AND identity.receipt_id = journal.receipt_id
             AND identity.local_sequence = journal.local_sequence
            WHERE journal.business_id = $businessId AND journal.node_id = $nodeId
              AND journal.branch_id IS NULL AND journal.aggregate_type = 'order'
              AND journal.aggregate_id = $orderStableSyncId
              AND journal.source_kind = 'local-current'
              AND journal.command_type IN ('payment.manual-created', 'payment.cash-created')
              AND journal.command_contract_version = 1
              AND journal.engine_version = 'pos-payment-local-current-v1'
              AND journal.transport_state = 'acked' AND journal.acked_at_utc IS NOT NULL
              AND journal.last_error_code IS NULL AND journal.next_attempt_at_utc IS NULL
              AND typeof(journal.source_ack_response_blob) = 'blob'
              AND length(journal.source_ack_response_blob) BETWEEN 1 AND $maximumAckBytes
              AND typeof(journal.source_command_blob) = 'blob'
              AND length(journal.source_command_blob) BETWEEN 1 AND $maximumSourceBytes
            ORDER BY journal.local_sequence
            LIMIT $limit;
            """;
        // The byte limits are repeated in SQL so that oversized or non-blob payloads never reach
        // the reader; for example, a 98,305-byte ack blob exceeds 96 * 1024 and is filtered out.
        AddKeyParameters(command, key);
        AddParameter(command, "$maximumAckBytes", maximumAckBytes);
        AddParameter(command, "$maximumSourceBytes", maximumSourceBytes);
        AddParameter(command, "$limit", maximumRows + 1);
        var matched =
            new List<(string OperationId, string Alias)>();
        await using var reader =
            await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
        var candidateCount = 0;
        while (await reader.ReadAsync(cancellationToken)
            .ConfigureAwait(false))
        {
            // On the 8,193rd row, or on any NULL among the 15 selected columns, the whole result
            // is abandoned with null instead of returning a partial list.
            if (++candidateCount > maximumRows ||
                Enumerable.Range(0, 15).Any(reader.IsDBNull))
            {
                return null;
            }
            var operationId = reader.GetString(0);
            // Journal rows with no matching local fact are skipped without verification; only
            // overlapping operation ids can yield an alias.
            if (!local.TryGetValue(operationId, out var fact))
            {
                continue;
            }
            // A single matched row that fails verification makes the method return null,
            // discarding aliases already collected.
            if (!TryReadVerifiedPaymentAlias(
                    reader, key, currentRevision, fact, out var alias))
            {
                return null;
            }
            matched.Add((operationId, alias));
        }
        return matched;
    }
    public async Task<IReadOnlyList<LocalCurrentOrderKey>>
        AcknowledgeCloudRejectedRefreshAsync(
            CancellationToken cancellationToken)
    {
        await using var connection =
            await _database.OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
        // Passing deferred: false starts the transaction with its write lock taken up front, so
        // the candidate read and the notice writes see one consistent state.
        await using var transaction = connection.BeginTransaction(
            deferred: false);
        var candidates =
            await ReadCloudRejectedCandidatesAsync(
                    connection,
                    transaction,
                    only: null,
                    cancellationToken)
                .ConfigureAwait(false);
        var queued = new List<LocalCurrentOrderKey>(candidates.Count);
        var requested = new List<(string ProjectionKey, string OperationId)>();
        var behindOrders = new List<LocalCurrentOrderKey>();
        foreach (var candidate in candidates)
        {
            var projectionKey = CloudRejectedRequestKey(candidate.Key);
            // A candidate is skipped only when the map already holds the same rejected operation
            // id for its projection key; a newer rejection on the same order is processed again.
            if (_cloudRejectedRefreshRequested.TryGetValue(
                    projectionKey,
                    out var pendingOperationId) &&
                string.Equals(
                    pendingOperationId,
                    candidate.RejectedOperationId,
                    StringComparison.Ordinal))
            {
                continue;
            }
            await RecordRefusedCashPaymentNoticesAsync(
                    connection,
                    transaction,
                    candidate.Key,
                    cancellationToken)
                .ConfigureAwait(false);
            behindOrders.Add(candidate.Key);
            requested.Add((
                projectionKey,
                candidate.RejectedOperationId));
            queued.Add(candidate.Key);
        }
        // The in-memory map is written only after commit, so a failed commit leaves no entry and
        // the candidate is retried on the next pass.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        foreach (var (projectionKey, operationId) in requested)
        {
            _cloudRejectedRefreshRequested[projectionKey] = operationId;
        }
        // Pruning runs only when the pass returned fewer rows than CloudRejectedRowsPerPass,
        // because a full page may have left out orders whose entries are still valid.
        if (candidates.Count < CloudRejectedRowsPerPass)
        {
            var present = candidates
                .Select(candidate =>
                    CloudRejectedRequestKey(candidate.Key))
                .ToHashSet(StringComparer.Ordinal);
            // The keys are copied with ToArray before removal, so the loop does not enumerate the
            // map while it is being modified.
            foreach (var stale in _cloudRejectedRefreshRequested.Keys
                .Where(key => !present.Contains(key)).ToArray())
            {
                _cloudRejectedRefreshRequested.TryRemove(
                    stale,
                    out _);
            }
        }
        // Behind-order queueing also waits until after commit, so an order is queued only once its
        // refused cash payment notices are stored.
        foreach (var key in behindOrders)
        {
            HybridEdgeCommandJournalV2Store.QueueCloudBehindOrder(key);
        }
        return queued;
    }
}
