/*
 * Migrates the SQLite command journal so that an acknowledged receipt-print command stops
 * reserving its aggregate version slot, which lets a later command reuse that version. ApplyAsync
 * runs one batch that drops the slot index and guard triggers, moves each aggregate fence to the
 * highest-sequence row that still reserves, deletes fences left with no reserving row, recreates
 * the index and five triggers with the narrower rule, and inserts a marker row. It then passes the
 * same connection and transaction to the fence guard replacement step and finally to
 * ValidateAppliedAsync. ValidateAppliedAsync reads the marker through
 * ReadMigrationMarkerCountAsync before it checks the schema objects and fence data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Releases a committed receipt-print Command V2 version slot once the
/// print command is acknowledged.
/// </summary>
internal static class HybridEdgeReceiptPrintVersionSlotReleaseMigrationV1
{
    /// <summary>
    /// ApplyAsync inserts this value into schema_migrations, and ReadMigrationMarkerCountAsync
    /// counts rows that match it, so both read this one constant. ValidateAppliedAsync demands
    /// exactly one match. If schema_migrations accepts a repeated id, running ApplyAsync twice on
    /// one database therefore leaves two markers and fails validation. Changing the value makes
    /// markers written under the old id count as zero.
    /// </summary>
    internal const string MigrationId =
        "20260829_0119_receipt_print_version_slot_release_v1";

    /// <summary>
    /// Holds exactly the six objects that the ApplyAsync batch recreates and that
    /// ValidateAppliedAsync counts by literal name in sqlite_schema. That query does not read this
    /// set, so renaming an object means editing the set, the CREATE text and the validation list
    /// together. ApplyAsync also drops trg_hybrid_edge_command_v2_fence_pins_update, but the batch
    /// does not recreate that trigger, so it is absent here. Ordinal comparison makes lookups
    /// case-sensitive, which matches the exact spelling the CREATE statements store.
    /// </summary>
    internal static readonly IReadOnlySet<string> UpgradeBoundaryObjectNames =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "ux_hybrid_edge_command_v2_reserved_aggregate_version",
            "trg_hybrid_edge_command_v2_journal_validate_insert",
            "trg_hybrid_edge_command_v2_fences_validate_insert",
            "trg_hybrid_edge_command_v2_fences_validate_update",
            "trg_hybrid_edge_command_v2_fences_delete_guard",
            "trg_he_terminal_aggregate_fence_disposition_v1",
        };

    /// <summary>
    /// Single-entry ordinal set that holds only MigrationId and is not read inside this class.
    /// Because it refers to the constant rather than repeating the literal, changing MigrationId
    /// changes this set too.
    /// </summary>
    internal static readonly IReadOnlySet<string> UpgradeBoundaryMigrationIds =
        new HashSet<string>(StringComparer.Ordinal)
        {
            MigrationId,
        };

    /// <summary>
    /// Partial unique index over reserved commands only. Once a receipt print reaches 'acked' it
    /// leaves the index, so a later command may claim the same expected_aggregate_version; for
    /// example, an acked print at version 4 lets a new command at version 4 insert without a
    /// uniqueness conflict.
    /// </summary>
    internal const string ReservedAggregateVersionIndexSql =
        """
        CREATE UNIQUE INDEX ux_hybrid_edge_command_v2_reserved_aggregate_version
        ON hybrid_edge_command_v2_journal (
            business_id,
            aggregate_type,
            aggregate_id,
            expected_aggregate_version)
        WHERE transport_state NOT IN (
                'rejected',
                'dependency_rejected')
          AND NOT (
              command_type = 'receipt.print-requested'
              AND transport_state = 'acked');
        """;

    /// <summary>
    /// A command reserves a version slot unless it is rejected, dependency-rejected, or an
    /// acknowledged receipt print. This same "reserved" predicate is repeated in every trigger, the
    /// index and the validation; changing it in one place but not the others lets the index and the
    /// fences disagree about which row is the aggregate head.
    /// </summary>
    internal const string JournalValidateInsertTriggerSql =
        """
        CREATE TRIGGER trg_hybrid_edge_command_v2_journal_validate_insert
        BEFORE INSERT ON hybrid_edge_command_v2_journal
        BEGIN
            SELECT CASE
                WHEN (NEW.command_type IN (
                          'order.created',
                          'customer.created',
                          'low-stock.acknowledgement') AND
                      NEW.expected_aggregate_version <> 0) OR
                     (NEW.command_type IN (
                          'cash-shift.lifecycle',
                          'purchase-order.lifecycle') AND
                      (NEW.expected_aggregate_version < 0 OR
                       NEW.expected_aggregate_version >=
                           9223372036854775807)) OR
                     (NEW.command_type NOT IN (
                          'order.created',
                          'customer.created',
                          'low-stock.acknowledgement',
                          'cash-shift.lifecycle',
                          'purchase-order.lifecycle') AND
                      NEW.expected_aggregate_version <= 0)
                THEN RAISE(
                    ROLLBACK,
                    'hybrid edge V2 aggregate version is invalid')
            END;
            SELECT CASE
                WHEN NEW.transport_state <> 'pending' OR
                     NEW.cloud_receipt_id IS NOT NULL OR
                     NEW.server_watermark IS NOT NULL OR
                     NEW.acked_at_utc IS NOT NULL
                THEN RAISE(
                    ROLLBACK,
                    'hybrid edge V2 journal intake must start pending')
            END;
            SELECT CASE
                WHEN NEW.predecessor_operation_id IS NULL AND (
                     EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_journal AS existing
                         WHERE existing.business_id = NEW.business_id
                           AND existing.aggregate_type = NEW.aggregate_type
                           AND existing.aggregate_id = NEW.aggregate_id
                           AND existing.transport_state NOT IN (
                               'rejected',
                               'dependency_rejected')
                           AND NOT (
                               existing.command_type =
                                   'receipt.print-requested'
                               AND existing.transport_state = 'acked'))
                     OR EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_aggregate_fences AS fence
                         WHERE fence.business_id = NEW.business_id
                           AND fence.aggregate_type = NEW.aggregate_type
                           AND fence.aggregate_id = NEW.aggregate_id))
                THEN RAISE(
                    ROLLBACK,
                    'hybrid edge V2 aggregate predecessor is required')
            END;
            SELECT CASE
                WHEN NEW.predecessor_operation_id IS NOT NULL AND
                     NOT EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_journal AS predecessor
                         WHERE predecessor.operation_id =
                                   NEW.predecessor_operation_id
                           AND predecessor.business_id = NEW.business_id
                           AND predecessor.aggregate_type = NEW.aggregate_type
                           AND predecessor.aggregate_id = NEW.aggregate_id
                           AND predecessor.transport_state NOT IN (
                               'rejected',
                               'dependency_rejected')
                           AND NOT (
                               predecessor.command_type =
                                   'receipt.print-requested'
                               AND predecessor.transport_state = 'acked')
                           AND NEW.expected_aggregate_version =
                               predecessor.expected_aggregate_version + 1
                           AND predecessor.local_sequence = (
                               SELECT MAX(latest.local_sequence)
                               FROM hybrid_edge_command_v2_journal AS latest
                               WHERE latest.business_id = NEW.business_id
                                 AND latest.aggregate_type =
                                     NEW.aggregate_type
                                 AND latest.aggregate_id = NEW.aggregate_id
                                 AND latest.transport_state NOT IN (
                                     'rejected',
                                     'dependency_rejected')
                                 AND NOT (
                                     latest.command_type =
                                         'receipt.print-requested'
                                     AND latest.transport_state = 'acked'))
                           AND EXISTS (
                               SELECT 1
                               FROM hybrid_edge_command_v2_aggregate_fences
                                   AS fence
                               WHERE fence.business_id = NEW.business_id
                                 AND fence.aggregate_type =
                                     NEW.aggregate_type
                                 AND fence.aggregate_id = NEW.aggregate_id
                                 AND fence.latest_operation_id =
                                     predecessor.operation_id
                                 AND fence.latest_local_sequence =
                                     predecessor.local_sequence
                                 AND fence.latest_expected_aggregate_version =
                                     predecessor.expected_aggregate_version))
                THEN RAISE(
                    ROLLBACK,
                    'hybrid edge V2 aggregate predecessor is invalid')
            END;
        END;
        """;

    /// <summary>
    /// A new fence must point at a reserved journal row that matches on every key and version, and
    /// no later reserved row may exist for the aggregate. The head, when it has a predecessor, must
    /// also carry an 'aggregate_fifo' dependency on it; a fence for a first command with no
    /// predecessor skips that check.
    /// </summary>
    internal const string AggregateFenceInsertTriggerSql =
        """
        CREATE TRIGGER trg_hybrid_edge_command_v2_fences_validate_insert
        BEFORE INSERT ON hybrid_edge_command_v2_aggregate_fences
        WHEN NOT EXISTS (
                 SELECT 1
                 FROM hybrid_edge_command_v2_journal AS journal
                 WHERE journal.operation_id = NEW.latest_operation_id
                   AND journal.local_sequence = NEW.latest_local_sequence
                   AND journal.business_id = NEW.business_id
                   AND journal.aggregate_type = NEW.aggregate_type
                   AND journal.aggregate_id = NEW.aggregate_id
                   AND journal.expected_aggregate_version =
                       NEW.latest_expected_aggregate_version
                   AND journal.transport_state NOT IN (
                       'rejected',
                       'dependency_rejected')
                   AND NOT (
                       journal.command_type = 'receipt.print-requested'
                       AND journal.transport_state = 'acked'))
          OR EXISTS (
                 SELECT 1
                 FROM hybrid_edge_command_v2_journal AS later
                 WHERE later.business_id = NEW.business_id
                   AND later.aggregate_type = NEW.aggregate_type
                   AND later.aggregate_id = NEW.aggregate_id
                   AND later.local_sequence > NEW.latest_local_sequence
                   AND later.transport_state NOT IN (
                       'rejected',
                       'dependency_rejected')
                   AND NOT (
                       later.command_type = 'receipt.print-requested'
                       AND later.transport_state = 'acked'))
          OR EXISTS (
                 SELECT 1
                 FROM hybrid_edge_command_v2_journal AS journal
                 WHERE journal.operation_id = NEW.latest_operation_id
                   AND journal.predecessor_operation_id IS NOT NULL
                   AND NOT EXISTS (
                       SELECT 1
                       FROM hybrid_edge_command_v2_dependencies AS dependency
                       WHERE dependency.operation_id = journal.operation_id
                         AND dependency.prerequisite_operation_id =
                             journal.predecessor_operation_id
                         AND dependency.dependency_kind = 'aggregate_fifo'))
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge V2 aggregate fence does not match its command');
        END;
        """;

    /// <summary>
    /// A fence may move only two ways. Forward: the sequence grows, the version goes up by exactly
    /// one, and the new head names the old head as predecessor with an 'aggregate_fifo' dependency.
    /// Backward: the old head has stopped reserving, and the new head is the highest-sequence
    /// reserved row left. Keys never change; IS is used so a NULL key compares equal to itself.
    /// </summary>
    internal const string AggregateFenceUpdateTriggerSql =
        """
        CREATE TRIGGER trg_hybrid_edge_command_v2_fences_validate_update
        BEFORE UPDATE ON hybrid_edge_command_v2_aggregate_fences
        WHEN NOT (
            NEW.business_id IS OLD.business_id
            AND NEW.aggregate_type IS OLD.aggregate_type
            AND NEW.aggregate_id IS OLD.aggregate_id
            AND (
                (
                    NEW.latest_local_sequence > OLD.latest_local_sequence
                    AND NEW.latest_expected_aggregate_version =
                        OLD.latest_expected_aggregate_version + 1
                    AND EXISTS (
                        SELECT 1
                        FROM hybrid_edge_command_v2_journal AS journal
                        WHERE journal.operation_id = NEW.latest_operation_id
                          AND journal.local_sequence = NEW.latest_local_sequence
                          AND journal.business_id = NEW.business_id
                          AND journal.aggregate_type = NEW.aggregate_type
                          AND journal.aggregate_id = NEW.aggregate_id
                          AND journal.expected_aggregate_version =
                              NEW.latest_expected_aggregate_version
                          AND journal.predecessor_operation_id =
                              OLD.latest_operation_id
                          AND journal.transport_state NOT IN (
                              'rejected',
                              'dependency_rejected')
                          AND NOT (
                              journal.command_type =
                                  'receipt.print-requested'
                              AND journal.transport_state = 'acked'))
                    AND EXISTS (
                        SELECT 1
                        FROM hybrid_edge_command_v2_dependencies AS dependency
                        WHERE dependency.operation_id =
                                NEW.latest_operation_id
                          AND dependency.prerequisite_operation_id =
                                OLD.latest_operation_id
                          AND dependency.dependency_kind = 'aggregate_fifo')
                )
                OR
                (
                    NEW.latest_local_sequence < OLD.latest_local_sequence
                    AND EXISTS (
                        SELECT 1
                        FROM hybrid_edge_command_v2_journal AS old_head
                        WHERE old_head.operation_id = OLD.latest_operation_id
                          AND old_head.local_sequence = OLD.latest_local_sequence
                          AND old_head.business_id = OLD.business_id
                          AND old_head.aggregate_type = OLD.aggregate_type
                          AND old_head.aggregate_id = OLD.aggregate_id
                          AND (
                              old_head.transport_state IN (
                                  'rejected',
                                  'dependency_rejected')
                              OR (
                                  old_head.command_type =
                                      'receipt.print-requested'
                                  AND old_head.transport_state = 'acked')))
                    AND EXISTS (
                        SELECT 1
                        FROM hybrid_edge_command_v2_journal AS journal
                        WHERE journal.operation_id = NEW.latest_operation_id
                          AND journal.local_sequence = NEW.latest_local_sequence
                          AND journal.business_id = NEW.business_id
                          AND journal.aggregate_type = NEW.aggregate_type
                          AND journal.aggregate_id = NEW.aggregate_id
                          AND journal.expected_aggregate_version =
                              NEW.latest_expected_aggregate_version
                          AND journal.transport_state NOT IN (
                              'rejected',
                              'dependency_rejected')
                          AND NOT (
                              journal.command_type =
                                  'receipt.print-requested'
                              AND journal.transport_state = 'acked')
                          AND journal.local_sequence = (
                              SELECT MAX(latest.local_sequence)
                              FROM hybrid_edge_command_v2_journal AS latest
                              WHERE latest.business_id = NEW.business_id
                                AND latest.aggregate_type = NEW.aggregate_type
                                AND latest.aggregate_id = NEW.aggregate_id
                                AND latest.transport_state NOT IN (
                                    'rejected',
                                    'dependency_rejected')
                                AND NOT (
                                    latest.command_type =
                                        'receipt.print-requested'
                                    AND latest.transport_state = 'acked')))
                )
            )
        )
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge V2 aggregate fence transition is invalid');
        END;
        """;

    /// <summary>
    /// A fence row may be deleted only when its head has stopped reserving and the aggregate has no
    /// reserved command left. Any other delete rolls back, so fences vanish only through the
    /// disposition trigger or an equivalent controlled path.
    /// </summary>
    internal const string AggregateFenceDeleteGuardTriggerSql =
        """
        CREATE TRIGGER trg_hybrid_edge_command_v2_fences_delete_guard
        BEFORE DELETE ON hybrid_edge_command_v2_aggregate_fences
        WHEN NOT (
            EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_journal AS old_head
                WHERE old_head.operation_id = OLD.latest_operation_id
                  AND old_head.local_sequence = OLD.latest_local_sequence
                  AND old_head.business_id = OLD.business_id
                  AND old_head.aggregate_type = OLD.aggregate_type
                  AND old_head.aggregate_id = OLD.aggregate_id
                  AND (
                      old_head.transport_state IN (
                          'rejected',
                          'dependency_rejected')
                      OR (
                          old_head.command_type = 'receipt.print-requested'
                          AND old_head.transport_state = 'acked')))
            AND NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_journal AS reserved
                WHERE reserved.business_id = OLD.business_id
                  AND reserved.aggregate_type = OLD.aggregate_type
                  AND reserved.aggregate_id = OLD.aggregate_id
                  AND reserved.transport_state NOT IN (
                      'rejected',
                      'dependency_rejected')
                  AND NOT (
                      reserved.command_type = 'receipt.print-requested'
                      AND reserved.transport_state = 'acked'))
        )
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge V2 aggregate fence requires controlled disposition');
        END;
        """;

    /// <summary>
    /// Fires only when the row that is the current fence head stops reserving, either by rejection
    /// or by an acknowledged print. Rows that were already non-reserving, and rows that are not the
    /// head, leave the fence alone.
    /// </summary>
    internal const string TerminalFenceDispositionTriggerSql =
        """
        CREATE TRIGGER trg_he_terminal_aggregate_fence_disposition_v1
        AFTER UPDATE OF transport_state
        ON hybrid_edge_command_v2_journal
        WHEN OLD.transport_state NOT IN (
                 'rejected',
                 'dependency_rejected')
          AND NOT (
              OLD.command_type = 'receipt.print-requested'
              AND OLD.transport_state = 'acked')
          AND (
              NEW.transport_state IN (
                  'rejected',
                  'dependency_rejected')
              OR (
                  NEW.command_type = 'receipt.print-requested'
                  AND NEW.transport_state = 'acked'))
          AND EXISTS (
              SELECT 1
              FROM hybrid_edge_command_v2_aggregate_fences AS fence
              WHERE fence.business_id = NEW.business_id
                AND fence.aggregate_type = NEW.aggregate_type
                AND fence.aggregate_id = NEW.aggregate_id
                AND fence.latest_operation_id = NEW.operation_id
                AND fence.latest_local_sequence = NEW.local_sequence)
        BEGIN
            UPDATE hybrid_edge_command_v2_aggregate_fences
            SET latest_operation_id = (
                    SELECT reserved.operation_id
                    FROM hybrid_edge_command_v2_journal AS reserved
                    WHERE reserved.business_id = NEW.business_id
                      AND reserved.aggregate_type = NEW.aggregate_type
                      AND reserved.aggregate_id = NEW.aggregate_id
                      AND reserved.transport_state NOT IN (
                          'rejected',
                          'dependency_rejected')
                      AND NOT (
                          reserved.command_type = 'receipt.print-requested'
                          AND reserved.transport_state = 'acked')
                    ORDER BY reserved.local_sequence DESC
                    LIMIT 1),
                latest_local_sequence = (
                    SELECT reserved.local_sequence
                    FROM hybrid_edge_command_v2_journal AS reserved
                    WHERE reserved.business_id = NEW.business_id
                      AND reserved.aggregate_type = NEW.aggregate_type
                      AND reserved.aggregate_id = NEW.aggregate_id
                      AND reserved.transport_state NOT IN (
                          'rejected',
                          'dependency_rejected')
                      AND NOT (
                          reserved.command_type = 'receipt.print-requested'
                          AND reserved.transport_state = 'acked')
                    ORDER BY reserved.local_sequence DESC
                    LIMIT 1),
                latest_expected_aggregate_version = (
                    SELECT reserved.expected_aggregate_version
                    FROM hybrid_edge_command_v2_journal AS reserved
                    WHERE reserved.business_id = NEW.business_id
                      AND reserved.aggregate_type = NEW.aggregate_type
                      AND reserved.aggregate_id = NEW.aggregate_id
                      AND reserved.transport_state NOT IN (
                          'rejected',
                          'dependency_rejected')
                      AND NOT (
                          reserved.command_type = 'receipt.print-requested'
                          AND reserved.transport_state = 'acked')
                    ORDER BY reserved.local_sequence DESC
                    LIMIT 1),
                updated_at_utc = NEW.updated_at_utc
            WHERE business_id = NEW.business_id
              AND aggregate_type = NEW.aggregate_type
              AND aggregate_id = NEW.aggregate_id
              AND latest_operation_id = NEW.operation_id
              AND latest_local_sequence = NEW.local_sequence
              AND EXISTS (
                  SELECT 1
                  FROM hybrid_edge_command_v2_journal AS reserved
                  WHERE reserved.business_id = NEW.business_id
                    AND reserved.aggregate_type = NEW.aggregate_type
                    AND reserved.aggregate_id = NEW.aggregate_id
                    AND reserved.transport_state NOT IN (
                        'rejected',
                        'dependency_rejected')
                    AND NOT (
                        reserved.command_type = 'receipt.print-requested'
                        AND reserved.transport_state = 'acked'));

            DELETE FROM hybrid_edge_command_v2_aggregate_fences
            WHERE business_id = NEW.business_id
              AND aggregate_type = NEW.aggregate_type
              AND aggregate_id = NEW.aggregate_id
              AND latest_operation_id = NEW.operation_id
              AND latest_local_sequence = NEW.local_sequence
              AND NOT EXISTS (
                  SELECT 1
                  FROM hybrid_edge_command_v2_journal AS reserved
                  WHERE reserved.business_id = NEW.business_id
                    AND reserved.aggregate_type = NEW.aggregate_type
                    AND reserved.aggregate_id = NEW.aggregate_id
                    AND reserved.transport_state NOT IN (
                        'rejected',
                        'dependency_rejected')
                    AND NOT (
                        reserved.command_type = 'receipt.print-requested'
                        AND reserved.transport_state = 'acked'));
        END;
        """;

    /// <summary>
    /// Runs inside the caller's transaction; every statement here depends on it so a failure part
    /// way leaves neither dropped triggers nor half-realigned fences. The order is fixed: guards
    /// are dropped before fences are rewritten, because the old update and delete guards would
    /// reject the realignment, and they are recreated only after fences already satisfy the new
    /// rules.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Both null checks throw ArgumentNullException before any command is created, so a bad
        // argument leaves the schema unchanged. The cancellation token is not checked here; it is
        // only passed to the awaited calls below.
        ArgumentNullException.ThrowIfNull(connection);
        // A transaction is required because every command in this method is enlisted in it. That
        // lets the drops, fence rewrite and marker insert be rolled back together with the later
        // guard replacement and validation.
        ArgumentNullException.ThrowIfNull(transaction);
        // Every interpolation hole is filled with a const string, so the whole batch is still a
        // compile-time constant; a literal brace added to the SQL would be read as a hole. The
        // disposition trigger is dropped first, then the guards, the journal insert trigger and
        // the index, so none of them fire during the rewrite. The three subqueries in the fence
        // UPDATE share one filter and ORDER BY local_sequence DESC LIMIT 1, so operation id,
        // sequence and version come from the same head row. The WHERE EXISTS keeps them from
        // writing NULLs into a fence whose aggregate has no reserving row; the DELETE removes such
        // fences instead.
        const string Sql =
            $"""
            DROP TRIGGER IF EXISTS
                trg_he_terminal_aggregate_fence_disposition_v1;
            DROP TRIGGER IF EXISTS
                trg_hybrid_edge_command_v2_fences_delete_guard;
            DROP TRIGGER IF EXISTS
                trg_hybrid_edge_command_v2_fences_validate_update;
            DROP TRIGGER IF EXISTS
                trg_hybrid_edge_command_v2_fences_validate_insert;
            DROP TRIGGER IF EXISTS
                trg_hybrid_edge_command_v2_journal_validate_insert;
            DROP TRIGGER IF EXISTS
                trg_hybrid_edge_command_v2_fence_pins_update;
            DROP INDEX IF EXISTS
                ux_hybrid_edge_command_v2_reserved_aggregate_version;

            UPDATE hybrid_edge_command_v2_aggregate_fences
            SET latest_operation_id = (
                    SELECT reserved.operation_id
                    FROM hybrid_edge_command_v2_journal AS reserved
                    WHERE reserved.business_id =
                              hybrid_edge_command_v2_aggregate_fences.business_id
                      AND reserved.aggregate_type =
                              hybrid_edge_command_v2_aggregate_fences.aggregate_type
                      AND reserved.aggregate_id =
                              hybrid_edge_command_v2_aggregate_fences.aggregate_id
                      AND reserved.transport_state NOT IN (
                          'rejected',
                          'dependency_rejected')
                      AND NOT (
                          reserved.command_type = 'receipt.print-requested'
                          AND reserved.transport_state = 'acked')
                    ORDER BY reserved.local_sequence DESC
                    LIMIT 1),
                latest_local_sequence = (
                    SELECT reserved.local_sequence
                    FROM hybrid_edge_command_v2_journal AS reserved
                    WHERE reserved.business_id =
                              hybrid_edge_command_v2_aggregate_fences.business_id
                      AND reserved.aggregate_type =
                              hybrid_edge_command_v2_aggregate_fences.aggregate_type
                      AND reserved.aggregate_id =
                              hybrid_edge_command_v2_aggregate_fences.aggregate_id
                      AND reserved.transport_state NOT IN (
                          'rejected',
                          'dependency_rejected')
                      AND NOT (
                          reserved.command_type = 'receipt.print-requested'
                          AND reserved.transport_state = 'acked')
                    ORDER BY reserved.local_sequence DESC
                    LIMIT 1),
                latest_expected_aggregate_version = (
                    SELECT reserved.expected_aggregate_version
                    FROM hybrid_edge_command_v2_journal AS reserved
                    WHERE reserved.business_id =
                              hybrid_edge_command_v2_aggregate_fences.business_id
                      AND reserved.aggregate_type =
                              hybrid_edge_command_v2_aggregate_fences.aggregate_type
                      AND reserved.aggregate_id =
                              hybrid_edge_command_v2_aggregate_fences.aggregate_id
                      AND reserved.transport_state NOT IN (
                          'rejected',
                          'dependency_rejected')
                      AND NOT (
                          reserved.command_type = 'receipt.print-requested'
                          AND reserved.transport_state = 'acked')
                    ORDER BY reserved.local_sequence DESC
                    LIMIT 1)
            WHERE EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_journal AS reserved
                WHERE reserved.business_id =
                          hybrid_edge_command_v2_aggregate_fences.business_id
                  AND reserved.aggregate_type =
                          hybrid_edge_command_v2_aggregate_fences.aggregate_type
                  AND reserved.aggregate_id =
                          hybrid_edge_command_v2_aggregate_fences.aggregate_id
                  AND reserved.transport_state NOT IN (
                      'rejected',
                      'dependency_rejected')
                  AND NOT (
                      reserved.command_type = 'receipt.print-requested'
                      AND reserved.transport_state = 'acked'));

            DELETE FROM hybrid_edge_command_v2_aggregate_fences
            WHERE NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_journal AS reserved
                WHERE reserved.business_id =
                          hybrid_edge_command_v2_aggregate_fences.business_id
                  AND reserved.aggregate_type =
                          hybrid_edge_command_v2_aggregate_fences.aggregate_type
                  AND reserved.aggregate_id =
                          hybrid_edge_command_v2_aggregate_fences.aggregate_id
                  AND reserved.transport_state NOT IN (
                      'rejected',
                      'dependency_rejected')
                  AND NOT (
                      reserved.command_type = 'receipt.print-requested'
                      AND reserved.transport_state = 'acked'));

            {ReservedAggregateVersionIndexSql}
            {JournalValidateInsertTriggerSql}
            {AggregateFenceInsertTriggerSql}
            {AggregateFenceUpdateTriggerSql}
            {AggregateFenceDeleteGuardTriggerSql}
            {TerminalFenceDispositionTriggerSql}

            INSERT INTO schema_migrations (id, applied_at_utc)
            VALUES ($migrationId, $appliedAtUtc);
            """;

        // The command is disposed only when the method returns, so it stays alive, though unused,
        // across the guard replacement and validation calls, which work through their own commands
        // on the same connection.
        await using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite requires the command to be enlisted in the connection's pending
        // transaction.
        command.Transaction = transaction;
        // Worked example: an aggregate with a pending command at local_sequence 10, version 3, and
        // an acked receipt print at sequence 11, version 4, has its fence moved from 11/4 to 10/3.
        // If the row at sequence 10 were also an acked print, the fence row would be deleted. The
        // realignment leaves updated_at_utc unchanged, whereas the recreated disposition trigger
        // sets it whenever it moves a fence.
        command.CommandText = Sql;
        // Statements run in order, and a failing one throws before the marker insert. For example,
        // CREATE UNIQUE INDEX fails if two reserving rows of one aggregate already share an
        // expected_aggregate_version. The drops and fence changes made before that point stay
        // pending in the transaction until the caller rolls back. Microsoft.Data.Sqlite binds
        // named parameters per statement, so only the final INSERT uses $migrationId and
        // $appliedAtUtc, even though they are added to the whole batch.
        command.Parameters.AddWithValue("$migrationId", MigrationId);
        // The timestamp is read once, before execution, and stored as round-trip text. Because
        // UtcNow has a zero offset, the "O" format gives the date, the time with seven
        // fractional-second digits and a +00:00 suffix. The result does not depend on the
        // machine's time zone or culture.
        command.Parameters.AddWithValue(
            "$appliedAtUtc",
            DateTimeOffset.UtcNow.ToString("O"));
        // A single ExecuteNonQuery runs every statement in the batch in order.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Fence guard replacement runs after this batch, so it sees the realigned fences and the
        // new triggers.
        await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .ReplaceFenceGuardsAsync(
                connection,
                transaction,
                HybridEdgeReceiptPrintContractV2FenceMigrationV1
                    .CurrentFenceDescriptors,
                cancellationToken,
                allowLocalCurrentSource: false)
            .ConfigureAwait(false);
        // Validation runs inside the same transaction, so a failure throws before commit and the
        // caller's rollback discards the whole upgrade.
        await ValidateAppliedAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Can run on its own as well as at the end of ApplyAsync. Unlike ApplyAsync, it does not
    /// null-check its arguments. It uses the caller's transaction, so it sees uncommitted changes
    /// made by the same upgrade. It makes two round trips, marker first and invariants second,
    /// writes nothing, and returns only when both pass. Each failure throws InvalidDataException
    /// with its own message, so the message shows which stage failed.
    /// </summary>
    internal static async Task ValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Reads through the same transaction, so the marker that the batch inserted moments
        // earlier is visible before commit.
        var migrationCount = await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        // Exactly one marker is required; zero means the insert never landed, and more than one is
        // also rejected.
        if (migrationCount != 1)
        {
            // Thrown before the schema query runs, so a zero or repeated marker count is reported
            // even when the objects and fences would otherwise pass.
            throw new InvalidDataException(
                "The receipt-print version-slot release marker is invalid.");
        }

        await using var command = connection.CreateCommand();
        // Enlistment is needed for the same reason as in ApplyAsync: the recreated objects and
        // rewritten fences exist only inside the pending transaction, and the query has to read
        // them.
        command.Transaction = transaction;
        // One boolean holds four checks. All six boundary objects must exist. No two reserved rows
        // may share an aggregate version. Every fence must point at a matching reserved head with
        // no later reserved row. Every aggregate with a reserved row must have a fence.
        const string Sql =
            """
            SELECT
                (SELECT COUNT(*)
                 FROM sqlite_schema
                 WHERE name IN (
                     'ux_hybrid_edge_command_v2_reserved_aggregate_version',
                     'trg_hybrid_edge_command_v2_journal_validate_insert',
                     'trg_hybrid_edge_command_v2_fences_validate_insert',
                     'trg_hybrid_edge_command_v2_fences_validate_update',
                     'trg_hybrid_edge_command_v2_fences_delete_guard',
                     'trg_he_terminal_aggregate_fence_disposition_v1')) = 6
            AND NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_journal AS journal
                WHERE journal.transport_state NOT IN (
                        'rejected',
                        'dependency_rejected')
                  AND NOT (
                      journal.command_type = 'receipt.print-requested'
                      AND journal.transport_state = 'acked')
                GROUP BY
                    journal.business_id,
                    journal.aggregate_type,
                    journal.aggregate_id,
                    journal.expected_aggregate_version
                HAVING COUNT(*) > 1)
            AND NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_aggregate_fences AS fence
                LEFT JOIN hybrid_edge_command_v2_journal AS head
                  ON head.operation_id = fence.latest_operation_id
                 AND head.local_sequence = fence.latest_local_sequence
                WHERE head.operation_id IS NULL
                   OR head.business_id <> fence.business_id
                   OR head.aggregate_type <> fence.aggregate_type
                   OR head.aggregate_id <> fence.aggregate_id
                   OR head.expected_aggregate_version <>
                        fence.latest_expected_aggregate_version
                   OR head.transport_state IN (
                        'rejected',
                        'dependency_rejected')
                   OR (
                        head.command_type = 'receipt.print-requested'
                        AND head.transport_state = 'acked')
                   OR EXISTS (
                        SELECT 1
                        FROM hybrid_edge_command_v2_journal AS later
                        WHERE later.business_id = fence.business_id
                          AND later.aggregate_type = fence.aggregate_type
                          AND later.aggregate_id = fence.aggregate_id
                          AND later.local_sequence > fence.latest_local_sequence
                          AND later.transport_state NOT IN (
                              'rejected',
                              'dependency_rejected')
                          AND NOT (
                              later.command_type = 'receipt.print-requested'
                              AND later.transport_state = 'acked')))
            AND NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_journal AS reserved
                WHERE reserved.transport_state NOT IN (
                        'rejected',
                        'dependency_rejected')
                  AND NOT (
                      reserved.command_type = 'receipt.print-requested'
                      AND reserved.transport_state = 'acked')
                  AND NOT EXISTS (
                      SELECT 1
                      FROM hybrid_edge_command_v2_aggregate_fences AS fence
                      WHERE fence.business_id = reserved.business_id
                        AND fence.aggregate_type = reserved.aggregate_type
                        AND fence.aggregate_id = reserved.aggregate_id));
            """;
        // The outer SELECT has no FROM clause, so it always returns exactly one row holding 0 or
        // 1. Each NOT EXISTS is true on empty tables, so a database with no journal rows and no
        // fences passes once the six objects exist. Fence check example: a fence at local_sequence
        // 10 fails if the same aggregate has a reserving row at sequence 12. It also fails if no
        // journal row matches its operation id and sequence, because the LEFT JOIN then leaves
        // head.operation_id NULL. An aggregate with a pending row but no fence fails the last
        // clause.
        command.CommandText = Sql;
        // SQLite returns the boolean result as an integer 0 or 1, and Convert.ToBoolean maps 0 to
        // false.
        var isValid = Convert.ToBoolean(
            await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false));
        // Only the combined result reaches this point. The query does not report which of its
        // checks failed, so finding the cause means running its parts separately against the same
        // transaction.
        if (!isValid)
        {
            // Uses the same exception type as the marker failure, so a caller can tell the two
            // apart only by the message text.
            throw new InvalidDataException(
                "The receipt-print version-slot release schema is invalid.");
        }
    }

    /// <summary>
    /// Shared by ApplyAsync validation and any caller that needs to know whether this migration has
    /// been recorded. A count is used rather than existence, so duplicate markers can be seen.
    /// </summary>
    internal static async Task<long> ReadMigrationMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // The command is local and is disposed asynchronously on return, so repeated calls, such
        // as from validation, leave no open command behind.
        await using var command = connection.CreateCommand();
        // Enlisting makes the count include a marker inserted earlier in the same pending
        // transaction. The transaction argument is passed through without a null check.
        command.Transaction = transaction;
        // Counts instead of testing for existence. For example, two rows with this id return 2,
        // which ValidateAppliedAsync rejects just as it rejects 0.
        command.CommandText =
            "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        // The id is bound as a parameter rather than spliced into the SQL text. Its value is the
        // same constant that ApplyAsync inserts, so the count and the insert always refer to one
        // id.
        command.Parameters.AddWithValue("$id", MigrationId);
        // The token is passed to the query, so cancellation while the count runs surfaces as an
        // exception from this call instead of a count. COUNT(*) comes back boxed as a 64-bit
        // integer, which Convert.ToInt64 unboxes unchanged.
        var value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        // COUNT(*) is always returned as a non-null 64-bit integer, so the conversion cannot meet
        // a DBNull value.
        return Convert.ToInt64(value);
    }
}
