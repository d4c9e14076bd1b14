/*
 * Creates and verifies the SQLite tables and indexes that hold local payment history per business
 * and node. EnsureAsync applies the whole DDL batch in one transaction. ReadValidatedNamesAsync
 * compares the live schema with a reference built by running the same batch on an in-memory
 * database, so changing Sql changes what counts as valid. CatalogAsync reads both sides of that
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static class LocalPaymentHistorySchema
{
    /// <summary>
    /// The last two indexes are on ledger tables this batch does not create, so those tables must
    /// already exist or the batch fails.
    /// </summary>
    private const string Sql = """
CREATE TABLE IF NOT EXISTS local_payment_history_orders (
    business_id INTEGER NOT NULL, node_id TEXT NOT NULL,
    order_key TEXT NOT NULL, canonical_id INTEGER NOT NULL,
    revision INTEGER NOT NULL, document TEXT NOT NULL,
    PRIMARY KEY(business_id,node_id,order_key));
CREATE TABLE IF NOT EXISTS local_payment_history_rows (
    business_id INTEGER NOT NULL, node_id TEXT NOT NULL,
    order_key TEXT NOT NULL, row_key TEXT NOT NULL, occurred_ticks INTEGER NOT NULL,
    PRIMARY KEY(business_id,node_id,order_key,row_key));
CREATE INDEX IF NOT EXISTS ix_local_payment_history_date
    ON local_payment_history_rows(business_id,node_id,occurred_ticks DESC,order_key);
CREATE TABLE IF NOT EXISTS local_payment_history_cursor (
    business_id INTEGER NOT NULL, node_id TEXT NOT NULL,
    cursor TEXT NULL, complete INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY(business_id,node_id));
CREATE INDEX IF NOT EXISTS ix_local_payment_history_local_payments
    ON hybrid_edge_local_current_order_payment_ledger(business_id,node_id,occurred_at_utc,order_stable_sync_id)
    WHERE source_kind='local-operation';
CREATE INDEX IF NOT EXISTS ix_local_payment_history_local_refunds
    ON hybrid_edge_local_current_order_refund_ledger(business_id,node_id,occurred_at_utc,order_stable_sync_id)
    WHERE source_kind='local-operation';
""";

    internal static async Task EnsureAsync(SqliteConnection connection, CancellationToken ct)
    {
        // Disposing without committing rolls back, so a failure partway through the batch leaves
        // none of its statements applied.
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Sql;
        await command.ExecuteNonQueryAsync(ct);
        await transaction.CommitAsync(ct);
    }

    internal static async Task<IReadOnlySet<string>> ReadValidatedNamesAsync(
        SqliteConnection connection, SqliteTransaction transaction, CancellationToken ct)
    {
        var actual = await CatalogAsync(connection, transaction, ct);
        // An empty catalog means the schema was never created, so an empty set is returned instead
        // of an error.
        if (actual.Count == 0) return new HashSet<string>(StringComparer.Ordinal);
        await using var reference = new SqliteConnection("Data Source=:memory:");
        await reference.OpenAsync(ct);
        await using (var existing = reference.CreateCommand())
        {
            // These stub tables have untyped columns and exist only so the two ledger indexes can
            // be built on the reference database. The catalog ignores the stubs by name but keeps
            // their ix_local_payment_history indexes.
            existing.CommandText = """
CREATE TABLE hybrid_edge_local_current_order_payment_ledger
    (business_id,node_id,occurred_at_utc,order_stable_sync_id,source_kind);
CREATE TABLE hybrid_edge_local_current_order_refund_ledger
    (business_id,node_id,occurred_at_utc,order_stable_sync_id,source_kind);
""";
            await existing.ExecuteNonQueryAsync(ct);
        }
        await EnsureAsync(reference, ct);
        var expected = await CatalogAsync(reference, null, ct);
        // The stored SQL text must match exactly, whitespace included. Any missing, extra or
        // differing entry fails the check.
        if (actual.Count != expected.Count || actual.Any(entry =>
                !expected.TryGetValue(entry.Key, out var sql) || entry.Value != sql))
            throw new InvalidDataException("The local payment history schema is not attested.");
        return actual.Keys.ToHashSet(StringComparer.Ordinal);
    }

    private static async Task<Dictionary<string, string>> CatalogAsync(
        SqliteConnection connection, SqliteTransaction? transaction, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT type,name,tbl_name,sql FROM sqlite_schema
WHERE sql IS NOT NULL AND name NOT LIKE 'sqlite_%'
  AND (name LIKE '%local_payment_history%' OR tbl_name LIKE '%local_payment_history%')
ORDER BY type,name,tbl_name;
""";
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        await using var rows = await command.ExecuteReaderAsync(ct);
        while (await rows.ReadAsync(ct))
            result.Add(rows.GetString(1), string.Join((char)10,
                rows.GetString(0), rows.GetString(1), rows.GetString(2), rows.GetString(3)));
        return result;
    }
}
