/*
 * Creates two write-once tables for hybrid edge aggregate overlay authority proofs and
 * canonicalization evidence. It also adds triggers that block updates, gate deletes, check inserts
 * against the command journal and proof rows, and stop an overlay from becoming 'canonicalized'
 * without matching evidence. ApplyAsync reads this migration's schema_migrations marker: if it is
 * present it only verifies. If it is absent it requires two earlier markers, runs the schema
 * script and marker insert in one transaction, verifies, and commits. Verification compares stored
 * sqlite_master text with the expected SQL after whitespace normalization, and checks that no
 * inventory item holds more than 128 active overlays.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds no state of its own: every member is a constant or static, and all data lives in the
/// connection passed to ApplyAsync.
/// </summary>
internal static class HybridEdgeAggregateOverlayCanonicalizationMigrationV2
{
    /// <summary>
    /// Looked up in and written to schema_migrations.id; a count of exactly one means the schema
    /// should already exist and is only verified.
    /// </summary>
    internal const string MigrationId =
        "20260812_0080_hybrid_edge_overlay_canonicalization_v2";
    internal const string AuthorityProofTable =
        "hybrid_edge_aggregate_overlay_authority_proofs";
    internal const string CanonicalizationTable =
        "hybrid_edge_aggregate_overlay_canonicalizations";

    /// <summary>
    /// These names must match the names written inside the trigger SQL texts, because ValidateAsync
    /// looks up sqlite_master by these names and compares the returned text with the SQL constants.
    /// </summary>
    private const string ProofImmutableTrigger =
        "trg_hybrid_edge_overlay_authority_proof_update_immutable";
    private const string ProofDeleteTrigger =
        "trg_hybrid_edge_overlay_authority_proof_delete_guard";
    private const string CanonicalizationImmutableTrigger =
        "trg_hybrid_edge_overlay_canonicalization_update_immutable";
    private const string CanonicalizationDeleteTrigger =
        "trg_hybrid_edge_overlay_canonicalization_delete_guard";
    private const string CanonicalizationInsertTrigger =
        "trg_hybrid_edge_overlay_canonicalization_validate_insert";
    private const string OverlayCanonicalizeTrigger =
        "trg_hybrid_edge_aggregate_overlay_canonicalize_guard";
    private const string OverlayInsertGuardTrigger =
        "trg_hybrid_edge_inventory_overlay_replay_window_guard";

    /// <summary>
    /// generation_id must equal authority_response_sha256, and both must be 64 lowercase hex
    /// characters, so one response hash yields at most one proof row. authority_etag must be that
    /// id wrapped in double quotes, 66 characters in all. Timestamps are only length-checked (20 to
    /// 64), not parsed, and the blob must be 1 to 16846848 bytes. STRICT makes SQLite reject values
    /// whose type doesn't match the declared column type.
    /// </summary>
    private const string AuthorityProofTableSql = """
CREATE TABLE hybrid_edge_aggregate_overlay_authority_proofs (
    generation_id TEXT PRIMARY KEY,
    business_id INTEGER NOT NULL,
    node_id TEXT NOT NULL,
    bundle_type TEXT NOT NULL,
    authority_payload_sha256 TEXT NOT NULL,
    authority_response_sha256 TEXT NOT NULL UNIQUE,
    authority_signing_key_id TEXT NOT NULL,
    authority_verified_at_utc TEXT NOT NULL,
    authority_branch_id INTEGER,
    authority_device_id TEXT NOT NULL,
    authority_user_id TEXT NOT NULL,
    authority_user_scope_sha256 TEXT NOT NULL,
    authority_role_version INTEGER NOT NULL,
    authority_contract_version INTEGER NOT NULL,
    authority_snapshot_version TEXT NOT NULL,
    authority_issued_at_utc TEXT NOT NULL,
    authority_fresh_until_utc TEXT NOT NULL,
    authority_stale_until_utc TEXT NOT NULL,
    authority_etag TEXT NOT NULL,
    proof_protection_key_id TEXT NOT NULL,
    protected_authority_proof_sha256 TEXT NOT NULL,
    protected_authority_proof_blob BLOB NOT NULL,
    CHECK (length(generation_id) = 64 AND
        generation_id = lower(generation_id) AND
        generation_id NOT GLOB '*[^0-9a-f]*'),
    CHECK (business_id > 0),
    CHECK (length(node_id) BETWEEN 1 AND 128),
    CHECK (length(bundle_type) BETWEEN 1 AND 128),
    CHECK (length(authority_payload_sha256) = 64 AND
        authority_payload_sha256 = lower(authority_payload_sha256) AND
        authority_payload_sha256 NOT GLOB '*[^0-9a-f]*'),
    CHECK (length(authority_response_sha256) = 64 AND
        authority_response_sha256 = lower(authority_response_sha256) AND
        authority_response_sha256 NOT GLOB '*[^0-9a-f]*'),
    CHECK (generation_id = authority_response_sha256),
    CHECK (length(authority_signing_key_id) BETWEEN 1 AND 128),
    CHECK (authority_branch_id IS NULL OR authority_branch_id > 0),
    CHECK (length(authority_device_id) BETWEEN 1 AND 128),
    CHECK (length(authority_user_id) BETWEEN 1 AND 128),
    CHECK (length(authority_user_scope_sha256) = 64 AND
        authority_user_scope_sha256 =
            lower(authority_user_scope_sha256) AND
        authority_user_scope_sha256 NOT GLOB '*[^0-9a-f]*'),
    CHECK (authority_role_version > 0),
    CHECK (authority_contract_version > 0),
    CHECK (length(authority_snapshot_version) BETWEEN 1 AND 128),
    CHECK (length(authority_issued_at_utc) BETWEEN 20 AND 64),
    CHECK (length(authority_fresh_until_utc) BETWEEN 20 AND 64),
    CHECK (length(authority_stale_until_utc) BETWEEN 20 AND 64),
    CHECK (authority_etag = '"' || generation_id || '"'),
    CHECK (length(proof_protection_key_id) BETWEEN 1 AND 128),
    CHECK (length(protected_authority_proof_sha256) = 64 AND
        protected_authority_proof_sha256 =
            lower(protected_authority_proof_sha256) AND
        protected_authority_proof_sha256
            NOT GLOB '*[^0-9a-f]*'),
    CHECK (length(protected_authority_proof_blob)
        BETWEEN 1 AND 16846848)
) STRICT;
""";

    /// <summary>
    /// One row per journal operation_id, linked by RESTRICT foreign keys to the journal and to a
    /// proof row. SQLite enforces these only when foreign key enforcement is enabled on the
    /// connection. bundle_size is limited to 1 through 32.
    /// </summary>
    private const string CanonicalizationTableSql = """
CREATE TABLE hybrid_edge_aggregate_overlay_canonicalizations (
    operation_id TEXT PRIMARY KEY,
    business_id INTEGER NOT NULL,
    node_id TEXT NOT NULL,
    command_type TEXT NOT NULL,
    command_sha256 TEXT NOT NULL,
    bundle_size INTEGER NOT NULL,
    claim_vector_sha256 TEXT NOT NULL,
    authority_generation_id TEXT NOT NULL,
    authority_payload_sha256 TEXT NOT NULL,
    authority_response_sha256 TEXT NOT NULL,
    authority_signing_key_id TEXT NOT NULL,
    authority_verified_at_utc TEXT NOT NULL,
    canonicalized_at_utc TEXT NOT NULL,
    FOREIGN KEY (operation_id)
        REFERENCES hybrid_edge_command_v2_journal(operation_id)
        ON DELETE RESTRICT,
    FOREIGN KEY (authority_generation_id)
        REFERENCES hybrid_edge_aggregate_overlay_authority_proofs(
            generation_id)
        ON DELETE RESTRICT,
    CHECK (business_id > 0),
    CHECK (length(node_id) BETWEEN 1 AND 128),
    CHECK (length(command_type) BETWEEN 1 AND 128),
    CHECK (length(command_sha256) = 64 AND
        command_sha256 = lower(command_sha256) AND
        command_sha256 NOT GLOB '*[^0-9a-f]*'),
    CHECK (bundle_size BETWEEN 1 AND 32),
    CHECK (length(claim_vector_sha256) = 64 AND
        claim_vector_sha256 = lower(claim_vector_sha256) AND
        claim_vector_sha256 NOT GLOB '*[^0-9a-f]*'),
    CHECK (length(authority_generation_id) = 64 AND
        authority_generation_id = lower(authority_generation_id) AND
        authority_generation_id NOT GLOB '*[^0-9a-f]*'),
    CHECK (length(authority_payload_sha256) = 64 AND
        authority_payload_sha256 = lower(authority_payload_sha256) AND
        authority_payload_sha256 NOT GLOB '*[^0-9a-f]*'),
    CHECK (length(authority_response_sha256) = 64 AND
        authority_response_sha256 = lower(authority_response_sha256) AND
        authority_response_sha256 NOT GLOB '*[^0-9a-f]*'),
    CHECK (length(authority_signing_key_id) BETWEEN 1 AND 128)
) STRICT;
""";

    /// <summary>
    /// Aborts every UPDATE, even one that changes no column, so proof rows are write-once.
    /// </summary>
    private const string ProofImmutableTriggerSql = """
CREATE TRIGGER trg_hybrid_edge_overlay_authority_proof_update_immutable
BEFORE UPDATE
ON hybrid_edge_aggregate_overlay_authority_proofs
BEGIN
    SELECT RAISE(ABORT,
        'hybrid_edge_overlay_authority_proof_immutable');
END;
""";

    /// <summary>
    /// The EXISTS(...) = 0 form makes WHEN true exactly when local_node_metadata lacks the reset
    /// flag row with value '1'. Deletes therefore abort except during a tenant reset, and the error
    /// reuses the immutable message.
    /// </summary>
    private const string ProofDeleteTriggerSql = """
CREATE TRIGGER trg_hybrid_edge_overlay_authority_proof_delete_guard
BEFORE DELETE ON hybrid_edge_aggregate_overlay_authority_proofs
WHEN EXISTS (
    SELECT 1
    FROM local_node_metadata
    WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
      AND value = '1') = 0
BEGIN
    SELECT RAISE(ABORT,
        'hybrid_edge_overlay_authority_proof_immutable');
END;
""";

    private const string CanonicalizationImmutableTriggerSql = """
CREATE TRIGGER trg_hybrid_edge_overlay_canonicalization_update_immutable
BEFORE UPDATE
ON hybrid_edge_aggregate_overlay_canonicalizations
BEGIN
    SELECT RAISE(ABORT,
        'hybrid_edge_overlay_canonicalization_immutable');
END;
""";

    /// <summary>
    /// Same reset-flag gate as the proof delete guard, so outside a tenant reset canonicalization
    /// rows can only be added, never removed.
    /// </summary>
    private const string CanonicalizationDeleteTriggerSql = """
CREATE TRIGGER trg_hybrid_edge_overlay_canonicalization_delete_guard
BEFORE DELETE ON hybrid_edge_aggregate_overlay_canonicalizations
WHEN EXISTS (
    SELECT 1
    FROM local_node_metadata
    WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
      AND value = '1') = 0
BEGIN
    SELECT RAISE(ABORT,
        'hybrid_edge_overlay_canonicalization_immutable');
END;
""";

    /// <summary>
    /// An insert passes only if one join finds two rows. The first is the journal row for this
    /// operation with matching business, node, command type and hash, in transport_state 'acked'.
    /// The second is the proof row named by authority_generation_id, matching business, node,
    /// payload hash, response hash, signing key and verification time. bundle_size must equal the
    /// operation's claim row count: three claim rows require bundle_size 3, and zero claims can
    /// never pass because the table CHECK needs at least 1.
    /// </summary>
    private const string CanonicalizationInsertTriggerSql = """
CREATE TRIGGER trg_hybrid_edge_overlay_canonicalization_validate_insert
BEFORE INSERT ON hybrid_edge_aggregate_overlay_canonicalizations
WHEN NOT EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_journal AS j
    INNER JOIN hybrid_edge_aggregate_overlay_authority_proofs AS p
      ON p.generation_id = NEW.authority_generation_id
    WHERE j.operation_id = NEW.operation_id
      AND j.business_id = NEW.business_id
      AND j.node_id = NEW.node_id
      AND j.command_type = NEW.command_type
      AND j.command_sha256 = NEW.command_sha256
      AND j.transport_state = 'acked'
      AND p.business_id = NEW.business_id
      AND p.node_id = NEW.node_id
      AND p.authority_payload_sha256 =
            NEW.authority_payload_sha256
      AND p.authority_response_sha256 =
            NEW.authority_response_sha256
      AND p.authority_signing_key_id =
            NEW.authority_signing_key_id
      AND p.authority_verified_at_utc =
            NEW.authority_verified_at_utc
      AND NEW.bundle_size = (
          SELECT COUNT(*)
          FROM hybrid_edge_command_v2_aggregate_claims AS c
          WHERE c.operation_id = NEW.operation_id))
BEGIN
    SELECT RAISE(ABORT,
        'hybrid_edge_overlay_canonicalization_binding_invalid');
END;
""";

    /// <summary>
    /// Fires only on UPDATE OF state. It aborts any move out of 'canonicalized'. It also aborts a
    /// move from 'active' to 'canonicalized' unless a canonicalization row matches the overlay's
    /// operation, business, node, command type and hash.
    /// </summary>
    private const string OverlayCanonicalizeTriggerSql = """
CREATE TRIGGER trg_hybrid_edge_aggregate_overlay_canonicalize_guard
BEFORE UPDATE OF state ON hybrid_edge_aggregate_overlays
WHEN (OLD.state = 'canonicalized'
      AND NEW.state <> 'canonicalized')
  OR (OLD.state = 'active' AND NEW.state = 'canonicalized'
      AND NOT EXISTS (
          SELECT 1
          FROM hybrid_edge_aggregate_overlay_canonicalizations AS c
          WHERE c.operation_id = NEW.operation_id
            AND c.business_id = NEW.business_id
            AND c.node_id = NEW.node_id
            AND c.command_type = NEW.command_type
            AND c.command_sha256 = NEW.command_sha256))
BEGIN
    SELECT RAISE(ABORT,
        'hybrid_edge_overlay_canonicalization_evidence_required');
END;
""";

    /// <summary>
    /// static readonly rather than const because it interpolates an integer; the {128} hole writes
    /// the literal 128 into the trigger text. A 'canonicalized' insert needs the same evidence as
    /// the update guard. An 'active' inventory-item insert aborts once 128 active rows exist for
    /// the same business, node, type and aggregate id: with 127 existing it passes, with 128 it
    /// aborts.
    /// </summary>
    private static readonly string OverlayInsertGuardSql =
        $"""
CREATE TRIGGER {OverlayInsertGuardTrigger}
BEFORE INSERT ON hybrid_edge_aggregate_overlays
WHEN (NEW.state = 'canonicalized'
      AND NOT EXISTS (
          SELECT 1
          FROM hybrid_edge_aggregate_overlay_canonicalizations AS c
          WHERE c.operation_id = NEW.operation_id
            AND c.business_id = NEW.business_id
            AND c.node_id = NEW.node_id
            AND c.command_type = NEW.command_type
            AND c.command_sha256 = NEW.command_sha256))
  OR (NEW.state = 'active'
      AND NEW.aggregate_type = 'inventory-item'
      AND (SELECT COUNT(*)
           FROM hybrid_edge_aggregate_overlays AS existing
           WHERE existing.business_id = NEW.business_id
             AND existing.node_id = NEW.node_id
             AND existing.aggregate_type = NEW.aggregate_type
             AND existing.aggregate_id = NEW.aggregate_id
             AND existing.state = 'active') >=
          {128})
BEGIN
    SELECT RAISE(ABORT,
        'hybrid_edge_inventory_overlay_replay_window_exhausted');
END;
""";

    /// <summary>
    /// Must run before OverlayCanonicalizeTriggerSql is created, since that trigger aborts any move
    /// out of 'canonicalized'. Every canonicalized overlay returns to 'active' because no
    /// canonicalization row exists yet. If this pushes an inventory item past 128 active rows, the
    /// later replay-window check fails and the whole migration rolls back.
    /// </summary>
    private const string LegacyCanonicalizedResetSql = """
UPDATE hybrid_edge_aggregate_overlays
SET state = 'active',
    updated_at_utc = $appliedAtUtc
WHERE state = 'canonicalized';
""";

    /// <summary>
    /// Tables come first because the triggers and foreign keys name them, then the reset, then the
    /// triggers. Statements are joined with newlines into one script.
    /// </summary>
    private static readonly string SchemaSql =
        AuthorityProofTableSql + "\n" +
        CanonicalizationTableSql + "\n" +
        LegacyCanonicalizedResetSql + "\n" +
        ProofImmutableTriggerSql + "\n" +
        ProofDeleteTriggerSql + "\n" +
        CanonicalizationImmutableTriggerSql + "\n" +
        CanonicalizationDeleteTriggerSql + "\n" +
        CanonicalizationInsertTriggerSql + "\n" +
        OverlayCanonicalizeTriggerSql + "\n" +
        OverlayInsertGuardSql;

    /// <summary>
    /// Repeated calls after success only re-verify. A duplicated marker, missing prerequisite or
    /// failed check throws InvalidDataException. A failure during first application leaves no
    /// tables, triggers, reset rows or marker, because all of it shares one transaction.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Counted before any transaction is opened, so a null transaction is passed.
        var markerCount = await CountMarkerAsync(
            connection,
            null,
            MigrationId,
            cancellationToken).ConfigureAwait(false);
        // Already applied: verify only, without opening a transaction or changing anything.
        if (markerCount == 1)
        {
            await ValidateAsync(connection, null, cancellationToken)
                .ConfigureAwait(false);
            return;
        }
        // More than one marker row is treated as invalid and is not repaired.
        if (markerCount != 0)
        {
            throw Invalid();
        }

        await using var transaction = connection.BeginTransaction();
        try
        {
            // Both prerequisite migrations must each be recorded exactly once before any schema
            // change is made.
            if (await CountMarkerAsync(
                    connection,
                    transaction,
                    "20260805_0075_hybrid_edge_v2_protected_ack",
                    cancellationToken).ConfigureAwait(false) != 1 ||
                await CountMarkerAsync(
                    connection,
                    transaction,
                    "20260806_0075_hybrid_edge_multi_aggregate_overlay_v2",
                    cancellationToken).ConfigureAwait(false) != 1)
            {
                throw Invalid();
            }

            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Microsoft.Data.Sqlite runs each statement in CommandText in turn, so the schema
                // script, the reset and the marker insert all execute in this one call.
                command.CommandText = SchemaSql + Environment.NewLine +
                    "INSERT INTO schema_migrations " +
                    "(id, applied_at_utc) VALUES " +
                    "($migrationId, $appliedAtUtc);";
                command.Parameters.AddWithValue("$migrationId", MigrationId);
                // Round-trip "O" format gives ISO 8601 text with a +00:00 offset; the same value
                // stamps the marker and every reset overlay's updated_at_utc.
                command.Parameters.AddWithValue(
                    "$appliedAtUtc",
                    DateTimeOffset.UtcNow.ToString("O"));
                await command.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            // Verifies what was just written, inside the same transaction, so a text mismatch or
            // replay-window overflow rolls everything back.
            await ValidateAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when the caller's token is already
            // cancelled; throw; then rethrows the original exception.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Serves both the already-applied path (no transaction) and the first application (inside the
    /// transaction). Both tables and both update-immutable triggers must match exactly. The
    /// remaining five triggers may instead carry text the retention schema accepts.
    /// </summary>
    private static async Task ValidateAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // SqlEquals is false for a null text, so an absent table or trigger fails here as well as
        // an altered one.
        if (await CountMarkerAsync(connection, transaction, MigrationId, cancellationToken)
                .ConfigureAwait(false) != 1 ||
            !SqlEquals(
                await ReadSqlAsync(
                    connection,
                    transaction,
                    "table",
                    AuthorityProofTable,
                    cancellationToken).ConfigureAwait(false),
                AuthorityProofTableSql) ||
            !SqlEquals(
                await ReadSqlAsync(
                    connection,
                    transaction,
                    "table",
                    CanonicalizationTable,
                    cancellationToken).ConfigureAwait(false),
                CanonicalizationTableSql) ||
            !SqlEquals(
                await ReadSqlAsync(
                    connection,
                    transaction,
                    "trigger",
                    ProofImmutableTrigger,
                    cancellationToken).ConfigureAwait(false),
                ProofImmutableTriggerSql) ||
            !SqlEquals(
                await ReadSqlAsync(
                    connection,
                    transaction,
                    "trigger",
                    CanonicalizationImmutableTrigger,
                    cancellationToken).ConfigureAwait(false),
                CanonicalizationImmutableTriggerSql))
        {
            throw Invalid();
        }

        // Read once and reused for every trigger in the loop below.
        var retentionOverrideInstalled =
            await HybridEdgeBridgeOperationRetentionSchema
                .HasExactInstalledSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
        // Item1 is the trigger name looked up in sqlite_master and Item2 the expected CREATE text.
        foreach (var expected in new[]
                 {
                     (ProofDeleteTrigger, ProofDeleteTriggerSql),
                     (CanonicalizationDeleteTrigger,
                      CanonicalizationDeleteTriggerSql),
                     (CanonicalizationInsertTrigger,
                      CanonicalizationInsertTriggerSql),
                     (OverlayCanonicalizeTrigger,
                      OverlayCanonicalizeTriggerSql),
                     (OverlayInsertGuardTrigger, OverlayInsertGuardSql)
                 })
        {
            var actualSql = await ReadSqlAsync(
                    connection,
                    transaction,
                    "trigger",
                    expected.Item1,
                    cancellationToken).ConfigureAwait(false);
            // A trigger passes on an exact match. Otherwise it passes only if the retention schema
            // is exactly installed, the trigger exists, and the retention helper accepts its
            // actual text for that name. A missing trigger always fails.
            if (!SqlEquals(actualSql, expected.Item2) &&
                (!retentionOverrideInstalled ||
                 actualSql is null ||
                 !HybridEdgeBridgeOperationRetentionSchema
                    .IsCompatibleCommandJournalV2RetentionDeleteGuard(
                        expected.Item1,
                        "trigger",
                        actualSql)))
            {
                throw Invalid();
            }
        }
        // A data check on top of the schema checks: the insert trigger only limits new inserts, so
        // existing rows, such as those reset from 'canonicalized', could already exceed the cap.
        await ValidateReplayWindowAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task ValidateReplayWindowAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // LIMIT 1 inside the subquery makes the result 0 or 1; 1 means some inventory item has
        // more than $maximum active overlays. Exactly 128 active rows is allowed, matching the
        // insert trigger, which refuses the 129th.
        command.CommandText = """
SELECT COUNT(*)
FROM (
    SELECT 1
    FROM hybrid_edge_aggregate_overlays
    WHERE aggregate_type = 'inventory-item'
      AND state = 'active'
    GROUP BY business_id, node_id, aggregate_type, aggregate_id
    HAVING COUNT(*) > $maximum
    LIMIT 1);
""";
        // Must stay equal to the literal 128 in OverlayInsertGuardSql, or existing data and new
        // inserts would be held to different caps.
        command.Parameters.AddWithValue(
            "$maximum",
            128);
        if (Convert.ToInt32(
                await command.ExecuteScalarAsync(cancellationToken)
                    .ConfigureAwait(false)) != 0)
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Returns how many schema_migrations rows carry this id; SQLite returns COUNT(*) as a 64-bit
    /// integer, converted here to int.
    /// </summary>
    private static async Task<int> CountMarkerAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string migrationId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        command.Parameters.AddWithValue("$id", migrationId);
        return Convert.ToInt32(
            await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false));
    }

    /// <summary>
    /// Returns the stored CREATE text for the named object. It returns null when no row matches or
    /// the sql column is NULL, since a null scalar or DBNull fails the as string cast.
    /// </summary>
    private static async Task<string?> ReadSqlAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string type,
        string name,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT sql FROM sqlite_master " +
            "WHERE type = $type AND name = $name LIMIT 1;";
        command.Parameters.AddWithValue("$type", type);
        command.Parameters.AddWithValue("$name", name);
        return await command.ExecuteScalarAsync(cancellationToken)
                   .ConfigureAwait(false) as string;
    }

    /// <summary>
    /// A null actual never matches, so a missing object counts as a mismatch rather than an error.
    /// </summary>
    private static bool SqlEquals(string? actual, string expected)
    {
        return actual is not null &&
               string.Equals(
                   Normalize(actual),
                   Normalize(expected),
                   StringComparison.Ordinal);
    }

    private static string Normalize(string sql)
    {
        // Collapses each whitespace run to one space, trims both ends, then drops trailing
        // semicolons, so "END;" followed by a newline and "END" both become "END". Letter case and
        // every other character must still match exactly.
        return Regex.Replace(sql, @"\s+", " ").Trim().TrimEnd(';');
    }

    /// <summary>
    /// One message for every failure, so the exception does not say which check failed.
    /// </summary>
    private static InvalidDataException Invalid()
    {
        return new InvalidDataException(
            "The Hybrid Edge overlay canonicalization migration is invalid.");
    }

    /// <summary>
    /// Lists the nine table and trigger definitions, without the legacy reset and the marker
    /// insert; each read builds a new sequence.
    /// </summary>
    internal static IEnumerable<string> CurrentSchemaObjectSql =>
        [
            AuthorityProofTableSql,
            CanonicalizationTableSql,
            ProofImmutableTriggerSql,
            ProofDeleteTriggerSql,
            CanonicalizationImmutableTriggerSql,
            CanonicalizationDeleteTriggerSql,
            CanonicalizationInsertTriggerSql,
            OverlayCanonicalizeTriggerSql,
            OverlayInsertGuardSql
        ];
}
