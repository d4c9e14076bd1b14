using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Creates the local purchase-document table and its creation-order index. Every statement is
/// idempotent, so running it again leaves the schema unchanged.
/// </summary>
internal static class HybridEdgeLocalPurchaseLifecycleSchemaStartup
{
    internal const string TableName = "local_node_purchase_documents";
    internal const string CreatedAtIndexName = "IX_local_node_purchase_documents_created_at_id";

    private const string Sql = """
        CREATE TABLE IF NOT EXISTS local_node_purchase_documents (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            node_id TEXT NOT NULL,
            document_stable_sync_id TEXT NOT NULL,
            document_kind TEXT NOT NULL,
            lifecycle_state TEXT NOT NULL,
            payload_json TEXT NOT NULL,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            UNIQUE (business_id, node_id, document_stable_sync_id)
        );
        CREATE INDEX IF NOT EXISTS IX_local_node_purchase_documents_created_at_id
            ON local_node_purchase_documents (created_at, id);
        """;

    /// <summary>
    /// Runs on the given connection; pass the open transaction when one is active on it.
    /// </summary>
    internal static async Task EnsureAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Sql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
