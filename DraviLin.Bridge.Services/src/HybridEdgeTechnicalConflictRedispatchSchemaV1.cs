/*
 * Builds the SQLite script for an append-only table of authorizations that let one quarantined
 * Edge V2 payment command be sent again after a specific signed terminal conflict, and for the
 * triggers that guard and react to that redispatch. A row can be inserted only when the journal
 * row, its latest dispatch attempt, its permission evidence and exactly one discarded overlay all
 * agree with it. Updates to the table always roll back, and deletes pass only while a tenant-reset
 * flag is set. The journal's transition trigger is replaced so that quarantined may move to
 * pending only when a matching authorization has authorized_at_utc equal to the row's new
 * updated_at_utc, and an after-update trigger then reactivates the discarded overlays. Callers
 * must therefore insert the authorization first and then update the journal with that same
 * timestamp.
 */
using System.Security.Cryptography;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Schema fragments for the Edge V2 technical conflict redispatch
/// authorization migration.
///
/// The fragments are concatenated as they stand, without separators, into
/// <see cref="CurrentSchemaSql"/>.
/// </summary>
internal static class HybridEdgeTechnicalConflictRedispatchSchemaV1
{
    /// <summary>
    /// Identifier for this migration; the SQL text in CurrentSchemaSql neither contains nor records
    /// it.
    /// </summary>
    internal const string MigrationId =
        "20260825_0100_technical_conflict_redispatch_v1";

    /// <summary>
    /// Must equal the table name written literally in the SQL fragments below; the raw strings do
    /// not interpolate this constant, so renaming one without the other splits them.
    /// </summary>
    internal const string TableName =
        "hybrid_edge_command_v2_technical_redispatch_authorizations_v1";

    /// <summary>
    /// BEFORE UPDATE with no WHEN clause, so an update of any column rolls back; RAISE(ROLLBACK)
    /// ends the whole transaction, not just the statement.
    /// </summary>
    internal const string ImmutableTriggerName =
        "trg_he_technical_redispatch_authorization_immutable_v1";

    /// <summary>
    /// A delete rolls back unless local_node_metadata holds the key
    /// 'hybrid_edge_tenant_reset_in_progress_v1' with the text value '1'; any other value, or a
    /// missing row, blocks the delete.
    /// </summary>
    internal const string DeleteGuardTriggerName =
        "trg_he_technical_redispatch_authorization_delete_guard_v1";

    /// <summary>
    /// The insert passes only if all of these hold. The journal row is quarantined with
    /// 'hybrid_edge_v2_dispatch_conflict' and has no cloud receipt or watermark. The named attempt
    /// is the highest-numbered one, is terminal, and has disposition 'conflict' with the same
    /// rejection code, signed response and request hashes. The proof hash equals the conflict
    /// response hash. authorized_at_utc is not earlier than terminalized_at_utc. There are no
    /// claims, dependents or conflict repairs. Every overlay for the operation matches the journal
    /// identity, is discarded, and there is exactly one.
    /// </summary>
    internal const string InsertValidationTriggerName =
        "trg_he_technical_redispatch_authorization_validate_insert_v1";

    /// <summary>
    /// A second BEFORE UPDATE trigger on the journal. It applies only to the quarantined-to-pending
    /// step and adds field-level checks that the replaced transport trigger does not make.
    /// </summary>
    internal const string JournalTransitionTriggerName =
        "trg_he_technical_redispatch_journal_transition_v1";

    /// <summary>
    /// Fires AFTER the journal update has passed both BEFORE triggers, so overlays are reactivated
    /// only for a redispatch that was accepted.
    /// </summary>
    internal const string OverlayReactivationTriggerName =
        "trg_he_technical_redispatch_overlay_reactivate_v1";

