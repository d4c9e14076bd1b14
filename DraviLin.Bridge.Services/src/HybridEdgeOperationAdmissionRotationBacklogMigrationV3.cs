/*
 * Swaps a SQLite BEFORE UPDATE trigger on the active-generation table for one that blocks an
 * update unless the key generation goes up by exactly one and a matching activation row exists,
 * then writes a marker row to schema_migrations. ApplyAsync first asks HasInstalledMarkerAsync
 * whether the marker exists. If it does, ApplyAsync only checks the stored trigger text. If not,
 * it swaps the trigger, inserts the marker and validates, all inside one transaction, before
 * committing. Validation reads the trigger's SQL back from sqlite_master and normalizes its
 * whitespace. It then checks a fixed prefix, two forbidden fragments and a list of required
 * fragments, and throws InvalidDataException on any mismatch.
 */
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Closes the V3 operation-admission rotation replay boundary. Exact table
/// identity is still enforced by table/trigger creation. This migration
/// replaces the rotation trigger so that a cloud rotation only requires the
/// exact next activation of the signing-key authority.
/// </summary>
internal static class HybridEdgeOperationAdmissionRotationBacklogMigrationV3
{
    internal const string MigrationId = "20260804_0053_hybrid_edge_operation_admission_rotation_backlog_v3";
    internal const string TriggerName = "trg_hybrid_edge_operation_admission_v3_active_rotate";
    /// <summary>
    /// The trigger fires when business_id, node_id or cloud_bridge_device_id changes, or when
    /// key_generation is anything other than the old value plus one, or when no activation row
    /// matches all seven identity columns. For example, an old generation of 4 allows only 5, and
    /// only with its own activation row. IS NOT compares NULLs as ordinary values.
    /// </summary>
    internal const string TriggerSql = """
CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_active_rotate
BEFORE UPDATE ON hybrid_edge_operation_admission_v3_active_generation
WHEN NEW.business_id IS NOT OLD.business_id
  OR NEW.node_id IS NOT OLD.node_id
  OR NEW.cloud_bridge_device_id IS NOT OLD.cloud_bridge_device_id
  OR NEW.key_generation <> OLD.key_generation + 1
  OR NOT EXISTS (
        SELECT 1
        FROM hybrid_edge_operation_admission_v3_activations AS activation
        WHERE activation.business_id = NEW.business_id
          AND activation.node_id = NEW.node_id
          AND activation.cloud_bridge_device_id = NEW.cloud_bridge_device_id
          AND activation.key_generation = NEW.key_generation
          AND activation.clock_epoch_id = NEW.clock_epoch_id
          AND activation.signing_key_id = NEW.signing_key_id
          AND activation.activation_receipt_sha256 = NEW.activation_receipt_sha256)
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge operation admission rotation requires exact next activation');
END;
""";

    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // An installed database skips the swap but still has its trigger text checked, so a
        // trigger that no longer matches raises an error instead of passing.
        if (await HasInstalledMarkerAsync(connection, null, cancellationToken).ConfigureAwait(false))
        {
            await ValidateAsync(connection, cancellationToken).ConfigureAwait(false);
            return;
        }

        await using var transaction = connection.BeginTransaction();
        try
        {
            await using (var replace = connection.CreateCommand())
            {
                replace.Transaction = transaction;
                // DROP TRIGGER has no IF EXISTS here, so a database without the trigger fails at
                // this point and the catch rolls back before any marker is written.
                replace.CommandText = """
DROP TRIGGER trg_hybrid_edge_operation_admission_v3_active_rotate;
CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_active_rotate
BEFORE UPDATE ON hybrid_edge_operation_admission_v3_active_generation
WHEN NEW.business_id IS NOT OLD.business_id
  OR NEW.node_id IS NOT OLD.node_id
  OR NEW.cloud_bridge_device_id IS NOT OLD.cloud_bridge_device_id
  OR NEW.key_generation <> OLD.key_generation + 1
  OR NOT EXISTS (
        SELECT 1
        FROM hybrid_edge_operation_admission_v3_activations AS activation
        WHERE activation.business_id = NEW.business_id
          AND activation.node_id = NEW.node_id
          AND activation.cloud_bridge_device_id = NEW.cloud_bridge_device_id
          AND activation.key_generation = NEW.key_generation
          AND activation.clock_epoch_id = NEW.clock_epoch_id
          AND activation.signing_key_id = NEW.signing_key_id
          AND activation.activation_receipt_sha256 = NEW.activation_receipt_sha256)
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge operation admission rotation requires exact next activation');
END;
""";
                await replace.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            await using (var marker = connection.CreateCommand())
            {
                marker.Transaction = transaction;
                marker.CommandText = """
INSERT INTO schema_migrations (id, applied_at_utc)
VALUES ($id, $now);
""";
                marker.Parameters.AddWithValue("$id", MigrationId);
                marker.Parameters.AddWithValue(
                    "$now",
                    DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
                // The insert must report exactly one affected row. Any other count throws, and the
                // transaction rolls back.
                if (await marker.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    throw Invalid();
                }
            }
            // Validation runs on the same transaction, so it sees the new uncommitted trigger. A
            // mismatch throws before commit, which leaves the previous trigger in place and no
            // marker row.
            await ValidateAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None lets the rollback finish even when the failure came from the
            // caller's token being cancelled.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    internal static async Task<bool> HasInstalledMarkerAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        command.Parameters.AddWithValue("$id", MigrationId);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // Only a count of exactly one reports the migration as installed. Zero, or any other
        // count, reports it as not installed.
        return Convert.ToInt64(value) == 1L;
    }

    private static Task ValidateAsync(SqliteConnection connection, CancellationToken cancellationToken)
        => ValidateAsync(connection, null, cancellationToken);

    private static async Task ValidateAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT sql
FROM sqlite_master
WHERE type = 'trigger' AND name = $name;
""";
        command.Parameters.AddWithValue("$name", TriggerName);
        // When no trigger has this name, the scalar is null and converts to an empty string, which
        // then fails the expected-SQL check.
        var actualSql = Convert.ToString(await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false));
        if (!IsExpectedTriggerSql(actualSql))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Trims the text, strips trailing semicolons and collapses each whitespace run to one space.
    /// For example, "END;\n" becomes "END", and "EXISTS (\n        SELECT" becomes "EXISTS (
    /// SELECT", which is the spacing the required fragments assume.
    /// </summary>
    private static string Normalize(string? value)
        => Regex.Replace(value?.Trim().TrimEnd(';') ?? string.Empty, @"\s+", " ").Trim();

    private static bool IsExpectedTriggerSql(string? actualSql)
    {
        var normalized = Normalize(actualSql);
        // Ordinal comparison makes the prefix check case-sensitive. Text containing either
        // forbidden fragment is rejected even if every required fragment is also present.
        if (string.IsNullOrWhiteSpace(normalized)
            || !normalized.StartsWith(
                "CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_active_rotate "
                    + "BEFORE UPDATE ON hybrid_edge_operation_admission_v3_active_generation",
                StringComparison.Ordinal)
            || normalized.Contains("transport_state NOT IN", StringComparison.Ordinal)
            || normalized.Contains("drained queue", StringComparison.Ordinal))
        {
            return false;
        }

        // Each fragment only has to appear somewhere in the normalized text, because order is not
        // checked. A single missing clause, such as the signing_key_id comparison, makes the whole
        // check fail.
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
    /// Every failure path throws this same exception with one message, so callers cannot tell a
    /// missing marker insert from a trigger-text mismatch.
    /// </summary>
    private static InvalidDataException Invalid()
        => new("The operation-admission rotation backlog migration is invalid.");
}
