/*
 * Upgrades the local edge bundle cache's SQLite schema so that it accepts newer payment-related
 * bundle types, and checks that the result is consistent. The schema-text helpers take the SQL of
 * a predecessor schema and splice in new bundle-type names and size clauses, building the expected
 * schema for each step: FloorScreenRead → V3 → PaymentStateRead, and V2 → PosFloorV3. The Ensure
 * methods check the schema_migrations markers to decide whether a step has already run. The
 * Upgrade methods set foreign_keys and legacy_alter_table outside any transaction, rebuild the
 * tables, and restore both flags afterwards. The rename, drop and check helpers work inside the
 * rebuild's transaction.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static partial class LocalNodeEdgeBundleCacheMigration
{
    /// <summary>
    /// Runs in two stages. It first widens the bundle_type IN list, then appends two OR clauses
    /// after the open-orders size clause. Each new clause caps response_bytes for
    /// pos-payment-reversal-targets-v1 and pos-discount-ledger-v1 at the same 2097152 already used
    /// for open orders. The search text includes its newlines and indentation, so it only matches
    /// when the predecessor SQL has exactly that layout.
    /// </summary>
    private static string ExpandPaymentReversalTargetReceiptSchema(string sql)
    {
        return ReplaceTextExactlyOnce(
            ExpandPaymentReversalTargetBundleTypes(sql),
            "(bundle_type =\n                                'pos-payment-open-orders-v1' AND\n                             response_bytes <= 2097152)",
            "(bundle_type =\n                                'pos-payment-open-orders-v1' AND\n                             response_bytes <= 2097152) OR\n                            (bundle_type =\n                                'pos-payment-reversal-targets-v1' AND\n                             response_bytes <= 2097152) OR\n                            (bundle_type =\n                                'pos-discount-ledger-v1' AND\n                             response_bytes <= 2097152)");
    }

    /// <summary>
    /// Inserts the reversal-targets and discount-ledger types right after
    /// 'pos-payment-open-orders-v1'. Because the anchor is the closing "))" of the IN list, the new
    /// names always land at the end of that list.
    /// </summary>
    private static string ExpandPaymentReversalTargetBundleTypes(string sql)
    {
        return ReplaceTextExactlyOnce(
            sql,
            "'pos-payment-open-orders-v1'))",
            "'pos-payment-open-orders-v1',\n                    'pos-payment-reversal-targets-v1',\n                    'pos-discount-ledger-v1'))");
    }

    /// <summary>
    /// Turns the plain bundle_type column definition into one with a CHECK constraint. The
    /// constraint allows eight bundle types, from pos-bootstrap-v1 through pos-discount-ledger-v1.
    /// The anchor includes the trailing comma, so the rewritten text keeps the comma after the
    /// closing parentheses of the CHECK.
    /// </summary>
    private static string ConstrainPaymentReversalTargetManifestSchema(string sql)
    {
        return ReplaceTextExactlyOnce(
            sql,
            "bundle_type TEXT NOT NULL,",
            "bundle_type TEXT NOT NULL\n                CHECK (bundle_type IN (\n                    'pos-bootstrap-v1',\n                    'pos-catalog-v1',\n                    'pos-floor-v1',\n                    'pos-floor-v2',\n                    'pos-payment-policy-v1',\n                    'pos-payment-open-orders-v1',\n                    'pos-payment-reversal-targets-v1',\n                    'pos-discount-ledger-v1')),");
    }

    /// <summary>
    /// Moves each generation table aside under its name plus PaymentReversalTargetMigrationSuffix,
    /// so that fresh tables can be created under the original names. It must run inside the rebuild
    /// transaction, after legacy_alter_table is switched on, so that references held by other
    /// objects are not rewritten to the renamed copies.
    /// </summary>
    private static async Task RenamePaymentGenerationTablesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        foreach (var table in GenerationTableNames)
        {
            await ExecuteNonQueryAsync(
                connection,
                transaction,
                $"ALTER TABLE {table} RENAME TO {table}{PaymentReversalTargetMigrationSuffix};",
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Removes the renamed copies that RenamePaymentGenerationTablesAsync left behind. It should
    /// only run once their rows have been copied into the new tables.
    /// </summary>
    private static async Task DropPaymentGenerationTablesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Walks GenerationTableNames from last to first, the reverse of the rename order, so a
        // table listed later is dropped before the tables listed ahead of it.
        for (var index = GenerationTableNames.Length - 1; index >= 0; index--)
        {
            await ExecuteNonQueryAsync(
                connection,
                transaction,
                $"DROP TABLE {GenerationTableNames[index]}{PaymentReversalTargetMigrationSuffix};",
                cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task EnsureNoDatabaseForeignKeyViolationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA foreign_key_check;";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // Any first row means at least one violation. The migration is aborted by throwing, and
        // the caller's transaction can then be rolled back.
        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            throw new InvalidDataException(
                "The payment reversal-target bundle cache migration contains a foreign-key violation.");
    }

    /// <summary>
    /// Runs SQLite's full integrity check inside the migration transaction, so that the rebuilt
    /// tables are verified before commit.
    /// </summary>
    private static async Task EnsureDatabaseIntegrityAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // A healthy database returns a single row with the value "ok". A damaged one returns one
        // or more rows of messages instead, and ExecuteScalar sees only the first of them.
        command.CommandText = "PRAGMA integrity_check;";
        var result = Convert.ToString(
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
        // A null scalar becomes a string that is not "ok", so it fails here just like a message
        // row would.
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "The payment reversal-target bundle cache migration failed its integrity check.");
    }

    private static async Task<bool> ReadPragmaFlagAsync(
        SqliteConnection connection,
        string pragmaName,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA {pragmaName};";
        var value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToInt32(value) == 1;
    }

    private static async Task SetPragmaFlagAsync(
        SqliteConnection connection,
        string pragmaName,
        bool enabled,
        CancellationToken cancellationToken)
    {
        await ExecuteNonQueryAsync(
            connection,
            null,
            $"PRAGMA {pragmaName} = {(enabled ? "ON" : "OFF")};",
            cancellationToken).ConfigureAwait(false);
        if (await ReadPragmaFlagAsync(connection, pragmaName, cancellationToken).ConfigureAwait(false) != enabled)
            throw new InvalidDataException($"SQLite refused to set PRAGMA {pragmaName}.");
    }

    /// <summary>
    /// Expression-bodied, so each access rebuilds the whole array through
    /// CreatePaymentReversalTargetsV2GenerationSchema instead of returning a cached one.
    /// </summary>
    private static GenerationSchemaObject[] PaymentReversalTargetsV2GenerationSchemaObjects =>
        CreatePaymentReversalTargetsV2GenerationSchema();

    /// <summary>
    /// Gate for the V2 step. Exactly one marker row means the step is done. Zero rows means it runs
    /// now. Any other count stops startup rather than guessing.
    /// </summary>
    private static async Task EnsurePaymentReversalTargetsV2BundleMigrationAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var existingMarkerCount = await ReadPaymentReversalTargetsV2MarkerCountAsync(
                connection,
                null,
                cancellationToken)
            .ConfigureAwait(false);
        if (existingMarkerCount == 1)
            return;
        // A count of two or more cannot come from a normal run. It is reported as ambiguous
        // instead of being treated as done.
        if (existingMarkerCount != 0)
            throw new InvalidDataException(
                "The payment reversal-targets V2 cache migration marker count is ambiguous.");

        await UpgradePaymentReversalTargetsV2BundleCacheAsync(
                connection,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task UpgradePaymentReversalTargetsV2BundleCacheAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var foreignKeysEnabled = await ReadPragmaFlagAsync(
                connection,
                "foreign_keys",
                cancellationToken)
            .ConfigureAwait(false);
        var legacyAlterTableEnabled = await ReadPragmaFlagAsync(
                connection,
                "legacy_alter_table",
                cancellationToken)
            .ConfigureAwait(false);
        try
        {
            // Order matters here. Both flags are set before the rebuild opens its transaction,
            // because foreign_keys cannot be changed once a transaction is active. With foreign
            // keys off and legacy_alter_table on, SQLite leaves REFERENCES clauses in other tables
            // pointing at the original names when a table is renamed.
            await SetPragmaFlagAsync(connection, "foreign_keys", false, cancellationToken)
                .ConfigureAwait(false);
            await SetPragmaFlagAsync(connection, "legacy_alter_table", true, cancellationToken)
                .ConfigureAwait(false);
            await RebuildPaymentReversalTargetsV2BundleCacheAsync(connection, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // The restore steps are nested so that a failure while restoring legacy_alter_table
            // still lets foreign_keys be restored. CancellationToken.None is used so that a
            // cancelled caller cannot leave the connection with foreign keys disabled.
            try
            {
                await SetPragmaFlagAsync(
                        connection,
                        "legacy_alter_table",
                        legacyAlterTableEnabled,
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
            finally
            {
                await SetPragmaFlagAsync(
                        connection,
                        "foreign_keys",
                        foreignKeysEnabled,
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Derives the V2 expected schema from the PaymentReversalTargetGenerationSchemaObjects set.
    /// Each object is copied with a `with` expression. Entries, manifests, download receipts and
    /// runtime state get their SQL rewritten, and every other object keeps its SQL as is.
    /// </summary>
    private static GenerationSchemaObject[] CreatePaymentReversalTargetsV2GenerationSchema()
    {
        return PaymentReversalTargetGenerationSchemaObjects
            .Select(item => item with
            {
                Sql = item.Name switch
                {
                    "edge_cache_entries" => ExpandPaymentReversalTargetsV2EntrySchema(
                        item.Sql),
                    "edge_cache_manifests" => ExpandPaymentReversalTargetsV2BundleTypeAllowlist(
                        item.Sql),
                    "edge_cache_download_receipts" => ExpandPaymentReversalTargetsV2ReceiptSchema(
                        item.Sql),
                    "edge_runtime_state" => ExpandPaymentReversalTargetsV2BundleTypeAllowlist(
                        item.Sql),
                    _ => item.Sql
                }
            })
            .ToArray();
    }

    /// <summary>
    /// First widens the IN list, then inserts two size clauses for entries between the
    /// reversal-targets-v1 clause and the discount-ledger clause. pos-payment-reversal-targets-v2
    /// is capped at 2097152 and pos-cash-shift-lifecycle-snapshot-v1 at 196608. The cap is measured
    /// as length(response_ciphertext).
    /// </summary>
    private static string ExpandPaymentReversalTargetsV2EntrySchema(string sql)
    {
        return ReplaceTextExactlyOnce(
            ExpandPaymentReversalTargetsV2BundleTypeAllowlist(sql),
            "(bundle_type = 'pos-payment-reversal-targets-v1' AND\n                         length(response_ciphertext) <= 2097152) OR\n                        (bundle_type = 'pos-discount-ledger-v1' AND",
            "(bundle_type = 'pos-payment-reversal-targets-v1' AND\n                         length(response_ciphertext) <= 2097152) OR\n                        (bundle_type = 'pos-payment-reversal-targets-v2' AND\n                         length(response_ciphertext) <= 2097152) OR\n                        (bundle_type = 'pos-cash-shift-lifecycle-snapshot-v1' AND\n                         length(response_ciphertext) <= 196608) OR\n                        (bundle_type = 'pos-discount-ledger-v1' AND");
    }

    /// <summary>
    /// Applies the same two additions as the entry schema, but to download receipts, where the cap
    /// is on response_bytes instead of ciphertext length. The v2 limit is again 2097152 and the
    /// cash-shift snapshot limit is 196608.
    /// </summary>
    private static string ExpandPaymentReversalTargetsV2ReceiptSchema(string sql)
    {
        return ReplaceTextExactlyOnce(
            ExpandPaymentReversalTargetsV2BundleTypeAllowlist(sql),
            "(bundle_type =\n                                'pos-payment-reversal-targets-v1' AND\n                             response_bytes <= 2097152) OR\n                            (bundle_type =\n                                'pos-discount-ledger-v1' AND",
            "(bundle_type =\n                                'pos-payment-reversal-targets-v1' AND\n                             response_bytes <= 2097152) OR\n                            (bundle_type =\n                                'pos-payment-reversal-targets-v2' AND\n                             response_bytes <= 2097152) OR\n                            (bundle_type =\n                                'pos-cash-shift-lifecycle-snapshot-v1' AND\n                             response_bytes <= 196608) OR\n                            (bundle_type =\n                                'pos-discount-ledger-v1' AND");
    }

    /// <summary>
    /// Inserts pos-payment-reversal-targets-v2 and pos-cash-shift-lifecycle-snapshot-v1 into the IN
    /// list, between reversal-targets-v1 and discount-ledger-v1. The anchor requires those two
    /// names to be adjacent and to close the list.
    /// </summary>
    private static string ExpandPaymentReversalTargetsV2BundleTypeAllowlist(string sql)
    {
        return ReplaceTextExactlyOnce(
            sql,
            "'pos-payment-reversal-targets-v1',\n                    'pos-discount-ledger-v1'))",
            "                    'pos-payment-reversal-targets-v1',\n                    'pos-payment-reversal-targets-v2',\n                    'pos-cash-shift-lifecycle-snapshot-v1',\n                    'pos-discount-ledger-v1'))");
    }

    /// <summary>
    /// Compares the live schema objects with the V2 expected set, then checks the rows against it.
    /// Both steps read through the given transaction, so the tables the rebuild has just created
    /// are visible.
    /// </summary>
    private static async Task ValidatePaymentReversalTargetsV2SchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        ValidateGenerationSchemaObjects(
            await ReadGenerationSchemaObjectsAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false),
            PaymentReversalTargetsV2GenerationSchemaObjects,
            true);
        await ValidateGenerationRowsAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Counts the schema_migrations rows for the V2 migration id. The id is bound as a parameter,
    /// and COUNT(*) always returns a single number, which is 0 when the step has not run.
    /// </summary>
    private static async Task<long> ReadPaymentReversalTargetsV2MarkerCountAsync(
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
        command.Parameters.AddWithValue("$migrationId", PaymentReversalTargetsV2BundleMigrationId);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(value);
    }

    /// <summary>
    /// Renames every generation table with PaymentReversalTargetsV2MigrationSuffix. The pattern is
    /// the same as the earlier rename step, but with its own suffix, so copies left by different
    /// steps can never collide.
    /// </summary>
    private static async Task RenamePaymentReversalTargetsV2GenerationTablesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        foreach (var table in GenerationTableNames)
        {
            await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    $"ALTER TABLE {table} RENAME TO {table}{PaymentReversalTargetsV2MigrationSuffix};",
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Drops the tables that carry the V2 suffix, in reverse list order, once their contents have
    /// been moved into the rebuilt tables.
    /// </summary>
    private static async Task DropPaymentReversalTargetsV2GenerationTablesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        for (var index = GenerationTableNames.Length - 1; index >= 0; index--)
        {
            await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    $"DROP TABLE {GenerationTableNames[index]}{PaymentReversalTargetsV2MigrationSuffix};",
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// V3 expected schema, derived from the FloorScreenRead objects. Entries and receipts get both
    /// the bundle type and a size clause, manifests and runtime state get only the bundle type, and
    /// all other objects are unchanged.
    /// </summary>
    private static GenerationSchemaObject[] PaymentReversalTargetsV3GenerationSchemaObjects =>
        FloorScreenReadGenerationSchemaObjects.Select(item => item with
        {
            Sql = item.Name switch
            {
                "edge_cache_entries" => AddPaymentReversalTargetsV3EntrySchema(item.Sql),
                "edge_cache_download_receipts" => AddPaymentReversalTargetsV3ReceiptSchema(item.Sql),
                "edge_cache_manifests" or "edge_runtime_state" => AddPaymentReversalTargetsV3BundleType(item.Sql),
                _ => item.Sql
            }
        }).ToArray();

    /// <summary>
    /// Gate for the V3 step. If the later PaymentStateRead migration is already recorded, V3 must
    /// be in place beneath it, so only the complete schema is validated.
    /// </summary>
    private static async Task EnsurePaymentReversalTargetsV3BundleMigrationAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // This check comes before the V3 marker check, so a cache that has already gone past V3 is
        // never rebuilt back toward the V3 shape.
        if (await HasMigrationAsync(
                connection, PaymentStateReadBundleMigrationId, cancellationToken)
            .ConfigureAwait(false))
        {
            await ValidateCompleteGenerationSchemaAsync(connection, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var existingMarkerCount = await ReadPaymentReversalTargetsV3MarkerCountAsync(
                connection,
                null,
                cancellationToken)
            .ConfigureAwait(false);
        // With one marker the step is done. The complete schema is still validated, so drift after
        // the migration is caught at startup.
        if (existingMarkerCount == 1)
        {
            await ValidateCompleteGenerationSchemaAsync(connection, cancellationToken)
                .ConfigureAwait(false);
            return;
        }
        // Two or more markers are treated as corruption, the same as in the V2 gate.
        if (existingMarkerCount != 0)
            throw new InvalidDataException(
                "The payment reversal-targets V3 cache migration marker count is ambiguous.");

        await UpgradePaymentReversalTargetsV3BundleCacheAsync(
                connection,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Same save, set, rebuild and restore pattern as the V2 upgrade, but delegating to the V3
    /// rebuild. Cancellation only applies before restoring begins.
    /// </summary>
    private static async Task UpgradePaymentReversalTargetsV3BundleCacheAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var foreignKeysEnabled = await ReadPragmaFlagAsync(
                connection,
                "foreign_keys",
                cancellationToken)
            .ConfigureAwait(false);
        var legacyAlterTableEnabled = await ReadPragmaFlagAsync(
                connection,
                "legacy_alter_table",
                cancellationToken)
            .ConfigureAwait(false);
        try
        {
            await SetPragmaFlagAsync(connection, "foreign_keys", false, cancellationToken)
                .ConfigureAwait(false);
            await SetPragmaFlagAsync(connection, "legacy_alter_table", true, cancellationToken)
                .ConfigureAwait(false);
            await RebuildPaymentReversalTargetsV3BundleCacheAsync(connection, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            try
            {
                await SetPragmaFlagAsync(
                        connection,
                        "legacy_alter_table",
                        legacyAlterTableEnabled,
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
            finally
            {
                await SetPragmaFlagAsync(
                        connection,
                        "foreign_keys",
                        foreignKeysEnabled,
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Adds the V3 bundle type first, then replaces ExistingEntrySizeSequence with
    /// V3EntrySizeSequence. The size anchor must still be found exactly as written after the first
    /// change.
    /// </summary>
    private static string AddPaymentReversalTargetsV3EntrySchema(string sql)
    {
        return ReplaceTextExactlyOnce(
            AddPaymentReversalTargetsV3BundleType(sql),
            ExistingEntrySizeSequence,
            V3EntrySizeSequence);
    }

    /// <summary>
    /// Works like the entry version, but swaps the receipt size sequence, whose limits are written
    /// against response_bytes.
    /// </summary>
    private static string AddPaymentReversalTargetsV3ReceiptSchema(string sql)
    {
        return ReplaceTextExactlyOnce(
            AddPaymentReversalTargetsV3BundleType(sql),
            ExistingReceiptSizeSequence,
            V3ReceiptSizeSequence);
    }

    /// <summary>
    /// The single bundle-type splice shared by all four V3 rewrites. It swaps
    /// ExistingBundleTypeSequence for V3BundleTypeSequence.
    /// </summary>
    private static string AddPaymentReversalTargetsV3BundleType(string sql)
    {
        return ReplaceTextExactlyOnce(
            sql,
            ExistingBundleTypeSequence,
            V3BundleTypeSequence);
    }

    /// <summary>
    /// Checks that the database matches the FloorScreenRead schema, which is what V3 is built from,
    /// before any table is renamed.
    /// </summary>
    private static async Task ValidatePaymentReversalTargetsV3PredecessorAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        ValidateGenerationSchemaObjects(
            await ReadGenerationSchemaObjectsAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false),
            FloorScreenReadGenerationSchemaObjects,
            true);
        await ValidateGenerationRowsAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Checks the rebuilt database against the V3 expected set, including its rows, inside the
    /// migration transaction.
    /// </summary>
    private static async Task ValidatePaymentReversalTargetsV3SchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        ValidateGenerationSchemaObjects(
            await ReadGenerationSchemaObjectsAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false),
            PaymentReversalTargetsV3GenerationSchemaObjects,
            true);
        await ValidateGenerationRowsAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The V3 version of the marker count query, bound to
    /// PaymentReversalTargetsV3BundleMigrationId.
    /// </summary>
    private static async Task<long> ReadPaymentReversalTargetsV3MarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT COUNT(*) FROM schema_migrations WHERE id = $migrationId;
            """;
        command.Parameters.AddWithValue("$migrationId", PaymentReversalTargetsV3BundleMigrationId);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(value);
    }

    /// <summary>
    /// Writes its suffix, _payment_reversal_targets_v3_bundle_0077, directly in the SQL. The drop
    /// helper below must use the same text, or the renamed copies will not be found.
    /// </summary>
    private static async Task RenamePaymentReversalTargetsV3GenerationTablesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        foreach (var table in GenerationTableNames)
            await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    $"ALTER TABLE {table} RENAME TO {table}_payment_reversal_targets_v3_bundle_0077;",
                    cancellationToken)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Drops the tables with the V3 suffix, last listed first.
    /// </summary>
    private static async Task DropPaymentReversalTargetsV3GenerationTablesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        for (var index = GenerationTableNames.Length - 1; index >= 0; index--)
            await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    $"DROP TABLE {GenerationTableNames[index]}_payment_reversal_targets_v3_bundle_0077;",
                    cancellationToken)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// PaymentStateRead expected schema, built on top of V3. Entries and receipts must contain the
    /// payments-read type twice, and manifests and runtime state once. Those counts are passed on
    /// so any difference in the predecessor stops the migration.
    /// </summary>
    private static GenerationSchemaObject[] PaymentStateReadGenerationSchemaObjects =>
        PaymentReversalTargetsV3GenerationSchemaObjects.Select(item => item with
        {
            Sql = item.Name switch
            {
                "edge_cache_entries" or "edge_cache_download_receipts" =>
                    AddPaymentStateReadBundleType(item.Sql, 2),
                "edge_cache_manifests" or "edge_runtime_state" =>
                    AddPaymentStateReadBundleType(item.Sql, 1),
                _ => item.Sql
            }
        }).ToArray();

    internal static async Task EnsurePaymentStateReadBundleMigrationAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        if (await HasMigrationAsync(connection, PaymentStateReadBundleMigrationId, cancellationToken)
            .ConfigureAwait(false))
        {
            await ValidateCompleteGenerationSchemaAsync(connection, cancellationToken)
                .ConfigureAwait(false);
            return;
        }
        // The original flag values are captured before anything changes, so that the finally block
        // can restore exactly what the caller had.
        var foreignKeysEnabled = await ReadPragmaFlagAsync(
                connection, "foreign_keys", cancellationToken).ConfigureAwait(false);
        var legacyAlterTableEnabled = await ReadPragmaFlagAsync(
                connection, "legacy_alter_table", cancellationToken).ConfigureAwait(false);
        try
        {
            // Foreign keys are disabled first, then legacy ALTER is enabled. Each setting is
            // confirmed by reading it back, and both happen before
            // RebuildPaymentStateReadBundleCacheAsync starts its transaction.
            await SetPragmaFlagAsync(connection, "foreign_keys", false, cancellationToken)
                .ConfigureAwait(false);
            await SetPragmaFlagAsync(connection, "legacy_alter_table", true, cancellationToken)
                .ConfigureAwait(false);
            await RebuildPaymentStateReadBundleCacheAsync(connection, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            try
            {
                await SetPragmaFlagAsync(
                        connection,
                        "legacy_alter_table",
                        legacyAlterTableEnabled,
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
            finally
            {
                await SetPragmaFlagAsync(
                        connection,
                        "foreign_keys",
                        foreignKeysEnabled,
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Inserts the payment-state-read type right after every occurrence of PaymentsReadBundleType.
    /// For example, entry SQL with two occurrences and an expected count of 2 gets both replaced,
    /// while a count of 1 or 3 throws before any text changes.
    /// </summary>
    private static string AddPaymentStateReadBundleType(string sql, int expectedOccurrences)
    {
        // If the new type is already present, the predecessor is not the expected one. Rejecting
        // it also stops the same insertion from being applied twice.
        if (sql.Contains(PaymentStateReadBundleType, StringComparison.Ordinal))
            throw new InvalidDataException(
                "The payment-state read cache predecessor already contains the new bundle type.");
        var occurrences = 0;
        var searchStart = 0;
        // Each match moves the search past the whole matched text, so overlapping matches are not
        // counted and the loop ends once IndexOf returns -1.
        while ((searchStart = sql.IndexOf(
                    PaymentsReadBundleType, searchStart, StringComparison.Ordinal))
                >= 0)
        {
            occurrences++;
            searchStart += PaymentsReadBundleType.Length;
        }
        // A count different from the caller's expectation means the schema text has changed from
        // what this rewrite assumes.
        if (occurrences != expectedOccurrences)
            throw new InvalidDataException(
                "The payment-state read cache predecessor schema drifted.");
        // String.Replace changes every occurrence, which is why the count check above is what
        // limits this to the expected number of places.
        return sql.Replace(
            PaymentsReadBundleType,
            "'pos-payments-read-v1',\n                    'pos-payment-state-read-v1',",
            StringComparison.Ordinal);
    }

    /// <summary>
    /// PosFloorV3 expected schema, derived from the V2 set. Entries, receipts and runtime state are
    /// expanded, while manifests and all other objects keep their V2 SQL.
    /// </summary>
    private static GenerationSchemaObject[] PosFloorV3GenerationSchemaObjects =>
        PaymentReversalTargetsV2GenerationSchemaObjects.Select(item => item with
        {
            Sql = item.Name switch
            {
                "edge_cache_entries" or "edge_cache_download_receipts" or "edge_runtime_state" =>
                    ExpandPosFloorV3BundleType(item.Sql),
                _ => item.Sql
            }
        }).ToArray();

    /// <summary>
    /// Unlike the other gates, this one reads no marker count and does no validation when the
    /// migration is already recorded. It only checks whether the PosFloorV3 id is present.
    /// </summary>
    private static async Task EnsurePosFloorV3BundleMigrationAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // If the id is already recorded, the method returns straight away. Otherwise control
        // passes to UpgradePosFloorV3BundleCacheAsync.
        if (await HasMigrationAsync(
                connection,
                PosFloorV3BundleMigrationId,
                cancellationToken)
            .ConfigureAwait(false))
        {
            return;
        }

        await UpgradePosFloorV3BundleCacheAsync(connection, cancellationToken)
            .ConfigureAwait(false);
    }
}
