/*
 * Defines the SQLite table and four triggers that keep one repair record per conflicted command,
 * and that record is what lets the command's journal row move from quarantined to rejected.
 * CreateSql builds the table and triggers, and RequiredSchemaObjects lists their names so the
 * schema can be checked by name. The repair row must be inserted first. The insert trigger checks
 * it against the journal, the dispatch attempts and the dispatch claims, and the journal
 * transition trigger then needs that row before it allows the state change. Once inserted, a row
 * cannot be updated, and it can be deleted only while a tenant-reset flag is set.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Append-only offline repair evidence for a server-canonical command
/// conflict. It resolves a dispatch conflict without reopening or rewriting
/// the immutable command, response, attempt, or journal evidence.
/// </summary>
internal static class HybridEdgeCommandConflictRepairSchemaV1 {
    /// <summary>
    /// CreateSql writes this name as a literal instead of using the constant, so a rename must
    /// change both. operation_id, receipt_id, attempt_id and resolution_sha256 are each UNIQUE, so
    /// an operation gets at most one repair row, and a second insert fails even if its evidence
    /// still matches the journal. business_id, local_sequence and resolver_role_version must be
    /// above zero, and dependent_command_count may be zero but not negative.
    /// </summary>
    internal const string TableName =
        "hybrid_edge_command_v2_conflict_repairs_v1";
    /// <summary>
    /// This BEFORE UPDATE trigger raises on every update of a repair row, whatever the columns or
    /// values. RAISE(ROLLBACK) aborts the whole enclosing transaction, not just the statement, so
    /// earlier work in the same transaction is undone too.
    /// </summary>
    internal const string ImmutableTriggerName =
        "trg_he_command_conflict_repair_immutable_v1";
    /// <summary>
    /// The BEFORE DELETE guard lets a delete through only while local_node_metadata has the key
    /// hybrid_edge_tenant_reset_in_progress_v1 with the text value '1'. If that row is missing or
    /// holds any other value, the delete raises and the transaction rolls back.
    /// </summary>
    internal const string DeleteGuardTriggerName =
        "trg_he_command_conflict_repair_delete_guard_v1";
    /// <summary>
    /// Rejects a repair row unless a journal row for the same operation matches it on receipt,
    /// business, node, command type, aggregate type and id, local sequence and result hash. It also
    /// requires that required_repair_permission equal the permission derived from command_type. The
    /// CASE is read top to bottom, so 'order.refunded' or 'order.discount-x' gets
    /// CanApproveCashDifference before the general 'order.*' arm can give CanCancelOrder, and
    /// 'table.moved' gets CanCancelOrder. A type that matches no arm gives NULL, which equals
    /// nothing, so that insert always fails.
    /// </summary>
    internal const string InsertValidationTriggerName =
        "trg_he_command_conflict_repair_validate_insert_v1";
    /// <summary>
    /// Only acts on a journal change from quarantined to rejected. That change needs
    /// last_error_code to go from the conflict code to the repaired code, retry_count to stay the
    /// same, and next_attempt_at_utc, cloud_receipt_id and server_watermark to be NULL. It also
    /// needs a repair row that matches the journal's identity and whose resolved_at_utc equals the
    /// new updated_at_utc. So the caller inserts the repair first and then writes that exact string
    /// into updated_at_utc. The trigger fires only when transport_state appears in the UPDATE's SET
    /// list.
    /// </summary>
    internal const string JournalTransitionTriggerName =
        "trg_he_command_conflict_repair_journal_transition_v1";
    /// <summary>
    /// This is the only value the resolution_type CHECK accepts. The SQL repeats it as a literal,
    /// so an insert with any other text fails.
    /// </summary>
    internal const string ResolutionType =
        "cloud_canonical_accepted_after_manual_compensation";
    /// <summary>
    /// For an insert to pass, the journal row must be quarantined with this code and have no cloud
    /// receipt or watermark. Its dispatch attempt must be terminal with disposition 'conflict' and
    /// have the highest attempt_number for the operation. The attempt's rejection code, response
    /// hash, signing key id, signature and protected hash must match the repair row's. Any dispatch
    /// claim row for the operation also blocks the insert, and the transition trigger expects this
    /// code as the old value.
    /// </summary>
    internal const string ConflictJournalErrorCode =
        "hybrid_edge_v2_dispatch_conflict";
    /// <summary>
    /// The journal row must take this code when it moves from quarantined to rejected, and the
    /// transition trigger refuses the move with any other new code. The SQL repeats it as a
    /// literal.
    /// </summary>
    internal const string RepairedJournalErrorCode =
        "hybrid_edge_v2_conflict_repaired";

    /// <summary>
    /// repair_id and attempt_id must be 36 lowercase hex characters grouped 8-4-4-4-12. Text ids
    /// are 1 to 128 characters, or up to 256 for operation_id and aggregate_id, trimmed, with no
    /// NUL, tab, LF or CR. Codes and permissions allow only letters, digits and _ . : -, and hashes
    /// are 64 lowercase hex digits. The signature is 16 to 2048 letters, digits, '-' or '_'.
    /// resolved_at_utc is a 28-character date, 'T', time with seven fractional digits and 'Z', and
    /// datetime() must parse its first 19 characters, so a month of 13 fails.
    /// </summary>
    internal const string CreateSql = """
        CREATE TABLE hybrid_edge_command_v2_conflict_repairs_v1 (
            repair_id TEXT PRIMARY KEY
                CHECK (
                    length(repair_id) = 36 AND
                    repair_id = lower(repair_id) AND
                    substr(repair_id, 9, 1) = '-' AND
                    substr(repair_id, 14, 1) = '-' AND
                    substr(repair_id, 19, 1) = '-' AND
                    substr(repair_id, 24, 1) = '-' AND
                    length(replace(repair_id, '-', '')) = 32 AND
                    replace(repair_id, '-', '')
                        NOT GLOB '*[^0-9a-f]*' AND
                    repair_id <>
                        '00000000-0000-0000-0000-000000000000'),
            operation_id TEXT NOT NULL UNIQUE
                CHECK (
                    length(operation_id) BETWEEN 1 AND 256 AND
                    operation_id = trim(operation_id) AND
                    instr(operation_id, char(0)) = 0 AND
                    instr(operation_id, char(9)) = 0 AND
                    instr(operation_id, char(10)) = 0 AND
                    instr(operation_id, char(13)) = 0),
            receipt_id TEXT NOT NULL UNIQUE
                CHECK (
                    length(receipt_id) BETWEEN 1 AND 128 AND
                    receipt_id = trim(receipt_id) AND
                    instr(receipt_id, char(0)) = 0 AND
                    instr(receipt_id, char(9)) = 0 AND
                    instr(receipt_id, char(10)) = 0 AND
                    instr(receipt_id, char(13)) = 0),
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            node_id TEXT NOT NULL
                CHECK (
                    length(node_id) BETWEEN 1 AND 128 AND
                    node_id = trim(node_id) AND
                    instr(node_id, char(0)) = 0 AND
                    instr(node_id, char(9)) = 0 AND
                    instr(node_id, char(10)) = 0 AND
                    instr(node_id, char(13)) = 0),
            command_type TEXT NOT NULL
                CHECK (
                    length(command_type) BETWEEN 1 AND 128 AND
                    command_type = trim(command_type) AND
                    command_type NOT GLOB '*[^A-Za-z0-9_.:-]*'),
            aggregate_type TEXT NOT NULL
                CHECK (
                    length(aggregate_type) BETWEEN 1 AND 128 AND
                    aggregate_type = trim(aggregate_type) AND
                    aggregate_type NOT GLOB '*[^A-Za-z0-9_.:-]*'),
            aggregate_id TEXT NOT NULL
                CHECK (
                    length(aggregate_id) BETWEEN 1 AND 256 AND
                    aggregate_id = trim(aggregate_id) AND
                    instr(aggregate_id, char(0)) = 0 AND
                    instr(aggregate_id, char(9)) = 0 AND
                    instr(aggregate_id, char(10)) = 0 AND
                    instr(aggregate_id, char(13)) = 0),
            local_sequence INTEGER NOT NULL CHECK (local_sequence > 0),
            attempt_id TEXT NOT NULL UNIQUE
                CHECK (
                    length(attempt_id) = 36 AND
                    attempt_id = lower(attempt_id) AND
                    substr(attempt_id, 9, 1) = '-' AND
                    substr(attempt_id, 14, 1) = '-' AND
                    substr(attempt_id, 19, 1) = '-' AND
                    substr(attempt_id, 24, 1) = '-' AND
                    length(replace(attempt_id, '-', '')) = 32 AND
                    replace(attempt_id, '-', '')
                        NOT GLOB '*[^0-9a-f]*' AND
                    attempt_id <>
                        '00000000-0000-0000-0000-000000000000'),
            conflict_reason_code TEXT NOT NULL
                CHECK (
                    length(conflict_reason_code) BETWEEN 1 AND 128 AND
                    conflict_reason_code = trim(conflict_reason_code) AND
                    conflict_reason_code
                        NOT GLOB '*[^A-Za-z0-9_.:-]*'),
            conflict_response_sha256 TEXT NOT NULL
                CHECK (
                    length(conflict_response_sha256) = 64 AND
                    conflict_response_sha256 =
                        lower(conflict_response_sha256) AND
                    conflict_response_sha256
                        NOT GLOB '*[^0-9a-f]*'),
            conflict_response_signing_key_id TEXT NOT NULL
                CHECK (
                    length(conflict_response_signing_key_id)
                        BETWEEN 1 AND 128 AND
                    conflict_response_signing_key_id =
                        trim(conflict_response_signing_key_id) AND
                    instr(conflict_response_signing_key_id, char(0)) = 0 AND
                    instr(conflict_response_signing_key_id, char(9)) = 0 AND
                    instr(conflict_response_signing_key_id, char(10)) = 0 AND
                    instr(conflict_response_signing_key_id, char(13)) = 0),
            conflict_response_signature TEXT NOT NULL
                CHECK (
                    length(conflict_response_signature)
                        BETWEEN 16 AND 2048 AND
                    conflict_response_signature
                        NOT GLOB '*[^-A-Za-z0-9_]*'),
            protected_conflict_response_sha256 TEXT NOT NULL
                CHECK (
                    length(protected_conflict_response_sha256) = 64 AND
                    protected_conflict_response_sha256 =
                        lower(protected_conflict_response_sha256) AND
                    protected_conflict_response_sha256
                        NOT GLOB '*[^0-9a-f]*'),
            deterministic_result_hash TEXT NOT NULL
                CHECK (
                    length(deterministic_result_hash) = 64 AND
                    deterministic_result_hash =
                        lower(deterministic_result_hash) AND
                    deterministic_result_hash
                        NOT GLOB '*[^0-9a-f]*'),
            dependent_command_count INTEGER NOT NULL
                CHECK (dependent_command_count >= 0),
            resolution_type TEXT NOT NULL
                CHECK (
                    resolution_type =
                        'cloud_canonical_accepted_after_manual_compensation'),
            required_repair_permission TEXT NOT NULL
                CHECK (
                    length(required_repair_permission)
                        BETWEEN 1 AND 128 AND
                    required_repair_permission =
                        trim(required_repair_permission) AND
                    required_repair_permission
                        NOT GLOB '*[^A-Za-z0-9_.:-]*'),
            resolver_device_id TEXT NOT NULL
                CHECK (
                    length(resolver_device_id) BETWEEN 1 AND 128 AND
                    resolver_device_id = trim(resolver_device_id) AND
                    instr(resolver_device_id, char(0)) = 0 AND
                    instr(resolver_device_id, char(9)) = 0 AND
                    instr(resolver_device_id, char(10)) = 0 AND
                    instr(resolver_device_id, char(13)) = 0),
            resolver_user_id TEXT NOT NULL
                CHECK (
                    length(resolver_user_id) BETWEEN 1 AND 128 AND
                    resolver_user_id = trim(resolver_user_id) AND
                    instr(resolver_user_id, char(0)) = 0 AND
                    instr(resolver_user_id, char(9)) = 0 AND
                    instr(resolver_user_id, char(10)) = 0 AND
                    instr(resolver_user_id, char(13)) = 0),
            resolver_role_version INTEGER NOT NULL
                CHECK (resolver_role_version > 0),
            resolved_at_utc TEXT NOT NULL
                CHECK (
                    length(resolved_at_utc) = 28 AND
                    resolved_at_utc GLOB
                        '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(substr(resolved_at_utc, 1, 19) || 'Z')
                        IS NOT NULL),
            resolution_sha256 TEXT NOT NULL UNIQUE
                CHECK (
                    length(resolution_sha256) = 64 AND
                    resolution_sha256 = lower(resolution_sha256) AND
                    resolution_sha256 NOT GLOB '*[^0-9a-f]*')
        );

        CREATE TRIGGER trg_he_command_conflict_repair_immutable_v1
        BEFORE UPDATE
        ON hybrid_edge_command_v2_conflict_repairs_v1
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge command conflict repair is immutable');
        END;

        CREATE TRIGGER trg_he_command_conflict_repair_delete_guard_v1
        BEFORE DELETE
        ON hybrid_edge_command_v2_conflict_repairs_v1
        WHEN NOT EXISTS (
            SELECT 1
            FROM local_node_metadata
            WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
              AND value = '1')
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge command conflict repair requires controlled retention');
        END;

        CREATE TRIGGER trg_he_command_conflict_repair_validate_insert_v1
        BEFORE INSERT
        ON hybrid_edge_command_v2_conflict_repairs_v1
        WHEN NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_journal AS journal
            JOIN hybrid_edge_command_v2_dispatch_attempts AS attempt
              ON attempt.operation_id = journal.operation_id
            WHERE journal.operation_id = NEW.operation_id
              AND journal.receipt_id = NEW.receipt_id
              AND journal.business_id = NEW.business_id
              AND journal.node_id = NEW.node_id
              AND journal.command_type = NEW.command_type
              AND journal.aggregate_type = NEW.aggregate_type
              AND journal.aggregate_id = NEW.aggregate_id
              AND journal.local_sequence = NEW.local_sequence
              AND journal.deterministic_result_hash =
                    NEW.deterministic_result_hash
              AND journal.transport_state = 'quarantined'
              AND journal.last_error_code =
                    'hybrid_edge_v2_dispatch_conflict'
              AND journal.cloud_receipt_id IS NULL
              AND journal.server_watermark IS NULL
              AND attempt.attempt_id = NEW.attempt_id
              AND attempt.attempt_state = 'terminal'
              AND attempt.response_disposition = 'conflict'
              AND attempt.rejection_code = NEW.conflict_reason_code
              AND attempt.response_sha256 =
                    NEW.conflict_response_sha256
              AND attempt.response_signing_key_id =
                    NEW.conflict_response_signing_key_id
              AND attempt.response_signature =
                    NEW.conflict_response_signature
              AND attempt.protected_response_sha256 =
                    NEW.protected_conflict_response_sha256
              AND attempt.cloud_receipt_id IS NULL
              AND attempt.server_watermark IS NULL
              AND attempt.attempt_number = (
                    SELECT MAX(current_attempt.attempt_number)
                    FROM hybrid_edge_command_v2_dispatch_attempts
                        AS current_attempt
                    WHERE current_attempt.operation_id =
                        journal.operation_id)
              AND NOT EXISTS (
                    SELECT 1
                    FROM hybrid_edge_command_v2_dispatch_claims AS claim
                    WHERE claim.operation_id = journal.operation_id)
              AND NEW.required_repair_permission = CASE
                    WHEN journal.command_type GLOB 'payment.*'
                      OR journal.command_type = 'cash-shift.lifecycle'
                      OR journal.command_type = 'cash-movement.created'
                      OR journal.command_type = 'order.refunded'
                      OR journal.command_type GLOB 'order.discount-*'
                      OR journal.command_type GLOB 'order.campaign-*'
                        THEN 'CanApproveCashDifference'
                    WHEN journal.command_type GLOB 'inventory.*'
                        THEN 'Permissions.Inventory.Adjust'
                    WHEN journal.command_type GLOB 'kitchen.*'
                        THEN 'CanManageKitchen'
                    WHEN journal.command_type GLOB 'delivery.*'
                        THEN 'CanManageDelivery'
                    WHEN journal.command_type GLOB 'customer.*'
                        THEN 'CanManageBusinessSettings'
                    WHEN journal.command_type = 'receipt.print-requested'
                        THEN 'Permissions.Printers.TriggerReceipts'
                    WHEN journal.command_type GLOB 'order.*'
                      OR journal.command_type GLOB 'table.*'
                        THEN 'CanCancelOrder'
                    ELSE NULL
                  END)
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge command conflict repair evidence is invalid');
        END;

        CREATE TRIGGER
            trg_he_command_conflict_repair_journal_transition_v1
        BEFORE UPDATE OF transport_state
        ON hybrid_edge_command_v2_journal
        WHEN OLD.transport_state = 'quarantined'
          AND NEW.transport_state = 'rejected'
          AND NOT (
              OLD.last_error_code = 'hybrid_edge_v2_dispatch_conflict' AND
              NEW.last_error_code = 'hybrid_edge_v2_conflict_repaired' AND
              NEW.retry_count = OLD.retry_count AND
              NEW.next_attempt_at_utc IS NULL AND
              NEW.cloud_receipt_id IS NULL AND
              NEW.server_watermark IS NULL AND
              EXISTS (
                  SELECT 1
                  FROM hybrid_edge_command_v2_conflict_repairs_v1 AS repair
                  WHERE repair.operation_id = NEW.operation_id
                    AND repair.receipt_id = NEW.receipt_id
                    AND repair.business_id = NEW.business_id
                    AND repair.node_id = NEW.node_id
                    AND repair.command_type = NEW.command_type
                    AND repair.aggregate_type = NEW.aggregate_type
                    AND repair.aggregate_id = NEW.aggregate_id
                    AND repair.local_sequence = NEW.local_sequence
                    AND repair.deterministic_result_hash =
                        NEW.deterministic_result_hash
                    AND repair.resolved_at_utc = NEW.updated_at_utc))
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge command conflict repair transition is invalid');
        END;
        """;

    /// <summary>
    /// Names the table and its four triggers in creation order so a schema check can confirm each
    /// one exists. The transition trigger is defined on hybrid_edge_command_v2_journal, not on the
    /// repair table, so a lookup by this table's name alone would not find it.
    /// </summary>
    internal static readonly string[] RequiredSchemaObjects =
    [
        TableName,
        ImmutableTriggerName,
        DeleteGuardTriggerName,
        InsertValidationTriggerName,
        JournalTransitionTriggerName
    ];
}
