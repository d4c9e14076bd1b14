/*
 * Rewrites one SQLite trigger, the insert guard of receipt quarantine recovery, and records that
 * it did so. BuildCurrentSchemaSql takes the earlier recovery migration's schema text, cuts out
 * that trigger's definition and swaps its dependency clause for DispatchReadyDependencyGuard. It
 * puts a DROP TRIGGER in front so the new text replaces the old trigger. ApplyCurrentSchemaAsync
 * works inside one transaction: it counts this migration's row in schema_migrations, applies the
 * SQL and inserts the row when the row is absent, and only checks the result when one row is
 * present. ValidateAppliedAsync, which also runs after applying, requires exactly one trigger of
 * that name and exactly one migration row.
 */
using Microsoft.Data.Sqlite;
using System.Data.Common;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Replaces the dependency guard of the receipt quarantine recovery insert
/// trigger. Instead of refusing any operation that has dependencies, recovery
/// is admitted when the operation's aggregate predecessor and every causal
/// prerequisite are acknowledged with a matching terminal attempt that carries
/// the signed response evidence, server watermark, acknowledgement time and
/// retained protected response, and no operation depends on it.
/// </summary>
internal static class HybridEdgeReceiptAdmissionQuarantineRecoveryDependencyMigrationV1
{
    /// <summary>
    /// Key of the schema_migrations row written together with the trigger; its count decides
    /// whether ApplyCurrentSchemaAsync applies the change or only validates it.
    /// </summary>
    internal const string MigrationId =
        "20260829_0122_receipt_admission_quarantine_recovery_dependency_v1";

    /// <summary>
    /// Must match the earlier trigger's text character for character, indentation and line breaks
    /// included, because the rewrite is an ordinal string replace; any difference makes
    /// BuildCurrentSchemaSql throw.
    /// </summary>
    private const string LegacyDependencyGuard = """
              AND NOT EXISTS (
                  SELECT 1 FROM hybrid_edge_command_v2_dependencies
                  WHERE operation_id = journal.operation_id OR
                        prerequisite_operation_id = journal.operation_id)
        """;

