/*
 * Runs guarded, single-transaction upgrades of the Local Node SQLite database. Each upgrade first
 * proves that the stored schema fingerprint matches the one computed from the live database. It
 * then either applies one schema step and re-attests the fingerprint, or leaves the database
 * unchanged. The receipt-print version-slot path throws on an unattested schema or an ambiguous
 * migration marker, while the register-open path returns false for schemas it does not recognize
 * and checks its result against in-memory reference databases. Helpers repair aggregate fence
 * heads from the command journal, recreate redispatch guard triggers and views from the startup
 * reference schema, and bind a lone unbound node row to a tenant.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService : IDisposable
{
    /// <summary>
    /// Upgrades a database on the current operational profile from the terminal-aggregate
    /// version-slot release to the receipt-print version-slot release. When the receipt-print
    /// marker is already present, it instead repairs fence heads and revalidates. Databases on
    /// another profile, or with neither marker, are committed unchanged. A missing or mismatched
    /// fingerprint, foreign-key violations, or marker counts other than zero or one throw, and the
    /// catch rolls everything back.
    /// </summary>
    private async System.Threading.Tasks.Task UpgradeAttestedReceiptPrintVersionSlotReleaseSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // All reads, repairs, the migration and the fingerprint update share this one transaction,
        // so a failure at any step leaves the file as it was before the call.
        await using var transaction = connection.BeginTransaction();
        try
        {
            var profile = await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalProfileMetadataKey,
                    cancellationToken)
                .ConfigureAwait(false);
            // The profile check comes first: any value other than the current profile id, compared
            // ordinally, ends the method with an empty commit and no further checks.
            if (!string.Equals(
                    profile,
                    CurrentOperationalProfileId,
                    StringComparison.Ordinal))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // Both marker counts are read before any change, and together they decide the branch
            // below. Counts are compared as exact values, so a duplicated marker (count 2) is
            // treated as ambiguous rather than as applied.
            var migrationMarkerCount =
                await HybridEdgeReceiptPrintVersionSlotReleaseMigrationV1
                    .ReadMigrationMarkerCountAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
            var predecessorMarkerCount =
                await HybridEdgeTerminalAggregateVersionSlotReleaseMigrationV1
                    .ReadMigrationMarkerCountAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
            // The attestation is checked before the markers, so even the already-applied branch
            // needs a stored fingerprint equal to the one recomputed from the live database.
            var storedFingerprint = await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalSchemaFingerprintMetadataKey,
                    cancellationToken)
                .ConfigureAwait(false);
            var startingFingerprint =
                await ComputeCurrentOperationalSchemaFingerprintAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
            // A blank or whitespace stored value counts as a mismatch, so it can never attest a
            // schema.
            var fingerprintMismatch =
                string.IsNullOrWhiteSpace(storedFingerprint) ||
                !string.Equals(
                    storedFingerprint,
                    startingFingerprint,
                    StringComparison.Ordinal);
            // Foreign-key violations are only counted when the fingerprints agree. Any non-zero
            // count is folded into the same failure, so an attested schema with broken references
            // is still rejected.
            if (!fingerprintMismatch)
            {
                fingerprintMismatch =
                    await ReadForeignKeyViolationCountAsync(
                            connection,
                            transaction,
                            cancellationToken)
                        .ConfigureAwait(false) != 0L;
            }
            if (fingerprintMismatch)
            {
                throw new InvalidDataException(
                    "The Local Node schema is not attested for the receipt-print version-slot release.");
            }

            // A marker count of exactly one takes the applied branch whatever the predecessor
            // count is. For example, marker 1 with predecessor 0 still reconciles and validates.
            if (migrationMarkerCount == 1)
            {
                // The release is already applied; repair direct stale fence
                // heads before validating the applied schema.
                var reconciledFenceHeads =
                    await ReconcileDirectStaleReceiptVersionSlotFenceHeadsAsync(
                            connection,
                            transaction,
                            cancellationToken)
                        .ConfigureAwait(false);
                // Validation runs after the repair, so it checks the fences as the repair left
                // them; if validation throws, the catch rolls the repair back too.
                await HybridEdgeReceiptPrintVersionSlotReleaseMigrationV1
                    .ValidateAppliedAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken)
                    .ConfigureAwait(false);
                // Logging waits until after the commit, so the message only reports repairs that
                // were persisted; zero repairs produce no log line.
                if (reconciledFenceHeads > 0)
                {
                    _logger.LogInformation(
                        "Reconciled {Count} direct stale aggregate fence heads before receipt-print version-slot validation.",
                        reconciledFenceHeads);
                }
                return;
            }
            // Reached with any marker count other than one. Example: marker 0 with predecessor 2
            // throws here; marker 0 with predecessor 0 exits unchanged below; marker 0 with
            // predecessor 1 continues to the upgrade.
            if (migrationMarkerCount != 0 ||
                (predecessorMarkerCount != 0 && predecessorMarkerCount != 1))
            {
                throw new InvalidDataException(
                    "The receipt-print version-slot release marker boundary is ambiguous.");
            }
            // With neither marker present, the database is left unchanged and no log line is
            // written.
            if (predecessorMarkerCount == 0)
            {
                await transaction.CommitAsync(cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            // The predecessor schema is validated first, so the release is only laid over the
            // exact schema it expects.
            await HybridEdgeTerminalAggregateVersionSlotReleaseMigrationV1
                .ValidateCurrentSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);

            await HybridEdgeReceiptPrintVersionSlotReleaseMigrationV1.ApplyAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // The fingerprint is recomputed inside the transaction after the apply. The stored
            // attestation then describes the upgraded schema, and the check at the top of this
            // method can match it on the next run.
            var upgradedFingerprint =
                await ComputeCurrentOperationalSchemaFingerprintAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
            await using var updateFingerprintCommand = connection.CreateCommand();
            updateFingerprintCommand.Transaction = transaction;
            updateFingerprintCommand.CommandText = """
                UPDATE local_node_metadata
                SET value = $fingerprint,
                    updated_at_utc = $updatedAtUtc
                WHERE key = $fingerprintKey;
                """;
            updateFingerprintCommand.Parameters.AddWithValue(
                "$fingerprint",
                upgradedFingerprint);
            updateFingerprintCommand.Parameters.AddWithValue(
                "$fingerprintKey",
                CurrentOperationalSchemaFingerprintMetadataKey);
            // The round-trip "O" format of a UTC DateTimeOffset ends in +00:00 rather than Z.
            updateFingerprintCommand.Parameters.AddWithValue(
                "$updatedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));
            // Exactly one metadata row must change. Zero rows means the fingerprint key row is
            // missing, and the throw rolls the whole upgrade back instead of committing an
            // unattested schema.
            if (await updateFingerprintCommand.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false) != 1)
            {
                throw new InvalidDataException(
                    "The receipt-print version-slot attestation was not updated exactly once.");
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Local Node operational schema upgraded for non-mutating receipt-print version-slot release.");
        }
        catch
        {
            // The rollback gets CancellationToken.None, so a cancelled token that caused the
            // failure cannot also stop the rollback; the original exception is then rethrown
            // unchanged.
            await transaction.RollbackAsync(
                    CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Restores missing aggregate fence heads from the latest eligible journal
    /// row, then advances each fence to its direct aggregate-FIFO successor.
    /// Returns the total number of affected fence rows.
    /// </summary>
    internal static async Task<int> ReconcileDirectStaleReceiptVersionSlotFenceHeadsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // First pass: for each aggregate with no fence row, inserts a fence copied from its
        // eligible journal row with the greatest local_sequence. Eligible means neither rejected
        // nor dependency_rejected, and not an acked receipt.print-requested command; the later-row
        // check uses the same filter.
        await using var restoreCommand = connection.CreateCommand();
        restoreCommand.Transaction = transaction;
        restoreCommand.CommandText = """
            INSERT INTO hybrid_edge_command_v2_aggregate_fences
                (business_id, aggregate_type, aggregate_id, latest_operation_id,
                 latest_local_sequence, latest_expected_aggregate_version, updated_at_utc)
            SELECT journal.business_id, journal.aggregate_type, journal.aggregate_id,
                   journal.operation_id, journal.local_sequence,
                   journal.expected_aggregate_version, journal.updated_at_utc
            FROM hybrid_edge_command_v2_journal journal
            WHERE journal.transport_state NOT IN ('rejected', 'dependency_rejected')
              AND NOT (journal.command_type='receipt.print-requested' AND journal.transport_state='acked')
              AND NOT EXISTS (SELECT 1 FROM hybrid_edge_command_v2_aggregate_fences fence
                  WHERE fence.business_id=journal.business_id
                    AND fence.aggregate_type=journal.aggregate_type AND fence.aggregate_id=journal.aggregate_id)
              AND NOT EXISTS (SELECT 1 FROM hybrid_edge_command_v2_journal later
                  WHERE later.business_id=journal.business_id
                    AND later.aggregate_type=journal.aggregate_type AND later.aggregate_id=journal.aggregate_id
                    AND later.local_sequence>journal.local_sequence
                    AND later.transport_state NOT IN ('rejected', 'dependency_rejected')
                    AND NOT (later.command_type='receipt.print-requested' AND later.transport_state='acked'));
            """;
        // Each newly inserted head is the last eligible row of its aggregate. The advance pass
        // below therefore finds no eligible successor with a greater local_sequence for it, and
        // cannot count it twice.
        var insertedHeads = await restoreCommand.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
        // Example: a fence at operation A, sequence 10, version 4, and a journal row B with
        // predecessor A, sequence 12, version 5, an eligible state and an aggregate_fifo
        // dependency from B to A. The fence becomes B, 12, 5. A chain A to B to C advances only to
        // B per call.
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Second pass: moves each fence one step to the eligible row that names the fence's
        // operation as predecessor, has a greater local_sequence, a version at least one higher
        // and an aggregate_fifo dependency; the lowest local_sequence wins. The three SET
        // subqueries repeat one predicate, so they pick the same row. The WHERE EXISTS repeats it
        // again, so fences without a successor are not set to NULL.
        command.CommandText = """
            UPDATE hybrid_edge_command_v2_aggregate_fences AS fence
            SET latest_operation_id = (
                    SELECT next.operation_id
                    FROM hybrid_edge_command_v2_journal AS next
                    WHERE next.business_id = fence.business_id
                      AND next.aggregate_type = fence.aggregate_type
                      AND next.aggregate_id = fence.aggregate_id
                      AND next.predecessor_operation_id = fence.latest_operation_id
                      AND next.local_sequence > fence.latest_local_sequence
                      AND next.expected_aggregate_version >=
                          fence.latest_expected_aggregate_version + 1
                      AND next.transport_state NOT IN (
                          'rejected',
                          'dependency_rejected')
                      AND NOT (
                          next.command_type = 'receipt.print-requested'
                          AND next.transport_state = 'acked')
                      AND EXISTS (
                          SELECT 1
                          FROM hybrid_edge_command_v2_dependencies AS dependency
                          WHERE dependency.operation_id = next.operation_id
                            AND dependency.prerequisite_operation_id =
                                fence.latest_operation_id
                            AND dependency.dependency_kind = 'aggregate_fifo')
                    ORDER BY next.local_sequence
                    LIMIT 1),
                latest_local_sequence = (
                    SELECT next.local_sequence
                    FROM hybrid_edge_command_v2_journal AS next
                    WHERE next.business_id = fence.business_id
                      AND next.aggregate_type = fence.aggregate_type
                      AND next.aggregate_id = fence.aggregate_id
                      AND next.predecessor_operation_id = fence.latest_operation_id
                      AND next.local_sequence > fence.latest_local_sequence
                      AND next.expected_aggregate_version >=
                          fence.latest_expected_aggregate_version + 1
                      AND next.transport_state NOT IN (
                          'rejected',
                          'dependency_rejected')
                      AND NOT (
                          next.command_type = 'receipt.print-requested'
                          AND next.transport_state = 'acked')
                      AND EXISTS (
                          SELECT 1
                          FROM hybrid_edge_command_v2_dependencies AS dependency
                          WHERE dependency.operation_id = next.operation_id
                            AND dependency.prerequisite_operation_id =
                                fence.latest_operation_id
                            AND dependency.dependency_kind = 'aggregate_fifo')
                    ORDER BY next.local_sequence
                    LIMIT 1),
                latest_expected_aggregate_version = (
                    SELECT next.expected_aggregate_version
                    FROM hybrid_edge_command_v2_journal AS next
                    WHERE next.business_id = fence.business_id
                      AND next.aggregate_type = fence.aggregate_type
                      AND next.aggregate_id = fence.aggregate_id
                      AND next.predecessor_operation_id = fence.latest_operation_id
                      AND next.local_sequence > fence.latest_local_sequence
                      AND next.expected_aggregate_version >=
                          fence.latest_expected_aggregate_version + 1
                      AND next.transport_state NOT IN (
                          'rejected',
                          'dependency_rejected')
                      AND NOT (
                          next.command_type = 'receipt.print-requested'
                          AND next.transport_state = 'acked')
                      AND EXISTS (
                          SELECT 1
                          FROM hybrid_edge_command_v2_dependencies AS dependency
                          WHERE dependency.operation_id = next.operation_id
                            AND dependency.prerequisite_operation_id =
                                fence.latest_operation_id
                            AND dependency.dependency_kind = 'aggregate_fifo')
                    ORDER BY next.local_sequence
                    LIMIT 1),
                updated_at_utc = $updatedAtUtc
            WHERE EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_journal AS next
                WHERE next.business_id = fence.business_id
                  AND next.aggregate_type = fence.aggregate_type
                  AND next.aggregate_id = fence.aggregate_id
                  AND next.predecessor_operation_id = fence.latest_operation_id
                  AND next.local_sequence > fence.latest_local_sequence
                  AND next.expected_aggregate_version >=
                      fence.latest_expected_aggregate_version + 1
                  AND next.transport_state NOT IN (
                      'rejected',
                      'dependency_rejected')
                  AND NOT (
                      next.command_type = 'receipt.print-requested'
                      AND next.transport_state = 'acked')
                  AND EXISTS (
                      SELECT 1
                      FROM hybrid_edge_command_v2_dependencies AS dependency
                      WHERE dependency.operation_id = next.operation_id
                        AND dependency.prerequisite_operation_id =
                            fence.latest_operation_id
                        AND dependency.dependency_kind = 'aggregate_fifo'));
            """;
        // This timestamp uses a fixed UTC form with seven fractional digits and a trailing Z,
        // formatted with the invariant culture so the output does not depend on the machine
        // locale.
        command.Parameters.AddWithValue(
            "$updatedAtUtc",
            DateTimeOffset.UtcNow.UtcDateTime.ToString(
                "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
                CultureInfo.InvariantCulture));
        // Returns inserted plus advanced fence rows; for example, two restored heads and three
        // advanced fences give 5. Zero means nothing changed.
        return insertedHeads + await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// When the register-open proof lookup marker is absent and the attested
    /// schema is exactly its predecessor, applies the index upgrade in one
    /// transaction and re-attests the schema fingerprint. Business rows are
    /// never deleted.
    /// </summary>
    private async Task<bool> TryApplyAttestedRegisterOpenProofLookupAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // The transaction also covers the read-only early exits, which commit it empty and return
        // false.
        await using var transaction = connection.BeginTransaction();
        try
        {
            // The checks short-circuit. Without a schema_migrations table the profile is not read,
            // and without the current profile the marker is not read, so both flags stay false and
            // the method returns false.
            var hasSchemaMigrations =
                await TableExistsOptionalTransactionAsync(
                        connection,
                        transaction,
                        "schema_migrations",
                        cancellationToken)
                    .ConfigureAwait(false);
            var hasCurrentProfile = hasSchemaMigrations &&
                await HasCurrentOperationalProfileAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
            // Any non-zero count of this migration id means the upgrade is already in place, so
            // the method returns false.
            var hasRegisterOpenMarker = hasCurrentProfile &&
                await ReadMigrationMarkerCountAsync(
                        connection,
                        transaction,
                        "20261003_0126_register_open_proof_lookup_v1",
                        cancellationToken)
                    .ConfigureAwait(false) != 0;
            if (!hasCurrentProfile || hasRegisterOpenMarker)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return false;
            }

            var stored = await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalSchemaFingerprintMetadataKey,
                    cancellationToken)
                .ConfigureAwait(false);
            var current =
                await ComputeCurrentOperationalSchemaFingerprintAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
            // Unlike the receipt-print upgrade, an unrecognized schema is not an error here. A
            // blank or differing stored fingerprint, or a live schema that is not exactly the
            // predecessor, returns false and leaves the database as found.
            var fingerprintMismatch =
                string.IsNullOrWhiteSpace(stored) ||
                !string.Equals(
                    stored,
                    current,
                    StringComparison.Ordinal);
            if (!fingerprintMismatch)
            {
                // The predecessor fingerprint comes from a separate in-memory database, so only a
                // live schema identical to the current schema minus this index change passes.
                var withoutRegisterOpenProofLookup =
                    await ComputeRegisterOpenProofLookupPredecessorFingerprintAsync(
                            cancellationToken)
                        .ConfigureAwait(false);
                fingerprintMismatch = !string.Equals(
                    current,
                    withoutRegisterOpenProofLookup,
                    StringComparison.Ordinal);
            }
            if (fingerprintMismatch)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return false;
            }
            // Foreign-key violations are checked only after the schema is recognized as the
            // predecessor, and they throw rather than return false.
            if (await ReadForeignKeyViolationCountAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false) != 0L)
            {
                throw new InvalidDataException(
                    "The register-open proof lookup predecessor has foreign-key violations.");
            }
            await HybridEdgeRegisterOpenProofLookupMigrationV1
                .ApplyCurrentSchemaAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // The upgraded live schema must equal a freshly built reference fingerprint, not just
            // differ from the predecessor. Any difference throws, and the catch undoes the index
            // change.
            var locallyUpgraded =
                await ComputeCurrentOperationalSchemaFingerprintAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
            var referenceFingerprint =
                await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                        cancellationToken)
                    .ConfigureAwait(false);
            if (!string.Equals(
                    locallyUpgraded,
                    referenceFingerprint,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The register-open proof lookup upgrade did not reach the exact current schema.");
            }
            // The attestation stores the locally computed fingerprint, which at this point equals
            // the reference one.
            await UpdateRegisterOpenProofLookupAttestationAsync(
                    connection,
                    transaction,
                    locallyUpgraded,
                    cancellationToken)
                .ConfigureAwait(false);

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Local Node register-open proof lookup index upgraded; durable records preserved.");
            // True tells the caller that the upgrade ran and was committed in this call.
            return true;
        }
        catch
        {
            // Every failure, including a failed attestation update, rolls back the index change
            // before rethrowing; CancellationToken.None keeps a cancelled token from skipping the
            // rollback.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Writes the new schema fingerprint into the metadata row under the fingerprint key, within
    /// the caller's transaction. A count other than one, such as zero when that row is absent,
    /// throws, and the caller's catch turns that into a rollback.
    /// </summary>
    private static async System.Threading.Tasks.Task
        UpdateRegisterOpenProofLookupAttestationAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            string fingerprint,
            CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE local_node_metadata SET value = $fingerprint,
                updated_at_utc = $now WHERE key = $key;
            """;
        command.Parameters.AddWithValue("$fingerprint", fingerprint);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue(
            "$key",
            CurrentOperationalSchemaFingerprintMetadataKey);
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The register-open proof lookup schema attestation was not updated exactly once.");
        }
    }

    /// <summary>
    /// Builds the schema the register-open upgrade expects to start from. It runs the full schema
    /// setup on a private in-memory database, then reverses only the register-open change, and
    /// returns that schema's fingerprint.
    /// </summary>
    private async System.Threading.Tasks.Task<string>
        ComputeRegisterOpenProofLookupPredecessorFingerprintAsync(
            CancellationToken cancellationToken)
    {
        // With ":memory:" each connection gets its own empty database, and with pooling off,
        // disposing the connection discards it; the live file is not touched.
        await using var reference = new SqliteConnection(
            "Data Source=:memory:;Pooling=False");
        await reference.OpenAsync(cancellationToken).ConfigureAwait(false);
        await ApplyPragmasAsync(reference, cancellationToken).ConfigureAwait(false);
        // These setup steps define the reference, so changing them or their order changes which
        // live schemas count as the predecessor.
        await ApplyCoreSchemaAsync(reference, cancellationToken).ConfigureAwait(false);
        await RetireEmbeddedIdentitySchemaAsync(reference, cancellationToken)
            .ConfigureAwait(false);
        await ApplyCurrentOperationalSchemaAsync(reference, cancellationToken)
            .ConfigureAwait(false);
        await ApplyLowStockNotificationCurrentSchemaAsync(reference, cancellationToken)
            .ConfigureAwait(false);
        await using var command = reference.CreateCommand();
        // Reverses the upgrade: drops the proof lookup index, recreates the partial unique index
        // over open activations, and deletes the migration row. The DROP has no IF EXISTS, so the
        // command fails if the setup above does not create that index.
        command.CommandText = """
            DROP INDEX ix_provisional_shift_register_proofs_v1;
            CREATE UNIQUE INDEX IF NOT EXISTS
                ux_provisional_shift_active_register_v1
            ON hybrid_edge_full_offline_provisional_shift_activations_v1 (
                business_id, node_id, local_device_id,
                register_stable_sync_id)
            WHERE is_open = 1;
            DELETE FROM schema_migrations
            WHERE id = '20261003_0126_register_open_proof_lookup_v1';
            """;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // A null transaction is passed because this connection has no transaction open.
        return await ComputeCurrentOperationalSchemaFingerprintAsync(
                reference,
                null,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Recreates redispatch guard triggers and views on the live database from their definitions in
    /// the startup reference schema. It chooses names by which migration markers are recorded
    /// exactly once. Drops and creates run in the caller's transaction, and any exception
    /// propagates with that transaction still open.
    /// </summary>
    private async System.Threading.Tasks.Task
        RestoreAppliedRedispatchSuccessorGuardsAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            CancellationToken cancellationToken)
    {
        // An ordinal set, so a name collected by both marker checks is handled once.
        var names = new HashSet<string>(StringComparer.Ordinal);
        if (await HybridEdgeTerminalAggregateClaimReleaseMigrationV1
                .ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken) == 1)
        {
            // From the claim-release boundary, only names also in the technical redispatch list
            // are taken, plus one guard trigger added by name.
            names.UnionWith(HybridEdgeTerminalAggregateClaimReleaseMigrationV1
                .UpgradeBoundaryObjectNames.Intersect(
                    TechnicalRedispatchSchemaUpgradeObjectNames));
            names.Add("trg_he_technical_redispatch_active_claim_guard_v1");
        }
        if (await HybridEdgeReceiptAdmissionQuarantineRecoveryMigrationV1
                .ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken) == 1L)
        {
            names.Add("trg_hybrid_edge_command_v2_transport_transition");
            names.Add("trg_he_technical_redispatch_journal_transition_v1");
        }
        // With neither marker at one, the reference is not read and the live schema is untouched;
        // the reference is only required when there is work to do.
        if (names.Count == 0)
        {
            return;
        }

        var reference = _startupSchemaReference
            ?? throw new InvalidDataException(
                "The attested reference schema is unavailable.");
        var definitions = new List<(string Type, string Name, string Sql)>();
        // Names are read in ordinal order, so statements of the same type run in the same order
        // each time. A name that is not a trigger or view with SQL in the reference, a table for
        // example, throws.
        foreach (var name in names.Order(StringComparer.Ordinal))
        {
            await using var read = reference.CreateCommand();
            read.CommandText = """
                SELECT type,sql FROM sqlite_schema
                WHERE name=$name AND type IN ('trigger','view') AND sql IS NOT NULL
                """;
            read.Parameters.AddWithValue("$name", name);
            await using var reader = await read.ExecuteReaderAsync(cancellationToken);
            if (!await reader.ReadAsync(cancellationToken))
            {
                throw new InvalidDataException(
                    "A redispatch successor guard is missing from the reference.");
            }
            definitions.Add((reader.GetString(0), name, reader.GetString(1)));
        }

        // All drops run before any create, triggers first, and IF EXISTS lets a guard absent from
        // the live database be created fresh. item.Type can only be trigger or view here, because
        // the read query filters on those two types.
        foreach (var item in definitions.OrderBy(item => item.Type == "trigger" ? 0 : 1))
        {
            await using var drop = connection.CreateCommand();
            drop.Transaction = transaction;
            drop.CommandText = $"DROP {item.Type} IF EXISTS {QuoteSqliteIdentifier(item.Name)};";
            await drop.ExecuteNonQueryAsync(cancellationToken);
        }
        // Views are created before triggers because a trigger may be declared on a view, and that
        // view must already exist.
        foreach (var item in definitions.OrderBy(item => item.Type == "view" ? 0 : 1))
        {
            await using var create = connection.CreateCommand();
            create.Transaction = transaction;
            create.CommandText = item.Sql;
            await create.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Every check below is a precondition for the final UPDATE; when any fails the method returns
    /// without change, and it gives callers no result saying whether the binding was made.
    /// </summary>
    private static async System.Threading.Tasks.Task
        RecoverSameTenantNodeMetadataAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            CancellationToken cancellationToken)
    {
        // Binds the single unbound node row to this tenant only when no foreign
        // binding or unresolved outbox exists and every journal row belongs to
        // this tenant and node in a terminal transport state.
        await using var candidate = connection.CreateCommand();
        candidate.Transaction = transaction;
        // Yields 1 only when local_nodes holds exactly one row and that row has this node id and
        // no business. An empty table gives COUNT(*)=0 and so 0; two rows also give 0, even if one
        // of them matches.
        candidate.CommandText = """
            SELECT COUNT(*) = 1
               AND SUM(CASE WHEN node_id = $nodeId AND business_id IS NULL
                            THEN 1 ELSE 0 END) = 1
            FROM local_nodes;
            """;
        candidate.Parameters.AddWithValue("$nodeId", nodeId);
        var singleLegacyCandidate = Convert.ToInt64(
                await candidate.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 1L;
        // Without a command journal there is no evidence to inspect, so no binding is made.
        if (singleLegacyCandidate &&
            await TableExistsAsync(
                connection, transaction, "hybrid_edge_command_v2_journal", cancellationToken).ConfigureAwait(false))
        {
            // The three foreign-data checks run in order and stop at the first that reports
            // something, so later queries are skipped once one is found.
            var hasForeign = await HasForeignTenantBindingAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                TenantBindingTables,
                false,
                cancellationToken).ConfigureAwait(false);
            if (!hasForeign)
            {
                hasForeign = await HasForeignBusinessSettingsSnapshotAsync(
                        connection,
                        transaction,
                        businessId,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            if (!hasForeign)
            {
                hasForeign = await HasUnresolvedDurableOutboxAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            if (!hasForeign)
            {
                await using var evidence = connection.CreateCommand();
                evidence.Transaction = transaction;
                // Example: three rows for this business and node, two acked and one rejected, give
                // 1. One row in any other state, or an empty journal, gives 0.
                evidence.CommandText = """
                    SELECT COUNT(*) > 0 AND SUM(CASE
                        WHEN business_id = $businessId AND node_id = $nodeId
                         AND transport_state IN ('acked', 'rejected', 'dependency_rejected')
                        THEN 0 ELSE 1 END) = 0
                    FROM hybrid_edge_command_v2_journal;
                    """;
                evidence.Parameters.AddWithValue("$businessId", businessId);
                evidence.Parameters.AddWithValue("$nodeId", nodeId);
                if (Convert.ToInt64(
                        await evidence.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 1L)
                {
                    // The business_id IS NULL guard limits the update to the still-unbound row, so
                    // running the recovery again changes nothing.
                    await ExecuteNonQueryAsync(
                        connection,
                        """
                        UPDATE local_nodes SET business_id = $businessId, updated_at_utc = $now
                        WHERE node_id = $nodeId AND business_id IS NULL;
                        """,
                        cancellationToken,
                        transaction,
                        new SqliteParameter("$businessId", businessId),
                        new SqliteParameter("$nodeId", nodeId),
                        new SqliteParameter("$now", DateTimeOffset.UtcNow.ToString("O"))).ConfigureAwait(false);
                }
            }
        }
    }
}
