/*
 * Records at most one immutable terminal disposition (acked, rejected or dependency_rejected) per
 * inventory order-item lifecycle event, proven against the command journal, its aggregate overlay
 * and, for ACKs, the latest verified dispatch attempt. ApplyCurrentSchemaAsync opens one
 * non-deferred transaction and branches on the count of MigrationId rows: zero runs ApplyAsync,
 * one runs RepairAndValidateAppliedAsync, any other count aborts. Both paths backfill dispositions
 * from persisted rows, rewind or delete heads still bound to rejected events, then compare stored
 * SQL and data invariants. Installed triggers apply the same rules to later writes, and any failed
 * check throws or rolls back.
 */
using Microsoft.Data.Sqlite;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Rewinds only a stale current head to its latest immutable ACKed lifecycle
/// predecessor. Terminal lifecycle events remain byte-for-byte immutable, while
/// current state is reconstructed from committed ACK history instead of being
/// mutated by an isolated logical-application execution.
/// </summary>
internal static class HybridEdgePosInventoryOrderLifecycleTerminalHeadRewindMigrationV1
{
    /// <summary>
    /// Counted in schema_migrations to choose between the install and maintenance paths; ApplyAsync
    /// inserts it exactly once, and ValidateSchemaAsync later requires a count of exactly one.
    /// </summary>
    internal const string MigrationId =
        "20260831_0123_inventory_order_lifecycle_terminal_head_rewind_v1";
    /// <summary>
    /// Must already appear exactly once in schema_migrations, or RequirePredecessorSchemaAsync
    /// rejects the database before anything is created.
    /// </summary>
    private const string CompositeLifecycleMigrationId =
        "20260822_0095_inventory_order_lifecycle_composite_v3";

    /// <summary>
    /// Also the tbl_name that sqlite_schema reports for the scope index and the three disposition
    /// guard triggers, which is why SchemaObjects passes it as their TableName.
    /// </summary>
    internal const string DispositionTable =
        "hybrid_edge_inventory_lifecycle_event_dispositions_v1";

    /// <summary>
    /// Listed in SchemaObjects, so its stored SQL text is compared again on every validation pass.
    /// </summary>
    internal const string DispositionScopeIndex =
        "ix_he_inventory_lifecycle_disposition_scope_v1";

    /// <summary>
    /// A view's tbl_name in sqlite_schema is its own name, so SchemaObjects passes this value as
    /// both Name and TableName.
    /// </summary>
    internal const string AckedEventView =
        "hybrid_edge_inventory_lifecycle_acked_events_v1";

    /// <summary>
    /// Guards inserts into the disposition table, refusing any row not backed exactly by an event,
    /// its journal parent and its overlay.
    /// </summary>
    internal const string DispositionInsertGuardTrigger =
        "trg_he_inventory_lifecycle_disposition_insert_v1";

    /// <summary>
    /// Makes every disposition column permanent once inserted.
    /// </summary>
    internal const string DispositionUpdateGuardTrigger =
        "trg_he_inventory_lifecycle_disposition_update_v1";

    /// <summary>
    /// Blocks deleting disposition rows except while a tenant reset flag is set.
    /// </summary>
    internal const string DispositionDeleteGuardTrigger =
        "trg_he_inventory_lifecycle_disposition_delete_v1";

    /// <summary>
    /// Declared on hybrid_edge_command_v2_dispatch_attempts rather than on the disposition table;
    /// it writes acked dispositions when an attempt turns terminal.
    /// </summary>
    internal const string AckCaptureTrigger =
        "trg_he_inventory_lifecycle_ack_capture_v1";

    /// <summary>
    /// Declared on the command journal; the same definition also appears inline in
    /// RepairTerminalHeadRewindTriggerAsync, and both texts must stay equal up to whitespace for
    /// ValidateSchemaAsync to pass.
    /// </summary>
    internal const string TerminalHeadRewindTrigger =
        "trg_he_inventory_lifecycle_terminal_head_rewind_v1";

    /// <summary>
    /// Declared on the command journal; it guards deletes of journal rows that still own lifecycle
    /// events.
    /// </summary>
    internal const string RetentionDispositionGuardTrigger =
        "trg_he_inventory_lifecycle_retention_disposition_guard_v1";

    /// <summary>
    /// Keyed by lifecycle_operation_id, so each event gets at most one disposition and later INSERT
    /// OR IGNORE attempts for the same event are dropped. CHECKs pin shapes: hashes are 64
    /// lowercase hex characters, ids are 36 characters, resulting_lifecycle_version is previous
    /// plus one (0 gives 1), and terminal_at_utc is 28 characters from a four-digit year to seven
    /// fractional second digits and a trailing Z. The last CHECK ties each terminal_state to one
    /// evidence_kind: acked needs all five response fields present, both rejections need them NULL.
    /// STRICT rejects values of the wrong storage type.
    /// </summary>
    private const string DispositionTableSql = """
CREATE TABLE hybrid_edge_inventory_lifecycle_event_dispositions_v1 (
    lifecycle_operation_id TEXT PRIMARY KEY NOT NULL,
    parent_operation_id TEXT NOT NULL,
    receipt_id TEXT NOT NULL,
    local_sequence INTEGER NOT NULL CHECK (local_sequence > 0),
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    node_id TEXT NOT NULL CHECK (length(trim(node_id)) BETWEEN 1 AND 128),
    order_id TEXT NOT NULL,
    order_item_id TEXT NOT NULL,
    previous_lifecycle_version INTEGER NOT NULL CHECK (
        previous_lifecycle_version >= 0),
    resulting_lifecycle_version INTEGER NOT NULL CHECK (
        resulting_lifecycle_version = previous_lifecycle_version + 1),
    payload_sha256 TEXT NOT NULL CHECK (
        length(payload_sha256) = 64 AND
        payload_sha256 = lower(payload_sha256) AND
        payload_sha256 NOT GLOB '*[^0-9a-f]*'),
    terminal_state TEXT NOT NULL CHECK (
        terminal_state IN (
            'acked', 'rejected', 'dependency_rejected')),
    evidence_kind TEXT NOT NULL CHECK (
        evidence_kind IN (
            'dispatch_ack',
            'journal_rejection',
            'dependency_rejection')),
    evidence_id TEXT NULL,
    response_sha256 TEXT NULL,
    protected_response_sha256 TEXT NULL,
    cloud_receipt_id TEXT NULL,
    server_watermark TEXT NULL,
    terminal_at_utc TEXT NOT NULL CHECK (
        length(terminal_at_utc) = 28 AND
        terminal_at_utc GLOB
            '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z'),
    FOREIGN KEY (lifecycle_operation_id)
        REFERENCES hybrid_edge_inventory_lifecycle_events_v2(
            operation_id)
        ON DELETE RESTRICT,
    CHECK (length(lifecycle_operation_id) = 36),
    CHECK (length(parent_operation_id) = 36),
    CHECK (length(receipt_id) BETWEEN 1 AND 128),
    CHECK (length(order_id) = 36),
    CHECK (length(order_item_id) = 36),
    CHECK (
        response_sha256 IS NULL OR (
            length(response_sha256) = 64 AND
            response_sha256 = lower(response_sha256) AND
            response_sha256 NOT GLOB '*[^0-9a-f]*')),
    CHECK (
        protected_response_sha256 IS NULL OR (
            length(protected_response_sha256) = 64 AND
            protected_response_sha256 =
                lower(protected_response_sha256) AND
            protected_response_sha256 NOT GLOB '*[^0-9a-f]*')),
    CHECK (
        (terminal_state = 'acked' AND
         evidence_kind = 'dispatch_ack' AND
         evidence_id IS NOT NULL AND
         length(evidence_id) BETWEEN 1 AND 128 AND
         response_sha256 IS NOT NULL AND
         length(response_sha256) = 64 AND
         protected_response_sha256 IS NOT NULL AND
         length(protected_response_sha256) = 64 AND
         cloud_receipt_id IS NOT NULL AND
         length(cloud_receipt_id) BETWEEN 1 AND 256 AND
         server_watermark IS NOT NULL AND
         length(server_watermark) BETWEEN 1 AND 4096) OR
        (terminal_state = 'rejected' AND
         evidence_kind = 'journal_rejection' AND
         evidence_id IS NULL AND
         response_sha256 IS NULL AND
         protected_response_sha256 IS NULL AND
         cloud_receipt_id IS NULL AND
         server_watermark IS NULL) OR
        (terminal_state = 'dependency_rejected' AND
         evidence_kind = 'dependency_rejection' AND
         evidence_id IS NULL AND
         response_sha256 IS NULL AND
         protected_response_sha256 IS NULL AND
         cloud_receipt_id IS NULL AND
         server_watermark IS NULL))
) STRICT;
""";

    /// <summary>
    /// Column order lets a lookup by business, node and order item narrow further by terminal_state
    /// and then read local_sequence in order within that scope.
    /// </summary>
    private const string DispositionScopeIndexSql = """
CREATE INDEX ix_he_inventory_lifecycle_disposition_scope_v1
ON hybrid_edge_inventory_lifecycle_event_dispositions_v1 (
    business_id,
    node_id,
    order_item_id,
    terminal_state,
    local_sequence);
""";

    /// <summary>
    /// Shows only events with an acked disposition that agrees on every bound column, so events
    /// with a rejection disposition, no disposition or a drifted copy never appear. Both rewind
    /// paths choose the new head from this view, which is why a head can only move back to an ACKed
    /// event.
    /// </summary>
    private const string AckedEventViewSql = """
CREATE VIEW hybrid_edge_inventory_lifecycle_acked_events_v1 AS
SELECT event.*
FROM hybrid_edge_inventory_lifecycle_events_v2 AS event
INNER JOIN hybrid_edge_inventory_lifecycle_event_dispositions_v1
    AS disposition
  ON disposition.lifecycle_operation_id = event.operation_id
 AND disposition.receipt_id = event.receipt_id
 AND disposition.local_sequence = event.local_sequence
 AND disposition.business_id = event.business_id
 AND disposition.node_id = event.node_id
 AND disposition.order_id = event.order_id
 AND disposition.order_item_id = event.order_item_id
 AND disposition.previous_lifecycle_version =
        event.previous_lifecycle_version
 AND disposition.resulting_lifecycle_version =
        event.resulting_lifecycle_version
 AND disposition.payload_sha256 = event.payload_sha256
 AND disposition.terminal_state = 'acked';
""";

    /// <summary>
    /// Unconditional: any UPDATE, even one writing identical values, raises ROLLBACK, which ends
    /// the whole enclosing transaction rather than only the statement.
    /// </summary>
    private const string DispositionUpdateGuardSql = """
CREATE TRIGGER trg_he_inventory_lifecycle_disposition_update_v1
BEFORE UPDATE
ON hybrid_edge_inventory_lifecycle_event_dispositions_v1
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'inventory lifecycle terminal disposition is immutable');
END;
""";