    /// <summary>
    /// Three conditions, all required. First, an operation with no aggregate predecessor passes;
    /// otherwise the predecessor must be linked by an aggregate_fifo dependency and be acked with
    /// every evidence column set, no error and no pending retry. Its highest-numbered attempt must
    /// be terminal and acked, match the hash, signing key, signature, receipt and watermark, be
    /// verified and terminalized at the ack time, and hold a protection key, a
    /// protected_response_sha256 of length 64 and a non-empty blob. Second, no causal prerequisite
    /// may fail those same checks. Third, no operation may list this one as a prerequisite.
    /// </summary>
    private const string DispatchReadyDependencyGuard = """
              AND (
                  journal.predecessor_operation_id IS NULL OR
                  EXISTS (
                      SELECT 1
                      FROM hybrid_edge_command_v2_dependencies AS dependency
                      JOIN hybrid_edge_command_v2_journal AS predecessor
                        ON predecessor.operation_id =
                            dependency.prerequisite_operation_id
                      JOIN hybrid_edge_command_v2_dispatch_attempts
                        AS terminal_ack
                        ON terminal_ack.operation_id =
                            predecessor.operation_id
                      WHERE dependency.operation_id = journal.operation_id
                        AND dependency.prerequisite_operation_id =
                            journal.predecessor_operation_id
                        AND dependency.dependency_kind = 'aggregate_fifo'
                        AND predecessor.transport_state = 'acked'
                        AND predecessor.response_sha256 IS NOT NULL
                        AND predecessor.response_signing_key_id IS NOT NULL
                        AND predecessor.response_signature IS NOT NULL
                        AND predecessor.cloud_receipt_id IS NOT NULL
                        AND predecessor.server_watermark IS NOT NULL
                        AND predecessor.acked_at_utc IS NOT NULL
                        AND predecessor.last_error_code IS NULL
                        AND predecessor.next_attempt_at_utc IS NULL
                        AND terminal_ack.attempt_state = 'terminal'
                        AND terminal_ack.response_disposition = 'acked'
                        AND terminal_ack.response_sha256 IS
                            predecessor.response_sha256
                        AND terminal_ack.response_signing_key_id IS
                            predecessor.response_signing_key_id
                        AND terminal_ack.response_signature IS
                            predecessor.response_signature
                        AND terminal_ack.response_protection_key_id IS NOT NULL
                        AND length(
                            terminal_ack.protected_response_sha256) = 64
                        AND typeof(
                            terminal_ack.protected_response_blob) = 'blob'
                        AND length(
                            terminal_ack.protected_response_blob) > 0
                        AND terminal_ack.cloud_receipt_id IS
                            predecessor.cloud_receipt_id
                        AND terminal_ack.server_watermark IS
                            predecessor.server_watermark
                        AND terminal_ack.response_verified_at_utc IS
                            predecessor.acked_at_utc
                        AND terminal_ack.terminalized_at_utc IS
                            predecessor.acked_at_utc
                        AND terminal_ack.attempt_number = (
                            SELECT MAX(current_attempt.attempt_number)
                            FROM hybrid_edge_command_v2_dispatch_attempts
                                AS current_attempt
                            WHERE current_attempt.operation_id =
                                predecessor.operation_id)))
              AND NOT EXISTS (
                  SELECT 1
                  FROM hybrid_edge_command_v2_dependencies
                      AS causal_dependency
                  JOIN hybrid_edge_command_v2_journal
                      AS causal_prerequisite
                    ON causal_prerequisite.operation_id =
                        causal_dependency.prerequisite_operation_id
                  WHERE causal_dependency.operation_id =
                            journal.operation_id
                    AND causal_dependency.dependency_kind = 'causal'
                    AND (
                        causal_prerequisite.transport_state <> 'acked' OR
                        causal_prerequisite.response_sha256 IS NULL OR
                        causal_prerequisite.response_signing_key_id IS NULL OR
                        causal_prerequisite.response_signature IS NULL OR
                        causal_prerequisite.cloud_receipt_id IS NULL OR
                        causal_prerequisite.server_watermark IS NULL OR
                        causal_prerequisite.acked_at_utc IS NULL OR
                        causal_prerequisite.last_error_code IS NOT NULL OR
                        causal_prerequisite.next_attempt_at_utc IS NOT NULL OR
                        NOT EXISTS (
                            SELECT 1
                            FROM hybrid_edge_command_v2_dispatch_attempts
                                AS causal_terminal_ack
                            WHERE causal_terminal_ack.operation_id =
                                    causal_prerequisite.operation_id
                              AND causal_terminal_ack.attempt_state = 'terminal'
                              AND causal_terminal_ack.response_disposition =
                                    'acked'
                              AND causal_terminal_ack.response_sha256 IS
                                    causal_prerequisite.response_sha256
                              AND causal_terminal_ack.response_signing_key_id IS
                                    causal_prerequisite.response_signing_key_id
                              AND causal_terminal_ack.response_signature IS
                                    causal_prerequisite.response_signature
                              AND causal_terminal_ack.response_protection_key_id
                                    IS NOT NULL
                              AND length(
                                    causal_terminal_ack.protected_response_sha256) = 64
                              AND typeof(
                                    causal_terminal_ack.protected_response_blob) =
                                    'blob'
                              AND length(
                                    causal_terminal_ack.protected_response_blob) > 0
                              AND causal_terminal_ack.cloud_receipt_id IS
                                    causal_prerequisite.cloud_receipt_id
                              AND causal_terminal_ack.server_watermark IS
                                    causal_prerequisite.server_watermark
                              AND causal_terminal_ack.response_verified_at_utc IS
                                    causal_prerequisite.acked_at_utc
                              AND causal_terminal_ack.terminalized_at_utc IS
                                    causal_prerequisite.acked_at_utc
                              AND causal_terminal_ack.attempt_number = (
                                  SELECT MAX(
                                      current_attempt.attempt_number)
                                  FROM hybrid_edge_command_v2_dispatch_attempts
                                      AS current_attempt
                                  WHERE current_attempt.operation_id =
                                      causal_prerequisite.operation_id))))
              AND NOT EXISTS (
                  SELECT 1 FROM hybrid_edge_command_v2_dependencies
                  WHERE prerequisite_operation_id = journal.operation_id)
        """;

    /// <summary>
    /// Recomputed on every read, so each access slices the source schema again and repeats the
    /// replacement checks, throwing if they fail.
    /// </summary>
    internal static string CurrentSchemaSql => BuildCurrentSchemaSql();

