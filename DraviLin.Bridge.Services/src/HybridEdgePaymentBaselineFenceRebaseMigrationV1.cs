/*
 * Rebases the three SQLite triggers that guard the hybrid edge V2 command journal, its dependency
 * rows and its per-aggregate fence rows. Checks that required a version of exactly predecessor + 1
 * now accept any version at least that high. ApplyCurrentSchemaAsync runs inside the caller's
 * transaction and first reads this migration's marker row. When the marker is absent, it checks
 * that the predecessor trigger text is in place, drops and recreates the triggers, writes the
 * marker and then verifies the result. The new trigger text is built once, while the static fields
 * initialize, by exact single-anchor substitutions on the predecessor text. Every check compares
 * normalized text from sqlite_schema against these strings and picks accepted alternatives from
 * the presence of other migration markers.
 */
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePaymentBaselineFenceRebaseMigrationV1
{
    /// <summary>
    /// Id of the marker row this migration writes to schema_migrations; ApplyCurrentSchemaAsync
    /// treats a count of 0 as not applied, 1 as applied and any other count as an error.
    /// </summary>
    internal const string MigrationId =
        "20260901_0120_payment_baseline_fence_rebase_v1";

    /// <summary>
    /// The three trigger names are used by the DROP statements, the sqlite_schema lookups and
    /// UpgradeBoundaryObjectNames, so they must stay identical to the names written inside the
    /// CREATE TRIGGER text below.
    /// </summary>
    internal const string JournalValidateInsertTriggerName =
        "trg_hybrid_edge_command_v2_journal_validate_insert";

    internal const string DependenciesValidateTriggerName =
        "trg_hybrid_edge_command_v2_dependencies_validate";

    internal const string AggregateFenceUpdateTriggerName =
        "trg_hybrid_edge_command_v2_fences_validate_update";

    /// <summary>
    /// Predecessor journal text, compared after normalization against the stored trigger, so any
    /// edit here breaks ValidatePredecessorSchemaAsync on existing databases. Its four guards run
    /// in order. The first is a version range per command type: the three creation-style types must
    /// be 0, the two lifecycle types 0 up to below the largest 64-bit integer, and all others
    /// positive. Next, intake must be pending with no receipt, watermark or ack. Then a predecessor
    /// is required once the aggregate has a live row or a fence. Finally, a named predecessor must
    /// be the live head matching the fence, exactly one version lower.
    /// </summary>
    private const string PredecessorJournalValidateInsertTriggerSql =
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
    /// Predecessor dependency text. Both operations must already be journaled for the same
    /// business, with the prerequisite at a lower local_sequence. An aggregate_fifo edge must also
    /// follow the dependent's predecessor link on the same aggregate, with a version exactly one
    /// higher. RAISE(ROLLBACK) aborts the whole enclosing transaction, not just the insert.
    /// </summary>
    private const string PredecessorDependenciesValidateTriggerSql =
        """
        CREATE TRIGGER trg_hybrid_edge_command_v2_dependencies_validate
        BEFORE INSERT ON hybrid_edge_command_v2_dependencies
        BEGIN
            SELECT CASE
                WHEN NOT EXISTS (
                    SELECT 1
                    FROM hybrid_edge_command_v2_journal AS dependent
                    INNER JOIN hybrid_edge_command_v2_journal AS prerequisite
                        ON prerequisite.operation_id =
                            NEW.prerequisite_operation_id
                    WHERE dependent.operation_id = NEW.operation_id
                      AND dependent.business_id = prerequisite.business_id
                      AND prerequisite.local_sequence <
                          dependent.local_sequence)
                THEN RAISE(
                    ROLLBACK,
                    'hybrid edge V2 dependency scope or order is invalid')
            END;
            SELECT CASE
                WHEN NEW.dependency_kind = 'aggregate_fifo' AND
                     NOT EXISTS (
                         SELECT 1
                         FROM hybrid_edge_command_v2_journal AS dependent
                         INNER JOIN hybrid_edge_command_v2_journal AS prerequisite
                             ON prerequisite.operation_id =
                                 NEW.prerequisite_operation_id
                         WHERE dependent.operation_id = NEW.operation_id
                           AND dependent.predecessor_operation_id =
                               prerequisite.operation_id
                           AND dependent.aggregate_type =
                               prerequisite.aggregate_type
                           AND dependent.aggregate_id =
                               prerequisite.aggregate_id
                           AND dependent.expected_aggregate_version =
                               prerequisite.expected_aggregate_version + 1)
                THEN RAISE(
                    ROLLBACK,
                    'hybrid edge V2 aggregate dependency is invalid')
            END;
        END;
        """;

    /// <summary>
    /// Predecessor fence text. WHEN NOT(...) lets an update through only when the key columns are
    /// unchanged (IS also matches NULLs) and the head either advances or rewinds. Anything else,
    /// including an unchanged local_sequence, raises. Advancing needs a higher local_sequence, a
    /// version of exactly old + 1, a live journal row for the new head whose predecessor is the old
    /// head, and an aggregate_fifo dependency between them. Rewinding needs a lower local_sequence,
    /// an old head that is rejected, dependency_rejected or an acked receipt.print-requested row,
    /// and a new head that is the live row with the highest local_sequence.
    /// </summary>
    private const string PredecessorAggregateFenceUpdateTriggerSql =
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
    /// Swaps the single predecessor-version equality in the journal text for &gt;=. A new row whose
    /// predecessor is at version 4 may then carry 5 or any higher version instead of exactly 5.
    /// ReplaceExactly throws while the static fields initialize if that anchor occurs zero times or
    /// more than once.
    /// </summary>
    internal static readonly string PrePurchaseDocumentJournalValidateInsertTriggerSql =
        ReplaceExactly(
            PredecessorJournalValidateInsertTriggerSql,
            "NEW.expected_aggregate_version =",
            "NEW.expected_aggregate_version >=");

    /// <summary>
    /// The rebased journal text after HybridEdgePurchaseDocumentVersionSchema.Expand;
    /// ApplyCurrentSchemaAsync creates this form and ValidateAppliedAsync requires it. Static field
    /// initializers run in textual order, so this field must stay below the one it reads.
    /// </summary>
    internal static readonly string JournalValidateInsertTriggerSql =
        HybridEdgePurchaseDocumentVersionSchema.Expand(
            PrePurchaseDocumentJournalValidateInsertTriggerSql);

    /// <summary>
    /// The current journal text with only its first guard block replaced by an older version-range
    /// rule. Under that rule order.created must be 0, cash-shift.lifecycle need only be
    /// non-negative with no upper bound, and every other type must be positive.
    /// ValidateLegacyAppliedBeforeAggregateVersionZeroUpgradeAsync expects exactly this form.
    /// </summary>
    internal static readonly string LegacyJournalValidateInsertTriggerBeforeAggregateVersionZeroSql =
        ReplaceFirstValidationGuard(
            JournalValidateInsertTriggerSql,
            """
            SELECT CASE
                WHEN (NEW.command_type = 'order.created' AND
                      NEW.expected_aggregate_version <> 0) OR
                     (NEW.command_type = 'cash-shift.lifecycle' AND
                      NEW.expected_aggregate_version < 0) OR
                     (NEW.command_type NOT IN (
                          'order.created',
                          'cash-shift.lifecycle') AND
                      NEW.expected_aggregate_version <= 0)
                THEN RAISE(
                    ROLLBACK,
                    'hybrid edge V2 aggregate version is invalid')
            END;
            """);

    /// <summary>
    /// Rebased dependency text: an aggregate_fifo edge now needs the dependent's version to be at
    /// least one above the prerequisite's, not exactly one above. For example, prerequisite version
    /// 4 allows 5, 6 or higher.
    /// </summary>
    internal static readonly string DependenciesValidateTriggerSql =
        ReplaceExactly(
            PredecessorDependenciesValidateTriggerSql,
            "dependent.expected_aggregate_version =",
            "dependent.expected_aggregate_version >=");

    /// <summary>
    /// Turns the legacy-guard form back to the predecessor-style equality, so
    /// ValidatePredecessorSchemaAsync can accept it as an alternative. The legacy guard contains no
    /// &gt;= comparison, so after the guard swap this anchor must occur exactly once or
    /// ReplaceExactly throws. It reads the field above, so the textual order matters here as well.
    /// </summary>
    private static readonly string LegacyPredecessorJournalValidateInsertTriggerSql =
        ReplaceExactly(
            LegacyJournalValidateInsertTriggerBeforeAggregateVersionZeroSql,
            "NEW.expected_aggregate_version >=",
            "NEW.expected_aggregate_version =");

    /// <summary>
    /// Rebased fence text: on an advance, the new head's version must be at least old + 1. For
    /// example, a head at sequence 10 and version 3 may move to a later live row at version 4 or 6.
    /// The rewind branch is unchanged.
    /// </summary>
    internal static readonly string AggregateFenceUpdateTriggerSql =
        ReplaceExactly(
            PredecessorAggregateFenceUpdateTriggerSql,
            "NEW.latest_expected_aggregate_version =",
            "NEW.latest_expected_aggregate_version >=");

    /// <summary>
    /// Holds the three trigger names with ordinal, case-sensitive comparison, so lookups must use
    /// the exact spelling.
    /// </summary>
    internal static readonly IReadOnlySet<string> UpgradeBoundaryObjectNames =
        new HashSet<string>(StringComparer.Ordinal)
        {
            JournalValidateInsertTriggerName,
            DependenciesValidateTriggerName,
            AggregateFenceUpdateTriggerName,
        };

    /// <summary>
    /// Holds only this migration's id, also compared ordinally.
    /// </summary>
    internal static readonly IReadOnlySet<string> UpgradeBoundaryMigrationIds =
        new HashSet<string>(StringComparer.Ordinal)
        {
            MigrationId,
        };

    /// <summary>
    /// Applies or re-verifies the rebase, and can be called again safely. A marker count of 1 only
    /// verifies, 0 applies and then verifies, and anything else throws. It never commits or rolls
    /// back; the caller owns the transaction and must roll back when an exception escapes.
    /// </summary>
    internal static async Task ApplyCurrentSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);

        var marker = await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        // A present marker means the rebase already ran, so the method only re-verifies triggers
        // and marker boundaries and changes nothing.
        if (marker == 1)
        {
            await ValidateAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // A count above 1 maps to neither state, so the method refuses to guess.
        if (marker != 0)
        {
            throw new InvalidDataException(
                "The payment-baseline fence rebase migration marker is ambiguous.");
        }

        // Runs before any change. The old triggers must match the predecessor text and the
        // receipt-print marker must be present, or this throws with the schema untouched.
        await ValidatePredecessorSchemaAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);

        // Microsoft.Data.Sqlite executes every statement in CommandText in sequence on this one
        // command, all inside the caller's transaction.
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The triggers are dropped first because CREATE TRIGGER without IF NOT EXISTS fails when a
        // trigger of that name already exists. OR IGNORE keeps the marker insert from raising on
        // an existing row; the validation that follows checks the count.
        command.CommandText =
            $"""
            DROP TRIGGER IF EXISTS {JournalValidateInsertTriggerName};
            DROP TRIGGER IF EXISTS {DependenciesValidateTriggerName};
            DROP TRIGGER IF EXISTS {AggregateFenceUpdateTriggerName};
            {JournalValidateInsertTriggerSql}
            {DependenciesValidateTriggerSql}
            {AggregateFenceUpdateTriggerSql}

            INSERT OR IGNORE INTO schema_migrations (id, applied_at_utc)
            VALUES ($migrationId, $appliedAtUtc);
            """;
        command.Parameters.AddWithValue("$migrationId", MigrationId);
        // The applied time is stored as round-trip ("O") text with a +00:00 offset.
        command.Parameters.AddWithValue(
            "$appliedAtUtc",
            DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Re-reads the marker and the stored trigger text, so a batch that ran but stored
        // different text still fails within the same transaction.
        await ValidateAppliedAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Confirms the database is in the state this migration replaces. Besides
    /// ApplyCurrentSchemaAsync, other callers can use it to check that boundary without applying
    /// anything.
    /// </summary>
    internal static async Task ValidatePredecessorSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // This migration's marker must be absent and the receipt-print slot release marker present
        // exactly once; any other pair of counts throws.
        if (await ReadMigrationMarkerCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false) !=
                0 ||
            await HybridEdgeReceiptPrintVersionSlotReleaseMigrationV1
                    .ReadMigrationMarkerCountAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false) !=
                1)
        {
            throw new InvalidDataException(
                "The payment-baseline fence rebase predecessor marker boundary is invalid.");
        }

        // The journal trigger must match the predecessor text. When the fixed version-zero
        // migration marker is absent, the legacy predecessor form is accepted as well. The
        // dependency and fence triggers have no alternative.
        await RequireExactTriggerAsync(
                connection,
                transaction,
                JournalValidateInsertTriggerName,
                PredecessorJournalValidateInsertTriggerSql,
                cancellationToken,
                await ReadAggregateVersionZeroMarkerCountAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false) ==
                0
                    ? LegacyPredecessorJournalValidateInsertTriggerSql
                    : null)
            .ConfigureAwait(false);
        await RequireExactTriggerAsync(
                connection,
                transaction,
                DependenciesValidateTriggerName,
                PredecessorDependenciesValidateTriggerSql,
                cancellationToken)
            .ConfigureAwait(false);
        await RequireExactTriggerAsync(
                connection,
                transaction,
                AggregateFenceUpdateTriggerName,
                PredecessorAggregateFenceUpdateTriggerSql,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Confirms the post-migration state, both right after applying and on every later run.
    /// </summary>
    internal static async Task ValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Exactly one marker row is required; missing or duplicate rows both throw.
        if (await ReadMigrationMarkerCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false) !=
            1)
        {
            throw new InvalidDataException(
                "The payment-baseline fence rebase migration marker is invalid.");
        }

        var aggregateVersionZeroMarkerCount =
            await ReadAggregateVersionZeroMarkerCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
        // When the version-zero marker is absent, the terminal aggregate version slot release
        // marker and the receipt-print marker must each be present exactly once. When it is
        // present, its own count must be exactly 1. The ?: binds last, so the || belongs to the
        // first branch only.
        if (aggregateVersionZeroMarkerCount == 0
                ? await HybridEdgeTerminalAggregateVersionSlotReleaseMigrationV1
                        .ReadMigrationMarkerCountAsync(
                            connection,
                            transaction,
                            cancellationToken)
                        .ConfigureAwait(false) !=
                    1 ||
                    await HybridEdgeReceiptPrintVersionSlotReleaseMigrationV1
                            .ReadMigrationMarkerCountAsync(
                                connection,
                                transaction,
                                cancellationToken)
                            .ConfigureAwait(false) !=
                        1
                : aggregateVersionZeroMarkerCount != 1)
        {
            throw new InvalidDataException(
                "The payment-baseline fence rebase aggregate-version-zero marker boundary is invalid.");
        }

        // Only the current expanded journal text is accepted here; unlike the predecessor check,
        // no legacy form passes.
        await RequireExactTriggerAsync(
                connection,
                transaction,
                JournalValidateInsertTriggerName,
                JournalValidateInsertTriggerSql,
                cancellationToken)
            .ConfigureAwait(false);
        await RequireExactTriggerAsync(
                connection,
                transaction,
                DependenciesValidateTriggerName,
                DependenciesValidateTriggerSql,
                cancellationToken)
            .ConfigureAwait(false);
        // If the corrected order fence marker is present exactly once, that migration's TriggerSql
        // is the expected fence text; otherwise the rebased fence text from this class is
        // required.
        await RequireExactTriggerAsync(
                connection,
                transaction,
                AggregateFenceUpdateTriggerName,
                await HasCorrectedOrderFenceMigrationAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false)
                    ? HybridEdgeCorrectedOrderFenceMigrationV1.TriggerSql
                    : AggregateFenceUpdateTriggerSql,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Checks a database that has this marker but whose journal trigger still carries the legacy
    /// guard form. The dependency and fence triggers must already be rebased. Unlike
    /// ValidateAppliedAsync, it checks no other migration markers.
    /// </summary>
    internal static async Task ValidateLegacyAppliedBeforeAggregateVersionZeroUpgradeAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        if (await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The payment-baseline fence rebase migration marker is invalid.");
        }

        await RequireExactTriggerAsync(
                connection,
                transaction,
                JournalValidateInsertTriggerName,
                LegacyJournalValidateInsertTriggerBeforeAggregateVersionZeroSql,
                cancellationToken)
            .ConfigureAwait(false);
        await RequireExactTriggerAsync(
                connection,
                transaction,
                DependenciesValidateTriggerName,
                DependenciesValidateTriggerSql,
                cancellationToken)
            .ConfigureAwait(false);
        await RequireExactTriggerAsync(
                connection,
                transaction,
                AggregateFenceUpdateTriggerName,
                AggregateFenceUpdateTriggerSql,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Counts marker rows for MigrationId, giving 0 when absent. Convert.ToInt64 unboxes the
    /// integer SQLite returns for COUNT(*).
    /// </summary>
    internal static async Task<long> ReadMigrationMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        command.Parameters.AddWithValue("$id", MigrationId);
        var scalar = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToInt64(scalar);
    }

    /// <summary>
    /// Counts rows for a fixed id belonging to another migration; callers treat 0 as absent and 1
    /// as present.
    /// </summary>
    private static async Task<long>
        ReadAggregateVersionZeroMarkerCountAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        command.Parameters.AddWithValue(
            "$id",
            "20260804_0069_hybrid_edge_v2_order_create_version_zero");
        var scalar = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToInt64(scalar);
    }

    /// <summary>
    /// Looks up the schema object by exact name and requires exactly one row: a trigger whose
    /// non-null SQL, after normalization, equals expectedSql or, when given, alternativeSql. No
    /// row, wrong type, null SQL, different text and a second row all throw the same
    /// InvalidDataException.
    /// </summary>
    private static async Task RequireExactTriggerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string name,
        string expectedSql,
        CancellationToken cancellationToken,
        string? alternativeSql = null)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT type, tbl_name, sql
            FROM sqlite_schema
            WHERE name = $name;
            """;
        command.Parameters.AddWithValue("$name", name);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // && short-circuits, so the columns are read only after ReadAsync returned a row. Both
        // sides pass through the same NormalizeSql before the ordinal comparison.
        var matchesExpectedBoundary =
            await reader.ReadAsync(cancellationToken).ConfigureAwait(false) &&
            string.Equals(reader.GetString(0), "trigger", StringComparison.Ordinal) &&
            !reader.IsDBNull(2) &&
            (string.Equals(
                HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.NormalizeSql(reader.GetString(2)),
                HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.NormalizeSql(expectedSql),
                StringComparison.Ordinal) ||
                (alternativeSql is not null &&
                string.Equals(
                    HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.NormalizeSql(reader.GetString(2)),
                    HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.NormalizeSql(alternativeSql),
                    StringComparison.Ordinal)));
        // A second row means more than one schema object has this name, which also fails.
        if (!matchesExpectedBoundary ||
            await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException(
                "The payment-baseline fence rebase trigger boundary is invalid.");
        }
    }

    /// <summary>
    /// Replaces oldValue only when it occurs exactly once, matched ordinally. For example,
    /// searching "a =" in "x a = 1" finds one hit and returns "x a &gt;= 1", while zero or two hits
    /// throw.
    /// </summary>
    private static string ReplaceExactly(
        string source,
        string oldValue,
        string newValue)
    {
        var first = source.IndexOf(oldValue, StringComparison.Ordinal);
        // The second search starts just past the first match; without a first match it is skipped
        // and set to -1.
        var second = first >= 0
            ? source.IndexOf(
                oldValue,
                first + oldValue.Length,
                StringComparison.Ordinal)
            : -1;
        if (first < 0 || second >= 0)
        {
            throw new InvalidOperationException(
                "The payment-baseline fence rebase trigger anchor is invalid.");
        }

        // With a single occurrence confirmed, Replace changes exactly that one.
        return source.Replace(oldValue, newValue, StringComparison.Ordinal);
    }

    /// <summary>
    /// Replaces the first SELECT CASE ... END; block after the trigger's BEGIN with the trimmed
    /// guard, keeping the rest of the text, including the later guards, unchanged.
    /// </summary>
    private static string ReplaceFirstValidationGuard(string source, string guard)
    {
        // Searching after BEGIN skips the CREATE TRIGGER header, and END; is searched from the
        // SELECT CASE start so that it closes that first block. A missing anchor gives -1, and end
        // < start also catches end being -1.
        var begin = source.IndexOf("BEGIN", StringComparison.Ordinal);
        var start = begin < 0
            ? -1
            : source.IndexOf("SELECT CASE", begin + "BEGIN".Length, StringComparison.Ordinal);
        var end = start < 0
            ? -1
            : source.IndexOf("END;", start, StringComparison.Ordinal);
        if (start < 0 || end < start)
        {
            throw new InvalidOperationException(
                "The payment-baseline legacy trigger guard anchor is invalid.");
        }

        // The removed span runs from SELECT CASE through END; inclusive, and the guard is inserted
        // at the same offset, so the indentation before it is kept.
        return source.Remove(start, end + "END;".Length - start)
            .Insert(start, guard.Trim());
    }

    /// <summary>
    /// True only when the corrected order fence marker count is exactly 1; zero or duplicate rows
    /// both give false.
    /// </summary>
    private static async Task<bool> HasCorrectedOrderFenceMigrationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT COUNT(*) FROM schema_migrations WHERE id=$id;";
        command.Parameters.AddWithValue(
            "$id",
            "20261009_0127_corrected_order_fence_v1");
        var scalar = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToInt64(scalar) == 1;
    }
}
