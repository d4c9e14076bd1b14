/*
 * Installs and checks two SQLite triggers that block any insert or update of a row in
 * hybrid_edge_command_v2_aggregate_fences unless its latest_operation_id names a journal entry
 * whose bundle pins exactly match the set listed for that entry's command type. ApplyAsync first
 * runs a prerequisite migration. It then uses the schema_migrations marker to decide whether to
 * skip, validate or install. Installation runs in one immediate transaction: existing fences are
 * audited, the two triggers are dropped and recreated, the marker row is written, and everything
 * is validated again before commit. The same pin rule appears three times, in both trigger texts
 * and in the fence audit query, so the three must change together.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds no state; every member works only on the connection and optional transaction it is given.
/// </summary>
internal static class HybridEdgeCommandJournalV2DescriptorPinFenceMigration
{
    /// <summary>
    /// Key of the single schema_migrations row this migration writes and counts. Renaming it makes
    /// an already migrated database report a count of 0 and be migrated again.
    /// </summary>
    internal const string MigrationId =
        "20260802_0043_hybrid_edge_command_v2_descriptor_pin_fence";

    /// <summary>
    /// Runs before each insert on the fence table. The WHEN clause passes only if the journal row
    /// for NEW.latest_operation_id has one of four command types and its pins match that type
    /// exactly: the pin count must equal the listed number, and each listed ordinal must carry its
    /// bundle type. For example, 'order.item-cancelled' needs exactly 2 pins, ordinal 0
    /// 'pos-bootstrap-v1' and ordinal 1 'pos-floor-v2'; a third pin makes the count 3 and fails.
    /// Any other command type, or no journal row at all, raises and rolls back the whole
    /// transaction.
    /// </summary>
    private const string CreateInsertGuardSql =
        """
        CREATE TRIGGER trg_hybrid_edge_command_v2_fence_pins_insert
        BEFORE INSERT ON hybrid_edge_command_v2_aggregate_fences
        WHEN NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_journal AS journal
            WHERE journal.operation_id = NEW.latest_operation_id
              AND (
                    (journal.command_type = 'order.item-added'
                     AND (SELECT COUNT(*)
                          FROM hybrid_edge_command_v2_bundle_pins AS pin
                          WHERE pin.operation_id = journal.operation_id) = 3
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 0
                           AND pin.bundle_type = 'pos-bootstrap-v1')
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 1
                           AND pin.bundle_type = 'pos-catalog-v1')
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 2
                           AND pin.bundle_type = 'pos-floor-v1'))
                 OR (journal.command_type = 'order.item-cancelled'
                     AND (SELECT COUNT(*)
                          FROM hybrid_edge_command_v2_bundle_pins AS pin
                          WHERE pin.operation_id = journal.operation_id) = 2
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 0
                           AND pin.bundle_type = 'pos-bootstrap-v1')
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 1
                           AND pin.bundle_type = 'pos-floor-v2'))
                 OR (journal.command_type = 'order.item-quantity-updated'
                     AND (SELECT COUNT(*)
                          FROM hybrid_edge_command_v2_bundle_pins AS pin
                          WHERE pin.operation_id = journal.operation_id) = 2
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 0
                           AND pin.bundle_type = 'pos-bootstrap-v1')
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 1
                           AND pin.bundle_type = 'pos-floor-v2'))
                 OR (journal.command_type = 'payment.manual-created'
                     AND (SELECT COUNT(*)
                          FROM hybrid_edge_command_v2_bundle_pins AS pin
                          WHERE pin.operation_id = journal.operation_id) = 4
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 0
                           AND pin.bundle_type = 'pos-bootstrap-v1')
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 1
                           AND pin.bundle_type = 'pos-floor-v2')
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 2
                           AND pin.bundle_type = 'pos-payment-policy-v1')
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 3
                           AND pin.bundle_type = 'pos-payment-open-orders-v1'))))
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge V2 aggregate fence requires exact command-descriptor pins');
        END;
        """;

    /// <summary>
    /// Same condition as the insert guard, applied to the NEW row of every update. Even a change to
    /// an unrelated fence column re-checks the pins of the fence's latest operation. The text must
    /// stay identical to what ValidateAsync compares against, apart from whitespace.
    /// </summary>
    private const string CreateUpdateGuardSql =
        """
        CREATE TRIGGER trg_hybrid_edge_command_v2_fence_pins_update
        BEFORE UPDATE ON hybrid_edge_command_v2_aggregate_fences
        WHEN NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_journal AS journal
            WHERE journal.operation_id = NEW.latest_operation_id
              AND (
                    (journal.command_type = 'order.item-added'
                     AND (SELECT COUNT(*)
                          FROM hybrid_edge_command_v2_bundle_pins AS pin
                          WHERE pin.operation_id = journal.operation_id) = 3
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 0
                           AND pin.bundle_type = 'pos-bootstrap-v1')
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 1
                           AND pin.bundle_type = 'pos-catalog-v1')
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 2
                           AND pin.bundle_type = 'pos-floor-v1'))
                 OR (journal.command_type = 'order.item-cancelled'
                     AND (SELECT COUNT(*)
                          FROM hybrid_edge_command_v2_bundle_pins AS pin
                          WHERE pin.operation_id = journal.operation_id) = 2
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 0
                           AND pin.bundle_type = 'pos-bootstrap-v1')
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 1
                           AND pin.bundle_type = 'pos-floor-v2'))
                 OR (journal.command_type = 'order.item-quantity-updated'
                     AND (SELECT COUNT(*)
                          FROM hybrid_edge_command_v2_bundle_pins AS pin
                          WHERE pin.operation_id = journal.operation_id) = 2
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 0
                           AND pin.bundle_type = 'pos-bootstrap-v1')
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 1
                           AND pin.bundle_type = 'pos-floor-v2'))
                 OR (journal.command_type = 'payment.manual-created'
                     AND (SELECT COUNT(*)
                          FROM hybrid_edge_command_v2_bundle_pins AS pin
                          WHERE pin.operation_id = journal.operation_id) = 4
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 0
                           AND pin.bundle_type = 'pos-bootstrap-v1')
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 1
                           AND pin.bundle_type = 'pos-floor-v2')
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 2
                           AND pin.bundle_type = 'pos-payment-policy-v1')
                     AND EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = journal.operation_id
                           AND pin.pin_ordinal = 3
                           AND pin.bundle_type = 'pos-payment-open-orders-v1'))))
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge V2 aggregate fence requires exact command-descriptor pins');
        END;
        """;

    /// <summary>
    /// Name and creation text of each guard trigger. ApplyAsync creates them in this order, and
    /// ValidateAsync expects exactly this many stored triggers, each matching its entry here.
    /// </summary>
    private static readonly (string Name, string Sql)[] RequiredTriggers =
    {
        ("trg_hybrid_edge_command_v2_fence_pins_insert", CreateInsertGuardSql),
        ("trg_hybrid_edge_command_v2_fence_pins_update", CreateUpdateGuardSql)
    };

    /// <summary>
    /// Idempotent entry point. A database that already has the marker is validated or left alone,
    /// and one without it is migrated. Problems surface as InvalidDataException or as SQLite
    /// errors, and a failed install leaves no partial change because all its writes share one
    /// transaction.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // The prerequisite migration is awaited first, so its tables and triggers exist before
        // this one inspects or replaces them.
        await HybridEdgeCommandJournalV2PinFenceMigration.ApplyAsync(
            connection,
            cancellationToken).ConfigureAwait(false);
        // Read outside any transaction; this count decides which of the paths below runs.
        var markerCount = await ReadMarkerCountAsync(
            connection,
            transaction: null,
            cancellationToken).ConfigureAwait(false);
        // Once the protected-pin migration reports itself applied, this migration must already be
        // recorded exactly once. Its triggers and fences are then not re-validated here.
        if (await HybridEdgeCommandJournalV2ProtectedPinMigration.IsAppliedAsync(
                connection,
                transaction: null,
                cancellationToken).ConfigureAwait(false))
        {
            // A count of 0 or of 2 or more at this point means the migration history is
            // inconsistent, and nothing is changed.
            if (markerCount != 1)
            {
                throw new InvalidDataException(
                    "The Hybrid Edge V2 descriptor pin-fence migration marker is invalid beneath the protected-pin migration.");
            }

            return;
        }

        // Already applied: the marker, trigger text and fence data are verified instead of being
        // reinstalled.
        if (markerCount == 1)
        {
            await ValidateAsync(connection, transaction: null, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // A count of 2 or more means the marker cannot be trusted, so the method throws before
        // opening any transaction.
        if (markerCount != 0)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 descriptor pin-fence migration marker is ambiguous.");
        }

        // deferred: false starts an immediate transaction, which takes the SQLite write lock at
        // once. No other writer can then add fences between the audit and the trigger swap.
        var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            // Existing fences are audited before the triggers change, because triggers only guard
            // later inserts and updates. A single non-matching row aborts the migration here.
            await EnsureExistingFencesHaveExactDescriptorPinsAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);

            // Both DROP TRIGGER statements run without IF EXISTS, so triggers with these names
            // must already exist. If either is missing, the command fails and the catch rolls
            // back. The drops and the new definitions run in one command, so they commit or roll
            // back together.
            await using (var replaceTriggers = connection.CreateCommand())
            {
                replaceTriggers.Transaction = transaction;
                // The batch is the two drops, a newline, and then each RequiredTriggers text
                // joined by newlines, with the insert guard first.
                replaceTriggers.CommandText = """
DROP TRIGGER
    trg_hybrid_edge_command_v2_fence_pins_insert;
DROP TRIGGER
    trg_hybrid_edge_command_v2_fence_pins_update;
""" + Environment.NewLine
                + string.Join(
                    Environment.NewLine,
                    RequiredTriggers.Select(item => item.Sql));
                await replaceTriggers.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            await using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText = """
INSERT INTO schema_migrations (id, applied_at_utc)
VALUES ($migrationId, $appliedAtUtc);
""";
                insert.Parameters.AddWithValue("$migrationId", MigrationId);
                // The applied time is stored as UTC text in the round-trip "O" format.
                insert.Parameters.AddWithValue(
                    "$appliedAtUtc",
                    DateTimeOffset.UtcNow.ToString("O"));
                // Any affected-row count other than one is treated as corruption, and the throw
                // rolls back through the catch.
                if (await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    throw new InvalidDataException(
                        "The Hybrid Edge V2 descriptor pin-fence marker was not written exactly once.");
                }
            }

            // Validation runs inside the same transaction, so it sees the uncommitted triggers and
            // marker. If it fails, everything rolls back instead of committing a mismatched
            // schema.
            await ValidateAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None keeps an already cancelled caller token from stopping the
            // rollback. The bare throw then rethrows the original exception with its stack intact.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        finally
        {
            if (transaction is not null)
            {
                await transaction.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Returns true only for a count of exactly 1; both 0 and an ambiguous 2 or more give false.
    /// The optional transaction lets callers check inside a transaction they already hold.
    /// </summary>
    internal static async Task<bool> IsAppliedAsync(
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
    /// Checks, in order, the marker count, the presence of both triggers, their normalized text,
    /// and then the stored fence rows. The first failure throws InvalidDataException.
    /// </summary>
    private static async Task ValidateAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        if (await ReadMarkerCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 descriptor pin-fence migration marker is invalid.");
        }

        // Only the two guard trigger names are read, so a count below RequiredTriggers.Length
        // means at least one of them is missing.
        var triggers = await ReadStoredTriggersAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        if (triggers.Count != RequiredTriggers.Length)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 descriptor pin-fence schema is incomplete.");
        }

        foreach (var expected in RequiredTriggers)
        {
            // The comparison is ordinal after NormalizeSql. Whitespace and trailing semicolons may
            // differ, but any other change to the stored or constant text, even in letter case,
            // fails validation. Editing a trigger constant therefore makes databases already
            // migrated with the old text fail here.
            if (!triggers.TryGetValue(expected.Name, out var actual)
                || !string.Equals(
                    NormalizeSql(actual),
                    NormalizeSql(expected.Sql),
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The Hybrid Edge V2 descriptor pin-fence schema definition is invalid.");
            }
        }

        // Fence data is checked last, so validation also rejects stored rows that break the pin
        // rule even when the triggers themselves are correct.
        await EnsureExistingFencesHaveExactDescriptorPinsAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Counts fences that break the pin rule and throws if there is at least one. The LEFT JOIN
    /// keeps fences whose latest_operation_id has no journal row, and the IS NULL test counts those
    /// as mismatches.
    /// </summary>
    private static async Task EnsureExistingFencesHaveExactDescriptorPinsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // The NOT block repeats the triggers' per-command pin rule. For 'payment.manual-created',
        // a fence passes only with exactly 4 pins, ordinals 0 to 3 holding 'pos-bootstrap-v1',
        // 'pos-floor-v2', 'pos-payment-policy-v1' and 'pos-payment-open-orders-v1'. The count
        // check plus one EXISTS per distinct ordinal is what rules out extra pins.
        const string sql = """
SELECT COUNT(*)
FROM hybrid_edge_command_v2_aggregate_fences AS fence
LEFT JOIN hybrid_edge_command_v2_journal AS journal
  ON journal.operation_id = fence.latest_operation_id
WHERE journal.operation_id IS NULL
   OR NOT (
        (journal.command_type = 'order.item-added'
         AND (SELECT COUNT(*)
              FROM hybrid_edge_command_v2_bundle_pins AS pin
              WHERE pin.operation_id = journal.operation_id) = 3
         AND EXISTS (
             SELECT 1
             FROM hybrid_edge_command_v2_bundle_pins AS pin
             WHERE pin.operation_id = journal.operation_id
               AND pin.pin_ordinal = 0
               AND pin.bundle_type = 'pos-bootstrap-v1')
         AND EXISTS (
             SELECT 1
             FROM hybrid_edge_command_v2_bundle_pins AS pin
             WHERE pin.operation_id = journal.operation_id
               AND pin.pin_ordinal = 1
               AND pin.bundle_type = 'pos-catalog-v1')
         AND EXISTS (
             SELECT 1
             FROM hybrid_edge_command_v2_bundle_pins AS pin
             WHERE pin.operation_id = journal.operation_id
               AND pin.pin_ordinal = 2
               AND pin.bundle_type = 'pos-floor-v1'))
     OR (journal.command_type = 'order.item-cancelled'
         AND (SELECT COUNT(*)
              FROM hybrid_edge_command_v2_bundle_pins AS pin
              WHERE pin.operation_id = journal.operation_id) = 2
         AND EXISTS (
             SELECT 1
             FROM hybrid_edge_command_v2_bundle_pins AS pin
             WHERE pin.operation_id = journal.operation_id
               AND pin.pin_ordinal = 0
               AND pin.bundle_type = 'pos-bootstrap-v1')
         AND EXISTS (
             SELECT 1
             FROM hybrid_edge_command_v2_bundle_pins AS pin
             WHERE pin.operation_id = journal.operation_id
               AND pin.pin_ordinal = 1
               AND pin.bundle_type = 'pos-floor-v2'))
     OR (journal.command_type = 'order.item-quantity-updated'
         AND (SELECT COUNT(*)
              FROM hybrid_edge_command_v2_bundle_pins AS pin
              WHERE pin.operation_id = journal.operation_id) = 2
         AND EXISTS (
             SELECT 1
             FROM hybrid_edge_command_v2_bundle_pins AS pin
             WHERE pin.operation_id = journal.operation_id
               AND pin.pin_ordinal = 0
               AND pin.bundle_type = 'pos-bootstrap-v1')
         AND EXISTS (
             SELECT 1
             FROM hybrid_edge_command_v2_bundle_pins AS pin
             WHERE pin.operation_id = journal.operation_id
               AND pin.pin_ordinal = 1
               AND pin.bundle_type = 'pos-floor-v2'))
     OR (journal.command_type = 'payment.manual-created'
         AND (SELECT COUNT(*)
              FROM hybrid_edge_command_v2_bundle_pins AS pin
              WHERE pin.operation_id = journal.operation_id) = 4
         AND EXISTS (
             SELECT 1
             FROM hybrid_edge_command_v2_bundle_pins AS pin
             WHERE pin.operation_id = journal.operation_id
               AND pin.pin_ordinal = 0
               AND pin.bundle_type = 'pos-bootstrap-v1')
         AND EXISTS (
             SELECT 1
             FROM hybrid_edge_command_v2_bundle_pins AS pin
             WHERE pin.operation_id = journal.operation_id
               AND pin.pin_ordinal = 1
               AND pin.bundle_type = 'pos-floor-v2')
         AND EXISTS (
             SELECT 1
             FROM hybrid_edge_command_v2_bundle_pins AS pin
             WHERE pin.operation_id = journal.operation_id
               AND pin.pin_ordinal = 2
               AND pin.bundle_type = 'pos-payment-policy-v1')
         AND EXISTS (
             SELECT 1
             FROM hybrid_edge_command_v2_bundle_pins AS pin
             WHERE pin.operation_id = journal.operation_id
               AND pin.pin_ordinal = 3
               AND pin.bundle_type = 'pos-payment-open-orders-v1')));
""";
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        // The scalar COUNT(*) is converted to long before being compared with zero.
        var mismatchedFenceCount = Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
        // Any nonzero count aborts. Inside ApplyAsync this rolls back the transaction; from the
        // validate path it rejects the database.
        if (mismatchedFenceCount != 0)
        {
            throw new InvalidDataException(
                "An existing Hybrid Edge V2 aggregate fence does not have exact command-descriptor pins.");
        }
    }

    /// <summary>
    /// Counts marker rows for MigrationId, optionally inside the caller's transaction. Every
    /// decision about whether the migration has run rests on this number.
    /// </summary>
    private static async Task<int> ReadMarkerCountAsync(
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
        var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // COUNT(*) comes back as a 64-bit value and is narrowed to int for the count comparisons.
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Reads the stored CREATE text of the two guard triggers from sqlite_master into a dictionary
    /// keyed by trigger name.
    /// </summary>
    private static async Task<Dictionary<string, string>> ReadStoredTriggersAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // Filters on type and on the two exact names, so other triggers on the same table never
        // reach the comparison.
        const string sql = """
SELECT name, sql
FROM sqlite_master
WHERE type = 'trigger'
  AND name IN (
      'trg_hybrid_edge_command_v2_fence_pins_insert',
      'trg_hybrid_edge_command_v2_fence_pins_update');
""";
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        // Ordinal keys match RequiredTriggers names exactly, with no case folding.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // TryAdd refuses a second row with the same name, and that case is reported instead of
            // one definition being silently kept.
            if (!result.TryAdd(reader.GetString(0), reader.GetString(1)))
            {
                throw new InvalidDataException(
                    "The Hybrid Edge V2 descriptor pin-fence schema contains duplicate triggers.");
            }
        }

        return result;
    }

    /// <summary>
    /// Lets stored and constant trigger text be compared despite differences in layout and trailing
    /// semicolons.
    /// </summary>
    private static string NormalizeSql(string value)
    {
        // Collapses each run of whitespace, newlines included, to one space, trims both ends, and
        // strips trailing semicolons; for example "END;\n" becomes "END; ", then "END;", then
        // "END".
        return Regex.Replace(value, @"\s+", " ")
            .Trim()
            .TrimEnd(';');
    }
}
