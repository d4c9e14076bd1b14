/*
 * Installs a BEFORE UPDATE trigger that freezes the evidence columns of journal rows once they are
 * acked, and records the step in schema_migrations. ApplyAsync first runs the
 * ack-uncertain-abandon migration and stops if the protected ACK migration is already recorded. If
 * its own marker exists it only revalidates; if neither marker nor trigger exists it installs both
 * in one transaction. The shared validation checks each acked journal row against exactly one
 * terminal acked dispatch attempt that is also the latest attempt. It also checks the stored body
 * hash, the verifier's acceptance of the signed body, and that every terminal acked attempt maps
 * back to a journal row.
 */
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Security.Cryptography;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Installs a write-once guard on acknowledged V2 journal entries after checking
/// that their signed ACK evidence matches exactly one current terminal dispatch attempt.
/// </summary>
internal static class HybridEdgeCommandJournalV2TerminalAckEvidenceMigration
{
    /// <summary>
    /// Marker row id; ReadMarkerCountAsync counts schema_migrations rows with exactly this id.
    /// </summary>
    internal const string MigrationId =
        "20260804_0048_hybrid_edge_command_v2_terminal_ack_evidence";

    /// <summary>
    /// ReadTriggerSqlAsync looks the trigger up by this name, so it must stay equal to the name
    /// written inside TriggerSql.
    /// </summary>
    internal const string TriggerName =
        "trg_hybrid_edge_command_v2_journal_terminal_ack_write_once";

    /// <summary>
    /// The trigger fires only for rows whose old state is acked and only when a listed column
    /// changes; IS NOT treats NULL as comparable, so a NULL-to-value change still trips it.
    /// RAISE(ROLLBACK) aborts the whole surrounding transaction, not just the statement. Columns
    /// not listed stay writable. ValidateAsync compares this text with what sqlite_master stores
    /// after whitespace removal, so any edit here makes databases that already have the trigger
    /// fail validation.
    /// </summary>
    internal const string TriggerSql = """
        CREATE TRIGGER
            trg_hybrid_edge_command_v2_journal_terminal_ack_write_once
        BEFORE UPDATE ON hybrid_edge_command_v2_journal
        WHEN OLD.transport_state = 'acked' AND (
             NEW.transport_state IS NOT OLD.transport_state
          OR NEW.response_sha256 IS NOT OLD.response_sha256
          OR NEW.response_signing_key_id
                IS NOT OLD.response_signing_key_id
          OR NEW.response_signature IS NOT OLD.response_signature
          OR NEW.canonical_response_body
                IS NOT OLD.canonical_response_body
          OR NEW.cloud_receipt_id IS NOT OLD.cloud_receipt_id
          OR NEW.server_watermark IS NOT OLD.server_watermark
          OR NEW.acked_at_utc IS NOT OLD.acked_at_utc
          OR NEW.last_error_code IS NOT OLD.last_error_code
          OR NEW.next_attempt_at_utc IS NOT OLD.next_attempt_at_utc)
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge V2 terminal ACK journal evidence is write-once');
        END;
        """;

