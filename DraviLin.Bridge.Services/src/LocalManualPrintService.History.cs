/*
 * Reads a node's print history and turns print-state changes into durable realtime events.
 * ListAsync checks which print tables exist in the SQLite schema, combines the ones present into
 * one newest-first query for the lease's business and node, and maps each row to a history item.
 * PublishLifecycleAsync looks up a manual job's scope and the node's highest command-journal
 * sequence. It appends a state-changed event inside one transaction and publishes it after commit
 * when the store allows.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalManualPrintService
{
    public async Task<IReadOnlyList<LocalPrintHistoryItem>> ListAsync(LocalNodeDeviceLeaseValidationResult lease, int limit, CancellationToken cancellationToken)
    {
        // Every query below is filtered by this business and node pair.
        var (business, node) = Scope(lease);
        await using var connection = await database.OpenConnectionAsync(cancellationToken);
        await using var probe = connection.CreateCommand();
        // Probing first lets nodes whose database lacks some of these tables still return history
        // instead of failing on a missing table.
        probe.CommandText = "SELECT name FROM sqlite_schema WHERE type='table' AND name IN ('local_manual_print_jobs','local_manual_print_requests','hybrid_edge_local_operation_bound_print_jobs_v1')";
        HashSet<string> tables = new(StringComparer.Ordinal);
        await using (var reader = await probe.ExecuteReaderAsync(cancellationToken)) while (await reader.ReadAsync(cancellationToken)) tables.Add(reader.GetString(0));
        var operations = new List<string>();
        // Both manual tables are required because this SELECT joins requests to jobs on business,
        // node and operation.
        if (tables.Contains("local_manual_print_jobs") && tables.Contains("local_manual_print_requests"))
            operations.Add(@"SELECT j.id,j.operation_id,r.order_sync_id,r.kind,j.printer_name,
       j.state,j.spool_job_id,r.created_at,'local-manual' AS queue_source,
       NULL AS last_error_code
FROM local_manual_print_jobs j
JOIN local_manual_print_requests r
  ON r.business_id=j.business_id AND r.node_id=j.node_id
 AND r.operation_id=j.operation_id
WHERE j.business_id=$business AND j.node_id=$node");
        // Columns are aliased into the same ten positions as the manual SELECT, with NULL for the
        // spool id, so UNION ALL lines up and the reader indexes below fit both sources.
        if (tables.Contains("hybrid_edge_local_operation_bound_print_jobs_v1"))
            operations.Add(@"SELECT local_job_id AS id,source_operation_id,target_stable_id,kind,target_printer_name,
       state,NULL,created_at_utc AS created_at,'local-operation' AS queue_source,last_error_code
FROM hybrid_edge_local_operation_bound_print_jobs_v1
WHERE business_id=$business AND node_id=$node");
        // With no known table present, nothing is queried and the history is empty.
        if (operations.Count == 0) return [];
        await using var command = connection.CreateCommand();
        // julianday sorts by parsed time rather than text. Ties fall back to id, then source. Two
        // rows with the same created_at and ids 7 and 9 come back as 9 and then 7.
        command.CommandText = "SELECT * FROM (" + string.Join(" UNION ALL ", operations) + ") ORDER BY julianday(created_at) DESC,id DESC,queue_source LIMIT $limit;";
        command.Parameters.AddWithValue("$business", business);
        command.Parameters.AddWithValue("$node", node);
        // The row count is kept between 1 and 50, so 0 becomes 1 and 200 becomes 50.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 50));
        List<LocalPrintHistoryItem> rows = [];
        await using var readerResult = await command.ExecuteReaderAsync(cancellationToken);
        // Only the spool id (column 6) and error code (column 9) may be NULL, and created_at is
        // parsed with the invariant culture.
        while (await readerResult.ReadAsync(cancellationToken)) rows.Add(new(readerResult.GetInt64(0), readerResult.GetString(1), readerResult.GetString(2), readerResult.GetString(3), readerResult.GetString(4),
            readerResult.GetString(5), readerResult.IsDBNull(6) ? null : readerResult.GetInt32(6), DateTimeOffset.Parse(readerResult.GetString(7), CultureInfo.InvariantCulture),
            readerResult.GetString(8), readerResult.IsDBNull(9) ? null : readerResult.GetString(9)));
        return rows;
    }

    private async Task PublishLifecycleAsync(SqliteConnection connection, long jobId, string state)
    {
        try
        {
            // The sequence read and the event append share this transaction.
            using var transaction = connection.BeginTransaction();
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
SELECT j.business_id,j.node_id,j.operation_id,
       (SELECT COALESCE(MAX(c.local_sequence),0)
        FROM hybrid_edge_command_v2_journal c
        WHERE c.business_id=j.business_id AND c.node_id=j.node_id)
FROM local_manual_print_jobs j WHERE j.id=$id;
""";
            command.Parameters.AddWithValue("$id", jobId);
            int business; string node; string operation; long sequence;
            await using (var reader = await command.ExecuteReaderAsync())
            {
                // An unknown job id ends here without an event, and the uncommitted transaction is
                // disposed.
                if (!await reader.ReadAsync()) return;
                business = reader.GetInt32(0); node = reader.GetString(1); operation = reader.GetString(2); sequence = reader.GetInt64(3);
            }
            var timestamp = DateTimeOffset.UtcNow;
            // The subject comes from the job id, but the event id is a fresh GUID, so repeating a
            // state still yields a distinct event.
            LocalNodeRealtimeEvent printEvent = new(
                "order", "printer-job", "local-spool:" + jobId.ToString(CultureInfo.InvariantCulture),
                "local-print-state:" + Guid.NewGuid().ToString("N"), business, null, node, null, null,
                "printer-job.state-changed", null, sequence, timestamp, timestamp, 0);
            // Durable event payload的hash永远不保存用户/设备的printer target秘密。
            var safePayload = JsonSerializer.SerializeToUtf8Bytes(new
            {
                local_print_job_id = jobId,
                operation,
                state
            });
            // The lowercase SHA-256 hex covers only the job id, operation and state, and the
            // serialized buffer is zeroed afterwards.
            var safeHash = Convert.ToHexString(SHA256.HashData(safePayload)).ToLowerInvariant();
            CryptographicOperations.ZeroMemory(safePayload);
            var durable = await LocalNodeDurableEventStore.AppendLocalOperationAsync(connection, transaction, printEvent,
                true, safeHash, CancellationToken.None);
            await transaction.CommitAsync();
            // Publishing happens only after commit, and is skipped when no event sink is set.
            if (durable.ShouldPublish) events?.Publish(durable.Event!);
        }
        catch (Exception exception)
        {
            // Failures are logged and swallowed, so a notification error never changes the
            // caller's spool outcome.
            logger.LogWarning(exception, "Local print history notification failed; persisted spool result is unchanged. JobId={JobId}", jobId);
        }
    }
}
