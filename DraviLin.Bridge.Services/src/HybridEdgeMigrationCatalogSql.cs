/*
 * Reads and writes marker rows in the schema_migrations table and probes sqlite_schema, always on
 * a connection the caller opened, with an optional transaction. Each helper creates and disposes
 * its own command, so the helpers can be called in any order inside one transaction. HasRowsAsync
 * builds on ObjectExistsAsync.
 */
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Catalog and marker statements shared by the schema migrations.
/// </summary>
internal static class HybridEdgeMigrationCatalogSql
{
    internal static async Task<long> ReadMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string migrationId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // The command joins the caller's transaction. Microsoft.Data.Sqlite refuses to run a
        // command without it while the connection has a pending transaction.
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        command.Parameters.AddWithValue("$id", migrationId);
        // A result of zero means this migration's marker is absent.
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }

    internal static async Task InsertMarkerAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string migrationId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // ON CONFLICT turns a second insert of the same id into a no-op, so the first
        // applied_at_utc is kept.
        command.CommandText = """
            INSERT INTO schema_migrations (id, applied_at_utc)
            VALUES ($id, $now)
            ON CONFLICT (id) DO NOTHING;
            """;
        command.Parameters.AddWithValue("$id", migrationId);
        // The round-trip "O" format stores the UTC time as ISO 8601 text that includes its offset.
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<bool> ObjectExistsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string name,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // sqlite_schema lists tables, indexes, views and triggers alike, so an object of any kind
        // with this name counts.
        command.CommandText = "SELECT EXISTS (SELECT 1 FROM sqlite_schema WHERE name = $name);";
        command.Parameters.AddWithValue("$name", name);
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 1;
    }

    internal static async Task<bool> HasRowsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string table,
        CancellationToken cancellationToken)
    {
        // Checking first turns a missing table into false instead of an SQL error from the query
        // below.
        if (!await ObjectExistsAsync(connection, transaction, table, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The table name comes from the fixed retirement lists.
        command.CommandText = $"SELECT EXISTS (SELECT 1 FROM \"{table}\");";
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 1;
    }
}