    /// <summary>
    /// Deletes pass only while local_node_metadata holds the key
    /// hybrid_edge_tenant_reset_in_progress_v1 with value '1'; any other value or a missing row
    /// makes every delete roll back. Separately, when foreign key enforcement is on, the table's ON
    /// DELETE RESTRICT stops an event from being deleted while a disposition references it.
    /// </summary>
    private const string DispositionDeleteGuardSql = """
CREATE TRIGGER trg_he_inventory_lifecycle_disposition_delete_v1
BEFORE DELETE
ON hybrid_edge_inventory_lifecycle_event_dispositions_v1
WHEN NOT EXISTS (
    SELECT 1
    FROM local_node_metadata
    WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
      AND value = '1')
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'inventory lifecycle terminal disposition is immutable');
END;
""";
    /// <summary>
    /// Raises ROLLBACK unless two facts hold. An event row must match the new disposition on every
    /// copied column. The journal row named by parent_operation_id must share receipt, sequence,
    /// business and node, have transport_state equal to terminal_state, and own an
    /// order-item-inventory overlay matching the item, versions and payload hash. For acked, that
    /// overlay must be active or canonicalized, an active claim must exist, and evidence_id must
    /// name the highest-numbered attempt, terminal and acked, whose response fields equal the
    /// journal's; rejections instead need terminal_at_utc equal to the journal's updated_at_utc and
    /// also accept a discarded overlay.
    /// </summary>
    private const string DispositionInsertGuardSql = """
CREATE TRIGGER trg_he_inventory_lifecycle_disposition_insert_v1
BEFORE INSERT
ON hybrid_edge_inventory_lifecycle_event_dispositions_v1
WHEN NOT EXISTS (
    SELECT 1
    FROM hybrid_edge_inventory_lifecycle_events_v2 AS event
    WHERE event.operation_id = NEW.lifecycle_operation_id
      AND event.receipt_id = NEW.receipt_id
      AND event.local_sequence = NEW.local_sequence
      AND event.business_id = NEW.business_id
      AND event.node_id = NEW.node_id
      AND event.order_id = NEW.order_id
      AND event.order_item_id = NEW.order_item_id
      AND event.previous_lifecycle_version =
            NEW.previous_lifecycle_version
      AND event.resulting_lifecycle_version =
            NEW.resulting_lifecycle_version
      AND event.payload_sha256 = NEW.payload_sha256)
  OR NOT EXISTS (
          SELECT 1
          FROM hybrid_edge_command_v2_journal AS parent
          INNER JOIN hybrid_edge_aggregate_overlays AS overlay
            ON overlay.operation_id = parent.operation_id
           AND overlay.receipt_id = parent.receipt_id
           AND overlay.local_sequence = parent.local_sequence
           AND overlay.business_id = parent.business_id
           AND overlay.node_id = parent.node_id
           AND overlay.aggregate_type = 'order-item-inventory'
           AND overlay.aggregate_id = NEW.order_item_id
           AND overlay.previous_aggregate_version =
                NEW.previous_lifecycle_version
           AND overlay.resulting_aggregate_version =
                NEW.resulting_lifecycle_version
           AND overlay.payload_kind =
                'pos-inventory-order-lifecycle-v2'
           AND overlay.payload_sha256 = NEW.payload_sha256
          WHERE parent.operation_id = NEW.parent_operation_id
            AND parent.receipt_id = NEW.receipt_id
            AND parent.local_sequence = NEW.local_sequence
            AND parent.business_id = NEW.business_id
            AND parent.node_id = NEW.node_id
            AND parent.transport_state = NEW.terminal_state
            AND (
                (NEW.terminal_state = 'acked'
                 AND NEW.evidence_kind = 'dispatch_ack'
                 AND NEW.evidence_id IS NOT NULL
                 AND NEW.response_sha256 = parent.response_sha256
                 AND NEW.protected_response_sha256 IS NOT NULL
                 AND NEW.cloud_receipt_id = parent.cloud_receipt_id
                 AND NEW.server_watermark = parent.server_watermark
                 AND NEW.terminal_at_utc = parent.acked_at_utc
                 AND overlay.state IN ('active', 'canonicalized')
                 AND EXISTS (
                     SELECT 1
                     FROM hybrid_edge_command_v2_aggregate_claims
                         AS claim
                     WHERE claim.operation_id = overlay.operation_id
                       AND claim.business_id = overlay.business_id
                       AND claim.node_id = overlay.node_id
                       AND claim.aggregate_type =
                            overlay.aggregate_type
                       AND claim.aggregate_id = overlay.aggregate_id
                       AND claim.previous_aggregate_version =
                            overlay.previous_aggregate_version
                       AND claim.resulting_aggregate_version =
                            overlay.resulting_aggregate_version
                       AND claim.claim_state = 'active')
                 AND EXISTS (
                     SELECT 1
                     FROM hybrid_edge_command_v2_dispatch_attempts
                         AS terminal_ack
                     WHERE terminal_ack.operation_id =
                            parent.operation_id
                       AND terminal_ack.attempt_id = NEW.evidence_id
                       AND terminal_ack.attempt_state = 'terminal'
                       AND terminal_ack.response_disposition = 'acked'
                       AND terminal_ack.response_sha256 IS
                            parent.response_sha256
                       AND terminal_ack.response_sha256 =
                            NEW.response_sha256
                       AND terminal_ack.response_signing_key_id IS
                            parent.response_signing_key_id
                       AND terminal_ack.response_signature IS
                            parent.response_signature
                       AND terminal_ack.response_protection_key_id
                            IS NOT NULL
                       AND length(
                            terminal_ack.protected_response_sha256) = 64
                       AND terminal_ack.protected_response_sha256 =
                            NEW.protected_response_sha256
                       AND typeof(
                            terminal_ack.protected_response_blob) =
                            'blob'
                       AND length(
                            terminal_ack.protected_response_blob) > 0
                       AND terminal_ack.cloud_receipt_id IS
                            parent.cloud_receipt_id
                       AND terminal_ack.server_watermark IS
                            parent.server_watermark
                       AND terminal_ack.response_verified_at_utc IS
                            parent.acked_at_utc
                       AND terminal_ack.terminalized_at_utc IS
                            parent.acked_at_utc
                       AND terminal_ack.attempt_number = (
                           SELECT MAX(current_attempt.attempt_number)
                           FROM hybrid_edge_command_v2_dispatch_attempts
                               AS current_attempt
                           WHERE current_attempt.operation_id =
                                parent.operation_id)))
                OR
                (NEW.terminal_state = 'rejected'
                 AND NEW.evidence_kind = 'journal_rejection'
                 AND NEW.evidence_id IS NULL
                 AND NEW.response_sha256 IS NULL
                 AND NEW.protected_response_sha256 IS NULL
                 AND NEW.cloud_receipt_id IS NULL
                 AND NEW.server_watermark IS NULL
                 AND NEW.terminal_at_utc = parent.updated_at_utc
                 AND overlay.state IN (
                    'active', 'canonicalized', 'discarded'))
                OR
                (NEW.terminal_state = 'dependency_rejected'
                 AND NEW.evidence_kind = 'dependency_rejection'
                 AND NEW.evidence_id IS NULL
                 AND NEW.response_sha256 IS NULL
                 AND NEW.protected_response_sha256 IS NULL
                 AND NEW.cloud_receipt_id IS NULL
                 AND NEW.server_watermark IS NULL
                 AND NEW.terminal_at_utc = parent.updated_at_utc
                 AND overlay.state IN (
                    'active', 'canonicalized', 'discarded'))))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'inventory lifecycle terminal disposition is not exact');
END;
""";

    /// <summary>
    /// Fires when an attempt's state changes into terminal with an acked response. The INSERT
    /// copies each lifecycle event reached through this operation's active or canonicalized
    /// overlay, but only when the journal row is already acked and its response hash, signing key,
    /// signature, cloud receipt, watermark and ack time equal the attempt's (IS treats two NULLs as
    /// equal). The following SELECT rolls back if any such event lacks a matching acked
    /// disposition, so for an operation carrying lifecycle events the journal must reach acked with
    /// those values before its attempt is terminalized.
    /// </summary>
    private const string AckCaptureTriggerSql = """
CREATE TRIGGER trg_he_inventory_lifecycle_ack_capture_v1
AFTER UPDATE OF attempt_state
ON hybrid_edge_command_v2_dispatch_attempts
WHEN OLD.attempt_state <> 'terminal'
  AND NEW.attempt_state = 'terminal'
  AND NEW.response_disposition = 'acked'
BEGIN
    INSERT OR IGNORE INTO
        hybrid_edge_inventory_lifecycle_event_dispositions_v1 (
            lifecycle_operation_id,
            parent_operation_id,
            receipt_id,
            local_sequence,
            business_id,
            node_id,
            order_id,
            order_item_id,
            previous_lifecycle_version,
            resulting_lifecycle_version,
            payload_sha256,
            terminal_state,
            evidence_kind,
            evidence_id,
            response_sha256,
            protected_response_sha256,
            cloud_receipt_id,
            server_watermark,
            terminal_at_utc)
    SELECT
        event.operation_id,
        parent.operation_id,
        event.receipt_id,
        event.local_sequence,
        event.business_id,
        event.node_id,
        event.order_id,
        event.order_item_id,
        event.previous_lifecycle_version,
        event.resulting_lifecycle_version,
        event.payload_sha256,
        'acked',
        'dispatch_ack',
        NEW.attempt_id,
        NEW.response_sha256,
        NEW.protected_response_sha256,
        parent.cloud_receipt_id,
        parent.server_watermark,
        parent.acked_at_utc
    FROM hybrid_edge_command_v2_journal AS parent
    INNER JOIN hybrid_edge_aggregate_overlays AS overlay
      ON overlay.operation_id = parent.operation_id
     AND overlay.receipt_id = parent.receipt_id
     AND overlay.local_sequence = parent.local_sequence
     AND overlay.business_id = parent.business_id
     AND overlay.node_id = parent.node_id
     AND overlay.aggregate_type = 'order-item-inventory'
     AND overlay.payload_kind = 'pos-inventory-order-lifecycle-v2'
     AND overlay.state IN ('active', 'canonicalized')
    INNER JOIN hybrid_edge_inventory_lifecycle_events_v2 AS event
      ON event.receipt_id = overlay.receipt_id
     AND event.local_sequence = overlay.local_sequence
     AND event.business_id = overlay.business_id
     AND event.node_id = overlay.node_id
     AND event.order_item_id = overlay.aggregate_id
     AND event.previous_lifecycle_version =
            overlay.previous_aggregate_version
     AND event.resulting_lifecycle_version =
            overlay.resulting_aggregate_version
     AND event.payload_sha256 = overlay.payload_sha256
    WHERE parent.operation_id = NEW.operation_id
      AND parent.transport_state = 'acked'
      AND parent.response_sha256 IS NEW.response_sha256
      AND parent.response_signing_key_id IS
            NEW.response_signing_key_id
      AND parent.response_signature IS NEW.response_signature
      AND parent.cloud_receipt_id IS NEW.cloud_receipt_id
      AND parent.server_watermark IS NEW.server_watermark
      AND parent.acked_at_utc IS NEW.response_verified_at_utc
      AND NEW.terminalized_at_utc IS parent.acked_at_utc;

    SELECT CASE WHEN EXISTS (
        SELECT 1
        FROM hybrid_edge_command_v2_journal AS parent
        INNER JOIN hybrid_edge_aggregate_overlays AS overlay
          ON overlay.operation_id = parent.operation_id
         AND overlay.receipt_id = parent.receipt_id
         AND overlay.local_sequence = parent.local_sequence
         AND overlay.business_id = parent.business_id
         AND overlay.node_id = parent.node_id
         AND overlay.aggregate_type = 'order-item-inventory'
         AND overlay.payload_kind =
                'pos-inventory-order-lifecycle-v2'
         AND overlay.state IN ('active', 'canonicalized')
        INNER JOIN hybrid_edge_inventory_lifecycle_events_v2 AS event
          ON event.receipt_id = overlay.receipt_id
         AND event.local_sequence = overlay.local_sequence
         AND event.business_id = overlay.business_id
         AND event.node_id = overlay.node_id
         AND event.order_item_id = overlay.aggregate_id
         AND event.previous_lifecycle_version =
                overlay.previous_aggregate_version
         AND event.resulting_lifecycle_version =
                overlay.resulting_aggregate_version
         AND event.payload_sha256 = overlay.payload_sha256
        WHERE parent.operation_id = NEW.operation_id
          AND NOT EXISTS (
              SELECT 1
              FROM
                  hybrid_edge_inventory_lifecycle_event_dispositions_v1
                      AS disposition
              WHERE disposition.lifecycle_operation_id =
                    event.operation_id
                AND disposition.parent_operation_id =
                    parent.operation_id
                AND disposition.terminal_state = 'acked'
                AND disposition.evidence_kind = 'dispatch_ack'
                AND disposition.evidence_id = NEW.attempt_id
                AND disposition.response_sha256 = NEW.response_sha256
                AND disposition.protected_response_sha256 =
                    NEW.protected_response_sha256
                AND disposition.cloud_receipt_id =
                    NEW.cloud_receipt_id
                AND disposition.server_watermark =
                    NEW.server_watermark
                AND disposition.terminal_at_utc =
                    NEW.terminalized_at_utc))
        THEN RAISE(
            ROLLBACK,
            'inventory lifecycle ACK disposition was not captured')
    END;
END;
""";

