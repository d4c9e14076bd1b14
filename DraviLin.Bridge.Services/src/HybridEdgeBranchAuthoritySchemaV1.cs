using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds no state; each call builds its own commands on the given connection, which must already be
/// open for them to execute.
/// </summary>
internal static class HybridEdgeBranchAuthoritySchemaV1
{
    /// <summary>
    /// These names are repeated literally inside the SQL batch and the ALTER statement, so renaming
    /// a table means changing both the constant and every SQL occurrence.
    /// </summary>
    internal const string CurrentTableName =
        "hybrid_edge_branch_authority_current_v1";

    internal const string ReceiptTableName =
        "hybrid_edge_branch_authority_receipts_v1";

    internal const string SupervisorTableName =
        "hybrid_edge_branch_authority_supervisor_v1";

    internal const string FenceReceiptTableName =
        "hybrid_edge_branch_authority_fence_receipts_v1";

    internal const string DomainIntakeLeaseTableName =
        "hybrid_edge_branch_authority_domain_intake_lease_v1";

    internal const string ReconciliationReceiptTableName =
        "hybrid_edge_branch_reconciliation_receipts_v1";

    internal const string ReconciliationAppliedSnapshotTableName =
        "hybrid_edge_branch_reconciliation_applied_snapshots_v1";

    /// <summary>
    /// Private and not read by the code here; the delete triggers embed the same literal, so a
    /// delete on a guarded table passes only while local_node_metadata holds this key with the text
    /// value '1'.
    /// </summary>
    private const string TenantResetInProgressMetadataKey =
        "hybrid_edge_tenant_reset_in_progress_v1";

    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Fails with ArgumentNullException before any command is created, so a null connection
        // never reaches SQLite.
        ArgumentNullException.ThrowIfNull(connection);

        await using SqliteCommand command = connection.CreateCommand();
        // The CHECK constraints carry the invariants. singleton_id must equal 1, so each singleton
        // table holds at most one row and later writes must replace or update it. Each hex digest
        // must be exactly 64 characters, equal to its lowercase form and match no character
        // outside 0-9a-f; "ABC…" fails the lowercase test and "xyz…" fails the GLOB. STRICT
        // rejects values whose type does not match the declared column type. The reconciliation
        // tables require source < cloud < proposed epochs: 3, 4, 5 is accepted, 3, 3, 5 is
        // rejected.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS hybrid_edge_branch_authority_current_v1 (
    singleton_id INTEGER NOT NULL PRIMARY KEY
        CHECK (singleton_id = 1),
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    branch_id INTEGER NULL CHECK (branch_id IS NULL OR branch_id > 0),
    node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
    authority_epoch INTEGER NOT NULL CHECK (authority_epoch >= 0),
    state_digest_sha256 TEXT NOT NULL
        CHECK (length(state_digest_sha256) = 64
            AND state_digest_sha256 = lower(state_digest_sha256)
            AND state_digest_sha256 NOT GLOB '*[^0-9a-f]*'),
    state_canonical_json BLOB NOT NULL
        CHECK (length(state_canonical_json) BETWEEN 1 AND 16384),
    changed_at_utc TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL
) STRICT;

CREATE UNIQUE INDEX IF NOT EXISTS
    ux_hybrid_edge_branch_authority_current_digest_v1
    ON hybrid_edge_branch_authority_current_v1(state_digest_sha256);

CREATE TABLE IF NOT EXISTS hybrid_edge_branch_authority_receipts_v1 (
    receipt_id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    branch_id INTEGER NULL CHECK (branch_id IS NULL OR branch_id > 0),
    node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
    authority_epoch INTEGER NOT NULL CHECK (authority_epoch >= 0),
    state_digest_sha256 TEXT NOT NULL
        CHECK (length(state_digest_sha256) = 64
            AND state_digest_sha256 = lower(state_digest_sha256)
            AND state_digest_sha256 NOT GLOB '*[^0-9a-f]*'),
    previous_state_digest_sha256 TEXT NULL
        CHECK (previous_state_digest_sha256 IS NULL
            OR (length(previous_state_digest_sha256) = 64
                AND previous_state_digest_sha256 =
                    lower(previous_state_digest_sha256)
                AND previous_state_digest_sha256
                    NOT GLOB '*[^0-9a-f]*')),
    reason TEXT NOT NULL CHECK (length(reason) BETWEEN 1 AND 128),
    source_kind TEXT NOT NULL CHECK (length(source_kind) BETWEEN 1 AND 64),
    source_binding_sha256 TEXT NULL
        CHECK (source_binding_sha256 IS NULL
            OR (length(source_binding_sha256) = 64
                AND source_binding_sha256 = lower(source_binding_sha256)
                AND source_binding_sha256 NOT GLOB '*[^0-9a-f]*')),
    source_authority_envelope BLOB NULL
        CHECK (source_authority_envelope IS NULL
            OR length(source_authority_envelope)
                BETWEEN 1 AND 98304),
    state_canonical_json BLOB NOT NULL
        CHECK (length(state_canonical_json) BETWEEN 1 AND 16384),
    created_at_utc TEXT NOT NULL
) STRICT;