    /// <summary>
    /// A null responseVerifier passes the structural checks, but cryptographic validation throws on
    /// the first acked journal row, so a null verifier only succeeds on databases with no acked
    /// rows.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken,
        HybridEdgeCommandDispatchResponseVerifierV2? responseVerifier = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // The prerequisite migration runs before any check here, even when this method later
        // returns early.
        await HybridEdgeCommandDispatchV2AckUncertainAbandonMigration
            .ApplyAsync(connection, cancellationToken).ConfigureAwait(false);
        if (await HybridEdgeCommandJournalV2ProtectedAckMigration.IsAppliedAsync(
            connection, transaction: null, cancellationToken)
            .ConfigureAwait(false))
        {
            // This migration is superseded by the protected ACK journal guard.
            return;
        }
        var markerCount = await ReadMarkerCountAsync(
            connection, transaction: null, cancellationToken)
            .ConfigureAwait(false);
        // Marker already present: only revalidate, outside a transaction, so the trigger text and
        // current data are rechecked on every call.
        if (markerCount == 1)
        {
            await ValidateAsync(connection, transaction: null, responseVerifier,
                cancellationToken).ConfigureAwait(false);
            return;
        }
        // Reaching this point with a marker count of 2 or more, or with no marker but an existing
        // trigger, means marker and trigger disagree; the code refuses to repair that state.
        if (markerCount != 0 || await ReadTriggerSqlAsync(
                connection, transaction: null, cancellationToken)
                .ConfigureAwait(false) is not null)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 terminal ACK evidence migration is partial or ambiguous.");
        }

        // Data check, trigger creation, marker insert and final validation share one transaction,
        // so a failure at any step leaves neither trigger nor marker behind.
        await using var transaction = connection.BeginTransaction();
        try
        {
            // Existing rows are checked before the trigger exists, so rows that already break the
            // evidence rules stop the migration instead of being frozen.
            await ValidateTerminalEvidenceConsistencyAsync(
                connection, transaction, responseVerifier, cancellationToken)
                .ConfigureAwait(false);
            await using (var trigger = connection.CreateCommand())
            {
                trigger.Transaction = transaction;
                trigger.CommandText = TriggerSql;
                await trigger.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            await using (var marker = connection.CreateCommand())
            {
                marker.Transaction = transaction;
                marker.CommandText = """
                    INSERT INTO schema_migrations (id, applied_at_utc)
                    VALUES ($migrationId, $appliedAtUtc);
                    """;
                marker.Parameters.AddWithValue("$migrationId", MigrationId);
                marker.Parameters.AddWithValue(
                    "$appliedAtUtc", DateTimeOffset.UtcNow.ToString("O"));
                // Any affected-row count other than 1 aborts the migration and rolls the
                // transaction back.
                if (await marker.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false) != 1)
                {
                    throw new InvalidDataException(
                        "The Hybrid Edge V2 terminal ACK evidence migration marker was not written exactly once.");
                }
            }

            // Validation inside the same transaction sees the uncommitted trigger and marker, so
            // the stored trigger text and the marker count are confirmed before commit.
            await ValidateAsync(connection, transaction, responseVerifier, cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when the failure came from the
            // caller's token being cancelled.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Used for an already-applied database and as the last installation step; the checks run in
    /// the order marker, trigger text, data.
    /// </summary>
    private static async Task ValidateAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        HybridEdgeCommandDispatchResponseVerifierV2? responseVerifier,
        CancellationToken cancellationToken)
    {
        if (await ReadMarkerCountAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 terminal ACK evidence migration marker is invalid.");
        }

        var actualTriggerSql = await ReadTriggerSqlAsync(
            connection, transaction, cancellationToken).ConfigureAwait(false);
        // Both sides lose all whitespace and trailing semicolons, so layout differences between
        // the constant and the text SQLite stored do not matter; a missing trigger becomes an
        // empty string and fails the comparison.
        var actual = NormalizeSql(actualTriggerSql);
        var expected = NormalizeSql(TriggerSql);
        if (!string.Equals(actual, expected, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 terminal ACK journal write-once trigger is invalid.");
        }
        await ValidateTerminalEvidenceConsistencyAsync(
            connection, transaction, responseVerifier, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Two passes: every acked journal row must map to its dispatch attempt, then every terminal
    /// acked attempt must map back to an acked journal row.
    /// </summary>
    private static async Task ValidateTerminalEvidenceConsistencyAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        HybridEdgeCommandDispatchResponseVerifierV2? responseVerifier,
        CancellationToken cancellationToken)
    {
        await using (var journal = connection.CreateCommand())
        {
            journal.Transaction = transaction;
            // Every subquery repeats one predicate tying an attempt to the entry by operation,
            // terminal state, acked disposition and equal hash, key id, signature, receipt and
            // watermark, with both attempt timestamps equal to acked_at_utc; IS makes NULL match
            // NULL. The id and request hash come from the highest-numbered matching attempt.
            // exact_attempt_is_current compares that attempt number with the maximum over all
            // attempts of the operation, so a later attempt in any state makes it 0. Column order
            // fixes the ordinals read below.
            journal.CommandText = """
                SELECT entry.operation_id,
                       entry.response_sha256,
                       entry.response_signing_key_id,
                       entry.response_signature,
                       entry.canonical_response_body,
                       entry.cloud_receipt_id,
                       entry.server_watermark,
                       entry.last_error_code IS NULL AND
                           entry.next_attempt_at_utc IS NULL
                           AS terminal_metadata_valid,
                       (
                           SELECT COUNT(*)
                           FROM hybrid_edge_command_v2_dispatch_attempts
                               AS attempt
                           WHERE attempt.operation_id = entry.operation_id
                             AND attempt.attempt_state = 'terminal'
                             AND attempt.response_disposition = 'acked'
                             AND attempt.response_sha256
                                   IS entry.response_sha256
                             AND attempt.response_signing_key_id
                                   IS entry.response_signing_key_id
                             AND attempt.response_signature
                                   IS entry.response_signature
                             AND attempt.cloud_receipt_id
                                   IS entry.cloud_receipt_id
                             AND attempt.server_watermark
                                   IS entry.server_watermark
                             AND attempt.response_verified_at_utc
                                   IS entry.acked_at_utc
                             AND attempt.terminalized_at_utc
                                   IS entry.acked_at_utc
                       ) AS exact_attempt_count,
                       (
                           SELECT attempt.attempt_id
                           FROM hybrid_edge_command_v2_dispatch_attempts
                               AS attempt
                           WHERE attempt.operation_id = entry.operation_id
                             AND attempt.attempt_state = 'terminal'
                             AND attempt.response_disposition = 'acked'
                             AND attempt.response_sha256
                                   IS entry.response_sha256
                             AND attempt.response_signing_key_id
                                   IS entry.response_signing_key_id
                             AND attempt.response_signature
                                   IS entry.response_signature
                             AND attempt.cloud_receipt_id
                                   IS entry.cloud_receipt_id
                             AND attempt.server_watermark
                                   IS entry.server_watermark
                             AND attempt.response_verified_at_utc
                                   IS entry.acked_at_utc
                             AND attempt.terminalized_at_utc
                                   IS entry.acked_at_utc
                           ORDER BY attempt.attempt_number DESC
                           LIMIT 1
                       ) AS exact_attempt_id,
                       (
                           SELECT attempt.request_sha256
                           FROM hybrid_edge_command_v2_dispatch_attempts
                               AS attempt
                           WHERE attempt.operation_id = entry.operation_id
                             AND attempt.attempt_state = 'terminal'
                             AND attempt.response_disposition = 'acked'
                             AND attempt.response_sha256
                                   IS entry.response_sha256
                             AND attempt.response_signing_key_id
                                   IS entry.response_signing_key_id
                             AND attempt.response_signature
                                   IS entry.response_signature
                             AND attempt.cloud_receipt_id
                                   IS entry.cloud_receipt_id
                             AND attempt.server_watermark
                                   IS entry.server_watermark
                             AND attempt.response_verified_at_utc
                                   IS entry.acked_at_utc
                             AND attempt.terminalized_at_utc
                                   IS entry.acked_at_utc
                           ORDER BY attempt.attempt_number DESC
                           LIMIT 1
                       ) AS exact_request_sha256,
                       (
                           SELECT MAX(attempt.attempt_number)
                           FROM hybrid_edge_command_v2_dispatch_attempts
                               AS attempt
                           WHERE attempt.operation_id = entry.operation_id
                       ) = (
                           SELECT attempt.attempt_number
                           FROM hybrid_edge_command_v2_dispatch_attempts
                               AS attempt
                           WHERE attempt.operation_id = entry.operation_id
                             AND attempt.attempt_state = 'terminal'
                             AND attempt.response_disposition = 'acked'
                             AND attempt.response_sha256
                                   IS entry.response_sha256
                             AND attempt.response_signing_key_id
                                   IS entry.response_signing_key_id
                             AND attempt.response_signature
                                   IS entry.response_signature
                             AND attempt.cloud_receipt_id
                                   IS entry.cloud_receipt_id
                             AND attempt.server_watermark
                                   IS entry.server_watermark
                             AND attempt.response_verified_at_utc
                                   IS entry.acked_at_utc
                             AND attempt.terminalized_at_utc
                                   IS entry.acked_at_utc
                           ORDER BY attempt.attempt_number DESC
                           LIMIT 1
                       ) AS exact_attempt_is_current
                FROM hybrid_edge_command_v2_journal AS entry
                WHERE entry.transport_state = 'acked'
                ORDER BY entry.local_sequence;
                """;
            await using var reader = await journal.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Column 7 is 1 only when last_error_code and next_attempt_at_utc are both NULL;
                // an acked row still carrying an error or retry time fails here.
                if (reader.GetInt64(7) != 1)
                {
                    throw new InvalidDataException(
                        "The Hybrid Edge V2 terminal ACK journal metadata is invalid.");
                }
                // Order matters: column 11 is NULL when no attempt matched, and it is only read
                // after column 8 confirmed exactly one match. The body must be a BLOB; text or
                // NULL fails the pattern.
                if (reader.GetInt64(8) != 1 || reader.GetInt64(11) != 1 ||
                    reader.GetValue(4) is not byte[] canonicalBody ||
                    !CanonicalBodyMatchesSha256(canonicalBody, reader.GetString(1)))
                {
                    throw new InvalidDataException(
                        "The Hybrid Edge V2 terminal ACK journal evidence is inconsistent with its dispatch attempt.");
                }
                // Ordinals 9 and 10 supply the matched attempt's id and request hash, so the
                // signature is checked against that specific attempt's claims.
                ValidateCryptographicBinding(
                    responseVerifier,
                    canonicalBody,
                    reader.GetString(0),
                    reader.GetString(9),
                    reader.GetString(10),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(5),
                    reader.GetString(6));
            }
        }

        // Reverse check: a terminal acked attempt with no acked journal row carrying identical
        // evidence counts as a mismatch, and any nonzero count throws, so orphaned attempts are
        // rejected.
        await using var attempts = connection.CreateCommand();
        attempts.Transaction = transaction;
        attempts.CommandText = """
            SELECT COUNT(*)
            FROM hybrid_edge_command_v2_dispatch_attempts AS attempt
            WHERE attempt.attempt_state = 'terminal'
              AND attempt.response_disposition = 'acked'
              AND NOT EXISTS (
                  SELECT 1
                  FROM hybrid_edge_command_v2_journal AS entry
                  WHERE entry.operation_id = attempt.operation_id
                    AND entry.transport_state = 'acked'
                    AND entry.response_sha256 IS attempt.response_sha256
                    AND entry.response_signing_key_id
                          IS attempt.response_signing_key_id
                    AND entry.response_signature
                          IS attempt.response_signature
                    AND entry.cloud_receipt_id IS attempt.cloud_receipt_id
                    AND entry.server_watermark IS attempt.server_watermark
                    AND entry.acked_at_utc
                          IS attempt.response_verified_at_utc
                    AND entry.acked_at_utc
                          IS attempt.terminalized_at_utc);
            """;
        if (Convert.ToInt64(
                await attempts.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) != 0)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 terminal ACK dispatch evidence is inconsistent with its journal.");
        }
    }

    /// <summary>
    /// Throws unless the verifier accepts the body against the attempt, operation and request hash
    /// claims plus the stored hash, key id and signature. The verified response must also agree
    /// with the journal on disposition, receipt and watermark.
    /// </summary>
    private static void ValidateCryptographicBinding(
        HybridEdgeCommandDispatchResponseVerifierV2? responseVerifier,
        byte[] canonicalBody,
        string operationId,
        string attemptId,
        string requestSha256,
        string responseSha256,
        string signingKeyId,
        string signature,
        string cloudReceiptId,
        string serverWatermark)
    {
        // Without a verifier an acked row cannot be proven, so the first such row fails instead of
        // being skipped.
        if (responseVerifier is null)
        {
            throw new InvalidDataException(
                "The trusted Hybrid Edge V2 terminal ACK verifier is unavailable.");
        }
        var verification = responseVerifier.Verify(
            canonicalBody,
            new HybridEdgeCommandDispatchResponseExpectedClaimsV2(
                attemptId, operationId, requestSha256),
            new HybridEdgeCommandDispatchResponseSignatureEvidenceV2(
                responseSha256, signingKeyId, signature));
        var verified = verification.Response;
        // Only Applied or Replayed dispositions count as a terminal ACK; receipt id and watermark
        // are compared ordinally, so a case difference fails.
        if (!verification.IsValid || verified is null ||
            verified.Disposition is not
                (DraviLin.Edge.Contracts.Transport
                    .HybridEdgeCommandDispatchResponseDispositionV2.Applied or
                DraviLin.Edge.Contracts.Transport
                    .HybridEdgeCommandDispatchResponseDispositionV2.Replayed) ||
            !string.Equals(verified.CloudReceiptId, cloudReceiptId, StringComparison.Ordinal) ||
            !string.Equals(verified.ServerWatermark, serverWatermark, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 terminal ACK cryptographic binding is invalid.");
        }
    }

    /// <summary>
    /// Example: a 64-character hex string decodes to 32 bytes, the SHA-256 output length. An
    /// odd-length or non-hex string returns false instead of throwing, so the caller reports
    /// inconsistent evidence.
    /// </summary>
    private static bool CanonicalBodyMatchesSha256(
        byte[] canonicalBody,
        string expectedSha256)
    {
        byte[] expected;
        try
        {
            expected = Convert.FromHexString(expectedSha256);
        }
        catch (FormatException)
        {
            return false;
        }

        var actual = SHA256.HashData(canonicalBody);
        // The length check rejects a well-formed hex value of the wrong size first;
        // FixedTimeEquals then compares every byte without an early exit.
        return expected.Length == actual.Length &&
            CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    /// <summary>
    /// Returns the count rather than a boolean so ApplyAsync can tell duplicate markers apart from
    /// none.
    /// </summary>
    private static async Task<long> ReadMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        command.Parameters.AddWithValue("$id", MigrationId);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(value);
    }

    private static async Task<string?> ReadTriggerSqlAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT sql
            FROM sqlite_master
            WHERE type = 'trigger'
              AND name = $triggerName;
            """;
        command.Parameters.AddWithValue("$triggerName", TriggerName);
        // With no matching trigger ExecuteScalarAsync yields null, and the as-cast maps any
        // non-string value to null as well.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)
            as string;
    }

    /// <summary>
    /// Example: "END;" followed by a newline becomes "END". Whitespace inside string literals is
    /// removed too, which does not affect the result because both compared texts pass through this
    /// same function.
    /// </summary>
    private static string NormalizeSql(string? value) =>
        new string((value ?? string.Empty).Where(
            character => !char.IsWhiteSpace(character)).ToArray())
            .TrimEnd(';');
}
