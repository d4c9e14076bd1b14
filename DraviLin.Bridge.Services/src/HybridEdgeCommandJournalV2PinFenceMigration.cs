/*
 * Installs two SQLite triggers that refuse any insert or update of an aggregate fence row unless
 * its latest operation has exactly three bundle pins, at ordinals 0, 1 and 2 with fixed bundle
 * types, and records a marker row in schema_migrations. ApplyAsync first reads the marker count
 * and asks whether two later migrations are applied; if either is, only the marker is checked.
 * With the marker alone present, the stored trigger SQL and existing fences are validated without
 * writing. With neither marker nor triggers present, one immediate transaction creates the
 * triggers, checks existing fences, writes the marker and validates before committing; any failure
 * rolls everything back.
 */
using System.Text.RegularExpressions;

namespace DraviLin.Bridge.Services;

// Superseded intermediate V2 schema migration. It remains exact-validatable
// for compatibility with databases that already applied it.
internal static class HybridEdgeCommandJournalV2PinFenceMigration
{
    /// <summary>
    /// Marker id counted in schema_migrations; after a successful apply it must occur exactly once.
    /// </summary>
    internal const string MigrationId = "20260801_0041_hybrid_edge_command_v2_pin_fence";

    /// <summary>
    /// Name and SQL pairs; the names must match both the CREATE TRIGGER text and the IN list in
    /// ReadStoredTriggersAsync, and Length (2) is the expected trigger count in ValidateAsync.
    /// </summary>
    private static readonly (string Name, string Sql)[] RequiredTriggers =
    [
        ("trg_hybrid_edge_command_v2_fence_pins_insert",
            CreateInsertGuardSql),
        ("trg_hybrid_edge_command_v2_fence_pins_update",
            CreateUpdateGuardSql)
    ];

    internal static async Task ApplyAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Read outside any transaction, so this count drives the branch choice before anything is
        // written.
        int markerCount = await ReadMarkerCountAsync(
            connection,
            null,
            cancellationToken).ConfigureAwait(false);

        // When a later migration is applied, only the marker count is checked here; the trigger
        // definitions and fences are not compared against this class's constants.
        if (await HybridEdgeCommandJournalV2ProtectedPinMigration
            .IsAppliedAsync(connection, null, cancellationToken)
            .ConfigureAwait(false))
        {
            if (markerCount != 1)
            {
                throw new InvalidDataException(
                    "The superseded Hybrid Edge V2 pin-fence migration marker is invalid beneath the protected-pin migration.");
            }

            return;
        }

        if (await HybridEdgeCommandJournalV2DescriptorPinFenceMigration
            .IsAppliedAsync(connection, null, cancellationToken)
            .ConfigureAwait(false))
        {
            if (markerCount != 1)
            {
                throw new InvalidDataException(
                    "The superseded Hybrid Edge V2 pin-fence migration marker is invalid.");
            }

            return;
        }

        // Marker present with no later migration: verify the existing schema and return without
        // writing.
        if (markerCount == 1)
        {
            await ValidateAsync(connection, null, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Anything other than a clean empty state is refused, for example no marker but one of the
        // two triggers already present, or the marker id recorded twice.
        if (markerCount != 0 ||
            await ReadStoredTriggersAsync(connection, null, cancellationToken)
                .ConfigureAwait(false) is { Count: > 0 })
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 pin-fence migration is partial or ambiguous.");
        }

        // deferred: false opens an immediate transaction that takes the write lock at the start,
        // so the checks and writes below run against one state.
        await using var transaction = connection.BeginTransaction(
            deferred: false);

        try
        {
            await using (var create = connection.CreateCommand())
            {
                create.Transaction = transaction;
                // Both CREATE TRIGGER statements run as one command text; Microsoft.Data.Sqlite
                // executes them in order.
                create.CommandText = string.Join(
                    Environment.NewLine,
                    RequiredTriggers.Select(static item => item.Sql));
                await create.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            // Existing aggregate fences must already carry their exact
            // descriptor pins; otherwise the transaction is rolled back.
            await EnsureExistingFencesHaveExactPinsAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);

            await using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText = """
                    INSERT INTO schema_migrations (id, applied_at_utc)
                    VALUES ($migrationId, $appliedAtUtc);
                    """;
                insert.Parameters.AddWithValue("$migrationId", MigrationId);
                // Round-trip ISO 8601 timestamp; later checks look only at the id, never at this
                // value.
                insert.Parameters.AddWithValue(
                    "$appliedAtUtc",
                    DateTimeOffset.UtcNow.ToString("O"));

                // Exactly one inserted row is required; any other count aborts and rolls back.
                if (await insert.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false) != 1)
                {
                    throw new InvalidDataException(
                        "The Hybrid Edge V2 pin-fence marker was not written exactly once.");
                }
            }