    /// <summary>
    /// The same literal is pinned by the CHECK on conflict_reason_code, and the insert trigger
    /// compares it with attempt.rejection_code. Attempts rejected for any other reason can never be
    /// authorized.
    /// </summary>
    internal const string EligibleConflictReasonCode =
        "edge_payment_operational_contract_invalid";

    /// <summary>
    /// The CHECK on redispatch_reason_code accepts only this exact value.
    /// </summary>
    internal const string RedispatchReasonCode =
        "technical_contract_remediated";

    /// <summary>
    /// The CHECK on required_authorization_permission accepts only this exact value.
    /// </summary>
    internal const string RequiredCashPermission =
        "CanApproveCashDifference";

    /// <summary>
    /// The journal transition trigger requires NEW.last_error_code to take this value when the row
    /// moves from quarantined to pending. The old value must be 'hybrid_edge_v2_dispatch_conflict'.
    /// </summary>
    internal const string PendingJournalErrorCode =
        "hybrid_edge_v2_technical_redispatch_authorized";

    /// <summary>
    /// The table and the five triggers this migration creates under its own names, listed in the
    /// order the SQL creates them.
    /// </summary>
    internal static readonly string[] RequiredSchemaObjects =
    [
        TableName,
        ImmutableTriggerName,
        DeleteGuardTriggerName,
        InsertValidationTriggerName,
        JournalTransitionTriggerName,
        OverlayReactivationTriggerName
    ];

