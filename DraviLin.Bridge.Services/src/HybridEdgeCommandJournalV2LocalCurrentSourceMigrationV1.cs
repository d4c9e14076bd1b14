using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// 版本化升级 <c>hybrid_edge_command_v2_journal</c>：
/// 支持本机当前命令来源与签章 V2 命令来源。
/// </summary>
internal static class HybridEdgeCommandJournalV2LocalCurrentSourceMigrationV1
{
    /// <summary>
    /// Row id written to schema_migrations as the applied marker. ReadMarkerCountAsync and
    /// InsertMigrationMarkerAsync both match on this exact string. If it changes, an upgraded
    /// database counts as unmarked and enters the rebuild path, where
    /// ValidatePredecessorSchemaAsync then throws because the live table is no longer the base V2
    /// text.
    /// </summary>
    internal const string MigrationId = "20260912_0142_hybrid_edge_command_journal_local_current_source_v1";
    /// <summary>
    /// These are the names of the columns that BuildCurrentJournalTableSql adds. The table and
    /// CHECK text spell them out literally instead of using these constants, so a rename has to be
    /// made in both places.
    /// </summary>
    internal const string SourceKindColumn = "source_kind";
    internal const string SourceCommandBlobColumn = "source_command_blob";
    internal const string SourceAckResponseBlobColumn = "source_ack_response_blob";
    internal const string SourceDispatchAttemptIdColumn = "source_dispatch_attempt_id";
    internal const string SourceDispatchClaimTokenColumn = "source_dispatch_claim_token_sha256";
    internal const string SourceDispatcherIdColumn = "source_dispatcher_id";
    internal const string SourceDispatchExpiresAtColumn = "source_dispatch_expires_at_utc";
    /// <summary>
    /// Evaluated once at type load. Any base-schema drift makes BuildCurrentJournalTableSql throw,
    /// and that surfaces as a TypeInitializationException on first use of this class.
    /// </summary>
    internal static readonly string PrePurchaseDocumentJournalTableSql =
        BuildCurrentJournalTableSql();
    /// <summary>
    /// The purchase-document expansion is applied on top of the source-aware table.
    /// ValidateJournalShapeAsync compares the live schema against this fully expanded text.
    /// </summary>
    internal static readonly string CurrentJournalTableSql =
        HybridEdgePurchaseDocumentVersionSchema.Expand(
            PrePurchaseDocumentJournalTableSql);
    /// <summary>
    /// This is the name of the BEFORE UPDATE trigger defined by
    /// LocalCurrentIdentityImmutableTriggerSql. ValidateJournalShapeAsync looks it up by this name,
    /// and ReadJournalAttachedObjectsAsync and ValidatePredecessorSchemaAsync treat its presence
    /// before cutover as an error.
    /// </summary>
    internal const string LocalCurrentIdentityImmutableTriggerName =
        "trg_hecv2_local_current_identity_immutable";
    /// <summary>
    /// The predecessor trigger and its source-aware replacement share this name, so the rebuild
    /// drops one and creates the other under the same key. RecreateJournalAttachedObjectsAsync
    /// skips it by this name, and ValidatePreservedJournalAttachedObjectsAsync swaps its expected
    /// SQL by this name.
    /// </summary>
    internal const string AdmissionMarkerTriggerName =
        "trg_hybrid_edge_operation_admission_v3_mark_new";
    /// <summary>
    /// Replaces the predecessor admission trigger. Only signed-v2 inserts with no admission state
    /// get quarantined, so local-current rows stay NULL as the row-shape CHECK requires.
    /// </summary>
    internal const string SourceAwareAdmissionMarkerTriggerSql = """
        CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_mark_new
        AFTER INSERT ON hybrid_edge_command_v2_journal
        WHEN NEW.source_kind = 'signed-v2'
         AND NEW.operation_admission_state IS NULL
        BEGIN
            UPDATE hybrid_edge_command_v2_journal
            SET operation_admission_state = 'legacy_no_proof_quarantined'
            WHERE operation_id = NEW.operation_id;
        END;
        """;
    /// <summary>
    /// RAISE(ROLLBACK) aborts the entire enclosing transaction, not just the one statement. This
    /// makes a local-current row's kind and command blob unchangeable once written.
    /// </summary>
    internal const string LocalCurrentIdentityImmutableTriggerSql = """
        CREATE TRIGGER trg_hecv2_local_current_identity_immutable
        BEFORE UPDATE ON hybrid_edge_command_v2_journal
        WHEN OLD.source_kind = 'local-current' AND (
             NEW.source_kind IS NOT OLD.source_kind OR
             NEW.source_command_blob IS NOT OLD.source_command_blob)
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'local-current journal source identity is immutable');
        END;
        """;
    /// <summary>
    /// This is the base-schema text of the terminal-evidence CHECK that BuildCurrentJournalTableSql
    /// swaps out. ReplaceExactly must find it exactly once, either raw or indented by four spaces,
    /// or type initialization throws.
    /// </summary>
    private const string ExistingTerminalEvidenceConstraint = """
        CHECK (
            (transport_state = 'acked' AND
                response_sha256 IS NOT NULL AND
                response_signing_key_id IS NOT NULL AND
                response_signature IS NOT NULL AND
                canonical_response_body IS NULL AND
                cloud_receipt_id IS NOT NULL AND
                server_watermark IS NOT NULL AND
                acked_at_utc IS NOT NULL
            ) OR
            (transport_state <> 'acked' AND
                response_sha256 IS NULL AND
                response_signing_key_id IS NULL AND
                response_signature IS NULL AND
                canonical_response_body IS NULL AND
                cloud_receipt_id IS NULL AND
                server_watermark IS NULL AND
                acked_at_utc IS NULL))
        """;