            // Validation runs inside the transaction, so it sees the uncommitted triggers and
            // marker; a mismatch here undoes the whole migration.
            await ValidateAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Rollback uses CancellationToken.None so a cancelled caller token cannot skip it; the
            // original exception is then rethrown unchanged.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Checks, in order, that the marker appears once, that both triggers exist with matching SQL,
    /// and that every existing fence carries exact pins.
    /// </summary>
    private static async Task ValidateAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        Microsoft.Data.Sqlite.SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        if (await ReadMarkerCountAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 pin-fence marker is invalid.");
        }

        var triggers = await ReadStoredTriggersAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);

        // At most two names can be read back, and duplicates already throw while reading, so a
        // count below 2 means a trigger is missing.
        if (triggers.Count != RequiredTriggers.Length)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 pin-fence schema is incomplete.");
        }

        foreach (var expected in RequiredTriggers)
        {
            // Comparison ignores only whitespace runs, surrounding spaces and trailing semicolons.
            // For example, a stored "...END" matches the constant's "...END;\n"; a change in
            // letter case or in any token fails.
            if (!triggers.TryGetValue(expected.Name, out string? stored) ||
                !string.Equals(
                    NormalizeSql(stored),
                    NormalizeSql(expected.Sql),
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The Hybrid Edge V2 pin-fence schema definition is invalid.");
            }
        }

        // Rows inserted before the triggers existed are never seen by them, so they are checked
        // directly on every validation.
        await EnsureExistingFencesHaveExactPinsAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Counts fence rows whose latest operation breaks the pin rule; an empty fence table yields 0
    /// and passes. For example, four pins for the operation fails the count test, and three pins
    /// with 'pos-catalog-v1' at ordinal 2 fails the last NOT EXISTS.
    /// </summary>
    private static async Task
        EnsureExistingFencesHaveExactPinsAsync(
            Microsoft.Data.Sqlite.SqliteConnection connection,
            Microsoft.Data.Sqlite.SqliteTransaction? transaction,
            CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT COUNT(*)
            FROM hybrid_edge_command_v2_aggregate_fences AS fence
            WHERE (SELECT COUNT(*)
                   FROM hybrid_edge_command_v2_bundle_pins AS pin
                   WHERE pin.operation_id = fence.latest_operation_id) <> 3
               OR NOT EXISTS (
                   SELECT 1
                   FROM hybrid_edge_command_v2_bundle_pins AS pin
                   WHERE pin.operation_id = fence.latest_operation_id
                     AND pin.pin_ordinal = 0
                     AND pin.bundle_type = 'pos-bootstrap-v1')
               OR NOT EXISTS (
                   SELECT 1
                   FROM hybrid_edge_command_v2_bundle_pins AS pin
                   WHERE pin.operation_id = fence.latest_operation_id
                     AND pin.pin_ordinal = 1
                     AND pin.bundle_type = 'pos-catalog-v1')
               OR NOT EXISTS (
                   SELECT 1
                   FROM hybrid_edge_command_v2_bundle_pins AS pin
                   WHERE pin.operation_id = fence.latest_operation_id
                     AND pin.pin_ordinal = 2
                     AND pin.bundle_type = 'pos-floor-v1');
            """;

        // Any nonzero count throws, which inside ApplyAsync triggers the rollback.
        if (Convert.ToInt64(
                await command.ExecuteScalarAsync(cancellationToken)
                    .ConfigureAwait(false)) != 0)
        {
            throw new InvalidDataException(
                "An existing Hybrid Edge V2 aggregate fence does not have exact descriptor pins.");
        }
    }

    /// <summary>
    /// Returns the number of schema_migrations rows with this id; the id is bound as a parameter,
    /// not spliced into the SQL.
    /// </summary>
    private static async Task<int> ReadMarkerCountAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        Microsoft.Data.Sqlite.SqliteTransaction? transaction,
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

        return Convert.ToInt32(
            await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false));
    }

    /// <summary>
    /// Reads sqlite_master rows for the two trigger names only, keyed by name with ordinal
    /// comparison; other triggers on the table are not considered.
    /// </summary>
    private static async Task<Dictionary<string, string>>
        ReadStoredTriggersAsync(
            Microsoft.Data.Sqlite.SqliteConnection connection,
            Microsoft.Data.Sqlite.SqliteTransaction? transaction,
            CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT name, sql
            FROM sqlite_master
            WHERE type = 'trigger'
              AND name IN (
                  'trg_hybrid_edge_command_v2_fence_pins_insert',
                  'trg_hybrid_edge_command_v2_fence_pins_update');
            """;

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync(
            cancellationToken).ConfigureAwait(false);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A repeated name throws rather than letting one definition silently replace the
            // other.
            if (!result.TryAdd(reader.GetString(0), reader.GetString(1)))
            {
                throw new InvalidDataException(
                    "The Hybrid Edge V2 pin-fence schema contains duplicate triggers.");
            }
        }

        return result;
    }

    /// <summary>
    /// Collapses each whitespace run to one space, trims the ends, then strips trailing semicolons;
    /// for example "END;\n" becomes "END;" and then "END".
    /// </summary>
    private static string NormalizeSql(string value) =>
        Regex.Replace(value, "\\s+", " ").Trim().TrimEnd(';');

    /// <summary>
    /// The WHEN clause is true unless there are exactly three pins and each of ordinals 0, 1 and 2
    /// has its required type; three rows with distinct ordinals means no extras. RAISE(ROLLBACK)
    /// aborts the statement and rolls back the whole enclosing transaction, not only the failing
    /// insert.
    /// </summary>
    private const string CreateInsertGuardSql = """
        CREATE TRIGGER trg_hybrid_edge_command_v2_fence_pins_insert
        BEFORE INSERT ON hybrid_edge_command_v2_aggregate_fences
        WHEN (SELECT COUNT(*)
              FROM hybrid_edge_command_v2_bundle_pins AS pin
              WHERE pin.operation_id = NEW.latest_operation_id) <> 3
          OR NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_command_v2_bundle_pins AS pin
              WHERE pin.operation_id = NEW.latest_operation_id
                AND pin.pin_ordinal = 0
                AND pin.bundle_type = 'pos-bootstrap-v1')
          OR NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_command_v2_bundle_pins AS pin
              WHERE pin.operation_id = NEW.latest_operation_id
                AND pin.pin_ordinal = 1
                AND pin.bundle_type = 'pos-catalog-v1')
          OR NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_command_v2_bundle_pins AS pin
              WHERE pin.operation_id = NEW.latest_operation_id
                AND pin.pin_ordinal = 2
                AND pin.bundle_type = 'pos-floor-v1')
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge V2 aggregate fence requires exact descriptor pins');
        END;
        """;

    /// <summary>
    /// Same condition evaluated against the NEW row, so every update is checked, even one that
    /// leaves latest_operation_id unchanged. Any edit to this text beyond whitespace makes
    /// ValidateAsync reject databases already migrated with the old text.
    /// </summary>
    private const string CreateUpdateGuardSql = """
        CREATE TRIGGER trg_hybrid_edge_command_v2_fence_pins_update
        BEFORE UPDATE ON hybrid_edge_command_v2_aggregate_fences
        WHEN (SELECT COUNT(*)
              FROM hybrid_edge_command_v2_bundle_pins AS pin
              WHERE pin.operation_id = NEW.latest_operation_id) <> 3
          OR NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_command_v2_bundle_pins AS pin
              WHERE pin.operation_id = NEW.latest_operation_id
                AND pin.pin_ordinal = 0
                AND pin.bundle_type = 'pos-bootstrap-v1')
          OR NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_command_v2_bundle_pins AS pin
              WHERE pin.operation_id = NEW.latest_operation_id
                AND pin.pin_ordinal = 1
                AND pin.bundle_type = 'pos-catalog-v1')
          OR NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_command_v2_bundle_pins AS pin
              WHERE pin.operation_id = NEW.latest_operation_id
                AND pin.pin_ordinal = 2
                AND pin.bundle_type = 'pos-floor-v1')
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge V2 aggregate fence requires exact descriptor pins');
        END;
        """;
}
