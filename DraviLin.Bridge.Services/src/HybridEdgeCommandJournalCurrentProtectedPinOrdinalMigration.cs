/*
 * Widens the protected cash pin table's pin_ordinal check from a single fixed value to the range 0
 * through 15. The rebuild runs inside the caller's SQLite transaction, and the stored evidence
 * rows must come through it unchanged. Before touching anything, the upgrade checks that the
 * descriptor ordinals fit the new range, that its migration marker is absent, and that the
 * existing table and delete guard match accepted text. It then hashes every row, copies the rows
 * through a temporary staging table, and recreates the table, index and triggers in one batch.
 * Afterwards it rehashes and verifies the rebuilt schema, foreign keys, staging cleanup and a
 * single marker row, throwing InvalidDataException on any mismatch.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeCommandJournalCurrentProtectedPinOrdinalMigration
{
    /// <summary>
    /// CurrentMarkerSql writes this id as a literal, so the two strings must stay identical or
    /// ReadMigrationMarkerCountAsync will never find the inserted row.
    /// </summary>
    internal const string MigrationId =
        "20260825_0111_current_protected_pin_ordinal_range";
    internal const string TableName = "hybrid_edge_command_v2_protected_pins";

    /// <summary>
    /// Created as a TEMP table, so EnsureStagingTableIsAbsentAsync has to look in both the main and
    /// temp schemas for it.
    /// </summary>
    private const string UpgradeStagingTableName =
        "hybrid_edge_command_v2_protected_pins_ordinal_upgrade";
    private const string ValidationTriggerName =
        "trg_hybrid_edge_command_v2_protected_pins_validate";
    private const string ImmutableTriggerName =
        "trg_hybrid_edge_command_v2_protected_pins_immutable";
    private const string DeleteGuardTriggerName =
        "trg_hybrid_edge_command_v2_protected_pins_delete_guard";
    private const string GenerationIndexName =
        "ix_hybrid_edge_command_v2_protected_pins_generation";

    /// <summary>
    /// Shared by the copy-out, the copy-back and the evidence digest, so its order is also the
    /// order in which field values enter the hash. Every column in the table definition is NOT
    /// NULL, so leaving one out here would make the copy-back insert fail.
    /// </summary>
    private const string Columns =
        "operation_id, " +
        "pin_ordinal, " +
        "bundle_type, " +
        "business_id, " +
        "cache_branch_id, " +
        "user_scope_sha256, " +
        "role_version, " +
        "node_id, " +
        "device_id, " +
        "generation_id, " +
        "snapshot_version, " +
        "payload_sha256, " +
        "pinned_at_utc";

    /// <summary>
    /// Derived from the predecessor's table text by an exact, ordinal Replace. If that text ever
    /// stops containing the exact CHECK substring, Replace returns it unchanged and the "current"
    /// table would keep the old single-ordinal check.
    /// </summary>
    internal static readonly string CurrentTableSql =
        HybridEdgeCommandJournalV2CashPaymentReversalFenceMigration.ProtectedPinsTableSql.Replace(
            "CHECK (pin_ordinal = 4)",
            "CHECK (pin_ordinal BETWEEN 0 AND 15)",
            StringComparison.Ordinal);

    /// <summary>
    /// The timestamp comes from strftime with %f, giving seconds with three fractional digits in
    /// UTC.
    /// </summary>
    internal const string CurrentMarkerSql =
        """
        INSERT INTO schema_migrations (id, applied_at_utc)
        VALUES (
            '20260825_0111_current_protected_pin_ordinal_range',
            strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
        """;

    /// <summary>
    /// Recomputed on every read because it is an expression-bodied property. Callers pick entries
    /// with First and a name Contains test, so each object name must appear only in its own
    /// statement; an earlier entry that mentions the same name would be picked instead.
    /// </summary>
    internal static IEnumerable<string> CurrentSchemaObjectSql =>
    [
        CurrentTableSql,
        """
        CREATE INDEX ix_hybrid_edge_command_v2_protected_pins_generation
        ON hybrid_edge_command_v2_protected_pins (
            business_id,
            user_scope_sha256,
            role_version,
            node_id,
            device_id,
            generation_id);
        """,
        """
        CREATE TRIGGER trg_hybrid_edge_command_v2_protected_pins_immutable
        BEFORE UPDATE ON hybrid_edge_command_v2_protected_pins
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge V2 protected cash pins are immutable');
        END;
        """,
        """
        CREATE TRIGGER trg_hybrid_edge_command_v2_protected_pins_delete_guard
        BEFORE DELETE ON hybrid_edge_command_v2_protected_pins
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge V2 protected cash pin evidence requires controlled disposition');
        END;
        """,
        HybridEdgeCommandJournalCurrentProtectedPinMigration.CurrentValidationTriggerSql
    ];

    /// <summary>
    /// Preconditions are a non-null connection and transaction, a marker row that is absent, an
    /// exact predecessor table and an accepted delete guard. Every statement runs on the given
    /// transaction, and any failed check throws without committing anything itself.
    /// </summary>
    internal static async Task ApplyAttestedUpgradeAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);

        // Checked first, so an out-of-range descriptor stops the upgrade before any schema is read
        // or changed.
        ValidateDescriptorOrdinalRange();
        // A nonzero count means this migration was already recorded, so a second rebuild is
        // refused.
        if (await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false) != 0)
        {
            throw InvalidMigration(
                "The current protected-pin ordinal migration marker is not new.");
        }

        await ValidateLegacyTableAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        // The existing guard text is captured before the table is dropped so that exactly the same
        // guard can be recreated and compared afterwards.
        string deleteGuardSql = await ReadDeleteGuardSqlAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        ValidateDeleteGuard(deleteGuardSql);
        // Normalises the stored text to end in exactly one semicolon so it can sit inside the
        // batch. For example, "...END" becomes "...END;" and "...END; " becomes "...END;".
        string deleteGuardCreateSql = deleteGuardSql.Trim().TrimEnd(';') + ";";

        (long Count, string Digest) before = await ReadEvidenceDigestAsync(
                connection,
                transaction,
                TableName,
                cancellationToken)
            .ConfigureAwait(false);
        // CREATE TEMP TABLE ... AS would fail on an existing name, and a leftover table could mix
        // stale rows into the copy.
        await EnsureStagingTableIsAbsentAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);

        // One batch carries out the whole rebuild in order. It copies rows to staging, drops the
        // old triggers, index and table, and creates the widened table. It then inserts the rows
        // back and drops staging. Finally it recreates the index, the immutable trigger, the
        // preserved delete guard and the validation trigger, and writes the marker. The triggers
        // are recreated only after the rows are back, so the immutable and delete guards are not
        // active while staging is dropped.
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            $"""
            CREATE TEMP TABLE {UpgradeStagingTableName} AS
            SELECT {Columns}
            FROM {TableName};

            DROP TRIGGER IF EXISTS {ValidationTriggerName};
            DROP TRIGGER IF EXISTS {ImmutableTriggerName};
            DROP TRIGGER IF EXISTS {DeleteGuardTriggerName};
            DROP INDEX IF EXISTS {GenerationIndexName};
            DROP TABLE {TableName};

            {CurrentTableSql}

            INSERT INTO {TableName} ({Columns})
            SELECT {Columns}
            FROM {UpgradeStagingTableName};

            DROP TABLE {UpgradeStagingTableName};

            {CurrentSchemaObjectSql.First(sql => sql.Contains(GenerationIndexName, StringComparison.Ordinal))}
            {CurrentSchemaObjectSql.First(sql => sql.Contains(ImmutableTriggerName, StringComparison.Ordinal))}
            {deleteGuardCreateSql}
            {HybridEdgeCommandJournalCurrentProtectedPinMigration.CurrentValidationTriggerSql}
            {CurrentMarkerSql}
            """;
        // Runs every statement in sequence. If a copied row violates a CHECK of the new table, the
        // call throws before the marker is written.
        await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);

        (long Count, string Digest) after = await ReadEvidenceDigestAsync(
                connection,
                transaction,
                TableName,
                cancellationToken)
            .ConfigureAwait(false);
        // Both digests read rows ordered by the primary key, so they compare content regardless of
        // physical row order. Any changed, lost or added row alters the count or the hash.
        if (before.Count != after.Count || before.Digest != after.Digest)
        {
            throw InvalidMigration(
                "Protected-pin evidence changed during the schema rebuild.");
        }

        // Passing the captured guard text requires the rebuilt guard to equal the guard that
        // existed before, not merely any accepted form.
        await ValidateCurrentSchemaAsync(
                connection,
                transaction,
                deleteGuardSql,
                cancellationToken)
            .ConfigureAwait(false);
        // Exactly one row is required; zero means the marker insert did not take effect, and more
        // than one means duplicates.
        if (await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false) != 1)
        {
            throw InvalidMigration(
                "The current protected-pin ordinal migration marker is invalid.");
        }
    }

    /// <summary>
    /// Compares the stored CREATE TABLE text, after NormalizeSql on both sides, with the
    /// predecessor definition, whose pin_ordinal check allows only 4. A missing table yields null
    /// and fails the comparison.
    /// </summary>
    internal static async Task ValidateLegacyTableAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        ValidateDescriptorOrdinalRange();
        if (!SqlEquals(
                await ReadSchemaSqlAsync(
                    connection,
                    transaction,
                    "table",
                    TableName,
                    cancellationToken).ConfigureAwait(false),
                """
                CREATE TABLE hybrid_edge_command_v2_protected_pins (
                    operation_id TEXT NOT NULL,
                    pin_ordinal INTEGER NOT NULL CHECK (pin_ordinal = 4),
                    bundle_type TEXT NOT NULL
                        CHECK (bundle_type = 'pos-cash-register-fence-v2'),
                    business_id INTEGER NOT NULL CHECK (business_id > 0),
                    cache_branch_id INTEGER NOT NULL CHECK (cache_branch_id = 0),
                    user_scope_sha256 TEXT NOT NULL
                        CHECK (
                            length(user_scope_sha256) = 64 AND
                            user_scope_sha256 = lower(user_scope_sha256) AND
                            user_scope_sha256 NOT GLOB '*[^0-9a-f]*'),
                    role_version INTEGER NOT NULL CHECK (role_version > 0),
                    node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
                    device_id TEXT NOT NULL
                        CHECK (length(device_id) BETWEEN 1 AND 128),
                    generation_id TEXT NOT NULL
                        CHECK (
                            length(generation_id) = 64 AND
                            generation_id = lower(generation_id) AND
                            generation_id NOT GLOB '*[^0-9a-f]*'),
                    snapshot_version TEXT NOT NULL
                        CHECK (length(snapshot_version) BETWEEN 1 AND 128),
                    payload_sha256 TEXT NOT NULL
                        CHECK (
                            length(payload_sha256) = 64 AND
                            payload_sha256 = lower(payload_sha256) AND
                            payload_sha256 NOT GLOB '*[^0-9a-f]*'),
                    pinned_at_utc TEXT NOT NULL
                        CHECK (
                            length(pinned_at_utc) = 28 AND
                            pinned_at_utc GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                            datetime(substr(pinned_at_utc, 1, 19) || 'Z') IS NOT NULL),
                    PRIMARY KEY (operation_id, bundle_type),
                    UNIQUE (operation_id, pin_ordinal),
                    FOREIGN KEY (operation_id)
                        REFERENCES hybrid_edge_command_v2_journal (operation_id)
                        ON DELETE CASCADE
                );
                """))
        {
            throw InvalidMigration(
                "The predecessor protected-pin table is not exact.");
        }
    }

    /// <summary>
    /// Passing null for expectedDeleteGuardSql accepts any delete guard that ValidateDeleteGuard
    /// accepts. A non-null value demands that exact guard text.
    /// </summary>
    internal static async Task ValidateCurrentSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string? expectedDeleteGuardSql,
        CancellationToken cancellationToken)
    {
        ValidateDescriptorOrdinalRange();
        await RequireSchemaSqlAsync(
                connection,
                transaction,
                "table",
                TableName,
                CurrentTableSql,
                cancellationToken)
            .ConfigureAwait(false);
        await RequireSchemaSqlAsync(
                connection,
                transaction,
                "index",
                GenerationIndexName,
                CurrentSchemaObjectSql.First(
                    sql => sql.Contains(GenerationIndexName, StringComparison.Ordinal)),
                cancellationToken)
            .ConfigureAwait(false);
        await RequireSchemaSqlAsync(
                connection,
                transaction,
                "trigger",
                ImmutableTriggerName,
                CurrentSchemaObjectSql.First(
                    sql => sql.Contains(ImmutableTriggerName, StringComparison.Ordinal)),
                cancellationToken)
            .ConfigureAwait(false);
        await RequireSchemaSqlAsync(
                connection,
                transaction,
                "trigger",
                ValidationTriggerName,
                HybridEdgeCommandJournalCurrentProtectedPinMigration.CurrentValidationTriggerSql,
                cancellationToken)
            .ConfigureAwait(false);
        string actualDeleteGuardSql = await ReadDeleteGuardSqlAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        if (expectedDeleteGuardSql is null)
        {
            ValidateDeleteGuard(actualDeleteGuardSql);
        }
        else if (!SqlEquals(actualDeleteGuardSql, expectedDeleteGuardSql))
        {
            throw InvalidMigration(
                "The protected-pin retention delete guard changed during the schema rebuild.");
        }

        // Run after the schema checks so that copied rows still reference existing journal
        // operations.
        await EnsureForeignKeysAreValidAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        // After an upgrade, this confirms the batch's DROP TABLE of the staging table ran.
        await EnsureStagingTableIsAbsentAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Rejects a default or empty descriptor array and any ordinal outside 0 through 15, the same
    /// bounds as the new CHECK. For example, [4, 16] throws because 16 &gt; 15, while [0, 4, 15]
    /// passes.
    /// </summary>
    private static void ValidateDescriptorOrdinalRange()
    {
        ImmutableArray<int> ordinals =
            HybridEdgeCommandJournalCurrentProtectedPinMigration.CurrentProtectedPinOrdinals;
        if (ordinals.IsDefaultOrEmpty || ordinals.Any(
                ordinal => ordinal is < 0 or > 15))
        {
            throw InvalidMigration(
                "A current protected-pin descriptor exceeds the durable ordinal range.");
        }
    }

    /// <summary>
    /// The thrown message names the object, which tells a maintainer which definition differed.
    /// </summary>
    private static async Task RequireSchemaSqlAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string type,
        string name,
        string expectedSql,
        CancellationToken cancellationToken)
    {
        if (!SqlEquals(
                await ReadSchemaSqlAsync(
                    connection,
                    transaction,
                    type,
                    name,
                    cancellationToken).ConfigureAwait(false),
                expectedSql))
        {
            throw InvalidMigration(
                $"The current protected-pin schema object is invalid: {name}.");
        }
    }

    /// <summary>
    /// Returns null both when no object of that type and name exists (ExecuteScalar yields null)
    /// and when its sql column is NULL (DBNull fails the as-cast). Only main-schema objects are
    /// visible here; temp objects live in sqlite_temp_schema.
    /// </summary>
    private static async Task<string?> ReadSchemaSqlAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string type,
        string name,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT sql FROM sqlite_schema WHERE type = $type AND name = $name;";
        command.Parameters.AddWithValue("$type", type);
        command.Parameters.AddWithValue("$name", name);
        object? result = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return result as string;
    }

    private static Task<string?> ReadDeleteGuardSqlAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
        => ReadSchemaSqlAsync(
            connection,
            transaction,
            "trigger",
            DeleteGuardTriggerName,
            cancellationToken);

    /// <summary>
    /// Accepts either the exact guard text from the cash payment reversal fence migration or any
    /// guard the retention schema reports as compatible. A missing trigger (null) always fails.
    /// </summary>
    private static void ValidateDeleteGuard(string? sql)
    {
        if (sql is null ||
            (!SqlEquals(
                sql,
                HybridEdgeCommandJournalV2CashPaymentReversalFenceMigration.ProtectedPinsDeleteGuardTriggerSql) &&
             !HybridEdgeBridgeOperationRetentionSchema
                 .IsCompatibleCommandJournalV2RetentionDeleteGuard(
                     DeleteGuardTriggerName,
                     "trigger",
                     sql)))
        {
            throw InvalidMigration(
                "The predecessor protected-pin delete guard is invalid.");
        }
    }

    /// <summary>
    /// COUNT(*) comes back as a 64-bit integer and is narrowed to int; a count this check cares
    /// about is 0 or 1.
    /// </summary>
    private static async Task<int> ReadMigrationMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        command.Parameters.AddWithValue("$id", MigrationId);
        object? result = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToInt32(result, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The two counts are summed because the staging table is TEMP, and a same-named object in
    /// either schema must block the upgrade.
    /// </summary>
    private static async Task EnsureStagingTableIsAbsentAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT " +
            "(SELECT COUNT(*) FROM sqlite_schema WHERE name = $name) + " +
            "(SELECT COUNT(*) FROM sqlite_temp_schema WHERE name = $name);";
        command.Parameters.AddWithValue(
            "$name",
            UpgradeStagingTableName);
        object? result = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        if (Convert.ToInt64(result, CultureInfo.InvariantCulture) != 0)
        {
            throw InvalidMigration(
                "The protected-pin ordinal upgrade staging table already exists.");
        }
    }

    private static async Task EnsureForeignKeysAreValidAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "PRAGMA foreign_key_check(hybrid_edge_command_v2_protected_pins);";
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(
                cancellationToken)
            .ConfigureAwait(false);
        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            throw InvalidMigration(
                "The rebuilt protected-pin table has an invalid foreign key.");
        }
    }

    /// <summary>
    /// Produces a row count and a lowercase SHA-256 hex digest over every column value in Columns
    /// order. An empty table gives count 0 and the hash of empty input.
    /// </summary>
    private static async Task<(long Count, string Digest)> ReadEvidenceDigestAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string tableName,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            $"SELECT {Columns} FROM {tableName} " +
            "ORDER BY operation_id, bundle_type;";
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(
                cancellationToken)
            .ConfigureAwait(false);
        using IncrementalHash digest = IncrementalHash.CreateHash(
            HashAlgorithmName.SHA256);
        long count = 0;
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            count++;
            // Each value is rendered with the invariant culture so the digest does not vary with
            // the thread's culture.
            for (int index = 0; index < reader.FieldCount; index++)
            {
                string value = Convert.ToString(
                        reader.GetValue(index),
                        CultureInfo.InvariantCulture)
                    ?? string.Empty;
                byte[] bytes = Encoding.UTF8.GetBytes(value);
                // The length prefix (four bytes from BitConverter) keeps field boundaries
                // distinct. For example, the pair "ab","c" hashes [2]ab[1]c, but "a","bc" hashes
                // [1]a[2]bc.
                digest.AppendData(BitConverter.GetBytes(bytes.Length));
                digest.AppendData(bytes);
            }
        }

        // GetHashAndReset yields 32 bytes, so the result is 64 lowercase hex characters.
        return (count, Convert.ToHexString(digest.GetHashAndReset())
            .ToLowerInvariant());
    }

    /// <summary>
    /// A null left side is never equal to anything. Both sides go through NormalizeSql before an
    /// ordinal comparison, so only differences that survive normalisation count.
    /// </summary>
    private static bool SqlEquals(string? left, string right)
        => left is not null && string.Equals(
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .NormalizeSql(left),
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .NormalizeSql(right),
            StringComparison.Ordinal);

    /// <summary>
    /// Returns the exception rather than throwing it, so callers write throw InvalidMigration(...);
    /// every message shares the same prefix.
    /// </summary>
    private static InvalidDataException InvalidMigration(string reason) =>
        new(
            "The current protected-pin ordinal migration is invalid. " +
            reason);
}