    /// <summary>
    /// Fires when a journal row's transport_state changes into rejected or dependency_rejected;
    /// writing the same state again does not refire it. Steps run in order: record a rejection
    /// disposition per event bound through this operation's overlay, roll back if one is missing,
    /// roll back if a head bound to a rejected event disagrees with it, roll back if the latest
    /// ACKed predecessor is ambiguous, move such heads to that predecessor, then delete heads still
    /// pointing at the rejected event. The UPDATE must precede the DELETE: a moved head no longer
    /// matches, so only heads without any ACKed predecessor are deleted.
    /// </summary>
    private const string TerminalHeadRewindTriggerSql = """
CREATE TRIGGER trg_he_inventory_lifecycle_terminal_head_rewind_v1
AFTER UPDATE OF transport_state
ON hybrid_edge_command_v2_journal
WHEN OLD.transport_state <> NEW.transport_state
  AND NEW.transport_state IN ('rejected', 'dependency_rejected')
BEGIN
    INSERT OR IGNORE INTO
        hybrid_edge_inventory_lifecycle_event_dispositions_v1 (
            lifecycle_operation_id,
            parent_operation_id,
            receipt_id,
            local_sequence,
            business_id,
            node_id,
            order_id,
            order_item_id,
            previous_lifecycle_version,
            resulting_lifecycle_version,
            payload_sha256,
            terminal_state,
            evidence_kind,
            evidence_id,
            response_sha256,
            protected_response_sha256,
            cloud_receipt_id,
            server_watermark,
            terminal_at_utc)
    SELECT
        event.operation_id,
        NEW.operation_id,
        event.receipt_id,
        event.local_sequence,
        event.business_id,
        event.node_id,
        event.order_id,
        event.order_item_id,
        event.previous_lifecycle_version,
        event.resulting_lifecycle_version,
        event.payload_sha256,
        NEW.transport_state,
        CASE NEW.transport_state
            WHEN 'rejected' THEN 'journal_rejection'
            ELSE 'dependency_rejection'
        END,
        NULL,
        NULL,
        NULL,
        NULL,
        NULL,
        NEW.updated_at_utc
    FROM hybrid_edge_inventory_lifecycle_events_v2 AS event
    INNER JOIN hybrid_edge_aggregate_overlays AS overlay
      ON overlay.receipt_id = event.receipt_id
     AND overlay.local_sequence = event.local_sequence
     AND overlay.business_id = event.business_id
     AND overlay.node_id = event.node_id
     AND overlay.aggregate_type = 'order-item-inventory'
     AND overlay.aggregate_id = event.order_item_id
     AND overlay.previous_aggregate_version =
            event.previous_lifecycle_version
     AND overlay.resulting_aggregate_version =
            event.resulting_lifecycle_version
     AND overlay.payload_kind = 'pos-inventory-order-lifecycle-v2'
     AND overlay.payload_sha256 = event.payload_sha256
     AND overlay.state IN ('active', 'canonicalized', 'discarded')
    WHERE overlay.operation_id = NEW.operation_id
      AND event.receipt_id = NEW.receipt_id
      AND event.local_sequence = NEW.local_sequence
      AND event.business_id = NEW.business_id
      AND event.node_id = NEW.node_id;

    SELECT CASE WHEN EXISTS (
        SELECT 1
        FROM hybrid_edge_inventory_lifecycle_events_v2 AS event
        INNER JOIN hybrid_edge_aggregate_overlays AS overlay
          ON overlay.operation_id = NEW.operation_id
         AND overlay.receipt_id = event.receipt_id
         AND overlay.local_sequence = event.local_sequence
         AND overlay.business_id = event.business_id
         AND overlay.node_id = event.node_id
         AND overlay.aggregate_type = 'order-item-inventory'
         AND overlay.aggregate_id = event.order_item_id
         AND overlay.previous_aggregate_version =
                event.previous_lifecycle_version
         AND overlay.resulting_aggregate_version =
                event.resulting_lifecycle_version
         AND overlay.payload_kind =
                'pos-inventory-order-lifecycle-v2'
         AND overlay.payload_sha256 = event.payload_sha256
        WHERE event.receipt_id = NEW.receipt_id
          AND event.local_sequence = NEW.local_sequence
          AND event.business_id = NEW.business_id
          AND event.node_id = NEW.node_id
          AND NOT EXISTS (
              SELECT 1
              FROM
                  hybrid_edge_inventory_lifecycle_event_dispositions_v1
                      AS disposition
              WHERE disposition.lifecycle_operation_id =
                    event.operation_id
                AND disposition.parent_operation_id = NEW.operation_id
                AND disposition.terminal_state = NEW.transport_state
                AND disposition.evidence_kind =
                    CASE NEW.transport_state
                        WHEN 'rejected' THEN 'journal_rejection'
                        ELSE 'dependency_rejection'
                    END
                AND disposition.terminal_at_utc =
                    NEW.updated_at_utc))
        THEN RAISE(
            ROLLBACK,
            'inventory lifecycle rejection disposition was not captured')
    END;

    SELECT CASE WHEN EXISTS (
        SELECT 1
        FROM hybrid_edge_inventory_lifecycle_heads_v2 AS head
        INNER JOIN hybrid_edge_inventory_lifecycle_events_v2 AS current
          ON current.operation_id = head.operation_id
        INNER JOIN
            hybrid_edge_inventory_lifecycle_event_dispositions_v1
                AS disposition
          ON disposition.lifecycle_operation_id = current.operation_id
         AND disposition.parent_operation_id = NEW.operation_id
         AND disposition.terminal_state = NEW.transport_state
        WHERE NOT (
            current.business_id = head.business_id
            AND current.node_id = head.node_id
            AND current.order_id = head.order_id
            AND current.order_item_id = head.order_item_id
            AND current.local_sequence = head.local_sequence
            AND current.resulting_lifecycle_version =
                head.lifecycle_version
            AND current.result_sha256 = head.result_sha256
            AND current.payload_sha256 = head.payload_sha256
            AND current.payload_canonical_utf8 =
                head.payload_canonical_utf8
            AND current.created_at_utc = head.updated_at_utc))
        THEN RAISE(
            ROLLBACK,
            'terminal inventory lifecycle head binding is invalid')
    END;

    SELECT CASE WHEN EXISTS (
        SELECT 1
        FROM hybrid_edge_inventory_lifecycle_heads_v2 AS head
        INNER JOIN hybrid_edge_inventory_lifecycle_events_v2 AS current
          ON current.operation_id = head.operation_id
        INNER JOIN
            hybrid_edge_inventory_lifecycle_event_dispositions_v1
                AS disposition
          ON disposition.lifecycle_operation_id = current.operation_id
         AND disposition.parent_operation_id = NEW.operation_id
         AND disposition.terminal_state = NEW.transport_state
        WHERE 1 < (
            SELECT COUNT(*)
            FROM hybrid_edge_inventory_lifecycle_acked_events_v1
                AS candidate
            WHERE candidate.business_id = current.business_id
              AND candidate.node_id = current.node_id
              AND candidate.order_id = current.order_id
              AND candidate.order_item_id = current.order_item_id
              AND candidate.local_sequence < current.local_sequence
              AND candidate.resulting_lifecycle_version <=
                    current.previous_lifecycle_version
              AND candidate.local_sequence = (
                  SELECT MAX(latest.local_sequence)
                  FROM
                      hybrid_edge_inventory_lifecycle_acked_events_v1
                          AS latest
                  WHERE latest.business_id = current.business_id
                    AND latest.node_id = current.node_id
                    AND latest.order_id = current.order_id
                    AND latest.order_item_id = current.order_item_id
                    AND latest.local_sequence < current.local_sequence
                    AND latest.resulting_lifecycle_version <=
                          current.previous_lifecycle_version)))
        THEN RAISE(
            ROLLBACK,
            'latest ACKed inventory lifecycle predecessor is ambiguous')
    END;

    UPDATE hybrid_edge_inventory_lifecycle_heads_v2
    SET (
        order_id,
        operation_id,
        local_sequence,
        lifecycle_version,
        result_sha256,
        payload_sha256,
        payload_canonical_utf8,
        updated_at_utc) = (
            SELECT
                candidate.order_id,
                candidate.operation_id,
                candidate.local_sequence,
                candidate.resulting_lifecycle_version,
                candidate.result_sha256,
                candidate.payload_sha256,
                candidate.payload_canonical_utf8,
                candidate.created_at_utc
            FROM hybrid_edge_inventory_lifecycle_acked_events_v1
                AS candidate
            INNER JOIN hybrid_edge_inventory_lifecycle_events_v2
                AS current
              ON current.operation_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.operation_id
            WHERE candidate.business_id = current.business_id
              AND candidate.node_id = current.node_id
              AND candidate.order_id = current.order_id
              AND candidate.order_item_id = current.order_item_id
              AND candidate.local_sequence < current.local_sequence
              AND candidate.resulting_lifecycle_version <=
                    current.previous_lifecycle_version
            ORDER BY candidate.local_sequence DESC
            LIMIT 1)
    WHERE EXISTS (
        SELECT 1
        FROM hybrid_edge_inventory_lifecycle_events_v2 AS current
        INNER JOIN
            hybrid_edge_inventory_lifecycle_event_dispositions_v1
                AS disposition
          ON disposition.lifecycle_operation_id = current.operation_id
         AND disposition.parent_operation_id = NEW.operation_id
         AND disposition.terminal_state = NEW.transport_state
        WHERE current.operation_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.operation_id
          AND current.business_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.business_id
          AND current.node_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.node_id
          AND current.order_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.order_id
          AND current.order_item_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.order_item_id
          AND current.local_sequence =
                    hybrid_edge_inventory_lifecycle_heads_v2.local_sequence
          AND current.resulting_lifecycle_version =
                hybrid_edge_inventory_lifecycle_heads_v2.lifecycle_version
          AND current.result_sha256 =
                hybrid_edge_inventory_lifecycle_heads_v2.result_sha256
          AND current.payload_sha256 =
                hybrid_edge_inventory_lifecycle_heads_v2.payload_sha256
          AND current.payload_canonical_utf8 =
                hybrid_edge_inventory_lifecycle_heads_v2.payload_canonical_utf8
          AND current.created_at_utc =
                hybrid_edge_inventory_lifecycle_heads_v2.updated_at_utc)
      AND EXISTS (
          SELECT 1
          FROM hybrid_edge_inventory_lifecycle_acked_events_v1
              AS candidate
          INNER JOIN hybrid_edge_inventory_lifecycle_events_v2
              AS current
            ON current.operation_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.operation_id
          WHERE candidate.business_id = current.business_id
            AND candidate.node_id = current.node_id
            AND candidate.order_id = current.order_id
            AND candidate.order_item_id = current.order_item_id
            AND candidate.local_sequence < current.local_sequence
            AND candidate.resulting_lifecycle_version <=
                  current.previous_lifecycle_version);

    DELETE FROM hybrid_edge_inventory_lifecycle_heads_v2
    WHERE EXISTS (
        SELECT 1
        FROM hybrid_edge_inventory_lifecycle_events_v2 AS current
        INNER JOIN
            hybrid_edge_inventory_lifecycle_event_dispositions_v1
                AS disposition
          ON disposition.lifecycle_operation_id = current.operation_id
         AND disposition.parent_operation_id = NEW.operation_id
         AND disposition.terminal_state = NEW.transport_state
        WHERE current.operation_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.operation_id
          AND current.business_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.business_id
          AND current.node_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.node_id
          AND current.order_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.order_id
          AND current.order_item_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.order_item_id
          AND current.local_sequence =
                    hybrid_edge_inventory_lifecycle_heads_v2.local_sequence
          AND current.resulting_lifecycle_version =
                hybrid_edge_inventory_lifecycle_heads_v2.lifecycle_version
          AND current.result_sha256 =
                hybrid_edge_inventory_lifecycle_heads_v2.result_sha256
          AND current.payload_sha256 =
                hybrid_edge_inventory_lifecycle_heads_v2.payload_sha256
          AND current.payload_canonical_utf8 =
                hybrid_edge_inventory_lifecycle_heads_v2.payload_canonical_utf8
          AND current.created_at_utc =
                hybrid_edge_inventory_lifecycle_heads_v2.updated_at_utc);
END;
""";