CREATE INDEX IF NOT EXISTS
    ix_hybrid_edge_branch_authority_receipts_scope_v1
    ON hybrid_edge_branch_authority_receipts_v1(
        business_id,
        node_id,
        authority_epoch,
        receipt_id);

CREATE TRIGGER IF NOT EXISTS
    trg_hybrid_edge_branch_authority_receipt_update_v1
BEFORE UPDATE ON hybrid_edge_branch_authority_receipts_v1
BEGIN
    SELECT RAISE(ROLLBACK,
        'branch authority receipt is append-only');
END;

CREATE TRIGGER IF NOT EXISTS
    trg_hybrid_edge_branch_authority_receipt_delete_v1
BEFORE DELETE ON hybrid_edge_branch_authority_receipts_v1
WHEN NOT EXISTS (
    SELECT 1
    FROM local_node_metadata
    WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
      AND value = '1')
BEGIN
    SELECT RAISE(ROLLBACK,
        'branch authority receipt cannot be deleted outside tenant reset');
END;

CREATE TABLE IF NOT EXISTS hybrid_edge_managed_lan_leader_continuity (
    business_id INTEGER NOT NULL PRIMARY KEY CHECK (business_id > 0),
    node_id TEXT NOT NULL,
    bridge_device_id TEXT NOT NULL,
    fencing_epoch INTEGER NOT NULL,
    expires_at_utc TEXT NOT NULL,
    canonical_envelope BLOB NOT NULL,
    envelope_sha256 TEXT NOT NULL
) STRICT;

CREATE TABLE IF NOT EXISTS hybrid_edge_branch_authority_supervisor_v1 (
    singleton_id INTEGER NOT NULL PRIMARY KEY
        CHECK (singleton_id = 1),
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    branch_id INTEGER NULL
        CHECK (branch_id IS NULL OR branch_id > 0),
    node_id TEXT NOT NULL
        CHECK (length(node_id) BETWEEN 1 AND 128),
    bridge_device_id TEXT NOT NULL
        CHECK (length(bridge_device_id) = 36),
    authority_epoch INTEGER NOT NULL
        CHECK (authority_epoch > 0),
    authority_state_digest_sha256 TEXT NOT NULL
        CHECK (length(authority_state_digest_sha256) = 64),
    domain_intake_fenced INTEGER NOT NULL
        CHECK (domain_intake_fenced IN (0, 1)),
    fence_revision INTEGER NOT NULL
        CHECK (fence_revision >= 0),
    fenced_at_utc TEXT NULL,
    pending_snapshot_sha256 TEXT NULL
        CHECK (pending_snapshot_sha256 IS NULL OR
            length(pending_snapshot_sha256) = 64),
    pending_journal_count INTEGER NOT NULL DEFAULT 0
        CHECK (pending_journal_count >= 0),
    ack_uncertain_count INTEGER NOT NULL DEFAULT 0
        CHECK (ack_uncertain_count >= 0),
    outbox_count INTEGER NOT NULL DEFAULT 0
        CHECK (outbox_count >= 0),
    journal_high_water INTEGER NOT NULL DEFAULT 0
        CHECK (journal_high_water >= 0),
    updated_at_utc TEXT NOT NULL
) STRICT;

CREATE TABLE IF NOT EXISTS hybrid_edge_branch_authority_fence_receipts_v1 (
    receipt_id TEXT NOT NULL PRIMARY KEY
        CHECK (length(receipt_id) = 36),
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    branch_id INTEGER NULL
        CHECK (branch_id IS NULL OR branch_id > 0),
    node_id TEXT NOT NULL
        CHECK (length(node_id) BETWEEN 1 AND 128),
    bridge_device_id TEXT NOT NULL
        CHECK (length(bridge_device_id) = 36),
    bridge_token_id TEXT NOT NULL
        CHECK (length(bridge_token_id) = 36),
    authority_epoch INTEGER NOT NULL
        CHECK (authority_epoch > 0),
    authority_state_digest_sha256 TEXT NOT NULL
        CHECK (length(authority_state_digest_sha256) = 64),
    fence_revision INTEGER NOT NULL
        CHECK (fence_revision > 0),
    pending_snapshot_sha256 TEXT NOT NULL
        CHECK (length(pending_snapshot_sha256) = 64),
    canonical_receipt BLOB NOT NULL
        CHECK (length(canonical_receipt) BETWEEN 1 AND 32768),
    canonical_receipt_sha256 TEXT NOT NULL UNIQUE
        CHECK (length(canonical_receipt_sha256) = 64),
    created_at_utc TEXT NOT NULL
) STRICT;

