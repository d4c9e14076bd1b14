using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static partial class LocalNodeEdgeBundleCacheMigration
{
    /// <summary>
    /// Recomputed on every access from the PosFloorV3 templates. Entries get the bundle type column
    /// rewrite and then the ciphertext column rewrite. Manifests and runtime state get only the
    /// bundle type rewrite. Receipts get the bundle type rewrite and then the response bytes
    /// rewrite. Other objects pass through unchanged. A rewrite that cannot find its anchors
    /// exactly once throws InvalidDataException, so reading this property fails as soon as the base
    /// templates stop matching.
    /// </summary>
    private static GenerationSchemaObject[] CanonicalGenerationSchemaObjects =>
        PosFloorV3GenerationSchemaObjects
            .Select(item => item.Name switch
            {
                "edge_cache_entries" => item with
                {
                    Sql = RewriteCanonicalEntriesSchema(item.Sql),
                },
                "edge_cache_manifests"
                    or "edge_runtime_state" => item with
                    {
                        Sql = RewriteCanonicalBundleTypeColumn(item.Sql),
                    },
                "edge_cache_download_receipts" => item with
                {
                    Sql = RewriteCanonicalReceiptsSchema(item.Sql),
                },
                _ => item,
            })
            .ToArray();

    /// <summary>
    /// Runs the canonical step if its marker is absent, and in every case continues to the floor
    /// screen read step. One call therefore drives every later step in the chain.
    /// </summary>
    private static async Task EnsureCanonicalBundleMigrationAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // With the marker already recorded, the rebuild is skipped, but later steps still have to
        // be checked.
        if (await HasMigrationAsync(
                connection,
                CanonicalBundleMigrationId,
                cancellationToken).ConfigureAwait(false))
        {
            await EnsureFloorScreenReadBundleMigrationAsync(
                connection,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // The canonical rebuild must finish before the floor screen read step, whose templates are
        // derived from the canonical ones.
        await UpgradeCanonicalBundleCacheAsync(
            connection,
            cancellationToken).ConfigureAwait(false);
        await EnsureFloorScreenReadBundleMigrationAsync(
            connection,
            cancellationToken).ConfigureAwait(false);
    }

    private static async Task UpgradeCanonicalBundleCacheAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var foreignKeysEnabled = await ReadPragmaFlagAsync(
            connection,
            "foreign_keys",
            cancellationToken).ConfigureAwait(false);
        var legacyAlterTableEnabled = await ReadPragmaFlagAsync(
            connection,
            "legacy_alter_table",
            cancellationToken).ConfigureAwait(false);

        try
        {
            // With foreign keys off, renaming, recreating and dropping the referenced tables
            // cannot fail or cascade partway through the rebuild.
            await SetPragmaFlagAsync(
                    connection,
                    "foreign_keys",
                    enabled: false,
                    cancellationToken)
                .ConfigureAwait(false);
            // With legacy rename behaviour on, renaming a table does not rewrite references to it
            // in other schema objects, so those references keep the original name and bind to the
            // recreated table.
            await SetPragmaFlagAsync(
                    connection,
                    "legacy_alter_table",
                    enabled: true,
                    cancellationToken)
                .ConfigureAwait(false);

            await RebuildCanonicalBundleCacheAsync(
                    connection,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // The inner finally makes sure foreign_keys is restored even if restoring
            // legacy_alter_table throws. CancellationToken.None keeps a cancelled caller from
            // skipping the restoration.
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
    /// Applies the bundle type rewrite first, then replaces everything from the response_ciphertext
    /// declaration up to the comma before the ciphertext_sha256 column with
    /// CanonicalCiphertextColumnSql.
    /// </summary>
    private static string RewriteCanonicalEntriesSchema(string sql)
    {
        const string ciphertextHashColumn = "ciphertext_sha256 TEXT NOT NULL";
        return ReplaceColumnDefinitionExactlyOnce(
            RewriteCanonicalBundleTypeColumn(sql),
            "response_ciphertext BLOB NOT NULL",
            ciphertextHashColumn,
            CanonicalCiphertextColumnSql);
    }

    /// <summary>
    /// Same pattern for receipts: the bundle type rewrite first, then the response_bytes
    /// declaration, up to the separator before committed_generation_id, is replaced with
    /// CanonicalResponseBytesColumnSql.
    /// </summary>
    private static string RewriteCanonicalReceiptsSchema(string sql)
    {
        return ReplaceColumnDefinitionExactlyOnce(
            RewriteCanonicalBundleTypeColumn(sql),
            "response_bytes INTEGER NULL",
            "committed_generation_id TEXT NULL",
            CanonicalResponseBytesColumnSql);
    }

    /// <summary>
    /// The replaced span covers the bundle_type declaration together with any constraint text after
    /// it, up to the comma that separates it from business_id.
    /// </summary>
    private static string RewriteCanonicalBundleTypeColumn(string sql)
    {
        return ReplaceColumnDefinitionExactlyOnce(
            sql,
            "bundle_type TEXT NOT NULL",
            "business_id INTEGER NOT NULL",
            CanonicalBundleTypeColumnSql);
    }

    /// <summary>
    /// Replaces one column definition, including any trailing clauses, while keeping the separator
    /// before the next column. Example: for "x INT,\n bundle_type TEXT NOT NULL CHECK (a, b),\n
    /// business_id INTEGER NOT NULL", start points at bundle_type. nextColumnStart points at
    /// business_id, and replacementEnd is the comma just before the newline. The comma inside the
    /// CHECK clause is skipped because LastIndexOf takes the nearest comma. The result is "x INT,\n
    /// " + replacement + ",\n business_id ...".
    /// </summary>
    private static string ReplaceColumnDefinitionExactlyOnce(
        string sql,
        string columnDeclaration,
        string nextColumnDeclaration,
        string replacement)
    {
        // Ordinal search, so the match must be byte-for-byte exact, including case and spacing
        // inside the declaration.
        var start = sql.IndexOf(columnDeclaration, StringComparison.Ordinal);
        var nextColumnStart = start < 0
            ? -1
            : sql.IndexOf(
                nextColumnDeclaration,
                start + columnDeclaration.Length,
                StringComparison.Ordinal);
        // Searching backwards from the next column finds the nearest comma, which should be the
        // separator that ends the replaced column.
        var replacementEnd = nextColumnStart < 0
            ? -1
            : sql.LastIndexOf(',', nextColumnStart);

        // All six conditions must hold. Both anchors must be found, and the comma must not lie
        // before the column start. Neither anchor may occur again after its first match. Only
        // whitespace may lie between the comma and the next column, which rules out a comma that
        // belongs to other text.
        if (start < 0 ||
            nextColumnStart < 0 ||
            replacementEnd < start ||
            sql.IndexOf(columnDeclaration, start + columnDeclaration.Length, StringComparison.Ordinal) >= 0 ||
            sql.IndexOf(nextColumnDeclaration, nextColumnStart + nextColumnDeclaration.Length, StringComparison.Ordinal) >= 0 ||
            !ContainsOnlyWhitespace(sql.AsSpan(replacementEnd + 1, nextColumnStart - replacementEnd - 1)))
        {
            throw new InvalidDataException(
                "The edge-cache generation schema column template drifted.");
        }

        // The kept tail starts at the comma itself, so replacement must not end with its own
        // separator.
        return sql[..start] + replacement + sql[replacementEnd..];
    }

    /// <summary>
    /// An empty span returns true, so a comma placed directly against the next column declaration
    /// is accepted.
    /// </summary>
    private static bool ContainsOnlyWhitespace(ReadOnlySpan<char> value)
    {
        foreach (char character in value)
        {
            if (!char.IsWhiteSpace(character))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Moves each generation table aside under a step-specific suffix. The suffix keeps these
    /// tables apart from the floor screen read step's renamed copies.
    /// </summary>
    private static async Task RenameCanonicalGenerationTablesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        foreach (var table in GenerationTableNames)
        {
            await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    $"ALTER TABLE {table} RENAME TO {table}_canonical_bundle_0075;",
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Drops the suffixed tables in the reverse of the rename order. Each name must already exist,
    /// or the DROP fails and the exception propagates.
    /// </summary>
    private static async Task DropCanonicalGenerationTablesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        for (var index = GenerationTableNames.Length - 1; index >= 0; index--)
        {
            await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    $"DROP TABLE {GenerationTableNames[index]}_canonical_bundle_0075;",
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Built from the canonical templates, so every canonical rewrite must succeed first. Entries
    /// and receipts get the widened bundle type constraint and then the large payload constraint.
    /// Manifests and runtime state get only the bundle type change. The payload rewrite runs after
    /// the bundle type rewrite, so its anchor must still be present in the already rewritten text.
    /// </summary>
    private static GenerationSchemaObject[] FloorScreenReadGenerationSchemaObjects =>
        CanonicalGenerationSchemaObjects
            .Select(item => item.Name switch
            {
                "edge_cache_entries" => item with
                {
                    Sql = AddFloorScreenReadLargePayloadConstraint(
                        AddFloorScreenReadBundleType(item.Sql)),
                },
                "edge_cache_download_receipts" => item with
                {
                    Sql = AddFloorScreenReadLargePayloadConstraint(
                        AddFloorScreenReadBundleType(item.Sql)),
                },
                "edge_cache_manifests"
                    or "edge_runtime_state" => item with
                    {
                        Sql = AddFloorScreenReadBundleType(item.Sql),
                    },
                _ => item,
            })
            .ToArray();

    /// <summary>
    /// Same marker-guarded pattern as the canonical step. It always continues to the payment
    /// reversal targets v3 step, whether or not this step's marker exists.
    /// </summary>
    private static async Task EnsureFloorScreenReadBundleMigrationAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        if (await HasMigrationAsync(
                connection,
                FloorScreenReadBundleMigrationId,
                cancellationToken).ConfigureAwait(false))
        {
            await EnsurePaymentReversalTargetsV3BundleMigrationAsync(
                connection,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        await UpgradeFloorScreenReadBundleCacheAsync(
            connection,
            cancellationToken).ConfigureAwait(false);
        await EnsurePaymentReversalTargetsV3BundleMigrationAsync(
            connection,
            cancellationToken).ConfigureAwait(false);
    }

    private static async Task UpgradeFloorScreenReadBundleCacheAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var foreignKeysEnabled = await ReadPragmaFlagAsync(
            connection,
            "foreign_keys",
            cancellationToken).ConfigureAwait(false);
        var legacyAlterTableEnabled = await ReadPragmaFlagAsync(
            connection,
            "legacy_alter_table",
            cancellationToken).ConfigureAwait(false);

        try
        {
            await SetPragmaFlagAsync(
                    connection,
                    "foreign_keys",
                    enabled: false,
                    cancellationToken)
                .ConfigureAwait(false);
            await SetPragmaFlagAsync(
                    connection,
                    "legacy_alter_table",
                    enabled: true,
                    cancellationToken)
                .ConfigureAwait(false);

            await RebuildFloorScreenReadBundleCacheAsync(
                    connection,
                    cancellationToken)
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
    /// Swaps the existing bundle type constraint tail for the floor screen read tail. This throws
    /// if the existing tail is missing or appears more than once.
    /// </summary>
    private static string AddFloorScreenReadBundleType(string sql)
    {
        return ReplaceTextExactlyOnce(
            sql,
            ExistingBundleTypeConstraintTail,
            FloorScreenReadBundleTypeConstraintTail);
    }

    /// <summary>
    /// Swaps the existing large payload constraint tail for the floor screen read version, with the
    /// same exact-once rule.
    /// </summary>
    private static string AddFloorScreenReadLargePayloadConstraint(string sql)
    {
        return ReplaceTextExactlyOnce(
            sql,
            ExistingLargePayloadConstraintTail,
            FloorScreenReadLargePayloadConstraintTail);
    }

    /// <summary>
    /// Example: value "A-x-B" with oldValue "x" and newValue "yy" gives "A-yy-B". With value "x-x",
    /// the second search finds another match and throws. The second search starts after the first
    /// match, so overlapping occurrences are not counted.
    /// </summary>
    private static string ReplaceTextExactlyOnce(
        string value,
        string oldValue,
        string newValue)
    {
        var first = value.IndexOf(oldValue, StringComparison.Ordinal);
        if (first < 0 || value.IndexOf(oldValue, first + oldValue.Length, StringComparison.Ordinal) >= 0)
        {
            throw new InvalidDataException("The canonical edge-cache schema template drifted.");
        }

        return value[..first] + newValue + value[(first + oldValue.Length)..];
    }

    /// <summary>
    /// Same rename-aside pattern as the canonical step, using this step's suffix.
    /// </summary>
    private static async Task RenameFloorScreenReadGenerationTablesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        foreach (var table in GenerationTableNames)
        {
            await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    $"ALTER TABLE {table} RENAME TO {table}_floor_screen_read_bundle_0076;",
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Drops this step's suffixed tables in reverse rename order.
    /// </summary>
    private static async Task DropFloorScreenReadGenerationTablesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        for (var index = GenerationTableNames.Length - 1; index >= 0; index--)
        {
            await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    $"DROP TABLE {GenerationTableNames[index]}_floor_screen_read_bundle_0076;",
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }


    /// <summary>
    /// The || short-circuits, so the schema artifact query runs only when the generation marker is
    /// absent. No transaction is passed, so the query runs on the connection directly.
    /// </summary>
    private static async Task<bool> HasGenerationMigrationOrArtifactsAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        return await HasMigrationAsync(
                connection,
                GenerationMigrationId,
                cancellationToken).ConfigureAwait(false)
            || await HasGenerationSchemaArtifactsAsync(connection, null, cancellationToken)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// There are three paths. With the marker present, nothing is done. Artifacts without a marker
    /// resume the earlier work. Otherwise the branch-scoped layout is replaced.
    /// </summary>
    internal static async Task EnsureGenerationMigrationAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        if (await HasMigrationAsync(
                connection,
                GenerationMigrationId,
                cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        // Generation objects without the marker mean an earlier run got partway. Resuming
        // validates and, when needed, recreates the schema instead of starting from the
        // branch-scoped layout.
        if (await HasGenerationSchemaArtifactsAsync(connection, null, cancellationToken)
            .ConfigureAwait(false))
        {
            await ResumeGenerationSchemaAsync(
                    connection,
                    cancellationToken)
                .ConfigureAwait(false);
            // The resume path runs the complete schema validation itself, so returning here skips
            // nothing.
            return;
        }

        // No generation artifacts are present, so the database must still hold the branch-scoped
        // layout. The upgrade throws if the entries table does not match it.
        await UpgradeBranchScopedCacheAsync(connection, cancellationToken)
            .ConfigureAwait(false);
        await ValidateCompleteGenerationSchemaAsync(connection, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Markers are checked newest first, and the first one found picks the template set. Only the
    /// queries up to that match are run. Example: if the canonical marker is the newest present,
    /// six lookups run and CanonicalGenerationSchemaObjects is used. If no step marker is present,
    /// the base templates apply.
    /// </summary>
    internal static async Task ValidateCompleteGenerationSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var expectedSchema = await HasMigrationAsync(connection, InventoryLifecycleCatalogBundleMigrationId, cancellationToken).ConfigureAwait(false)
            ? InventoryLifecycleCatalogGenerationSchemaObjects
            : await HasMigrationAsync(connection, PaymentRefundCurrentBundleMigrationId, cancellationToken).ConfigureAwait(false)
                ? PaymentRefundCurrentGenerationSchemaObjects
                : await HasMigrationAsync(connection, PaymentStateReadBundleMigrationId, cancellationToken).ConfigureAwait(false)
                    ? PaymentStateReadGenerationSchemaObjects
                    : await HasMigrationAsync(connection, PaymentReversalTargetsV3BundleMigrationId, cancellationToken).ConfigureAwait(false)
                        ? PaymentReversalTargetsV3GenerationSchemaObjects
                        : await HasMigrationAsync(connection, FloorScreenReadBundleMigrationId, cancellationToken).ConfigureAwait(false)
                            ? FloorScreenReadGenerationSchemaObjects
                            : await HasMigrationAsync(connection, CanonicalBundleMigrationId, cancellationToken).ConfigureAwait(false)
                                ? CanonicalGenerationSchemaObjects
                                : await HasMigrationAsync(connection, PosFloorV3BundleMigrationId, cancellationToken).ConfigureAwait(false)
                                    ? PosFloorV3GenerationSchemaObjects
                                    : await HasMigrationAsync(connection, PaymentReversalTargetsV2BundleMigrationId, cancellationToken).ConfigureAwait(false)
                                        ? PaymentReversalTargetsV2GenerationSchemaObjects
                                        : await HasMigrationAsync(connection, PaymentReversalTargetBundleMigrationId, cancellationToken).ConfigureAwait(false)
                                            ? PaymentReversalTargetGenerationSchemaObjects
                                            : await HasMigrationAsync(connection, PaymentBundleMigrationId, cancellationToken).ConfigureAwait(false)
                                                ? PaymentGenerationSchemaObjects
                                                : GenerationSchemaObjects;
        // The transaction is deferred because the checks only read. Running them all in one
        // transaction gives them a single consistent view of the schema and rows.
        var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            // requireComplete: true makes any missing template object fail, unlike the partial
            // check used when resuming.
            ValidateGenerationSchemaObjects(
                await ReadGenerationSchemaObjectsAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false),
                expectedSchema,
                requireComplete: true);

            await ValidateGenerationRowsAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // Nothing was written, so committing just releases the read snapshot. Any validation
            // error goes to the catch, which rolls back and rethrows.
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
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
    /// Runs the foreign key checks for each listed table first, then each row invariant query. The
    /// first violation found throws, and later checks do not run.
    /// </summary>
    private static async Task ValidateGenerationRowsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        foreach (var table in GenerationForeignKeyTables)
        {
            await EnsureNoForeignKeyViolationAsync(
                    connection,
                    transaction,
                    table,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        foreach (var invariant in GenerationRowInvariants)
        {
            await EnsureNoInvariantViolationAsync(
                    connection,
                    transaction,
                    invariant.Sql,
                    invariant.Code,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    private static async Task EnsureNoForeignKeyViolationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string tableName,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"PRAGMA foreign_key_check('{tableName}');";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);

        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException(
                "The edge-cache generation schema contains a foreign-key violation.");
        }
    }

    /// <summary>
    /// Each invariant query must return no rows. ExecuteScalarAsync yields null only for an empty
    /// result. A row whose first column is NULL comes back as DBNull and still counts as a
    /// violation.
    /// </summary>
    private static async Task EnsureNoInvariantViolationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        string invariantCode,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;

        // invariantCode goes into the message so the failing rule can be told apart without the
        // row contents.
        if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not null)
        {
            throw new InvalidDataException(
                $"The edge-cache generation schema contains invalid durable state ({invariantCode}).");
        }
    }

    /// <summary>
    /// Uses an immediate transaction so the write lock is taken before the schema is read. That
    /// lock keeps the checks and the drop-and-recreate in agreement. The full validation at the end
    /// runs in its own transaction after this one commits.
    /// </summary>
    private static async Task ResumeGenerationSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            var actual = await ReadGenerationSchemaObjectsAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            // Compared against the base generation templates only; requireComplete: false lets a partial
            // set pass.
            ValidateGenerationSchemaObjects(actual, GenerationSchemaObjects, requireComplete: false);

            // Rows in a schema without a marker were written by an incomplete run and cannot be
            // vouched for. Throwing rolls back, leaving them untouched rather than dropping them.
            if (await HasRowsInPresentGenerationTablesAsync(
                        connection,
                        transaction,
                        actual,
                        cancellationToken)
                    .ConfigureAwait(false))
            {
                throw new InvalidDataException(
                    "The markerless edge-cache generation schema contains untrusted durable rows and remains quarantined.");
            }

            // A partial but empty schema is dropped and rebuilt from scratch. A complete one is
            // kept as is and only gets the marker.
            if (!IsCompleteGenerationSchema(actual, GenerationSchemaObjects))
            {
                await DropEdgeCacheTablesAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);
                await CreateGenerationSchemaAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            await InsertGenerationMarkerAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }

        // Runs after the commit, so the newly inserted marker decides which template set applies.
        await ValidateCompleteGenerationSchemaAsync(connection, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the branch-scoped cache with the generation schema in one immediate transaction.
    /// Validating the columns, dropping the old tables, creating the new schema and inserting the
    /// marker either all commit or all roll back. secure_delete is set and verified first, outside
    /// the transaction, so that the content of the dropped tables is overwritten in the database
    /// file rather than left in free pages.
    /// </summary>
    private static async Task UpgradeBranchScopedCacheAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await SetAndVerifySecureDeleteAsync(connection, cancellationToken)
            .ConfigureAwait(false);

        var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            await ValidateBranchScopedEntryColumnsAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            await DropEdgeCacheTablesAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await CreateGenerationSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            await InsertGenerationMarkerAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// Column names are compared in declaration order with ordinal comparison, so extra, missing,
    /// reordered or differently cased columns all fail. A missing table yields no rows and an empty
    /// list, which fails unless BranchScopedEncryptedColumnNames is empty.
    /// </summary>
    private static async Task ValidateBranchScopedEntryColumnsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var columns = new List<string>();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT name
            FROM pragma_table_info('edge_cache_entries')
            ORDER BY cid;
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            columns.Add(reader.GetString(0));
        }

        if (!columns.SequenceEqual(
                BranchScopedEncryptedColumnNames,
                StringComparer.Ordinal))
        {
            throw new InvalidDataException("The 0034 edge bundle cache schema is invalid.");
        }
    }

    /// <summary>
    /// Any of the listed tables, the index or the trigger, or a generation_id column on
    /// edge_cache_entries, counts as a sign that generation work has begun. The CASE always yields
    /// one row, so Convert.ToInt32 receives 0 or 1.
    /// </summary>
    private static async Task<bool> HasGenerationSchemaArtifactsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT CASE
                WHEN EXISTS (
                    SELECT 1
                    FROM sqlite_schema
                    WHERE name IN (
                        'edge_cache_manifests',
                        'edge_cache_download_receipts',
                        'edge_runtime_state',
                        'ix_edge_cache_entries_scope_stored',
                        'trg_edge_cache_entries_no_update'))
                  OR EXISTS (
                    SELECT 1
                    FROM pragma_table_info('edge_cache_entries')
                    WHERE name = 'generation_id')
                THEN 1
                ELSE 0
            END;
            """;
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(value) == 1;
    }

    /// <summary>
    /// Rows with NULL sql are left out, which excludes the indexes SQLite creates automatically.
    /// Ordering by type and name gives a stable list for comparison against the templates.
    /// </summary>
    private static async Task<IReadOnlyList<GenerationSchemaObject>> ReadGenerationSchemaObjectsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var objects = new List<GenerationSchemaObject>();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT type, name, sql
            FROM sqlite_schema
            WHERE sql IS NOT NULL
              AND (
                    name LIKE 'edge_cache_%'
                 OR name LIKE 'ix_edge_cache_%'
                 OR name LIKE 'trg_edge_cache_%'
                 OR name = 'edge_runtime_state'
                 OR name = 'ix_edge_runtime_state_refresh'
                 OR name LIKE 'trg_edge_runtime_state_%')
            ORDER BY type, name;
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            objects.Add(new GenerationSchemaObject(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2)));
        }

        return objects;
    }
}