    /// <summary>
    /// The signed-v2 branch repeats the existing rule. It leaves source_ack_response_blob
    /// unconstrained, but the source-shape CHECK added later forces that column NULL on signed-v2
    /// rows. Example: a local-current row in 'dispatching' must have every response column,
    /// acked_at_utc and source_ack_response_blob NULL.
    /// </summary>
    private const string SourceAwareTerminalEvidenceConstraint = """
        CHECK (
            (source_kind = 'signed-v2' AND
                ((transport_state = 'acked' AND
                    response_sha256 IS NOT NULL AND
                    response_signing_key_id IS NOT NULL AND
                    response_signature IS NOT NULL AND
                    canonical_response_body IS NULL AND
                    cloud_receipt_id IS NOT NULL AND
                    server_watermark IS NOT NULL AND
                    acked_at_utc IS NOT NULL) OR
                 (transport_state <> 'acked' AND
                    response_sha256 IS NULL AND
                    response_signing_key_id IS NULL AND
                    response_signature IS NULL AND
                    canonical_response_body IS NULL AND
                    cloud_receipt_id IS NULL AND
                    server_watermark IS NULL AND
                    acked_at_utc IS NULL)))
            OR
            (source_kind = 'local-current' AND
                ((transport_state = 'acked' AND
                    response_sha256 IS NOT NULL AND
                    response_signing_key_id IS NULL AND
                    response_signature IS NULL AND
                    canonical_response_body IS NULL AND
                    cloud_receipt_id IS NULL AND
                    server_watermark IS NULL AND
                    source_ack_response_blob IS NOT NULL AND
                    acked_at_utc IS NOT NULL) OR
                 (transport_state <> 'acked' AND
                    response_sha256 IS NULL AND
                    response_signing_key_id IS NULL AND
                    response_signature IS NULL AND
                    canonical_response_body IS NULL AND
                    cloud_receipt_id IS NULL AND
                    server_watermark IS NULL AND
                    source_ack_response_blob IS NULL AND
                    acked_at_utc IS NULL)))
        )
        """;
    /// <summary>
    /// This is the name of the TEMP snapshot that holds the legacy rows during the rebuild.
    /// EnsureStagingTableIsAbsentAsync checks that it is absent first, and
    /// ApplyAttestedUpgradeAsync drops it as its final step.
    /// </summary>
    private const string JournalStagingTableName =
        "hybrid_edge_command_v2_journal_local_current_source_v1_snapshot";
    /// <summary>
    /// Column order matters. The snapshot, copy-back and digest all read columns in this order, and
    /// ValidatePredecessorSchemaAsync requires the live table to match it exactly by cid.
    /// </summary>
    private static readonly string[] LegacyJournalColumns =
    [
        .. HybridEdgeCommandJournalV2Schema.JournalColumns,
        "operation_admission_state"
    ];

    /// <summary>
    /// Returns false only when no marker exists. A single marker must also pass full shape and
    /// fence validation, and more than one marker throws.
    /// </summary>
    internal static async Task<bool> IsAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Counts marker rows on the caller's transaction when one is given, so an uncommitted
        // marker inserted in that transaction is counted.
        long count = await ReadMarkerCountAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        if (count == 0)
        {
            return false;
        }

        if (count != 1)
        {
            throw InvalidMigration(
                "The local-current journal migration marker is ambiguous.");
        }

