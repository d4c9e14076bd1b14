using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Records the cash-movement carry on top of the current cash schema. The carry's trigger delta is
/// part of the current cash schema text itself; this step stamps both carry markers, the manual
/// first carry and the final runtime contract, so every path reaches the same ledger.
/// </summary>
internal static class HybridEdgeCashMovementCarryMigration
{
    internal const string ManualCarryMigrationId = "20260920_0200_hybrid_edge_cash_movement_carry_v1";
    internal const string MigrationId = "20260928_0600_hybrid_edge_cash_movement_carry_v2";

    /// <summary>
    /// Runs in the caller's transaction after the cash schema text. Existing markers keep their
    /// original applied time.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO schema_migrations (id, applied_at_utc)
            VALUES ($manualId, $now), ($id, $now)
            ON CONFLICT (id) DO NOTHING;
            """;
        command.Parameters.AddWithValue("$manualId", ManualCarryMigrationId);
        command.Parameters.AddWithValue("$id", MigrationId);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
