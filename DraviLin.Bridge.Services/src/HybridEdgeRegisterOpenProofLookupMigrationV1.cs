/*
 * Runs a one-step SQLite schema change inside a transaction the caller owns. The old unique
 * partial index is dropped and a plain partial index on the same four columns is created, so
 * several open rows may share a register key while lookups stay indexed. Each statement is guarded
 * with IF EXISTS, IF NOT EXISTS or INSERT OR IGNORE, so running it again leaves the schema and the
 * migration record unchanged.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Replaces the unique open-register index on provisional shift activations
/// with a non-unique partial lookup index over the same columns, and records
/// the migration.
/// </summary>
internal static class HybridEdgeRegisterOpenProofLookupMigrationV1
{
    internal const string MigrationId = "20261003_0126_register_open_proof_lookup_v1";
    internal const string LegacyIndexName = "ux_provisional_shift_active_register_v1";
    internal const string CurrentIndexName = "ix_provisional_shift_register_proofs_v1";
    /// <summary>
    /// Earlier definition; it differs from CurrentIndexSql only by UNIQUE, which allowed at most
    /// one row with is_open = 1 per key.
    /// </summary>
    internal const string LegacyIndexSql = """
    CREATE UNIQUE INDEX IF NOT EXISTS
        ux_provisional_shift_active_register_v1
    ON hybrid_edge_full_offline_provisional_shift_activations_v1 (
        business_id, node_id, local_device_id,
        register_stable_sync_id)
    WHERE is_open = 1;
    """;

    internal const string CurrentIndexSql = """
    CREATE INDEX IF NOT EXISTS
        ix_provisional_shift_register_proofs_v1
    ON hybrid_edge_full_offline_provisional_shift_activations_v1 (
        business_id, node_id, local_device_id,
        register_stable_sync_id)
    WHERE is_open = 1;
    """;

    /// <summary>
    /// The three statements run in order as one command; commit or rollback is left to the caller's
    /// transaction. applied_at_utc gets a UTC ISO-8601 time with fractional seconds from SQLite.
    /// </summary>
    internal static async Task ApplyCurrentSchemaAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        Microsoft.Data.Sqlite.SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
        DROP INDEX IF EXISTS {LegacyIndexName};
        {CurrentIndexSql}
        INSERT OR IGNORE INTO schema_migrations (id, applied_at_utc)
        VALUES (
            '{MigrationId}',
            strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
        """;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