    /// <summary>
    /// The table uses IF NOT EXISTS, so rerunning leaves an existing table as it is, while its
    /// triggers are dropped and recreated. authorization_id must be a lowercase 8-4-4-4-12 hex UUID
    /// that is not all zeros; the hyphens sit at 1-based positions 9, 14, 19 and 24. Each hash
    /// column must be 64 lowercase hex characters. authorized_at_utc must be 28 characters, as in
    /// 2000-01-01T00:00:00.0000000Z (10+1+8+1+7+1). This fixed width lets the insert trigger
    /// compare it with terminalized_at_utc as text. UNIQUE on operation_id allows one authorization
    /// row per operation.
    /// </summary>
    private const string TableAndValidationSql =
        """
CREATE TABLE IF NOT EXISTS hybrid_edge_command_v2_technical_redispatch_authorizations_v1 (
    authorization_id TEXT PRIMARY KEY
        CHECK (
            length(authorization_id) = 36 AND
            authorization_id = lower(authorization_id) AND
            substr(authorization_id, 9, 1) = '-' AND
            substr(authorization_id, 14, 1) = '-' AND
            substr(authorization_id, 19, 1) = '-' AND
            substr(authorization_id, 24, 1) = '-' AND
            length(replace(authorization_id, '-', '')) = 32 AND
            replace(authorization_id, '-', '')
                NOT GLOB '*[^0-9a-f]*' AND
            authorization_id <>
                '00000000-0000-0000-0000-000000000000'),
    operation_id TEXT NOT NULL UNIQUE,
    receipt_id TEXT NOT NULL UNIQUE,
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    node_id TEXT NOT NULL,
    command_type TEXT NOT NULL CHECK (command_type IN (
        'payment.manual-created',
        'payment.cash-created')),
    aggregate_type TEXT NOT NULL CHECK (aggregate_type = 'order'),
    aggregate_id TEXT NOT NULL,
    local_sequence INTEGER NOT NULL UNIQUE
        CHECK (local_sequence > 0),
    prior_attempt_id TEXT NOT NULL UNIQUE,
    prior_attempt_number INTEGER NOT NULL
        CHECK (prior_attempt_number > 0),
    conflict_reason_code TEXT NOT NULL
        CHECK (
            conflict_reason_code =
                'edge_payment_operational_contract_invalid'),
    conflict_response_sha256 TEXT NOT NULL,
    conflict_response_signing_key_id TEXT NOT NULL,
    conflict_response_signature TEXT NOT NULL,
    protected_conflict_response_sha256 TEXT NOT NULL,
    original_request_sha256 TEXT NOT NULL,
    protected_original_request_sha256 TEXT NOT NULL,
    deterministic_result_hash TEXT NOT NULL,
    original_required_user_permissions_json TEXT NOT NULL
        CHECK (
            length(original_required_user_permissions_json)
                BETWEEN 3 AND 512),
    original_required_user_permissions_sha256 TEXT NOT NULL,
    conflict_response_protection_key_id TEXT NOT NULL,
    not_applied_proof_kind TEXT NOT NULL
        CHECK (
            not_applied_proof_kind =
                'signed_terminal_conflict'),
    not_applied_proof_sha256 TEXT NOT NULL,
    required_authorization_permission TEXT NOT NULL
        CHECK (
            required_authorization_permission =
                'CanApproveCashDifference'),
    authorizer_device_id TEXT NOT NULL,
    authorizer_user_id TEXT NOT NULL,
    authorizer_role_version INTEGER NOT NULL
        CHECK (authorizer_role_version > 0),
    redispatch_reason_code TEXT NOT NULL
        CHECK (
            redispatch_reason_code =
                'technical_contract_remediated'),
    authorized_at_utc TEXT NOT NULL,
    authorization_sha256 TEXT NOT NULL UNIQUE,
    CHECK (length(operation_id) BETWEEN 1 AND 256),
    CHECK (length(receipt_id) BETWEEN 1 AND 128),
    CHECK (length(node_id) BETWEEN 1 AND 128),
    CHECK (length(aggregate_id) BETWEEN 1 AND 256),
    CHECK (length(conflict_response_signing_key_id) BETWEEN 1 AND 128),
    CHECK (length(conflict_response_signature) BETWEEN 16 AND 2048),
    CHECK (length(conflict_response_protection_key_id) BETWEEN 1 AND 128),
    CHECK (length(authorizer_device_id) BETWEEN 1 AND 128),
    CHECK (length(authorizer_user_id) BETWEEN 1 AND 128),
    CHECK (length(authorized_at_utc) = 28),
    CHECK (authorized_at_utc GLOB
        '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z'),
    CHECK (
        length(conflict_response_sha256) = 64 AND
        conflict_response_sha256 = lower(conflict_response_sha256) AND
        conflict_response_sha256 NOT GLOB '*[^0-9a-f]*'),
    CHECK (
        length(protected_conflict_response_sha256) = 64 AND
        protected_conflict_response_sha256 =
            lower(protected_conflict_response_sha256) AND
        protected_conflict_response_sha256 NOT GLOB '*[^0-9a-f]*'),
    CHECK (
        length(original_request_sha256) = 64 AND
        original_request_sha256 = lower(original_request_sha256) AND
        original_request_sha256 NOT GLOB '*[^0-9a-f]*'),
    CHECK (
        length(protected_original_request_sha256) = 64 AND
        protected_original_request_sha256 =
            lower(protected_original_request_sha256) AND
        protected_original_request_sha256 NOT GLOB '*[^0-9a-f]*'),
    CHECK (
        length(deterministic_result_hash) = 64 AND
        deterministic_result_hash = lower(deterministic_result_hash) AND
        deterministic_result_hash NOT GLOB '*[^0-9a-f]*'),
    CHECK (
        length(original_required_user_permissions_sha256) = 64 AND
        original_required_user_permissions_sha256 =
            lower(original_required_user_permissions_sha256) AND
        original_required_user_permissions_sha256 NOT GLOB '*[^0-9a-f]*'),
    CHECK (
        length(not_applied_proof_sha256) = 64 AND
        not_applied_proof_sha256 = lower(not_applied_proof_sha256) AND
        not_applied_proof_sha256 NOT GLOB '*[^0-9a-f]*'),
    CHECK (
        length(authorization_sha256) = 64 AND
        authorization_sha256 = lower(authorization_sha256) AND
        authorization_sha256 NOT GLOB '*[^0-9a-f]*')
) STRICT;

DROP TRIGGER IF EXISTS
    trg_he_technical_redispatch_authorization_immutable_v1;
CREATE TRIGGER trg_he_technical_redispatch_authorization_immutable_v1
BEFORE UPDATE
ON hybrid_edge_command_v2_technical_redispatch_authorizations_v1
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge technical redispatch authorization is immutable');
END;

DROP TRIGGER IF EXISTS
    trg_he_technical_redispatch_authorization_delete_guard_v1;
CREATE TRIGGER trg_he_technical_redispatch_authorization_delete_guard_v1
BEFORE DELETE
ON hybrid_edge_command_v2_technical_redispatch_authorizations_v1
WHEN NOT EXISTS (
    SELECT 1
    FROM local_node_metadata
    WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
      AND value = '1')
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge technical redispatch authorization requires controlled retention');
END;

DROP TRIGGER IF EXISTS
    trg_he_technical_redispatch_authorization_validate_insert_v1;
CREATE TRIGGER trg_he_technical_redispatch_authorization_validate_insert_v1
BEFORE INSERT
ON hybrid_edge_command_v2_technical_redispatch_authorizations_v1
WHEN NOT EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_journal AS journal
    JOIN hybrid_edge_command_v2_dispatch_attempts AS attempt
      ON attempt.operation_id = journal.operation_id
    JOIN hybrid_edge_command_v2_permission_evidence AS permission
      ON permission.operation_id = journal.operation_id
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
      AND permission.required_user_permissions_sha256 =
            NEW.original_required_user_permissions_sha256
      AND permission.required_user_permissions_json =
            NEW.original_required_user_permissions_json
      AND journal.transport_state = 'quarantined'
      AND journal.last_error_code =
            'hybrid_edge_v2_dispatch_conflict'
      AND journal.cloud_receipt_id IS NULL
      AND journal.server_watermark IS NULL
      AND attempt.attempt_id = NEW.prior_attempt_id
      AND attempt.attempt_number = NEW.prior_attempt_number
      AND attempt.attempt_state = 'terminal'
      AND attempt.response_disposition = 'conflict'
      AND attempt.rejection_code = NEW.conflict_reason_code
      AND attempt.response_sha256 = NEW.conflict_response_sha256
      AND attempt.response_signing_key_id =
            NEW.conflict_response_signing_key_id
      AND attempt.response_signature =
            NEW.conflict_response_signature
      AND attempt.response_protection_key_id =
            NEW.conflict_response_protection_key_id
      AND attempt.protected_response_sha256 =
            NEW.protected_conflict_response_sha256
      AND attempt.request_sha256 = NEW.original_request_sha256
      AND attempt.protected_request_sha256 =
            NEW.protected_original_request_sha256
      AND attempt.cloud_receipt_id IS NULL
      AND attempt.server_watermark IS NULL
      AND attempt.attempt_number = (
            SELECT MAX(current_attempt.attempt_number)
            FROM hybrid_edge_command_v2_dispatch_attempts
                AS current_attempt
            WHERE current_attempt.operation_id =
                journal.operation_id)
      AND NEW.not_applied_proof_kind =
            'signed_terminal_conflict'
      AND NEW.not_applied_proof_sha256 =
            NEW.conflict_response_sha256
      AND NEW.authorized_at_utc >= attempt.terminalized_at_utc
      AND NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_dispatch_claims AS claim
            WHERE claim.operation_id = journal.operation_id)
      AND NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_dependencies AS dependency
            WHERE dependency.prerequisite_operation_id =
                journal.operation_id)
      AND NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_conflict_repairs_v1 AS repair
            WHERE repair.operation_id = journal.operation_id)
      AND 1 = (
            SELECT COUNT(*)
            FROM hybrid_edge_aggregate_overlays AS overlay
            WHERE overlay.operation_id = journal.operation_id
              AND overlay.receipt_id = journal.receipt_id
              AND overlay.local_sequence = journal.local_sequence
              AND overlay.business_id = journal.business_id
              AND overlay.node_id = journal.node_id
              AND overlay.aggregate_type = journal.aggregate_type
              AND overlay.aggregate_id = journal.aggregate_id
              AND overlay.command_type = journal.command_type
              AND overlay.state = 'discarded')
      AND NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_aggregate_overlays AS overlay
            WHERE overlay.operation_id = journal.operation_id
              AND (
                  overlay.receipt_id <> journal.receipt_id OR
                  overlay.local_sequence <> journal.local_sequence OR
                  overlay.business_id <> journal.business_id OR
                  overlay.node_id <> journal.node_id OR
                  overlay.aggregate_type <> journal.aggregate_type OR
                  overlay.aggregate_id <> journal.aggregate_id OR
                  overlay.command_type <> journal.command_type OR
                  overlay.state <> 'discarded')))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge technical redispatch authorization evidence is invalid');
END;
""";

