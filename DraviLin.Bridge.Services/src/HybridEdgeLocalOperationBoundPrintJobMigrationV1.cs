/*
 * Creates, in one SQLite transaction, the local print-job table named by TableName and a table of
 * manual operator receipts, along with the triggers and indexes that guard them, and then records
 * MigrationId in schema_migrations. ApplyAsync and ApplyCurrentSchemaAsync both null-check the
 * connection and hand off to ApplyCoreAsync, which sends the whole script as one command and then
 * commits or rolls back. The script can be rerun: tables, indexes and most triggers use IF NOT
 * EXISTS, the state-transition trigger is dropped and recreated, and the migration row is inserted
 * with OR IGNORE. Most rules for job rows live in the database itself. CHECK constraints tie each
 * state to the columns that may be null, and triggers bind inserts to source rows, freeze identity
 * columns, limit state changes and block deletes outside a tenant reset.
 */
using System;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeLocalOperationBoundPrintJobMigrationV1
{
    /// <summary>
    /// Key of the row written to schema_migrations; because that insert uses OR IGNORE, a rerun
    /// keeps the applied_at_utc from the first run for this id.
    /// </summary>
    internal const string MigrationId =
        "20260816_0083_local_operation_bound_print_jobs_v1";

    /// <summary>
    /// Interpolated into the script wherever the job table appears: its CREATE TABLE, the receipt
    /// foreign key, the triggers and the indexes. Changing it renames all of these together, but a
    /// table already created under the old name is left in place.
    /// </summary>
    internal const string TableName =
        "hybrid_edge_local_operation_bound_print_jobs_v1";

    /// <summary>
    /// Throws for a null connection at the call itself, before any task exists, because this method
    /// is not async; the migration body then runs in ApplyCoreAsync.
    /// </summary>
    internal static Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        return ApplyCoreAsync(connection, cancellationToken);
    }

    /// <summary>
    /// Runs the same checks and the same script as ApplyAsync. Every statement is idempotent, so
    /// calling it on a database that is already migrated leaves existing tables untouched and only
    /// refreshes the state-transition trigger.
    /// </summary>
    internal static Task ApplyCurrentSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        return ApplyCoreAsync(connection, cancellationToken);
    }

    /// <summary>
    /// Runs the DDL and the migration insert as one unit. Either every table, trigger, index and
    /// the schema_migrations row is committed, or, on any exception including cancellation, none of
    /// them is. The connection must already be open; this method neither opens nor closes it.
    /// </summary>
    private static async Task ApplyCoreAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction();
        try
        {
            // Declared after the transaction, so await using disposes the command first and the
            // transaction last.
            await using var command = connection.CreateCommand();
            // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
            // transaction unless the command is enlisted in that transaction.
            command.Transaction = transaction;
            // Each 36-character id column is checked only for length and lowercase, not for hyphen
            // layout. Each *_sha256 column and shift_authority_signing_key_id must be 64 lowercase
            // hex characters, because NOT GLOB '*[^0-9a-f]*' rejects any character outside 0-9 and
            // a-f. cash_shift_is_open must equal 1, so a job can be stored only against an open
            // shift. canonical_payload_json is bounded to 2..262144 characters; two is the length
            // of an empty JSON object or array.
            command.CommandText =
                $"""
CREATE TABLE IF NOT EXISTS
    {TableName} (
        local_job_id INTEGER PRIMARY KEY AUTOINCREMENT,
        lineage_receipt_id TEXT NOT NULL UNIQUE CHECK (
            length(lineage_receipt_id) = 36 AND
            lineage_receipt_id = lower(lineage_receipt_id)),
        source_operation_id TEXT NOT NULL,
        business_id INTEGER NOT NULL CHECK (business_id > 0),
        node_id TEXT NOT NULL CHECK (
            length(node_id) BETWEEN 1 AND 128),
        local_device_id TEXT NOT NULL CHECK (
            length(local_device_id) BETWEEN 1 AND 128),
        cloud_bridge_device_id TEXT NOT NULL CHECK (
            length(cloud_bridge_device_id) = 36 AND
            cloud_bridge_device_id =
                lower(cloud_bridge_device_id)),
        user_id TEXT NOT NULL CHECK (
            length(user_id) = 36 AND
            user_id = lower(user_id)),
        user_scope_sha256 TEXT NOT NULL CHECK (
            length(user_scope_sha256) = 64 AND
            user_scope_sha256 = lower(user_scope_sha256) AND
            user_scope_sha256 NOT GLOB '*[^0-9a-f]*'),
        role_version INTEGER NOT NULL CHECK (role_version > 0),
        bridge_token_id TEXT NOT NULL CHECK (
            length(bridge_token_id) = 36 AND
            bridge_token_id = lower(bridge_token_id)),
        parent_principal_lease_id TEXT NOT NULL CHECK (
            length(parent_principal_lease_id) = 36 AND
            parent_principal_lease_id =
                lower(parent_principal_lease_id)),
        cash_shift_id INTEGER NOT NULL CHECK (
            cash_shift_id > 0),
        cash_shift_sync_id TEXT NOT NULL CHECK (
            length(cash_shift_sync_id) = 36 AND
            cash_shift_sync_id = lower(cash_shift_sync_id)),
        cash_shift_version INTEGER NOT NULL CHECK (
            cash_shift_version > 0),
        cash_shift_is_open INTEGER NOT NULL CHECK (
            cash_shift_is_open = 1),
        device_session_revision INTEGER NOT NULL CHECK (
            device_session_revision > 0),
        runtime_policy_revision INTEGER NOT NULL CHECK (
            runtime_policy_revision > 0),
        full_offline_profile_id TEXT NOT NULL CHECK (
            length(full_offline_profile_id)
                BETWEEN 1 AND 128),
        full_offline_profile_tuple_sha256 TEXT NOT NULL CHECK (
            length(full_offline_profile_tuple_sha256) = 64 AND
            full_offline_profile_tuple_sha256 =
                lower(full_offline_profile_tuple_sha256) AND
            full_offline_profile_tuple_sha256
                NOT GLOB '*[^0-9a-f]*'),
        command_type TEXT NOT NULL CHECK (
            length(command_type) BETWEEN 1 AND 128),
        command_contract_version INTEGER NOT NULL CHECK (
            command_contract_version > 0),
        engine_version TEXT NOT NULL CHECK (
            length(engine_version) BETWEEN 1 AND 128),
        shift_authority_payload_sha256 TEXT NOT NULL CHECK (
            length(shift_authority_payload_sha256) = 64 AND
            shift_authority_payload_sha256 =
                lower(shift_authority_payload_sha256) AND
            shift_authority_payload_sha256
                NOT GLOB '*[^0-9a-f]*'),
        shift_authority_signing_key_id TEXT NOT NULL CHECK (
            length(shift_authority_signing_key_id) = 64 AND
            shift_authority_signing_key_id =
                lower(shift_authority_signing_key_id) AND
            shift_authority_signing_key_id
                NOT GLOB '*[^0-9a-f]*'),
        shift_authority_issued_at_utc TEXT NOT NULL,
        shift_authority_not_before_utc TEXT NOT NULL,
        shift_authority_expires_at_utc TEXT NOT NULL,
        print_authority_proof_sha256 TEXT NOT NULL CHECK (
            length(print_authority_proof_sha256) = 64 AND
            print_authority_proof_sha256 =
                lower(print_authority_proof_sha256) AND
            print_authority_proof_sha256
                NOT GLOB '*[^0-9a-f]*'),
        evidence_sha256 TEXT NOT NULL CHECK (
            length(evidence_sha256) = 64 AND
            evidence_sha256 = lower(evidence_sha256) AND
            evidence_sha256 NOT GLOB '*[^0-9a-f]*'),
        job_type TEXT NOT NULL CHECK (
            job_type IN ('KITCHEN', 'RECEIPT', 'DELIVERY')),
        kind TEXT NOT NULL CHECK (kind IN (
            'KITCHEN', 'KITCHEN_CANCELLATION', 'RECEIPT',
            'DELIVERY')),
        target_stable_id TEXT NOT NULL CHECK (
            length(target_stable_id) BETWEEN 1 AND 160),
        printer_id INTEGER NOT NULL CHECK (printer_id > 0),
        route_key TEXT NOT NULL CHECK (
            length(route_key) BETWEEN 1 AND 512),
        target_printer_name TEXT NOT NULL CHECK (
            length(target_printer_name) BETWEEN 1 AND 512),
        copy_ordinal INTEGER NOT NULL CHECK (
            copy_ordinal BETWEEN 1 AND 5),
        canonical_payload_json TEXT NOT NULL CHECK (
            length(canonical_payload_json)
                BETWEEN 2 AND 262144),
        canonical_payload_sha256 TEXT NOT NULL CHECK (
            length(canonical_payload_sha256) = 64 AND
            canonical_payload_sha256 =
                lower(canonical_payload_sha256) AND
            canonical_payload_sha256
                NOT GLOB '*[^0-9a-f]*'),
        state TEXT NOT NULL CHECK (state IN (
            'pending', 'executing',
            'printed_waiting_cloud',
            'cloud_reconciliation_pending', 'reconciled',
            'print_ack_uncertain', 'quarantined')),
        process_instance_id TEXT NULL,
        execution_attempt_id TEXT NULL,
        claimed_at_utc TEXT NULL,
        printed_at_utc TEXT NULL,
        reconciled_cloud_job_id INTEGER NULL CHECK (
            reconciled_cloud_job_id IS NULL OR
            reconciled_cloud_job_id > 0),
        reconciled_cloud_execution_attempt_id TEXT NULL,
        cloud_bound_at_utc TEXT NULL,
        reconciled_at_utc TEXT NULL,
        last_error_code TEXT NULL CHECK (
            last_error_code IS NULL OR
            length(last_error_code) BETWEEN 1 AND 128),
        created_at_utc TEXT NOT NULL,
        updated_at_utc TEXT NOT NULL,
        UNIQUE (
            source_operation_id,
            route_key,
            kind,
            copy_ordinal),
        FOREIGN KEY (source_operation_id)
            REFERENCES hybrid_edge_command_v2_journal(
                operation_id) ON DELETE CASCADE,
        FOREIGN KEY (source_operation_id)
            REFERENCES
                hybrid_edge_operation_bound_print_authority_proof_v1(
                    operation_id) ON DELETE CASCADE,
        FOREIGN KEY (source_operation_id)
            REFERENCES
                hybrid_edge_operation_bound_print_evidence_v1(
                    operation_id) ON DELETE CASCADE,
        CHECK (
            shift_authority_issued_at_utc <=
                shift_authority_not_before_utc AND
            shift_authority_not_before_utc <
                shift_authority_expires_at_utc),
        CHECK (
            (state = 'pending' AND
             process_instance_id IS NULL AND
             execution_attempt_id IS NULL AND
             claimed_at_utc IS NULL AND
             printed_at_utc IS NULL AND
             reconciled_cloud_job_id IS NULL AND
             reconciled_cloud_execution_attempt_id IS NULL AND
             cloud_bound_at_utc IS NULL AND
             reconciled_at_utc IS NULL) OR
            (state = 'executing' AND
             process_instance_id IS NOT NULL AND
             execution_attempt_id IS NOT NULL AND
             claimed_at_utc IS NOT NULL AND
             printed_at_utc IS NULL AND
             reconciled_cloud_job_id IS NULL AND
             reconciled_cloud_execution_attempt_id IS NULL AND
             cloud_bound_at_utc IS NULL AND
             reconciled_at_utc IS NULL) OR
            (state = 'printed_waiting_cloud' AND
             process_instance_id IS NOT NULL AND
             execution_attempt_id IS NOT NULL AND
             claimed_at_utc IS NOT NULL AND
             printed_at_utc IS NOT NULL AND
             reconciled_cloud_job_id IS NULL AND
             reconciled_cloud_execution_attempt_id IS NULL AND
             cloud_bound_at_utc IS NULL AND
             reconciled_at_utc IS NULL) OR
            (state = 'print_ack_uncertain' AND
             process_instance_id IS NOT NULL AND
             execution_attempt_id IS NOT NULL AND
             claimed_at_utc IS NOT NULL AND
             reconciled_cloud_job_id IS NULL AND
             reconciled_cloud_execution_attempt_id IS NULL AND
             cloud_bound_at_utc IS NULL AND
             reconciled_at_utc IS NULL) OR
            (state = 'quarantined' AND
             reconciled_cloud_job_id IS NULL AND
             reconciled_cloud_execution_attempt_id IS NULL AND
             cloud_bound_at_utc IS NULL AND
             reconciled_at_utc IS NULL) OR
            (state = 'cloud_reconciliation_pending' AND
             process_instance_id IS NOT NULL AND
             execution_attempt_id IS NOT NULL AND
             claimed_at_utc IS NOT NULL AND
             printed_at_utc IS NOT NULL AND
             reconciled_cloud_job_id IS NOT NULL AND
             reconciled_cloud_execution_attempt_id IS NOT NULL AND
             cloud_bound_at_utc IS NOT NULL AND
             reconciled_at_utc IS NULL) OR
            (state = 'reconciled' AND
             process_instance_id IS NOT NULL AND
             execution_attempt_id IS NOT NULL AND
             claimed_at_utc IS NOT NULL AND
             printed_at_utc IS NOT NULL AND
             reconciled_cloud_job_id IS NOT NULL AND
             reconciled_cloud_execution_attempt_id IS NOT NULL AND
             cloud_bound_at_utc IS NOT NULL AND
             reconciled_at_utc IS NOT NULL))
    );

CREATE TABLE IF NOT EXISTS
    hybrid_edge_print_manual_operator_receipts_v1 (
        receipt_id TEXT PRIMARY KEY CHECK (
            length(receipt_id) = 36 AND
            receipt_id = lower(receipt_id)),
        queue_source TEXT NOT NULL CHECK (
            queue_source = 'local'),
        local_job_id INTEGER NOT NULL,
        lineage_receipt_id TEXT NOT NULL CHECK (
            length(lineage_receipt_id) = 36 AND
            lineage_receipt_id = lower(lineage_receipt_id)),
        source_operation_id TEXT NOT NULL CHECK (
            length(source_operation_id) BETWEEN 1 AND 240),
        execution_attempt_id TEXT NOT NULL UNIQUE CHECK (
            length(execution_attempt_id) = 36 AND
            execution_attempt_id =
                lower(execution_attempt_id)),
        operator_user_id TEXT NOT NULL CHECK (
            length(operator_user_id) = 36 AND
            operator_user_id = lower(operator_user_id)),
        operator_device_id TEXT NOT NULL CHECK (
            length(operator_device_id) BETWEEN 1 AND 128),
        operator_role_version INTEGER NOT NULL CHECK (
            operator_role_version > 0),
        disposition TEXT NOT NULL CHECK (
            disposition = 'reprint'),
        outcome TEXT NOT NULL CHECK (outcome IN (
            'authorized', 'reprinted',
            'print_ack_uncertain', 'not_submitted')),
        authorized_at_utc TEXT NOT NULL,
        completed_at_utc TEXT NULL,
        reason TEXT NULL CHECK (
            reason IS NULL OR
            length(reason) BETWEEN 1 AND 240),
        receipt_sha256 TEXT NOT NULL CHECK (
            length(receipt_sha256) = 64 AND
            receipt_sha256 = lower(receipt_sha256) AND
            receipt_sha256 NOT GLOB '*[^0-9a-f]*'),
        FOREIGN KEY (local_job_id)
            REFERENCES
                {TableName}(
                    local_job_id) ON DELETE CASCADE,
        CHECK (
            (outcome = 'authorized' AND
             completed_at_utc IS NULL) OR
            (outcome <> 'authorized' AND
             completed_at_utc IS NOT NULL))
    );

CREATE TRIGGER IF NOT EXISTS
    trg_print_manual_operator_receipt_job_binding
BEFORE INSERT ON
    hybrid_edge_print_manual_operator_receipts_v1
WHEN NOT EXISTS (
    SELECT 1
    FROM {TableName} job
    WHERE job.local_job_id = NEW.local_job_id
      AND job.lineage_receipt_id = NEW.lineage_receipt_id
      AND job.source_operation_id = NEW.source_operation_id
      AND job.execution_attempt_id =
          NEW.execution_attempt_id
      AND job.state = 'executing')
BEGIN
    SELECT RAISE(
        ABORT,
        'manual print operator receipt job binding invalid');
END;

CREATE TRIGGER IF NOT EXISTS
    trg_print_manual_operator_receipt_identity_immutable
BEFORE UPDATE ON
    hybrid_edge_print_manual_operator_receipts_v1
WHEN OLD.receipt_id IS NOT NEW.receipt_id OR
     OLD.queue_source IS NOT NEW.queue_source OR
     OLD.local_job_id IS NOT NEW.local_job_id OR
     OLD.lineage_receipt_id IS NOT NEW.lineage_receipt_id OR
     OLD.source_operation_id IS NOT NEW.source_operation_id OR
     OLD.execution_attempt_id IS NOT
         NEW.execution_attempt_id OR
     OLD.operator_user_id IS NOT NEW.operator_user_id OR
     OLD.operator_device_id IS NOT NEW.operator_device_id OR
     OLD.operator_role_version IS NOT
         NEW.operator_role_version OR
     OLD.disposition IS NOT NEW.disposition OR
     OLD.authorized_at_utc IS NOT NEW.authorized_at_utc OR
     OLD.reason IS NOT NEW.reason
BEGIN
    SELECT RAISE(
        ABORT,
        'manual print operator receipt identity is immutable');
END;

CREATE TRIGGER IF NOT EXISTS
    trg_print_manual_operator_receipt_outcome_transition
BEFORE UPDATE ON
    hybrid_edge_print_manual_operator_receipts_v1
WHEN OLD.outcome <> 'authorized' OR
     NEW.outcome NOT IN (
         'reprinted', 'print_ack_uncertain',
         'not_submitted')
BEGIN
    SELECT RAISE(
        ABORT,
        'manual print operator receipt transition invalid');
END;

CREATE TRIGGER IF NOT EXISTS
    trg_print_manual_operator_receipt_delete_guard
BEFORE DELETE ON
    hybrid_edge_print_manual_operator_receipts_v1
WHEN EXISTS (
    SELECT 1 FROM local_node_metadata
    WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
      AND value = '1') = 0
BEGIN
    SELECT RAISE(
        ABORT,
        'manual print operator receipt is durable');
END;

CREATE TRIGGER IF NOT EXISTS
    trg_local_operation_bound_print_job_source_binding
BEFORE INSERT ON
    {TableName}
WHEN NOT EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_journal journal
    JOIN hybrid_edge_operation_bound_print_authority_proof_v1
        proof ON proof.operation_id = journal.operation_id
    JOIN hybrid_edge_operation_bound_print_evidence_v1
        evidence ON
            evidence.operation_id = journal.operation_id
    WHERE journal.operation_id = NEW.source_operation_id
      AND journal.command_type = NEW.command_type
      AND journal.command_contract_version =
          NEW.command_contract_version
      AND journal.engine_version = NEW.engine_version
      AND journal.business_id = NEW.business_id
      AND journal.branch_id IS NULL
      AND journal.node_id = NEW.node_id
      AND journal.device_id = NEW.local_device_id
      AND journal.cloud_bridge_device_id =
          NEW.cloud_bridge_device_id
      AND journal.bridge_token_id = NEW.bridge_token_id
      AND journal.parent_principal_lease_id =
          NEW.parent_principal_lease_id
      AND journal.user_id = NEW.user_id
      AND journal.user_scope_sha256 =
          NEW.user_scope_sha256
      AND journal.role_version = NEW.role_version
      AND proof.proof_sha256 =
          NEW.print_authority_proof_sha256
      AND evidence.evidence_sha256 = NEW.evidence_sha256)
BEGIN
    SELECT RAISE(
        ABORT,
        'local operation-bound print source binding mismatch');
END;

CREATE TRIGGER IF NOT EXISTS
    trg_local_operation_bound_print_job_identity_immutable
BEFORE UPDATE ON
    {TableName}
WHEN OLD.lineage_receipt_id IS NOT NEW.lineage_receipt_id OR
     OLD.source_operation_id IS NOT NEW.source_operation_id OR
     OLD.business_id IS NOT NEW.business_id OR
     OLD.node_id IS NOT NEW.node_id OR
     OLD.local_device_id IS NOT NEW.local_device_id OR
     OLD.cloud_bridge_device_id IS NOT
         NEW.cloud_bridge_device_id OR
     OLD.user_id IS NOT NEW.user_id OR
     OLD.user_scope_sha256 IS NOT NEW.user_scope_sha256 OR
     OLD.role_version IS NOT NEW.role_version OR
     OLD.bridge_token_id IS NOT NEW.bridge_token_id OR
     OLD.parent_principal_lease_id IS NOT
         NEW.parent_principal_lease_id OR
     OLD.cash_shift_id IS NOT NEW.cash_shift_id OR
     OLD.cash_shift_sync_id IS NOT NEW.cash_shift_sync_id OR
     OLD.cash_shift_version IS NOT NEW.cash_shift_version OR
     OLD.cash_shift_is_open IS NOT NEW.cash_shift_is_open OR
     OLD.device_session_revision IS NOT
         NEW.device_session_revision OR
     OLD.runtime_policy_revision IS NOT
         NEW.runtime_policy_revision OR
     OLD.full_offline_profile_id IS NOT
         NEW.full_offline_profile_id OR
     OLD.full_offline_profile_tuple_sha256 IS NOT
         NEW.full_offline_profile_tuple_sha256 OR
     OLD.command_type IS NOT NEW.command_type OR
     OLD.command_contract_version IS NOT
         NEW.command_contract_version OR
     OLD.engine_version IS NOT NEW.engine_version OR
     OLD.shift_authority_payload_sha256 IS NOT
         NEW.shift_authority_payload_sha256 OR
     OLD.shift_authority_signing_key_id IS NOT
         NEW.shift_authority_signing_key_id OR
     OLD.shift_authority_issued_at_utc IS NOT
         NEW.shift_authority_issued_at_utc OR
     OLD.shift_authority_not_before_utc IS NOT
         NEW.shift_authority_not_before_utc OR
     OLD.shift_authority_expires_at_utc IS NOT
         NEW.shift_authority_expires_at_utc OR
     OLD.print_authority_proof_sha256 IS NOT
         NEW.print_authority_proof_sha256 OR
     OLD.evidence_sha256 IS NOT NEW.evidence_sha256 OR
     OLD.job_type IS NOT NEW.job_type OR
     OLD.kind IS NOT NEW.kind OR
     OLD.target_stable_id IS NOT NEW.target_stable_id OR
     OLD.printer_id IS NOT NEW.printer_id OR
     OLD.route_key IS NOT NEW.route_key OR
     OLD.target_printer_name IS NOT NEW.target_printer_name OR
     OLD.copy_ordinal IS NOT NEW.copy_ordinal OR
     OLD.canonical_payload_json IS NOT
         NEW.canonical_payload_json OR
     OLD.canonical_payload_sha256 IS NOT
         NEW.canonical_payload_sha256 OR
     OLD.created_at_utc IS NOT NEW.created_at_utc
BEGIN
    SELECT RAISE(
        ABORT,
        'local operation-bound print identity is immutable');
END;

CREATE TRIGGER IF NOT EXISTS
    trg_local_operation_bound_print_job_cloud_binding_guard
BEFORE UPDATE ON
    {TableName}
WHEN NOT (
    (OLD.reconciled_cloud_job_id IS
         NEW.reconciled_cloud_job_id AND
     OLD.reconciled_cloud_execution_attempt_id IS
         NEW.reconciled_cloud_execution_attempt_id AND
     OLD.cloud_bound_at_utc IS NEW.cloud_bound_at_utc AND
     OLD.reconciled_at_utc IS NEW.reconciled_at_utc) OR
    (OLD.state = 'printed_waiting_cloud' AND
     NEW.state = 'cloud_reconciliation_pending' AND
     OLD.reconciled_cloud_job_id IS NULL AND
     OLD.reconciled_cloud_execution_attempt_id IS NULL AND
     OLD.cloud_bound_at_utc IS NULL AND
     OLD.reconciled_at_utc IS NULL AND
     NEW.reconciled_cloud_job_id IS NOT NULL AND
     NEW.reconciled_cloud_execution_attempt_id IS NOT NULL AND
     NEW.cloud_bound_at_utc IS NOT NULL AND
     NEW.reconciled_at_utc IS NULL) OR
    (OLD.state = 'cloud_reconciliation_pending' AND
     NEW.state = 'reconciled' AND
     OLD.reconciled_cloud_job_id IS
         NEW.reconciled_cloud_job_id AND
     OLD.reconciled_cloud_execution_attempt_id IS
         NEW.reconciled_cloud_execution_attempt_id AND
     OLD.cloud_bound_at_utc IS NEW.cloud_bound_at_utc AND
     OLD.reconciled_at_utc IS NULL AND
     NEW.reconciled_at_utc IS NOT NULL))
BEGIN
    SELECT RAISE(
        ABORT,
        'local operation-bound print Cloud binding is immutable');
END;

DROP TRIGGER IF EXISTS
    trg_local_operation_bound_print_job_state_transition;

CREATE TRIGGER
    trg_local_operation_bound_print_job_state_transition
BEFORE UPDATE ON
    {TableName}
WHEN OLD.state IS NOT NEW.state AND NOT (
    (OLD.state = 'pending' AND
     NEW.state IN ('executing', 'quarantined')) OR
    (OLD.state = 'executing' AND
     NEW.state IN (
         'pending',
         'printed_waiting_cloud',
         'print_ack_uncertain',
         'quarantined')) OR
    (OLD.state = 'printed_waiting_cloud' AND
     NEW.state IN (
         'cloud_reconciliation_pending', 'quarantined')) OR
    (OLD.state = 'cloud_reconciliation_pending' AND
     NEW.state = 'reconciled') OR
    (OLD.state = 'print_ack_uncertain' AND
     NEW.state IN (
         'executing', 'printed_waiting_cloud',
         'quarantined')))
BEGIN
    SELECT RAISE(
        ABORT,
        'local operation-bound print state transition invalid');
END;

CREATE TRIGGER IF NOT EXISTS
    trg_local_operation_bound_print_job_delete_guard
BEFORE DELETE ON
    {TableName}
WHEN EXISTS (
    SELECT 1 FROM local_node_metadata
    WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
      AND value = '1') = 0
BEGIN
    SELECT RAISE(
        ABORT,
        'local operation-bound print job is durable');
END;

CREATE INDEX IF NOT EXISTS
    ix_local_operation_bound_print_job_pending
ON {TableName} (
    state, local_job_id);

CREATE INDEX IF NOT EXISTS
    ix_local_operation_bound_print_job_tenant
ON {TableName} (
    business_id, node_id, local_device_id);

INSERT OR IGNORE INTO schema_migrations (id, applied_at_utc)
VALUES ($migrationId, $appliedAtUtc);
""";
            // Parameters are bound on the whole multi-statement command, but only the closing
            // schema_migrations insert refers to them.
            command.Parameters.AddWithValue("$migrationId", MigrationId);
            // Stamped with the time of this run; on a rerun the insert is ignored, so this value
            // is simply discarded.
            command.Parameters.AddWithValue(
                "$appliedAtUtc",
                HybridEdgeLocalOperationBoundPrintGuardV1.FormatUtc(
                    DateTimeOffset.UtcNow));
            // Executes the statements of the script in order. An error in any of them, such as
            // schema_migrations not existing, throws here and leads to the rollback below.
            await command.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
            // The commit honors the token, so a cancellation at this point reaches the catch like
            // any other failure.
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Uses CancellationToken.None so that a caller token that is already cancelled cannot
            // stop the rollback; none of the script's changes stay applied.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            // A bare throw keeps the original exception and its stack trace, so callers see the
            // real cause rather than the rollback.
            throw;
        }
    }
}