CREATE TRIGGER IF NOT EXISTS
    trg_hybrid_edge_branch_authority_fence_receipt_update_v1
BEFORE UPDATE ON hybrid_edge_branch_authority_fence_receipts_v1
BEGIN
    SELECT RAISE(ROLLBACK,
        'branch authority fence receipt is immutable');
END;

CREATE TRIGGER IF NOT EXISTS
    trg_hybrid_edge_branch_authority_fence_receipt_delete_v1
BEFORE DELETE ON hybrid_edge_branch_authority_fence_receipts_v1
WHEN NOT EXISTS (
    SELECT 1
    FROM local_node_metadata
    WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
      AND value = '1')
BEGIN
    SELECT RAISE(ROLLBACK,
        'branch authority fence receipt cannot be deleted outside tenant reset');
END;

CREATE TABLE IF NOT EXISTS hybrid_edge_branch_authority_domain_intake_lease_v1 (
    singleton_id INTEGER NOT NULL PRIMARY KEY
        CHECK (singleton_id = 1),
    owner_instance_id TEXT NOT NULL
        CHECK (length(owner_instance_id) = 36),
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    bridge_device_id TEXT NOT NULL
        CHECK (length(bridge_device_id) = 36),
    authority_epoch INTEGER NOT NULL
        CHECK (authority_epoch > 0),
    authority_state_digest_sha256 TEXT NOT NULL
        CHECK (length(authority_state_digest_sha256) = 64),
    lease_expires_at_utc TEXT NOT NULL,
    renewed_at_utc TEXT NOT NULL
) STRICT;

CREATE TABLE IF NOT EXISTS hybrid_edge_branch_reconciliation_receipts_v1 (
    receipt_id TEXT NOT NULL PRIMARY KEY
        CHECK (length(receipt_id) = 36),
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    branch_id INTEGER NULL
        CHECK (branch_id IS NULL OR branch_id > 0),
    bridge_device_id TEXT NOT NULL
        CHECK (length(bridge_device_id) = 36),
    source_authority_epoch INTEGER NOT NULL
        CHECK (source_authority_epoch > 0),
    cloud_authority_epoch INTEGER NOT NULL
        CHECK (cloud_authority_epoch > source_authority_epoch),
    proposed_authority_epoch INTEGER NOT NULL
        CHECK (proposed_authority_epoch > cloud_authority_epoch),
    cloud_snapshot_id TEXT NOT NULL
        CHECK (length(cloud_snapshot_id) = 36),
    canonical_receipt BLOB NOT NULL
        CHECK (length(canonical_receipt) BETWEEN 1 AND 32768),
    canonical_receipt_sha256 TEXT NOT NULL UNIQUE
        CHECK (length(canonical_receipt_sha256) = 64),
    created_at_utc TEXT NOT NULL
) STRICT;

CREATE TRIGGER IF NOT EXISTS
    trg_he_branch_reconciliation_receipt_update_v1
BEFORE UPDATE ON hybrid_edge_branch_reconciliation_receipts_v1
BEGIN
    SELECT RAISE(ROLLBACK,
        'branch reconciliation receipt is immutable');
END;

CREATE TRIGGER IF NOT EXISTS
    trg_he_branch_reconciliation_receipt_delete_v1
BEFORE DELETE ON hybrid_edge_branch_reconciliation_receipts_v1
WHEN NOT EXISTS (
    SELECT 1 FROM local_node_metadata
    WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
      AND value = '1')
BEGIN
    SELECT RAISE(ROLLBACK,
        'branch reconciliation receipt cannot be deleted outside tenant reset');
END;

