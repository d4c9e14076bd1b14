/*
 * Creates and checks the SQLite storage for manual print requests and their print jobs, and
 * declares the records for a request, a printer target and a result. EnsureAsync runs the whole
 * DDL in one transaction, and IF NOT EXISTS lets it run again without error.
 * ReadValidatedNamesAsync compares the live catalog entries for the print tables with a catalog
 * built by running the same DDL on an in-memory database. Each job row points to its request
 * through the business, node and operation key.
 */
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal static class LocalManualPrintSchema
{
    /// <summary>
    /// A request is keyed by business, node and operation id, so each operation is stored once per
    /// scope; each job holds its rendered document as a blob, with its own state, spool job id and
    /// error.
    /// </summary>
    private const string Sql = """
    CREATE TABLE IF NOT EXISTS local_manual_print_requests (
        business_id INTEGER NOT NULL, node_id TEXT NOT NULL, operation_id TEXT NOT NULL,
        request_hash TEXT NOT NULL, order_sync_id TEXT NOT NULL, kind TEXT NOT NULL,
        created_at TEXT NOT NULL, PRIMARY KEY(business_id,node_id,operation_id));
    CREATE TABLE IF NOT EXISTS local_manual_print_jobs (
        id INTEGER PRIMARY KEY AUTOINCREMENT, business_id INTEGER NOT NULL,
        node_id TEXT NOT NULL, operation_id TEXT NOT NULL, printer_name TEXT NOT NULL,
        document BLOB NOT NULL, state TEXT NOT NULL, spool_job_id INTEGER, error TEXT,
        FOREIGN KEY(business_id,node_id,operation_id)
            REFERENCES local_manual_print_requests(business_id,node_id,operation_id));
    CREATE INDEX IF NOT EXISTS ix_local_manual_print_scope
        ON local_manual_print_jobs(business_id,node_id,operation_id);
    """;

    internal static async Task EnsureAsync(SqliteConnection connection, CancellationToken ct)
    {
        // Every statement runs in one transaction, so a failure leaves no table half-created.
        await using SqliteTransaction transaction = connection.BeginTransaction();
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Sql;
        await command.ExecuteNonQueryAsync(ct);
        await transaction.CommitAsync(ct);
    }

    internal static async Task<IReadOnlySet<string>> ReadValidatedNamesAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken ct)
    {
        Dictionary<string, string> actual = await CatalogAsync(connection, transaction, ct);
        // An empty catalog means nothing has been created yet; this is accepted and returns an
        // empty set, not an error.
        if (actual.Count == 0) return new HashSet<string>(StringComparer.Ordinal);
        // A private in-memory database built from the same DDL gives the exact sql text that
        // SQLite stores for a fresh schema.
        await using SqliteConnection reference = new("Data Source=:memory:");
        await reference.OpenAsync(ct);
        await EnsureAsync(reference, ct);
        var expected = await CatalogAsync(reference, null, ct);
        // The counts must match, and each live entry must equal its reference by type, name, table
        // and sql text; an extra or missing table or index, or any changed definition, throws.
        if (actual.Count != expected.Count || actual.Any(entry =>
                !expected.TryGetValue(entry.Key, out string? canonical) || entry.Value != canonical))
            throw new InvalidDataException("The local manual print schema is not attested.");
        return actual.Keys.ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Maps each object name to its type, name, table name and stored sql joined by newlines;
    /// internal sqlite_ objects and entries with no sql text are skipped.
    /// </summary>
    private static async Task<Dictionary<string, string>> CatalogAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken ct)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT type,name,tbl_name,sql FROM sqlite_schema
            WHERE sql IS NOT NULL AND name NOT LIKE 'sqlite_%'
              AND (name LIKE '%local_manual_print%' OR tbl_name LIKE '%local_manual_print%')
            ORDER BY type,name,tbl_name;
            """;
        Dictionary<string, string> result = new(StringComparer.Ordinal);
        await using SqliteDataReader rows = await command.ExecuteReaderAsync(ct);
        while (await rows.ReadAsync(ct))
            result.Add(rows.GetString(1), string.Join('\n',
                rows.GetString(0), rows.GetString(1), rows.GetString(2), rows.GetString(3)));
        return result;
    }
}

/// <summary>
/// A null DayReport or KitchenReprintConfirmed is left out when the record is written as JSON.
/// </summary>
internal sealed record LocalManualPrintRequest(
    string OperationId,
    string OrderSyncId,
    string Kind,
    string? PrinterName = null,
    bool Close = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    LocalDayReportPrintRequest? DayReport = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? KitchenReprintConfirmed = null);

internal sealed record LocalManualPrintTarget(
    string Name,
    bool IsDefault,
    string Kind);

internal sealed record LocalManualPrintResult(
    string OperationId,
    string State,
    int JobCount);
