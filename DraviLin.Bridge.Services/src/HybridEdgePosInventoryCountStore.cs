/*
 * Sets up and checks the SQLite tables that record local inventory count sessions and the stock
 * operations planned for each one. A guard checks stock movements against those rows before
 * another transactional side effect runs. Every query runs on the caller's connection and
 * transaction, so the checks see uncommitted writes made earlier in the same transaction. The
 * guard does nothing if the operations table is absent or holds no row for the operation.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal static class LocalInventoryCountSchema
{
    /// <summary>
    /// The partial unique index allows at most one session with status 'Draft' for each business
    /// and node pair, while any number of sessions with other statuses may exist.
    /// </summary>
    private const string Sql = """
        CREATE TABLE IF NOT EXISTS local_inventory_count_sessions (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            business_id INTEGER NOT NULL, node_id TEXT NOT NULL,
            sync_id TEXT NOT NULL, status TEXT NOT NULL,
            revision INTEGER NOT NULL, document TEXT NOT NULL,
            UNIQUE(business_id,node_id,sync_id));
        CREATE UNIQUE INDEX IF NOT EXISTS ix_local_inventory_count_draft
            ON local_inventory_count_sessions(business_id,node_id) WHERE status='Draft';
        CREATE TABLE IF NOT EXISTS local_inventory_count_operations (
            operation_id TEXT PRIMARY KEY, session_id INTEGER NOT NULL,
            item_kind TEXT NOT NULL, item_sync_id TEXT NOT NULL,
            baseline_quantity TEXT NOT NULL, counted_quantity TEXT NOT NULL,
            FOREIGN KEY(session_id) REFERENCES local_inventory_count_sessions(id));
        """;

    internal static async Task EnsureAsync(SqliteConnection connection, CancellationToken ct)
    {
        // The DDL runs in its own transaction, so the connection must not already have one open.
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Sql;
        await command.ExecuteNonQueryAsync(ct);
        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// An empty catalog means the schema was never created, and the empty set is returned without
    /// any comparison. Otherwise the stored definitions must match text-for-text those produced by
    /// running the same DDL on a new in-memory database, so an extra, missing or altered table or
    /// index throws.
    /// </summary>
    internal static async Task<IReadOnlySet<string>> ReadValidatedNamesAsync(
        SqliteConnection connection, SqliteTransaction? transaction, CancellationToken ct)
    {
        var actual = await CatalogAsync(connection, transaction, ct);
        if (actual.Count == 0) return new HashSet<string>(StringComparer.Ordinal);
        await using var reference = new SqliteConnection("Data Source=:memory:");
        await reference.OpenAsync(ct);
        await EnsureAsync(reference, ct);
        var expected = await CatalogAsync(reference, null, ct);
        // The count check catches an expected object that is absent from the database; the
        // per-entry check catches an extra object or an object whose stored SQL differs.
        if (actual.Count != expected.Count || actual.Any(entry =>
                !expected.TryGetValue(entry.Key, out var sql) || entry.Value != sql))
            throw new InvalidDataException("The local inventory count schema is not attested.");
        return actual.Keys.ToHashSet(StringComparer.Ordinal);
    }

    private static async Task<Dictionary<string, string>> CatalogAsync(
        SqliteConnection connection, SqliteTransaction? transaction, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Names starting with 'sqlite_' are internal objects, so they are skipped. Both name and
        // tbl_name are matched, so an index on these tables is caught even if its own name does
        // not contain the pattern.
        command.CommandText = """
            SELECT type,name,tbl_name,sql FROM sqlite_schema
            WHERE sql IS NOT NULL AND name NOT LIKE 'sqlite_%'
              AND (name LIKE '%local_inventory_count%' OR tbl_name LIKE '%local_inventory_count%')
            ORDER BY type,name,tbl_name;
            """;
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        await using var rows = await command.ExecuteReaderAsync(ct);
        while (await rows.ReadAsync(ct))
        {
            (string type, string name, string table, string sql) =
                (rows.GetString(0), rows.GetString(1), rows.GetString(2), rows.GetString(3));
            // Each value joins type, name, table and SQL, so two objects match only if all four
            // fields are equal.
            result.Add(name, string.Join('\n', type, name, table, sql));
        }
        return result;
    }
}

/// <summary>
/// Wraps another side effect and runs inner after the count check passes.
/// </summary>
internal sealed class LocalInventoryCountStockGuard(
    int businessId, string nodeId, HybridEdgePosInventoryStockMutationOverlayV2 stock,
    IHybridEdgeCommandJournalV2TransactionalSideEffect inner)
    : IHybridEdgeCommandJournalV2TransactionalSideEffect
{
    /// <summary>
    /// Returns false when no count operation matches the id. It throws when the operation is bound
    /// to another business, node or item, or its session is no longer Draft. It throws a rejection
    /// when the quantities differ: with baseline "5" and counted "8", current 5 and delta 3 return
    /// true, but delta 2 is rejected.
    /// </summary>
    internal static async Task<bool> CanBindCurrentAsync(
        SqliteConnection connection, SqliteTransaction transaction, int businessId, string nodeId,
        string operationId, string itemKind, string itemSyncId,
        decimal currentQuantity, decimal quantityDelta, CancellationToken ct)
    {
        await using var query = connection.CreateCommand();
        query.Transaction = transaction;
        query.CommandText = """
            SELECT 1 FROM sqlite_schema WHERE name='local_inventory_count_operations' AND type='table'
            """;
        if (await query.ExecuteScalarAsync(ct) is null) return false;
        query.CommandText = """
            SELECT s.business_id,s.node_id,s.status,o.item_kind,o.item_sync_id,o.baseline_quantity,o.counted_quantity
            FROM local_inventory_count_operations o JOIN local_inventory_count_sessions s ON s.id=o.session_id
            WHERE o.operation_id=$op;
            """;
        query.Parameters.AddWithValue("$op", operationId);
        await using var row = await query.ExecuteReaderAsync(ct);
        if (!await row.ReadAsync(ct)) return false;
        if (row.GetInt32(0) != businessId || row.GetString(1) != nodeId ||
            row.GetString(2) != "Draft" || row.GetString(3) != itemKind ||
            row.GetString(4) != itemSyncId)
            throw new InvalidDataException(
                "The stock movement no longer matches the active count workbook.");
        // Quantities are stored as invariant-culture text, and decimal equality ignores scale, so
        // stored "5.0" equals 5.
        if (decimal.Parse(row.GetString(5), CultureInfo.InvariantCulture) != currentQuantity ||
            decimal.Parse(row.GetString(6), CultureInfo.InvariantCulture) !=
                currentQuantity + quantityDelta)
            throw new HybridEdgeCurrentCommandRejectedException(
                false, "edge_pos_inventory_count_stock_conflict");
        return true;
    }

    public async ValueTask ApplyAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        HybridEdgeCommandJournalV2TransactionalWriteContext context, CancellationToken ct)
    {
        // An exact duplicate skips the count check and is passed straight to inner.
        if (context.IsExactDuplicate)
        {
            await inner.ApplyAsync(connection, transaction, context, ct);
            return;
        }

        await ValidateAsync(connection, transaction, businessId, nodeId, stock, ct);
        await inner.ApplyAsync(connection, transaction, context, ct);
    }

    /// <summary>
    /// Does the same checks as CanBindCurrentAsync, but takes both quantities from the stock
    /// overlay: StockBefore must equal the baseline and StockAfter must equal the counted quantity.
    /// It returns without error when no count row exists.
    /// </summary>
    internal static async Task ValidateAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        int businessId, string nodeId, HybridEdgePosInventoryStockMutationOverlayV2 stock,
        CancellationToken ct)
    {
        await using var query = connection.CreateCommand();
        query.Transaction = transaction;
        query.CommandText = """
            SELECT 1 FROM sqlite_schema WHERE name='local_inventory_count_operations' AND type='table'
            """;
        // A database that has never had the count schema has nothing to check against.
        if (await query.ExecuteScalarAsync(ct) is null) return;
        query.CommandText = """
            SELECT s.business_id,s.node_id,s.status,o.item_kind,o.item_sync_id,o.baseline_quantity,o.counted_quantity
            FROM local_inventory_count_operations o JOIN local_inventory_count_sessions s ON s.id=o.session_id
            WHERE o.operation_id=$op;
            """;
        query.Parameters.AddWithValue("$op", stock.OperationId);
        await using var row = await query.ExecuteReaderAsync(ct);
        if (!await row.ReadAsync(ct)) return;
        if (row.GetInt32(0) != businessId || row.GetString(1) != nodeId ||
            row.GetString(2) != "Draft" || row.GetString(3) != stock.ItemKind ||
            row.GetString(4) != stock.ItemStableSyncId)
            throw new InvalidDataException(
                "The stock movement no longer matches the active count workbook.");
        if (decimal.Parse(row.GetString(5), CultureInfo.InvariantCulture) !=
                stock.StockBefore || decimal.Parse(row.GetString(6), CultureInfo.InvariantCulture) !=
                stock.StockAfter)
            throw new HybridEdgeCurrentCommandRejectedException(
                false, "edge_pos_inventory_count_stock_conflict");
    }
}
