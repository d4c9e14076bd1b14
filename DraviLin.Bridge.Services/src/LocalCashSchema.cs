/*
 * Defines the local cash tables and indexes in one SQL script, which is used both to create the
 * schema and to check it. EnsureAsync runs the script inside a transaction.
 * ReadValidatedNamesAsync reads the live schema catalog and builds a fresh in-memory reference
 * database from the same script. It throws when the two catalogs differ and otherwise returns the
 * object names, so any edit to the script also changes what an existing database must match.
 */
namespace DraviLin.Bridge.Services;

using Microsoft.Data.Sqlite;
using System.Data.Common;

/// <summary>
/// Three durable tables. Money is stored as text, dates are UTC text, and the
/// partial unique index enforces one open shift.
/// </summary>
internal static class LocalCashSchema
{
    internal const string ShiftsTable = "local_cash_shifts";
    internal const string MovementsTable = "local_cash_movements";
    internal const string OutboxTable = "local_cash_outbox";

    /// <summary>
    /// Because the partial unique index only covers rows whose closed_at_utc is NULL, a business
    /// and node can hold any number of closed shifts but only one open one. The outbox UNIQUE
    /// constraint lets each operation_id be queued only once per business and node.
    /// </summary>
    private const string Sql = "CREATE TABLE IF NOT EXISTS local_cash_shifts (\n"
        + "    business_id INTEGER NOT NULL, node_id TEXT NOT NULL,\n"
        + "    shift_sync_id TEXT NOT NULL,\n"
        + "    register_sync_id TEXT NOT NULL, register_epoch INTEGER NOT NULL,\n"
        + "    opened_at_utc TEXT NOT NULL, opened_by_user_id TEXT NOT NULL,\n"
        + "    opening_amount TEXT NOT NULL,\n"
        + "    closed_at_utc TEXT NULL, closed_by_user_id TEXT NULL,\n"
        + "    actual_closing_amount TEXT NULL,\n"
        + "    source TEXT NOT NULL,\n"
        + "    cloud_shift_sync_id TEXT NULL, cloud_reason TEXT NULL,\n"
        + "    updated_at_utc TEXT NOT NULL,\n"
        + "    PRIMARY KEY(business_id,node_id,shift_sync_id));\n"
        + "CREATE UNIQUE INDEX IF NOT EXISTS ix_local_cash_shifts_open\n"
        + "    ON local_cash_shifts(business_id,node_id) WHERE closed_at_utc IS NULL;\n"
        + "CREATE TABLE IF NOT EXISTS local_cash_movements (\n"
        + "    business_id INTEGER NOT NULL, node_id TEXT NOT NULL,\n"
        + "    operation_id TEXT NOT NULL, shift_sync_id TEXT NOT NULL,\n"
        + "    movement_type TEXT NOT NULL, payment_method TEXT NOT NULL,\n"
        + "    amount TEXT NOT NULL, description TEXT NULL,\n"
        + "    user_id TEXT NOT NULL, occurred_at_utc TEXT NOT NULL,\n"
        + "    PRIMARY KEY(business_id,node_id,operation_id));\n"
        + "CREATE INDEX IF NOT EXISTS ix_local_cash_movements_shift\n"
        + "    ON local_cash_movements(business_id,node_id,shift_sync_id,occurred_at_utc);\n"
        + "CREATE TABLE IF NOT EXISTS local_cash_outbox (\n"
        + "    id INTEGER PRIMARY KEY AUTOINCREMENT,\n"
        + "    business_id INTEGER NOT NULL, node_id TEXT NOT NULL,\n"
        + "    operation_id TEXT NOT NULL, idempotency_key TEXT NOT NULL,\n"
        + "    command_type TEXT NOT NULL, user_id TEXT NOT NULL,\n"
        + "    occurred_at_utc TEXT NOT NULL, payload_json TEXT NOT NULL,\n"
        + "    state TEXT NOT NULL, attempts INTEGER NOT NULL DEFAULT 0,\n"
        + "    next_attempt_at_utc TEXT NULL, last_reason TEXT NULL,\n"
        + "    created_at_utc TEXT NOT NULL, updated_at_utc TEXT NOT NULL,\n"
        + "    UNIQUE(business_id,node_id,operation_id));\n"
        + "CREATE INDEX IF NOT EXISTS ix_local_cash_outbox_pending\n"
        + "    ON local_cash_outbox(state,id);";

    /// <summary>
    /// IF NOT EXISTS makes a repeat call a no-op, but an existing table or index with different
    /// columns is left unchanged and is only caught later by validation.
    /// </summary>
    internal static async Task EnsureAsync(SqliteConnection connection, CancellationToken ct)
    {
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Sql;
        await command.ExecuteNonQueryAsync(ct);
        await transaction.CommitAsync(ct);
    }

    internal static async Task<IReadOnlySet<string>> ReadValidatedNamesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken ct)
    {
        var actual = await CatalogAsync(connection, transaction, ct);
        // When no matching objects exist yet, this returns an empty set and skips validation.
        if (actual.Count == 0)
            return new HashSet<string>(StringComparer.Ordinal);

        // The reference is built from the same script on every call, so it always reflects the
        // current definitions.
        await using var reference = new SqliteConnection("Data Source=:memory:");
        await reference.OpenAsync(ct);
        await EnsureAsync(reference, ct);
        var expected = await CatalogAsync(reference, null, ct);
        // There are six expected entries: three tables and three indexes. Every stored definition
        // must match its reference exactly; for example, one extra index on local_cash_outbox
        // makes the counts 7 against 6 and throws.
        if (actual.Count != expected.Count
            || actual.Any(entry => !expected.TryGetValue(entry.Key, out string? description)
                || entry.Value != description))
            throw new InvalidDataException("The local cash schema is not attested.");
        return actual.Keys.ToHashSet(StringComparer.Ordinal);
    }

    private static async Task<Dictionary<string, string>> CatalogAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Requiring non-null sql excludes the automatic primary-key and unique indexes. The name
        // filter drops SQLite's own objects, such as the sequence table that AUTOINCREMENT adds.
        // Matching on tbl_name also catches objects with other names that are attached to these
        // tables.
        command.CommandText = "SELECT type,name,tbl_name,sql FROM sqlite_schema\n"
            + "WHERE sql IS NOT NULL AND name NOT LIKE 'sqlite_%'\n"
            + "  AND (name LIKE 'local_cash_%' OR name LIKE 'ix_local_cash_%' OR tbl_name LIKE 'local_cash_%')\n"
            + "ORDER BY type,name,tbl_name;";
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        await using var rows = await command.ExecuteReaderAsync(ct);
        while (await rows.ReadAsync(ct))
            result.Add(rows.GetString(1), string.Join('\n', new[]
            {
                rows.GetString(0), rows.GetString(1), rows.GetString(2), rows.GetString(3),
            }));
        return result;
    }
}
