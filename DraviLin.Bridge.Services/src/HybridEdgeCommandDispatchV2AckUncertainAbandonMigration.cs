/*
 * Applies, once per database, a schema migration that replaces the dispatch-attempt
 * state-transition trigger and records a marker row in schema_migrations. The marker count decides
 * the path. One marker means only revalidation, zero means the trigger swap and the marker insert
 * run in one immediate transaction, and any other count is treated as corrupt. Validation requires
 * exactly one marker and a stored trigger definition that matches the expected text once all
 * whitespace is removed.
 */
using System.Linq;
using System.IO;

using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Additive SQLite-owned migration that allows an ACK-uncertain V2 dispatch
/// attempt to be abandoned, by replacing the attempt-state transition trigger
/// with one that adds only that transition.
/// </summary>
internal static class HybridEdgeCommandDispatchV2AckUncertainAbandonMigration
{
    internal const string MigrationId =
        "20260804_0047_hybrid_edge_command_v2_ack_uncertain_abandon";
    internal const string TriggerName =
        "trg_hybrid_edge_command_v2_dispatch_attempts_state_transition";

    /// <summary>
    /// DROP TRIGGER has no IF EXISTS, so the trigger must already exist; otherwise the statement
    /// fails and the transaction rolls back. The new trigger allows an unchanged state and only
    /// these moves: prepared to send_started, abandoned, ack_uncertain or terminal; send_started to
    /// response_verified, ack_uncertain or terminal; response_verified to terminal; ack_uncertain
    /// to prepared, abandoned or terminal. Any other change, such as terminal to prepared, runs
    /// RAISE(ROLLBACK), which aborts the whole enclosing transaction and not just the statement.
    /// </summary>
    internal const string UpgradeSql = """
        DROP TRIGGER
            trg_hybrid_edge_command_v2_dispatch_attempts_state_transition;

        CREATE TRIGGER
            trg_hybrid_edge_command_v2_dispatch_attempts_state_transition
        BEFORE UPDATE OF attempt_state
        ON hybrid_edge_command_v2_dispatch_attempts
        WHEN NOT (
            NEW.attempt_state = OLD.attempt_state OR
            (OLD.attempt_state = 'prepared' AND
             NEW.attempt_state IN (
                 'send_started',
                 'abandoned',
                 'ack_uncertain',
                 'terminal')) OR
            (OLD.attempt_state = 'send_started' AND
             NEW.attempt_state IN (
                 'response_verified',
                 'ack_uncertain',
                 'terminal')) OR
            (OLD.attempt_state = 'response_verified' AND
             NEW.attempt_state = 'terminal') OR
            (OLD.attempt_state = 'ack_uncertain' AND
             NEW.attempt_state IN (
                 'prepared',
                 'abandoned',
                 'terminal'))
        )
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'invalid hybrid edge V2 dispatch attempt transition');
        END;
        """;

    /// <summary>
    /// Same CREATE TRIGGER text without a trailing semicolon. It is used only for comparison with
    /// the definition SQLite keeps in sqlite_master, which stores the statement without its
    /// terminator.
    /// </summary>
    private const string CreateTriggerOnlySql = """
        CREATE TRIGGER
            trg_hybrid_edge_command_v2_dispatch_attempts_state_transition
        BEFORE UPDATE OF attempt_state
        ON hybrid_edge_command_v2_dispatch_attempts
        WHEN NOT (
            NEW.attempt_state = OLD.attempt_state OR
            (OLD.attempt_state = 'prepared' AND
             NEW.attempt_state IN (
                 'send_started',
                 'abandoned',
                 'ack_uncertain',
                 'terminal')) OR
            (OLD.attempt_state = 'send_started' AND
             NEW.attempt_state IN (
                 'response_verified',
                 'ack_uncertain',
                 'terminal')) OR
            (OLD.attempt_state = 'response_verified' AND
             NEW.attempt_state = 'terminal') OR
            (OLD.attempt_state = 'ack_uncertain' AND
             NEW.attempt_state IN (
                 'prepared',
                 'abandoned',
                 'terminal'))
        )
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'invalid hybrid edge V2 dispatch attempt transition');
        END
        """;

    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // The first marker read runs outside any transaction.
        var markerCount = await ReadMarkerCountAsync(
            connection,
            transaction: null,
            cancellationToken).ConfigureAwait(false);

