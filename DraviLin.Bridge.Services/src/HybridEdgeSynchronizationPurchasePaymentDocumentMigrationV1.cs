using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Gives purchase documents a version authority: a document_version column that each synchronized
/// change of the document raises, and the marker of this upgrade.
/// </summary>
internal static class HybridEdgeSynchronizationPurchasePaymentDocumentMigrationV1
{
    internal const string MigrationId = "20261006_0100_purchase_payment_document_version_v1";

    /// <summary>
    /// Adds the version column when it is missing and records the marker once. A table that
    /// already carries the column is left as it is.
    /// </summary>
    internal static async Task TryUpgradeAttestedPurchaseDocumentSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT COUNT(*) FROM pragma_table_info('local_node_purchase_documents')
            WHERE name = 'document_version';
            """;
        if (Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 0)
        {
            command.CommandText = """
                ALTER TABLE local_node_purchase_documents
                ADD COLUMN document_version INTEGER NOT NULL DEFAULT 0 CHECK (document_version >= 0);
                """;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        command.CommandText = """
            INSERT INTO schema_migrations (id, applied_at_utc)
            VALUES ($id, $now)
            ON CONFLICT (id) DO NOTHING;
            """;
        command.Parameters.AddWithValue("$id", MigrationId);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
