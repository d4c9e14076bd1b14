/*
 * Performs two in-place schema upgrades of an attested local SQLite store and also holds the
 * service's small SQL helpers and its disposal logic. The empty-receipt upgrade runs in two
 * phases. First, one immediate transaction checks whether the upgrade applies and brings in the
 * payment-baseline fence rebase if it is missing. Then, with foreign keys switched off, a second
 * transaction validates the store again, applies a fixed chain of migrations and requires the
 * result to match the reference fingerprint. The external-order overlay upgrade uses the same
 * pattern for a single boundary inside one transaction. Both routines finish by writing the new
 * schema fingerprint back into local_node_metadata, so the next validation compares against it.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService : IDisposable
{
    /// <summary>
    /// Reports whether sync_read_models holds any business-settings row whose entity_id differs
    /// from the given business id. The id is bound as invariant-culture text, so 42 is compared as
    /// the string "42".
    /// </summary>
    private static async Task<bool> HasForeignBusinessSettingsSnapshotAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        CancellationToken cancellationToken)
    {
        // A store without the read-model table returns false here instead of failing the SELECT
        // below.
        if (!await TableExistsAsync(connection, transaction, "sync_read_models", cancellationToken)
                .ConfigureAwait(false))
        {
            return false;
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT COUNT(*)
FROM sync_read_models
WHERE entity_type = 'business-settings'
  AND entity_id <> $businessId;
""";
        command.Parameters.AddWithValue(
            "$businessId",
            businessId.ToString(CultureInfo.InvariantCulture));
        var scalar = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // COUNT(*) always yields one row, so a true result means at least one foreign settings row
        // exists.
        return scalar is not null && scalar is not DBNull && Convert.ToInt64(scalar) > 0;
    }

    /// <summary>
    /// Returns the business_id stored for the node, or null when there is no matching local_nodes
    /// row or the column is NULL. LIMIT 1 makes a single row decide if several match, and
    /// Convert.ToInt32 throws on a stored value outside the int range.
    /// </summary>
    private static async Task<int?> GetStoredBusinessIdAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string nodeId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT business_id
FROM local_nodes
WHERE node_id = $nodeId
LIMIT 1;
""";
        command.Parameters.AddWithValue("$nodeId", nodeId);
        var scalar = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return scalar is null || scalar is DBNull
            ? null
            : Convert.ToInt32(scalar);
    }

    /// <summary>
    /// Shared one-shot command runner: the transaction is optional, and any parameters are attached
    /// before a single ExecuteNonQuery.
    /// </summary>
    private static async Task ExecuteNonQueryAsync(
        SqliteConnection connection,
        string sql,
        CancellationToken cancellationToken,
        SqliteTransaction? transaction = null,
        params SqliteParameter[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        command.Parameters.AddRange(parameters);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static void EnsureSqliteInitialized()
    {
        LocalNodeProtectedSqliteStorage.EnsureProviderInitialized();
    }

    /// <summary>
    /// Idempotent: the _disposed flag makes a second call return at once. The runtime pool
    /// connection and runtime database file are released under _runtimePoolGate, so this cannot
    /// interleave with code that takes the same gate.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        lock (_runtimePoolGate)
        {
            if (_runtimePoolConnection is not null)
            {
                // The pool is cleared before the connection is disposed, so pooled handles tied to
                // this connection do not outlive it. The runtime database file is released only
                // after the connection.
                SqliteConnection.ClearPool(_runtimePoolConnection);
                _runtimePoolConnection.Dispose();
                _runtimePoolConnection = null;
            }
            _runtimeDatabaseFile?.Dispose();
            _runtimeDatabaseFile = null;
        }

        // Protected storage and the initialization lock are disposed outside the gate, after the
        // runtime objects they back.
        _protectedStorage?.Dispose();
        _initializeLock.Dispose();
    }

    /// <summary>
    /// Union, under ordinal comparison, of every schema object that the composite receipt upgrade
    /// may create. Because the property is expression-bodied, the set is rebuilt on each access. It
    /// serves both as the exclusion list for the neutral fingerprint and as the source of objects
    /// that must not already exist.
    /// </summary>
    private static IReadOnlySet<string> EmptyReceiptUpgradeObjects =>
        LocalCurrentOrderCashSourcePaymentBaselineUpgradeObjectNames
            .Concat(HybridEdgeCanonicalOrderHeadAttachmentMigrationV1.UpgradeBoundaryObjectNames)
            .Concat(HybridEdgeCompactOperationalIdentityMigrationV1.UpgradeBoundaryObjectNames)
            .Concat(HybridEdgePosInventoryOrderLifecycleTerminalHeadRewindMigrationV1.UpgradeBoundaryObjectNames)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Union of all migration ids written by the composite receipt upgrade, plus three cash-related
    /// ids. Validation requires each of them except the payment-baseline rebase id to be absent,
    /// and the neutral fingerprint ignores all of them.
    /// </summary>
    private static IReadOnlySet<string> EmptyReceiptUpgradeMarkers =>
        LocalCurrentOrderCashSourcePaymentBaselineUpgradeMigrationIds
            .Concat(HybridEdgeCanonicalOrderHeadAttachmentMigrationV1.UpgradeBoundaryMigrationIds)
            .Concat(HybridEdgeCompactOperationalIdentityMigrationV1.UpgradeBoundaryMigrationIds)
            .Concat(InventoryLifecycleTerminalHeadRewindAttestedUpgradeMigrationIds)
            .Append("20260914_1445_hybrid_edge_local_current_cash_caught_up_fence_rebase_v1")
            .Append("20260920_0200_hybrid_edge_cash_movement_carry_v1")
            .Append("20260928_0600_hybrid_edge_cash_movement_carry_v2")
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The upgrade applies only when the profile matches the current operational profile, the
    /// receipt print slot release marker is present exactly once, and the canonical order-head
    /// attachment marker is absent. Any of three predecessor markers means the store already took
    /// another path, and the method returns. Otherwise it validates, applies the fence rebase if
    /// needed, and runs the composite chain.
    /// </summary>
    private async Task UpgradeAttestedEmptyReceiptPredecessorAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // deferred: false starts an immediate transaction, so the write lock is taken before
        // inspection and no other writer can change the markers between reading and acting on
        // them.
        await using (var inspection = connection.BeginTransaction(deferred: false))
        {
            var notApplicable =
                await ReadMetadataValueAsync(
                        connection,
                        inspection,
                        CurrentOperationalProfileMetadataKey,
                        cancellationToken) != CurrentOperationalProfileId ||
                await ReadMigrationMarkerCountAsync(
                        connection,
                        inspection,
                        "20260829_0119_receipt_print_version_slot_release_v1",
                        cancellationToken) != 1 ||
                await ReadMigrationMarkerCountAsync(
                        connection,
                        inspection,
                        "20260907_0125_canonical_order_head_attachment_v1",
                        cancellationToken) != 0;
            // The transaction is committed even on the no-op path so it ends cleanly. Nothing has
            // been written at this point.
            if (notApplicable)
            {
                await inspection.CommitAsync(cancellationToken);
                return;
            }

            var attestedPredecessor =
                await ReadMigrationMarkerCountAsync(
                        connection,
                        inspection,
                        "20260912_0132_hybrid_edge_local_current_order_v1",
                        cancellationToken) != 0 ||
                await ReadMigrationMarkerCountAsync(
                        connection,
                        inspection,
                        "20260831_0124_compact_operational_identity_v1",
                        cancellationToken) != 0 ||
                await ReadMigrationMarkerCountAsync(
                        connection,
                        inspection,
                        "20260831_0123_inventory_order_lifecycle_terminal_head_rewind_v1",
                        cancellationToken) != 0;
            if (attestedPredecessor)
            {
                await inspection.CommitAsync(cancellationToken);
                return;
            }

            // Validation runs before the rebase. If the rebase is applied, the attestation is
            // refreshed at once, so the stored fingerprint matches the rebased schema before the
            // second validation below compares them.
            await ValidateEmptyReceiptPredecessorAsync(connection, inspection, cancellationToken);
            if (await ReadMigrationMarkerCountAsync(
                        connection,
                        inspection,
                        "20260901_0120_payment_baseline_fence_rebase_v1",
                        cancellationToken) == 0)
            {
                await HybridEdgePaymentBaselineFenceRebaseMigrationV1.ApplyCurrentSchemaAsync(
                        connection,
                        inspection,
                        cancellationToken);
                await RefreshEmptyReceiptAttestationAsync(
                        connection,
                        inspection,
                        cancellationToken);
            }
            await inspection.CommitAsync(cancellationToken);
        }

        // This step runs between the two transactions on the bare connection.
        // requireCurrentReference: false lets it proceed against the predecessor shape rather than
        // demanding the current reference.
        await UpgradeAttestedLegacyPaymentBaselineAggregateVersionZeroSchemaAsync(
                connection,
                cancellationToken,
                requireCurrentReference: false);
        await ExecuteEmptyReceiptSqlAsync(
                connection,
                null,
                "PRAGMA foreign_keys = OFF;",
                cancellationToken);
        try
        {
            // The store is validated again in this new transaction because the version-zero
            // upgrade may have changed it. A payment-baseline marker count of 1, left by the first
            // phase, is accepted by validation.
            await using var transaction = connection.BeginTransaction(deferred: false);
            await ValidateEmptyReceiptPredecessorAsync(connection, transaction, cancellationToken);
            // The migrations run in this fixed order inside one transaction. Any failure disposes
            // the transaction without a commit, which rolls all of them back together.
            await HybridEdgePosInventoryOrderLifecycleTerminalHeadRewindMigrationV1.ApplyAsync(
                    connection,
                    transaction,
                    cancellationToken);
            await HybridEdgeCompactOperationalIdentityMigrationV1
                .ApplyCurrentSchemaAsync(connection, transaction, cancellationToken);
            await HybridEdgeCanonicalOrderHeadAttachmentMigrationV1
                .ApplyCurrentSchemaAsync(connection, transaction, cancellationToken);
            await HybridEdgeLocalCurrentOrderMigrationV1
                .ApplyCurrentSchemaAsync(connection, transaction, cancellationToken);
            await HybridEdgeLocalCurrentCashMovementMigrationV1
                .ApplyCurrentSchemaAsync(connection, transaction, cancellationToken);
            await HybridEdgeCommandJournalV2LocalCurrentSourceMigrationV1
                .ApplyAttestedUpgradeAsync(connection, transaction, cancellationToken);
            // The replacement drops and recreates both fence guards, so absent guards are added as
            // well as existing ones replaced. An empty predecessor does not have to carry every current
            // descriptor.
            await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .ReplaceFenceGuardsAsync(
                    connection,
                    transaction,
                    HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration
                        .OperationalFenceDescriptors,
                    cancellationToken,
                    allowLocalCurrentSource: false);
            // The upgraded schema must equal the full reference fingerprint, computed without
            // exclusions. A mismatch throws before the attestation is rewritten, so nothing is
            // committed.
            var fingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken);
            var expectedFingerprint = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                    cancellationToken);
            if (!string.Equals(fingerprint, expectedFingerprint, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The composite receipt upgrade did not produce the exact current schema.");
            }
            // Rewriting the attestation makes the stored fingerprint describe the new schema, so
            // later attested checks compare against it.
            await RefreshEmptyReceiptAttestationAsync(connection, transaction, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            // CancellationToken.None ensures that a cancelled upgrade still re-enables foreign
            // keys on the connection.
            await ExecuteEmptyReceiptSqlAsync(
                    connection,
                    null,
                    "PRAGMA foreign_keys = ON;",
                    CancellationToken.None);
        }
        _logger.LogInformation(
            "Empty attested receipt predecessor upgraded to the exact current operational schema; node identity preserved.");
    }

    /// <summary>
    /// Throws InvalidDataException unless the store is exactly an attested, empty predecessor. The
    /// checks run in order: stored fingerprint against actual, no foreign-key violations, no
    /// upgrade markers except the baseline rebase, no order-create version-zero lineage, no foreign
    /// boundary objects, a matching neutral fingerprint, exact historical objects, and empty
    /// operational tables.
    /// </summary>
    private async Task ValidateEmptyReceiptPredecessorAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var storedFingerprint = await ReadMetadataValueAsync(
                connection,
                transaction,
                CurrentOperationalSchemaFingerprintMetadataKey,
                cancellationToken);
        var actualFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken);
        // A blank stored fingerprint counts as unattested, even if the computed one is also blank.
        if (string.IsNullOrWhiteSpace(storedFingerprint) ||
            storedFingerprint != actualFingerprint ||
            await ReadForeignKeyViolationCountAsync(connection, transaction, cancellationToken) != 0)
        {
            throw new InvalidDataException("The empty receipt predecessor is not attested.");
        }
        // The baseline rebase id is skipped because the first phase may legitimately have written
        // it. Every other upgrade marker indicates a partially applied family.
        foreach (var marker in EmptyReceiptUpgradeMarkers.Where(
                     id => id != "20260901_0120_payment_baseline_fence_rebase_v1"))
        {
            if (await ReadMigrationMarkerCountAsync(
                        connection,
                        transaction,
                        marker,
                        cancellationToken) != 0)
            {
                throw new InvalidDataException(
                    "The empty receipt predecessor has a partial migration family.");
            }
        }
        if (await ReadMigrationMarkerCountAsync(
                    connection,
                    transaction,
                    "20260804_0069_hybrid_edge_v2_order_create_version_zero",
                    cancellationToken) != 0)
        {
            throw new InvalidDataException(
                "The empty receipt predecessor has a different journal lineage.");
        }

        // These objects already exist in the predecessor, so they may be present. Any other object
        // from EmptyReceiptUpgradeObjects found in sqlite_master means part of the upgrade was
        // already applied.
        var allowedFenceObjects = HybridEdgePaymentBaselineFenceRebaseMigrationV1.UpgradeBoundaryObjectNames
            .Concat(CurrentOperationalFenceGuardRepairObjectNames)
            .Append("hybrid_edge_command_v2_journal")
            .Append("trg_hybrid_edge_operation_admission_v3_mark_new")
            .ToHashSet(StringComparer.Ordinal);
        var foreignFenceObjects = EmptyReceiptUpgradeObjects.Except(allowedFenceObjects).ToArray();
        if ((await ReadSchemaObjectNamesAsync(
                    connection,
                    transaction,
                    foreignFenceObjects,
                    cancellationToken)).Count != 0)
        {
            throw new InvalidDataException(
                "The empty receipt predecessor has partial additive schema objects.");
        }
        // Both fingerprints exclude every upgrade object and marker, so this compares only the
        // part of the schema the upgrade must not touch against the reference.
        var neutralFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken,
                EmptyReceiptUpgradeObjects,
                EmptyReceiptUpgradeMarkers);
        var expectedNeutralFingerprint = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                cancellationToken,
                EmptyReceiptUpgradeObjects,
                EmptyReceiptUpgradeMarkers);
        if (neutralFingerprint != expectedNeutralFingerprint)
        {
            throw new InvalidDataException(
                "The empty receipt predecessor differs outside the exact composite boundary.");
        }
        await ValidateEmptyReceiptHistoricalObjectsAsync(connection, transaction, cancellationToken);
        await RequireEmptyReceiptOperationalTablesAsync(connection, transaction, cancellationToken);
    }

    /// <summary>
    /// Pins the objects the upgrade rewrites to known historical SQL. A baseline marker count of 0
    /// validates the pre-rebase schema, 1 validates the applied rebase, and 2 or more is rejected
    /// as ambiguous.
    /// </summary>
    private static async Task ValidateEmptyReceiptHistoricalObjectsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var paymentBaselineMarkerCount =
            await HybridEdgePaymentBaselineFenceRebaseMigrationV1
                .ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken);
        if (paymentBaselineMarkerCount == 0L)
        {
            await HybridEdgePaymentBaselineFenceRebaseMigrationV1
                .ValidatePredecessorSchemaAsync(connection, transaction, cancellationToken);
        }
        else if (paymentBaselineMarkerCount == 1L)
        {
            await HybridEdgePaymentBaselineFenceRebaseMigrationV1
                .ValidateAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken);
        }
        else
        {
            throw new InvalidDataException(
                "The empty receipt predecessor has an ambiguous baseline marker.");
        }
        // The journal may match the exact legacy SQL. It may match the current journal table SQL
        // only when the baseline rebase marker is present. A missing journal reads as an empty
        // string and matches neither.
        var journalSql = await ReadEmptyReceiptObjectSqlAsync(
                connection,
                transaction,
                "hybrid_edge_command_v2_journal",
                cancellationToken);
        if (!HybridEdgeCommandJournalV2AggregateVersionZeroMigration
                .HasExactAttestedLegacyJournalSql(journalSql) &&
            !(paymentBaselineMarkerCount == 1L &&
                EmptyReceiptSqlEquals(
                    journalSql,
                    HybridEdgeCommandJournalV2Schema.CurrentJournalTableSql)))
        {
            throw new InvalidDataException(
                "The empty receipt predecessor journal is not an exact historical shape.");
        }
        // The admission trigger is compared after normalization against the literal SQL below, so
        // only formatting differences are tolerated.
        if (!EmptyReceiptSqlEquals(
                await ReadEmptyReceiptObjectSqlAsync(
                    connection,
                    transaction,
                    "trg_hybrid_edge_operation_admission_v3_mark_new",
                    cancellationToken),
                """
CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_mark_new
AFTER INSERT ON hybrid_edge_command_v2_journal
WHEN NEW.operation_admission_state IS NULL
BEGIN
    UPDATE hybrid_edge_command_v2_journal
    SET operation_admission_state = 'legacy_no_proof_quarantined'
    WHERE operation_id = NEW.operation_id;
END;
"""))
        {
            throw new InvalidDataException(
                "The empty receipt predecessor admission trigger is not exact.");
        }
        // The stored fence guard triggers must match exactly what the frozen receipt fence
        // descriptors and the protected descriptors would produce.
        if (!HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1.HasExactTriggerSchema(
                await HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1
                    .ReadStoredTriggersAsync(connection, transaction, cancellationToken),
                HybridEdgeReceiptPrintContractV2FenceMigrationV1.CurrentFenceDescriptors,
                HybridEdgeCommandJournalCurrentProtectedPinMigration.ProtectedDescriptors))
        {
            throw new InvalidDataException(
                "The empty receipt predecessor fence guards are not the frozen receipt schema.");
        }
    }

    /// <summary>
    /// Both sides pass through the shared NormalizeSql before an ordinal comparison. left may be
    /// null when the object is absent.
    /// </summary>
    private static bool EmptyReceiptSqlEquals(string? left, string right)
        => string.Equals(
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.NormalizeSql(left),
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.NormalizeSql(right),
            StringComparison.Ordinal);

    /// <summary>
    /// Returns the object's sqlite_master SQL. An empty string is returned when no row matches or
    /// the sql column is NULL, which makes every later exact comparison fail.
    /// </summary>
    private static async Task<string> ReadEmptyReceiptObjectSqlAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string name,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT sql FROM sqlite_master WHERE name = $name;";
        command.Parameters.AddWithValue("$name", name);
        return await command.ExecuteScalarAsync(cancellationToken) as string
               ?? string.Empty;
    }

    /// <summary>
    /// Table names are gathered first, and the reader is closed before any per-table query runs.
    /// Every table except the four bookkeeping tables must have no rows, otherwise the upgrade is
    /// refused.
    /// </summary>
    private static async Task RequireEmptyReceiptOperationalTablesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var tables = new List<string>();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%';";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                tables.Add(reader.GetString(0));
            }
        }

        foreach (var table in tables.Where(name =>
                     name is not "schema_migrations" and not "local_node_metadata" and not "local_nodes" and not "realtime_event_stream_state"))
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The name is double-quoted with embedded quotes doubled, so a"b becomes "a""b", and
            // EXISTS returns 0 or 1.
            command.CommandText = "SELECT EXISTS(SELECT 1 FROM \"" +
                                  table.Replace("\"", "\"\"", StringComparison.Ordinal) +
                                  "\" LIMIT 1);";
            if (Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken)) != 0L)
            {
                throw new InvalidDataException(
                    "The composite receipt upgrade requires an empty operational store.");
            }
        }
    }

    /// <summary>
    /// Refuses to attest a store with foreign-key violations. It then recomputes the fingerprint
    /// from the live schema and stores it through the payment-baseline rebase attestation writer.
    /// </summary>
    private async Task RefreshEmptyReceiptAttestationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        if (await ReadForeignKeyViolationCountAsync(connection, transaction, cancellationToken) != 0)
        {
            throw new InvalidDataException(
                "The composite receipt upgrade violates referential integrity.");
        }
        var fingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken);
        await UpdatePaymentBaselineFenceRebaseAttestationAsync(
                connection,
                transaction,
                fingerprint,
                cancellationToken);
    }

    private static async Task ExecuteEmptyReceiptSqlAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string sql,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Appends the external order projection read-overlay store to an attested predecessor
    /// database. A failed transaction is rolled back so no partial table family remains.
    /// </summary>
    private async Task UpgradeAttestedExternalOrderProjectionOverlaySchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Immediate transaction, as in the receipt upgrade. Every exit either commits or, through
        // the catch below, rolls back and rethrows.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            // Databases without the current operational-db profile marker are left untouched;
            // the overlay is a same-boundary predecessor upgrade, not a general repair.
            var operationalProfile =
                await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalProfileMetadataKey,
                    cancellationToken)
                .ConfigureAwait(false);
            if (!string.Equals(operationalProfile, CurrentOperationalProfileId, StringComparison.Ordinal))
            {
                // The commit on the skip path only ends the transaction. Nothing has been written.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // The boundary names are sorted ordinally, giving a deterministic lookup list. Only
            // the count of objects present is used below.
            var boundaryObjectNames = HybridEdgeExternalOrderProjectionOverlayMigrationV1
                .UpgradeBoundaryObjectNames
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToArray();
            var presentBoundaryObjectNames = await ReadSchemaObjectNamesAsync(
                    connection,
                    transaction,
                    boundaryObjectNames,
                    cancellationToken)
                .ConfigureAwait(false);
            var overlayMarkerCount = await ReadMigrationMarkerCountAsync(
                    connection,
                    transaction,
                    "20260827_0114_external_order_projection_read_overlay_v1",
                    cancellationToken)
                .ConfigureAwait(false);
            // Already upgraded when the marker appears exactly once and every boundary object
            // exists. For example, with three boundary names, three present and marker 1, the
            // method returns.
            if (overlayMarkerCount == 1 &&
                presentBoundaryObjectNames.Count == boundaryObjectNames.Length)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }
            // Any other mix is partial and rejected. Marker 0 with one object present, or marker 2
            // with all present, both throw.
            if (overlayMarkerCount != 0 || presentBoundaryObjectNames.Count != 0)
            {
                throw new InvalidDataException(
                    "The external-order projection cutover boundary is partially present.");
            }

            // The stored attestation must be non-blank and equal to the live fingerprint before
            // any change is made.
            var storedFingerprint = await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalSchemaFingerprintMetadataKey,
                    cancellationToken)
                .ConfigureAwait(false);
            var predecessorFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(storedFingerprint) ||
                !string.Equals(storedFingerprint, predecessorFingerprint, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The predecessor Local Node schema is not attested for the external-order projection cutover.");
            }

            // Excluding the overlay objects and marker ids from both fingerprints checks that
            // everything outside the overlay boundary already matches the reference.
            var actualNeutralFingerprint =
                await ComputeCurrentOperationalSchemaFingerprintAsync(
                        connection,
                        transaction,
                        cancellationToken,
                        HybridEdgeExternalOrderProjectionOverlayMigrationV1
                            .UpgradeBoundaryObjectNames,
                        HybridEdgeExternalOrderProjectionOverlayMigrationV1
                            .UpgradeBoundaryMigrationIds)
                    .ConfigureAwait(false);
            var expectedNeutralFingerprint =
                await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                        cancellationToken,
                        HybridEdgeExternalOrderProjectionOverlayMigrationV1
                            .UpgradeBoundaryObjectNames,
                        HybridEdgeExternalOrderProjectionOverlayMigrationV1
                            .UpgradeBoundaryMigrationIds)
                    .ConfigureAwait(false);
            if (!string.Equals(
                    actualNeutralFingerprint,
                    expectedNeutralFingerprint,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The predecessor Local Node schema differs outside the attested external-order projection boundary.");
            }

            // After applying the overlay, the live schema must match the full reference
            // fingerprint, otherwise the catch rolls the change back.
            await HybridEdgeExternalOrderProjectionOverlayMigrationV1
                .ApplyCurrentSchemaAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            var upgradedFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            var expectedFingerprint = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            if (!string.Equals(upgradedFingerprint, expectedFingerprint, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The external-order projection cutover did not produce the attested current schema.");
            }

            // The fingerprint row must already exist: the UPDATE has to change exactly one row,
            // and zero rows throws and rolls back. The timestamp uses the round-trip "O" format.
            await using var metadata = connection.CreateCommand();
            metadata.Transaction = transaction;
            metadata.CommandText =
                "UPDATE local_node_metadata SET value = $fingerprint, updated_at_utc = $updatedAtUtc WHERE key = $fingerprintKey;";
            metadata.Parameters.AddWithValue("$fingerprint", upgradedFingerprint);
            metadata.Parameters.AddWithValue(
                "$fingerprintKey",
                CurrentOperationalSchemaFingerprintMetadataKey);
            metadata.Parameters.AddWithValue(
                "$updatedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));
            if (await metadata.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                throw new InvalidDataException(
                    "The external-order projection schema attestation was not updated exactly once.");
            }

            // Logging happens only after a successful commit.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Local Node operational schema upgraded in place with the external-order read-projection store.");
        }
        catch
        {
            // CancellationToken.None lets the rollback finish even when the caller's token has
            // been cancelled, and the original exception is rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
