/*
 * Stores the closures that Cloud reports from reconciliation in a SQLite table, one row per
 * operation id, and reads them back for a set of orders. ApplyAsync filters and deduplicates the
 * incoming ids, then inserts them inside one immediate transaction. ReadAsync selects the closures
 * of the requested orders and, in the same transaction, looks up each order's newest local status.
 * Both methods create the table and index on demand through EnsureSchemaAsync before using them.
 * IsStableId screens every id before it reaches SQL.
 */
using System.Globalization;
using System.Text.Json;
using DraviLin.Shared.HybridEdge;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Keeps the orders and operations Cloud reports as closed by reconciliation (heartbeat
/// reconciliation_closure), and reads them back for the monitoring summary with whether this
/// Bridge's own copy of each order is closed.
/// </summary>
internal static class HybridEdgeReconciliationClosureStore
{
    /// <summary>
    /// At most 1024 distinct operation ids are written per ApplyAsync call; any further closures
    /// are not written by that call.
    /// </summary>
    private const int MaximumClosures = 1024;
    private const int MaximumReadOrders = 64;

    /// <summary>
    /// A canonical "D" GUID is 36 characters, so every id that IsStableId admits fits the length
    /// checks. The aggregate index serves the IN lookup in ReadAsync.
    /// </summary>
    private const string SchemaSql = """
        CREATE TABLE IF NOT EXISTS hybrid_edge_reconciliation_closures (
            operation_id TEXT NOT NULL PRIMARY KEY,
            aggregate_id TEXT NULL,
            rebuild_from_cloud INTEGER NOT NULL CHECK (rebuild_from_cloud IN (0, 1)),
            closed_at_utc TEXT NOT NULL,
            CHECK (length(operation_id) BETWEEN 1 AND 128),
            CHECK (aggregate_id IS NULL OR length(aggregate_id) BETWEEN 1 AND 128)
        );
        CREATE INDEX IF NOT EXISTS ix_hybrid_edge_reconciliation_closures_aggregate
            ON hybrid_edge_reconciliation_closures (aggregate_id);
        """;

    /// <summary>
    /// Records every closed operation and closed order once; a closure already held keeps its first
    /// record. Ids that are not canonical GUIDs are ignored.
    /// </summary>
    internal static async Task ApplyAsync(
        LocalNodeDatabaseService database,
        BridgeReconciliationClosureV1 closure,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(closure);
        // Closed orders are listed before bare operation ids, so when an id appears in both,
        // DistinctBy keeps the order row with its aggregate and rebuild flag. For example, orders
        // [A→X] plus ids [A, B] give the rows (A, X, rebuild) and (B, null, false). Bare ids have
        // no aggregate, so ReadAsync never returns them.
        var rows = (closure.ClosedOrders ?? [])
            .Where(order => order is not null && IsStableId(order.OperationId) && IsStableId(order.AggregateId))
            .Select(order => (OperationId: order.OperationId, AggregateId: (string?)order.AggregateId,
                Rebuild: order.RebuildFromCloud))
            .Concat((closure.ClosedOperationIds ?? [])
                .Where(IsStableId)
                .Select(operationId => (OperationId: operationId, AggregateId: (string?)null, Rebuild: false)))
            .DistinctBy(row => row.OperationId, StringComparer.Ordinal)
            .Take(MaximumClosures)
            .ToArray();
        // When nothing survives the filtering, no connection is opened and the table is not
        // created.
        if (rows.Length == 0)
        {
            return;
        }

        await using var connection = await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // A non-deferred transaction takes the write lock at the start, so schema creation and all
        // inserts commit together or not at all.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            await EnsureSchemaAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // Every row written by one call shares this UTC timestamp in round-trip "O" form.
            var closedAt = now.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
            foreach (var row in rows)
            {
                await using var insert = connection.CreateCommand();
                insert.Transaction = transaction;
                // On a repeated operation id the first row is kept unchanged, including its closed
                // time and rebuild flag.
                insert.CommandText = """
                    INSERT INTO hybrid_edge_reconciliation_closures (
                        operation_id, aggregate_id, rebuild_from_cloud, closed_at_utc)
                    VALUES ($operationId, $aggregateId, $rebuild, $closedAt)
                    ON CONFLICT (operation_id) DO NOTHING;
                    """;
                insert.Parameters.AddWithValue("$operationId", row.OperationId);
                insert.Parameters.AddWithValue("$aggregateId", (object?)row.AggregateId ?? DBNull.Value);
                insert.Parameters.AddWithValue("$rebuild", row.Rebuild ? 1 : 0);
                insert.Parameters.AddWithValue("$closedAt", closedAt);
                await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The rollback uses CancellationToken.None so that a cancelled token cannot stop it;
            // the original exception is then rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// The recorded closures of the given orders, with each order's local closed state: true when
    /// this Bridge holds the order in a terminal status, false when open, null when it holds none.
    /// Null when none of the orders has a closure.
    /// </summary>
    internal static async Task<HybridEdgeBridgeReconciledOrdersV1?> ReadAsync(
        LocalNodeDatabaseService database,
        IEnumerable<string> orderStableSyncIds,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(orderStableSyncIds);
        // Ids that are not canonical are dropped without notice, and only the first 64 distinct
        // ids are looked up.
        var ids = orderStableSyncIds
            .Where(IsStableId)
            .Distinct(StringComparer.Ordinal)
            .Take(MaximumReadOrders)
            .ToArray();
        if (ids.Length == 0)
        {
            return null;
        }

        await using var connection = await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // This read also opens an immediate transaction, because EnsureSchemaAsync may create the
        // table.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            await EnsureSchemaAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            var orders = new List<HybridEdgeBridgeReconciledOrderV1>();
            await using (var select = connection.CreateCommand())
            {
                select.Transaction = transaction;
                // The ids are passed as a single JSON array that json_each expands, so the SQL
                // text stays the same whatever the number of ids. A NULL aggregate never matches
                // the IN list.
                select.CommandText = """
                    SELECT operation_id, aggregate_id
                    FROM hybrid_edge_reconciliation_closures
                    WHERE aggregate_id IN (SELECT value FROM json_each($ids))
                    ORDER BY aggregate_id, operation_id;
                    """;
                select.Parameters.AddWithValue("$ids", JsonSerializer.Serialize(ids));
                await using var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // aggregate_id is never NULL here because of the IN filter. LocalOrderClosed
                    // starts as null and is filled in after the local lookups.
                    orders.Add(new HybridEdgeBridgeReconciledOrderV1(reader.GetString(0), reader.GetString(1), null));
                }
            }
            // The transaction is still committed so that a freshly created table persists, and the
            // method returns null.
            if (orders.Count == 0)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return null;
            }

            // One lookup runs per distinct order, not per closure. For example, two operations
            // closing order X cause a single query, and both rows receive the same value.
            var closed = new Dictionary<string, bool?>(StringComparer.Ordinal);
            foreach (var orderId in orders.Select(order => order.AggregateId).Distinct(StringComparer.Ordinal))
            {
                closed[orderId] = await ReadLocalOrderClosedAsync(connection, transaction, orderId, cancellationToken)
                    .ConfigureAwait(false);
            }
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new HybridEdgeBridgeReconciledOrdersV1(
                orders.Select(order => order with { LocalOrderClosed = closed[order.AggregateId] }).ToArray(),
                closed);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// The status of the order's highest revision decides the result. A missing order gives null.
    /// </summary>
    private static async Task<bool?> ReadLocalOrderClosedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string orderStableSyncId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT status
            FROM hybrid_edge_local_current_orders
            WHERE order_stable_sync_id = $orderStableSyncId
            ORDER BY revision DESC
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$orderStableSyncId", orderStableSyncId);
        try
        {
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                return null;
            }
            // A NULL status, or any status outside the four listed, counts as open and gives
            // false.
            return !reader.IsDBNull(0)
                && reader.GetString(0) is "Completed" or "Cancelled" or "Refunded" or "Merged";
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 1
            && exception.Message.Contains("no such table", StringComparison.Ordinal))
        {
            // A node that never held local current orders knows nothing about them.
            return null;
        }
    }

    /// <summary>
    /// Every statement in the schema is IF NOT EXISTS, so repeating the call changes nothing. It
    /// runs inside the caller's transaction.
    /// </summary>
    internal static async Task EnsureSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = SchemaSql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The round-trip comparison rejects any form other than lowercase hyphenated, because
    /// ToString("D") emits lowercase. For example, an id with uppercase hex parses but fails the
    /// equality check. The empty GUID is also refused.
    /// </summary>
    private static bool IsStableId(string? value) =>
        Guid.TryParseExact(value, "D", out var parsed)
        && parsed != Guid.Empty
        && string.Equals(parsed.ToString("D"), value, StringComparison.Ordinal);
}