    private static string BuildCurrentSchemaSql()
    {
        // The slice starts at the insert trigger's CREATE statement and ends where the immutable
        // trigger's CREATE begins, so it holds the insert trigger's whole definition and anything
        // the source places between the two.
        var sourceSql = HybridEdgeReceiptAdmissionQuarantineRecoveryMigrationV1.CurrentSchemaSql;
        var startIndex = sourceSql.IndexOf(
            "CREATE TRIGGER trg_he_receipt_admission_quarantine_recovery_insert_v1",
            StringComparison.Ordinal);
        var endIndex = sourceSql.IndexOf(
            "CREATE TRIGGER trg_he_receipt_admission_quarantine_recovery_immutable_v1",
            startIndex,
            StringComparison.Ordinal);
        // Both statements must be found, with the immutable trigger after the insert trigger;
        // otherwise there is no guard to rewrite.
        if (startIndex < 0 || endIndex <= startIndex)
        {
            throw new InvalidOperationException(
                "The receipt recovery insert guard source is unavailable.");
        }

        var originalInsertGuard = sourceSql[startIndex..endIndex];
        // An ordinal Replace changes every occurrence of the legacy clause within the slice.
        var updatedInsertGuard = originalInsertGuard.Replace(
            LegacyDependencyGuard,
            DispatchReadyDependencyGuard,
            StringComparison.Ordinal);
        // An unchanged slice means the legacy clause was not found; legacy text still present
        // after replacing also throws, so the returned trigger never carries the old guard.
        if (string.Equals(originalInsertGuard, updatedInsertGuard, StringComparison.Ordinal) ||
            updatedInsertGuard.Contains(LegacyDependencyGuard, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The receipt recovery dependency guard was not replaced exactly once.");
        }

        // Dropping first lets the CREATE TRIGGER that follows succeed where a trigger of the same
        // name already exists; IF EXISTS keeps the drop from failing where it does not.
        return string.Concat(
            "DROP TRIGGER IF EXISTS trg_he_receipt_admission_quarantine_recovery_insert_v1;\n",
            updatedInsertGuard);
    }

    internal static async Task ApplyCurrentSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Passing deferred: false starts the transaction with a write lock at once, so no other
        // connection can write between reading the marker count and committing.
        await using var transaction = connection.BeginTransaction(false);
        try
        {
            var migrationCount = await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            // Zero markers means apply and record the change. One marker means the trigger was
            // already rewritten, so it is only confirmed. More than one cannot be reconciled and
            // aborts.
            if (migrationCount == 0)
            {
                await ApplyAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            }
            else if (migrationCount == 1)
            {
                await ValidateAppliedAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                throw new InvalidDataException(
                    "The receipt recovery dependency marker is ambiguous.");
            }

            // Committing only after apply or validate has passed means a failed check leaves
            // neither the new trigger nor the marker behind.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when the failure came from the
            // caller's token being cancelled; the original exception is then rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    internal static async Task ApplyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Microsoft.Data.Sqlite runs each statement of the command text in turn, so the drop, the
        // create and the marker insert all run inside the caller's transaction.
        command.CommandText = string.Concat(
            CurrentSchemaSql,
            "\nINSERT INTO schema_migrations (id, applied_at_utc) VALUES ($migrationId, $appliedAtUtc);");
        command.Parameters.AddWithValue("$migrationId", MigrationId);
        // The "O" format writes round-trip ISO 8601 text that includes the UTC offset.
        command.Parameters.AddWithValue("$appliedAtUtc", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Validating straight after writing makes a write that left no trigger, or more than one
        // marker, fail before the caller commits.
        await ValidateAppliedAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
    }

    internal static async Task ValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Checks only that a trigger with this name exists, not what its body says.
        command.CommandText =
            "SELECT COUNT(*) FROM sqlite_schema WHERE type = 'trigger' AND name = $triggerName;";
        command.Parameters.AddWithValue(
            "$triggerName",
            "trg_he_receipt_admission_quarantine_recovery_insert_v1");
        var triggerCount = Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
        // Both counts must be exactly one; a zero or a duplicate in either throws, and
        // ApplyCurrentSchemaAsync's catch then rolls the transaction back.
        if (triggerCount != 1 ||
            await ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The receipt recovery dependency schema is invalid.");
        }
    }

    internal static async Task<long> ReadMigrationMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        command.Parameters.AddWithValue("$id", MigrationId);
        var scalar = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // Microsoft.Data.Sqlite returns COUNT(*) as a 64-bit integer; Convert.ToInt64 turns the
        // boxed scalar into a long for the zero, one or other choice in ApplyCurrentSchemaAsync.
        return Convert.ToInt64(scalar);
    }
}
