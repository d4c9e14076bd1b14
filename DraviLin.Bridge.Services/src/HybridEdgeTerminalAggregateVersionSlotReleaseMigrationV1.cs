/*
 * Gives rejected commands their aggregate version slot back by installing a SQLite trigger whose
 * text comes from the receipt-print release trigger with its acknowledged-print clauses cut out. A
 * fresh journal only needs the trigger and the marker, while an attested upgrade first proves that
 * neither exists yet and then repairs fences that already point at a rejected head before it
 * installs the trigger. Every statement runs on the caller's connection and transaction, so a
 * failure in any step leaves nothing half applied once the caller rolls back.
 * ValidateCurrentSchemaAsync then checks that exactly this marker and this trigger text are
 * present.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Releases the aggregate version slot of a command that ends rejected: when the fence head is
/// rejected, the fence moves back to the newest still-reserved command, or is removed when none is
/// left. The later receipt-print release rewrites the same trigger to also release acknowledged
/// receipt prints.
/// </summary>
internal static class HybridEdgeTerminalAggregateVersionSlotReleaseMigrationV1
{
    /// <summary>
    /// Serves both as the schema_migrations row id written by InsertMarkerAsync and as the key
    /// counted by ReadMigrationMarkerCountAsync.
    /// </summary>
    internal const string MigrationId = "20260826_0113_terminal_aggregate_version_slot_release_v1";
    internal const string TerminalFenceDispositionTriggerName = "trg_he_terminal_aggregate_fence_disposition_v1";

    /// <summary>
    /// The receipt-print release's trigger without its acknowledged-print clauses: only rejected
    /// and dependency-rejected commands release their slot here.
    /// </summary>
    internal static readonly string TerminalFenceDispositionTriggerSql = Regex.Replace(
        HybridEdgeReceiptPrintVersionSlotReleaseMigrationV1.TerminalFenceDispositionTriggerSql,
        @"\s*(?:AND NOT|OR) \(\s*(\w+)\.command_type = 'receipt\.print-requested'\s*AND \1\.transport_state = 'acked'\)",
        string.Empty,
        RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    /// <summary>
    /// Names the objects this migration owns, so schema checks elsewhere can tell them apart from
    /// older objects.
    /// </summary>
    internal static readonly string[] RequiredSchemaObjects = [TerminalFenceDispositionTriggerName];

    /// <summary>
    /// The same names held as an ordinal set, for fast case-sensitive lookups.
    /// </summary>
    internal static readonly IReadOnlySet<string> UpgradeBoundaryObjectNames =
        RequiredSchemaObjects.ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Fences whose head command is already rejected move back or go away, as the trigger would
    /// have done had it existed when the command was rejected.
    /// </summary>
    private const string RealignFencesSql = """
        UPDATE hybrid_edge_command_v2_aggregate_fences
        SET (latest_operation_id, latest_local_sequence, latest_expected_aggregate_version) = (
                SELECT reserved.operation_id, reserved.local_sequence, reserved.expected_aggregate_version
                FROM hybrid_edge_command_v2_journal AS reserved
                WHERE reserved.business_id = hybrid_edge_command_v2_aggregate_fences.business_id
                  AND reserved.aggregate_type = hybrid_edge_command_v2_aggregate_fences.aggregate_type
                  AND reserved.aggregate_id = hybrid_edge_command_v2_aggregate_fences.aggregate_id
                  AND reserved.transport_state NOT IN ('rejected', 'dependency_rejected')
                ORDER BY reserved.local_sequence DESC
                LIMIT 1)
        WHERE EXISTS (
                SELECT 1 FROM hybrid_edge_command_v2_journal AS head
                WHERE head.operation_id = hybrid_edge_command_v2_aggregate_fences.latest_operation_id
                  AND head.transport_state IN ('rejected', 'dependency_rejected'))
          AND EXISTS (
                SELECT 1 FROM hybrid_edge_command_v2_journal AS reserved
                WHERE reserved.business_id = hybrid_edge_command_v2_aggregate_fences.business_id
                  AND reserved.aggregate_type = hybrid_edge_command_v2_aggregate_fences.aggregate_type
                  AND reserved.aggregate_id = hybrid_edge_command_v2_aggregate_fences.aggregate_id
                  AND reserved.transport_state NOT IN ('rejected', 'dependency_rejected'));
        DELETE FROM hybrid_edge_command_v2_aggregate_fences
        WHERE EXISTS (
                SELECT 1 FROM hybrid_edge_command_v2_journal AS head
                WHERE head.operation_id = hybrid_edge_command_v2_aggregate_fences.latest_operation_id
                  AND head.transport_state IN ('rejected', 'dependency_rejected'));
        """;

    /// <summary>
    /// Installs the trigger on a freshly built journal and records the marker.
    /// </summary>
    internal static async Task ApplyFreshAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Dropping first means an existing trigger of this name is replaced by the current text
        // instead of being kept.
        await ExecuteAsync(
                connection,
                transaction,
                $"DROP TRIGGER IF EXISTS {TerminalFenceDispositionTriggerName};\n{TerminalFenceDispositionTriggerSql}",
                cancellationToken)
            .ConfigureAwait(false);
        // Inserting the marker last means it is only written after the trigger statement has
        // succeeded.
        await InsertMarkerAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Upgrades an attested predecessor: realigns fences held by rejected heads, installs the
    /// trigger and records the marker, all in the caller's transaction.
    /// </summary>
    internal static async Task ApplyAttestedUpgradeAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Refuses to touch a database that already has the marker or the trigger, because it is
        // not the exact predecessor.
        await ValidatePredecessorSchemaAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
        // The UPDATE moves each fence with a rejected head back to the newest command that is not
        // rejected, and only then does the DELETE remove fences whose head is still rejected. For
        // example, with A at sequence 1 pending, B at 2 rejected and C at 3 rejected as the head,
        // the fence moves to A. Running the DELETE first would also drop fences that could have
        // moved back.
        await ExecuteAsync(connection, transaction, RealignFencesSql, cancellationToken).ConfigureAwait(false);
        // No DROP is needed here because validation has just shown that the trigger is absent.
        await ExecuteAsync(connection, transaction, TerminalFenceDispositionTriggerSql, cancellationToken)
            .ConfigureAwait(false);
        await InsertMarkerAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
    }

    internal static async Task ValidatePredecessorSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // The predecessor must have a marker count of zero and no trigger row; either one present
        // throws.
        if (await ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != 0 ||
            await ReadTriggerSqlAsync(connection, transaction, cancellationToken).ConfigureAwait(false) is not null)
        {
            throw new InvalidDataException(
                "The terminal aggregate version-slot release predecessor is not exact.");
        }
    }

    internal static async Task ValidateCurrentSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var triggerSql = await ReadTriggerSqlAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
        // The trigger must exist, the marker count must be exactly one, and the stored trigger SQL
        // must match the expected text after both are normalized and compared ordinally.
        if (await ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != 1 ||
            triggerSql is null ||
            !string.Equals(
                LocalNodeDatabaseService.NormalizeSchemaSql(triggerSql),
                LocalNodeDatabaseService.NormalizeSchemaSql(TerminalFenceDispositionTriggerSql),
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The terminal aggregate version-slot release schema is not exact.");
        }
    }

    /// <summary>
    /// The transaction may be null here, so the count can also be read outside a transaction.
    /// </summary>
    internal static async Task<long> ReadMigrationMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The id is passed as a parameter, so the statement text stays the same whatever the id
        // is.
        command.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        command.Parameters.AddWithValue("$id", MigrationId);
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }

    private static async Task<string?> ReadTriggerSqlAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // sqlite_schema keeps the CREATE TRIGGER text as it was stored, which is what the
        // exact-text check compares against.
        command.CommandText = "SELECT sql FROM sqlite_schema WHERE type = 'trigger' AND name = $name;";
        command.Parameters.AddWithValue("$name", TerminalFenceDispositionTriggerName);
        // A missing row, or a NULL sql value, turns into null through the as-string cast, and
        // callers treat null as no trigger.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
    }

    private static async Task InsertMarkerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // On a repeat run, the existing marker and its first timestamp are kept, so the count
        // stays at one.
        command.CommandText = """
            INSERT INTO schema_migrations (id, applied_at_utc)
            VALUES ($id, $now)
            ON CONFLICT (id) DO NOTHING;
            """;
        command.Parameters.AddWithValue("$id", MigrationId);
        // The round-trip "O" format stores the UTC instant with its offset, in a form that sorts
        // as text.
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a script that may hold several statements, as RealignFencesSql and the drop-and-create
    /// text do, inside the caller's transaction.
    /// </summary>
    private static async Task ExecuteAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
