/*
 * Upgrades and checks the Local Node SQLite schema and ties the service to one database location
 * and tenant. Each schema upgrade runs in its own transaction. It compares the fingerprint stored
 * in local_node_metadata with a freshly computed fingerprint of the live schema and with a
 * reference schema built in an in-memory database, applies the migration, confirms the result
 * equals the reference current schema, then rewrites the stored fingerprint; any exception rolls
 * everything back. The storage identity is a SHA-256 hash of the normalised database path, and the
 * runtime binding joins it with the configured business id and node id, so callers can refuse to
 * work once configuration no longer matches the database chosen at construction. A separate check
 * decides whether a store holds nothing but its expected sentinel rows.
 */
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService : IDisposable
{
    /// <summary>
    /// Moves a store on the current operational profile through the compact identity cutover, but
    /// only when its predecessor schema is attested. It returns without changes when the profile
    /// differs or the cutover is already complete. It throws, after rolling back, when the cutover
    /// is partly present or the schema is not attested.
    /// </summary>
    private async Task UpgradeAttestedCompactOperationalIdentitySchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Every read, the migration and the attestation update share this transaction, so a
        // failure at any step leaves both the schema and the stored fingerprint as they were.
        await using var transaction = connection.BeginTransaction();
        try
        {
            var currentProfile = await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalProfileMetadataKey,
                    cancellationToken)
                .ConfigureAwait(false);
            // Stores on any other profile are left alone; committing here only closes the
            // read-only transaction.
            if (!string.Equals(currentProfile, CurrentOperationalProfileId, StringComparison.Ordinal))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // Ordinal sorting gives a stable input to the lookup; the count comparisons below need
            // the full list of boundary names.
            var boundaryObjectNames = HybridEdgeCompactOperationalIdentityMigrationV1
                .UpgradeBoundaryObjectNames
                .OrderBy(
                    static name => name,
                    StringComparer.Ordinal)
                .ToArray();
            var presentBoundaryObjectNames = await ReadSchemaObjectNamesAsync(
                    connection,
                    transaction,
                    boundaryObjectNames,
                    cancellationToken)
                .ConfigureAwait(false);
            var markerCount = await ReadMigrationMarkerCountAsync(
                    connection,
                    transaction,
                    "20260831_0124_compact_operational_identity_v1",
                    cancellationToken)
                .ConfigureAwait(false);
            // Fully applied means exactly one marker row and every boundary object present. For
            // example, with three boundary names, three present objects and one marker, there is
            // nothing to do.
            if (markerCount is 1 &&
                presentBoundaryObjectNames.Count == boundaryObjectNames.Length)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // Any mixed state is refused rather than repaired. Examples are a marker with a
            // missing object, objects without a marker, or duplicate marker rows.
            if (markerCount is not 0 || presentBoundaryObjectNames.Count is not 0)
            {
                throw new InvalidDataException(
                    "The compact operational identity cutover boundary is partially present.");
            }

            // The attestation check: the stored fingerprint must be non-blank and equal to the
            // live schema's fingerprint, showing the schema has not drifted since it was last
            // recorded.
            var storedFingerprint = await ReadMetadataValueAsync(
                connection,
                transaction,
                CurrentOperationalSchemaFingerprintMetadataKey,
                cancellationToken).ConfigureAwait(false);
            var observedPredecessorFingerprint = await
                ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(storedFingerprint) ||
                !string.Equals(
                    storedFingerprint,
                    observedPredecessorFingerprint,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The predecessor Local Node schema is not attested for compact operational identity.");
            }

            // Both fingerprints are computed with the boundary object names and migration ids
            // passed in. When they differ, the live and reference schemas differ somewhere outside
            // the boundary this migration creates, and the upgrade is refused.
            var actualNeutralFingerprint =
                await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken,
                    HybridEdgeCompactOperationalIdentityMigrationV1
                        .UpgradeBoundaryObjectNames,
                    HybridEdgeCompactOperationalIdentityMigrationV1
                        .UpgradeBoundaryMigrationIds).ConfigureAwait(false);
            var expectedNeutralFingerprint =
                await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                    cancellationToken,
                    HybridEdgeCompactOperationalIdentityMigrationV1
                        .UpgradeBoundaryObjectNames,
                    HybridEdgeCompactOperationalIdentityMigrationV1
                        .UpgradeBoundaryMigrationIds).ConfigureAwait(false);
            if (!string.Equals(
                    actualNeutralFingerprint,
                    expectedNeutralFingerprint,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The predecessor Local Node schema differs outside the compact operational identity boundary.");
            }

            // Runs inside the same transaction, so the post-upgrade check below can still undo it.
            await HybridEdgeCompactOperationalIdentityMigrationV1
                .ApplyCurrentSchemaAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // Post-condition: the migrated schema must equal the reference current schema exactly,
            // or the whole cutover rolls back.
            var upgradedFingerprint =
                await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            var currentReferenceFingerprint =
                await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                    cancellationToken).ConfigureAwait(false);
            if (!string.Equals(
                    upgradedFingerprint,
                    currentReferenceFingerprint,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The compact operational identity cutover did not produce the attested current schema.");
            }

            // Storing the new fingerprint lets later attestation checks, such as the corrected
            // order fence upgrade, compare against the upgraded schema rather than the
            // predecessor.
            await using var metadata = connection.CreateCommand();
            metadata.Transaction = transaction;
            metadata.CommandText =
                """
                UPDATE local_node_metadata
                SET value = $fingerprint,
                    updated_at_utc = $updatedAtUtc
                WHERE key = $fingerprintKey;
                """;
            metadata.Parameters.AddWithValue("$fingerprint", upgradedFingerprint);
            metadata.Parameters.AddWithValue(
                "$fingerprintKey",
                CurrentOperationalSchemaFingerprintMetadataKey);
            metadata.Parameters.AddWithValue(
                "$updatedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));
            // Exactly one row must change. Zero means the metadata key row is missing, because
            // this UPDATE never inserts a row.
            if (await metadata.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false) is not 1)
            {
                throw new InvalidDataException(
                    "The compact operational identity schema attestation was not updated exactly once.");
            }

            // The log line comes after the commit, so it only appears once the upgrade is durable.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Local Node operational schema upgraded with compact operational replay identities.");
        }
        catch
        {
            // Rollback uses CancellationToken.None so a cancelled caller token cannot stop it; the
            // original exception is then rethrown unchanged.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Tries the attested upgrade first, then requires the migration to validate as installed
    /// whether or not this call applied it. A store that was skipped as unattested therefore fails
    /// here instead of running without the fence.
    /// </summary>
    private async Task EnsureCorrectedOrderFenceSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await TryApplyAttestedCorrectedOrderFenceAsync(connection, cancellationToken)
            .ConfigureAwait(false);

        if (!await HybridEdgeCorrectedOrderFenceMigrationV1
                .ValidateInstalledAsync(connection, cancellationToken: cancellationToken)
                .ConfigureAwait(false))
        {
            throw new InvalidDataException(
                "The current store is missing its corrected order fence migration.");
        }
    }

    /// <summary>
    /// Returns true only when this call applied the corrected order fence migration. It returns
    /// false with no changes when schema_migrations is absent, the store is not on the current
    /// operational profile, the marker already exists, the stored fingerprint is blank or stale, or
    /// the live schema is not the expected predecessor. It throws on foreign-key violations or a
    /// wrong post-upgrade schema.
    /// </summary>
    private async Task<bool> TryApplyAttestedCorrectedOrderFenceAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction();
        try
        {
            // The conditions short-circuit in order, so the profile and marker lookups only run
            // once the schema_migrations table is known to exist.
            if (!await TableExistsOptionalTransactionAsync(
                        connection,
                        transaction,
                        "schema_migrations",
                        cancellationToken).ConfigureAwait(false) ||
                !await HasCurrentOperationalProfileAsync(
                        connection,
                        transaction,
                        cancellationToken).ConfigureAwait(false) ||
                await ReadMigrationMarkerCountAsync(
                        connection,
                        transaction,
                        "20261009_0127_corrected_order_fence_v1",
                        cancellationToken).ConfigureAwait(false) is not 0)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return false;
            }

            var stored = await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalSchemaFingerprintMetadataKey,
                    cancellationToken).ConfigureAwait(false);
            var actual = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            // Unattested or drifted schemas are skipped here without an exception; the validation
            // in EnsureCorrectedOrderFenceSchemaAsync then rejects them.
            if (string.IsNullOrWhiteSpace(stored) ||
                !string.Equals(stored, actual, StringComparison.Ordinal))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return false;
            }

            // The live schema must equal a reference rebuilt to the state just before this
            // migration; any other attested schema is left for the validation step.
            var expectedPredecessor =
                await ComputeCorrectedOrderFencePredecessorFingerprintAsync(
                    cancellationToken).ConfigureAwait(false);
            if (!string.Equals(actual, expectedPredecessor, StringComparison.Ordinal))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return false;
            }

            // The store must have no foreign-key violations before migrating; a non-zero count
            // aborts and rolls back instead of carrying broken references forward.
            if (await ReadForeignKeyViolationCountAsync(
                        connection,
                        transaction,
                        cancellationToken).ConfigureAwait(false) is not 0)
            {
                throw new InvalidDataException(
                    "The corrected order fence predecessor has foreign-key violations.");
            }

            await HybridEdgeCorrectedOrderFenceMigrationV1.ApplyCurrentSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            var upgraded = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            var referenceCurrent =
                await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                    cancellationToken).ConfigureAwait(false);
            if (!string.Equals(upgraded, referenceCurrent, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The corrected order fence upgrade did not reach the exact current schema.");
            }

            // Written in the same transaction, so the new fingerprint and the migrated schema
            // commit or roll back together.
            await UpdateCorrectedOrderFenceAttestationAsync(
                    connection,
                    transaction,
                    upgraded,
                    cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Local Node corrected order fence index upgraded; durable records preserved.");
            return true;
        }
        catch
        {
            // As in the compact identity upgrade, rollback ignores the caller's token and the
            // exception is rethrown.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Overwrites the stored schema fingerprint within the caller's transaction. Any row count
    /// other than one throws, and the caller then rolls back.
    /// </summary>
    private static async Task UpdateCorrectedOrderFenceAttestationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string fingerprint,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            UPDATE local_node_metadata
            SET value = $fingerprint,
                updated_at_utc = $now
            WHERE key = $key;
            """;
        command.Parameters.AddWithValue("$fingerprint", fingerprint);
        // Stored in round-trip "O" format, which keeps the UTC offset.
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue(
            "$key",
            CurrentOperationalSchemaFingerprintMetadataKey);
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) is not 1)
        {
            throw new InvalidDataException(
                "The corrected order fence schema attestation was not updated exactly once.");
        }
    }

    /// <summary>
    /// Builds the expected predecessor fingerprint. A fresh in-memory database receives the current
    /// schema through the same setup steps; the rebuild script then drops the corrected fence
    /// update trigger, recreates the payment baseline rebase version and deletes this migration's
    /// marker. A store must show this fingerprint just before the corrected order fence is applied.
    /// </summary>
    private async Task<string> ComputeCorrectedOrderFencePredecessorFingerprintAsync(
        CancellationToken cancellationToken)
    {
        var predecessorRebuild = $"""
            DROP TRIGGER trg_hybrid_edge_command_v2_fences_validate_update;
            {HybridEdgePaymentBaselineFenceRebaseMigrationV1.AggregateFenceUpdateTriggerSql}
            DELETE FROM schema_migrations
            WHERE id = '20261009_0127_corrected_order_fence_v1';
            """;
        // A ":memory:" database in Microsoft.Data.Sqlite belongs to its own connection; with
        // pooling disabled, disposing the connection discards the reference database.
        SqliteConnection reference = new("Data Source=:memory:;Pooling=False");
        // Disposal is awaited with ConfigureAwait(false), matching the other awaits in this class.
        await using var _ = reference.ConfigureAwait(false);
        await reference.OpenAsync(cancellationToken).ConfigureAwait(false);
        await ApplyPragmasAsync(reference, cancellationToken).ConfigureAwait(false);
        await ApplyCoreSchemaAsync(reference, cancellationToken).ConfigureAwait(false);
        await RetireEmbeddedIdentitySchemaAsync(reference, cancellationToken).ConfigureAwait(false);
        await ApplyCurrentOperationalSchemaAsync(reference, cancellationToken)
            .ConfigureAwait(false);
        await ApplyLowStockNotificationCurrentSchemaAsync(reference, cancellationToken)
            .ConfigureAwait(false);
        await using var command = reference.CreateCommand();
        command.CommandText = predecessorRebuild;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Null transaction: nothing else uses the reference connection, so no transaction is
        // needed for the read.
        return await ComputeCurrentOperationalSchemaFingerprintAsync(
                reference,
                null,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Created on first access. The registry receives the GetConfiguration method itself, not its
    /// result, so it can read configuration later rather than hold a snapshot.
    /// </summary>
    internal HybridEdgeSettledOperationRegistryV1 SettledOperations =>
        LazyInitializer.EnsureInitialized(
            ref _settledOperations,
            () => new HybridEdgeSettledOperationRegistryV1(_configurationService.GetConfiguration));

    /// <summary>
    /// Same lazy pattern: LazyInitializer publishes a single instance even if racing first calls
    /// each run the factory.
    /// </summary>
    internal HybridEdgeRetiredStockLineGateV1 RetiredStockLines =>
        LazyInitializer.EnsureInitialized(
            ref _retiredStockLines,
            () => new HybridEdgeRetiredStockLineGateV1(
                _configurationService.GetConfiguration));

    private bool _cashBalancePerShiftReference = true;
    /// <summary>
    /// One permit, so at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _initializeLock = new(1, 1);
    internal LocalNodeSqliteWriterQueue WriterQueue { get; } = new();
    private readonly object _runtimePoolGate = new();

    /// <summary>
    /// The configured path is resolved to a full path once, here. DatabasePath keeps using this
    /// snapshot after configuration changes, and CurrentConfiguredProjectionStorageIdentity is what
    /// reveals such a change.
    /// </summary>
    public LocalNodeDatabaseService(
        ConfigurationService configurationService,
        ILogger<LocalNodeDatabaseService> logger)
    {
        _configurationService = configurationService;
        _logger = logger;
        _configuredDatabasePathAtConstruction =
            Path.GetFullPath(configurationService.GetLocalNodeDatabasePath());
    }

    /// <summary>
    /// The base constructor still resolves the configured path. A non-blank override is made
    /// absolute and then takes precedence in both DatabasePath and the current identity.
    /// </summary>
    internal LocalNodeDatabaseService(
        ConfigurationService configurationService,
        ILogger<LocalNodeDatabaseService> logger,
        string databasePathOverride)
        : this(configurationService, logger)
    {
        if (string.IsNullOrWhiteSpace(databasePathOverride))
        {
            throw new ArgumentException(
                "Database path override is required.",
                nameof(databasePathOverride));
        }

        _databasePathOverride = Path.GetFullPath(databasePathOverride);
    }

    /// <summary>
    /// Requires a non-null verifier; the other dependencies come from the base constructor.
    /// </summary>
    internal LocalNodeDatabaseService(
        ConfigurationService configurationService,
        ILogger<LocalNodeDatabaseService> logger,
        Services.HybridEdgeCommandDispatchResponseVerifierV2 terminalAckResponseVerifierV2)
        : this(configurationService, logger)
    {
        _terminalAckResponseVerifierV2 = terminalAckResponseVerifierV2 ??
            throw new ArgumentNullException(nameof(terminalAckResponseVerifierV2));
    }

    /// <summary>
    /// Chains through the override constructor, so the path check runs before the verifier check.
    /// </summary>
    internal LocalNodeDatabaseService(
        ConfigurationService configurationService,
        ILogger<LocalNodeDatabaseService> logger,
        string databasePathOverride,
        Services.HybridEdgeCommandDispatchResponseVerifierV2 terminalAckResponseVerifierV2)
        : this(configurationService, logger, databasePathOverride)
    {
        _terminalAckResponseVerifierV2 = terminalAckResponseVerifierV2 ??
            throw new ArgumentNullException(nameof(terminalAckResponseVerifierV2));
    }

    internal LocalNodeDatabaseService(
        ConfigurationService configurationService,
        ILogger<LocalNodeDatabaseService> logger,
        ILocalNodeDatabaseConnectionFactory connectionFactory)
        : this(configurationService, logger)
    {
        _connectionFactory = connectionFactory
            ?? throw new ArgumentNullException(nameof(connectionFactory));
    }

    /// <summary>
    /// Chains through the verifier constructor, so both the verifier and the factory are set and
    /// must be non-null.
    /// </summary>
    internal LocalNodeDatabaseService(
        ConfigurationService configurationService,
        ILogger<LocalNodeDatabaseService> logger,
        ILocalNodeDatabaseConnectionFactory connectionFactory,
        Services.HybridEdgeCommandDispatchResponseVerifierV2 terminalAckResponseVerifierV2)
        : this(configurationService, logger, terminalAckResponseVerifierV2)
    {
        _connectionFactory = connectionFactory
            ?? throw new ArgumentNullException(nameof(connectionFactory));
    }

    public string DatabasePath =>
        _databasePathOverride ?? _configuredDatabasePathAtConstruction;

    /// <summary>
    /// Fixed for the service's lifetime, because DatabasePath never changes after construction.
    /// </summary>
    internal string ProjectionStorageIdentity =>
        CreateStorageIdentity(DatabasePath);

    /// <summary>
    /// Re-reads the configured path each time unless a path override is set; comparing it with
    /// ProjectionStorageIdentity detects a path changed after construction.
    /// </summary>
    internal string CurrentConfiguredProjectionStorageIdentity =>
        CreateStorageIdentity(
            _databasePathOverride ?? _configurationService.GetLocalNodeDatabasePath());

    internal LocalNodeRealtimePublicationFence RealtimePublicationFence =>
        _configurationService.RealtimePublicationFence;

    internal Services.HybridEdgeCommandDispatchResponseVerifierV2?
        TerminalAckResponseVerifierV2 => _terminalAckResponseVerifierV2;

    /// <summary>
    /// Calls EnsureDefaults before reading. A missing business id becomes 0 and a missing node id
    /// becomes empty, values the validated variant then rejects.
    /// </summary>
    internal LocalNodeProjectionRuntimeBinding ResolveCurrentProjectionRuntimeBinding()
    {
        var config = _configurationService.GetConfiguration();
        config.EnsureDefaults();
        return new LocalNodeProjectionRuntimeBinding(
            config.BusinessId ?? 0,
            config.LocalNode.NodeId?.Trim() ?? string.Empty,
            CurrentConfiguredProjectionStorageIdentity);
    }

    /// <summary>
    /// Throws when the business id is not positive, the node id is blank, or the configured path
    /// now hashes differently from the construction-time path. For example, if configuration moves
    /// from one database file to another after construction, the identities differ and this throws.
    /// </summary>
    internal LocalNodeProjectionRuntimeBinding ResolveValidatedProjectionRuntimeBinding()
    {
        var binding = ResolveCurrentProjectionRuntimeBinding();
        if (binding.BusinessId <= 0 ||
            string.IsNullOrWhiteSpace(binding.NodeId) ||
            string.IsNullOrWhiteSpace(binding.StorageIdentity) ||
            !string.Equals(
                binding.StorageIdentity,
                ProjectionStorageIdentity,
                StringComparison.Ordinal))
        {
            throw new LocalNodeTenantBindingMismatchException();
        }

        return binding;
    }

    /// <summary>
    /// Checks that a binding captured earlier still equals the current validated binding, comparing
    /// business id, node id and storage identity ordinally.
    /// </summary>
    internal void EnsureProjectionRuntimeBinding(
        LocalNodeProjectionRuntimeBinding expectedBinding)
    {
        ArgumentNullException.ThrowIfNull(expectedBinding);
        var actual = ResolveValidatedProjectionRuntimeBinding();
        if (actual.BusinessId != expectedBinding.BusinessId ||
            !string.Equals(
                actual.NodeId,
                expectedBinding.NodeId,
                StringComparison.Ordinal) ||
            !string.Equals(
                actual.StorageIdentity,
                expectedBinding.StorageIdentity,
                StringComparison.Ordinal))
        {
            throw new LocalNodeTenantBindingMismatchException();
        }
    }

    /// <summary>
    /// Returns true only when the store has exactly the expected tables, no durable local cursor,
    /// and no rows in any tenant-scoped or local-current table apart from one fresh local_nodes row
    /// and one fresh realtime stream row.
    /// </summary>
    internal async Task<bool> IsProvablyFreshTenantStateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int? businessId,
        string? nodeId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // A non-positive business id, or a blank node id, is reduced to a null business id, so the
        // sentinel must then carry a NULL business_id. For example, business id 0 with node "n1"
        // requires a row with node_id 'n1', NULL business_id and status 'active'. A null business
        // id already matches nothing here and stays null.
        if (businessId is <= 0 || string.IsNullOrWhiteSpace(nodeId))
        {
            businessId = null;
        }

        if (!await HasExactLocalTableCatalogAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        if (await HasDurableLocalCurrentCursorAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        // The catalog check above already proved every listed table exists, so the per-table
        // queries below never meet a missing table.
        foreach (var table in TenantScopedTables.Concat(LocalCurrentOwnedTables))
        {
            if (string.Equals(table, "local_nodes", StringComparison.Ordinal))
            {
                if (!await HasOnlyFreshLocalNodeSentinelAsync(
                        connection,
                        transaction,
                        businessId,
                        nodeId,
                        cancellationToken).ConfigureAwait(false))
                {
                    return false;
                }

                continue;
            }

            if (string.Equals(
                    table,
                    "realtime_event_stream_state",
                    StringComparison.Ordinal))
            {
                if (!await HasOnlyFreshRealtimeEventSentinelAsync(
                        connection,
                        transaction,
                        cancellationToken).ConfigureAwait(false))
                {
                    return false;
                }

                continue;
            }

            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // EXISTS yields 1 as soon as the table has any row, so the scan stops at the first
            // row.
            command.CommandText = "SELECT EXISTS (SELECT 1 FROM " + table + ");";
            var value = await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false);
            // SQLite returns integers as Int64; any non-empty table makes the store not fresh.
            if (Convert.ToInt64(value) is 1)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True only for an exact match after ordinal sorting. An extra, missing or renamed table gives
    /// false. Names matched by the 'sqlite_%' pattern are left out of the comparison.
    /// </summary>
    private static async Task<bool> HasExactLocalTableCatalogAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var expectedTables = TenantScopedTables
            .Concat(LocalCurrentOwnedTables)
            .Concat(LocalInfrastructureTables)
            .OrderBy(static table => table, StringComparer.Ordinal)
            .ToArray();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT name
            FROM sqlite_schema
            WHERE type = 'table'
              AND name NOT LIKE 'sqlite_%'
            ORDER BY name;
            """;
        var actualTables = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            actualTables.Add(reader.GetString(0));
        }

        return actualTables.SequenceEqual(expectedTables, StringComparer.Ordinal);
    }

    private static async Task<bool> HasOnlyFreshLocalNodeSentinelAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int? businessId,
        string? nodeId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Yields 1 only for exactly one row that matches. An empty table gives COUNT 0, and its
        // NULL SUM also fails the check; two rows give COUNT 2. The explicit IS NULL branch is
        // needed because NULL = NULL is not true in SQL.
        command.CommandText =
            """
            SELECT CASE
                WHEN COUNT(*) = 1
                 AND SUM(CASE
                        WHEN node_id = $nodeId
                         AND (($businessId IS NULL AND business_id IS NULL)
                              OR business_id = $businessId)
                         AND status = 'active'
                        THEN 1 ELSE 0
                     END) = 1
                THEN 1 ELSE 0
            END
            FROM local_nodes;
            """;
        // Null arguments are bound as DBNull so they reach SQL as NULL.
        command.Parameters.AddWithValue("$nodeId", (object?)nodeId ?? DBNull.Value);
        command.Parameters.AddWithValue("$businessId", businessId ?? (object)DBNull.Value);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(value) is 1;
    }

    private static async Task<bool> HasOnlyFreshRealtimeEventSentinelAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Fresh means exactly one row, with singleton_id 1 and a retention floor of 0.
        command.CommandText =
            """
            SELECT CASE
                WHEN COUNT(*) = 1
                 AND SUM(CASE
                        WHEN singleton_id = 1 AND retention_floor_event_id = 0
                        THEN 1 ELSE 0
                     END) = 1
                THEN 1 ELSE 0
            END
            FROM realtime_event_stream_state;
            """;
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(value) is 1;
    }

    /// <summary>
    /// Blank paths throw instead of producing an identity.
    /// </summary>
    private static string CreateStorageIdentity(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            throw new InvalidOperationException("Local Node database path is unavailable.");
        }

        // Normalises the path before hashing: it is made absolute, its trailing separator is
        // trimmed and it is upper-cased invariantly. So "C:\data\node.db\" and "c:\DATA\node.db"
        // both become "C:\DATA\NODE.DB" and produce the same lowercase 64-character hex identity.
        var normalized = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(databasePath)).ToUpperInvariant();
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).ToLowerInvariant();
    }

    /// <summary>
    /// Catches every exception from InitializeAsync, cancellation included, logs a warning and
    /// returns false; callers must check the result rather than expect an exception.
    /// </summary>
    public async Task<bool> TryInitializeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await InitializeAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Local Node database could not be initialized; operational writes remain disabled and the Local Node supervisor must exit fail-closed.");
            return false;
        }
    }
}
