/*
 * Swaps the SQLite trigger that guards updates to the active operation-admission generation table
 * for one that accepts either a step to the next key generation or a same-generation rollover.
 * TryApplyIfEligibleAsync first checks that the four required tables and the trigger exist and
 * that the stored trigger text has the older backlog-predecessor shape. Only then does it call
 * ApplyAsync. ApplyAsync is keyed on a schema_migrations marker: if the marker is present it only
 * validates; otherwise it drops and recreates the trigger, inserts the marker and validates inside
 * one immediate transaction, rolling back on any failure. Both checks compare trigger text by
 * whitespace-normalized fragments rather than by exact text.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Replaces only the backlog predecessor trigger of the active operation-admission
/// generation with one that also permits a same-generation rollover.
///
/// A same-generation rollover requires a different activation receipt, a
/// different bridge token and no nonterminal transport record in the command
/// journal. The replacement rolls back with the same transaction.
/// </summary>
internal static class HybridEdgeOperationAdmissionSameGenerationRolloverMigrationV1
{
    /// <summary>
    /// Key of the marker row in schema_migrations; HasInstalledMarkerAsync and ValidateAsync both
    /// require exactly one row with this id.
    /// </summary>
    internal const string MigrationId =
        "20260914_0001_hybrid_edge_operation_admission_same_generation_rollover_v1";

    internal const string TriggerName =
        "trg_hybrid_edge_operation_admission_v3_active_rotate";

    /// <summary>
    /// The WHEN clause lists rejection cases, and RAISE(ROLLBACK) undoes the whole enclosing
    /// transaction. Rejection happens when an identity column changes, when the generation neither
    /// advances by one nor meets every same-generation condition, or when no activation row matches
    /// the NEW tuple. For example, OLD generation 4 to NEW generation 4 with the same receipt hash
    /// is rejected. Generation 4 to 5 passes if a matching activation row exists.
    /// </summary>
    internal const string TriggerSql = """
CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_active_rotate
BEFORE UPDATE ON hybrid_edge_operation_admission_v3_active_generation
WHEN NEW.business_id IS NOT OLD.business_id
  OR NEW.node_id IS NOT OLD.node_id
  OR NEW.cloud_bridge_device_id IS NOT OLD.cloud_bridge_device_id
  OR NOT (
        NEW.key_generation = OLD.key_generation + 1
        OR (
            NEW.key_generation = OLD.key_generation
            AND NEW.activation_receipt_sha256 <>
                OLD.activation_receipt_sha256
            AND NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_journal
                WHERE business_id = OLD.business_id
                  AND node_id = OLD.node_id
                  AND cloud_bridge_device_id =
                        OLD.cloud_bridge_device_id
                  AND transport_state NOT IN (
                        'acked',
                        'rejected',
                        'dependency_rejected',
                        'quarantined'))
            AND EXISTS (
                SELECT 1
                FROM hybrid_edge_operation_admission_v3_activations
                    AS prior
                INNER JOIN hybrid_edge_operation_admission_v3_activations
                    AS successor
                  ON successor.business_id = NEW.business_id
                 AND successor.node_id = NEW.node_id
                 AND successor.cloud_bridge_device_id =
                        NEW.cloud_bridge_device_id
                 AND successor.key_generation = NEW.key_generation
                 AND successor.clock_epoch_id = NEW.clock_epoch_id
                 AND successor.signing_key_id = NEW.signing_key_id
                 AND successor.activation_receipt_sha256 =
                        NEW.activation_receipt_sha256
                WHERE prior.business_id = OLD.business_id
                  AND prior.node_id = OLD.node_id
                  AND prior.cloud_bridge_device_id =
                        OLD.cloud_bridge_device_id
                  AND prior.key_generation = OLD.key_generation
                  AND prior.clock_epoch_id = OLD.clock_epoch_id
                  AND prior.signing_key_id = OLD.signing_key_id
                  AND prior.activation_receipt_sha256 =
                        OLD.activation_receipt_sha256
                  AND prior.bridge_token_id <>
                        successor.bridge_token_id)
        )
    )
  OR NOT EXISTS (
        SELECT 1
        FROM hybrid_edge_operation_admission_v3_activations AS activation
        WHERE activation.business_id = NEW.business_id
          AND activation.node_id = NEW.node_id
          AND activation.cloud_bridge_device_id =
                NEW.cloud_bridge_device_id
          AND activation.key_generation = NEW.key_generation
          AND activation.clock_epoch_id = NEW.clock_epoch_id
          AND activation.signing_key_id = NEW.signing_key_id
          AND activation.activation_receipt_sha256 =
                NEW.activation_receipt_sha256)
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge operation admission rotation requires exact successor activation');
END;
""";

    /// <summary>
    /// Script form of the same change. INSERT OR IGNORE lets it run against a database that already
    /// has the marker, whereas ApplyAsync uses a plain INSERT and requires exactly one inserted
    /// row.
    /// </summary>
    internal static string CurrentSchemaSql => $$"""
DROP TRIGGER IF EXISTS {{TriggerName}};
{{TriggerSql}}
INSERT OR IGNORE INTO schema_migrations (id, applied_at_utc)
VALUES ('{{MigrationId}}', strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
""";

    /// <summary>
    /// Returns false without touching the schema when the predecessor is not found. That includes a
    /// database where this migration is already applied, because the new trigger text contains
    /// "transport_state NOT IN", which the predecessor check refuses.
    /// </summary>
    internal static async Task<bool> TryApplyIfEligibleAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        if (!await HasEligiblePredecessorAsync(
                connection,
                cancellationToken).ConfigureAwait(false)) return false;

        await ApplyAsync(connection, cancellationToken).ConfigureAwait(false);
        return true;
    }

    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // With the marker present, the trigger is left untouched and only checked; a mismatched
        // trigger raises InvalidDataException instead of being rewritten.
        if (await HasInstalledMarkerAsync(
                connection,
                null,
                cancellationToken).ConfigureAwait(false))
        {
            await ValidateAsync(
                connection,
                null,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // deferred: false begins an immediate transaction, taking the write lock up front so no
        // other writer can act between the drop and the create.
        await using var transaction = connection.BeginTransaction(
            deferred: false);

        try
        {
            await using var replace = connection.CreateCommand();
            replace.Transaction = transaction;
            // Drop and create run as one command inside the transaction, so a failure in either
            // leaves the predecessor trigger in place after rollback.
            replace.CommandText = $$"""
DROP TRIGGER IF EXISTS {{TriggerName}};
{{TriggerSql}}
""";
            await replace.ExecuteNonQueryAsync(
                cancellationToken).ConfigureAwait(false);

            await using var mark = connection.CreateCommand();
            mark.Transaction = transaction;
            mark.CommandText = """
INSERT INTO schema_migrations (id, applied_at_utc)
VALUES ($id, $now);
""";
            mark.Parameters.AddWithValue("$id", MigrationId);
            mark.Parameters.AddWithValue(
                "$now",
                DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
            // Any row count other than one throws, which sends control to the catch block and
            // rolls back the trigger replacement too.
            if (await mark.ExecuteNonQueryAsync(
                    cancellationToken).ConfigureAwait(false) != 1)
                throw Invalid();

            // Validation runs before commit, so a trigger whose stored text does not match the
            // expected fragments is never committed.
            await ValidateAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None keeps the rollback running even when the caller's token is
            // what caused the failure.
            await transaction.RollbackAsync(
                CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Only a count of exactly one counts as installed; zero rows (and any other count) return
    /// false.
    /// </summary>
    internal static async Task<bool> HasInstalledMarkerAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        command.Parameters.AddWithValue("$id", MigrationId);
        var value = await command.ExecuteScalarAsync(
            cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(value) == 1L;
    }

    private static async Task<bool> HasEligiblePredecessorAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Exactly 5 means all four named tables and the trigger are present. Any missing object
        // makes the database ineligible, and the method returns false without reading trigger
        // text.
        await using (var requirements = connection.CreateCommand())
        {
            requirements.CommandText = """
SELECT COUNT(*)
FROM sqlite_master
WHERE (type = 'table' AND name IN (
           'schema_migrations',
           'hybrid_edge_command_v2_journal',
           'hybrid_edge_operation_admission_v3_activations',
           'hybrid_edge_operation_admission_v3_active_generation'))
   OR (type = 'trigger' AND name = $triggerName);
""";
            requirements.Parameters.AddWithValue("$triggerName", TriggerName);
            if (Convert.ToInt64(await requirements.ExecuteScalarAsync(
                    cancellationToken).ConfigureAwait(false)) != 5L)
                return false;
        }

        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT sql
FROM sqlite_master
WHERE type = 'trigger' AND name = $name;
""";
        command.Parameters.AddWithValue("$name", TriggerName);
        // No matching row yields a null scalar. After conversion and Normalize it becomes empty
        // text, which IsBacklogPredecessorTriggerSql rejects.
        var actualSql = Convert.ToString(await command.ExecuteScalarAsync(
            cancellationToken).ConfigureAwait(false));
        return IsBacklogPredecessorTriggerSql(actualSql);
    }

    private static async Task ValidateAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var marker = connection.CreateCommand();
        marker.Transaction = transaction;
        marker.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        marker.Parameters.AddWithValue("$id", MigrationId);
        if (Convert.ToInt64(await marker.ExecuteScalarAsync(
                cancellationToken).ConfigureAwait(false)) != 1L) throw Invalid();

        await using var trigger = connection.CreateCommand();
        trigger.Transaction = transaction;
        trigger.CommandText = """
SELECT sql
FROM sqlite_master
WHERE type = 'trigger' AND name = $name;
""";
        trigger.Parameters.AddWithValue("$name", TriggerName);
        var actual = Convert.ToString(await trigger.ExecuteScalarAsync(
            cancellationToken).ConfigureAwait(false));
        if (!IsExpectedTriggerSql(actual)) throw Invalid();
    }

    /// <summary>
    /// Requires the normalized text to start with the exact CREATE TRIGGER header and to contain
    /// every listed fragment in normalized spacing. For example, the multi-line transport_state
    /// list in TriggerSql collapses to "transport_state NOT IN ( 'acked', ...", which matches the
    /// fourth fragment.
    /// </summary>
    internal static bool IsExpectedTriggerSql(string? actualSql)
    {
        var normalized = Normalize(actualSql);
        if (string.IsNullOrWhiteSpace(normalized) ||
            !normalized.StartsWith(
                "CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_active_rotate BEFORE UPDATE ON hybrid_edge_operation_admission_v3_active_generation",
                StringComparison.Ordinal))
            return false;

        return new[]
        {
            "NEW.key_generation = OLD.key_generation + 1",
            "NEW.key_generation = OLD.key_generation",
            "NEW.activation_receipt_sha256 <> OLD.activation_receipt_sha256",
            "transport_state NOT IN ( 'acked', 'rejected', 'dependency_rejected', 'quarantined')",
            "AS prior INNER JOIN hybrid_edge_operation_admission_v3_activations AS successor",
            "prior.bridge_token_id <> successor.bridge_token_id",
            "successor.activation_receipt_sha256 = NEW.activation_receipt_sha256",
            "activation.activation_receipt_sha256 = NEW.activation_receipt_sha256",
            "SELECT RAISE( ROLLBACK, 'hybrid edge operation admission rotation requires exact successor activation')"
        }.All(fragment => normalized.Contains(fragment, StringComparison.Ordinal));
    }

    /// <summary>
    /// Recognizes the predecessor by what it lacks as well as by what it has. Text containing
    /// "transport_state NOT IN" or "drained queue" is refused, so the trigger this migration
    /// installs is never taken for its predecessor. The remaining fragments require the strict +1
    /// generation rule and the "exact next activation" error message.
    /// </summary>
    private static bool IsBacklogPredecessorTriggerSql(string? actualSql)
    {
        var normalized = Normalize(actualSql);
        if (string.IsNullOrWhiteSpace(normalized) ||
            !normalized.StartsWith("CREATE TRIGGER " + TriggerName +
                " BEFORE UPDATE ON hybrid_edge_operation_admission_v3_active_generation",
                StringComparison.Ordinal) ||
            normalized.Contains(
                "transport_state NOT IN",
                StringComparison.Ordinal) ||
            normalized.Contains(
                "drained queue",
                StringComparison.Ordinal)) return false;

        return new[]
        {
            "WHEN NEW.business_id IS NOT OLD.business_id",
            "OR NEW.node_id IS NOT OLD.node_id",
            "OR NEW.cloud_bridge_device_id IS NOT OLD.cloud_bridge_device_id",
            "OR NEW.key_generation <> OLD.key_generation + 1",
            "OR NOT EXISTS ( SELECT 1 FROM hybrid_edge_operation_admission_v3_activations AS activation",
            "activation.business_id = NEW.business_id",
            "activation.node_id = NEW.node_id",
            "activation.cloud_bridge_device_id = NEW.cloud_bridge_device_id",
            "activation.key_generation = NEW.key_generation",
            "activation.clock_epoch_id = NEW.clock_epoch_id",
            "activation.signing_key_id = NEW.signing_key_id",
            "activation.activation_receipt_sha256 = NEW.activation_receipt_sha256",
            "SELECT RAISE( ROLLBACK, 'hybrid edge operation admission rotation requires exact next activation')"
        }.All(fragment => normalized.Contains(fragment, StringComparison.Ordinal));
    }

    /// <summary>
    /// Example: "  CREATE TRIGGER t\n    BEFORE UPDATE ON x;" becomes "CREATE TRIGGER t BEFORE
    /// UPDATE ON x". Outer whitespace and one trailing semicolon are removed, and null becomes an
    /// empty string.
    /// </summary>
    private static string Normalize(string? value) =>
        // SQLite returns the exact schema string. Collapse all whitespace and
        // compare semantic tokens rather than depending on a formatter.
        Regex.Replace(value?.Trim().TrimEnd(';') ?? string.Empty, @"\s+", " ").Trim();

    /// <summary>
    /// One fixed message serves every marker and trigger mismatch, so callers cannot tell the
    /// failure cases apart from the exception alone.
    /// </summary>
    private static InvalidDataException Invalid() =>
        new("The same-generation operation-admission rollover migration is invalid.");
}
