/*
 * Builds the node's current SQLite schema in one immediate transaction. ApplyAsync runs a fixed
 * sequence of SQL: text taken from migration types, inline table, index, trigger and view
 * definitions, and schema_migrations marker rows. Each piece goes through ExecuteAsync on the same
 * connection and transaction. Later statements rely on objects created earlier, because triggers,
 * views and foreign keys name the command journal, dispatch attempt, claim and overlay tables.
 * Several triggers are dropped and recreated along the way, so the last definition executed is the
 * one that remains. Any exception rolls back the whole run, and only a complete pass is committed.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Stateless holder for the bootstrap. It has no fields, so each call works only through the
/// connection it is given. A second writer on the same database is held off by the SQLite write
/// lock that each call's immediate transaction takes, not by anything in this class.
/// </summary>
internal static class LocalNodeCurrentOperationalSchemaBootstrap
{
    /// <summary>
    /// Applies every schema step in a fixed order and commits once at the end. The connection must
    /// already be open, because BeginTransaction is called on it directly. The token is passed to
    /// each statement and to the commit, so cancellation can stop the run between statements or
    /// during one. The rollback that follows ignores the token. After a failure the caller gets the
    /// original exception back once the transaction has been undone, so this method never leaves a
    /// partly built schema behind.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Rejects a null connection before any transaction exists. This check and the
        // BeginTransaction call both sit outside the try block, so a failure in either one
        // propagates directly with nothing to roll back.
        ArgumentNullException.ThrowIfNull(connection);
        // deferred: false asks Microsoft.Data.Sqlite for an immediate transaction, which takes
        // SQLite's write lock at BEGIN rather than at the first write. Another writer on the same
        // database file therefore cannot commit changes between the DDL steps below, and a lock
        // conflict shows up here, before any statement runs. The await using disposes the
        // transaction on every exit path, after the commit or rollback below has already ended it.
        await using var transaction =
            connection.BeginTransaction(deferred: false);
        // Everything from the first statement to the commit is inside one try. A failure in any of
        // the many steps lands in the single catch below, which undoes all of them together, so no
        // step's work is ever kept on its own.
        try
        {
            // Walks the journal schema objects in the order RequiredSchemaObjects yields them and
            // executes one SQL text per object. The dispatch, conflict repair, overlay, fence and
            // redispatch objects created further down name hybrid_edge_command_v2_journal in
            // foreign keys and trigger bodies, so this loop runs first.
            foreach (var schemaObject in
                HybridEdgeCommandJournalV2Schema.RequiredSchemaObjects)
            {
                // For the single object named hybrid_edge_command_v2_journal, the object's own Sql
                // is replaced by CurrentJournalTableSql; every other object runs its own Sql. The
                // comparison is ordinal, so only an exact, case-sensitive match triggers the swap.
                // An object whose name differed only in letter case would run its own Sql
                // unchanged.
                var command = string.Equals(
                    schemaObject.Name,
                    "hybrid_edge_command_v2_journal",
                    StringComparison.Ordinal)
                    ? HybridEdgeCommandJournalV2Schema.CurrentJournalTableSql
                    : schemaObject.Sql;
                // Runs the chosen text inside the shared transaction. Each call is awaited before
                // the loop moves on, so an object that refers to one earlier in the list finds it
                // already created.
                await ExecuteAsync(
                    connection,
                    transaction,
                    command,
                    cancellationToken).ConfigureAwait(false);
            }
            // Applies the operation admission schema texts from
            // HybridEdgeOperationAdmissionV3Migration one at a time, after the journal objects.
            // Each entry of CurrentSchemaObjectSql becomes its own command. An empty sequence
            // simply skips this step.
            foreach (var command in
                HybridEdgeOperationAdmissionV3Migration
                    .CurrentSchemaObjectSql)
            {
                // Each admission statement runs in the same transaction as the journal objects
                // above. An error in any of them therefore also discards the journal tables
                // already created in this run.
                await ExecuteAsync(
                    connection,
                    transaction,
                    command,
                    cancellationToken).ConfigureAwait(false);
            }
            // Adds the journal permission evidence objects in sequence. The redispatch
            // authorization insert triggers created further down join
            // hybrid_edge_command_v2_permission_evidence on operation_id and compare its required
            // user permission JSON and hash with the new authorization row.
            foreach (var command in
                HybridEdgeCommandJournalV2PermissionEvidenceMigration
                    .CurrentSchemaObjectSql)
            {
                // Uses the same connection and transaction as every other step. These objects are
                // visible to the later statements of this run at once, but to other connections
                // only after the final commit.
                await ExecuteAsync(
                    connection,
                    transaction,
                    command,
                    cancellationToken).ConfigureAwait(false);
            }
            // Runs the command identity schema as a single text rather than a list. ExecuteAsync
            // hands it to one command, which executes each statement the text contains in order.
            await ExecuteAsync(
                connection,
                transaction,
                HybridEdgeOperationalCommandIdentityMigrationV1.CurrentSchemaSql,
                cancellationToken).ConfigureAwait(false);
            // Runs the envelope schema as a single text, after the identity schema and before the
            // protected pin ordinal objects. Awaiting each call keeps that order.
            await ExecuteAsync(
                connection,
                transaction,
                HybridEdgeOperationalEnvelopeMigrationV1.CurrentSchemaSql,
                cancellationToken).ConfigureAwait(false);
            // Applies the protected pin ordinal objects. The schema_migrations row inserted right
            // after this loop records this step, and it is written only if every statement in the
            // loop succeeds.
            foreach (var command in
                HybridEdgeCommandJournalCurrentProtectedPinOrdinalMigration
                    .CurrentSchemaObjectSql)
            {
                // Each pin ordinal statement executes in the shared transaction. If one fails, the
                // marker below is never written, and the catch rolls back everything done so far.
                await ExecuteAsync(
                    connection,
                    transaction,
                    command,
                    cancellationToken).ConfigureAwait(false);
            }
            // Records the pin ordinal range step in schema_migrations with the current UTC time.
            // SQLite's %f gives seconds with three decimals, so the stamp has the form
            // YYYY-MM-DDTHH:MM:SS.SSSZ. Unlike the later marker inserts, this one has no OR
            // IGNORE. If it violates a constraint on schema_migrations, the statement fails and
            // the whole bootstrap rolls back. The table must already exist when this runs.
            await ExecuteAsync(
                connection,
                transaction,
                """
INSERT INTO schema_migrations (id, applied_at_utc)
VALUES (
    '20260825_0111_current_protected_pin_ordinal_range',
    strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
""",
                cancellationToken).ConfigureAwait(false);
            // Replaces the journal fence guards. It passes the inventory lifecycle descriptor set,
            // the shared connection, transaction and token, and false as the final argument. The
            // same call with the same arguments runs again later, after the aggregate claim and
            // version slot release steps.
            await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .ReplaceFenceGuardsAsync(
                    connection,
                    transaction,
                    HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration
                        .OperationalFenceDescriptors,
                    cancellationToken,
                    false)
                .ConfigureAwait(false);
            // Executes the payment reversal protected pin marker SQL. It and the two marker texts
            // after it are single texts run back to back in the shared transaction.
            await ExecuteAsync(
                connection,
                transaction,
                HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1
                    .CurrentMarkerSql,
                cancellationToken).ConfigureAwait(false);
            // Runs the order kernel engine fence marker, after the payment reversal marker and
            // before the receipt print contract marker.
            await ExecuteAsync(
                connection,
                transaction,
                HybridEdgeOrderKernelEngineFenceMigrationV1.CurrentMarkerSql,
                cancellationToken).ConfigureAwait(false);
            // Runs the receipt print contract fence marker. The pin trigger recreated next treats
            // journal rows of type receipt.print-requested with command_contract_version 2 and
            // engine_version pos-receipt-print-kernel-v1 differently from every other command.
            await ExecuteAsync(
                connection,
                transaction,
                HybridEdgeReceiptPrintContractV2FenceMigrationV1.CurrentMarkerSql,
                cancellationToken).ConfigureAwait(false);
            // Replaces the pin validation trigger; DROP IF EXISTS discards any earlier definition.
            // The first check needs a journal row with the same operation, business and node and a
            // NULL branch_id. That row must either share the pin's user scope, role version and
            // device, or be a receipt-print command, whose existing pins must all share the new
            // pin's scope. So a print job's first pin may carry any scope, but a second pin with
            // another device raises. The second check needs a verified manifest matching the exact
            // generation, snapshot and payload; a NULL cache_branch_id equals nothing, so it is
            // refused.
            await ExecuteAsync(
                connection,
                transaction,
                """
DROP TRIGGER IF EXISTS
    trg_hybrid_edge_command_v2_pins_validate;
CREATE TRIGGER trg_hybrid_edge_command_v2_pins_validate
BEFORE INSERT ON hybrid_edge_command_v2_bundle_pins
BEGIN
    SELECT CASE
        WHEN NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_journal AS journal
            WHERE journal.operation_id = NEW.operation_id
              AND journal.business_id = NEW.business_id
              AND journal.branch_id IS NULL
              AND journal.node_id = NEW.node_id
              AND (
                  (journal.user_scope_sha256 =
                       NEW.user_scope_sha256
                   AND journal.role_version = NEW.role_version
                   AND journal.device_id = NEW.device_id)
                  OR
                  (journal.command_type =
                       'receipt.print-requested'
                   AND journal.command_contract_version = 2
                   AND journal.engine_version =
                       'pos-receipt-print-kernel-v1'))
              AND (
                  NOT (
                      journal.command_type =
                          'receipt.print-requested'
                      AND journal.command_contract_version = 2
                      AND journal.engine_version =
                          'pos-receipt-print-kernel-v1')
                  OR NOT EXISTS (
                       SELECT 1
                       FROM hybrid_edge_command_v2_bundle_pins AS
                           peer_pin
                       WHERE peer_pin.operation_id = NEW.operation_id
                         AND (
                             peer_pin.user_scope_sha256 <>
                                 NEW.user_scope_sha256
                             OR peer_pin.role_version <>
                                 NEW.role_version
                             OR peer_pin.device_id <>
                                 NEW.device_id))))
        THEN RAISE(
            ROLLBACK,
            'hybrid edge V2 pin scope does not match its command or provenance')
    END;
    SELECT CASE
        WHEN NOT EXISTS (
            SELECT 1
            FROM edge_cache_manifests AS manifest
            WHERE manifest.bundle_type = NEW.bundle_type
              AND manifest.business_id = NEW.business_id
              AND manifest.branch_id = NEW.cache_branch_id
              AND manifest.user_scope_sha256 =
                  NEW.user_scope_sha256
              AND manifest.role_version = NEW.role_version
              AND manifest.node_id = NEW.node_id
              AND manifest.device_id = NEW.device_id
              AND manifest.generation_id = NEW.generation_id
              AND manifest.snapshot_version =
                  NEW.snapshot_version
              AND manifest.payload_sha256 = NEW.payload_sha256
              AND manifest.integrity_state = 'verified')
        THEN RAISE(
            ROLLBACK,
            'hybrid edge V2 pin requires a verified exact generation')
    END;
END;
""",
                cancellationToken).ConfigureAwait(false);
            // Runs the receipt print provenance pin marker, after the pin validation trigger above
            // has been replaced.
            await ExecuteAsync(
                connection,
                transaction,
                HybridEdgeReceiptPrintProvenancePinMigrationV1.CurrentMarkerSql,
                cancellationToken).ConfigureAwait(false);
            // Applies the multi-aggregate overlay objects in order. The redispatch view and
            // triggers further down read hybrid_edge_aggregate_overlays and
            // hybrid_edge_command_v2_aggregate_claims. They compare operation, scope, aggregate
            // versions, command and result hashes, payload_kind and state.
            foreach (var command in
                HybridEdgeMultiAggregateOverlayMigrationV2
                    .CurrentSchemaObjectSql)
            {
                // Each overlay statement is awaited before the next one starts, so statements
                // later in CurrentSchemaObjectSql can rely on those before them.
                await ExecuteAsync(
                    connection,
                    transaction,
                    command,
                    cancellationToken).ConfigureAwait(false);
            }
            // Applies the overlay canonicalization objects after the multi-aggregate overlay
            // objects, keeping that order within the same transaction.
            foreach (var command in
                HybridEdgeAggregateOverlayCanonicalizationMigrationV2
                    .CurrentSchemaObjectSql)
            {
                // A failing canonicalization statement surfaces here as an exception and sends
                // control to the single catch, taking all earlier steps back with it.
                await ExecuteAsync(
                    connection,
                    transaction,
                    command,
                    cancellationToken).ConfigureAwait(false);
            }
            // Creates the order discount overlay table, its scope index and a discard trigger,
            // each with IF NOT EXISTS, so existing objects stay as they are. Each row ties one
            // discount command to exactly one order version step: resulting_order_version must be
            // previous + 1, so a previous version of 4 allows only 5. The four-column UNIQUE stops
            // two overlays claiming the same resulting version of one order. STRICT rejects values
            // of the wrong type. When a journal row moves to rejected, dependency_rejected or
            // quarantined, its active discount overlays become discarded, stamped with the journal
            // row's updated_at_utc.
            await ExecuteAsync(
                connection,
                transaction,
                """
CREATE TABLE IF NOT EXISTS hybrid_edge_order_discount_overlays (
    operation_id TEXT PRIMARY KEY,
    receipt_id TEXT NOT NULL UNIQUE,
    local_sequence INTEGER NOT NULL UNIQUE,
    business_id INTEGER NOT NULL,
    node_id TEXT NOT NULL,
    order_stable_sync_id TEXT NOT NULL,
    command_type TEXT NOT NULL,
    previous_order_version INTEGER NOT NULL,
    resulting_order_version INTEGER NOT NULL,
    command_sha256 TEXT NOT NULL,
    result_sha256 TEXT NOT NULL,
    payload_sha256 TEXT NOT NULL,
    protection_key_id TEXT NOT NULL,
    protected_payload_sha256 TEXT NOT NULL,
    protected_payload_blob BLOB NOT NULL,
    state TEXT NOT NULL DEFAULT 'active',
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    UNIQUE (
        business_id,
        node_id,
        order_stable_sync_id,
        resulting_order_version),
    FOREIGN KEY (operation_id)
        REFERENCES hybrid_edge_command_v2_journal(operation_id)
        ON DELETE CASCADE,
    CHECK (local_sequence > 0),
    CHECK (business_id > 0),
    CHECK (length(node_id) BETWEEN 1 AND 128),
    CHECK (length(order_stable_sync_id) = 36),
    CHECK (command_type IN (
        'order.discount-applied',
        'order.discount-reversed')),
    CHECK (previous_order_version >= 0),
    CHECK (resulting_order_version =
        previous_order_version + 1),
    CHECK (length(command_sha256) = 64),
    CHECK (length(result_sha256) = 64),
    CHECK (length(payload_sha256) = 64),
    CHECK (length(protection_key_id) BETWEEN 1 AND 128),
    CHECK (length(protected_payload_sha256) = 64),
    CHECK (length(protected_payload_blob) BETWEEN 1 AND 1052672),
    CHECK (state IN ('active', 'discarded', 'canonicalized'))
) STRICT;

CREATE INDEX IF NOT EXISTS
    ix_hybrid_edge_order_discount_overlays_scope_order_sequence
ON hybrid_edge_order_discount_overlays (
    business_id,
    node_id,
    order_stable_sync_id,
    state,
    local_sequence
);

CREATE TRIGGER IF NOT EXISTS
    trg_hybrid_edge_order_discount_overlay_terminal_discard
AFTER UPDATE OF transport_state
ON hybrid_edge_command_v2_journal
WHEN NEW.transport_state IN (
    'rejected',
    'dependency_rejected',
    'quarantined')
BEGIN
    UPDATE hybrid_edge_order_discount_overlays
    SET state = 'discarded',
        updated_at_utc = NEW.updated_at_utc
    WHERE operation_id = NEW.operation_id
      AND business_id = NEW.business_id
      AND node_id = NEW.node_id
      AND state = 'active';
END;
""",
                cancellationToken).ConfigureAwait(false);
            // Creates the registration saga table for operation admission, keyed by business,
            // node, cloud bridge device and session revision, so there is one row per session
            // revision. There is no IF NOT EXISTS, so the table must be absent here; otherwise the
            // statement errors and everything rolls back. The table-level CHECK ties status to the
            // activation receipt. A prepared row has both receipt columns NULL and a cloud_acked
            // row has both set, so moving to cloud_acked must write the blob and its hash in the
            // same UPDATE. Each timestamp must be exactly 28 characters long.
            await ExecuteAsync(
                connection,
                transaction,
                """
CREATE TABLE hybrid_edge_operation_admission_registration_saga_v3 (
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
    cloud_bridge_device_id TEXT NOT NULL
        CHECK (length(cloud_bridge_device_id) = 36),
    device_session_revision INTEGER NOT NULL
        CHECK (device_session_revision > 0),
    device_token_sha256 TEXT NOT NULL
        CHECK (length(device_token_sha256) = 64),
    api_url_sha256 TEXT NOT NULL
        CHECK (length(api_url_sha256) = 64),
    status TEXT NOT NULL
        CHECK (status IN ('prepared', 'cloud_acked')),
    protection_key_id TEXT NOT NULL
        CHECK (length(protection_key_id) BETWEEN 1 AND 128),
    protected_challenge_blob BLOB NOT NULL
        CHECK (length(protected_challenge_blob) BETWEEN 1 AND 131072),
    challenge_sha256 TEXT NOT NULL
        CHECK (length(challenge_sha256) = 64),
    protected_proof_blob BLOB NOT NULL
        CHECK (length(protected_proof_blob) BETWEEN 1 AND 131072),
    proof_sha256 TEXT NOT NULL
        CHECK (length(proof_sha256) = 64),
    protected_request_blob BLOB NOT NULL
        CHECK (length(protected_request_blob) BETWEEN 1 AND 262144),
    request_sha256 TEXT NOT NULL
        CHECK (length(request_sha256) = 64),
    protected_activation_receipt_blob BLOB NULL
        CHECK (protected_activation_receipt_blob IS NULL OR
               length(protected_activation_receipt_blob)
                    BETWEEN 1 AND 131072),
    activation_receipt_sha256 TEXT NULL
        CHECK (activation_receipt_sha256 IS NULL OR
               length(activation_receipt_sha256) = 64),
    created_at_utc TEXT NOT NULL CHECK (length(created_at_utc) = 28),
    updated_at_utc TEXT NOT NULL CHECK (length(updated_at_utc) = 28),
    PRIMARY KEY (
        business_id, node_id, cloud_bridge_device_id,
        device_session_revision),
    CHECK (
        (status = 'prepared' AND
         protected_activation_receipt_blob IS NULL AND
         activation_receipt_sha256 IS NULL) OR
        (status = 'cloud_acked' AND
         protected_activation_receipt_blob IS NOT NULL AND
         activation_receipt_sha256 IS NOT NULL))
) STRICT;
""",
                cancellationToken).ConfigureAwait(false);
            // Runs the same-generation rollover schema for operation admission right after the
            // registration saga table is created. It is one text, which may hold several
            // statements.
            await ExecuteAsync(
                connection,
                transaction,
                HybridEdgeOperationAdmissionSameGenerationRolloverMigrationV1
                    .CurrentSchemaSql,
                cancellationToken).ConfigureAwait(false);
            // Runs the offline outage budget retirement schema as one text through the same
            // command path as every other step.
            await ExecuteAsync(
                connection,
                transaction,
                HybridEdgeOfflineOutageBudgetRetirementV1.CurrentSchemaSql,
                cancellationToken).ConfigureAwait(false);
            // Creates the LAN request proof table and the per-user principal fence table if they
            // are absent. A proof row holds one proof_id with its session, scope, fencing epoch,
            // and issue, consume and expiry times. The index on expires_at_utc lets expired rows
            // be found without a full scan. A fence row holds the highest positive role version
            // seen for one business and user. Unlike most tables here, these two are not STRICT
            // and have no length checks, so types and sizes depend on the code that writes them.
            await ExecuteAsync(
                connection,
                transaction,
                """
CREATE TABLE IF NOT EXISTS hybrid_edge_lan_request_proofs (
    proof_id TEXT NOT NULL PRIMARY KEY,
    session_id TEXT NOT NULL,
    business_id INTEGER NOT NULL,
    node_id TEXT NOT NULL,
    fencing_epoch INTEGER NOT NULL,
    issued_at_utc TEXT NOT NULL,
    consumed_at_utc TEXT NOT NULL,
    expires_at_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_hybrid_edge_lan_request_proofs_expiry
    ON hybrid_edge_lan_request_proofs(expires_at_utc);
CREATE TABLE IF NOT EXISTS hybrid_edge_lan_principal_fences (
    business_id INTEGER NOT NULL,
    user_id TEXT NOT NULL,
    highest_role_version INTEGER NOT NULL
        CHECK (highest_role_version > 0),
    observed_at_utc TEXT NOT NULL,
    PRIMARY KEY (business_id, user_id)
);
""",
                cancellationToken).ConfigureAwait(false);
            // Creates the compact receipt tables for V2 commands and print jobs, with their
            // indexes, if absent. Each hash column must be 64 characters long, equal its own
            // lower(), and contain no character outside 0-9 and a-f, which NOT GLOB '*[^0-9a-f]*'
            // checks. A 64-character lowercase hex string passes, while the same string with one
            // uppercase A fails the lower() test. A command row ends in acked, rejected or
            // dependency_rejected and keeps its expected aggregate version, which the aggregate
            // index covers. A print row must be reconciled, with at least one print job.
            await ExecuteAsync(
                connection,
                transaction,
                """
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
""",
                cancellationToken).ConfigureAwait(false);
            // Marks the operation retention step as applied. INSERT OR IGNORE turns a constraint
            // conflict on schema_migrations, such as a duplicate under a unique key, into a silent
            // no-op. A database that already carries this marker therefore does not abort the
            // bootstrap, and the existing row keeps its first timestamp.
            await ExecuteAsync(
                connection,
                transaction,
                """
INSERT OR IGNORE INTO schema_migrations (id, applied_at_utc) VALUES
('20260822_0100_hybrid_edge_bridge_operation_retention_v1',
 strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
""",
                cancellationToken).ConfigureAwait(false);
            // Applies the compact operational identity schema through its own async method. It
            // receives the same connection, transaction and token, so its statements join this
            // transaction and roll back with it.
            await HybridEdgeCompactOperationalIdentityMigrationV1
                .ApplyCurrentSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            // Creates the branch authority fence, one row per journal operation, recording
            // business, optional branch, bridge device, authority epoch and digests. ON DELETE
            // RESTRICT keeps a fenced journal row from being deleted. The update trigger raises on
            // every UPDATE, so fence rows never change. The delete trigger is dropped and
            // recreated so its current WHEN clause applies. Deletion is refused unless
            // local_node_metadata holds key hybrid_edge_tenant_reset_in_progress_v1 with value
            // '1'. RAISE(ROLLBACK) ends the caller's whole transaction, not just the failing
            // statement.
            await ExecuteAsync(
                connection,
                transaction,
                """
CREATE TABLE IF NOT EXISTS hybrid_edge_command_v2_branch_authority_fence (
    operation_id TEXT NOT NULL PRIMARY KEY,
    fenced_business_id INTEGER NOT NULL
        CHECK (fenced_business_id > 0),
    fenced_branch_id INTEGER NULL
        CHECK (fenced_branch_id IS NULL OR fenced_branch_id > 0),
    fenced_bridge_device_id TEXT NOT NULL
        CHECK (length(fenced_bridge_device_id) = 36),
    authority_epoch INTEGER NOT NULL CHECK (authority_epoch > 0),
    authority_digest_sha256 TEXT NOT NULL
        CHECK (length(authority_digest_sha256) = 64
            AND authority_digest_sha256 =
                lower(authority_digest_sha256)
            AND authority_digest_sha256
                NOT GLOB '*[^0-9a-f]*'),
    observed_state_digest_sha256 TEXT NOT NULL
        CHECK (length(observed_state_digest_sha256) = 64
            AND observed_state_digest_sha256 =
                lower(observed_state_digest_sha256)
            AND observed_state_digest_sha256
                NOT GLOB '*[^0-9a-f]*'),
    created_at_utc TEXT NOT NULL,
    FOREIGN KEY (operation_id)
        REFERENCES hybrid_edge_command_v2_journal(operation_id)
        ON DELETE RESTRICT
) STRICT;

CREATE TRIGGER IF NOT EXISTS
    trg_hybrid_edge_command_v2_branch_authority_fence_update
BEFORE UPDATE ON hybrid_edge_command_v2_branch_authority_fence
BEGIN
    SELECT RAISE(ROLLBACK,
        'branch authority command fence is immutable');
END;

DROP TRIGGER IF EXISTS
    trg_hybrid_edge_command_v2_branch_authority_fence_delete;
CREATE TRIGGER IF NOT EXISTS
    trg_hybrid_edge_command_v2_branch_authority_fence_delete
BEFORE DELETE ON hybrid_edge_command_v2_branch_authority_fence
WHEN NOT EXISTS (
    SELECT 1
    FROM local_node_metadata
    WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
      AND value = '1')
BEGIN
    SELECT RAISE(ROLLBACK,
        'branch authority command fence is immutable');
END;
""",
                cancellationToken).ConfigureAwait(false);
            // Creates dispatch attempts and claims with no IF NOT EXISTS, so both must be absent.
            // Attempt state may move from prepared to send_started, abandoned, ack_uncertain or
            // terminal; from send_started to response_verified, ack_uncertain or terminal; from
            // response_verified to terminal; and from ack_uncertain to prepared or terminal.
            // Request evidence is frozen, and response fields are write-once. The partial unique
            // index allows one prepared, send_started or response_verified attempt per operation.
            // A claim's lifetime in 100-nanosecond ticks must be 1 to 3,600,000,000. That is at
            // most six minutes: five minutes gives 3,000,000,000 and passes, seven gives
            // 4,200,000,000 and fails.
            await ExecuteAsync(
                connection,
                transaction,
                """
CREATE TABLE hybrid_edge_command_v2_dispatch_attempts (
    attempt_id TEXT PRIMARY KEY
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
    operation_id TEXT NOT NULL
        CHECK (
            length(operation_id) BETWEEN 1 AND 256 AND
            operation_id = trim(operation_id) AND
            instr(operation_id, char(0)) = 0 AND
            instr(operation_id, char(9)) = 0 AND
            instr(operation_id, char(10)) = 0 AND
            instr(operation_id, char(13)) = 0),
    local_sequence INTEGER NOT NULL CHECK (local_sequence > 0),
    attempt_number INTEGER NOT NULL CHECK (attempt_number > 0),
    request_contract_version INTEGER NOT NULL
        CHECK (request_contract_version = 2),
    attempt_nonce_sha256 TEXT NOT NULL
        CHECK (
            length(attempt_nonce_sha256) = 64 AND
            attempt_nonce_sha256 = lower(attempt_nonce_sha256) AND
            attempt_nonce_sha256 NOT GLOB '*[^0-9a-f]*'),
    command_sha256 TEXT NOT NULL
        CHECK (
            length(command_sha256) = 64 AND
            command_sha256 = lower(command_sha256) AND
            command_sha256 NOT GLOB '*[^0-9a-f]*'),
    command_payload_sha256 TEXT NOT NULL
        CHECK (
            length(command_payload_sha256) = 64 AND
            command_payload_sha256 =
                lower(command_payload_sha256) AND
            command_payload_sha256 NOT GLOB '*[^0-9a-f]*'),
    kernel_canonical_input_hash TEXT NOT NULL
        CHECK (
            length(kernel_canonical_input_hash) = 64 AND
            kernel_canonical_input_hash =
                lower(kernel_canonical_input_hash) AND
            kernel_canonical_input_hash
                NOT GLOB '*[^0-9a-f]*'),
    deterministic_result_hash TEXT NOT NULL
        CHECK (
            length(deterministic_result_hash) = 64 AND
            deterministic_result_hash =
                lower(deterministic_result_hash) AND
            deterministic_result_hash
                NOT GLOB '*[^0-9a-f]*'),
    permission_lease_id TEXT NOT NULL
        CHECK (
            length(permission_lease_id) = 36 AND
            permission_lease_id =
                lower(permission_lease_id) AND
            substr(permission_lease_id, 9, 1) = '-' AND
            substr(permission_lease_id, 14, 1) = '-' AND
            substr(permission_lease_id, 19, 1) = '-' AND
            substr(permission_lease_id, 24, 1) = '-' AND
            length(replace(permission_lease_id, '-', '')) = 32 AND
            replace(permission_lease_id, '-', '')
                NOT GLOB '*[^0-9a-f]*' AND
            permission_lease_id <>
                '00000000-0000-0000-0000-000000000000'),
    fencing_epoch INTEGER NOT NULL CHECK (fencing_epoch > 0),
    request_sha256 TEXT NOT NULL
        CHECK (
            length(request_sha256) = 64 AND
            request_sha256 = lower(request_sha256) AND
            request_sha256 NOT GLOB '*[^0-9a-f]*'),
    request_length INTEGER NOT NULL
        CHECK (request_length BETWEEN 2 AND 1048576),
    request_protection_key_id TEXT NOT NULL
        CHECK (
            length(request_protection_key_id)
                BETWEEN 1 AND 128 AND
            request_protection_key_id =
                trim(request_protection_key_id) AND
            instr(request_protection_key_id, char(0)) = 0 AND
            instr(request_protection_key_id, char(9)) = 0 AND
            instr(request_protection_key_id, char(10)) = 0 AND
            instr(request_protection_key_id, char(13)) = 0),
    protected_request_sha256 TEXT NOT NULL
        CHECK (
            length(protected_request_sha256) = 64 AND
            protected_request_sha256 =
                lower(protected_request_sha256) AND
            protected_request_sha256 NOT GLOB '*[^0-9a-f]*'),
    protected_request_blob BLOB NOT NULL
        CHECK (
            typeof(protected_request_blob) = 'blob' AND
            length(protected_request_blob)
                BETWEEN 1 AND 1052672),
    attempt_state TEXT NOT NULL
        CHECK (attempt_state IN (
            'prepared',
            'send_started',
            'response_verified',
            'abandoned',
            'ack_uncertain',
            'terminal')),
    last_transport_code TEXT NULL
        CHECK (
            last_transport_code IS NULL OR
            last_transport_code IN (
                'cancelled_before_send',
                'transport_unavailable',
                'local_fault',
                'transport_interrupted',
                'response_unverified',
                'claim_expired')),
    response_disposition TEXT NULL
        CHECK (
            response_disposition IS NULL OR
            response_disposition IN (
                'acked',
                'rejected',
                'conflict',
                'deferred')),
    response_sha256 TEXT NULL
        CHECK (
            response_sha256 IS NULL OR
            (
                length(response_sha256) = 64 AND
                response_sha256 = lower(response_sha256) AND
                response_sha256 NOT GLOB '*[^0-9a-f]*'
            )),
    response_signing_key_id TEXT NULL
        CHECK (
            response_signing_key_id IS NULL OR
            (
                length(response_signing_key_id)
                    BETWEEN 1 AND 128 AND
                response_signing_key_id =
                    trim(response_signing_key_id) AND
                instr(response_signing_key_id, char(0)) = 0 AND
                instr(response_signing_key_id, char(9)) = 0 AND
                instr(response_signing_key_id, char(10)) = 0 AND
                instr(response_signing_key_id, char(13)) = 0
            )),
    response_signature TEXT NULL
        CHECK (
            response_signature IS NULL OR
            (
                length(response_signature)
                    BETWEEN 16 AND 2048 AND
                response_signature
                    NOT GLOB '*[^-A-Za-z0-9_]*'
            )),
    response_protection_key_id TEXT NULL
        CHECK (
            response_protection_key_id IS NULL OR
            (
                length(response_protection_key_id)
                    BETWEEN 1 AND 128 AND
                response_protection_key_id =
                    trim(response_protection_key_id) AND
                instr(response_protection_key_id, char(0)) = 0 AND
                instr(response_protection_key_id, char(9)) = 0 AND
                instr(response_protection_key_id, char(10)) = 0 AND
                instr(response_protection_key_id, char(13)) = 0
            )),
    protected_response_sha256 TEXT NULL
        CHECK (
            protected_response_sha256 IS NULL OR
            (
                length(protected_response_sha256) = 64 AND
                protected_response_sha256 =
                    lower(protected_response_sha256) AND
                protected_response_sha256
                    NOT GLOB '*[^0-9a-f]*'
            )),
    protected_response_blob BLOB NULL
        CHECK (
            protected_response_blob IS NULL OR
            (
                typeof(protected_response_blob) = 'blob' AND
                length(protected_response_blob)
                    BETWEEN 1 AND 1052672
            )),
    cloud_receipt_id TEXT NULL
        CHECK (
            cloud_receipt_id IS NULL OR
            (
                length(cloud_receipt_id)
                    BETWEEN 1 AND 256 AND
                cloud_receipt_id = trim(cloud_receipt_id) AND
                instr(cloud_receipt_id, char(0)) = 0 AND
                instr(cloud_receipt_id, char(9)) = 0 AND
                instr(cloud_receipt_id, char(10)) = 0 AND
                instr(cloud_receipt_id, char(13)) = 0
            )),
    server_watermark TEXT NULL
        CHECK (
            server_watermark IS NULL OR
            (
                length(server_watermark)
                    BETWEEN 1 AND 4096 AND
                server_watermark = trim(server_watermark) AND
                instr(server_watermark, char(0)) = 0 AND
                instr(server_watermark, char(9)) = 0 AND
                instr(server_watermark, char(10)) = 0 AND
                instr(server_watermark, char(13)) = 0
            )),
    rejection_code TEXT NULL
        CHECK (
            rejection_code IS NULL OR (
                length(rejection_code) BETWEEN 1 AND 128 AND
                rejection_code = trim(rejection_code) AND
                instr(rejection_code, char(0)) = 0 AND
                instr(rejection_code, char(9)) = 0 AND
                instr(rejection_code, char(10)) = 0 AND
                instr(rejection_code, char(13)) = 0 AND
                rejection_code
                    NOT GLOB '*[^A-Za-z0-9_.:-]*')),
    retry_after_utc TEXT NULL
        CHECK (
            retry_after_utc IS NULL OR
            (
                length(retry_after_utc) = 28 AND
                retry_after_utc GLOB
                    '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                datetime(
                    substr(retry_after_utc, 1, 19) || 'Z')
                    IS NOT NULL AND
                strftime(
                    '%Y-%m-%dT%H:%M:%S',
                    substr(retry_after_utc, 1, 19) || 'Z',
                    '+0 seconds') =
                    substr(retry_after_utc, 1, 19)
            )),
    created_at_utc TEXT NOT NULL
        CHECK (
            length(created_at_utc) = 28 AND
            created_at_utc GLOB
                '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
            datetime(
                substr(created_at_utc, 1, 19) || 'Z')
                IS NOT NULL AND
            strftime(
                '%Y-%m-%dT%H:%M:%S',
                substr(created_at_utc, 1, 19) || 'Z',
                '+0 seconds') =
                substr(created_at_utc, 1, 19)),
    send_started_at_utc TEXT NULL
        CHECK (
            send_started_at_utc IS NULL OR
            (
                length(send_started_at_utc) = 28 AND
                send_started_at_utc GLOB
                    '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                datetime(
                    substr(send_started_at_utc, 1, 19) || 'Z')
                    IS NOT NULL AND
                strftime(
                    '%Y-%m-%dT%H:%M:%S',
                    substr(send_started_at_utc, 1, 19) || 'Z',
                    '+0 seconds') =
                    substr(send_started_at_utc, 1, 19)
            )),
    response_verified_at_utc TEXT NULL
        CHECK (
            response_verified_at_utc IS NULL OR
            (
                length(response_verified_at_utc) = 28 AND
                response_verified_at_utc GLOB
                    '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                datetime(
                    substr(response_verified_at_utc, 1, 19) || 'Z')
                    IS NOT NULL AND
                strftime(
                    '%Y-%m-%dT%H:%M:%S',
                    substr(
                        response_verified_at_utc,
                        1,
                        19) || 'Z',
                    '+0 seconds') =
                    substr(response_verified_at_utc, 1, 19)
            )),
    terminalized_at_utc TEXT NULL
        CHECK (
            terminalized_at_utc IS NULL OR
            (
                length(terminalized_at_utc) = 28 AND
                terminalized_at_utc GLOB
                    '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                datetime(
                    substr(terminalized_at_utc, 1, 19) || 'Z')
                    IS NOT NULL AND
                strftime(
                    '%Y-%m-%dT%H:%M:%S',
                    substr(terminalized_at_utc, 1, 19) || 'Z',
                    '+0 seconds') =
                    substr(terminalized_at_utc, 1, 19)
            )),
    updated_at_utc TEXT NOT NULL
        CHECK (
            length(updated_at_utc) = 28 AND
            updated_at_utc GLOB
                '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
            datetime(
                substr(updated_at_utc, 1, 19) || 'Z')
                IS NOT NULL AND
            strftime(
                '%Y-%m-%dT%H:%M:%S',
                substr(updated_at_utc, 1, 19) || 'Z',
                '+0 seconds') =
                substr(updated_at_utc, 1, 19)),
    UNIQUE (operation_id, attempt_number),
    UNIQUE (attempt_id, operation_id),
    FOREIGN KEY (operation_id)
        REFERENCES hybrid_edge_command_v2_journal (operation_id)
        ON DELETE RESTRICT,
    FOREIGN KEY (local_sequence)
        REFERENCES hybrid_edge_command_v2_journal (local_sequence)
        ON DELETE RESTRICT,
    CHECK (updated_at_utc >= created_at_utc),
    CHECK (
        send_started_at_utc IS NULL OR
        send_started_at_utc >= created_at_utc),
    CHECK (
        response_verified_at_utc IS NULL OR
        response_verified_at_utc >=
            coalesce(send_started_at_utc, created_at_utc)),
    CHECK (
        terminalized_at_utc IS NULL OR
        terminalized_at_utc >= coalesce(
            response_verified_at_utc,
            send_started_at_utc,
            created_at_utc)),
    CHECK (
        (attempt_state = 'prepared' AND
         response_verified_at_utc IS NULL AND
         terminalized_at_utc IS NULL)
        OR
        (attempt_state = 'send_started' AND
         send_started_at_utc IS NOT NULL AND
         response_verified_at_utc IS NULL AND
         terminalized_at_utc IS NULL)
        OR
        (attempt_state = 'response_verified' AND
         send_started_at_utc IS NOT NULL AND
         response_verified_at_utc IS NOT NULL AND
         terminalized_at_utc IS NULL)
        OR
        (attempt_state = 'abandoned' AND
         response_verified_at_utc IS NULL AND
         terminalized_at_utc IS NULL)
        OR
        (attempt_state = 'ack_uncertain' AND
         response_verified_at_utc IS NULL AND
         terminalized_at_utc IS NULL)
        OR
        (attempt_state = 'terminal' AND
         terminalized_at_utc IS NOT NULL)
    ),
    CHECK (
        (response_disposition IS NULL AND
         response_sha256 IS NULL AND
         response_signing_key_id IS NULL AND
         response_signature IS NULL AND
         response_protection_key_id IS NULL AND
         protected_response_sha256 IS NULL AND
         protected_response_blob IS NULL AND
         cloud_receipt_id IS NULL AND
         server_watermark IS NULL AND
         rejection_code IS NULL AND
         retry_after_utc IS NULL AND
         response_verified_at_utc IS NULL)
        OR
        (response_disposition = 'acked' AND
         response_sha256 IS NOT NULL AND
         response_signing_key_id IS NOT NULL AND
         response_signature IS NOT NULL AND
         response_protection_key_id IS NOT NULL AND
         protected_response_sha256 IS NOT NULL AND
         protected_response_blob IS NOT NULL AND
         cloud_receipt_id IS NOT NULL AND
         server_watermark IS NOT NULL AND
         rejection_code IS NULL AND
         retry_after_utc IS NULL AND
         response_verified_at_utc IS NOT NULL)
        OR
        (response_disposition = 'rejected' AND
         response_sha256 IS NOT NULL AND
         response_signing_key_id IS NOT NULL AND
         response_signature IS NOT NULL AND
         response_protection_key_id IS NOT NULL AND
         protected_response_sha256 IS NOT NULL AND
         protected_response_blob IS NOT NULL AND
         cloud_receipt_id IS NULL AND
         server_watermark IS NULL AND
         rejection_code IS NOT NULL AND
         retry_after_utc IS NULL AND
         response_verified_at_utc IS NOT NULL)
        OR
        (response_disposition = 'conflict' AND
         response_sha256 IS NOT NULL AND
         response_signing_key_id IS NOT NULL AND
         response_signature IS NOT NULL AND
         response_protection_key_id IS NOT NULL AND
         protected_response_sha256 IS NOT NULL AND
         protected_response_blob IS NOT NULL AND
         cloud_receipt_id IS NULL AND
         server_watermark IS NULL AND
         rejection_code IS NOT NULL AND
         retry_after_utc IS NULL AND
         response_verified_at_utc IS NOT NULL)
        OR
        (response_disposition = 'deferred' AND
         response_sha256 IS NOT NULL AND
         response_signing_key_id IS NOT NULL AND
         response_signature IS NOT NULL AND
         response_protection_key_id IS NOT NULL AND
         protected_response_sha256 IS NOT NULL AND
         protected_response_blob IS NOT NULL AND
         cloud_receipt_id IS NULL AND
         server_watermark IS NULL AND
         rejection_code IS NULL AND
         retry_after_utc IS NOT NULL AND
         response_verified_at_utc IS NOT NULL)
    )
);

CREATE TABLE hybrid_edge_command_v2_dispatch_claims (
    operation_id TEXT PRIMARY KEY,
    attempt_id TEXT NOT NULL UNIQUE,
    dispatcher_id TEXT NOT NULL
        CHECK (
            length(dispatcher_id) BETWEEN 1 AND 128 AND
            dispatcher_id = trim(dispatcher_id) AND
            instr(dispatcher_id, char(0)) = 0 AND
            instr(dispatcher_id, char(9)) = 0 AND
            instr(dispatcher_id, char(10)) = 0 AND
            instr(dispatcher_id, char(13)) = 0),
    claim_token_sha256 TEXT NOT NULL
        CHECK (
            length(claim_token_sha256) = 64 AND
            claim_token_sha256 =
                lower(claim_token_sha256) AND
            claim_token_sha256 NOT GLOB '*[^0-9a-f]*'),
    claimed_at_utc TEXT NOT NULL
        CHECK (
            length(claimed_at_utc) = 28 AND
            claimed_at_utc GLOB
                '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
            datetime(
                substr(claimed_at_utc, 1, 19) || 'Z')
                IS NOT NULL AND
            strftime(
                '%Y-%m-%dT%H:%M:%S',
                substr(claimed_at_utc, 1, 19) || 'Z',
                '+0 seconds') =
                substr(claimed_at_utc, 1, 19)),
    expires_at_utc TEXT NOT NULL
        CHECK (
            length(expires_at_utc) = 28 AND
            expires_at_utc GLOB
                '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
            datetime(
                substr(expires_at_utc, 1, 19) || 'Z')
                IS NOT NULL AND
            strftime(
                '%Y-%m-%dT%H:%M:%S',
                substr(expires_at_utc, 1, 19) || 'Z',
                '+0 seconds') =
                substr(expires_at_utc, 1, 19)),
    FOREIGN KEY (attempt_id, operation_id)
        REFERENCES hybrid_edge_command_v2_dispatch_attempts (
            attempt_id,
            operation_id)
        ON DELETE RESTRICT,
    FOREIGN KEY (operation_id)
        REFERENCES hybrid_edge_command_v2_journal (operation_id)
        ON DELETE RESTRICT,
    CHECK (expires_at_utc > claimed_at_utc),
    CHECK (
        (
            unixepoch(expires_at_utc) * 10000000 +
            CAST(substr(expires_at_utc, 21, 7) AS INTEGER)
        ) -
        (
            unixepoch(claimed_at_utc) * 10000000 +
            CAST(substr(claimed_at_utc, 21, 7) AS INTEGER)
        ) BETWEEN 1 AND 3600000000)
);

CREATE INDEX
    ix_hybrid_edge_command_v2_dispatch_attempts_operation
ON hybrid_edge_command_v2_dispatch_attempts (
    operation_id,
    attempt_number);

CREATE UNIQUE INDEX
    ux_hybrid_edge_command_v2_dispatch_attempts_active
ON hybrid_edge_command_v2_dispatch_attempts (operation_id)
WHERE attempt_state IN (
    'prepared',
    'send_started',
    'response_verified');

CREATE INDEX ix_hybrid_edge_command_v2_dispatch_claims_expiry
ON hybrid_edge_command_v2_dispatch_claims (expires_at_utc);

CREATE TRIGGER
    trg_hybrid_edge_command_v2_dispatch_attempts_request_immutable
BEFORE UPDATE ON hybrid_edge_command_v2_dispatch_attempts
WHEN NEW.attempt_id IS NOT OLD.attempt_id
  OR NEW.operation_id IS NOT OLD.operation_id
  OR NEW.local_sequence IS NOT OLD.local_sequence
  OR NEW.attempt_number IS NOT OLD.attempt_number
  OR NEW.request_contract_version
        IS NOT OLD.request_contract_version
  OR NEW.attempt_nonce_sha256 IS NOT OLD.attempt_nonce_sha256
  OR NEW.command_sha256 IS NOT OLD.command_sha256
  OR NEW.command_payload_sha256
        IS NOT OLD.command_payload_sha256
  OR NEW.kernel_canonical_input_hash
        IS NOT OLD.kernel_canonical_input_hash
  OR NEW.deterministic_result_hash
        IS NOT OLD.deterministic_result_hash
  OR NEW.permission_lease_id IS NOT OLD.permission_lease_id
  OR NEW.fencing_epoch IS NOT OLD.fencing_epoch
  OR NEW.request_sha256 IS NOT OLD.request_sha256
  OR NEW.request_length IS NOT OLD.request_length
  OR NEW.request_protection_key_id
        IS NOT OLD.request_protection_key_id
  OR NEW.protected_request_sha256
        IS NOT OLD.protected_request_sha256
  OR NEW.protected_request_blob IS NOT OLD.protected_request_blob
  OR NEW.created_at_utc IS NOT OLD.created_at_utc
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 dispatch request evidence is immutable');
END;

CREATE TRIGGER
    trg_hybrid_edge_command_v2_dispatch_attempts_response_write_once
BEFORE UPDATE ON hybrid_edge_command_v2_dispatch_attempts
WHEN OLD.response_disposition IS NOT NULL AND (
     NEW.response_disposition IS NOT OLD.response_disposition
  OR NEW.response_sha256 IS NOT OLD.response_sha256
  OR NEW.response_signing_key_id
        IS NOT OLD.response_signing_key_id
  OR NEW.response_signature IS NOT OLD.response_signature
  OR NEW.response_protection_key_id
        IS NOT OLD.response_protection_key_id
  OR NEW.protected_response_sha256
        IS NOT OLD.protected_response_sha256
  OR NEW.protected_response_blob IS NOT OLD.protected_response_blob
  OR NEW.cloud_receipt_id IS NOT OLD.cloud_receipt_id
  OR NEW.server_watermark IS NOT OLD.server_watermark
  OR NEW.rejection_code IS NOT OLD.rejection_code
  OR NEW.retry_after_utc IS NOT OLD.retry_after_utc
  OR NEW.response_verified_at_utc
        IS NOT OLD.response_verified_at_utc)
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 dispatch response is write-once');
END;

CREATE TRIGGER
    trg_hybrid_edge_command_v2_dispatch_attempts_state_transition
BEFORE UPDATE OF attempt_state
ON hybrid_edge_command_v2_dispatch_attempts
WHEN NOT (
    NEW.attempt_state = OLD.attempt_state OR
    (OLD.attempt_state = 'prepared' AND
     NEW.attempt_state IN (
         'send_started',
         'abandoned',
         'ack_uncertain',
         'terminal')) OR
    (OLD.attempt_state = 'send_started' AND
     NEW.attempt_state IN (
         'response_verified',
         'ack_uncertain',
         'terminal')) OR
    (OLD.attempt_state = 'response_verified' AND
     NEW.attempt_state = 'terminal') OR
    (OLD.attempt_state = 'ack_uncertain' AND
     NEW.attempt_state IN ('prepared', 'terminal'))
)
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'invalid hybrid edge V2 dispatch attempt transition');
END;

CREATE TRIGGER
    trg_hybrid_edge_command_v2_dispatch_attempts_terminal_evidence
BEFORE UPDATE OF attempt_state
ON hybrid_edge_command_v2_dispatch_attempts
WHEN NEW.attempt_state = 'terminal'
  AND OLD.attempt_state <> 'terminal'
  AND NOT EXISTS (
      SELECT 1
      FROM hybrid_edge_command_v2_journal AS journal
      WHERE journal.operation_id = NEW.operation_id
        AND (
            (
                journal.transport_state = 'acked' AND
                NEW.response_disposition = 'acked' AND
                journal.cloud_receipt_id =
                    NEW.cloud_receipt_id AND
                journal.server_watermark =
                    NEW.server_watermark AND
                journal.last_error_code IS NULL
            )
            OR
            (
                journal.transport_state = 'rejected' AND
                NEW.response_disposition = 'rejected' AND
                journal.cloud_receipt_id IS NULL AND
                journal.server_watermark IS NULL AND
                journal.last_error_code =
                    'hybrid_edge_v2_dispatch_' ||
                        NEW.rejection_code
            )
            OR
            (
                journal.transport_state = 'quarantined' AND
                NEW.response_disposition = 'conflict' AND
                journal.cloud_receipt_id IS NULL AND
                journal.server_watermark IS NULL AND
                journal.last_error_code =
                    'hybrid_edge_v2_dispatch_conflict' AND
                NEW.rejection_code IS NOT NULL
            )
            OR
            (
                journal.transport_state = 'pending' AND
                NEW.response_disposition = 'deferred' AND
                journal.next_attempt_at_utc =
                    NEW.retry_after_utc AND
                journal.last_error_code =
                    'hybrid_edge_v2_dispatch_deferred'
            )
            OR
            (
                journal.transport_state = 'quarantined' AND
                journal.cloud_receipt_id IS NULL AND
                journal.server_watermark IS NULL AND
                journal.last_error_code =
                    'hybrid_edge_v2_command_evidence_invalid'
            )
        )
  )
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 dispatch terminal evidence is invalid');
END;

CREATE TRIGGER
    trg_hybrid_edge_command_v2_dispatch_attempts_updated_monotonic
BEFORE UPDATE ON hybrid_edge_command_v2_dispatch_attempts
WHEN NEW.updated_at_utc < OLD.updated_at_utc
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 dispatch updated timestamp regressed');
END;

CREATE TRIGGER
    trg_hybrid_edge_command_v2_dispatch_attempts_validate_insert
BEFORE INSERT ON hybrid_edge_command_v2_dispatch_attempts
WHEN NOT EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_journal AS journal
    WHERE journal.operation_id = NEW.operation_id
      AND journal.local_sequence = NEW.local_sequence
      AND journal.transport_state = 'pending'
      AND journal.command_sha256 = NEW.command_sha256
      AND journal.command_payload_sha256 =
            NEW.command_payload_sha256
      AND journal.kernel_canonical_input_hash =
            NEW.kernel_canonical_input_hash
      AND journal.deterministic_result_hash =
            NEW.deterministic_result_hash
      AND journal.permission_lease_id =
            NEW.permission_lease_id
      AND journal.fencing_epoch = NEW.fencing_epoch
)
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 dispatch attempt binding is invalid');
END;

CREATE TRIGGER
    trg_hybrid_edge_command_v2_dispatch_claims_immutable
BEFORE UPDATE ON hybrid_edge_command_v2_dispatch_claims
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 dispatch claim is immutable');
END;

CREATE TRIGGER
    trg_hybrid_edge_command_v2_dispatch_claims_delete_guard
BEFORE DELETE ON hybrid_edge_command_v2_dispatch_claims
WHEN EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_dispatch_attempts AS attempt
    WHERE attempt.attempt_id = OLD.attempt_id
      AND attempt.attempt_state IN (
          'prepared',
          'send_started',
          'response_verified')
)
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'active hybrid edge V2 dispatch claim cannot be deleted');
END;

CREATE TRIGGER
    trg_hybrid_edge_command_v2_dispatch_claims_validate_insert
BEFORE INSERT ON hybrid_edge_command_v2_dispatch_claims
WHEN NOT EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_dispatch_attempts AS attempt
    INNER JOIN hybrid_edge_command_v2_journal AS journal
        ON journal.operation_id = attempt.operation_id
    WHERE attempt.attempt_id = NEW.attempt_id
      AND attempt.operation_id = NEW.operation_id
      AND attempt.attempt_state = 'prepared'
      AND journal.transport_state = 'dispatching'
)
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 dispatch claim binding is invalid');
END;
""",
                cancellationToken).ConfigureAwait(false);
            // Applies the dispatch claim lifetime schema through its own method inside this
            // transaction. It runs after the claims table and its triggers exist, and before the
            // attempt state transition trigger is replaced.
            await
                HybridEdgeCommandDispatchV2ClaimLifetimeMigrationV1.ApplyCurrentSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            // Replaces the attempt state transition trigger with one that also lets ack_uncertain
            // move to abandoned. Every other allowed move is unchanged, so ack_uncertain may now
            // go to prepared, abandoned or terminal, while abandoned and terminal still accept
            // only an update to the same state. This DROP TRIGGER has no IF EXISTS, so the trigger
            // must be present at this point; otherwise the statement errors and the run rolls
            // back.
            await ExecuteAsync(
                connection,
                transaction,
                """
DROP TRIGGER
    trg_hybrid_edge_command_v2_dispatch_attempts_state_transition;

CREATE TRIGGER
    trg_hybrid_edge_command_v2_dispatch_attempts_state_transition
BEFORE UPDATE OF attempt_state
ON hybrid_edge_command_v2_dispatch_attempts
WHEN NOT (
    NEW.attempt_state = OLD.attempt_state OR
    (OLD.attempt_state = 'prepared' AND
     NEW.attempt_state IN (
         'send_started',
         'abandoned',
         'ack_uncertain',
         'terminal')) OR
    (OLD.attempt_state = 'send_started' AND
     NEW.attempt_state IN (
         'response_verified',
         'ack_uncertain',
         'terminal')) OR
    (OLD.attempt_state = 'response_verified' AND
     NEW.attempt_state = 'terminal') OR
    (OLD.attempt_state = 'ack_uncertain' AND
     NEW.attempt_state IN (
         'prepared',
         'abandoned',
         'terminal'))
)
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'invalid hybrid edge V2 dispatch attempt transition');
END;
""",
                cancellationToken).ConfigureAwait(false);
            // Freezes a journal row once it is acked. Any later UPDATE that changes
            // transport_state, the response hash, key, signature or body, the cloud receipt, the
            // watermark, the ack time, the error code or the next attempt time raises. IS NOT
            // compares NULLs as values: an unchanged NULL passes because NULL IS NOT NULL is
            // false, while NULL to a value, or a value to NULL, counts as a change. Columns
            // outside this list can still be updated.
            await ExecuteAsync(
                connection,
                transaction,
                """
CREATE TRIGGER
    trg_hybrid_edge_command_v2_journal_terminal_ack_write_once
BEFORE UPDATE ON hybrid_edge_command_v2_journal
WHEN OLD.transport_state = 'acked' AND (
     NEW.transport_state IS NOT OLD.transport_state
  OR NEW.response_sha256 IS NOT OLD.response_sha256
  OR NEW.response_signing_key_id
        IS NOT OLD.response_signing_key_id
  OR NEW.response_signature IS NOT OLD.response_signature
  OR NEW.canonical_response_body
        IS NOT OLD.canonical_response_body
  OR NEW.cloud_receipt_id IS NOT OLD.cloud_receipt_id
  OR NEW.server_watermark IS NOT OLD.server_watermark
  OR NEW.acked_at_utc IS NOT OLD.acked_at_utc
  OR NEW.last_error_code IS NOT OLD.last_error_code
  OR NEW.next_attempt_at_utc IS NOT OLD.next_attempt_at_utc)
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 terminal ACK journal evidence is write-once');
END;
""",
                cancellationToken).ConfigureAwait(false);
            // Creates the conflict repair table with immutable, delete-guarded and
            // insert-validating triggers, plus a rule for leaving quarantine. An insert needs a
            // quarantined journal row with the dispatch conflict error and no receipt. Its latest
            // attempt must be terminal with a matching signed conflict response, and no claim may
            // be open. required_repair_permission must equal the CASE result. Branches are tried
            // in order, so order.discount-applied needs CanApproveCashDifference, not
            // CanCancelOrder, and an unlisted type yields NULL, which matches nothing. Moving from
            // quarantined to rejected then needs a repair whose resolved_at_utc equals the row's
            // updated_at_utc.
            await ExecuteAsync(
                connection,
                transaction,
                """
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
""",
                cancellationToken).ConfigureAwait(false);
            // Creates an initial authorization table limited to payment.manual-created and
            // payment.cash-created on order aggregates, with its guard triggers, and replaces the
            // journal transport transition trigger. Quarantined may move to rejected, or back to
            // pending when an authorization matches operation, receipt, sequence and
            // updated_at_utc. The move back to pending also needs the authorized error code, no
            // claim and no dependent operation. An AFTER trigger then sets that operation's
            // discarded overlays to active. Text joined as END;DROP still runs, because every
            // statement in the text is executed.
            await ExecuteAsync(
                connection,
                transaction,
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
END;DROP TRIGGER IF EXISTS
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
END;DROP TRIGGER IF EXISTS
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
""",
                cancellationToken).ConfigureAwait(false);
            // Records the first technical redispatch step; OR IGNORE leaves any existing marker
            // row in place instead of failing the run.
            await ExecuteAsync(
                connection,
                transaction,
                """
INSERT OR IGNORE INTO schema_migrations (
    id,
    applied_at_utc)
VALUES (
    '20260825_0100_technical_conflict_redispatch_v1',
    strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
""",
                cancellationToken).ConfigureAwait(false);
            // Rebuilds the authorization table to add overlay_member_count (1 to 32) and
            // overlay_set_sha256, without copying any rows. The guard table makes that safe: its
            // CHECK accepts only 0, and the row count of the current table is inserted into it.
            // With 2 authorizations, 2 is inserted, the CHECK fails and everything rolls back.
            // Triggers on or naming the table are dropped before the rename, so none stays bound
            // to the renamed copy, which is dropped once the new table exists. The guard table is
            // dropped at the end.
            await ExecuteAsync(
                connection,
                transaction,
                """
CREATE TABLE hybrid_edge_technical_redispatch_overlay_set_0101_guard (
    authorization_count INTEGER NOT NULL CHECK (authorization_count = 0)
) STRICT;

INSERT INTO hybrid_edge_technical_redispatch_overlay_set_0101_guard (
    authorization_count)
SELECT COUNT(*)
FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1;

DROP TRIGGER IF EXISTS
    trg_he_technical_redispatch_authorization_immutable_v1;
DROP TRIGGER IF EXISTS
    trg_he_technical_redispatch_authorization_delete_guard_v1;
DROP TRIGGER IF EXISTS
    trg_he_technical_redispatch_authorization_validate_insert_v1;
DROP TRIGGER IF EXISTS
    trg_he_technical_redispatch_journal_transition_v1;
DROP TRIGGER IF EXISTS
    trg_he_technical_redispatch_overlay_reactivate_v1;
DROP TRIGGER IF EXISTS
    trg_hybrid_edge_command_v2_transport_transition;

ALTER TABLE hybrid_edge_command_v2_technical_redispatch_authorizations_v1
    RENAME TO
        hybrid_edge_command_v2_technical_redispatch_authorizations_pre_0101;

CREATE TABLE hybrid_edge_command_v2_technical_redispatch_authorizations_v1 (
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
        CHECK (not_applied_proof_kind = 'signed_terminal_conflict'),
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
    overlay_member_count INTEGER NOT NULL
        CHECK (overlay_member_count BETWEEN 1 AND 32),
    overlay_set_sha256 TEXT NOT NULL,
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
        length(overlay_set_sha256) = 64 AND
        overlay_set_sha256 = lower(overlay_set_sha256) AND
        overlay_set_sha256 NOT GLOB '*[^0-9a-f]*'),
    CHECK (
        length(authorization_sha256) = 64 AND
        authorization_sha256 = lower(authorization_sha256) AND
        authorization_sha256 NOT GLOB '*[^0-9a-f]*')
) STRICT;

DROP TABLE
    hybrid_edge_command_v2_technical_redispatch_authorizations_pre_0101;

DROP TABLE hybrid_edge_technical_redispatch_overlay_set_0101_guard;
""",
                cancellationToken).ConfigureAwait(false);
            // Reinstalls the authorization triggers against the rebuilt table and adds the overlay
            // set view. The view lists a payment operation only when its member count (1 for
            // manual, 2 for cash) equals its claim count, its overlay count and its count of
            // matching discarded overlays, and it has no discount overlay. A manual payment needs
            // claim 0 on the order; a cash payment needs claim 0 on a cash-shift and claim 1 on
            // the order, moving expected version 7 to 8. Reactivation now touches only
            // claim-matching overlays. An authorized operation's claims and overlays cannot grow
            // or change binding, and gain no discount overlay.
            await ExecuteAsync(
                connection,
                transaction,
                """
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

DROP VIEW IF EXISTS
    hybrid_edge_technical_redispatch_exact_overlay_sets_v1;
CREATE VIEW hybrid_edge_technical_redispatch_exact_overlay_sets_v1 AS
SELECT journal.operation_id,
       CASE journal.command_type
           WHEN 'payment.manual-created' THEN 1
           WHEN 'payment.cash-created' THEN 2
       END AS overlay_member_count
FROM hybrid_edge_command_v2_journal AS journal
WHERE journal.command_type IN (
          'payment.manual-created',
          'payment.cash-created')
  AND journal.aggregate_type = 'order'
  AND (CASE journal.command_type
           WHEN 'payment.manual-created' THEN 1
           WHEN 'payment.cash-created' THEN 2
       END) = (
        SELECT COUNT(*)
        FROM hybrid_edge_command_v2_aggregate_claims AS claim
        WHERE claim.operation_id = journal.operation_id)
  AND (CASE journal.command_type
           WHEN 'payment.manual-created' THEN 1
           WHEN 'payment.cash-created' THEN 2
       END) = (
        SELECT COUNT(*)
        FROM hybrid_edge_aggregate_overlays AS overlay
        WHERE overlay.operation_id = journal.operation_id)
  AND (CASE journal.command_type
           WHEN 'payment.manual-created' THEN 1
           WHEN 'payment.cash-created' THEN 2
       END) = (
        SELECT COUNT(*)
        FROM hybrid_edge_command_v2_aggregate_claims AS claim
        JOIN hybrid_edge_aggregate_overlays AS overlay
          ON overlay.operation_id = claim.operation_id
         AND overlay.aggregate_type = claim.aggregate_type
         AND overlay.aggregate_id = claim.aggregate_id
         AND overlay.business_id = claim.business_id
         AND overlay.node_id = claim.node_id
         AND overlay.previous_aggregate_version =
                claim.previous_aggregate_version
         AND overlay.resulting_aggregate_version =
                claim.resulting_aggregate_version
        WHERE claim.operation_id = journal.operation_id
          AND claim.business_id = journal.business_id
          AND claim.node_id = journal.node_id
          AND overlay.receipt_id = journal.receipt_id
          AND overlay.local_sequence = journal.local_sequence
          AND overlay.business_id = journal.business_id
          AND overlay.node_id = journal.node_id
          AND overlay.command_type = journal.command_type
          AND overlay.command_sha256 = journal.command_sha256
          AND overlay.result_sha256 =
                journal.deterministic_result_hash
          AND overlay.state = 'discarded')
  AND NOT EXISTS (
        SELECT 1
        FROM hybrid_edge_order_discount_overlays AS unsupported
        WHERE unsupported.operation_id = journal.operation_id)
  AND (
      (journal.command_type = 'payment.manual-created' AND
       EXISTS (
           SELECT 1
           FROM hybrid_edge_command_v2_aggregate_claims AS claim
           JOIN hybrid_edge_aggregate_overlays AS overlay
             ON overlay.operation_id = claim.operation_id
            AND overlay.aggregate_type = claim.aggregate_type
            AND overlay.aggregate_id = claim.aggregate_id
           WHERE claim.operation_id = journal.operation_id
             AND claim.claim_ordinal = 0
             AND claim.bundle_size = 1
             AND claim.aggregate_type = journal.aggregate_type
             AND claim.aggregate_id = journal.aggregate_id
             AND claim.previous_aggregate_version =
                    journal.expected_aggregate_version
             AND claim.resulting_aggregate_version =
                    journal.expected_aggregate_version + 1
             AND overlay.payload_kind =
                    'pos-order-payment-state-v1')) OR
      (journal.command_type = 'payment.cash-created' AND
       EXISTS (
           SELECT 1
           FROM hybrid_edge_command_v2_aggregate_claims AS claim
           JOIN hybrid_edge_aggregate_overlays AS overlay
             ON overlay.operation_id = claim.operation_id
            AND overlay.aggregate_type = claim.aggregate_type
            AND overlay.aggregate_id = claim.aggregate_id
           WHERE claim.operation_id = journal.operation_id
             AND claim.claim_ordinal = 0
             AND claim.bundle_size = 2
             AND claim.aggregate_type = 'cash-shift'
             AND overlay.payload_kind = 'pos-cash-movement-v1')
       AND EXISTS (
           SELECT 1
           FROM hybrid_edge_command_v2_aggregate_claims AS claim
           JOIN hybrid_edge_aggregate_overlays AS overlay
             ON overlay.operation_id = claim.operation_id
            AND overlay.aggregate_type = claim.aggregate_type
            AND overlay.aggregate_id = claim.aggregate_id
           WHERE claim.operation_id = journal.operation_id
             AND claim.claim_ordinal = 1
             AND claim.bundle_size = 2
             AND claim.aggregate_type = journal.aggregate_type
             AND claim.aggregate_id = journal.aggregate_id
             AND claim.previous_aggregate_version =
                    journal.expected_aggregate_version
             AND claim.resulting_aggregate_version =
                    journal.expected_aggregate_version + 1
             AND overlay.payload_kind =
                    'pos-order-payment-state-v1')));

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
    JOIN hybrid_edge_technical_redispatch_exact_overlay_sets_v1
        AS overlay_set
      ON overlay_set.operation_id = journal.operation_id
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
      AND overlay_set.overlay_member_count =
            NEW.overlay_member_count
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
            WHERE repair.operation_id = journal.operation_id))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge technical redispatch authorization evidence is invalid');
END;

DROP TRIGGER IF EXISTS
    trg_hybrid_edge_command_v2_transport_transition;
CREATE TRIGGER trg_hybrid_edge_command_v2_transport_transition
BEFORE UPDATE OF transport_state
ON hybrid_edge_command_v2_journal
WHEN NOT (
    NEW.transport_state = OLD.transport_state OR
    (OLD.transport_state = 'pending' AND
     NEW.transport_state IN (
         'dispatching', 'rejected', 'dependency_rejected',
         'quarantined')) OR
    (OLD.transport_state = 'dispatching' AND
     NEW.transport_state IN (
         'pending', 'ack_uncertain', 'acked', 'rejected',
         'dependency_rejected', 'quarantined')) OR
    (OLD.transport_state = 'ack_uncertain' AND
     NEW.transport_state IN (
         'pending', 'dispatching', 'acked', 'rejected',
         'dependency_rejected', 'quarantined')) OR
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
          JOIN hybrid_edge_technical_redispatch_exact_overlay_sets_v1
              AS overlay_set
            ON overlay_set.operation_id = authorization.operation_id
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
            AND authorization.authorized_at_utc = NEW.updated_at_utc
            AND authorization.overlay_member_count =
                overlay_set.overlay_member_count)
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
      AND state = 'discarded'
      AND EXISTS (
          SELECT 1
          FROM hybrid_edge_command_v2_aggregate_claims AS claim
          WHERE claim.operation_id =
                hybrid_edge_aggregate_overlays.operation_id
            AND claim.business_id =
                hybrid_edge_aggregate_overlays.business_id
            AND claim.node_id =
                hybrid_edge_aggregate_overlays.node_id
            AND claim.aggregate_type =
                hybrid_edge_aggregate_overlays.aggregate_type
            AND claim.aggregate_id =
                hybrid_edge_aggregate_overlays.aggregate_id
            AND claim.previous_aggregate_version =
                hybrid_edge_aggregate_overlays.previous_aggregate_version
            AND claim.resulting_aggregate_version =
                hybrid_edge_aggregate_overlays.resulting_aggregate_version);
END;

DROP TRIGGER IF EXISTS
    trg_he_technical_redispatch_claim_update_guard_v1;
CREATE TRIGGER trg_he_technical_redispatch_claim_update_guard_v1
BEFORE UPDATE
ON hybrid_edge_command_v2_aggregate_claims
WHEN EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
        AS authorization
    WHERE authorization.operation_id = OLD.operation_id
       OR authorization.operation_id = NEW.operation_id)
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'authorized technical redispatch claim bundle is immutable');
END;

DROP TRIGGER IF EXISTS
    trg_he_technical_redispatch_claim_delete_guard_v1;
CREATE TRIGGER trg_he_technical_redispatch_claim_delete_guard_v1
BEFORE DELETE
ON hybrid_edge_command_v2_aggregate_claims
WHEN EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
        AS authorization
    WHERE authorization.operation_id = OLD.operation_id)
  AND NOT EXISTS (
    SELECT 1
    FROM local_node_metadata
    WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
      AND value = '1')
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'authorized technical redispatch claim bundle requires controlled retention');
END;

DROP TRIGGER IF EXISTS
    trg_he_technical_redispatch_claim_insert_guard_v1;
CREATE TRIGGER trg_he_technical_redispatch_claim_insert_guard_v1
BEFORE INSERT
ON hybrid_edge_command_v2_aggregate_claims
WHEN EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
        AS authorization
    WHERE authorization.operation_id = NEW.operation_id)
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'authorized technical redispatch claim bundle cannot grow');
END;

DROP TRIGGER IF EXISTS
    trg_he_technical_redispatch_overlay_binding_update_guard_v1;
CREATE TRIGGER trg_he_technical_redispatch_overlay_binding_update_guard_v1
BEFORE UPDATE OF
    operation_id,
    receipt_id,
    local_sequence,
    business_id,
    node_id,
    aggregate_type,
    aggregate_id,
    command_type,
    previous_aggregate_version,
    resulting_aggregate_version,
    command_sha256,
    result_sha256,
    payload_kind,
    payload_sha256,
    protection_key_id,
    protected_payload_sha256,
    protected_payload_blob,
    created_at_utc
ON hybrid_edge_aggregate_overlays
WHEN EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
        AS authorization
    WHERE authorization.operation_id = OLD.operation_id
       OR authorization.operation_id = NEW.operation_id)
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'authorized technical redispatch overlay binding is immutable');
END;

DROP TRIGGER IF EXISTS
    trg_he_technical_redispatch_overlay_delete_guard_v1;
CREATE TRIGGER trg_he_technical_redispatch_overlay_delete_guard_v1
BEFORE DELETE
ON hybrid_edge_aggregate_overlays
WHEN EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
        AS authorization
    WHERE authorization.operation_id = OLD.operation_id)
  AND NOT EXISTS (
    SELECT 1
    FROM local_node_metadata
    WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
      AND value = '1')
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'authorized technical redispatch overlay requires controlled retention');
END;

DROP TRIGGER IF EXISTS
    trg_he_technical_redispatch_overlay_insert_guard_v1;
CREATE TRIGGER trg_he_technical_redispatch_overlay_insert_guard_v1
BEFORE INSERT
ON hybrid_edge_aggregate_overlays
WHEN EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
        AS authorization
    WHERE authorization.operation_id = NEW.operation_id)
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'authorized technical redispatch overlay set cannot grow');
END;

DROP TRIGGER IF EXISTS
    trg_he_technical_redispatch_discount_insert_guard_v1;
CREATE TRIGGER trg_he_technical_redispatch_discount_insert_guard_v1
BEFORE INSERT
ON hybrid_edge_order_discount_overlays
WHEN EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
        AS authorization
    WHERE authorization.operation_id = NEW.operation_id)
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'authorized technical redispatch cannot gain an unsupported overlay');
END;

DROP TRIGGER IF EXISTS
    trg_he_technical_redispatch_discount_move_guard_v1;
CREATE TRIGGER trg_he_technical_redispatch_discount_move_guard_v1
BEFORE UPDATE OF operation_id
ON hybrid_edge_order_discount_overlays
WHEN EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
        AS authorization
    WHERE authorization.operation_id = OLD.operation_id
       OR authorization.operation_id = NEW.operation_id)
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'authorized technical redispatch unsupported overlay binding is immutable');
END;
""",
                cancellationToken).ConfigureAwait(false);
            // Records the overlay-set redispatch step, again with OR IGNORE so an existing row
            // does not abort the run.
            await ExecuteAsync(
                connection,
                transaction,
                """
INSERT OR IGNORE INTO schema_migrations (
    id,
    applied_at_utc)
VALUES (
    '20260825_0101_technical_conflict_redispatch_overlay_set_v1',
    strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
""",
                cancellationToken).ConfigureAwait(false);
            // Runs the terminal aggregate claim release step through ApplyAttestedUpgradeAsync,
            // after the redispatch claim guards above are installed, in the same transaction.
            await HybridEdgeTerminalAggregateClaimReleaseMigrationV1
                .ApplyAttestedUpgradeAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            // Runs the terminal aggregate version slot release step through ApplyFreshAsync, right
            // after the claim release step and before the receipt print slot release.
            await HybridEdgeTerminalAggregateVersionSlotReleaseMigrationV1
                .ApplyFreshAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            // Runs the receipt print version slot release step. After it, the fence guards are
            // replaced once more.
            await HybridEdgeReceiptPrintVersionSlotReleaseMigrationV1
                .ApplyAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            // Repeats the fence guard replacement from before the receipt print markers, with the
            // same descriptor set and the same false final argument. It now runs after the claim
            // and version slot release steps have executed.
            await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .ReplaceFenceGuardsAsync(
                    connection,
                    transaction,
                    HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration
                        .OperationalFenceDescriptors,
                    cancellationToken,
                    false)
                .ConfigureAwait(false);
            // Executes the drop SQL that retires the legacy alternate payment writer. The marker
            // right after it records this step.
            await ExecuteAsync(
                connection,
                transaction,
                HybridEdgeLegacyAlternatePaymentWriterRetirement.DropSchemaSql,
                cancellationToken).ConfigureAwait(false);
            // Marks the legacy writer retirement; OR IGNORE keeps an existing marker row instead
            // of raising.
            await ExecuteAsync(
                connection,
                transaction,
                """
INSERT OR IGNORE INTO schema_migrations (
    id,
    applied_at_utc)
VALUES (
    '20260826_0114_legacy_alternate_payment_writer_retirement_v1',
    strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
""",
                cancellationToken).ConfigureAwait(false);
            // Creates inventory lifecycle events and per-item heads if absent. Each event moves
            // one order item exactly one version, so previous 0 gives 1, and stores a canonical
            // UTF-8 payload of 2 to 1,048,576 bytes. A head holds one row per business, node and
            // order item, and its lifecycle_version must be at least 1, the smallest version an
            // event can produce. A head's operation_id must name an event, and ON DELETE RESTRICT
            // blocks deleting that event. node_id is measured after trim, so an id made only of
            // spaces fails. Neither table is STRICT.
            await ExecuteAsync(
                connection,
                transaction,
                """
CREATE TABLE IF NOT EXISTS hybrid_edge_inventory_lifecycle_events_v2 (
    operation_id TEXT PRIMARY KEY,
    receipt_id TEXT NOT NULL,
    local_sequence INTEGER NOT NULL CHECK (local_sequence > 0),
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    node_id TEXT NOT NULL CHECK (length(trim(node_id)) BETWEEN 1 AND 128),
    order_id TEXT NOT NULL,
    order_item_id TEXT NOT NULL,
    previous_lifecycle_version INTEGER NOT NULL CHECK (previous_lifecycle_version >= 0),
    resulting_lifecycle_version INTEGER NOT NULL,
    command_sha256 TEXT NOT NULL CHECK (length(command_sha256) = 64),
    result_sha256 TEXT NOT NULL CHECK (length(result_sha256) = 64),
    payload_sha256 TEXT NOT NULL CHECK (length(payload_sha256) = 64),
    payload_canonical_utf8 BLOB NOT NULL,
    created_at_utc TEXT NOT NULL,
    CHECK (resulting_lifecycle_version = previous_lifecycle_version + 1),
    CHECK (length(operation_id) = 36),
    CHECK (length(order_id) = 36),
    CHECK (length(order_item_id) = 36),
    CHECK (length(payload_canonical_utf8) BETWEEN 2 AND 1048576)
);

CREATE INDEX IF NOT EXISTS ix_he_inventory_lifecycle_event_scope
    ON hybrid_edge_inventory_lifecycle_events_v2 (
        business_id, node_id, order_item_id, local_sequence);

CREATE INDEX IF NOT EXISTS ix_he_inventory_lifecycle_parent_receipt
    ON hybrid_edge_inventory_lifecycle_events_v2 (
        receipt_id, local_sequence, operation_id);

CREATE TABLE IF NOT EXISTS hybrid_edge_inventory_lifecycle_heads_v2 (
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    node_id TEXT NOT NULL CHECK (length(trim(node_id)) BETWEEN 1 AND 128),
    order_id TEXT NOT NULL,
    order_item_id TEXT NOT NULL,
    operation_id TEXT NOT NULL UNIQUE,
    local_sequence INTEGER NOT NULL CHECK (local_sequence > 0),
    lifecycle_version INTEGER NOT NULL CHECK (lifecycle_version > 0),
    result_sha256 TEXT NOT NULL CHECK (length(result_sha256) = 64),
    payload_sha256 TEXT NOT NULL CHECK (length(payload_sha256) = 64),
    payload_canonical_utf8 BLOB NOT NULL,
    updated_at_utc TEXT NOT NULL,
    PRIMARY KEY (business_id, node_id, order_item_id),
    FOREIGN KEY (operation_id)
        REFERENCES hybrid_edge_inventory_lifecycle_events_v2(operation_id)
        ON DELETE RESTRICT,
    CHECK (length(order_id) = 36),
    CHECK (length(order_item_id) = 36),
    CHECK (length(payload_canonical_utf8) BETWEEN 2 AND 1048576)
);
""",
                cancellationToken).ConfigureAwait(false);
            // Applies the external order projection overlay schema through its own method, in the
            // same transaction, before the inventory lifecycle markers are written.
            await
                HybridEdgeExternalOrderProjectionOverlayMigrationV1.ApplyCurrentSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            // Marks two inventory lifecycle steps in one multi-row insert. OR IGNORE applies row
            // by row, so if one id conflicts, the other row is still inserted.
            await ExecuteAsync(
                connection,
                transaction,
                """
INSERT OR IGNORE INTO schema_migrations (
    id,
    applied_at_utc)
VALUES
    ('20260822_0094_inventory_order_lifecycle_overlay_v2',
     strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    ('20260822_0095_inventory_order_lifecycle_composite_v3',
     strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
""",
                cancellationToken).ConfigureAwait(false);
            // Applies the payment baseline fence rebase schema within the shared transaction,
            // before the local current order and cash movement steps.
            await
                HybridEdgePaymentBaselineFenceRebaseMigrationV1.ApplyCurrentSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            // Applies the local current order schema; like each method-based step, it receives the
            // connection, transaction and token directly.
            await
                HybridEdgeLocalCurrentOrderMigrationV1.ApplyCurrentSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            // Applies the local current cash movement schema right after the local current order
            // schema.
            await
                HybridEdgeLocalCurrentCashMovementMigrationV1.ApplyCurrentSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            // Applies the corrected order fence schema, the last step before the commit.
            await
                HybridEdgeCorrectedOrderFenceMigrationV1.ApplyCurrentSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            // Commits only after every step above has succeeded, so other connections see either
            // the whole schema or none of it. The token still applies here, so cancelling at this
            // point sends control to the catch and rolls back.
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Undoes every step of this run. CancellationToken.None is passed so that a token that
            // has already been cancelled, possibly the cause of the failure, cannot also stop the
            // rollback.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            // Rethrows the original exception with its stack trace, so the caller sees the real
            // failure once the rollback is done.
            throw;
        }
    }

    /// <summary>
    /// Runs one SQL text as a non-query on the given connection inside the given transaction. Every
    /// inline block and every migration text string in ApplyAsync goes through here.
    /// </summary>
    private static async Task ExecuteAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        CancellationToken cancellationToken)
    {
        // Creates a new command for each text; await using disposes it as soon as the statement
        // finishes, even when it throws.
        await using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite requires a command on a connection with a pending transaction to
        // name that transaction, and throws otherwise. Setting it also puts the statement inside
        // the shared rollback.
        command.Transaction = transaction;
        // The text may hold many statements separated by semicolons, such as table, index and
        // trigger definitions together. Microsoft.Data.Sqlite executes each one in turn.
        command.CommandText = sql;
        // The affected row count is ignored, since the result of these statements is the schema
        // itself. An error from any statement in the text throws and reaches the caller's catch.
        await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}