    /// <summary>
    /// Blocks deleting a journal row while any lifecycle event with its receipt, sequence, business
    /// and node lacks a disposition naming this operation with terminal_state equal to the row's
    /// current transport_state. Because the table's CHECK admits only the three terminal states, a
    /// row still in flight cannot be deleted while such events exist; a row with no lifecycle
    /// events is not affected.
    /// </summary>
    private const string RetentionDispositionGuardSql = """
CREATE TRIGGER
    trg_he_inventory_lifecycle_retention_disposition_guard_v1
BEFORE DELETE
ON hybrid_edge_command_v2_journal
WHEN EXISTS (
    SELECT 1
    FROM hybrid_edge_inventory_lifecycle_events_v2 AS event
    WHERE event.receipt_id = OLD.receipt_id
      AND event.local_sequence = OLD.local_sequence
      AND event.business_id = OLD.business_id
      AND event.node_id = OLD.node_id
      AND NOT EXISTS (
          SELECT 1
          FROM
              hybrid_edge_inventory_lifecycle_event_dispositions_v1
                  AS disposition
          WHERE disposition.lifecycle_operation_id =
                event.operation_id
            AND disposition.parent_operation_id = OLD.operation_id
            AND disposition.receipt_id = event.receipt_id
            AND disposition.local_sequence = event.local_sequence
            AND disposition.business_id = event.business_id
            AND disposition.node_id = event.node_id
            AND disposition.order_id = event.order_id
            AND disposition.order_item_id = event.order_item_id
            AND disposition.previous_lifecycle_version =
                event.previous_lifecycle_version
            AND disposition.resulting_lifecycle_version =
                event.resulting_lifecycle_version
            AND disposition.payload_sha256 = event.payload_sha256
            AND disposition.terminal_state = OLD.transport_state))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'inventory lifecycle detail requires durable disposition');
END;
""";

    /// <summary>
    /// Backfills acked dispositions for rows persisted before the capture trigger existed. An event
    /// qualifies only through an active or canonicalized overlay, an active claim with the same
    /// versions, an acked journal row, and the highest-numbered attempt for that operation that is
    /// terminal, acked, carries a non-empty protected response blob and agrees with the journal on
    /// every response field. Evidence values come from that attempt. INSERT OR IGNORE skips events
    /// that already have a disposition, so reruns leave earlier rows, including an earlier
    /// rejection, untouched.
    /// </summary>
    private const string CaptureLiveAckedDispositionsSql = """
INSERT OR IGNORE INTO
    hybrid_edge_inventory_lifecycle_event_dispositions_v1 (
        lifecycle_operation_id,
        parent_operation_id,
        receipt_id,
        local_sequence,
        business_id,
        node_id,
        order_id,
        order_item_id,
        previous_lifecycle_version,
        resulting_lifecycle_version,
        payload_sha256,
        terminal_state,
        evidence_kind,
        evidence_id,
        response_sha256,
        protected_response_sha256,
        cloud_receipt_id,
        server_watermark,
        terminal_at_utc)
SELECT
    event.operation_id,
    parent.operation_id,
    event.receipt_id,
    event.local_sequence,
    event.business_id,
    event.node_id,
    event.order_id,
    event.order_item_id,
    event.previous_lifecycle_version,
    event.resulting_lifecycle_version,
    event.payload_sha256,
    'acked',
    'dispatch_ack',
    terminal_ack.attempt_id,
    terminal_ack.response_sha256,
    terminal_ack.protected_response_sha256,
    terminal_ack.cloud_receipt_id,
    terminal_ack.server_watermark,
    terminal_ack.terminalized_at_utc
FROM hybrid_edge_inventory_lifecycle_events_v2 AS event
INNER JOIN hybrid_edge_aggregate_overlays AS overlay
  ON overlay.receipt_id = event.receipt_id
 AND overlay.local_sequence = event.local_sequence
 AND overlay.business_id = event.business_id
 AND overlay.node_id = event.node_id
 AND overlay.aggregate_type = 'order-item-inventory'
 AND overlay.aggregate_id = event.order_item_id
 AND overlay.previous_aggregate_version =
        event.previous_lifecycle_version
 AND overlay.resulting_aggregate_version =
        event.resulting_lifecycle_version
 AND overlay.payload_kind = 'pos-inventory-order-lifecycle-v2'
 AND overlay.payload_sha256 = event.payload_sha256
 AND overlay.state IN ('active', 'canonicalized')
INNER JOIN hybrid_edge_command_v2_aggregate_claims AS claim
  ON claim.operation_id = overlay.operation_id
 AND claim.business_id = overlay.business_id
 AND claim.node_id = overlay.node_id
 AND claim.aggregate_type = overlay.aggregate_type
 AND claim.aggregate_id = overlay.aggregate_id
 AND claim.previous_aggregate_version =
        overlay.previous_aggregate_version
 AND claim.resulting_aggregate_version =
        overlay.resulting_aggregate_version
 AND claim.claim_state = 'active'
INNER JOIN hybrid_edge_command_v2_journal AS parent
  ON parent.operation_id = overlay.operation_id
 AND parent.receipt_id = overlay.receipt_id
 AND parent.local_sequence = overlay.local_sequence
 AND parent.business_id = overlay.business_id
 AND parent.node_id = overlay.node_id
 AND parent.transport_state = 'acked'
INNER JOIN hybrid_edge_command_v2_dispatch_attempts AS terminal_ack
  ON terminal_ack.operation_id = parent.operation_id
 AND terminal_ack.attempt_state = 'terminal'
 AND terminal_ack.response_disposition = 'acked'
 AND terminal_ack.response_sha256 IS parent.response_sha256
 AND terminal_ack.response_signing_key_id IS
        parent.response_signing_key_id
 AND terminal_ack.response_signature IS parent.response_signature
 AND terminal_ack.response_protection_key_id IS NOT NULL
 AND length(terminal_ack.protected_response_sha256) = 64
 AND typeof(terminal_ack.protected_response_blob) = 'blob'
 AND length(terminal_ack.protected_response_blob) > 0
 AND terminal_ack.cloud_receipt_id IS parent.cloud_receipt_id
 AND terminal_ack.server_watermark IS parent.server_watermark
 AND terminal_ack.response_verified_at_utc IS parent.acked_at_utc
 AND terminal_ack.terminalized_at_utc IS parent.acked_at_utc
 AND terminal_ack.attempt_number = (
     SELECT MAX(current_attempt.attempt_number)
     FROM hybrid_edge_command_v2_dispatch_attempts AS current_attempt
     WHERE current_attempt.operation_id = parent.operation_id);
""";

    /// <summary>
    /// Backfills rejection dispositions for journal rows already rejected or dependency_rejected
    /// that carry neither a cloud receipt nor a server watermark, also accepting discarded
    /// overlays. terminal_at_utc takes the journal's updated_at_utc, the value the insert guard
    /// demands for rejections, and events already captured are skipped by INSERT OR IGNORE.
    /// </summary>
    private const string CaptureLiveRejectedDispositionsSql = """
INSERT OR IGNORE INTO
    hybrid_edge_inventory_lifecycle_event_dispositions_v1 (
        lifecycle_operation_id,
        parent_operation_id,
        receipt_id,
        local_sequence,
        business_id,
        node_id,
        order_id,
        order_item_id,
        previous_lifecycle_version,
        resulting_lifecycle_version,
        payload_sha256,
        terminal_state,
        evidence_kind,
        evidence_id,
        response_sha256,
        protected_response_sha256,
        cloud_receipt_id,
        server_watermark,
        terminal_at_utc)
SELECT
    event.operation_id,
    parent.operation_id,
    event.receipt_id,
    event.local_sequence,
    event.business_id,
    event.node_id,
    event.order_id,
    event.order_item_id,
    event.previous_lifecycle_version,
    event.resulting_lifecycle_version,
    event.payload_sha256,
    parent.transport_state,
    CASE parent.transport_state
        WHEN 'rejected' THEN 'journal_rejection'
        ELSE 'dependency_rejection'
    END,
    NULL,
    NULL,
    NULL,
    NULL,
    NULL,
    parent.updated_at_utc
FROM hybrid_edge_inventory_lifecycle_events_v2 AS event
INNER JOIN hybrid_edge_aggregate_overlays AS overlay
  ON overlay.receipt_id = event.receipt_id
 AND overlay.local_sequence = event.local_sequence
 AND overlay.business_id = event.business_id
 AND overlay.node_id = event.node_id
 AND overlay.aggregate_type = 'order-item-inventory'
 AND overlay.aggregate_id = event.order_item_id
 AND overlay.previous_aggregate_version =
        event.previous_lifecycle_version
 AND overlay.resulting_aggregate_version =
        event.resulting_lifecycle_version
 AND overlay.payload_kind = 'pos-inventory-order-lifecycle-v2'
 AND overlay.payload_sha256 = event.payload_sha256
 AND overlay.state IN ('active', 'canonicalized', 'discarded')
INNER JOIN hybrid_edge_command_v2_journal AS parent
  ON parent.operation_id = overlay.operation_id
 AND parent.receipt_id = overlay.receipt_id
 AND parent.local_sequence = overlay.local_sequence
 AND parent.business_id = overlay.business_id
 AND parent.node_id = overlay.node_id
 AND parent.transport_state IN (
        'rejected', 'dependency_rejected')
WHERE parent.cloud_receipt_id IS NULL
  AND parent.server_watermark IS NULL;
""";