CREATE TABLE IF NOT EXISTS
    hybrid_edge_branch_reconciliation_applied_snapshots_v1 (
        snapshot_id TEXT NOT NULL PRIMARY KEY
            CHECK (length(snapshot_id) = 36),
        business_id INTEGER NOT NULL CHECK (business_id > 0),
        branch_id INTEGER NULL
            CHECK (branch_id IS NULL OR branch_id > 0),
        node_id TEXT NOT NULL
            CHECK (length(node_id) BETWEEN 1 AND 128),
        bridge_device_id TEXT NOT NULL
            CHECK (length(bridge_device_id) = 36),
        source_authority_epoch INTEGER NOT NULL
            CHECK (source_authority_epoch > 0),
        source_state_digest_sha256 TEXT NOT NULL
            CHECK (length(source_state_digest_sha256) = 64),
        cloud_authority_epoch INTEGER NOT NULL
            CHECK (cloud_authority_epoch > source_authority_epoch),
        cloud_authority_state_digest_sha256 TEXT NOT NULL
            CHECK (length(cloud_authority_state_digest_sha256) = 64),
        cloud_authority_changed_at_utc TEXT NOT NULL,
        proposed_authority_epoch INTEGER NOT NULL
            CHECK (proposed_authority_epoch > cloud_authority_epoch),
        cloud_applied_journal_high_water INTEGER NOT NULL
            CHECK (cloud_applied_journal_high_water >= 0),
        canonical_watermark TEXT NOT NULL
            CHECK (length(canonical_watermark) BETWEEN 1 AND 256),
        canonical_descriptor BLOB NOT NULL
            CHECK (length(canonical_descriptor) BETWEEN 1 AND 131072),
        canonical_descriptor_sha256 TEXT NOT NULL UNIQUE
            CHECK (length(canonical_descriptor_sha256) = 64),
        applied_at_utc TEXT NOT NULL
    ) STRICT;

CREATE TRIGGER IF NOT EXISTS
    trg_he_branch_reconciliation_applied_update_v1
BEFORE UPDATE ON hybrid_edge_branch_reconciliation_applied_snapshots_v1
BEGIN
    SELECT RAISE(ROLLBACK,
        'branch reconciliation applied snapshot is immutable');
END;

CREATE TRIGGER IF NOT EXISTS
    trg_he_branch_reconciliation_applied_delete_v1
BEFORE DELETE ON hybrid_edge_branch_reconciliation_applied_snapshots_v1
WHEN NOT EXISTS (
    SELECT 1 FROM local_node_metadata
    WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
      AND value = '1')
BEGIN
    SELECT RAISE(ROLLBACK,
        'branch reconciliation applied snapshot cannot be deleted outside tenant reset');
END;
""";
        // Microsoft.Data.Sqlite runs the statements in order; if one fails the call throws, and
        // objects created by earlier statements stay unless the caller's transaction is rolled
        // back. Once created, the update triggers reject every UPDATE on the receipt, fence
        // receipt, reconciliation receipt and applied snapshot tables. Their delete triggers
        // reject a DELETE unless the tenant reset flag is set. RAISE(ROLLBACK) aborts the whole
        // enclosing transaction, not just the statement.
        await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);

        // Existing V1 databases may predate the source envelope column.
        // The schema block above creates the table with that column
        // for new databases. Upgrade old V1 databases in place; an additive
        // nullable column keeps existing receipts valid.
        if (!await HasColumnAsync(
                connection,
                ReceiptTableName,
                "source_authority_envelope",
                cancellationToken)
            .ConfigureAwait(false))
        {
            await using SqliteCommand alter = connection.CreateCommand();
            // The CHECK repeats the CREATE TABLE definition, so upgraded and new databases enforce
            // the same 1 to 98304 byte range; existing rows receive NULL, which the IS NULL branch
            // accepts.
            alter.CommandText = """
ALTER TABLE hybrid_edge_branch_authority_receipts_v1
ADD COLUMN source_authority_envelope BLOB NULL
    CHECK (source_authority_envelope IS NULL
        OR length(source_authority_envelope)
            BETWEEN 1 AND 98304);
""";
            // Not repeated on later calls, since HasColumnAsync then finds the column and the
            // ALTER is skipped.
            await alter.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
        }
    }

    private static async Task<bool> HasColumnAsync(
        SqliteConnection connection,
        string tableName,
        string columnName,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            "PRAGMA table_info(" + tableName + ");";
        // Each table_info row describes one column in the order cid, name, type, notnull,
        // dflt_value, pk, so the name is at ordinal 1.
        await using SqliteDataReader reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // Stops at the first matching row; the reader and command are disposed by await using on
        // both the early return and the fall-through.
        while (await reader.ReadAsync(cancellationToken)
            .ConfigureAwait(false))
        {
            // Ordinal comparison is case-sensitive while SQLite treats column names
            // case-insensitively, so a column stored as "Source_Authority_Envelope" would not
            // match and the caller would attempt the ALTER.
            if (string.Equals(
                    reader.GetString(1),
                    columnName,
                    StringComparison.Ordinal))
            {
                return true;
            }
        }
        // Also returned when the table does not exist, because table_info then yields no rows;
        // ApplyAsync always creates the table first.
        return false;
    }
}