        // Already applied: only checks that the marker and the trigger are intact, and changes
        // nothing.
        if (markerCount == 1)
        {
            await ValidateAsync(
                connection,
                transaction: null,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // A count above one is rejected, not repaired.
        if (markerCount != 0)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 ACK-uncertain abandon migration marker is invalid.");
        }

        // deferred: false starts an immediate transaction, so the write lock is taken before the
        // trigger is dropped.
        await using var transaction = connection.BeginTransaction(
            deferred: false);
        try
        {
            await using (var upgrade = connection.CreateCommand())
            {
                upgrade.Transaction = transaction;
                upgrade.CommandText = UpgradeSql;
                await upgrade.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            await using (var upgrade = connection.CreateCommand())
            {
                upgrade.Transaction = transaction;
                upgrade.CommandText = """
                    INSERT INTO schema_migrations (
                        id,
                        applied_at_utc)
                    VALUES ($migrationId, $appliedAtUtc);
                    """;
                upgrade.Parameters.AddWithValue(
                    "$migrationId",
                    MigrationId);
                // Current UTC time in the round-trip "O" format.
                upgrade.Parameters.AddWithValue(
                    "$appliedAtUtc",
                    DateTimeOffset.UtcNow.ToString("O"));
                // The insert must report exactly one affected row, or the transaction is rolled
                // back.
                if (await upgrade.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false) != 1)
                {
                    throw new InvalidDataException(
                        "The Hybrid Edge V2 ACK-uncertain abandon migration marker was not written exactly once.");
                }
            }

            // Validation runs inside the same transaction before commit, so a stored trigger text
            // that doesn't match rolls back both the trigger change and the marker.
            await ValidateAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Rollback uses CancellationToken.None so it still runs when the caller's token is
            // cancelled; the original exception is then rethrown.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// True only for exactly one marker row; zero rows and several rows both give false.
    /// </summary>
    internal static async Task<bool> HasMarkerAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        return await ReadMarkerCountAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false) == 1;
    }

    /// <summary>
    /// Throws InvalidDataException when the marker count isn't exactly one, or when the stored
    /// trigger SQL differs from CreateTriggerOnlySql after whitespace removal. A missing trigger
    /// reads as null, normalizes to an empty string and so fails.
    /// </summary>
    private static async Task ValidateAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        if (await ReadMarkerCountAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 ACK-uncertain abandon migration marker is invalid.");
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT sql
            FROM sqlite_master
            WHERE type = 'trigger'
              AND name = $triggerName;
            """;
        command.Parameters.AddWithValue("$triggerName", TriggerName);
        var actual = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false) as string;
        if (!string.Equals(
                Normalize(actual),
                Normalize(CreateTriggerOnlySql),
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 ACK-uncertain abandon transition guard is invalid.");
        }
    }

    /// <summary>
    /// COUNT(*) comes back as a boxed integer scalar; Convert.ToInt64 turns it into the long the
    /// callers compare against.
    /// </summary>
    private static async Task<long> ReadMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT COUNT(*)
            FROM schema_migrations
            WHERE id = $migrationId;
            """;
        command.Parameters.AddWithValue("$migrationId", MigrationId);
        var value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToInt64(value);
    }

    /// <summary>
    /// Removes every whitespace character, including the spaces inside the quoted error message.
    /// Layout differences don't matter, but any other character difference does. Null becomes the
    /// empty string.
    /// </summary>
    private static string Normalize(string? value)
    {
        return value is null
            ? string.Empty
            : new string(value.Where(character => !char.IsWhiteSpace(character)).ToArray());
    }
}