    // Only a case that cannot be adopted from either immutable terminal
    // SQLite evidence or validated aggregate history may terminate recovery.
    private const string UnclassifiedOrphanEventCountSql = """
SELECT COUNT(*)
FROM hybrid_edge_inventory_lifecycle_events_v2 AS event
WHERE NOT EXISTS (
    SELECT 1
    FROM hybrid_edge_inventory_lifecycle_event_dispositions_v1
        AS disposition
    WHERE disposition.lifecycle_operation_id = event.operation_id)
  AND NOT EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_journal AS live_parent
    INNER JOIN hybrid_edge_aggregate_overlays AS overlay
      ON overlay.operation_id = live_parent.operation_id
     AND overlay.receipt_id = event.receipt_id
     AND overlay.local_sequence = event.local_sequence
     AND overlay.business_id = event.business_id
     AND overlay.node_id = event.node_id
     AND overlay.aggregate_type = 'order-item-inventory'
     AND overlay.aggregate_id = event.order_item_id
     AND overlay.previous_aggregate_version =
            event.previous_lifecycle_version
     AND overlay.resulting_aggregate_version =
            event.resulting_lifecycle_version
     AND overlay.payload_kind = 'pos-inventory-order-lifecycle-v2'
     AND overlay.payload_sha256 = event.payload_sha256
    WHERE live_parent.receipt_id = event.receipt_id
      AND live_parent.local_sequence = event.local_sequence
      AND live_parent.business_id = event.business_id
      AND live_parent.node_id = event.node_id
      AND overlay.state IN (
            'active', 'canonicalized', 'discarded'));
""";

    /// <summary>
    /// Counts events whose journal parent is terminal but which lack an exact disposition from that
    /// parent. A disposition counts when its terminal_state equals the journal's, or when it
    /// records an earlier rejection, the journal is now acked with a later acked_at_utc, and the
    /// latest attempt is a verified protected ACK matching the journal. Example: an event rejected
    /// and later acked keeps its rejection row, since the ACK backfill is ignored by primary key,
    /// and the second branch lets it pass. That branch compares with = rather than IS, so it holds
    /// only when those journal fields are non-NULL.
    /// </summary>
    private const string LiveTerminalDispositionGapCountSql = """
SELECT COUNT(*)
FROM hybrid_edge_inventory_lifecycle_events_v2 AS event
INNER JOIN hybrid_edge_aggregate_overlays AS overlay
  ON overlay.receipt_id = event.receipt_id
 AND overlay.local_sequence = event.local_sequence
 AND overlay.business_id = event.business_id
 AND overlay.node_id = event.node_id
 AND overlay.aggregate_type = 'order-item-inventory'
 AND overlay.aggregate_id = event.order_item_id
 AND overlay.previous_aggregate_version =
        event.previous_lifecycle_version
 AND overlay.resulting_aggregate_version =
        event.resulting_lifecycle_version
 AND overlay.payload_kind = 'pos-inventory-order-lifecycle-v2'
 AND overlay.payload_sha256 = event.payload_sha256
INNER JOIN hybrid_edge_command_v2_journal AS parent
  ON parent.operation_id = overlay.operation_id
 AND parent.receipt_id = overlay.receipt_id
 AND parent.local_sequence = overlay.local_sequence
 AND parent.business_id = overlay.business_id
 AND parent.node_id = overlay.node_id
 AND parent.transport_state IN (
        'acked', 'rejected', 'dependency_rejected')
WHERE NOT EXISTS (
    SELECT 1
    FROM hybrid_edge_inventory_lifecycle_event_dispositions_v1
        AS disposition
    WHERE disposition.lifecycle_operation_id = event.operation_id
      AND disposition.parent_operation_id = parent.operation_id
      AND disposition.receipt_id = event.receipt_id
      AND disposition.local_sequence = event.local_sequence
      AND disposition.business_id = event.business_id
      AND disposition.node_id = event.node_id
      AND disposition.order_id = event.order_id
      AND disposition.order_item_id = event.order_item_id
      AND disposition.previous_lifecycle_version =
            event.previous_lifecycle_version
      AND disposition.resulting_lifecycle_version =
            event.resulting_lifecycle_version
      AND disposition.payload_sha256 = event.payload_sha256
      AND (disposition.terminal_state = parent.transport_state OR (
          -- Keep the original rejection immutable after a verified
          -- technical correction. The later protected ACK is durable
          -- evidence for the same operation and inventory event.
          disposition.terminal_state IN ('rejected', 'dependency_rejected')
          AND parent.transport_state = 'acked'
          AND disposition.terminal_at_utc < parent.acked_at_utc
          AND EXISTS (
              SELECT 1 FROM hybrid_edge_command_v2_dispatch_attempts ack
              WHERE ack.operation_id = parent.operation_id
                AND ack.attempt_state = 'terminal'
                AND ack.response_disposition = 'acked'
                AND ack.response_sha256 = parent.response_sha256
                AND ack.response_signing_key_id = parent.response_signing_key_id
                AND ack.response_signature = parent.response_signature
                AND ack.response_protection_key_id IS NOT NULL
                AND length(ack.protected_response_sha256) = 64
                AND typeof(ack.protected_response_blob) = 'blob'
                AND length(ack.protected_response_blob) > 0
                AND ack.cloud_receipt_id = parent.cloud_receipt_id
                AND ack.server_watermark = parent.server_watermark
                AND ack.response_verified_at_utc = parent.acked_at_utc
                AND ack.terminalized_at_utc = parent.acked_at_utc
                AND ack.attempt_number = (
                    SELECT MAX(latest.attempt_number)
                    FROM hybrid_edge_command_v2_dispatch_attempts latest
                    WHERE latest.operation_id = parent.operation_id)))));
""";

    /// <summary>
    /// Returns one row of two counts that must both be zero before any head moves. The first counts
    /// heads sharing an operation_id with a rejected event but disagreeing with it on another bound
    /// column. The second counts rejected heads with more than one ACKed candidate at the highest
    /// qualifying local_sequence; for example, two acked events for the same item both at
    /// local_sequence 5 put that head in the second count and fail the check.
    /// </summary>
    private const string RewindPreconditionSql = """
SELECT
    (SELECT COUNT(*)
     FROM hybrid_edge_inventory_lifecycle_heads_v2 AS head
     INNER JOIN hybrid_edge_inventory_lifecycle_events_v2 AS current
       ON current.operation_id = head.operation_id
     INNER JOIN
        hybrid_edge_inventory_lifecycle_event_dispositions_v1
            AS disposition
       ON disposition.lifecycle_operation_id = current.operation_id
      AND disposition.terminal_state IN (
            'rejected', 'dependency_rejected')
     WHERE NOT (
        current.business_id = head.business_id
        AND current.node_id = head.node_id
        AND current.order_id = head.order_id
        AND current.order_item_id = head.order_item_id
        AND current.local_sequence = head.local_sequence
        AND current.resulting_lifecycle_version = head.lifecycle_version
        AND current.result_sha256 = head.result_sha256
        AND current.payload_sha256 = head.payload_sha256
        AND current.payload_canonical_utf8 =
            head.payload_canonical_utf8
        AND current.created_at_utc = head.updated_at_utc)),
    (SELECT COUNT(*)
     FROM (
        SELECT head.business_id, head.node_id, head.order_item_id
        FROM hybrid_edge_inventory_lifecycle_heads_v2 AS head
        INNER JOIN hybrid_edge_inventory_lifecycle_events_v2 AS current
          ON current.operation_id = head.operation_id
        INNER JOIN
            hybrid_edge_inventory_lifecycle_event_dispositions_v1
                AS disposition
          ON disposition.lifecycle_operation_id = current.operation_id
         AND disposition.terminal_state IN (
                'rejected', 'dependency_rejected')
        INNER JOIN hybrid_edge_inventory_lifecycle_acked_events_v1
            AS candidate
          ON candidate.business_id = current.business_id
         AND candidate.node_id = current.node_id
         AND candidate.order_id = current.order_id
         AND candidate.order_item_id = current.order_item_id
         AND candidate.local_sequence < current.local_sequence
         AND candidate.resulting_lifecycle_version <=
                current.previous_lifecycle_version
        WHERE candidate.local_sequence = (
            SELECT MAX(latest.local_sequence)
            FROM hybrid_edge_inventory_lifecycle_acked_events_v1
                AS latest
            WHERE latest.business_id = current.business_id
              AND latest.node_id = current.node_id
              AND latest.order_id = current.order_id
              AND latest.order_item_id = current.order_item_id
              AND latest.local_sequence < current.local_sequence
              AND latest.resulting_lifecycle_version <=
                    current.previous_lifecycle_version)
        GROUP BY head.business_id, head.node_id, head.order_item_id
        HAVING COUNT(*) > 1));
""";

    /// <summary>
    /// Moves each head still exactly bound to a rejected or dependency_rejected event to the acked
    /// event for the same business, node, order and item with the highest local_sequence below it
    /// and a resulting version no greater than its previous version. Example: rejected head at
    /// sequence 8 going from version 2 to 3, acked events at sequences 3 and 5 with resulting
    /// versions 1 and 2; both qualify, sequence 5 wins, and the head returns to version 2. The
    /// DELETE then removes heads still bound to rejected events, which by then are only those with
    /// no candidate.
    /// </summary>
    private const string RewindStaleTerminalHeadsSql = """
UPDATE hybrid_edge_inventory_lifecycle_heads_v2 AS head
SET (
    order_id,
    operation_id,
    local_sequence,
    lifecycle_version,
    result_sha256,
    payload_sha256,
    payload_canonical_utf8,
    updated_at_utc) = (
        SELECT
            candidate.order_id,
            candidate.operation_id,
            candidate.local_sequence,
            candidate.resulting_lifecycle_version,
            candidate.result_sha256,
            candidate.payload_sha256,
            candidate.payload_canonical_utf8,
            candidate.created_at_utc
        FROM hybrid_edge_inventory_lifecycle_acked_events_v1
            AS candidate
        INNER JOIN hybrid_edge_inventory_lifecycle_events_v2 AS current
          ON current.operation_id = head.operation_id
        WHERE candidate.business_id = current.business_id
          AND candidate.node_id = current.node_id
          AND candidate.order_id = current.order_id
          AND candidate.order_item_id = current.order_item_id
          AND candidate.local_sequence < current.local_sequence
          AND candidate.resulting_lifecycle_version <=
                current.previous_lifecycle_version
        ORDER BY candidate.local_sequence DESC
        LIMIT 1)
WHERE EXISTS (
    SELECT 1
    FROM hybrid_edge_inventory_lifecycle_events_v2 AS current
    INNER JOIN
        hybrid_edge_inventory_lifecycle_event_dispositions_v1
            AS disposition
      ON disposition.lifecycle_operation_id = current.operation_id
     AND disposition.terminal_state IN (
            'rejected', 'dependency_rejected')
    WHERE current.operation_id = head.operation_id
      AND current.business_id = head.business_id
      AND current.node_id = head.node_id
      AND current.order_id = head.order_id
      AND current.order_item_id = head.order_item_id
      AND current.local_sequence = head.local_sequence
      AND current.resulting_lifecycle_version = head.lifecycle_version
      AND current.result_sha256 = head.result_sha256
      AND current.payload_sha256 = head.payload_sha256
      AND current.payload_canonical_utf8 = head.payload_canonical_utf8
      AND current.created_at_utc = head.updated_at_utc)
  AND EXISTS (
      SELECT 1
      FROM hybrid_edge_inventory_lifecycle_acked_events_v1 AS candidate
      INNER JOIN hybrid_edge_inventory_lifecycle_events_v2 AS current
        ON current.operation_id = head.operation_id
      WHERE candidate.business_id = current.business_id
        AND candidate.node_id = current.node_id
        AND candidate.order_id = current.order_id
        AND candidate.order_item_id = current.order_item_id
        AND candidate.local_sequence < current.local_sequence
        AND candidate.resulting_lifecycle_version <=
            current.previous_lifecycle_version);

DELETE FROM hybrid_edge_inventory_lifecycle_heads_v2 AS head
WHERE EXISTS (
    SELECT 1
    FROM hybrid_edge_inventory_lifecycle_events_v2 AS current
    INNER JOIN
        hybrid_edge_inventory_lifecycle_event_dispositions_v1
            AS disposition
      ON disposition.lifecycle_operation_id = current.operation_id
     AND disposition.terminal_state IN (
            'rejected', 'dependency_rejected')
    WHERE current.operation_id = head.operation_id
      AND current.business_id = head.business_id
      AND current.node_id = head.node_id
      AND current.order_id = head.order_id
      AND current.order_item_id = head.order_item_id
      AND current.local_sequence = head.local_sequence
      AND current.resulting_lifecycle_version = head.lifecycle_version
      AND current.result_sha256 = head.result_sha256
      AND current.payload_sha256 = head.payload_sha256
      AND current.payload_canonical_utf8 = head.payload_canonical_utf8
      AND current.created_at_utc = head.updated_at_utc);
""";

