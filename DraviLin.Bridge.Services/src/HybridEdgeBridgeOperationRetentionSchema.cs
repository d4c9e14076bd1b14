/*
 * Creates and checks the SQLite objects that hold compact receipts for finished command and print
 * operations, along with the delete-guard triggers on the detailed tables. Apart from a
 * tenant-reset flag on three tables, those guards allow a delete only while a prune flag row is
 * set and a matching receipt exists. ApplyAsync first runs
 * HybridEdgeLocalOperationBoundPrintCloudClaimMigrationV1.ApplyAsync. Then, in a single
 * transaction, it creates the receipt tables and indexes, drops and recreates every guard trigger,
 * and writes the migration marker row. HasExactInstalledSchemaAsync requires that marker, then
 * compares each stored table and index with its statement in CurrentReceiptSchemaSql after
 * NormalizeSchemaSql. IsCompatibleCommandJournalV2RetentionDeleteGuard compares one stored trigger
 * with its block in CurrentGuardTriggerSql in the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeBridgeOperationRetentionSchema
{
    /// <summary>
    /// ApplyAsync writes this id into schema_migrations, and HasExactInstalledSchemaAsync requires
    /// exactly one row with it. Changing the value makes databases that already ran this migration
    /// read as not installed. CurrentMarkerSql carries the same text as a literal.
    /// </summary>
    internal const string MigrationId =
        "20260822_0100_hybrid_edge_bridge_operation_retention_v1";
    /// <summary>
    /// Holds the same text as the local_node_metadata key that every guard trigger tests for the
    /// value '1'. The trigger SQL spells the key out literally, so changing this constant alone
    /// does not change what the triggers check.
    /// </summary>
    internal const string GuardKey =
        "hybrid_edge_retention_prune_in_progress_v1";
    /// <summary>
    /// Serves both as the table name and as the search text that RetentionSchemaObjects passes to
    /// ExtractSchemaStatement.
    /// </summary>
    internal const string CommandReceiptTable =
        "hybrid_edge_command_v2_compact_receipts";
    /// <summary>
    /// Like CommandReceiptTable, this is both the stored object name and the text used to find its
    /// CREATE statement in CurrentReceiptSchemaSql.
    /// </summary>
    internal const string PrintReceiptTable =
        "hybrid_edge_print_compact_receipts_v1";

    /// <summary>
    /// ApplyAsync runs this text as one batch. IF NOT EXISTS skips any object that already exists,
    /// so an existing table with a different definition is kept as is, and only the exact-schema
    /// check would notice. STRICT makes SQLite reject values that do not match a column's declared
    /// type. Each hash column must be 64 characters, equal to its own lower() form, and must not
    /// match GLOB '*[^0-9a-f]*', which is true of any string holding a character outside 0-9 and
    /// a-f. For example, a value with an uppercase 'A' fails the lower() comparison.
    /// </summary>
    private const string SchemaSql = """
CREATE TABLE IF NOT EXISTS hybrid_edge_command_v2_compact_receipts (
    receipt_id TEXT PRIMARY KEY CHECK (
        length(receipt_id) BETWEEN 16 AND 128),
    operation_id TEXT NOT NULL UNIQUE CHECK (length(operation_id) = 36),
    idempotency_key TEXT NOT NULL UNIQUE
        CHECK (length(idempotency_key) BETWEEN 16 AND 256),
    command_type TEXT NOT NULL CHECK (length(command_type) BETWEEN 1 AND 128),
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    branch_id INTEGER NULL CHECK (branch_id IS NULL OR branch_id > 0),
    node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
    device_id TEXT NOT NULL CHECK (length(device_id) BETWEEN 1 AND 128),
    user_id TEXT NOT NULL CHECK (length(user_id) = 36),
    user_scope_sha256 TEXT NOT NULL CHECK (
        length(user_scope_sha256) = 64 AND
        user_scope_sha256 = lower(user_scope_sha256) AND
        user_scope_sha256 NOT GLOB '*[^0-9a-f]*'),
    role_version INTEGER NOT NULL CHECK (role_version > 0),
    required_user_permissions_json TEXT NOT NULL CHECK (
        length(required_user_permissions_json) BETWEEN 3 AND 512),
    required_user_permissions_sha256 TEXT NOT NULL CHECK (
        length(required_user_permissions_sha256) = 64 AND
        required_user_permissions_sha256 =
            lower(required_user_permissions_sha256) AND
        required_user_permissions_sha256 NOT GLOB '*[^0-9a-f]*'),
    command_contract_version INTEGER NOT NULL CHECK (
        command_contract_version > 0),
    engine_version TEXT NOT NULL CHECK (
        length(engine_version) BETWEEN 1 AND 64),
    aggregate_type TEXT NOT NULL CHECK (
        length(aggregate_type) BETWEEN 1 AND 128),
    aggregate_id TEXT NOT NULL CHECK (
        length(aggregate_id) BETWEEN 1 AND 128),
    expected_aggregate_version INTEGER NOT NULL CHECK (
        expected_aggregate_version >= 0),
    predecessor_operation_id TEXT NULL,
    local_sequence INTEGER NOT NULL CHECK (local_sequence > 0),
    request_fingerprint_sha256 TEXT NOT NULL CHECK (
        length(request_fingerprint_sha256) = 64 AND
        request_fingerprint_sha256 =
            lower(request_fingerprint_sha256) AND
        request_fingerprint_sha256 NOT GLOB '*[^0-9a-f]*'),
    command_sha256 TEXT NOT NULL CHECK (
        length(command_sha256) = 64 AND
        command_sha256 = lower(command_sha256) AND
        command_sha256 NOT GLOB '*[^0-9a-f]*'),
    command_payload_sha256 TEXT NOT NULL CHECK (
        length(command_payload_sha256) = 64 AND
        command_payload_sha256 = lower(command_payload_sha256) AND
        command_payload_sha256 NOT GLOB '*[^0-9a-f]*'),
    kernel_canonical_input_hash TEXT NOT NULL CHECK (
        length(kernel_canonical_input_hash) = 64 AND
        kernel_canonical_input_hash =
            lower(kernel_canonical_input_hash) AND
        kernel_canonical_input_hash NOT GLOB '*[^0-9a-f]*'),
    deterministic_result_hash TEXT NOT NULL CHECK (
        length(deterministic_result_hash) = 64 AND
        deterministic_result_hash =
            lower(deterministic_result_hash) AND
        deterministic_result_hash NOT GLOB '*[^0-9a-f]*'),
    branch_authority_epoch INTEGER NOT NULL CHECK (
        branch_authority_epoch > 0),
    branch_authority_digest_sha256 TEXT NOT NULL CHECK (
        length(branch_authority_digest_sha256) = 64 AND
        branch_authority_digest_sha256 =
            lower(branch_authority_digest_sha256) AND
        branch_authority_digest_sha256 NOT GLOB '*[^0-9a-f]*'),
    terminal_state TEXT NOT NULL CHECK (
        terminal_state IN ('acked', 'rejected', 'dependency_rejected')),
    cloud_receipt_id TEXT NULL,
    server_watermark TEXT NULL,
    terminal_at_utc TEXT NOT NULL,
    detailed_retired_at_utc TEXT NOT NULL,
    expires_at_utc TEXT NOT NULL
) STRICT;

CREATE INDEX IF NOT EXISTS
    ix_hybrid_edge_command_v2_compact_receipts_expiry
ON hybrid_edge_command_v2_compact_receipts (expires_at_utc);

CREATE INDEX IF NOT EXISTS
    ix_hybrid_edge_command_v2_compact_receipts_aggregate
ON hybrid_edge_command_v2_compact_receipts (
    business_id,
    aggregate_type,
    aggregate_id,
    expected_aggregate_version);

CREATE TABLE IF NOT EXISTS hybrid_edge_print_compact_receipts_v1 (
    source_operation_id TEXT PRIMARY KEY
        CHECK (length(source_operation_id) BETWEEN 1 AND 160),
    first_lineage_receipt_id TEXT NOT NULL CHECK (
        length(first_lineage_receipt_id) = 36),
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
    local_device_id TEXT NOT NULL CHECK (
        length(local_device_id) BETWEEN 1 AND 128),
    cloud_bridge_device_id TEXT NOT NULL CHECK (
        length(cloud_bridge_device_id) = 36),
    print_job_count INTEGER NOT NULL CHECK (print_job_count > 0),
    terminal_state TEXT NOT NULL CHECK (terminal_state = 'reconciled'),
    terminal_at_utc TEXT NOT NULL,
    detailed_retired_at_utc TEXT NOT NULL,
    expires_at_utc TEXT NOT NULL
) STRICT;

CREATE INDEX IF NOT EXISTS
    ix_hybrid_edge_print_compact_receipts_expiry
ON hybrid_edge_print_compact_receipts_v1 (expires_at_utc);
""";

    /// <summary>
    /// Acts as the reference text that ExtractSchemaStatement cuts single CREATE statements from.
    /// HasExactInstalledSchemaObjectsAsync compares those statements with sqlite_schema. Statement
    /// order matters: a table name must occur in its own CREATE TABLE before any index statement
    /// whose name contains it. Each statement's only ';' is its terminator, because the extraction
    /// stops at the first ';' after CREATE.
    /// </summary>
    internal const string CurrentReceiptSchemaSql = """
CREATE TABLE IF NOT EXISTS hybrid_edge_command_v2_compact_receipts (
    receipt_id TEXT PRIMARY KEY CHECK (
        length(receipt_id) BETWEEN 16 AND 128),
    operation_id TEXT NOT NULL UNIQUE CHECK (length(operation_id) = 36),
    idempotency_key TEXT NOT NULL UNIQUE
        CHECK (length(idempotency_key) BETWEEN 16 AND 256),
    command_type TEXT NOT NULL CHECK (length(command_type) BETWEEN 1 AND 128),
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    branch_id INTEGER NULL CHECK (branch_id IS NULL OR branch_id > 0),
    node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
    device_id TEXT NOT NULL CHECK (length(device_id) BETWEEN 1 AND 128),
    user_id TEXT NOT NULL CHECK (length(user_id) = 36),
    user_scope_sha256 TEXT NOT NULL CHECK (
        length(user_scope_sha256) = 64 AND
        user_scope_sha256 = lower(user_scope_sha256) AND
        user_scope_sha256 NOT GLOB '*[^0-9a-f]*'),
    role_version INTEGER NOT NULL CHECK (role_version > 0),
    required_user_permissions_json TEXT NOT NULL CHECK (
        length(required_user_permissions_json) BETWEEN 3 AND 512),
    required_user_permissions_sha256 TEXT NOT NULL CHECK (
        length(required_user_permissions_sha256) = 64 AND
        required_user_permissions_sha256 =
            lower(required_user_permissions_sha256) AND
        required_user_permissions_sha256 NOT GLOB '*[^0-9a-f]*'),
    command_contract_version INTEGER NOT NULL CHECK (
        command_contract_version > 0),
    engine_version TEXT NOT NULL CHECK (
        length(engine_version) BETWEEN 1 AND 64),
    aggregate_type TEXT NOT NULL CHECK (
        length(aggregate_type) BETWEEN 1 AND 128),
    aggregate_id TEXT NOT NULL CHECK (
        length(aggregate_id) BETWEEN 1 AND 128),
    expected_aggregate_version INTEGER NOT NULL CHECK (
        expected_aggregate_version >= 0),
    predecessor_operation_id TEXT NULL,
    local_sequence INTEGER NOT NULL CHECK (local_sequence > 0),
    request_fingerprint_sha256 TEXT NOT NULL CHECK (
        length(request_fingerprint_sha256) = 64 AND
        request_fingerprint_sha256 =
            lower(request_fingerprint_sha256) AND
        request_fingerprint_sha256 NOT GLOB '*[^0-9a-f]*'),
    command_sha256 TEXT NOT NULL CHECK (
        length(command_sha256) = 64 AND
        command_sha256 = lower(command_sha256) AND
        command_sha256 NOT GLOB '*[^0-9a-f]*'),
    command_payload_sha256 TEXT NOT NULL CHECK (
        length(command_payload_sha256) = 64 AND
        command_payload_sha256 = lower(command_payload_sha256) AND
        command_payload_sha256 NOT GLOB '*[^0-9a-f]*'),
    kernel_canonical_input_hash TEXT NOT NULL CHECK (
        length(kernel_canonical_input_hash) = 64 AND
        kernel_canonical_input_hash =
            lower(kernel_canonical_input_hash) AND
        kernel_canonical_input_hash NOT GLOB '*[^0-9a-f]*'),
    deterministic_result_hash TEXT NOT NULL CHECK (
        length(deterministic_result_hash) = 64 AND
        deterministic_result_hash =
            lower(deterministic_result_hash) AND
        deterministic_result_hash NOT GLOB '*[^0-9a-f]*'),
    branch_authority_epoch INTEGER NOT NULL CHECK (
        branch_authority_epoch > 0),
    branch_authority_digest_sha256 TEXT NOT NULL CHECK (
        length(branch_authority_digest_sha256) = 64 AND
        branch_authority_digest_sha256 =
            lower(branch_authority_digest_sha256) AND
        branch_authority_digest_sha256 NOT GLOB '*[^0-9a-f]*'),
    terminal_state TEXT NOT NULL CHECK (
        terminal_state IN ('acked', 'rejected', 'dependency_rejected')),
    cloud_receipt_id TEXT NULL,
    server_watermark TEXT NULL,
    terminal_at_utc TEXT NOT NULL,
    detailed_retired_at_utc TEXT NOT NULL,
    expires_at_utc TEXT NOT NULL
) STRICT;

CREATE INDEX IF NOT EXISTS
    ix_hybrid_edge_command_v2_compact_receipts_expiry
ON hybrid_edge_command_v2_compact_receipts (expires_at_utc);

CREATE INDEX IF NOT EXISTS
    ix_hybrid_edge_command_v2_compact_receipts_aggregate
ON hybrid_edge_command_v2_compact_receipts (
    business_id,
    aggregate_type,
    aggregate_id,
    expected_aggregate_version);

CREATE TABLE IF NOT EXISTS hybrid_edge_print_compact_receipts_v1 (
    source_operation_id TEXT PRIMARY KEY
        CHECK (length(source_operation_id) BETWEEN 1 AND 160),
    first_lineage_receipt_id TEXT NOT NULL CHECK (
        length(first_lineage_receipt_id) = 36),
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
    local_device_id TEXT NOT NULL CHECK (
        length(local_device_id) BETWEEN 1 AND 128),
    cloud_bridge_device_id TEXT NOT NULL CHECK (
        length(cloud_bridge_device_id) = 36),
    print_job_count INTEGER NOT NULL CHECK (print_job_count > 0),
    terminal_state TEXT NOT NULL CHECK (terminal_state = 'reconciled'),
    terminal_at_utc TEXT NOT NULL,
    detailed_retired_at_utc TEXT NOT NULL,
    expires_at_utc TEXT NOT NULL
) STRICT;

CREATE INDEX IF NOT EXISTS
    ix_hybrid_edge_print_compact_receipts_expiry
ON hybrid_edge_print_compact_receipts_v1 (expires_at_utc);
""";

    /// <summary>
    /// INSERT OR IGNORE leaves an existing row untouched when the insert hits a constraint
    /// conflict. The timestamp comes from SQLite's strftime with millisecond precision rather than
    /// from .NET.
    /// </summary>
    internal const string CurrentMarkerSql = """
INSERT OR IGNORE INTO schema_migrations (id, applied_at_utc) VALUES ('20260822_0100_hybrid_edge_bridge_operation_retention_v1', strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
""";

    /// <summary>
    /// Lists the only trigger names IsCompatibleCommandJournalV2RetentionDeleteGuard accepts. Each
    /// name has a CREATE TRIGGER block in CurrentGuardTriggerSql. The comparison is ordinal, so
    /// letter case must match exactly.
    /// </summary>
    private static readonly HashSet<string> RetentionOverrideTriggerNames =
        new(StringComparer.Ordinal)
        {
            "trg_hybrid_edge_command_v2_journal_delete_guard",
            "trg_hybrid_edge_command_v2_pins_delete_guard",
            "trg_hybrid_edge_command_v2_protected_pins_delete_guard",
            "trg_hybrid_edge_command_v2_dependencies_delete_guard",
            "trg_hybrid_edge_command_v2_branch_authority_fence_delete",
            "trg_hybrid_edge_operation_bound_print_authority_delete_guard",
            "trg_hybrid_edge_overlay_canonicalization_delete_guard",
            "trg_hybrid_edge_operation_admission_v3_delete_guard",
            "trg_local_operation_bound_print_job_delete_guard",
            "trg_local_operation_bound_cloud_print_claim_delete_guard"
        };

    private const string GuardTriggerSql = CurrentGuardTriggerSql;

    /// <summary>
    /// Each trigger is dropped and then recreated, so ApplyAsync replaces any earlier definition.
    /// The CREATE TRIGGER ... ON a table fails if that table does not exist. A trigger raises
    /// unless its WHEN NOT condition is true, which means the condition describes when a delete is
    /// allowed. Example: deleting a journal row in state 'acked' passes only if the prune flag is
    /// '1' and a receipt matches its operation_id, receipt_id, idempotency_key, business_id and
    /// terminal_state. The admission trigger also refuses the row that a head still points to.
    /// RAISE(ROLLBACK) ends the whole transaction, while RAISE(ABORT) undoes only the failing
    /// statement.
    /// </summary>
    internal const string CurrentGuardTriggerSql = """
DROP TRIGGER IF EXISTS trg_hybrid_edge_command_v2_journal_delete_guard;CREATE TRIGGER trg_hybrid_edge_command_v2_journal_delete_guard
BEFORE DELETE ON hybrid_edge_command_v2_journal
WHEN NOT (
    EXISTS (
        SELECT 1
        FROM local_node_metadata
        WHERE key = 'hybrid_edge_retention_prune_in_progress_v1'
          AND value = '1')
    AND OLD.transport_state IN (
        'acked',
        'rejected',
        'dependency_rejected')
    AND EXISTS (
        SELECT 1
        FROM hybrid_edge_command_v2_compact_receipts AS receipt
        WHERE receipt.operation_id = OLD.operation_id
          AND receipt.receipt_id = OLD.receipt_id
          AND receipt.idempotency_key = OLD.idempotency_key
          AND receipt.business_id = OLD.business_id
          AND receipt.terminal_state = OLD.transport_state))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 command evidence requires controlled disposition');
END;
DROP TRIGGER IF EXISTS trg_hybrid_edge_command_v2_pins_delete_guard;CREATE TRIGGER trg_hybrid_edge_command_v2_pins_delete_guard
BEFORE DELETE ON hybrid_edge_command_v2_bundle_pins
WHEN NOT (
    EXISTS (
        SELECT 1
        FROM local_node_metadata
        WHERE key = 'hybrid_edge_retention_prune_in_progress_v1'
          AND value = '1')
    AND EXISTS (
        SELECT 1
        FROM hybrid_edge_command_v2_compact_receipts AS receipt
        WHERE receipt.operation_id = OLD.operation_id))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 pin evidence requires controlled disposition');
END;
DROP TRIGGER IF EXISTS
    trg_hybrid_edge_command_v2_protected_pins_delete_guard;CREATE TRIGGER trg_hybrid_edge_command_v2_protected_pins_delete_guard
BEFORE DELETE ON hybrid_edge_command_v2_protected_pins
WHEN NOT (
    EXISTS (
        SELECT 1
        FROM local_node_metadata
        WHERE key = 'hybrid_edge_retention_prune_in_progress_v1'
          AND value = '1')
    AND EXISTS (
        SELECT 1
        FROM hybrid_edge_command_v2_compact_receipts AS receipt
        WHERE receipt.operation_id = OLD.operation_id))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 protected cash pin evidence requires controlled disposition');
END;
DROP TRIGGER IF EXISTS
    trg_hybrid_edge_command_v2_dependencies_delete_guard;CREATE TRIGGER trg_hybrid_edge_command_v2_dependencies_delete_guard
BEFORE DELETE ON hybrid_edge_command_v2_dependencies
WHEN NOT (
    EXISTS (
        SELECT 1
        FROM local_node_metadata
        WHERE key = 'hybrid_edge_retention_prune_in_progress_v1'
          AND value = '1')
    AND EXISTS (
        SELECT 1
        FROM hybrid_edge_command_v2_compact_receipts AS receipt
        WHERE receipt.operation_id = OLD.operation_id))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 dependency evidence requires controlled disposition');
END;
DROP TRIGGER IF EXISTS
    trg_hybrid_edge_command_v2_branch_authority_fence_delete;
CREATE TRIGGER trg_hybrid_edge_command_v2_branch_authority_fence_delete
BEFORE DELETE ON hybrid_edge_command_v2_branch_authority_fence
WHEN NOT (
    EXISTS (
        SELECT 1
        FROM local_node_metadata
        WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
          AND value = '1')
    OR (
        EXISTS (
            SELECT 1
            FROM local_node_metadata
            WHERE key = 'hybrid_edge_retention_prune_in_progress_v1'
              AND value = '1')
        AND EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_compact_receipts AS receipt
            WHERE receipt.operation_id = OLD.operation_id)))
BEGIN
    SELECT RAISE(ROLLBACK,
        'branch authority command fence is immutable');
END;

DROP TRIGGER IF EXISTS
    trg_hybrid_edge_operation_bound_print_authority_delete_guard;
CREATE TRIGGER
    trg_hybrid_edge_operation_bound_print_authority_delete_guard
BEFORE DELETE ON
    hybrid_edge_operation_bound_print_authority_proof_v1
WHEN NOT (
    EXISTS (
        SELECT 1
        FROM local_node_metadata
        WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
          AND value = '1')
    OR (
        EXISTS (
            SELECT 1
            FROM local_node_metadata
            WHERE key = 'hybrid_edge_retention_prune_in_progress_v1'
              AND value = '1')
        AND EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_compact_receipts AS receipt
            WHERE receipt.operation_id = OLD.operation_id)))
BEGIN
    SELECT RAISE(
        ABORT,
        'operation-bound print authority proof is immutable');
END;

DROP TRIGGER IF EXISTS
    trg_hybrid_edge_overlay_canonicalization_delete_guard;
CREATE TRIGGER trg_hybrid_edge_overlay_canonicalization_delete_guard
BEFORE DELETE ON hybrid_edge_aggregate_overlay_canonicalizations
WHEN NOT (
    EXISTS (
        SELECT 1
        FROM local_node_metadata
        WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
          AND value = '1')
    OR (
        EXISTS (
            SELECT 1
            FROM local_node_metadata
            WHERE key = 'hybrid_edge_retention_prune_in_progress_v1'
              AND value = '1')
        AND EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_compact_receipts AS receipt
            WHERE receipt.operation_id = OLD.operation_id)))
BEGIN
    SELECT RAISE(ABORT,
        'hybrid_edge_overlay_canonicalization_immutable');
END;

DROP TRIGGER IF EXISTS
    trg_hybrid_edge_operation_admission_v3_delete_guard;
CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_delete_guard
BEFORE DELETE ON hybrid_edge_operation_admission_v3
WHEN NOT (
    EXISTS (
        SELECT 1
        FROM local_node_metadata
        WHERE key = 'hybrid_edge_retention_prune_in_progress_v1'
          AND value = '1')
    AND EXISTS (
        SELECT 1
        FROM hybrid_edge_command_v2_compact_receipts AS receipt
        WHERE receipt.operation_id = OLD.operation_id)
    AND NOT EXISTS (
        SELECT 1
        FROM hybrid_edge_operation_admission_v3_heads AS head
        WHERE head.latest_admission_record_sha256 =
            OLD.admission_record_sha256))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge operation admission proof cannot be deleted');
END;

DROP TRIGGER IF EXISTS trg_local_operation_bound_print_job_delete_guard;
CREATE TRIGGER trg_local_operation_bound_print_job_delete_guard
BEFORE DELETE ON hybrid_edge_local_operation_bound_print_jobs_v1
WHEN NOT (
    EXISTS (
        SELECT 1
        FROM local_node_metadata
        WHERE key = 'hybrid_edge_retention_prune_in_progress_v1'
          AND value = '1')
    AND OLD.state = 'reconciled'
    AND EXISTS (
        SELECT 1
        FROM hybrid_edge_print_compact_receipts_v1 AS receipt
        WHERE receipt.source_operation_id = OLD.source_operation_id))
BEGIN
    SELECT RAISE(
        ABORT,
        'local operation-bound print job requires controlled disposition');
END;

DROP TRIGGER IF EXISTS
    trg_local_operation_bound_cloud_print_claim_delete_guard;
CREATE TRIGGER
    trg_local_operation_bound_cloud_print_claim_delete_guard
BEFORE DELETE ON hybrid_edge_local_operation_bound_cloud_print_claims_v1
WHEN NOT (
    EXISTS (
        SELECT 1
        FROM local_node_metadata
        WHERE key = 'hybrid_edge_retention_prune_in_progress_v1'
          AND value = '1')
    AND EXISTS (
        SELECT 1
        FROM hybrid_edge_print_compact_receipts_v1 AS receipt
        WHERE receipt.source_operation_id = OLD.source_operation_id))
BEGIN
    SELECT RAISE(
        ABORT,
        'local operation-bound cloud print claim is immutable');
END;
""";

    /// <summary>
    /// Each tuple holds the sqlite_schema type, the stored object name, and the search text for
    /// ExtractSchemaStatement, which here equals the name. Triggers are not listed, so
    /// HasExactInstalledSchemaObjectsAsync does not compare them.
    /// </summary>
    private static readonly (string Type, string Name, string Sql)[]
        RetentionSchemaObjects =
        [
            ("table", CommandReceiptTable, CommandReceiptTable),
            (
                "index",
                "ix_hybrid_edge_command_v2_compact_receipts_expiry",
                "ix_hybrid_edge_command_v2_compact_receipts_expiry"),
            (
                "index",
                "ix_hybrid_edge_command_v2_compact_receipts_aggregate",
                "ix_hybrid_edge_command_v2_compact_receipts_aggregate"),
            ("table", PrintReceiptTable, PrintReceiptTable),
            (
                "index",
                "ix_hybrid_edge_print_compact_receipts_expiry",
                "ix_hybrid_edge_print_compact_receipts_expiry")
        ];

    private const string JournalRetentionDeleteGuardCreateSql = """
CREATE TRIGGER trg_hybrid_edge_command_v2_journal_delete_guard
BEFORE DELETE ON hybrid_edge_command_v2_journal
WHEN NOT (
    EXISTS (
        SELECT 1
        FROM local_node_metadata
        WHERE key = 'hybrid_edge_retention_prune_in_progress_v1'
          AND value = '1')
    AND OLD.transport_state IN (
        'acked',
        'rejected',
        'dependency_rejected')
    AND EXISTS (
        SELECT 1
        FROM hybrid_edge_command_v2_compact_receipts AS receipt
        WHERE receipt.operation_id = OLD.operation_id
          AND receipt.receipt_id = OLD.receipt_id
          AND receipt.idempotency_key = OLD.idempotency_key
          AND receipt.business_id = OLD.business_id
          AND receipt.terminal_state = OLD.transport_state))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 command evidence requires controlled disposition');
END;
""";

    private const string PinsRetentionDeleteGuardCreateSql = """
CREATE TRIGGER trg_hybrid_edge_command_v2_pins_delete_guard
BEFORE DELETE ON hybrid_edge_command_v2_bundle_pins
WHEN NOT (
    EXISTS (
        SELECT 1
        FROM local_node_metadata
        WHERE key = 'hybrid_edge_retention_prune_in_progress_v1'
          AND value = '1')
    AND EXISTS (
        SELECT 1
        FROM hybrid_edge_command_v2_compact_receipts AS receipt
        WHERE receipt.operation_id = OLD.operation_id))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 pin evidence requires controlled disposition');
END;
""";

    /// <summary>
    /// Holds the bare CREATE TRIGGER for the protected-pins guard with no preceding DROP. Running
    /// it where that trigger already exists fails with an error.
    /// </summary>
    internal const string ProtectedPinsRetentionDeleteGuardCreateSql = """
CREATE TRIGGER trg_hybrid_edge_command_v2_protected_pins_delete_guard
BEFORE DELETE ON hybrid_edge_command_v2_protected_pins
WHEN NOT (
    EXISTS (
        SELECT 1
        FROM local_node_metadata
        WHERE key = 'hybrid_edge_retention_prune_in_progress_v1'
          AND value = '1')
    AND EXISTS (
        SELECT 1
        FROM hybrid_edge_command_v2_compact_receipts AS receipt
        WHERE receipt.operation_id = OLD.operation_id))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 protected cash pin evidence requires controlled disposition');
END;
""";

    private const string DependenciesRetentionDeleteGuardCreateSql = """
CREATE TRIGGER trg_hybrid_edge_command_v2_dependencies_delete_guard
BEFORE DELETE ON hybrid_edge_command_v2_dependencies
WHEN NOT (
    EXISTS (
        SELECT 1
        FROM local_node_metadata
        WHERE key = 'hybrid_edge_retention_prune_in_progress_v1'
          AND value = '1')
    AND EXISTS (
        SELECT 1
        FROM hybrid_edge_command_v2_compact_receipts AS receipt
        WHERE receipt.operation_id = OLD.operation_id))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 dependency evidence requires controlled disposition');
END;
""";

    /// <summary>
    /// Returns true only for a stored object of type "trigger" whose name is on the allowlist and
    /// whose SQL, after normalization, equals that trigger's CREATE block in
    /// CurrentGuardTriggerSql.
    /// </summary>
    internal static bool IsCompatibleCommandJournalV2RetentionDeleteGuard(
        string triggerName,
        string storedType,
        string storedSql)
    {
        // The comparison is ordinal and case-sensitive, so any type other than exactly "trigger"
        // is rejected before the name is looked at.
        if (!string.Equals(
            storedType,
            "trigger",
            StringComparison.Ordinal))
        {
            return false;
        }
        if (!RetentionOverrideTriggerNames.Contains(triggerName))
            return false;
        // Singleline lets .*? cross line breaks, and being lazy it stops at the first END followed
        // by optional whitespace and ';', which closes exactly one trigger body. The \b after the
        // escaped name stops a name from matching a longer name that starts with it, because '_'
        // is a word character and leaves no boundary there. DROP lines never match because they do
        // not contain CREATE.
        var match = System.Text.RegularExpressions.Regex.Match(
            CurrentGuardTriggerSql,
            @"CREATE\s+TRIGGER\s+" +
            System.Text.RegularExpressions.Regex.Escape(triggerName) +
            @"\b.*?\bEND\s*;",
            System.Text.RegularExpressions.RegexOptions.Singleline |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        // A name on the allowlist with no block in the template yields no match and returns false
        // rather than throwing. The stored text lacks the trailing ';', and NormalizeSchemaSql
        // strips semicolons from both sides.
        return match.Success &&
               string.Equals(
                   NormalizeSchemaSql(storedSql),
                   NormalizeSchemaSql(match.Value),
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// Both checks run through the caller's transaction, so they see changes that transaction has
    /// not yet committed.
    /// </summary>
    internal static async Task<bool> HasExactInstalledSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Microsoft.Data.Sqlite refuses to run a command without its Transaction set while the
        // connection has a pending transaction. That is why every command here is bound to the
        // transaction passed in.
        await using (var marker = connection.CreateCommand())
        {
            marker.Transaction = transaction;
            marker.CommandText =
                "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
            marker.Parameters.AddWithValue("$id", MigrationId);
            // COUNT(*) comes back as a 64-bit integer and is narrowed with Convert.ToInt32. A
            // count of 0, or any count other than 1, reports the schema as not installed.
            if (Convert.ToInt32(
                    await marker.ExecuteScalarAsync(cancellationToken)
                        .ConfigureAwait(false)) != 1)
            {
                return false;
            }
        }
        return await HasExactInstalledSchemaObjectsAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one sqlite_schema lookup per object and returns false at the first mismatch. An object
    /// counts as installed only if exactly one row has its name, the row's sql is not NULL, the
    /// type matches, and the normalized SQL equals the template statement. Names are compared
    /// exactly as stored.
    /// </summary>
    internal static async Task<bool> HasExactInstalledSchemaObjectsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        foreach (var (type, name, sourceKey) in RetentionSchemaObjects)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "SELECT type, sql FROM sqlite_schema WHERE name = $name;";
            command.Parameters.AddWithValue("$name", name);
            await using var reader = await command.ExecuteReaderAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            // The checks run left to right and stop at the first failure. A missing row ends the
            // check before the columns are read, and SQLite stores NULL sql for automatically
            // created indexes. The final ReadAsync runs only after every other check has passed,
            // and it rejects a second row with the same name.
            if (!await reader.ReadAsync(cancellationToken)
                    .ConfigureAwait(false) ||
                reader.IsDBNull(1) ||
                !string.Equals(reader.GetString(0), type,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    NormalizeSchemaSql(reader.GetString(1)),
                    NormalizeSchemaSql(ExtractSchemaStatement(sourceKey)),
                    StringComparison.Ordinal) ||
                await reader.ReadAsync(cancellationToken)
                    .ConfigureAwait(false))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Finds the first occurrence of prefix in CurrentReceiptSchemaSql, searches backward for the
    /// nearest "CREATE " before it, and returns the text from there to the next ';' inclusive. For
    /// the command receipt table name, the first hit lies in its CREATE TABLE line, so the slice
    /// runs through ") STRICT;". For an index name, the slice is the CREATE INDEX statement through
    /// its closing ';'.
    /// </summary>
    private static string ExtractSchemaStatement(string prefix)
    {
        var start = CurrentReceiptSchemaSql.IndexOf(
            prefix,
            StringComparison.Ordinal);
        var createAt = start < 0
            ? -1
            : CurrentReceiptSchemaSql.LastIndexOf(
                "CREATE ",
                start,
                StringComparison.Ordinal);
        var semicolon = createAt < 0
            ? -1
            : CurrentReceiptSchemaSql.IndexOf(';', createAt);
        // A prefix absent from the template, or a template with no ';' after the found CREATE,
        // throws InvalidOperationException instead of comparing against partial text.
        if (createAt < 0 || semicolon <= createAt)
        {
            throw new InvalidOperationException(
                "The retention schema template is incomplete.");
        }
        return CurrentReceiptSchemaSql[createAt..(semicolon + 1)];
    }

    /// <summary>
    /// Ordering matters here. The cloud-claim migration runs first and outside this transaction, so
    /// its changes stay even if the steps below fail. The receipt tables, the trigger replacement
    /// and the marker then commit together or not at all, so a marker row never exists without its
    /// objects.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        await HybridEdgeLocalOperationBoundPrintCloudClaimMigrationV1
            .ApplyAsync(connection, cancellationToken)
            .ConfigureAwait(false);
        // BeginTransaction binds the transaction to this connection, and each command below must
        // reference it.
        await using var transaction = connection.BeginTransaction();
        try
        {
            await ExecuteAsync(
                connection,
                transaction,
                SchemaSql,
                cancellationToken).ConfigureAwait(false);
            // Runs after the receipt tables exist, and replaces every guard trigger even when the
            // receipt objects were already present.
            await ExecuteAsync(
                connection,
                transaction,
                CurrentGuardTriggerSql,
                cancellationToken).ConfigureAwait(false);
            await using (var marker = connection.CreateCommand())
            {
                marker.Transaction = transaction;
                marker.CommandText =
                    "INSERT OR IGNORE INTO schema_migrations (id, applied_at_utc)" +
                    "\nVALUES ($migrationId, $appliedAtUtc);";
                marker.Parameters.AddWithValue(
                    "$migrationId",
                    MigrationId);
                // Writes the UTC time with seven fractional second digits and a trailing 'Z'. This
                // format differs from the millisecond strftime form in CurrentMarkerSql.
                marker.Parameters.AddWithValue(
                    "$appliedAtUtc",
                    DateTimeOffset.UtcNow.UtcDateTime.ToString(
                        "yyyy-MM-ddTHH:mm:ss.fffffffZ"));
                await marker.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
                // The commit sits inside the marker block, after the marker insert, so all three
                // steps become visible at once.
                await transaction.CommitAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch
        {
            // CancellationToken.None keeps a cancelled caller token from skipping the rollback.
            // The bare throw then rethrows the original exception unchanged.
            await transaction
                .RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Microsoft.Data.Sqlite runs each statement in CommandText in turn, which lets a single call
    /// carry a whole multi-statement script such as SchemaSql or CurrentGuardTriggerSql.
    /// </summary>
    private static async Task ExecuteAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Removes every whitespace character and every ';', then deletes "IFNOTEXISTS", so template
    /// and stored text compare equal whether or not they have that clause or differ in layout.
    /// Example: "CREATE INDEX IF NOT EXISTS\n ix_a ON t (c);" becomes "CREATEINDEXix_aONt(c)".
    /// Spaces inside quoted strings are removed too. Letter case is kept, so keyword case still has
    /// to match.
    /// </summary>
    private static string NormalizeSchemaSql(string sql)
    {
        var chars = sql
            .Where(character => !char.IsWhiteSpace(character) &&
                                character != ';')
            .ToArray();
        return new string(chars).Replace(
            "IFNOTEXISTS",
            string.Empty,
            StringComparison.Ordinal);
    }
}
