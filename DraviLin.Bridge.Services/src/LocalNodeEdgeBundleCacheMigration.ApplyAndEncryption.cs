/*
 * Brings a SQLite edge-cache database to its current schema by running migration steps in a fixed
 * order and checking the result against lists of expected schema objects. ApplyAsync takes one of
 * two paths. When generation markers or artifacts are found, it runs only the ordered bundle
 * steps. Otherwise it first creates the legacy table, rebuilds it as an encrypted table, scrubs
 * freed pages and runs the branch-scope rebuild, then runs the same bundle steps.
 * ApplyCurrentSchemaAsync instead creates the newest schema directly on an empty database in one
 * immediate transaction and rejects any other existing schema. Progress is kept as rows in
 * schema_migrations, and those ids decide which steps are skipped on later runs.
 */
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static partial class LocalNodeEdgeBundleCacheMigration
{
    /// <summary>
    /// Checks a read schema against an expected list. Every actual object must match an expected
    /// one by name, type and normalized SQL. Extra objects or changed definitions throw as drift.
    /// Missing objects throw only when requireComplete is set, so a partly built schema can still
    /// pass the drift check.
    /// </summary>
    private static void ValidateGenerationSchemaObjects(
        IReadOnlyCollection<GenerationSchemaObject> actual,
        IReadOnlyCollection<GenerationSchemaObject> expectedSchema,
        bool requireComplete)
    {
        // Names are matched case-sensitively. A duplicate name in expectedSchema makes
        // ToDictionary throw ArgumentException before any comparison runs.
        var expected = expectedSchema.ToDictionary(
            static item => item.Name,
            StringComparer.Ordinal);
        foreach (GenerationSchemaObject item in actual)
        {
            // The SQL is compared after NormalizeSql, so "CREATE TABLE t (a INT);" and "CREATE
            // TABLE t(a INT)" count as equal, while any change in casing or tokens is drift.
            if (!expected.TryGetValue(item.Name, out GenerationSchemaObject current)
                || !string.Equals(item.Type, current.Type, StringComparison.Ordinal)
                || !string.Equals(
                    NormalizeSql(item.Sql),
                    NormalizeSql(current.Sql),
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The edge-cache generation schema contains drift.");
            }
        }

        // Both checks are needed: the loop above rejects unknown or altered objects, and this one
        // rejects absent ones.
        if (requireComplete && !IsCompleteGenerationSchema(actual, expectedSchema))
        {
            throw new InvalidDataException(
                "The applied edge-cache generation schema is incomplete.");
        }
    }

    /// <summary>
    /// Equal counts plus every expected name being present means the name sets match, provided
    /// actual has no duplicate names. For example, five expected objects and five actual objects
    /// with the same names pass, while four actual objects fail on the count alone.
    /// </summary>
    private static bool IsCompleteGenerationSchema(
        IReadOnlyCollection<GenerationSchemaObject> actual,
        IReadOnlyCollection<GenerationSchemaObject> expectedSchema)
        => actual.Count == expectedSchema.Count
            && expectedSchema.All(expected => actual.Any(item =>
                string.Equals(item.Name, expected.Name, StringComparison.Ordinal)));

    /// <summary>
    /// Drops every whitespace character and every semicolon, including those inside quoted
    /// literals, so two statements that differ only there compare as equal.
    /// </summary>
    private static string NormalizeSql(string sql) => new(sql
        .Where(character => !char.IsWhiteSpace(character) && character != ';')
        .ToArray());

    /// <summary>
    /// Reports whether any generation table that actually exists holds at least one row. It stops
    /// at the first non-empty table. An empty actual list returns false without running a query.
    /// </summary>
    private static async Task<bool> HasRowsInPresentGenerationTablesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IEnumerable<GenerationSchemaObject> actual,
        CancellationToken cancellationToken)
    {
        // Only objects of type "table" are kept, so a present index whose name matches a table
        // name does not trigger a query.
        var presentTables = actual
            .Where(static item => string.Equals(
                item.Type,
                "table",
                StringComparison.Ordinal))
            .Select(static item => item.Name)
            .ToHashSet(StringComparer.Ordinal);
        foreach (string table in GenerationTableNames)
        {
            // Tables from GenerationTableNames that are not present are skipped, so a partial
            // schema does not make the SELECT fail with "no such table".
            if (!presentTables.Contains(table))
            {
                continue;
            }

            await using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // SQLite cannot bind table names as parameters, so the name is interpolated. It comes
            // only from GenerationTableNames after the presence check.
            command.CommandText = $"SELECT EXISTS (SELECT 1 FROM {table});";
            // EXISTS returns the integer 0 or 1, so comparing with 1 is enough.
            if (Convert.ToInt32(
                await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 1)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Drops the edge-cache tables and the expiry index inside the caller's transaction. IF EXISTS
    /// lets it run on a schema where only some of these objects exist.
    /// </summary>
    private static async Task DropEdgeCacheTablesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
        => await ExecuteNonQueryAsync(connection, transaction, """
DROP TABLE IF EXISTS edge_runtime_state;
DROP TABLE IF EXISTS edge_cache_download_receipts;
DROP TABLE IF EXISTS edge_cache_manifests;
DROP INDEX IF EXISTS ix_edge_cache_entries_expiry;
DROP TABLE IF EXISTS edge_cache_entries;
""", cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Runs the SQL of GenerationSchemaObjects in list order inside the caller's transaction, so an
    /// object that depends on another, such as an index on a table, must come after it in that
    /// list.
    /// </summary>
    private static async Task CreateGenerationSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        foreach (GenerationSchemaObject item in GenerationSchemaObjects)
        {
            await ExecuteNonQueryAsync(
                connection,
                transaction,
                item.Sql,
                cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes the GenerationMigrationId marker row with a round-trip ("O") UTC timestamp. Any
    /// result other than one affected row throws, leaving the caller to abandon its transaction.
    /// </summary>
    private static async Task InsertGenerationMarkerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO schema_migrations (id, applied_at_utc)
VALUES ($migrationId, $appliedAtUtc);
""";
        command.Parameters.AddWithValue(
            "$migrationId",
            GenerationMigrationId);
        command.Parameters.AddWithValue(
            "$appliedAtUtc",
            DateTimeOffset.UtcNow.ToString("O"));
        if (await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false)
            != 1)
        {
            throw new InvalidDataException(
                "The edge-cache generation migration marker was not written exactly once.");
        }
    }

    /// <summary>
    /// Builds the newest expected schema from the payment-refund-current list. Entries and receipts
    /// get the bundle-type replacement and then the payload-constraint replacement on that result.
    /// Manifests and runtime state get only the bundle-type replacement, and all other objects pass
    /// through unchanged. Because the property is expression-bodied, each access rebuilds a new
    /// array.
    /// </summary>
    private static GenerationSchemaObject[] InventoryLifecycleCatalogGenerationSchemaObjects
        => PaymentRefundCurrentGenerationSchemaObjects.Select(item => item.Name switch
        {
            "edge_cache_entries" or "edge_cache_download_receipts" => item with
            {
                Sql = AddInventoryLifecycleCatalogPayloadConstraint(
                    AddInventoryLifecycleCatalogBundleType(item.Sql))
            },
            "edge_cache_manifests" or "edge_runtime_state" => item with
            {
                Sql = AddInventoryLifecycleCatalogBundleType(item.Sql)
            },
            _ => item
        }).ToArray();

    /// <summary>
    /// Runs the inventory-lifecycle-catalog rebuild once. If its marker is already present, the
    /// method only validates the complete schema. Otherwise it turns foreign_keys off and
    /// legacy_alter_table on around the rebuild and always restores both to the values read
    /// beforehand.
    /// </summary>
    private static async Task EnsureInventoryLifecycleCatalogBundleMigrationAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        if (await HasMigrationAsync(
            connection,
            InventoryLifecycleCatalogBundleMigrationId,
            cancellationToken).ConfigureAwait(false))
        {
            await ValidateCompleteGenerationSchemaAsync(connection, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        bool foreignKeysEnabled = await ReadPragmaFlagAsync(
            connection,
            "foreign_keys",
            cancellationToken).ConfigureAwait(false);
        bool legacyAlterTableEnabled = await ReadPragmaFlagAsync(
            connection,
            "legacy_alter_table",
            cancellationToken).ConfigureAwait(false);
        try
        {
            await SetPragmaFlagAsync(connection, "foreign_keys", false, cancellationToken)
                .ConfigureAwait(false);
            await SetPragmaFlagAsync(
                connection,
                "legacy_alter_table",
                true,
                cancellationToken).ConfigureAwait(false);
            await RebuildInventoryLifecycleCatalogBundleCacheAsync(
                connection,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The nested try/finally makes sure foreign_keys is still restored when restoring
            // legacy_alter_table throws. CancellationToken.None keeps a cancelled token from
            // skipping either restore.
            try
            {
                await SetPragmaFlagAsync(
                    connection,
                    "legacy_alter_table",
                    legacyAlterTableEnabled,
                    CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                await SetPragmaFlagAsync(
                    connection,
                    "foreign_keys",
                    foreignKeysEnabled,
                    CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Swaps the existing bundle-type text for the inventory-lifecycle-catalog text in a CREATE
    /// statement through ReplaceTextExactlyOnce.
    /// </summary>
    private static string AddInventoryLifecycleCatalogBundleType(string sql)
        => ReplaceTextExactlyOnce(
            sql,
            ExistingInventoryAuthorityBundleType,
            InventoryLifecycleCatalogBundleType);

    /// <summary>
    /// Swaps the existing payload-constraint text in the same way. It is applied to SQL that has
    /// already had its bundle type replaced.
    /// </summary>
    private static string AddInventoryLifecycleCatalogPayloadConstraint(string sql)
        => ReplaceTextExactlyOnce(
            sql,
            ExistingInventoryAuthorityPayloadConstraint,
            InventoryLifecycleCatalogPayloadConstraint);

    /// <summary>
    /// Applies all missing migrations. Databases that already carry the
    /// generation schema only receive the later bundle migrations, while
    /// databases without it first receive the legacy schema, the encryption
    /// migration and the branch-scope rebuild.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // A null connection throws before any query runs.
        ArgumentNullException.ThrowIfNull(connection);

        // This check chooses the path. A database that already carries a generation marker or
        // generation objects must not go through the legacy create and encryption rebuild again.
        if (await HasGenerationMigrationOrArtifactsAsync(
            connection,
            cancellationToken).ConfigureAwait(false))
        {
            // The order of these steps must stay fixed. For example,
            // InventoryLifecycleCatalogGenerationSchemaObjects is derived from
            // PaymentRefundCurrentGenerationSchemaObjects, so the inventory step follows the
            // payment-refund step.
            await EnsureGenerationMigrationAsync(connection, cancellationToken)
                .ConfigureAwait(false);
            await EnsurePaymentBundleMigrationAsync(
                connection,
                cancellationToken).ConfigureAwait(false);
            await EnsurePaymentReversalTargetBundleMigrationAsync(
                connection,
                cancellationToken).ConfigureAwait(false);
            await EnsurePaymentReversalTargetsV2BundleMigrationAsync(
                connection,
                cancellationToken).ConfigureAwait(false);
            await EnsurePosFloorV3BundleMigrationAsync(
                connection,
                cancellationToken).ConfigureAwait(false);
            await EnsureCanonicalBundleMigrationAsync(
                connection,
                cancellationToken).ConfigureAwait(false);
            await EnsurePaymentStateReadBundleMigrationAsync(
                connection,
                cancellationToken).ConfigureAwait(false);
            await EnsurePaymentRefundCurrentBundleMigrationAsync(
                connection,
                cancellationToken).ConfigureAwait(false);
            await EnsureInventoryLifecycleCatalogBundleMigrationAsync(
                connection,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // This path runs for a database with no generation marker or generation objects. The
        // legacy create uses IF NOT EXISTS and INSERT OR IGNORE, so it is harmless when that
        // schema already exists.
        await ApplyLegacySchemaAsync(connection, cancellationToken)
            .ConfigureAwait(false);
        await EnsureEncryptionMigrationAsync(connection, cancellationToken)
            .ConfigureAwait(false);
        // The branch-scope rebuild is gated by its marker. Just before it runs, the columns must
        // match the non-branch encrypted set, so an unexpected layout stops the rebuild.
        if (!await HasMigrationAsync(
            connection,
            BranchScopeMigrationId,
            cancellationToken).ConfigureAwait(false))
        {
            await ValidateEncryptedSchemaAsync(
                connection,
                EncryptedColumnNames,
                cancellationToken).ConfigureAwait(false);
            await RebuildAsBranchScopedEncryptedCacheAsync(
                connection,
                cancellationToken).ConfigureAwait(false);
        }
        // This runs whether or not the rebuild just ran, so a database that was already
        // branch-scoped is also checked before the generation steps.
        await ValidateEncryptedSchemaAsync(
            connection,
            BranchScopedEncryptedColumnNames,
            cancellationToken).ConfigureAwait(false);
        await EnsureGenerationMigrationAsync(connection, cancellationToken)
            .ConfigureAwait(false);
        await EnsurePaymentBundleMigrationAsync(
            connection,
            cancellationToken).ConfigureAwait(false);
        await EnsurePaymentReversalTargetBundleMigrationAsync(
            connection,
            cancellationToken).ConfigureAwait(false);
        await EnsurePaymentReversalTargetsV2BundleMigrationAsync(
            connection,
            cancellationToken).ConfigureAwait(false);
        await EnsurePosFloorV3BundleMigrationAsync(
            connection,
            cancellationToken).ConfigureAwait(false);
        await EnsureCanonicalBundleMigrationAsync(
            connection,
            cancellationToken).ConfigureAwait(false);
        await EnsurePaymentStateReadBundleMigrationAsync(
            connection,
            cancellationToken).ConfigureAwait(false);
        await EnsurePaymentRefundCurrentBundleMigrationAsync(
            connection,
            cancellationToken).ConfigureAwait(false);
        await EnsureInventoryLifecycleCatalogBundleMigrationAsync(
            connection,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Validates an edge cache database that is already marked as current.
    /// An empty database receives the current schema and all compatibility
    /// markers in one immediate transaction; any other existing edge cache
    /// schema is rejected.
    /// </summary>
    internal static async Task ApplyCurrentSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // A null connection throws before any query runs.
        ArgumentNullException.ThrowIfNull(connection);

        // A database already carrying the newest marker is only validated. Nothing is created or
        // rewritten.
        if (await HasMigrationAsync(
                connection,
                InventoryLifecycleCatalogBundleMigrationId,
                cancellationToken).ConfigureAwait(false))
        {
            await ValidateCompleteGenerationSchemaAsync(connection, cancellationToken)
                .ConfigureAwait(false);
            return;
        }
        // Generation objects without the newest marker mean an older or partial schema.
        // Transforming it here is refused, so such a database is never altered by this path.
        if (await HasGenerationSchemaArtifactsAsync(
                connection,
                transaction: null,
                cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException(
                "The edge-cache schema is not attested as current and cannot be transformed during normal startup.");
        }

        // Passing deferred: false begins an immediate transaction, which takes the write lock up
        // front, so no other writer can start between the checks above and the creates.
        await using SqliteTransaction transaction = connection.BeginTransaction(
            deferred: false);
        try
        {
            // Creates every object of the newest schema, in list order.
            foreach (GenerationSchemaObject item
                in InventoryLifecycleCatalogGenerationSchemaObjects)
            {
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    item.Sql,
                    cancellationToken).ConfigureAwait(false);
            }
            // Writes one marker per compatibility id, so later marker checks for any of those
            // steps find them already applied.
            foreach (string migrationId in CurrentSchemaCompatibilityMigrationIds)
            {
                await InsertCurrentSchemaMarkerAsync(
                    connection,
                    transaction,
                    migrationId,
                    cancellationToken).ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Rollback uses CancellationToken.None so that a cancelled token still undoes the
            // partial creates. The original exception is rethrown.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
        // Validation runs after commit against the schema as stored, so a mismatch between the
        // creates and the expected list throws here.
        await ValidateCompleteGenerationSchemaAsync(connection, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts one marker row inside the caller's transaction. It uses a plain INSERT and requires
    /// exactly one affected row. A throw here rolls back every create made in
    /// ApplyCurrentSchemaAsync.
    /// </summary>
    private static async Task InsertCurrentSchemaMarkerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string migrationId,
        CancellationToken cancellationToken)
    {
        await using var marker = connection.CreateCommand();
        marker.Transaction = transaction;
        marker.CommandText = """
INSERT INTO schema_migrations (id, applied_at_utc)
VALUES ($migrationId, $appliedAtUtc);
""";
        marker.Parameters.AddWithValue("$migrationId", migrationId);
        marker.Parameters.AddWithValue(
            "$appliedAtUtc",
            DateTimeOffset.UtcNow.ToString("O"));
        if (await marker.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The current edge-cache schema marker was not written exactly once.");
        }
    }

    /// <summary>
    /// Creates the legacy cache schema when missing, applies the encryption
    /// migration once and validates the encrypted columns.
    /// </summary>
    internal static async Task ApplyEncryptedSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // This path stops at the encrypted, non-branch-scoped schema and checks only
        // EncryptedColumnNames.
        ArgumentNullException.ThrowIfNull(connection);

        await ApplyLegacySchemaAsync(connection, cancellationToken)
            .ConfigureAwait(false);
        await EnsureEncryptionMigrationAsync(connection, cancellationToken)
            .ConfigureAwait(false);
        await ValidateEncryptedSchemaAsync(
            connection,
            EncryptedColumnNames,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuild, scrub and marker run in that order. The marker is written last, so if the rebuild
    /// or scrub fails, the next run finds no marker and repeats both, which drops
    /// edge_cache_entries again.
    /// </summary>
    private static async Task EnsureEncryptionMigrationAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        if (await HasMigrationAsync(
            connection,
            EncryptionMigrationId,
            cancellationToken).ConfigureAwait(false))
        {
            return;
        }
        await RebuildAsEncryptedCacheAsync(connection, cancellationToken)
            .ConfigureAwait(false);
        // VACUUM cannot run inside a transaction, so the scrub runs after the rebuild's
        // transaction has committed.
        await PhysicallyScrubLegacyPagesAsync(connection, cancellationToken)
            .ConfigureAwait(false);
        await RecordEncryptionMigrationAsync(connection, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Creates the legacy plaintext cache table and its expiry index when
    /// missing and records the base migration marker in one transaction.
    /// </summary>
    internal static async Task ApplyLegacySchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // The parameterless BeginTransaction gives a deferred transaction. The table, index and
        // marker become visible together or not at all.
        await using SqliteTransaction transaction = connection.BeginTransaction();
        try
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The CHECK rules enforce formats in storage. The timestamps must be exactly 28
            // characters: 10 for the date, 1 for "T", 8 for the time, 1 for ".", 7 fraction digits
            // and 1 for "Z". datetime() on the first 19 characters rejects impossible values such
            // as a month of 13. Because the fixed width makes text order match time order,
            // fresh_until > issued and stale_until >= fresh_until can be compared as strings.
            command.CommandText = """
CREATE TABLE IF NOT EXISTS edge_cache_entries (
    bundle_type TEXT NOT NULL
        CHECK (
            length(bundle_type) BETWEEN 1 AND 128 AND
            bundle_type = lower(bundle_type) AND
            substr(bundle_type, 1, 1) GLOB '[a-z]' AND
            bundle_type NOT GLOB '*[^a-z0-9-]*'),
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    user_scope_sha256 TEXT NOT NULL
        CHECK (
            length(user_scope_sha256) = 64 AND
            user_scope_sha256 = lower(user_scope_sha256) AND
            user_scope_sha256 NOT GLOB '*[^0-9a-f]*'),
    role_version INTEGER NOT NULL CHECK (role_version > 0),
    contract_version INTEGER NOT NULL CHECK (contract_version > 0),
    snapshot_version TEXT NOT NULL
        CHECK (length(snapshot_version) BETWEEN 1 AND 128),
    issued_at_utc TEXT NOT NULL
        CHECK (
            length(issued_at_utc) = 28 AND
            issued_at_utc GLOB
                '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
            datetime(substr(issued_at_utc, 1, 19) || 'Z') IS NOT NULL),
    fresh_until_utc TEXT NOT NULL
        CHECK (
            length(fresh_until_utc) = 28 AND
            fresh_until_utc GLOB
                '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
            datetime(substr(fresh_until_utc, 1, 19) || 'Z') IS NOT NULL AND
            fresh_until_utc > issued_at_utc),
    stale_until_utc TEXT NOT NULL
        CHECK (
            length(stale_until_utc) = 28 AND
            stale_until_utc GLOB
                '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
            datetime(substr(stale_until_utc, 1, 19) || 'Z') IS NOT NULL AND
            stale_until_utc >= fresh_until_utc),
    payload_sha256 TEXT NOT NULL
        CHECK (
            length(payload_sha256) = 64 AND
            payload_sha256 = lower(payload_sha256) AND
            payload_sha256 NOT GLOB '*[^0-9a-f]*'),
    signing_key_id TEXT NOT NULL
        CHECK (
            length(signing_key_id) BETWEEN 1 AND 80 AND
            signing_key_id = lower(signing_key_id) AND
            signing_key_id NOT GLOB '*[^a-z0-9._-]*'),
    response_etag TEXT NOT NULL
        CHECK (
            length(response_etag) = 66 AND
            substr(response_etag, 1, 1) = '"' AND
            substr(response_etag, 66, 1) = '"'),
    response_sha256 TEXT NOT NULL
        CHECK (
            length(response_sha256) = 64 AND
            response_sha256 = lower(response_sha256) AND
            response_sha256 NOT GLOB '*[^0-9a-f]*' AND
            response_etag = '"' || response_sha256 || '"'),
    response_json_utf8 BLOB NOT NULL
        CHECK (
            typeof(response_json_utf8) = 'blob' AND
            length(response_json_utf8) BETWEEN 1 AND 100663296),
    verified_at_utc TEXT NOT NULL
        CHECK (
            length(verified_at_utc) = 28 AND
            verified_at_utc GLOB
                '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
            datetime(substr(verified_at_utc, 1, 19) || 'Z') IS NOT NULL),
    PRIMARY KEY (
        bundle_type,
        business_id,
        user_scope_sha256,
        role_version)
);

CREATE INDEX IF NOT EXISTS ix_edge_cache_entries_expiry
ON edge_cache_entries (
    stale_until_utc,
    issued_at_utc,
    bundle_type,
    business_id,
    user_scope_sha256,
    role_version);

INSERT OR IGNORE INTO schema_migrations (id, applied_at_utc)
VALUES ($migrationId, $appliedAtUtc);
""";
            // INSERT OR IGNORE makes the base marker idempotent, so rerunning this method leaves
            // the existing row in place.
            command.Parameters.AddWithValue("$migrationId", MigrationId);
            command.Parameters.AddWithValue(
                "$appliedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));
            // The one command runs all three statements. The table and index use IF NOT EXISTS, so
            // an existing schema is left untouched.
            await command.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Rollback uses CancellationToken.None so that cancellation cannot leave the
            // transaction open, and the original exception is rethrown.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// With secure_delete enabled, zeroes and deletes the legacy payload
    /// BLOBs without reading them, drops the legacy table and index and
    /// creates the encrypted table, all in one immediate transaction.
    /// </summary>
    private static async Task RebuildAsEncryptedCacheAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // secure_delete is set before the transaction so that SQLite overwrites deleted content
        // with zeros instead of leaving it in free pages.
        await SetAndVerifySecureDeleteAsync(connection, cancellationToken)
            .ConfigureAwait(false);

        // An immediate transaction takes the write lock at the start, so the wipe, drop and create
        // happen as one unit.
        await using SqliteTransaction transaction = connection.BeginTransaction(
            deferred: false);
        try
        {
            // The wipe runs only when the plaintext column exists, so the rebuild still runs
            // cleanly on a table that lacks it.
            if (await HasColumnAsync(
                connection,
                transaction,
                "response_json_utf8",
                cancellationToken).ConfigureAwait(false))
            {
                // zeroblob(length(...)) overwrites each payload with zeros of the same size
                // without reading it. For example, a 500-byte payload becomes 500 zero bytes, and
                // then the row is deleted.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    """
UPDATE edge_cache_entries
SET response_json_utf8 =
    zeroblob(length(response_json_utf8));
DELETE FROM edge_cache_entries;
""",
                    cancellationToken).ConfigureAwait(false);
            }

            // The index is dropped before its table, and IF EXISTS tolerates either one being
            // absent.
            await ExecuteNonQueryAsync(
                connection,
                transaction,
                """
DROP INDEX IF EXISTS ix_edge_cache_entries_expiry;
DROP TABLE IF EXISTS edge_cache_entries;
""",
                cancellationToken).ConfigureAwait(false);
            // Creates the encrypted table in the same transaction, so a failure here rolls back
            // the wipe and drop as well.
            await ExecuteNonQueryAsync(
                connection,
                transaction,
                CreateEncryptedSchemaWithoutBranchSql,
                cancellationToken).ConfigureAwait(false);

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Verifies a truncating WAL checkpoint, runs VACUUM so that freed legacy
    /// pages are rewritten, and verifies the truncating checkpoint again.
    /// </summary>
    private static async Task PhysicallyScrubLegacyPagesAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // The checkpoint runs first to move WAL frames holding legacy content into the main file
        // and empty the WAL. VACUUM then rewrites the database into fresh pages, and the last
        // checkpoint truncates the WAL that VACUUM itself wrote.
        await VerifyWalCheckpointTruncatedAsync(connection, cancellationToken)
            .ConfigureAwait(false);
        // A null transaction is required because SQLite refuses VACUUM inside an open transaction.
        await ExecuteNonQueryAsync(
            connection,
            transaction: null,
            "VACUUM;",
            cancellationToken).ConfigureAwait(false);
        await VerifyWalCheckpointTruncatedAsync(connection, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the encryption marker after the rebuild and scrub have finished, which is what lets
    /// EnsureEncryptionMigrationAsync skip later runs.
    /// </summary>
    private static async Task RecordEncryptionMigrationAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await RecordMigrationAsync(
            connection,
            EncryptionMigrationId,
            "encrypted edge bundle cache migration",
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts one marker in its own immediate transaction. If the id is already present, OR IGNORE
    /// affects 0 rows, which throws with the description in the message and rolls back. For
    /// example, the encryption marker error reads "The encrypted edge bundle cache migration marker
    /// was not written exactly once."
    /// </summary>
    private static async Task RecordMigrationAsync(
        SqliteConnection connection,
        string migrationId,
        string description,
        CancellationToken cancellationToken)
    {
        await using SqliteTransaction transaction = connection.BeginTransaction(
            deferred: false);
        try
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT OR IGNORE INTO schema_migrations (
    id,
    applied_at_utc)
VALUES ($migrationId, $appliedAtUtc);
""";
            command.Parameters.AddWithValue("$migrationId", migrationId);
            command.Parameters.AddWithValue(
                "$appliedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));

            if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                throw new InvalidDataException(
                    $"The {description} marker was not written exactly once.");
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None keeps cancellation from blocking the rollback, and the
            // exception is rethrown to the caller.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