    private const string ValidateDataSql = """
SELECT
    (SELECT COUNT(*)
     FROM hybrid_edge_inventory_lifecycle_event_dispositions_v1
        AS disposition
     LEFT JOIN hybrid_edge_inventory_lifecycle_events_v2 AS event
       ON event.operation_id = disposition.lifecycle_operation_id
      AND event.receipt_id = disposition.receipt_id
      AND event.local_sequence = disposition.local_sequence
      AND event.business_id = disposition.business_id
      AND event.node_id = disposition.node_id
      AND event.order_id = disposition.order_id
      AND event.order_item_id = disposition.order_item_id
      AND event.previous_lifecycle_version =
            disposition.previous_lifecycle_version
      AND event.resulting_lifecycle_version =
            disposition.resulting_lifecycle_version
      AND event.payload_sha256 = disposition.payload_sha256
     WHERE event.operation_id IS NULL),
    (SELECT COUNT(*)
     FROM hybrid_edge_inventory_lifecycle_heads_v2 AS head
     INNER JOIN hybrid_edge_inventory_lifecycle_events_v2 AS event
       ON event.operation_id = head.operation_id
      AND event.business_id = head.business_id
      AND event.node_id = head.node_id
      AND event.order_id = head.order_id
      AND event.order_item_id = head.order_item_id
      AND event.local_sequence = head.local_sequence
      AND event.resulting_lifecycle_version = head.lifecycle_version
      AND event.result_sha256 = head.result_sha256
      AND event.payload_sha256 = head.payload_sha256
      AND event.payload_canonical_utf8 = head.payload_canonical_utf8
      AND event.created_at_utc = head.updated_at_utc
     INNER JOIN
        hybrid_edge_inventory_lifecycle_event_dispositions_v1
            AS disposition
       ON disposition.lifecycle_operation_id = event.operation_id
      AND disposition.terminal_state IN (
            'rejected', 'dependency_rejected')),
    (SELECT COUNT(*) FROM pragma_foreign_key_check);
""";

    /// <summary>
    /// Each entry holds the sqlite_schema type, object name, tbl_name and SQL text expected for one
    /// installed object; ValidateSchemaAsync checks them one by one, and RequiredSchemaObjects and
    /// UpgradeBoundaryObjectNames are projected from this same list. Adding or changing an object
    /// means changing both this list and CurrentSchemaSql.
    /// </summary>
    private static readonly SchemaObject[] SchemaObjects =
    [
        new("table", DispositionTable, DispositionTable,
            DispositionTableSql),
        new("index", DispositionScopeIndex, DispositionTable,
            DispositionScopeIndexSql),
        new("view", AckedEventView, AckedEventView, AckedEventViewSql),
        new("trigger", DispositionInsertGuardTrigger,
            DispositionTable, DispositionInsertGuardSql),
        new("trigger", DispositionUpdateGuardTrigger, DispositionTable,
            DispositionUpdateGuardSql),
        new("trigger", DispositionDeleteGuardTrigger, DispositionTable,
            DispositionDeleteGuardSql),
        new(
            "trigger",
            AckCaptureTrigger,
            "hybrid_edge_command_v2_dispatch_attempts",
            AckCaptureTriggerSql),
        new(
            "trigger",
            TerminalHeadRewindTrigger,
            "hybrid_edge_command_v2_journal",
            TerminalHeadRewindTriggerSql),
        new("trigger", RetentionDispositionGuardTrigger,
            "hybrid_edge_command_v2_journal",
            RetentionDispositionGuardSql),
    ];

    /// <summary>Stable schema identities for boundary completeness proof.</summary>
    internal static readonly string[] RequiredSchemaObjects =
        SchemaObjects.Select(static item => item.Name).ToArray();

    /// <summary>Relations only created at the lifecycle upgrade boundary.</summary>
    internal static readonly IReadOnlySet<string> UpgradeBoundaryObjectNames =
        RequiredSchemaObjects.ToHashSet(StringComparer.Ordinal);

    /// <summary>Migration ids recorded for every valid upgrade boundary.</summary>
    internal static readonly IReadOnlySet<string> UpgradeBoundaryMigrationIds =
        new HashSet<string>(StringComparer.Ordinal) { MigrationId };

    /// <summary>
    /// ApplyAsync runs this as one multi-statement command. The table comes first because the
    /// index, view and triggers name it; pieces are joined only by newlines, so each one must end
    /// its own statement.
    /// </summary>
    internal const string CurrentSchemaSql = DispositionTableSql + "\n" +
        DispositionScopeIndexSql + "\n" +
        AckedEventViewSql + "\n" +
        DispositionInsertGuardSql + "\n" +
        DispositionUpdateGuardSql + "\n" +
        DispositionDeleteGuardSql + "\n" +
        AckCaptureTriggerSql + "\n" +
        TerminalHeadRewindTriggerSql + "\n" +
        RetentionDispositionGuardSql;

    /// <summary>
    /// Adopts evidence already in the database. It first refuses to go on if any event has neither
    /// a disposition nor a journal parent with a matching overlay, then backfills acked and
    /// rejected dispositions, then requires that no terminal journal row still has an event without
    /// exact evidence. Each failure throws, which makes ApplyCurrentSchemaAsync roll back all work
    /// in the transaction.
    /// </summary>
    private static async Task CapturePersistedTerminalDispositionsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand unclassified = connection.CreateCommand();
        unclassified.Transaction = transaction;
        unclassified.CommandText = UnclassifiedOrphanEventCountSql;
        // Convert.ToInt64 turns the boxed COUNT(*) into a number; any non-zero count stops before
        // backfilling, since the insert guard needs exactly such a parent and overlay for a
        // disposition to be written.
        if (Convert.ToInt64(
                await unclassified.ExecuteScalarAsync(cancellationToken)
                    .ConfigureAwait(false)) != 0)
            throw Invalid("An orphan lifecycle event cannot be adopted exactly.");

        // Both backfills pass through the insert guard trigger, which exists on both paths by the
        // time this runs; they select journal rows in disjoint transport states.
        await ExecuteAsync(
                connection,
                transaction,
                CaptureLiveAckedDispositionsSql,
                cancellationToken)
            .ConfigureAwait(false);
        await ExecuteAsync(
                connection,
                transaction,
                CaptureLiveRejectedDispositionsSql,
                cancellationToken)
            .ConfigureAwait(false);

