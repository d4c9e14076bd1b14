/*
 * Creates four SQLite lookup indexes over the overlay canonicalization, authority proof and local
 * current order tables, and validates any that already exist. EnsureAsync opens one transaction
 * and asks ReadValidatedNamesAsync which of the four names already exist with exactly the expected
 * definition. It then creates each missing index whose table exists, and commits. If an existing
 * entry does not match, the code throws before creating anything, so disposing the uncommitted
 * transaction rolls it back.
 */
using System.Data;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Shared read-surface idempotency and active-stock lookup contract. This is not
/// a global identity constraint; legacy duplicate authority rows must continue
/// to reach query validation and quarantine rather than failing bootstrap. The
/// open-order indexes are conditional lookups only: their dynamic IN predicate
/// preserves public unknown-status quarantine and never treats SQLite ordering
/// as business chronology.
/// </summary>
internal static class HybridEdgeStockReadIndexSchema
{
    internal const string CanonicalIndex =
        "ix_he_stock_read_canonical_scope_v1";
    internal const string ProofIndex =
        "ix_he_stock_read_proof_issued_v1";
    internal const string OpenOrdersIndex =
        "ix_he_local_current_orders_open_v1";
    internal const string OpenTableOrdersIndex =
        "ix_he_local_current_orders_open_table_v1";
    /// <summary>
    /// This repeats the WHERE text of both open-order partial indexes. SQLite uses a partial index
    /// only for queries whose WHERE clause implies the index condition, so open-order lookups need
    /// this same predicate; COLLATE NOCASE makes 'merged' or 'CANCELLED' count as closed too.
    /// </summary>
    internal const string OpenOrdersPredicateSql =
        "is_invalidated = 0 AND " +
        "status COLLATE NOCASE NOT IN ('Completed', 'Cancelled', 'Refunded', " +
        "'Merged')";

    /// <summary>
    /// Each Sql string is compared byte for byte with the text SQLite stores in sqlite_schema.sql.
    /// Changing spacing, line breaks or columns while keeping the index name makes every database
    /// that already holds that index throw.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Table, string Sql)> Definitions =
        new Dictionary<string, (string Table, string Sql)>(StringComparer.Ordinal)
        {
            [CanonicalIndex] = ("hybrid_edge_aggregate_overlay_canonicalizations",
                "CREATE INDEX ix_he_stock_read_canonical_scope_v1\n" +
                "ON hybrid_edge_aggregate_overlay_canonicalizations\n" +
                "    (business_id, node_id, authority_generation_id, operation_id)"),
            [ProofIndex] = ("hybrid_edge_aggregate_overlay_authority_proofs",
                "CREATE INDEX ix_he_stock_read_proof_issued_v1\n" +
                "ON hybrid_edge_aggregate_overlay_authority_proofs\n" +
                "    (generation_id, authority_issued_at_utc)"),
            [OpenOrdersIndex] =
                ("hybrid_edge_local_current_orders",
                    "CREATE INDEX ix_he_local_current_orders_open_v1\n" +
                    "ON hybrid_edge_local_current_orders\n" +
                    "    (business_id, node_id)\n" +
                    "WHERE is_invalidated = 0 AND status COLLATE NOCASE NOT IN ('Completed', 'Cancelled', 'Refunded', 'Merged')"),
            [OpenTableOrdersIndex] =
                ("hybrid_edge_local_current_orders",
                    "CREATE INDEX ix_he_local_current_orders_open_table_v1\n" +
                    "ON hybrid_edge_local_current_orders\n" +
                    "    (business_id, node_id, table_stable_sync_id, order_stable_sync_id)\n" +
                    "WHERE is_invalidated = 0 AND status COLLATE NOCASE NOT IN ('Completed', 'Cancelled', 'Refunded', 'Merged')")
        };

    internal static async Task EnsureAsync(SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Passing false requests a non-deferred transaction, so the write lock is held before the
        // schema is read and no other writer can change these indexes between the check and the
        // CREATE.
        await using var transaction = connection.BeginTransaction(false);
        var names = await ReadValidatedNamesAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        foreach (var (name, definition) in Definitions)
        {
            if (names.Contains(name)) continue;
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT EXISTS(SELECT 1 FROM sqlite_schema " +
                "WHERE type='table' AND name=$table)";
            command.Parameters.AddWithValue("$table", definition.Table);
            var table = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // If the table is missing, its index is skipped without error. A later call creates it
            // once the table exists, because the name is still absent then.
            if (Convert.ToInt64(table) == 0) continue;
            await using var create = connection.CreateCommand();
            create.Transaction = transaction;
            create.CommandText = definition.Sql;
            await create.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<IReadOnlySet<string>> ReadValidatedNamesAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Rows are matched by name whatever their type, so a table or view using one of these
        // names fails the type check instead of passing as the index.
        command.CommandText = "SELECT type,name,tbl_name,sql FROM sqlite_schema " +
            "WHERE name IN ($canonical,$proof,$open,$openTable)";
        command.Parameters.AddWithValue("$canonical", CanonicalIndex);
        command.Parameters.AddWithValue("$proof", ProofIndex);
        command.Parameters.AddWithValue("$open", OpenOrdersIndex);
        command.Parameters.AddWithValue("$openTable", OpenTableOrdersIndex);
        var names = new HashSet<string>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var name = reader.GetString(1);
            var expected = Definitions[name];
            // A row passes only if it is an index on the expected table with non-null stored SQL
            // identical to the definition.
            if (reader.GetString(0) != "index" || reader.GetString(2) != expected.Table ||
                reader.IsDBNull(3) || reader.GetString(3) != expected.Sql)
            {
                throw new InvalidDataException(
                    "The stock read lookup index definition is not attested.");
            }
            names.Add(name);
        }
        // The set contains only validated names; EnsureAsync treats any name missing from it as
        // needing creation.
        return names;
    }
}