    /// <summary>
    /// Recreates the journal's general transport trigger with its full transition table. Same-state
    /// updates always pass. pending may go to dispatching, rejected, dependency_rejected or
    /// quarantined. dispatching and ack_uncertain may go to pending, acked, rejected,
    /// dependency_rejected or quarantined; dispatching may also go to ack_uncertain, and
    /// ack_uncertain may return to dispatching. quarantined may go to rejected, or to pending only
    /// with an authorization whose authorized_at_utc equals NEW.updated_at_utc. acked, rejected and
    /// dependency_rejected have no way out. For example, an updated_at_utc one tick after
    /// authorized_at_utc is rolled back.
    /// </summary>
    private const string TransportTransitionReplacementSql =
        """
DROP TRIGGER IF EXISTS
    trg_hybrid_edge_command_v2_transport_transition;

CREATE TRIGGER trg_hybrid_edge_command_v2_transport_transition
BEFORE UPDATE OF transport_state
ON hybrid_edge_command_v2_journal
WHEN NOT (
    NEW.transport_state = OLD.transport_state OR
    (OLD.transport_state = 'pending' AND
     NEW.transport_state IN (
         'dispatching',
         'rejected',
         'dependency_rejected',
         'quarantined')) OR
    (OLD.transport_state = 'dispatching' AND
     NEW.transport_state IN (
         'pending',
         'ack_uncertain',
         'acked',
         'rejected',
         'dependency_rejected',
         'quarantined')) OR
    (OLD.transport_state = 'ack_uncertain' AND
     NEW.transport_state IN (
         'pending',
         'dispatching',
         'acked',
         'rejected',
         'dependency_rejected',
         'quarantined')) OR
    (OLD.transport_state = 'quarantined' AND
     NEW.transport_state = 'rejected') OR
    (OLD.transport_state = 'quarantined' AND
     NEW.transport_state = 'pending' AND
     EXISTS (
         SELECT 1
         FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
            AS authorization
         WHERE authorization.operation_id = NEW.operation_id
           AND authorization.receipt_id = NEW.receipt_id
           AND authorization.local_sequence = NEW.local_sequence
           AND authorization.authorized_at_utc = NEW.updated_at_utc)))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'invalid hybrid edge V2 command transport transition');
END;
""";