        // When the marker exists but the table, triggers or fences have drifted, this throws
        // InvalidDataException instead of returning false. Callers therefore never treat a
        // mismatched schema as merely unapplied.
        await ValidateAppliedAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Runs the shape check and then the fence check, and each throws on the first mismatch. The
    /// transaction may be null for an autocommit read. ApplyAttestedUpgradeAsync calls this inside
    /// its own transaction after inserting the marker, because the shape check requires exactly one
    /// marker.
    /// </summary>
    internal static async Task ValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        await ValidateJournalShapeAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        await ValidateSourceAwareFenceGuardsAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
    }

    private static async Task ValidateJournalShapeAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        long count = await ReadMarkerCountAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        if (count != 1)
        {
            throw InvalidMigration(
                "The local-current journal migration marker is missing.");
        }

        // ReadSchemaSqlAsync returns null for a missing table. Null normalizes to an empty string,
        // so a missing table fails this comparison instead of passing it.
        string? tableSql = await ReadSchemaSqlAsync(
            connection,
            transaction,
            "table",
            "hybrid_edge_command_v2_journal",
            cancellationToken).ConfigureAwait(false);
        if (!SqlEquals(tableSql, CurrentJournalTableSql))
        {
            throw InvalidMigration(
                "The source-aware primary journal shape is invalid.");
        }

        // Both triggers are checked by name. The admission trigger must hold the source-aware
        // body, so a database that still carries the predecessor body under the same name fails
        // here.
        foreach ((string name, string expectedSql) in new[]
        {
            (AdmissionMarkerTriggerName,
             SourceAwareAdmissionMarkerTriggerSql),
            (LocalCurrentIdentityImmutableTriggerName,
             LocalCurrentIdentityImmutableTriggerSql)
        })
        {
            string? sql = await ReadSchemaSqlAsync(
                connection,
                transaction,
                "trigger",
                name,
                cancellationToken).ConfigureAwait(false);
            if (!SqlEquals(sql, expectedSql))
            {
                throw InvalidMigration(
                    $"The source-aware journal trigger '{name}' is invalid.");
            }
        }

        // Runs last, after the text checks. A foreign-key violation anywhere in the database also
        // makes the applied state invalid.
        await EnsureForeignKeysAreValidAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false when either the journal or schema_migrations is missing, since there is
    /// nothing to upgrade. When already applied, it only re-validates and rewrites the fence
    /// triggers in their own transaction.
    /// </summary>
    internal static async Task<bool> ApplyCurrentSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Both tables are looked up outside any transaction. A database that lacks either table
        // has nothing to migrate, and the method returns false without changing it.
        bool journalExists = await TableExistsAsync(
            connection,
            transaction: null,
            "hybrid_edge_command_v2_journal",
            cancellationToken).ConfigureAwait(false);
        // The && short-circuits, so schema_migrations is queried only when the journal exists.
        // From here on the variable means that both tables are present.
        journalExists = journalExists &&
            await TableExistsAsync(
                connection,
                transaction: null,
                "schema_migrations",
                cancellationToken).ConfigureAwait(false);
        if (!journalExists)
        {
            return false;
        }

        long markerCount = await ReadMarkerCountAsync(
            connection,
            transaction: null,
            cancellationToken).ConfigureAwait(false);
        // Two or more marker rows are never repaired. The method throws before changing anything.
        if (markerCount > 1)
        {
            throw InvalidMigration(
                "The local-current journal migration marker is ambiguous.");
        }

        // Already-applied path. The shape is checked first so a drifted table is never touched.
        // The fence triggers are then rewritten in their own transaction, and everything is
        // validated again after that commit.
        if (markerCount == 1)
        {
            await ValidateJournalShapeAsync(
                connection,
                transaction: null,
                cancellationToken).ConfigureAwait(false);
            await RepairSourceAwareFenceGuardsAsync(
                connection,
                cancellationToken).ConfigureAwait(false);
            // Runs again after the repair transaction has committed, so the final check covers the
            // committed state.
            await ValidateAppliedAsync(
                connection,
                transaction: null,
                cancellationToken).ConfigureAwait(false);
            return true;
        }

        // foreign_keys cannot be changed inside a transaction, so it is switched off before BEGIN.
        // That stops DROP TABLE from cascading or failing on child rows that reference the
        // journal.
        bool foreignKeysWereEnabled = await ReadForeignKeysAsync(
            connection,
            cancellationToken).ConfigureAwait(false);
        // The finally block turns foreign_keys back on only when this call turned them off, and it
        // runs even if the upgrade throws. When they were already off, they stay off.
        try
        {
            if (foreignKeysWereEnabled)
            {
                await SetForeignKeysAsync(connection, enabled: false, cancellationToken)
                    .ConfigureAwait(false);
            }

            // An immediate transaction takes the write lock up front, so no other writer can slip
            // in between the evidence snapshot and the rebuild.
            await using SqliteTransaction transaction =
                connection.BeginTransaction(deferred: false);
            try
            {
                // Performs the whole rebuild and its verification. Any exception reaches the catch
                // below, which rolls back the drop, the recreate and the marker together.
                await ApplyAttestedUpgradeAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Uses CancellationToken.None so a cancelled caller still rolls back instead of
                // leaving the transaction open.
                await transaction.RollbackAsync(CancellationToken.None)
                    .ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            // Uses CancellationToken.None here too, so a cancelled caller cannot leave the
            // connection with foreign_keys OFF after a failure.
            if (foreignKeysWereEnabled)
            {
                await SetForeignKeysAsync(connection, enabled: true, CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }

        // Runs only after foreign_keys is back ON. The rebuild ran with enforcement off, so this
        // whole-database check is what catches child rows left pointing at missing journal keys.
        await EnsureForeignKeysAreValidAsync(
            connection,
            transaction: null,
            cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Callers must already have foreign_keys OFF and an open transaction. The steps run in this
    /// order: verify predecessor, capture digest, sequence and attached objects, snapshot, drop,
    /// create, copy back, restore sequence, recreate objects, add the new triggers, marker, fences,
    /// then verify.
    /// </summary>
    internal static async Task ApplyAttestedUpgradeAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);

        await EnsureForeignKeysAreDisabledAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);

        long markerCount = await ReadMarkerCountAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        // An existing marker means the rebuild has already run. Running it again would drop a
        // source-aware table, so the method throws instead.
        if (markerCount != 0)
        {
            throw InvalidMigration(
                "The source-aware journal migration marker already exists.");
        }

        // Proves the live table is exactly the predecessor V2 text, with the expected column
        // order, before anything is dropped.
        await ValidatePredecessorSchemaAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        await EnsureStagingTableIsAbsentAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);

        // The sequence and the attached indexes and triggers are captured before the drop, because
        // DROP TABLE deletes the table's sqlite_sequence row and all its indexes and triggers.
        EvidenceDigest journalDigestBefore =
            await ReadLegacyJournalEvidenceDigestAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
        // Example: a seq of 120 with rows up to 118, where 119 and 120 were deleted, is captured
        // as Exists=true, Sequence=120.
        SequenceState sequenceBefore = await ReadJournalSequenceStateAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        // Captured with the default allowLocalCurrentIdentity=false, so an identity trigger
        // already present on the predecessor aborts the rebuild here.
        IReadOnlyList<SchemaObject> attachedObjects =
            await ReadJournalAttachedObjectsAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);

        // The snapshot is taken after every evidence read and before the drop, so it holds the
        // same rows that the before-digest hashed.
        await CreateMigrationSnapshotAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        await ExecuteAsync(
            connection,
            transaction,
            $"DROP TABLE {QuoteIdentifier("hybrid_edge_command_v2_journal")};",
            cancellationToken).ConfigureAwait(false);
        // EnsureTerminated adds a single semicolon to the generated text. The CREATE text that
        // SQLite stores is what ValidateJournalShapeAsync later compares with
        // CurrentJournalTableSql.
        await ExecuteAsync(
            connection,
            transaction,
            EnsureTerminated(CurrentJournalTableSql),
            cancellationToken).ConfigureAwait(false);
        // Every copied row has source_kind left to its 'signed-v2' default. Legacy rows therefore
        // must satisfy the signed-v2 branches of the new CHECKs, or the insert fails.
        await CopyLegacyJournalEvidenceFromSnapshotAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        // Re-inserting rows with explicit local_sequence values moves the AUTOINCREMENT counter to
        // the copied maximum. Restoring it keeps any higher value from deleted rows, so old ids
        // are never reused.
        await RestoreJournalSequenceStateAsync(
            connection,
            transaction,
            sequenceBefore,
            cancellationToken).ConfigureAwait(false);
        // The old admission trigger is skipped here because the source-aware version is created
        // right after.
        await RecreateJournalAttachedObjectsAsync(
            connection,
            transaction,
            attachedObjects,
            cancellationToken).ConfigureAwait(false);
        // Both CREATE TRIGGER statements go into one command text. They are created after the
        // copy-back, so the new AFTER INSERT admission trigger does not fire on the copied rows.
        await ExecuteAsync(
            connection,
            transaction,
            SourceAwareAdmissionMarkerTriggerSql + Environment.NewLine +
                LocalCurrentIdentityImmutableTriggerSql,
            cancellationToken).ConfigureAwait(false);
        // Inserted inside the same transaction, so the marker commits or rolls back with the
        // rebuild. It must come before ValidateAppliedAsync below, which requires exactly one
        // marker.
        await InsertMigrationMarkerAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        // Rewrites the descriptor-fence triggers with allowLocalCurrentSource set to true.
        // ValidateSourceAwareFenceGuardsAsync later expects exactly the SQL that the same
        // descriptors produce.
        await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .ReplaceFenceGuardsAsync(
                connection,
                transaction,
                HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.
                    OperationalFenceDescriptors,
                cancellationToken,
                allowLocalCurrentSource: true)
            .ConfigureAwait(false);

        // Recomputed after the fence guards are rewritten, so any change those triggers made to
        // legacy columns is also caught.
        EvidenceDigest journalDigestAfter =
            await ReadLegacyJournalEvidenceDigestAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
        // The digest covers only LegacyJournalColumns in local_sequence order, so the new source_*
        // columns do not affect it. A different row count or any changed legacy value fails here.
        if (journalDigestBefore != journalDigestAfter)
        {
            throw InvalidMigration(
                "Journal evidence changed during the source-aware rebuild.");
        }

        SequenceState sequenceAfter = await ReadJournalSequenceStateAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        // Example: with 120 captured, the copy-back moves the counter to 118 and the restore
        // writes 120 again, so the two states match. A mismatch means the counter was moved after
        // the restore.
        if (sequenceBefore != sequenceAfter)
        {
            throw InvalidMigration(
                "The journal AUTOINCREMENT high-water changed during rebuild.");
        }

        // Full applied check inside the transaction. It covers the exact table text, both
        // triggers, foreign_key_check, which still reports violations with enforcement off, and
        // the fence triggers.
        await ValidateAppliedAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        // Compares every index and trigger on the new table with the captured predecessor set,
        // adjusted for the admission swap and the added identity trigger.
        await ValidatePreservedJournalAttachedObjectsAsync(
            connection,
            transaction,
            attachedObjects,
            cancellationToken).ConfigureAwait(false);
        // The temp snapshot is dropped only after every check has passed. On failure, rollback
        // discards it together with the rebuild.
        await ExecuteAsync(
            connection,
            transaction,
            $"DROP TABLE {QuoteIdentifier(JournalStagingTableName)};",
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs in its own immediate transaction. The replaced triggers are validated before commit, so
    /// a bad rewrite rolls back.
    /// </summary>
    private static async Task RepairSourceAwareFenceGuardsAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // BeginTransaction needs a connection with no transaction open. ApplyCurrentSchemaAsync
        // calls this with none open.
        await using var transaction =
            connection.BeginTransaction(deferred: false);
        try
        {
            await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .ReplaceFenceGuardsAsync(
                    connection,
                    transaction,
                    HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.
                        OperationalFenceDescriptors,
                    cancellationToken,
                    allowLocalCurrentSource: true)
                .ConfigureAwait(false);
            // Validated inside the same transaction. A rewrite that does not match the expected
            // descriptor SQL, or a local-current row that owns pins, rolls back the rewrite as
            // well.
            await ValidateSourceAwareFenceGuardsAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Performs two checks. The stored descriptor-fence triggers must be exactly the insert and
    /// update guards built from OperationalFenceDescriptors with local-current allowed. No
    /// local-current journal row may own a bundle pin or a protected pin.
    /// </summary>
    private static async Task ValidateSourceAwareFenceGuardsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // Whatever ReadStoredTriggersAsync returns is compared as a whole. An extra entry changes
        // the count and fails just as a missing or altered one does.
        Dictionary<string, string> stored =
            await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .ReadStoredTriggersAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
        Dictionary<string, string> expected =
            new(StringComparer.Ordinal)
            {
                ["trg_hybrid_edge_command_v2_fence_pins_insert"] =
                    HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                        .CreateFenceGuardSqlForDescriptors(
                            "INSERT",
                            HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration
                                .OperationalFenceDescriptors,
                            allowLocalCurrentSource: true),
                ["trg_hybrid_edge_command_v2_fence_pins_update"] =
                    HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                        .CreateFenceGuardSqlForDescriptors(
                            "UPDATE",
                            HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration
                                .OperationalFenceDescriptors,
                            allowLocalCurrentSource: true)
            };
        // Both sides go through the fence migration's NormalizeSql rather than this class's. A
        // missing key, or any text difference after normalization, throws.
        if (stored.Count != expected.Count ||
            expected.Any(pair =>
                !stored.TryGetValue(pair.Key, out string? actual) ||
                !string.Equals(
                    HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                        .NormalizeSql(actual),
                    HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                        .NormalizeSql(pair.Value),
                    StringComparison.Ordinal)))
        {
            throw InvalidMigration(
                "The source-aware journal descriptor-fence triggers are invalid.");
        }

        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // Local-current rows must have no bundle or protected pin rows, because those tables hold
        // Cloud descriptor provenance.
        command.CommandText = """
            SELECT COUNT(*)
            FROM hybrid_edge_command_v2_journal AS journal
            WHERE journal.source_kind = 'local-current'
              AND (
                  EXISTS (
                      SELECT 1
                      FROM hybrid_edge_command_v2_bundle_pins AS pin
                      WHERE pin.operation_id = journal.operation_id)
                  OR EXISTS (
                      SELECT 1
                      FROM hybrid_edge_command_v2_protected_pins AS pin
                      WHERE pin.operation_id = journal.operation_id));
            """;
        // COUNT(*) runs over journal rows. The value is therefore the number of local-current rows
        // with at least one pin, not the number of pins.
        long ownerCount = Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
            CultureInfo.InvariantCulture);
        if (ownerCount != 0)
        {
            throw InvalidMigration(
                "A local-current journal row has Cloud descriptor provenance.");
        }
    }

    /// <summary>
    /// Applies four gates before the rebuild. The live CREATE TABLE must equal the base V2 text,
    /// the columns must match LegacyJournalColumns by position, the identity trigger must be
    /// absent, and foreign_key_check must return no rows.
    /// </summary>
    internal static async Task ValidatePredecessorSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        string? currentCloudShape = await ReadSchemaSqlAsync(
            connection,
            transaction,
            "table",
            "hybrid_edge_command_v2_journal",
            cancellationToken).ConfigureAwait(false);
        // Compared with the base V2 schema's text, not with this class's source-aware text. A
        // table that was already rebuilt fails here even if its marker was lost.
        if (!SqlEquals(
            currentCloudShape,
            HybridEdgeCommandJournalV2Schema.CurrentJournalTableSql))
        {
            throw InvalidMigration(
                "The source-aware journal predecessor is not the exact current V2 table.");
        }

        IReadOnlyList<string> columns = await ReadTableColumnsAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        // Ordinal SequenceEqual checks both names and positions. For example, two columns swapped
        // in cid order fail even though the same set of names is present.
        if (!columns.SequenceEqual(
            LegacyJournalColumns,
            StringComparer.Ordinal))
        {
            throw InvalidMigration(
                "The source-aware journal predecessor columns are invalid.");
        }

        // A leftover identity trigger without a marker means the rebuild was partly applied
        // elsewhere, so this refuses to proceed.
        if (await ReadSchemaSqlAsync(
            connection,
            transaction,
            "trigger",
            LocalCurrentIdentityImmutableTriggerName,
            cancellationToken).ConfigureAwait(false) is not null)
        {
            throw InvalidMigration(
                "The local-current identity trigger exists without its migration marker.");
        }

        await EnsureForeignKeysAreValidAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
    }

    private static async Task<IReadOnlyList<string>> ReadTableColumnsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT name FROM pragma_table_info(" +
            QuoteLiteral("hybrid_edge_command_v2_journal") +
            ") ORDER BY cid;";
        List<string> columns = [];
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(
            cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            columns.Add(reader.GetString(0));
        }
        return columns;
    }

    /// <summary>
    /// Reads only indexes and triggers that have SQL text. Auto-created UNIQUE indexes have NULL
    /// sql and are rebuilt by CREATE TABLE itself. Objects come back in rowid order so recreation
    /// follows the original creation order.
    /// </summary>
    private static async Task<IReadOnlyList<SchemaObject>>
        ReadJournalAttachedObjectsAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            CancellationToken cancellationToken,
            bool allowLocalCurrentIdentity = false)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT type, name, tbl_name, sql
            FROM sqlite_schema
            WHERE tbl_name = $tableName
              AND type IN ('index', 'trigger')
              AND sql IS NOT NULL
            ORDER BY rowid;
            """;
        command.Parameters.AddWithValue(
            "$tableName",
            "hybrid_edge_command_v2_journal");

        List<SchemaObject> result = [];
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(
            cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            string name = reader.GetString(1);
            // allowLocalCurrentIdentity is false when the predecessor is captured, so finding the
            // identity trigger at that point throws. The post-rebuild read passes true because the
            // trigger is expected then.
            if (name == LocalCurrentIdentityImmutableTriggerName &&
                !allowLocalCurrentIdentity)
            {
                throw InvalidMigration(
                    "The local-current identity trigger exists before cutover.");
            }

            // Because of the sql IS NOT NULL filter, GetString(3) can read every row without a
            // DBNull check.
            result.Add(new SchemaObject(
                reader.GetString(0),
                name,
                reader.GetString(2),
                reader.GetString(3)));
        }

        // Exactly one admission marker trigger is required both before and after the rebuild.
        if (result.Count(item => item.Name == AdmissionMarkerTriggerName) != 1)
        {
            throw InvalidMigration(
                "The predecessor admission marker trigger is missing or duplicated.");
        }

        return result;
    }

    /// <summary>
    /// CREATE TABLE AS copies only column names and values, with no constraints, keys or
    /// AUTOINCREMENT. The rebuilt table's own constraints apply when
    /// CopyLegacyJournalEvidenceFromSnapshotAsync reads the rows back.
    /// </summary>
    private static async Task CreateMigrationSnapshotAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Must be a TEMP table so the snapshot lives outside the main schema.
        // EnsureStagingTableIsAbsentAsync ensures CREATE does not collide with an earlier copy.
        await ExecuteAsync(
            connection,
            transaction,
            $"CREATE TEMP TABLE {QuoteIdentifier(JournalStagingTableName)} AS " +
                $"SELECT {JoinQuotedColumns(LegacyJournalColumns)} " +
                $"FROM {QuoteIdentifier("hybrid_edge_command_v2_journal")} " +
                "ORDER BY local_sequence;",
            cancellationToken).ConfigureAwait(false);
    }

    private static async Task CopyLegacyJournalEvidenceFromSnapshotAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        string columns = JoinQuotedColumns(LegacyJournalColumns);
        // Lists LegacyJournalColumns by name on both sides, so values land in the right columns
        // even though the new table places source_kind in the middle. The source_* evidence
        // columns, which are not named, are left NULL.
        await ExecuteAsync(
            connection,
            transaction,
            $"""
                INSERT INTO {QuoteIdentifier("hybrid_edge_command_v2_journal")} (
                    {columns})
                SELECT {columns}
                FROM {QuoteIdentifier(JournalStagingTableName)}
                ORDER BY local_sequence;
                """,
            cancellationToken).ConfigureAwait(false);
    }

    private static async Task RecreateJournalAttachedObjectsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<SchemaObject> attachedObjects,
        CancellationToken cancellationToken)
    {
        // Replays the captured CREATE statements in rowid order against the new table. If a
        // statement no longer compiles against the new table, it throws and the caller rolls back.
        foreach (SchemaObject item in attachedObjects)
        {
            if (item.Name == AdmissionMarkerTriggerName)
            {
                continue;
            }

            await ExecuteAsync(
                connection,
                transaction,
                EnsureTerminated(item.Sql),
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Matches objects by name, then compares type, owning table and normalized SQL. Creation order
    /// is not compared.
    /// </summary>
    private static async Task
        ValidatePreservedJournalAttachedObjectsAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            IReadOnlyList<SchemaObject> predecessorObjects,
            CancellationToken cancellationToken)
    {
        IReadOnlyList<SchemaObject> actualObjects =
            await ReadJournalAttachedObjectsAsync(
                connection,
                transaction,
                cancellationToken,
                allowLocalCurrentIdentity: true).ConfigureAwait(false);
        // The expected set is the predecessor objects with the old admission trigger swapped for
        // the source-aware one, plus the new identity trigger.
        Dictionary<string, SchemaObject> expectedObjects = predecessorObjects
            .Where(item => item.Name != AdmissionMarkerTriggerName)
            .Append(new SchemaObject(
                "trigger",
                AdmissionMarkerTriggerName,
                "hybrid_edge_command_v2_journal",
                SourceAwareAdmissionMarkerTriggerSql))
            .Append(new SchemaObject(
                "trigger",
                LocalCurrentIdentityImmutableTriggerName,
                "hybrid_edge_command_v2_journal",
                LocalCurrentIdentityImmutableTriggerSql))
            .ToDictionary(item => item.Name, StringComparer.Ordinal);
        Dictionary<string, SchemaObject> preservedObjects = actualObjects
            .ToDictionary(item => item.Name, StringComparer.Ordinal);
        // Equal counts, together with every actual name being expected, mean the two name sets are
        // identical. The loop below then only needs to compare contents.
        if (preservedObjects.Count != expectedObjects.Count ||
            preservedObjects.Keys.Any(name => !expectedObjects.ContainsKey(name)))
        {
            throw InvalidMigration(
                "The source-aware rebuild lost or gained an attached journal object.");
        }

        foreach ((string name, SchemaObject expected) in expectedObjects)
        {
            SchemaObject actual = preservedObjects[name];
            if (actual.Type != expected.Type ||
                actual.TableName != expected.TableName ||
                !SqlEquals(actual.Sql, expected.Sql))
            {
                throw InvalidMigration(
                    $"Attached journal object '{name}' changed during rebuild.");
            }
        }
    }

    /// <summary>
    /// Length-prefixing each value with a type tag keeps the encoding unambiguous. NULL, an empty
    /// string and an empty blob all hash differently, and adjacent values cannot run together.
    /// </summary>
    private static async Task<EvidenceDigest> ReadLegacyJournalEvidenceDigestAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            $"SELECT {JoinQuotedColumns(LegacyJournalColumns)} " +
            $"FROM {QuoteIdentifier("hybrid_edge_command_v2_journal")} " +
            "ORDER BY local_sequence;";

        await using SqliteDataReader reader = await command.ExecuteReaderAsync(
            cancellationToken).ConfigureAwait(false);
        using IncrementalHash digest = IncrementalHash.CreateHash(
            HashAlgorithmName.SHA256);
        // The row count is kept beside the hash in EvidenceDigest, so both must match for two
        // digests to compare equal.
        long count = 0;
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            count++;
            for (int column = 0; column < reader.FieldCount; column++)
            {
                if (reader.IsDBNull(column))
                {
                    // The single tag byte 0 stands for NULL. No length follows, because a NULL has
                    // no bytes.
                    digest.AppendData([0]);
                    continue;
                }

                // This branch must come before the string conversion, because blobs would
                // otherwise be stringified instead of hashed as raw bytes.
                if (reader.GetValue(column) is byte[] blob)
                {
                    digest.AppendData([1]);
                    AppendLength(digest, blob.Length);
                    digest.AppendData(blob);
                    continue;
                }

                // Integers, reals and text all take this path, and their invariant-culture string
                // is hashed as UTF-8. Example: the integer 42 becomes tag 2, then the length 2 as
                // four bytes, then the two bytes of "42".
                string scalar = Convert.ToString(
                    reader.GetValue(column),
                    CultureInfo.InvariantCulture) ?? string.Empty;
                byte[] bytes = Encoding.UTF8.GetBytes(scalar);
                digest.AppendData([2]);
                AppendLength(digest, bytes.Length);
                digest.AppendData(bytes);
            }
        }

        // The hex string is lowercased. EvidenceDigest equality compares Count and this string
        // ordinally.
        return new EvidenceDigest(
            count,
            Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant());
    }

    private static void AppendLength(IncrementalHash digest, int length)
    {
        // The length uses machine byte order. That is enough here, because both digests are
        // computed in the same process.
        digest.AppendData(BitConverter.GetBytes(length));
    }

    private static async Task<SequenceState> ReadJournalSequenceStateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // sqlite_sequence holds the AUTOINCREMENT high-water for each such table by name.
        // ExecuteScalar returns null when the table has no row there.
        command.CommandText = "SELECT seq FROM sqlite_sequence WHERE name = $name;";
        command.Parameters.AddWithValue(
            "$name",
            "hybrid_edge_command_v2_journal");
        object? value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        // A missing counter is only allowed when the journal is empty. Restoring then deletes any
        // stale row instead of inventing one.
        if (value is null || value is DBNull)
        {
            if (await ReadJournalMaximumSequenceAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false) != 0)
            {
                throw InvalidMigration(
                    "A populated journal has no AUTOINCREMENT high-water.");
            }

            return new SequenceState(Exists: false, Sequence: 0);
        }

        long sequence = Convert.ToInt64(value, CultureInfo.InvariantCulture);
        long maximum = await ReadJournalMaximumSequenceAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        // A high-water below the largest stored id would let AUTOINCREMENT hand out an id that is
        // already used, so this throws.
        if (sequence < maximum)
        {
            throw InvalidMigration(
                "The journal high-water is below persisted evidence.");
        }

        return new SequenceState(Exists: true, Sequence: sequence);
    }

    /// <summary>
    /// COALESCE turns the NULL from MAX over an empty table into 0, so an empty journal reports 0.
    /// </summary>
    private static async Task<long> ReadJournalMaximumSequenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT COALESCE(MAX(local_sequence), 0) " +
            "FROM hybrid_edge_command_v2_journal;";
        object? value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Puts the captured counter back after the copy-back. Example: with Exists=true and
    /// Sequence=120 captured while the copy-back left 118, the DELETE removes the 118 row and the
    /// INSERT writes 120. With Exists=false, no row is left, which matches the empty pre-drop
    /// state.
    /// </summary>
    private static async Task RestoreJournalSequenceStateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SequenceState state,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // The row is deleted and re-inserted because sqlite_sequence has no unique constraint on
        // name, so an upsert cannot target it.
        command.CommandText = state.Exists
            ? "DELETE FROM sqlite_sequence WHERE name = $name; " +
                "INSERT INTO sqlite_sequence (name, seq) VALUES ($name, $seq);"
            : "DELETE FROM sqlite_sequence WHERE name = $name;";
        command.Parameters.AddWithValue(
            "$name",
            "hybrid_edge_command_v2_journal");
        // $seq is bound only when the INSERT is part of the text, because the delete-only text has
        // no $seq placeholder.
        if (state.Exists)
        {
            command.Parameters.AddWithValue("$seq", state.Sequence);
        }

        // Both statements run in this one command, inside the caller's transaction.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task EnsureStagingTableIsAbsentAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // sqlite_temp_schema covers only this connection's temp database, which is where
        // CreateMigrationSnapshotAsync creates the snapshot.
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT COUNT(*) FROM sqlite_temp_schema WHERE name = $name;";
        command.Parameters.AddWithValue("$name", JournalStagingTableName);
        long count = Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
            CultureInfo.InvariantCulture);
        if (count != 0)
        {
            throw InvalidMigration("A migration staging table already exists.");
        }
    }

    private static async Task<bool> TableExistsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string tableName,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // Object names are unique in sqlite_schema, so the count is 0 or 1. The type = 'table'
        // filter stops an index or view with the same name from counting.
        command.CommandText =
            "SELECT COUNT(*) FROM sqlite_schema WHERE type = 'table' AND name = $name;";
        command.Parameters.AddWithValue("$name", tableName);
        object? result = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToInt64(result, CultureInfo.InvariantCulture) == 1;
    }

    private static async Task<bool> ReadForeignKeysAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Runs without a transaction. ApplyCurrentSchemaAsync calls it before BEGIN, and
        // SetForeignKeysAsync calls it to read back the result.
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_keys;";
        object? value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
    }

    private static async Task SetForeignKeysAsync(
        SqliteConnection connection,
        bool enabled,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_keys = " +
            (enabled ? "ON" : "OFF") + ";";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        if (await ReadForeignKeysAsync(connection, cancellationToken).ConfigureAwait(false)
            != enabled)
        {
            throw InvalidMigration(
                "SQLite foreign_keys could not be set to " +
                (enabled ? "ON" : "OFF") + ".");
        }
    }

    private static async Task EnsureForeignKeysAreDisabledAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Unlike ReadForeignKeysAsync, this reads the setting on the caller's transaction, which
        // proves the setting was turned off before BEGIN.
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA foreign_keys;";
        object? value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        if (Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0)
        {
            throw InvalidMigration(
                "The journal rebuild requires foreign_keys=OFF before the transaction.");
        }
    }

    private static async Task ExecuteAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        // The text may hold several statements, as the combined two-trigger text does, and
        // Microsoft.Data.Sqlite executes each of them in turn.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static string JoinQuotedColumns(IEnumerable<string> columns)
    {
        // Example: a and b become "a", "b", with each name double-quoted by QuoteIdentifier.
        return string.Join(", ", columns.Select(QuoteIdentifier));
    }

    private static string EnsureTerminated(string sql)
    {
        // Turns "x;;" or "x" into "x;" so each statement ends in exactly one semicolon.
        return sql.Trim().TrimEnd(';') + ";";
    }

    private static string QuoteIdentifier(string value)
    {
        // Doubles any embedded double quote. Example: a"b becomes "a""b".
        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    private static string QuoteLiteral(string value)
    {
        // Doubles any embedded single quote. Example: o'k becomes 'o''k'.
        return "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
    }

    /// <summary>
    /// Derives the source-aware CREATE TABLE text from the base V2 text through a fixed series of
    /// exact edits. It inserts source_kind, relaxes the signed-only columns to NULL, adds the
    /// source_* evidence columns, swaps the terminal-evidence CHECK, and then splices in two
    /// row-shape CHECKs before the predecessor foreign key. Each edit must match exactly once, or
    /// an InvalidOperationException stops type initialization.
    /// </summary>
    private static string BuildCurrentJournalTableSql()
    {
        // The added columns carry their own CHECKs. Both source blobs must be real blobs of 1 to
        // 65536 bytes. The attempt id must be 36 lowercase characters that are hex apart from
        // hyphens. The claim token must be 64 lowercase hex characters. The expiry must be 28
        // characters, 19 for date and seconds plus a dot, seven digits and Z, and its first 19
        // characters must parse with datetime().
        string sql = HybridEdgeCommandJournalV2Schema.CurrentJournalTableSql;
        // source_kind is placed directly after idempotency_key, so column positions in the new
        // table differ from LegacyJournalColumns. The copy-back names its columns and is not
        // affected.
        sql = ReplaceExactly(
            sql,
            """
                idempotency_key TEXT NOT NULL UNIQUE
                    CHECK (length(idempotency_key) BETWEEN 1 AND 256),
                """,
            """
                idempotency_key TEXT NOT NULL UNIQUE
                    CHECK (length(idempotency_key) BETWEEN 1 AND 256),
                source_kind TEXT NOT NULL DEFAULT 'signed-v2'
                    CHECK (source_kind IN ('signed-v2', 'local-current')),
                """,
            "idempotency source-kind insertion");

        // Signed-only provenance columns become nullable, so local-current rows can leave them
        // empty. The source-shape CHECK still requires them on signed-v2 rows.
        foreach (string column in new[]
        {
            "permission_lease_id",
            "capability_token_sha256",
            "cloud_bridge_device_id",
            "bridge_token_id",
            "parent_principal_lease_id",
            "request_fingerprint_sha256",
            "command_protection_key_id",
            "protected_command_sha256"
        })
        {
            // Each column must appear exactly once followed by TEXT NOT NULL. A base schema that
            // already declares one of them nullable makes ReplaceExactly throw.
            sql = ReplaceExactly(
                sql,
                $"{column} TEXT NOT NULL",
                $"{column} TEXT NULL",
                $"{column} nullability");
        }

        sql = ReplaceExactly(
            sql,
            "protected_command_blob BLOB NOT NULL",
            "protected_command_blob BLOB NULL",
            "protected command blob nullability");
        // fencing_epoch must still be positive when present. NULL is allowed so that local-current
        // rows, which the source-shape CHECK requires to leave it NULL, can be stored.
        sql = ReplaceExactly(
            sql,
            "fencing_epoch INTEGER NOT NULL CHECK (fencing_epoch > 0)",
            "fencing_epoch INTEGER NULL CHECK (fencing_epoch IS NULL OR fencing_epoch > 0)",
            "fencing epoch nullability");

        // Depends on protected_command_blob having already been made NULL-able by the earlier
        // replacement, since it matches that rewritten text. Reordering these edits makes the
        // match fail and throws.
        sql = ReplaceExactly(
            sql,
            """
                protected_command_blob BLOB NULL
                    CHECK (
                        length(protected_command_blob)
                            BETWEEN 1 AND 1052672),
                command_sha256 TEXT NOT NULL
                """,
            """
                protected_command_blob BLOB NULL
                    CHECK (
                        protected_command_blob IS NULL OR
                        length(protected_command_blob) BETWEEN 1 AND 1052672),
                source_command_blob BLOB NULL
                    CHECK (
                        source_command_blob IS NULL OR
                        (typeof(source_command_blob) = 'blob' AND
                         length(source_command_blob) BETWEEN 1 AND 65536)),
                source_ack_response_blob BLOB NULL
                    CHECK (
                        source_ack_response_blob IS NULL OR
                        (typeof(source_ack_response_blob) = 'blob' AND
                         length(source_ack_response_blob) BETWEEN 1 AND 65536)),
                source_dispatch_attempt_id TEXT NULL
                    CHECK (
                        source_dispatch_attempt_id IS NULL OR
                        (length(source_dispatch_attempt_id) = 36 AND
                         source_dispatch_attempt_id = lower(source_dispatch_attempt_id) AND
                         replace(source_dispatch_attempt_id, '-', '')
                             NOT GLOB '*[^0-9a-f]*' AND
                         source_dispatch_attempt_id <>
                             '00000000-0000-0000-0000-000000000000')),
                source_dispatch_claim_token_sha256 TEXT NULL
                    CHECK (
                        source_dispatch_claim_token_sha256 IS NULL OR
                        (length(source_dispatch_claim_token_sha256) = 64 AND
                         source_dispatch_claim_token_sha256 =
                             lower(source_dispatch_claim_token_sha256) AND
                         source_dispatch_claim_token_sha256
                             NOT GLOB '*[^0-9a-f]*')),
                source_dispatcher_id TEXT NULL
                    CHECK (
                        source_dispatcher_id IS NULL OR
                        length(source_dispatcher_id) BETWEEN 1 AND 256),
                source_dispatch_expires_at_utc TEXT NULL
                    CHECK (
                        source_dispatch_expires_at_utc IS NULL OR
                        (length(source_dispatch_expires_at_utc) = 28 AND
                         source_dispatch_expires_at_utc GLOB
                             '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                         datetime(substr(source_dispatch_expires_at_utc, 1, 19) || 'Z')
                             IS NOT NULL)),
                command_sha256 TEXT NOT NULL
                """,
            "source-local evidence columns");

        // Local-current acked rows keep response_sha256 but carry no signature, receipt or
        // watermark, and they require source_ack_response_blob. Signed-v2 rows keep the original
        // rule unchanged.
        sql = ReplaceExactly(
            sql,
            ExistingTerminalEvidenceConstraint,
            SourceAwareTerminalEvidenceConstraint,
            "source-aware terminal evidence constraint");

        // The first CHECK ties each source kind to its own evidence set. Local-current rows must
        // have a NULL operation_admission_state, which matches the admission trigger firing only
        // for signed-v2. The second CHECK allows dispatch claim columns only as a complete set,
        // and only on a local-current row in 'dispatching'.
        string sourceShapeConstraint = """
            CHECK (
                (source_kind = 'signed-v2' AND
                    permission_lease_id IS NOT NULL AND
                    fencing_epoch IS NOT NULL AND
                    capability_token_sha256 IS NOT NULL AND
                    cloud_bridge_device_id IS NOT NULL AND
                    bridge_token_id IS NOT NULL AND
                    parent_principal_lease_id IS NOT NULL AND
                    request_fingerprint_sha256 IS NOT NULL AND
                    command_protection_key_id IS NOT NULL AND
                    protected_command_sha256 IS NOT NULL AND
                    protected_command_blob IS NOT NULL AND
                    source_command_blob IS NULL AND
                    source_ack_response_blob IS NULL AND
                    source_dispatch_attempt_id IS NULL AND
                    source_dispatch_claim_token_sha256 IS NULL AND
                    source_dispatcher_id IS NULL AND
                    source_dispatch_expires_at_utc IS NULL)
                OR
                (source_kind = 'local-current' AND
                    permission_lease_id IS NULL AND
                    fencing_epoch IS NULL AND
                    capability_token_sha256 IS NULL AND
                    cloud_bridge_device_id IS NULL AND
                    bridge_token_id IS NULL AND
                    parent_principal_lease_id IS NULL AND
                    request_fingerprint_sha256 IS NULL AND
                    command_protection_key_id IS NULL AND
                    protected_command_sha256 IS NULL AND
                    protected_command_blob IS NULL AND
                    source_command_blob IS NOT NULL AND
                    operation_admission_state IS NULL)
            ),
            CHECK (
                (source_dispatch_attempt_id IS NULL AND
                    source_dispatch_claim_token_sha256 IS NULL AND
                    source_dispatcher_id IS NULL AND
                    source_dispatch_expires_at_utc IS NULL)
                OR
                (source_kind = 'local-current' AND
                    transport_state = 'dispatching' AND
                    source_dispatch_attempt_id IS NOT NULL AND
                    source_dispatch_claim_token_sha256 IS NOT NULL AND
                    source_dispatcher_id IS NOT NULL AND
                    source_dispatch_expires_at_utc IS NOT NULL)
            )
            """;
        // The anchor includes its four leading spaces, so it matches the foreign-key line at the
        // base text's table-constraint indentation. The two CHECKs are inserted at that offset,
        // ahead of the FOREIGN KEY clause.
        const string foreignKeyAnchor = "    FOREIGN KEY (predecessor_operation_id)";
        int foreignKeyIndex = sql.IndexOf(
            foreignKeyAnchor,
            StringComparison.Ordinal);
        // The anchor must occur exactly once. Zero matches or a second match throws at type
        // initialization, so a drifted base schema fails loudly instead of producing a half-edited
        // table definition.
        if (foreignKeyIndex < 0 ||
            sql.IndexOf(foreignKeyAnchor, foreignKeyIndex + foreignKeyAnchor.Length,
                StringComparison.Ordinal) >= 0)
        {
            throw new InvalidOperationException(
                "The source-aware journal foreign-key anchor is invalid.");
        }

        // Splices both row-shape CHECKs in just before the single predecessor foreign key,
        // re-indenting every line by four spaces. Table constraints must follow all column
        // definitions, and the result must match the stored schema text once whitespace is
        // ignored.
        return sql.Insert(
            foreignKeyIndex,
            "    " + sourceShapeConstraint.Replace(
                "\n",
                "\n    ",
                StringComparison.Ordinal) + "," + Environment.NewLine);
    }

    /// <summary>
    /// The boundary text only labels the InvalidOperationException message. Both snippets are
    /// indented together in the fallback, so the replacement keeps the layout of whichever form
    /// matched.
    /// </summary>
    private static string ReplaceExactly(
        string source,
        string expected,
        string replacement,
        string boundary)
    {
        string effectiveExpected = expected;
        string effectiveReplacement = replacement;
        int index = source.IndexOf(effectiveExpected, StringComparison.Ordinal);
        // Falls back to an indented form of both snippets when the raw form is absent, because the
        // base SQL may nest these lines one level deeper than the raw literals here. Example:
        // "a\nb" becomes "    a\n    b".
        if (index < 0)
        {
            effectiveExpected = IndentSqlSnippet(expected);
            effectiveReplacement = IndentSqlSnippet(replacement);
            index = source.IndexOf(effectiveExpected, StringComparison.Ordinal);
        }

        // Requires exactly one occurrence. A missing or repeated snippet throws, so each edit to
        // the base table SQL hits one known spot or none at all.
        if (index < 0 ||
            source.IndexOf(
                effectiveExpected,
                index + effectiveExpected.Length,
                StringComparison.Ordinal) >= 0)
        {
            throw new InvalidOperationException(
                $"The source-aware journal {boundary} is not exact.");
        }

        // Remove and then Insert at the same index splices the replacement over exactly the
        // matched span, leaving the text on either side unchanged.
        return source.Remove(index, effectiveExpected.Length)
            .Insert(index, effectiveReplacement);
    }

    private static string IndentSqlSnippet(string value)
    {
        return "    " + value.Replace(
            "\n",
            "\n    ",
            StringComparison.Ordinal);
    }

    private static async Task<long> ReadMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // Callers treat a count of 0 as not applied, 1 as applied and anything higher as
        // ambiguous. The schema_migrations table must exist, which ApplyCurrentSchemaAsync checks
        // before it calls this.
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        command.Parameters.AddWithValue("$id", MigrationId);
        return Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
            CultureInfo.InvariantCulture);
    }

    private static async Task InsertMigrationMarkerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // applied_at_utc comes from SQLite's own clock in strftime %f form, which gives seconds to
        // three decimal places. The row is written in the caller's transaction.
        command.CommandText = """
            INSERT INTO schema_migrations (id, applied_at_utc)
            VALUES ($id, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
            """;
        command.Parameters.AddWithValue("$id", MigrationId);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<string?> ReadSchemaSqlAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string type,
        string name,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT sql
            FROM sqlite_schema
            WHERE type = $type
              AND name = $name;
            """;
        command.Parameters.AddWithValue("$type", type);
        command.Parameters.AddWithValue("$name", name);
        // Returns null when no object of that type and name exists, because ExecuteScalar yields
        // null. It also returns null when the sql column is NULL, because DBNull is not a string.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)
            as string;
    }

    private static async Task EnsureForeignKeysAreValidAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA foreign_key_check;";
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(
            cancellationToken).ConfigureAwait(false);
        // Any returned row is a violation, so the first row alone triggers the error.
        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            throw InvalidMigration(
                "The source-aware journal has a foreign-key violation.");
        }
    }

    private static bool SqlEquals(string? left, string? right)
    {
        // Null on either side normalizes to empty text. Every caller passes a non-empty expected
        // text, so a missing object fails the comparison.
        return string.Equals(
            NormalizeSql(left),
            NormalizeSql(right),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// All whitespace is removed before comparing, so only formatting differences are tolerated.
    /// Any change to tokens or their order still counts as a mismatch.
    /// </summary>
    private static string NormalizeSql(string? value)
    {
        // Example: "CREATE TABLE t (a INT);" and "CREATE  TABLE t(" followed by a newline and " a
        // INT)" both normalize to "CREATETABLEt(aINT)".
        return new string((value ?? string.Empty)
            .Where(character => !char.IsWhiteSpace(character))
            .ToArray()).TrimEnd(';');
    }

    /// <summary>
    /// An index or trigger captured from sqlite_schema, with its type, name, owning table and
    /// CREATE text. Record equality is not used, because
    /// ValidatePreservedJournalAttachedObjectsAsync compares fields with SqlEquals.
    /// </summary>
    private sealed record SchemaObject(
        string Type,
        string Name,
        string TableName,
        string Sql);

    /// <summary>
    /// Holds the row count and the lowercase SHA-256 hex of the legacy columns. The before and
    /// after values are compared with record equality.
    /// </summary>
    private readonly record struct EvidenceDigest(long Count, string Sha256);

    /// <summary>
    /// Exists=false means the journal had no sqlite_sequence row, and Sequence is then 0.
    /// </summary>
    private readonly record struct SequenceState(bool Exists, long Sequence);

    /// <summary>
    /// Every validation failure in the migration surfaces as InvalidDataException. Only the text
    /// edits behind the static fields throw InvalidOperationException.
    /// </summary>
    private static InvalidDataException InvalidMigration(string message)
    {
        return new InvalidDataException(message);
    }
}
