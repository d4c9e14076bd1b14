/*
 * Records receipt-related outcomes and refund print work inside the caller's SQLite transaction,
 * so each write commits or rolls back with the order or journal change it belongs to. A receipt
 * notice is serialized as JSON and upserted into local_node_metadata, and old receipt notices are
 * pruned in the same call. The payment wrapper and the refund notice side effect both end in that
 * notice write. The refund print side effect stores one request row and one pending job per
 * printer plan after checking that it is handling the same command the journal holds.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalManualPrintService
{
    private sealed partial record ReceiptNotice
    {
        /// <summary>
        /// Uses the caller's connection and transaction for both statements and never commits, so
        /// the upsert and the prune become durable only when the caller commits.
        /// </summary>
        internal async Task WriteAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            CancellationToken ct)
        {
            // One captured instant feeds both the stored timestamp and the prune cutoff, so a
            // notice written now is never older than its own cutoff.
            var now = DateTimeOffset.UtcNow;
            var timestamp = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now);
            var effectId = ReceiptNoticeOperationPrefix + OperationId;
            var json = JsonSerializer.Serialize(
                new HybridEdgeSyncOutcomeNoticeV1(
                    effectId,
                    ReceiptNotPrintedOutcome,
                    CommandType,
                    "order",
                    OrderStableSyncId,
                    OrderNumber,
                    TableName,
                    null,
                    null,
                    true,
                    timestamp,
                    Amount,
                    Daily?.Number,
                    Daily?.BusinessDate),
                HybridEdgeCommandJournalV2Store.SyncOutcomeJsonOptions);
            // ON CONFLICT replaces an existing row, so writing the same operation again leaves one
            // row per effect id, holding the newest JSON and time.
            await using (var upsert = connection.CreateCommand())
            {
            upsert.Transaction = transaction;
            upsert.CommandText = """
INSERT INTO local_node_metadata (key, value, updated_at_utc)
VALUES ($key, $value, $now)
ON CONFLICT(key) DO UPDATE SET value = excluded.value,
    updated_at_utc = excluded.updated_at_utc;
""";
            upsert.Parameters.AddWithValue(
                "$key",
                "hybrid_edge_sync_outcome_v1:" + effectId);
            upsert.Parameters.AddWithValue("$value", json);
            upsert.Parameters.AddWithValue("$now", timestamp);
            await upsert.ExecuteNonQueryAsync(ct);
            }

            // The prune runs after the upsert in the same transaction, so the row just written
            // always carries the newest timestamp and is kept.
            await using var prune = connection.CreateCommand();
            prune.Transaction = transaction;
            prune.CommandText = """
DELETE FROM local_node_metadata
WHERE key >= $prefix AND key < $prefixEnd AND updated_at_utc < $before;
""";
            // Only keys under this receipt prefix are pruned, so other sync outcome entries in the
            // table are left alone.
            var prefix =
                "hybrid_edge_sync_outcome_v1:receipt:";
            prune.Parameters.AddWithValue("$prefix", prefix);
            // The range covers every key that starts with the prefix and whose next character
            // sorts below "~"; for example "…receipt:abc" lies between "…receipt:" and
            // "…receipt:~".
            prune.Parameters.AddWithValue("$prefixEnd", prefix + "~");
            // The updated_at_utc comparison is done on text, so it depends on both values coming
            // from the same FormatTimestamp.
            prune.Parameters.AddWithValue(
                "$before",
                HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(
                    now - ReceiptNoticeRetention));
            await prune.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Wraps another current-order side effect so that a receipt notice is written in the same
    /// transaction as that payment change.
    /// </summary>
    private sealed class PaymentReceiptNoticeSideEffect(
        IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1 payment,
        ReceiptNotice notice) : IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1
    {
        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeLocalCurrentOrderWriteContextV1 context,
            CancellationToken ct)
        {
            // The payment runs first; if it throws, the notice is never written.
            await payment.ApplyAsync(connection, transaction, context, ct);
            await notice.WriteAsync(connection, transaction, ct);
        }
    }

    private sealed class RefundReceiptNoticeSideEffect(
        ReceiptNotice notice) : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken ct)
        {
            // An exact replay of an already journaled command writes nothing, so the original
            // notice and its timestamp are kept.
            if (context.IsExactDuplicate)
            {
                return;
            }
            await notice.WriteAsync(connection, transaction, ct);
        }
    }

    private sealed record ReceiptCurrentRead(
        LocalCurrentOrderReadResult Current,
        decimal Refunded,
        decimal NetPaid);

    private sealed record RefundPrintDetails(
        decimal Amount,
        string? Reason,
        IReadOnlyDictionary<string, decimal> Quantities,
        JsonArray Payments);

    /// <summary>
    /// Stages refund printing as database rows only; nothing is sent to a printer here.
    /// </summary>
    private sealed class RefundPrintSideEffect(
        HybridEdgeTypedPosCommandV2 command,
        IReadOnlyList<(string Printer, byte[] Plan)> plans,
        ILogger<LocalManualPrintService> log) : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        public async ValueTask ApplyAsync(SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken ct)
        {
            if (context.IsExactDuplicate)
            {
                return;
            }
            // Guards against a side effect built for one command being attached to a different
            // journal command; the exception aborts the transaction.
            if (context.Command.ComputeCanonicalSha256()
                != command.ComputeCanonicalSha256())
            {
                throw new InvalidDataException("refund_print_operation_mismatch");
            }
            // One request row per operation records the command hash, the order sync id and the
            // command's creation time in round-trip format.
            await using (var insert = connection.CreateCommand())
            {
            insert.Transaction = transaction;
            insert.CommandText =
"INSERT INTO local_manual_print_requests(business_id,node_id,operation_id,request_hash,order_sync_id,kind,created_at) VALUES($b,$n,$o,$h,$s,'REFUND',$t)";
            insert.Parameters.AddWithValue("$b", command.BusinessId);
            insert.Parameters.AddWithValue("$n", command.NodeId);
            insert.Parameters.AddWithValue("$o", command.OperationId);
            insert.Parameters.AddWithValue("$h", command.ComputeCanonicalSha256());
            insert.Parameters.AddWithValue("$s", command.AggregateId);
            insert.Parameters.AddWithValue(
                "$t",
                command.CreatedAtUtc.ToString("O"));
            await insert.ExecuteNonQueryAsync(ct);
            // Each plan becomes its own job in state render_pending; with no plans, only the
            // request row is written and Jobs=0 is logged.
            foreach (var plan in plans)
            {
            await using var add = connection.CreateCommand();
            add.Transaction = transaction;
            add.CommandText =
                "INSERT INTO local_manual_print_jobs(business_id,node_id,operation_id,printer_name,document,state) VALUES($b,$n,$o,$p,$d,'render_pending')";
            add.Parameters.AddWithValue("$b", command.BusinessId);
            add.Parameters.AddWithValue("$n", command.NodeId);
            add.Parameters.AddWithValue("$o", command.OperationId);
            add.Parameters.AddWithValue("$p", plan.Printer);
            add.Parameters.AddWithValue("$d", plan.Plan);
            await add.ExecuteNonQueryAsync(ct);
            }
            log.LogInformation(
                "Local refund print staged in refund transaction. OperationId={OperationId}, Jobs={Jobs}",
                command.OperationId,
                plans.Count);
            }
        }
    }
}