        await using SqliteCommand postcondition = connection.CreateCommand();
        postcondition.Transaction = transaction;
        // Runs after both backfills so it sees their rows; a non-zero count means some terminal
        // event could not be matched to exact evidence.
        postcondition.CommandText = LiveTerminalDispositionGapCountSql;
        if (Convert.ToInt64(
                await postcondition.ExecuteScalarAsync(cancellationToken)
                    .ConfigureAwait(false)) != 0)
            throw Invalid("A live terminal lifecycle event lacks exact durable evidence.");
    }

    /// <summary>
    /// Moves stale heads only after proving the move is unambiguous, then confirms event history is
    /// untouched. The event count is read before and after; the rewind statements only update or
    /// delete heads, so a different count after them throws.
    /// </summary>
    private static async Task RewindStaleTerminalHeadsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Read before the precondition query so the later comparison spans the whole rewind.
        long eventCount = await ReadEventCountAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        // Scoped block so the precondition reader is closed before the UPDATE and DELETE execute.
        await using (SqliteCommand validation = connection.CreateCommand())
        {
            validation.Transaction = transaction;
            validation.CommandText = RewindPreconditionSql;
            await using SqliteDataReader reader = await validation
                .ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            // Requires exactly one row with both counts zero; no row, a non-zero count or an
            // unexpected second row throws before any head changes.
            if (!await reader.ReadAsync(cancellationToken)
                    .ConfigureAwait(false)
                || reader.GetInt64(0) != 0
                || reader.GetInt64(1) != 0
                || await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                throw Invalid("A terminal head or its latest ACKed predecessor is ambiguous.");
        }

        // Executes the UPDATE and then the DELETE as one command; that order keeps heads with an
        // ACKed predecessor from being deleted.
        await ExecuteAsync(
                connection,
                transaction,
                RewindStaleTerminalHeadsSql,
                cancellationToken)
            .ConfigureAwait(false);
        // Compared with the count read before the precondition check.
        if (await ReadEventCountAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false) != eventCount)
            throw Invalid("Immutable lifecycle event history changed.");
    }

    /// <summary>
    /// Takes a nullable transaction so it can also run outside one; every caller in this class
    /// passes the migration transaction.
    /// </summary>
    private static async Task<long> ReadEventCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT COUNT(*) FROM hybrid_edge_inventory_lifecycle_events_v2;";
        object? value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        // COUNT(*) arrives boxed; Convert.ToInt64 converts it without depending on the exact boxed
        // type.
        return Convert.ToInt64(value);
    }
    /// <summary>
    /// Entry point. One transaction covers reading the marker and whichever path follows, so the
    /// install-or-maintain decision cannot race another writer and all work commits or rolls back
    /// together.
    /// </summary>
    internal static async Task ApplyCurrentSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // With the default isolation level, deferred: false makes Microsoft.Data.Sqlite issue
        // BEGIN IMMEDIATE, taking the write lock at the start instead of at the first write.
        await using SqliteTransaction transaction =
            connection.BeginTransaction(deferred: false);
        try
        {
            // 0 means not yet installed, 1 means installed and to be checked again, and any other
            // count is treated as corrupt.
            long marker = await ReadMigrationMarkerCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // Neither branch commits; both leave that to the shared commit below, and the error
            // branch goes straight to the rollback.
            if (marker == 0)
                await ApplyAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);
            else if (marker == 1)
                await RepairAndValidateAppliedAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
            else
                throw Invalid("The migration marker is ambiguous.");

            // Reached only after the chosen path has finished its own validation.
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Uses CancellationToken.None so a cancelled caller still gets the rollback; the bare
            // throw rethrows the original exception with its stack.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Installs the schema inside a caller-supplied transaction and can be called directly, so it
    /// repeats the marker and ownership checks. The order is fixed: predecessor checks, retention
    /// marker adoption, object creation, backfill, rewind, marker insert, then validation, which
    /// needs the marker and therefore comes last.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Argument checks happen before any database access.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // Rejects a transaction opened on another connection, and a database where this migration
        // is already recorded.
        if (transaction.Connection != connection
            || await ReadMigrationMarkerCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false) != 0)
        {
            throw Invalid("The migration marker is not new.");
        }

        // Verifies prerequisite migrations and tables and returns how many retention markers
        // exist, 0 or 1.
        long retentionMarkerCount = await RequirePredecessorSchemaAsync(
            connection,
            transaction,
            cancellationToken)
            .ConfigureAwait(false);
        // When the retention schema objects exist but their marker does not, the marker is
        // inserted here, before the exact retention schema check below runs.
        if (retentionMarkerCount == 0)
        {
            await using SqliteCommand retentionMarker =
                connection.CreateCommand();
            retentionMarker.Transaction = transaction;
            retentionMarker.CommandText =
                "INSERT INTO schema_migrations (id, applied_at_utc) VALUES ($id, $appliedAtUtc);";
            // Same id string that RequirePredecessorSchemaAsync counts; the two literals must stay
            // identical or adoption and the later check disagree.
            retentionMarker.Parameters.AddWithValue(
                "$id",
                "20260822_0100_hybrid_edge_bridge_operation_retention_v1");
            // Current UTC time in round-trip format; this value is stored in schema_migrations and
            // is not bound by the disposition table's timestamp CHECK.
            retentionMarker.Parameters.AddWithValue(
                "$appliedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));
            // ExecuteNonQueryAsync returns the affected row count; anything but 1 throws.
            if (await retentionMarker.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false) != 1)
                throw Invalid("The retention marker was not adopted exactly once.");
        }

        // Checked only after the retention marker is certain to exist, adopted just above when it
        // was missing.
        if (!await HybridEdgeBridgeOperationRetentionSchema
                .HasExactInstalledSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false))
        {
            throw Invalid("The retention schema could not be adopted exactly.");
        }

        // Creates the table, index, view and all triggers in one command; from here on every
        // disposition insert passes the insert guard.
        await ExecuteAsync(
                connection,
                transaction,
                CurrentSchemaSql,
                cancellationToken)
            .ConfigureAwait(false);
        // Must precede the rewind, because the rewind finds stale heads only through existing
        // rejection dispositions.
        await CapturePersistedTerminalDispositionsAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        // Heads bound to rejections captured just above are moved or deleted here.
        await RewindStaleTerminalHeadsAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);

        // The marker goes in before validation because ValidateSchemaAsync requires exactly one
        // marker row.
        await using (SqliteCommand marker = connection.CreateCommand())
        {
            marker.Transaction = transaction;
            marker.CommandText =
                "INSERT INTO schema_migrations (id, applied_at_utc) VALUES ($id, $appliedAtUtc);";
            marker.Parameters.AddWithValue("$id", MigrationId);
            marker.Parameters.AddWithValue(
                "$appliedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));
            if (await marker.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false) != 1)
                throw Invalid("The migration marker was not inserted exactly once.");
        }

        // Final comparison of stored SQL and data invariants inside the same transaction; a
        // failure rolls back the whole install.
        await ValidateAppliedAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Maintenance path for a database that already carries the marker. Capture and rewind rerun
    /// here: INSERT OR IGNORE skips events already captured, and the rewind only touches heads
    /// still bound to a rejected event, so settled rows are left as they are.
    /// </summary>
    internal static async Task RepairAndValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Runs before ValidateSchemaAsync so a rewind trigger whose stored text differs from
        // TerminalHeadRewindTriggerSql is replaced instead of rejected.
        await RepairTerminalHeadRewindTriggerAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        // Also requires the exact retention schema and exactly one marker row before any data is
        // touched.
        await ValidateSchemaAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        // Picks up terminal journal rows whose events still lack dispositions; rows already
        // captured are skipped.
        await CapturePersistedTerminalDispositionsAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        // Heads moved on an earlier run no longer bind to a rejected event, so they are not moved
        // again.
        await RewindStaleTerminalHeadsAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        // Data checks only; calling ValidateAppliedAsync would repeat the schema comparison done
        // above.
        await ValidateDataAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Drops and recreates the head rewind trigger within the caller's transaction, so a rollback
    /// restores the previous definition.
    /// </summary>
    private static async Task RepairTerminalHeadRewindTriggerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Must match TerminalHeadRewindTriggerSql after SqlEquals normalization, because
        // RepairAndValidateAppliedAsync compares the stored text of this trigger against that
        // constant right after this runs.
        const string repairSql = """
DROP TRIGGER IF EXISTS trg_he_inventory_lifecycle_terminal_head_rewind_v1;
CREATE TRIGGER trg_he_inventory_lifecycle_terminal_head_rewind_v1
AFTER UPDATE OF transport_state
ON hybrid_edge_command_v2_journal
WHEN OLD.transport_state <> NEW.transport_state
  AND NEW.transport_state IN ('rejected', 'dependency_rejected')
BEGIN
    INSERT OR IGNORE INTO
        hybrid_edge_inventory_lifecycle_event_dispositions_v1 (
            lifecycle_operation_id,
            parent_operation_id,
            receipt_id,
            local_sequence,
            business_id,
            node_id,
            order_id,
            order_item_id,
            previous_lifecycle_version,
            resulting_lifecycle_version,
            payload_sha256,
            terminal_state,
            evidence_kind,
            evidence_id,
            response_sha256,
            protected_response_sha256,
            cloud_receipt_id,
            server_watermark,
            terminal_at_utc)
    SELECT
        event.operation_id,
        NEW.operation_id,
        event.receipt_id,
        event.local_sequence,
        event.business_id,
        event.node_id,
        event.order_id,
        event.order_item_id,
        event.previous_lifecycle_version,
        event.resulting_lifecycle_version,
        event.payload_sha256,
        NEW.transport_state,
        CASE NEW.transport_state
            WHEN 'rejected' THEN 'journal_rejection'
            ELSE 'dependency_rejection'
        END,
        NULL,
        NULL,
        NULL,
        NULL,
        NULL,
        NEW.updated_at_utc
    FROM hybrid_edge_inventory_lifecycle_events_v2 AS event
    INNER JOIN hybrid_edge_aggregate_overlays AS overlay
      ON overlay.receipt_id = event.receipt_id
     AND overlay.local_sequence = event.local_sequence
     AND overlay.business_id = event.business_id
     AND overlay.node_id = event.node_id
     AND overlay.aggregate_type = 'order-item-inventory'
     AND overlay.aggregate_id = event.order_item_id
     AND overlay.previous_aggregate_version =
            event.previous_lifecycle_version
     AND overlay.resulting_aggregate_version =
            event.resulting_lifecycle_version
     AND overlay.payload_kind = 'pos-inventory-order-lifecycle-v2'
     AND overlay.payload_sha256 = event.payload_sha256
     AND overlay.state IN ('active', 'canonicalized', 'discarded')
    WHERE overlay.operation_id = NEW.operation_id
      AND event.receipt_id = NEW.receipt_id
      AND event.local_sequence = NEW.local_sequence
      AND event.business_id = NEW.business_id
      AND event.node_id = NEW.node_id;

    SELECT CASE WHEN EXISTS (
        SELECT 1
        FROM hybrid_edge_inventory_lifecycle_events_v2 AS event
        INNER JOIN hybrid_edge_aggregate_overlays AS overlay
          ON overlay.operation_id = NEW.operation_id
         AND overlay.receipt_id = event.receipt_id
         AND overlay.local_sequence = event.local_sequence
         AND overlay.business_id = event.business_id
         AND overlay.node_id = event.node_id
         AND overlay.aggregate_type = 'order-item-inventory'
         AND overlay.aggregate_id = event.order_item_id
         AND overlay.previous_aggregate_version =
                event.previous_lifecycle_version
         AND overlay.resulting_aggregate_version =
                event.resulting_lifecycle_version
         AND overlay.payload_kind =
                'pos-inventory-order-lifecycle-v2'
         AND overlay.payload_sha256 = event.payload_sha256
        WHERE event.receipt_id = NEW.receipt_id
          AND event.local_sequence = NEW.local_sequence
          AND event.business_id = NEW.business_id
          AND event.node_id = NEW.node_id
          AND NOT EXISTS (
              SELECT 1
              FROM
                  hybrid_edge_inventory_lifecycle_event_dispositions_v1
                      AS disposition
              WHERE disposition.lifecycle_operation_id =
                    event.operation_id
                AND disposition.parent_operation_id = NEW.operation_id
                AND disposition.terminal_state = NEW.transport_state
                AND disposition.evidence_kind =
                    CASE NEW.transport_state
                        WHEN 'rejected' THEN 'journal_rejection'
                        ELSE 'dependency_rejection'
                    END
                AND disposition.terminal_at_utc =
                    NEW.updated_at_utc))
        THEN RAISE(
            ROLLBACK,
            'inventory lifecycle rejection disposition was not captured')
    END;

    SELECT CASE WHEN EXISTS (
        SELECT 1
        FROM hybrid_edge_inventory_lifecycle_heads_v2 AS head
        INNER JOIN hybrid_edge_inventory_lifecycle_events_v2 AS current
          ON current.operation_id = head.operation_id
        INNER JOIN
            hybrid_edge_inventory_lifecycle_event_dispositions_v1
                AS disposition
          ON disposition.lifecycle_operation_id = current.operation_id
         AND disposition.parent_operation_id = NEW.operation_id
         AND disposition.terminal_state = NEW.transport_state
        WHERE NOT (
            current.business_id = head.business_id
            AND current.node_id = head.node_id
            AND current.order_id = head.order_id
            AND current.order_item_id = head.order_item_id
            AND current.local_sequence = head.local_sequence
            AND current.resulting_lifecycle_version =
                head.lifecycle_version
            AND current.result_sha256 = head.result_sha256
            AND current.payload_sha256 = head.payload_sha256
            AND current.payload_canonical_utf8 =
                head.payload_canonical_utf8
            AND current.created_at_utc = head.updated_at_utc))
        THEN RAISE(
            ROLLBACK,
            'terminal inventory lifecycle head binding is invalid')
    END;

    SELECT CASE WHEN EXISTS (
        SELECT 1
        FROM hybrid_edge_inventory_lifecycle_heads_v2 AS head
        INNER JOIN hybrid_edge_inventory_lifecycle_events_v2 AS current
          ON current.operation_id = head.operation_id
        INNER JOIN
            hybrid_edge_inventory_lifecycle_event_dispositions_v1
                AS disposition
          ON disposition.lifecycle_operation_id = current.operation_id
         AND disposition.parent_operation_id = NEW.operation_id
         AND disposition.terminal_state = NEW.transport_state
        WHERE 1 < (
            SELECT COUNT(*)
            FROM hybrid_edge_inventory_lifecycle_acked_events_v1
                AS candidate
            WHERE candidate.business_id = current.business_id
              AND candidate.node_id = current.node_id
              AND candidate.order_id = current.order_id
              AND candidate.order_item_id = current.order_item_id
              AND candidate.local_sequence < current.local_sequence
              AND candidate.resulting_lifecycle_version <=
                    current.previous_lifecycle_version
              AND candidate.local_sequence = (
                  SELECT MAX(latest.local_sequence)
                  FROM
                      hybrid_edge_inventory_lifecycle_acked_events_v1
                          AS latest
                  WHERE latest.business_id = current.business_id
                    AND latest.node_id = current.node_id
                    AND latest.order_id = current.order_id
                    AND latest.order_item_id = current.order_item_id
                    AND latest.local_sequence < current.local_sequence
                    AND latest.resulting_lifecycle_version <=
                          current.previous_lifecycle_version)))
        THEN RAISE(
            ROLLBACK,
            'latest ACKed inventory lifecycle predecessor is ambiguous')
    END;

    UPDATE hybrid_edge_inventory_lifecycle_heads_v2
    SET (
        order_id,
        operation_id,
        local_sequence,
        lifecycle_version,
        result_sha256,
        payload_sha256,
        payload_canonical_utf8,
        updated_at_utc) = (
            SELECT
                candidate.order_id,
                candidate.operation_id,
                candidate.local_sequence,
                candidate.resulting_lifecycle_version,
                candidate.result_sha256,
                candidate.payload_sha256,
                candidate.payload_canonical_utf8,
                candidate.created_at_utc
            FROM hybrid_edge_inventory_lifecycle_acked_events_v1
                AS candidate
            INNER JOIN hybrid_edge_inventory_lifecycle_events_v2
                AS current
              ON current.operation_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.operation_id
            WHERE candidate.business_id = current.business_id
              AND candidate.node_id = current.node_id
              AND candidate.order_id = current.order_id
              AND candidate.order_item_id = current.order_item_id
              AND candidate.local_sequence < current.local_sequence
              AND candidate.resulting_lifecycle_version <=
                    current.previous_lifecycle_version
            ORDER BY candidate.local_sequence DESC
            LIMIT 1)
    WHERE EXISTS (
        SELECT 1
        FROM hybrid_edge_inventory_lifecycle_events_v2 AS current
        INNER JOIN
            hybrid_edge_inventory_lifecycle_event_dispositions_v1
                AS disposition
          ON disposition.lifecycle_operation_id = current.operation_id
         AND disposition.parent_operation_id = NEW.operation_id
         AND disposition.terminal_state = NEW.transport_state
        WHERE current.operation_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.operation_id
          AND current.business_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.business_id
          AND current.node_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.node_id
          AND current.order_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.order_id
          AND current.order_item_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.order_item_id
          AND current.local_sequence =
                    hybrid_edge_inventory_lifecycle_heads_v2.local_sequence
          AND current.resulting_lifecycle_version =
                hybrid_edge_inventory_lifecycle_heads_v2.lifecycle_version
          AND current.result_sha256 =
                hybrid_edge_inventory_lifecycle_heads_v2.result_sha256
          AND current.payload_sha256 =
                hybrid_edge_inventory_lifecycle_heads_v2.payload_sha256
          AND current.payload_canonical_utf8 =
                hybrid_edge_inventory_lifecycle_heads_v2.payload_canonical_utf8
          AND current.created_at_utc =
                hybrid_edge_inventory_lifecycle_heads_v2.updated_at_utc)
      AND EXISTS (
          SELECT 1
          FROM hybrid_edge_inventory_lifecycle_acked_events_v1
              AS candidate
          INNER JOIN hybrid_edge_inventory_lifecycle_events_v2
              AS current
            ON current.operation_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.operation_id
          WHERE candidate.business_id = current.business_id
            AND candidate.node_id = current.node_id
            AND candidate.order_id = current.order_id
            AND candidate.order_item_id = current.order_item_id
            AND candidate.local_sequence < current.local_sequence
            AND candidate.resulting_lifecycle_version <=
                  current.previous_lifecycle_version);

    DELETE FROM hybrid_edge_inventory_lifecycle_heads_v2
    WHERE EXISTS (
        SELECT 1
        FROM hybrid_edge_inventory_lifecycle_events_v2 AS current
        INNER JOIN
            hybrid_edge_inventory_lifecycle_event_dispositions_v1
                AS disposition
          ON disposition.lifecycle_operation_id = current.operation_id
         AND disposition.parent_operation_id = NEW.operation_id
         AND disposition.terminal_state = NEW.transport_state
        WHERE current.operation_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.operation_id
          AND current.business_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.business_id
          AND current.node_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.node_id
          AND current.order_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.order_id
          AND current.order_item_id =
                    hybrid_edge_inventory_lifecycle_heads_v2.order_item_id
          AND current.local_sequence =
                    hybrid_edge_inventory_lifecycle_heads_v2.local_sequence
          AND current.resulting_lifecycle_version =
                hybrid_edge_inventory_lifecycle_heads_v2.lifecycle_version
          AND current.result_sha256 =
                hybrid_edge_inventory_lifecycle_heads_v2.result_sha256
          AND current.payload_sha256 =
                hybrid_edge_inventory_lifecycle_heads_v2.payload_sha256
          AND current.payload_canonical_utf8 =
                hybrid_edge_inventory_lifecycle_heads_v2.payload_canonical_utf8
          AND current.created_at_utc =
                hybrid_edge_inventory_lifecycle_heads_v2.updated_at_utc);
END;
""";
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = repairSql;
        // Both statements run through one command; DROP uses IF EXISTS, so a missing trigger is
        // simply created.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Schema first, then data; ApplyAsync calls this as its last step.
    /// </summary>
    internal static async Task ValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await ValidateSchemaAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        await ValidateDataAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Parameterized count of MigrationId rows; the nullable transaction lets it run outside one.
    /// </summary>
    internal static async Task<long> ReadMigrationMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        command.Parameters.AddWithValue("$id", MigrationId);
        object? value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToInt64(value);
    }

    /// <summary>
    /// Confirms the database is in the expected predecessor state and returns the retention marker
    /// count for ApplyAsync to act on.
    /// </summary>
    private static async Task<long> RequirePredecessorSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Awaited before any of the counts below are read.
        await HybridEdgePosInventoryOrderLifecycleOverlayMigrationV2
            .RequireAppliedAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // Returns one row of seven counts: composite lifecycle marker, retention marker,
        // predecessor marker, then the existence of the compact receipt, overlay, claim and
        // dispatch attempt tables.
        command.CommandText =
            """
            SELECT
                (SELECT COUNT(*) FROM schema_migrations WHERE id = $composite),
                (SELECT COUNT(*) FROM schema_migrations WHERE id = $retention),
                (SELECT COUNT(*) FROM schema_migrations WHERE id = $predecessor),
                (SELECT COUNT(*) FROM sqlite_schema
                    WHERE type = 'table' AND name = $receiptTable),
                (SELECT COUNT(*) FROM sqlite_schema
                    WHERE type = 'table' AND name = $overlayTable),
                (SELECT COUNT(*) FROM sqlite_schema
                    WHERE type = 'table' AND name = $claimTable),
                (SELECT COUNT(*) FROM sqlite_schema
                    WHERE type = 'table' AND name = $attemptTable);
            """;
        // Marker ids and table names are bound to the placeholders above rather than inlined into
        // the SQL.
        command.Parameters.AddWithValue(
            "$composite",
            CompositeLifecycleMigrationId);
        command.Parameters.AddWithValue(
            "$retention",
            "20260822_0100_hybrid_edge_bridge_operation_retention_v1");
        command.Parameters.AddWithValue(
            "$predecessor",
            "20260829_0122_receipt_admission_quarantine_recovery_dependency_v1");
        command.Parameters.AddWithValue(
            "$receiptTable",
            "hybrid_edge_command_v2_compact_receipts");
        command.Parameters.AddWithValue(
            "$overlayTable",
            "hybrid_edge_aggregate_overlays");
        command.Parameters.AddWithValue(
            "$claimTable",
            "hybrid_edge_command_v2_aggregate_claims");
        command.Parameters.AddWithValue(
            "$attemptTable",
            "hybrid_edge_command_v2_dispatch_attempts");
        await using SqliteDataReader reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // No row at all is treated like a missing predecessor.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            throw Invalid("The predecessor schema is unavailable.");
        // Read before the combined check so it can be returned afterwards.
        long retentionMarkerCount = reader.GetInt64(1);
        // Column 0 must be 1 and column 1 may be 0 or 1; Enumerable.Range(2, 5) yields indexes 2
        // to 6, so the predecessor marker and all four tables must each count exactly 1. A second
        // row also throws.
        if (reader.GetInt64(0) != 1 ||
            retentionMarkerCount is < 0 or > 1 ||
            Enumerable.Range(2, 5).Any(index => reader.GetInt64(index) != 1) ||
            await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            throw Invalid("The predecessor schema is unavailable.");
        // Checks only that the retention schema objects exist; their marker may still be missing
        // and is adopted by ApplyAsync.
        if (!await HybridEdgeBridgeOperationRetentionSchema
                .HasExactInstalledSchemaObjectsAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false))
            throw Invalid("The predecessor retention schema is unavailable.");
        // ApplyAsync inserts the retention marker only when this is 0.
        return retentionMarkerCount;
    }

    /// <summary>
    /// Checks the exact retention schema, the migration marker count and, for each SchemaObjects
    /// entry, that sqlite_schema holds exactly one row with that name, type, tbl_name and SQL text.
    /// </summary>
    private static async Task ValidateSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Uses the exact installed-schema check, which on the install path runs only after the
        // retention marker has been adopted.
        if (!await HybridEdgeBridgeOperationRetentionSchema
                .HasExactInstalledSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false))
            throw Invalid("The retention schema is invalid.");
        // Exactly one marker is required, which is why ApplyAsync inserts the marker before
        // calling validation.
        if (await ReadMigrationMarkerCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false) != 1)
            throw Invalid("The migration marker is invalid.");
        // One query per object, so the thrown message names the first object that fails.
        foreach (SchemaObject expected in SchemaObjects)
        {
            await using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // sql IS NOT NULL excludes automatically created indexes, which have no stored SQL; a
            // missing row makes the check below throw.
            command.CommandText =
                "SELECT type, tbl_name, sql FROM sqlite_schema WHERE name = $name AND sql IS NOT NULL;";
            command.Parameters.AddWithValue("$name", expected.Name);
            await using SqliteDataReader reader = await command
                .ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            // Throws when the row is missing, type or tbl_name differ by ordinal comparison, the
            // SQL text differs after normalization, or a second row exists.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
                || !string.Equals(
                    reader.GetString(0),
                    expected.Type,
                    StringComparison.Ordinal)
                || !string.Equals(
                    reader.GetString(1),
                    expected.TableName,
                    StringComparison.Ordinal)
                || !SqlEquals(reader.GetString(2), expected.Sql)
                || await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Stops at the first mismatch; later objects are not checked.
                throw Invalid($"The schema object '{expected.Name}' is invalid.");
            }
        }
    }

    /// <summary>
    /// Reads the three counts of ValidateDataSql and requires exactly one row with each count zero.
    /// </summary>
    private static async Task ValidateDataAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = ValidateDataSql;
        await using SqliteDataReader reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // No row, a non-zero count or an extra row all throw the same error.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            || reader.GetInt64(0) != 0
            || reader.GetInt64(1) != 0
            || reader.GetInt64(2) != 0
            || await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            throw Invalid("The durable disposition state is invalid.");
        }
    }

    /// <summary>
    /// Runs non-query SQL, which may hold several statements, on the given transaction and discards
    /// the affected row count.
    /// </summary>
    private static async Task ExecuteAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Collapses each whitespace run to one space, trims, and drops trailing semicolons on both
    /// sides before an ordinal, case-sensitive comparison. Example: "CREATE INDEX i\n  ON t (a);"
    /// and a stored "CREATE INDEX i ON t (a)" both become "CREATE INDEX i ON t (a)". A change in
    /// keyword case, or in spacing next to punctuation such as "(a" versus "( a", still counts as a
    /// difference.
    /// </summary>
    private static bool SqlEquals(string actual, string expected)
        => string.Equals(
            Regex.Replace(actual, @"\s+", " ").Trim().TrimEnd(';'),
            Regex.Replace(expected, @"\s+", " ").Trim().TrimEnd(';'),
            StringComparison.Ordinal);

    /// <summary>
    /// Every failure thrown by this class is an InvalidDataException whose message starts with the
    /// same fixed prefix followed by the specific reason.
    /// </summary>
    private static InvalidDataException Invalid(string reason)
        => new(
            "The inventory lifecycle terminal-head rewind migration is invalid. " +
            reason);

    /// <summary>
    /// Type and TableName hold the values sqlite_schema reports in its type and tbl_name columns;
    /// Sql is the text executed at install, compared through SqlEquals.
    /// </summary>
    private sealed record SchemaObject(
        string Type,
        string Name,
        string TableName,
        string Sql);
}