    /// <summary>
    /// The first trigger also requires an unchanged retry_count, null next_attempt_at_utc,
    /// cloud_receipt_id and server_watermark, and an authorization matching the full identity and
    /// deterministic_result_hash. It rechecks at update time that no claims or dependents exist,
    /// since these may appear after the insert. The AFTER trigger sets discarded rows in both
    /// overlay tables to active and gives them the journal's updated_at_utc. The insert trigger
    /// counted only aggregate overlays, so any number of discarded discount overlays are
    /// reactivated here.
    /// </summary>
    private const string JournalAndOverlayTransitionSql =
        """
DROP TRIGGER IF EXISTS
    trg_he_technical_redispatch_journal_transition_v1;
CREATE TRIGGER trg_he_technical_redispatch_journal_transition_v1
BEFORE UPDATE OF transport_state
ON hybrid_edge_command_v2_journal
WHEN OLD.transport_state = 'quarantined'
  AND NEW.transport_state = 'pending'
  AND NOT (
      OLD.last_error_code = 'hybrid_edge_v2_dispatch_conflict' AND
      NEW.last_error_code =
            'hybrid_edge_v2_technical_redispatch_authorized' AND
      NEW.retry_count = OLD.retry_count AND
      NEW.next_attempt_at_utc IS NULL AND
      NEW.cloud_receipt_id IS NULL AND
      NEW.server_watermark IS NULL AND
      EXISTS (
          SELECT 1
          FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
              AS authorization
          WHERE authorization.operation_id = NEW.operation_id
            AND authorization.receipt_id = NEW.receipt_id
            AND authorization.business_id = NEW.business_id
            AND authorization.node_id = NEW.node_id
            AND authorization.command_type = NEW.command_type
            AND authorization.aggregate_type = NEW.aggregate_type
            AND authorization.aggregate_id = NEW.aggregate_id
            AND authorization.local_sequence = NEW.local_sequence
            AND authorization.deterministic_result_hash =
                NEW.deterministic_result_hash
            AND authorization.authorized_at_utc = NEW.updated_at_utc)
      AND NOT EXISTS (
          SELECT 1
          FROM hybrid_edge_command_v2_dispatch_claims AS claim
          WHERE claim.operation_id = NEW.operation_id)
      AND NOT EXISTS (
          SELECT 1
          FROM hybrid_edge_command_v2_dependencies AS dependency
          WHERE dependency.prerequisite_operation_id =
                NEW.operation_id))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge technical redispatch transition is invalid');
END;

DROP TRIGGER IF EXISTS
    trg_he_technical_redispatch_overlay_reactivate_v1;
CREATE TRIGGER trg_he_technical_redispatch_overlay_reactivate_v1
AFTER UPDATE OF transport_state
ON hybrid_edge_command_v2_journal
WHEN OLD.transport_state = 'quarantined'
  AND NEW.transport_state = 'pending'
  AND EXISTS (
      SELECT 1
      FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
          AS authorization
      WHERE authorization.operation_id = NEW.operation_id
        AND authorization.receipt_id = NEW.receipt_id
        AND authorization.local_sequence = NEW.local_sequence
        AND authorization.authorized_at_utc = NEW.updated_at_utc)
BEGIN
    UPDATE hybrid_edge_aggregate_overlays
    SET state = 'active',
        updated_at_utc = NEW.updated_at_utc
    WHERE operation_id = NEW.operation_id
      AND receipt_id = NEW.receipt_id
      AND local_sequence = NEW.local_sequence
      AND business_id = NEW.business_id
      AND node_id = NEW.node_id
      AND command_type = NEW.command_type
      AND state = 'discarded';

    UPDATE hybrid_edge_order_discount_overlays
    SET state = 'active',
        updated_at_utc = NEW.updated_at_utc
    WHERE operation_id = NEW.operation_id
      AND receipt_id = NEW.receipt_id
      AND local_sequence = NEW.local_sequence
      AND business_id = NEW.business_id
      AND node_id = NEW.node_id
      AND command_type = NEW.command_type
      AND state = 'discarded';
END;
""";

    /// <summary>
    /// Each fragment ends with a semicolon after END, so joining them with no separator still
    /// yields distinct statements, for example "END;DROP TRIGGER". The table and its triggers come
    /// first, then the replaced transport trigger, then the two journal triggers.
    /// </summary>
    internal const string CurrentSchemaSql =
        TableAndValidationSql +
        TransportTransitionReplacementSql +
        JournalAndOverlayTransitionSql;
}
