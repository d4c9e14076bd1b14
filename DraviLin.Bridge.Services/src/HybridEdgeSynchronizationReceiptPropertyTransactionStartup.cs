using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Creates the table that records which purchase document a goods-receipt property transaction
/// was synchronized from, so a receipt is applied once. Idempotent.
/// </summary>
internal static class HybridEdgeSynchronizationReceiptPropertyTransactionStartup
{
    internal const string TableName = "local_node_purchase_receipt_property_transactions";

    private const string Sql = """
        CREATE TABLE IF NOT EXISTS local_node_purchase_receipt_property_transactions (
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            node_id TEXT NOT NULL,
            document_stable_sync_id TEXT NOT NULL,
            property_transaction_id TEXT NOT NULL,
            applied_at_utc TEXT NOT NULL,
            PRIMARY KEY (business_id, node_id, property_transaction_id)
        );
        CREATE INDEX IF NOT EXISTS IX_local_node_purchase_receipt_property_transactions_document
            ON local_node_purchase_receipt_property_transactions (business_id, node_id, document_stable_sync_id);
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
