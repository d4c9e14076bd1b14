/*
 * Adds a SQLite table and triggers that record a single, unchangeable authorization letting a
 * quarantined receipt-print command in the V2 command journal return to pending, and a startup
 * routine that uses it. ApplyCurrentSchemaAsync runs inside one transaction. It counts this
 * migration's marker, creates the schema and marker when none exists, only validates when exactly
 * one exists, and fails otherwise. The triggers let the journal move from quarantined to pending
 * only together with a matching recovery row, whose authorized_at_utc must equal the journal's new
 * updated_at_utc. At startup, RecoverAndDispatchAsync acts only while the supervisor reports
 * domain intake fenced. It calls the journal store's recovery routine, runs one or two dispatch
 * cycles and then demands an exact recovered applied acknowledgement for that operation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Creates the durable, immutable authority that permits exactly one locally proven
/// receipt command to leave its admission quarantine. The insert guard rejects other
/// command types, missing or mismatched evidence, dispatch attempts or claims,
/// dependencies and aggregate overlays.
/// </summary>
internal static class HybridEdgeReceiptAdmissionQuarantineRecoveryMigrationV1
{
    /// <summary>
    /// Key of the row written to and counted in schema_migrations. ApplyCurrentSchemaAsync chooses
    /// between apply, validate and failure by how many rows carry it. If the key changed, an
    /// already migrated database would count zero, and the plain CREATE TABLE would then fail on
    /// the existing table.
    /// </summary>
    internal const string MigrationId = "20260829_0121_receipt_admission_quarantine_recovery_v1";
    /// <summary>
    /// Interpolated into every statement of CurrentSchemaSql, including the recreated journal
    /// triggers that look up recovery rows. Its presence is also checked by name in
    /// RequiredSchemaObjects.
    /// </summary>
    internal const string TableName = "hybrid_edge_receipt_admission_quarantine_recoveries_v1";
    /// <summary>
    /// The BEFORE INSERT guard rolls back unless one joined set of rows matches the new row's ids
    /// and hashes. That set is a journal, admission, envelope, identity, print evidence and
    /// authority proof row. The journal row must be a quarantined, admitted_v3
    /// receipt.print-requested command with no response or ack fields and retry_count equal to
    /// prior_retry_count. At least one local print job must exist, and every job must match, be
    /// printed_waiting_cloud and be unreconciled. There must be no dispatch attempt, dispatch
    /// claim, dependency in either direction or aggregate overlay.
    /// </summary>
    internal const string InsertGuardTriggerName = "trg_he_receipt_admission_quarantine_recovery_insert_v1";
    /// <summary>
    /// Has no WHEN clause, so every UPDATE of a recovery row rolls back the whole transaction, even
    /// one that changes no value.
    /// </summary>
    internal const string ImmutableTriggerName = "trg_he_receipt_admission_quarantine_recovery_immutable_v1";
    /// <summary>
    /// Deletes roll back unless local_node_metadata holds key
    /// hybrid_edge_tenant_reset_in_progress_v1 with value '1'. With foreign key enforcement on, the
    /// ON DELETE RESTRICT keys also block deleting the referenced journal row.
    /// </summary>
    internal const string DeleteGuardTriggerName = "trg_he_receipt_admission_quarantine_recovery_delete_v1";
    /// <summary>
    /// Fires only when a journal row that already has a recovery row moves from quarantined to
    /// pending. It then requires several things together. The error code must change from the
    /// quarantine code to the recovery code, and retry_count must stay the same.
    /// next_attempt_at_utc must be null, and the response, body, cloud receipt, watermark and ack
    /// fields must be unchanged. updated_at_utc must equal the recovery row's authorized_at_utc.
    /// SQLite runs every matching BEFORE trigger, so these checks add to the two recreated journal
    /// triggers rather than replacing them.
    /// </summary>
    internal const string TransitionTriggerName = "trg_he_receipt_admission_quarantine_recovery_transition_v1";
    /// <summary>
    /// The last_error_code a journal row must take in the same update that moves it from
    /// quarantined to pending under a recovery row. Both recovery branches of the journal triggers
    /// require it.
    /// </summary>
    internal const string RecoveryLastErrorCode =
        "hybrid_edge_receipt_admission_quarantine_recovered";
    /// <summary>
    /// The journal last_error_code the insert guard requires at insert time. The transition
    /// triggers require it as the OLD value, so only rows quarantined for this admission reason can
    /// be recovered.
    /// </summary>
    internal const string QuarantineLastErrorCode =
        "hybrid_edge_operation_admission_v3_invalid";

    /// <summary>
    /// Seven names compared ordinally, including the two journal triggers that CurrentSchemaSql
    /// drops and recreates. ValidateAppliedAsync compares the sqlite_schema match count with this
    /// set's Count, so a missing recreated trigger makes validation fail.
    /// </summary>
    internal static readonly IReadOnlySet<string> RequiredSchemaObjects =
        new HashSet<string>(StringComparer.Ordinal)
        {
            TableName,
            InsertGuardTriggerName,
            ImmutableTriggerName,
            DeleteGuardTriggerName,
            TransitionTriggerName,
            "trg_hybrid_edge_command_v2_transport_transition",
            "trg_he_technical_redispatch_journal_transition_v1"
        };

    /// <summary>
    /// The hash columns accept only 64 lowercase hex characters: an uppercase digest fails the
    /// lower() check, and any non-hex character matches the NOT GLOB pattern. authorized_at_utc
    /// must be exactly 28 characters: ten date characters, T, eight time characters, a literal dot
    /// (GLOB treats '.' literally), seven fraction digits and Z. Its first 19 characters must also
    /// parse with datetime(). The two journal triggers are dropped and recreated so that each
    /// allows a technical redispatch path and a recovery path. The redispatch trigger's recovery
    /// branch also requires matching prior_retry_count and command hashes.
    /// </summary>
    internal static string CurrentSchemaSql =>
        $$"""
CREATE TABLE {{TableName}} (
    operation_id TEXT PRIMARY KEY NOT NULL,
    receipt_id TEXT NOT NULL UNIQUE,
    local_sequence INTEGER NOT NULL UNIQUE CHECK (local_sequence > 0),
    command_sha256 TEXT NOT NULL CHECK (
        length(command_sha256) = 64 AND
        command_sha256 = lower(command_sha256) AND
        command_sha256 NOT GLOB '*[^0-9a-f]*'),
    command_payload_sha256 TEXT NOT NULL CHECK (
        length(command_payload_sha256) = 64 AND
        command_payload_sha256 = lower(command_payload_sha256) AND
        command_payload_sha256 NOT GLOB '*[^0-9a-f]*'),
    admission_record_sha256 TEXT NOT NULL CHECK (
        length(admission_record_sha256) = 64 AND
        admission_record_sha256 = lower(admission_record_sha256) AND
        admission_record_sha256 NOT GLOB '*[^0-9a-f]*'),
    operational_envelope_sha256 TEXT NOT NULL CHECK (
        length(operational_envelope_sha256) = 64 AND
        operational_envelope_sha256 =
            lower(operational_envelope_sha256) AND
        operational_envelope_sha256 NOT GLOB '*[^0-9a-f]*'),
    print_evidence_sha256 TEXT NOT NULL CHECK (
        length(print_evidence_sha256) = 64 AND
        print_evidence_sha256 = lower(print_evidence_sha256) AND
        print_evidence_sha256 NOT GLOB '*[^0-9a-f]*'),
    prior_retry_count INTEGER NOT NULL CHECK (prior_retry_count > 0),
    authorized_at_utc TEXT NOT NULL CHECK (
        length(authorized_at_utc) = 28 AND
        authorized_at_utc GLOB
            '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
        datetime(substr(authorized_at_utc, 1, 19) || 'Z') IS NOT NULL),
    authorization_sha256 TEXT NOT NULL UNIQUE CHECK (
        length(authorization_sha256) = 64 AND
        authorization_sha256 = lower(authorization_sha256) AND
        authorization_sha256 NOT GLOB '*[^0-9a-f]*'),
    FOREIGN KEY (operation_id)
        REFERENCES hybrid_edge_command_v2_journal(operation_id)
        ON DELETE RESTRICT,
    FOREIGN KEY (local_sequence)
        REFERENCES hybrid_edge_command_v2_journal(local_sequence)
        ON DELETE RESTRICT
) STRICT;

CREATE TRIGGER {{InsertGuardTriggerName}}
BEFORE INSERT ON {{TableName}}
WHEN NOT EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_journal AS journal
    JOIN hybrid_edge_operation_admission_v3 AS admission
      ON admission.operation_id = journal.operation_id
     AND admission.local_sequence = journal.local_sequence
    JOIN hybrid_edge_command_v2_operational_envelopes AS envelope
      ON envelope.operation_id = journal.operation_id
    JOIN hybrid_edge_command_v2_operational_identities
        AS identity
      ON identity.operation_id = journal.operation_id
    JOIN hybrid_edge_operation_bound_print_evidence_v1 AS evidence
      ON evidence.operation_id = journal.operation_id
    JOIN hybrid_edge_operation_bound_print_authority_proof_v1 AS proof
      ON proof.operation_id = journal.operation_id
    WHERE journal.operation_id = NEW.operation_id
      AND journal.receipt_id = NEW.receipt_id
      AND journal.local_sequence = NEW.local_sequence
      AND journal.command_type = 'receipt.print-requested'
      AND journal.command_contract_version = 2
      AND journal.engine_version = 'pos-receipt-print-kernel-v1'
      AND journal.transport_state = 'quarantined'
      AND journal.last_error_code =
            '{{QuarantineLastErrorCode}}'
      AND journal.operation_admission_state = 'admitted_v3'
      AND journal.retry_count = NEW.prior_retry_count
      AND journal.next_attempt_at_utc IS NULL
      AND journal.response_sha256 IS NULL
      AND journal.response_signing_key_id IS NULL
      AND journal.response_signature IS NULL
      AND journal.cloud_receipt_id IS NULL
      AND journal.server_watermark IS NULL
      AND journal.acked_at_utc IS NULL
      AND journal.command_sha256 = NEW.command_sha256
      AND journal.command_payload_sha256 = NEW.command_payload_sha256
      AND admission.command_sha256 = NEW.command_sha256
      AND admission.command_payload_sha256 = NEW.command_payload_sha256
      AND admission.kernel_canonical_input_sha256 =
            journal.kernel_canonical_input_hash
      AND admission.deterministic_result_sha256 =
            journal.deterministic_result_hash
      AND admission.capability_token_sha256 =
            journal.capability_token_sha256
      AND admission.admission_record_sha256 =
            NEW.admission_record_sha256
      AND envelope.canonical_envelope_sha256 =
            NEW.operational_envelope_sha256
      AND identity.operational_envelope_sha256 =
            NEW.operational_envelope_sha256
      AND evidence.evidence_sha256 = NEW.print_evidence_sha256
      AND evidence.business_id = journal.business_id
      AND evidence.node_id = journal.node_id
      AND evidence.local_device_id = journal.device_id
      AND evidence.cloud_bridge_device_id =
            journal.cloud_bridge_device_id
      AND proof.business_id = journal.business_id
      AND proof.node_id = journal.node_id
      AND proof.local_device_id = journal.device_id
      AND proof.cloud_bridge_device_id =
            journal.cloud_bridge_device_id
      AND proof.user_id = journal.user_id
      AND proof.user_scope_sha256 = journal.user_scope_sha256
      AND proof.role_version = journal.role_version
      AND EXISTS (
          SELECT 1
          FROM hybrid_edge_local_operation_bound_print_jobs_v1 AS job
          WHERE job.source_operation_id = journal.operation_id)
      AND NOT EXISTS (
          SELECT 1
          FROM hybrid_edge_local_operation_bound_print_jobs_v1 AS job
          WHERE job.source_operation_id = journal.operation_id
            AND (job.business_id <> journal.business_id OR
                 job.node_id <> journal.node_id OR
                 job.local_device_id <> journal.device_id OR
                 job.cloud_bridge_device_id <>
                    journal.cloud_bridge_device_id OR
                 job.user_id <> journal.user_id OR
                 job.user_scope_sha256 <> journal.user_scope_sha256 OR
                 job.role_version <> journal.role_version OR
                 job.command_type <> journal.command_type OR
                 job.command_contract_version <>
                    journal.command_contract_version OR
                 job.engine_version <> journal.engine_version OR
                 job.evidence_sha256 <> NEW.print_evidence_sha256 OR
                 job.job_type <> 'RECEIPT' OR
                 job.kind <> 'RECEIPT' OR
                 job.state <> 'printed_waiting_cloud' OR
                 job.printed_at_utc IS NULL OR
                 job.reconciled_cloud_job_id IS NOT NULL OR
                 job.reconciled_cloud_execution_attempt_id IS NOT NULL OR
                 job.cloud_bound_at_utc IS NOT NULL OR
                 job.reconciled_at_utc IS NOT NULL))
      AND NOT EXISTS (
          SELECT 1 FROM hybrid_edge_command_v2_dispatch_attempts
          WHERE operation_id = journal.operation_id)
      AND NOT EXISTS (
          SELECT 1 FROM hybrid_edge_command_v2_dispatch_claims
          WHERE operation_id = journal.operation_id)
      AND NOT EXISTS (
          SELECT 1 FROM hybrid_edge_command_v2_dependencies
          WHERE operation_id = journal.operation_id OR
                prerequisite_operation_id = journal.operation_id)
      AND NOT EXISTS (
          SELECT 1 FROM hybrid_edge_aggregate_overlays
          WHERE operation_id = journal.operation_id))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'receipt admission quarantine recovery evidence is invalid');
END;

CREATE TRIGGER {{ImmutableTriggerName}}
BEFORE UPDATE ON {{TableName}}
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'receipt admission quarantine recovery is immutable');
END;

CREATE TRIGGER {{DeleteGuardTriggerName}}
BEFORE DELETE ON {{TableName}}
WHEN NOT EXISTS (
    SELECT 1
    FROM local_node_metadata
    WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
      AND value = '1')
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'receipt admission quarantine recovery is immutable');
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
           AND authorization.authorized_at_utc = NEW.updated_at_utc)) OR
    (OLD.transport_state = 'quarantined' AND
     NEW.transport_state = 'pending' AND
     EXISTS (
         SELECT 1 FROM {{TableName}} AS recovery
         WHERE recovery.operation_id = NEW.operation_id
           AND recovery.receipt_id = NEW.receipt_id
           AND recovery.local_sequence = NEW.local_sequence
           AND recovery.authorized_at_utc = NEW.updated_at_utc)))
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
      (OLD.last_error_code = 'hybrid_edge_v2_dispatch_conflict' AND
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
           SELECT 1 FROM hybrid_edge_command_v2_dispatch_claims
           WHERE operation_id = NEW.operation_id)
       AND NOT EXISTS (
           SELECT 1 FROM hybrid_edge_command_v2_dependencies
           WHERE prerequisite_operation_id = NEW.operation_id)) OR
      (OLD.last_error_code =
            '{{QuarantineLastErrorCode}}' AND
       NEW.last_error_code =
            '{{RecoveryLastErrorCode}}' AND
       NEW.retry_count = OLD.retry_count AND
       NEW.next_attempt_at_utc IS NULL AND
       NEW.response_sha256 IS NULL AND
       NEW.response_signing_key_id IS NULL AND
       NEW.response_signature IS NULL AND
       NEW.cloud_receipt_id IS NULL AND
       NEW.server_watermark IS NULL AND
       NEW.acked_at_utc IS NULL AND
       EXISTS (
           SELECT 1 FROM {{TableName}} AS recovery
           WHERE recovery.operation_id = NEW.operation_id
             AND recovery.receipt_id = NEW.receipt_id
             AND recovery.local_sequence = NEW.local_sequence
             AND recovery.prior_retry_count = NEW.retry_count
             AND recovery.command_sha256 = NEW.command_sha256
             AND recovery.command_payload_sha256 =
                NEW.command_payload_sha256
             AND recovery.authorized_at_utc = NEW.updated_at_utc)))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge quarantine recovery transition is invalid');
END;

CREATE TRIGGER {{TransitionTriggerName}}
BEFORE UPDATE OF transport_state
ON hybrid_edge_command_v2_journal
WHEN OLD.transport_state = 'quarantined'
  AND NEW.transport_state = 'pending'
  AND EXISTS (
      SELECT 1 FROM {{TableName}} AS recovery
      WHERE recovery.operation_id = NEW.operation_id
        AND recovery.receipt_id = NEW.receipt_id
        AND recovery.local_sequence = NEW.local_sequence)
  AND NOT (
      OLD.last_error_code =
            '{{QuarantineLastErrorCode}}' AND
      NEW.last_error_code =
            '{{RecoveryLastErrorCode}}' AND
      NEW.retry_count = OLD.retry_count AND
      NEW.next_attempt_at_utc IS NULL AND
      NEW.response_sha256 IS OLD.response_sha256 AND
      NEW.response_signing_key_id IS OLD.response_signing_key_id AND
      NEW.response_signature IS OLD.response_signature AND
      NEW.canonical_response_body IS OLD.canonical_response_body AND
      NEW.cloud_receipt_id IS OLD.cloud_receipt_id AND
      NEW.server_watermark IS OLD.server_watermark AND
      NEW.acked_at_utc IS OLD.acked_at_utc AND
      NEW.updated_at_utc = (
          SELECT recovery.authorized_at_utc
          FROM {{TableName}} AS recovery
          WHERE recovery.operation_id = NEW.operation_id))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'receipt admission quarantine recovery transition is invalid');
END;
""";

    /// <summary>
    /// Entry point that can be called on every start. The marker read, schema creation and
    /// validation all happen in one transaction. After a successful first run, a second run reads
    /// one marker and only validates. Two or more markers throw before anything is changed.
    /// </summary>
    internal static async Task ApplyCurrentSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // The connection must already be open; the transaction is disposed by await using whether
        // the method commits or rolls back.
        await using SqliteTransaction transaction = connection.BeginTransaction();
        try
        {
            // Read inside the same transaction, so the count and the choice made from it cannot be
            // interleaved with another writer of this transaction's changes.
            long markerCount = await ReadMigrationMarkerCountAsync(
                connection, transaction, cancellationToken).ConfigureAwait(false);
            if (markerCount == 0)
            {
                // Creates the table, triggers and marker, then validates them before control
                // returns here.
                await ApplyAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);
            }
            else if (markerCount == 1)
            {
                // The schema already exists, so it is only checked by name; changed trigger bodies
                // would not be detected here.
                await ValidateAppliedAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                throw new InvalidDataException(
                    "The receipt admission quarantine recovery marker is ambiguous.");
            }

            // Commit happens only after apply or validate succeeded, so a partial schema is never
            // committed.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None keeps a cancellation that caused the failure from also
            // stopping the rollback. The bare throw then rethrows the original exception.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Does not check the marker itself: it assumes none exists and that the caller owns the
    /// transaction. A second call would fail on CREATE TABLE, and ApplyCurrentSchemaAsync prevents
    /// that by checking the marker count first.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // The marker insert is appended to the schema SQL so that objects and marker are written
        // by one command in one transaction.
        command.CommandText = CurrentSchemaSql + """

INSERT INTO schema_migrations (id, applied_at_utc) VALUES ($migrationId, $appliedAtUtc);
""";
        command.Parameters.AddWithValue("$migrationId", MigrationId);
        // Stored in round-trip "O" format. This column is not subject to the 28-character rule,
        // which applies only to the recovery table's authorized_at_utc.
        command.Parameters.AddWithValue(
            "$appliedAtUtc", DateTimeOffset.UtcNow.ToString("O"));
        // Microsoft.Data.Sqlite runs each statement in the command text in turn. A failing
        // statement throws, and the caller's catch rolls back everything.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Re-reads sqlite_schema and the marker so that the caller commits only when all seven
        // objects and exactly one marker are present.
        await ValidateAppliedAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Checks only that each required name exists and that exactly one marker row exists. It does
    /// not compare object definitions or types.
    /// </summary>
    internal static async Task ValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // Builds one placeholder per set member, for example $name0 through $name6 for seven
        // names, so no object name is placed in the SQL text.
        command.CommandText =
            "SELECT COUNT(*) FROM sqlite_schema WHERE name IN (" +
            string.Join(",", RequiredSchemaObjects.Select((_, index) =>
                "$name" + index)) + ");";
        // Parameter names come from a counter over the same set. IN ignores order, so only the
        // count and the names must line up with the placeholders.
        int parameterIndex = 0;
        foreach (string objectName in RequiredSchemaObjects)
            command.Parameters.AddWithValue("$name" + parameterIndex++, objectName);
        // COUNT(*) comes back boxed as a 64-bit integer; seven matches against a set Count of
        // seven gives true.
        bool schemaReady = Convert.ToInt64(
                await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))
            == RequiredSchemaObjects.Count;
        // Short-circuits, so the marker query runs only when every schema object was found.
        schemaReady = schemaReady && await ReadMigrationMarkerCountAsync(
            connection, transaction, cancellationToken).ConfigureAwait(false) == 1;
        if (!schemaReady)
            throw new InvalidDataException(
                "The receipt admission quarantine recovery schema is invalid.");
    }

    /// <summary>
    /// Uses the caller's transaction, so inside ApplyAsync it sees the marker inserted there before
    /// commit.
    /// </summary>
    internal static async Task<long> ReadMigrationMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        command.Parameters.AddWithValue("$id", MigrationId);
        object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // Converts the boxed COUNT(*) result; zero, one or more than one drives the branch in
        // ApplyCurrentSchemaAsync.
        return Convert.ToInt64(value);
    }
}

/// <summary>
/// While domain intake is fenced at startup, recovers a single quarantined receipt command,
/// dispatches it and requires an exact signed Cloud applied/replayed acknowledgement.
/// </summary>
internal sealed class HybridEdgeReceiptAdmissionQuarantineStartupRecoveryV1
{
    /// <summary>
    /// Supplies the startup runtime snapshot whose supervisor decides whether recovery may run at
    /// all.
    /// </summary>
    private readonly HybridEdgeBranchAuthorityStore _branchAuthorityStore;
    /// <summary>
    /// Performs the recovery attempt and later the exact acknowledgement check for the recovered
    /// operation.
    /// </summary>
    private readonly HybridEdgeCommandJournalV2Store _commandStore;
    /// <summary>
    /// Runs dispatch cycles. The calls here pass only a cancellation token, so no cycle is told
    /// which operation to send.
    /// </summary>
    private readonly HybridEdgeCommandDispatcherV2 _dispatcher;

    /// <summary>
    /// Each dependency is required; a null argument throws at construction rather than during
    /// recovery.
    /// </summary>
    public HybridEdgeReceiptAdmissionQuarantineStartupRecoveryV1(
        HybridEdgeBranchAuthorityStore branchAuthorityStore,
        HybridEdgeCommandJournalV2Store commandStore,
        HybridEdgeCommandDispatcherV2 dispatcher)
    {
        _branchAuthorityStore = branchAuthorityStore
            ?? throw new ArgumentNullException(nameof(branchAuthorityStore));
        _commandStore = commandStore
            ?? throw new ArgumentNullException(nameof(commandStore));
        _dispatcher = dispatcher
            ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    /// <summary>
    /// Returns false when intake is not fenced or there is nothing to recover. It returns true only
    /// after an exact recovered applied or replayed acknowledgement is found. Every other outcome
    /// throws, so callers can tell skipped work from failed work.
    /// </summary>
    internal async Task<bool> RecoverAndDispatchAsync(CancellationToken cancellationToken)
    {
        var runtime = await _branchAuthorityStore
            .ReadStartupReconciliationRuntimeSnapshotAsync(cancellationToken)
            .ConfigureAwait(false);
        HybridEdgeBranchAuthoritySupervisorSnapshot? supervisor = runtime.Supervisor;
        // A missing supervisor snapshot is treated like an unfenced one, so recovery never runs
        // without an explicit fence.
        if (supervisor is null || !supervisor.DomainIntakeFenced)
            return false;
        // The store decides whether a recovery happens and reports the resulting state and
        // operation id.
        HybridEdgeReceiptAdmissionRecoveryResultV1 recovery =
            await _commandStore.TryRecoverSingleReceiptAdmissionQuarantineAsync(
                cancellationToken).ConfigureAwait(false);
        // None (nothing to recover) is the only state that ends quietly. Any other state must
        // carry an operation id, since the acknowledgement check below is keyed by it.
        if (recovery.State == HybridEdgeReceiptAdmissionRecoveryStateV1.None)
            return false;
        // A non-None state without an id is treated as corrupt data and stops recovery with an
        // exception.
        string operationId = recovery.OperationId
            ?? throw new InvalidDataException(
                "The receipt admission recovery operation is unavailable.");

        // The first cycle's outcome decides whether a second cycle runs.
        HybridEdgeCommandDispatchCycleResult outcome = await _dispatcher.DispatchOnceAsync(
            cancellationToken).ConfigureAwait(false);
        // For example, if the recovery state is not AckUncertain and the cycle reports
        // AckUncertain, a second cycle runs. If the recovery state was already AckUncertain, no
        // second cycle runs and the acknowledgement check decides. The second cycle's result is
        // discarded.
        if (recovery.State != HybridEdgeReceiptAdmissionRecoveryStateV1.AckUncertain &&
            outcome.Kind == HybridEdgeCommandDispatchCycleKind.AckUncertain)
        {
            // One follow-up is required to replay an ambiguous prior attempt while the
            // same startup gate remains in force.
            await _dispatcher.DispatchOnceAsync(cancellationToken).ConfigureAwait(false);
        }
        // Keyed by the recovered operation id, so a cycle that acknowledged some other command
        // does not satisfy this check.
        if (!await _commandStore.HasExactRecoveredAppliedAckAsync(
                operationId, cancellationToken).ConfigureAwait(false))
        {
            // Thrown instead of returning false, so a dispatch that did not end in the required
            // acknowledgement surfaces as a startup failure.
            throw new InvalidOperationException(
                "The fenced receipt admission recovery did not obtain an exact signed " +
                "Cloud applied/replayed acknowledgement.");
        }
        // Reached only when the fence was up, a recovery state other than None was reported and
        // the exact acknowledgement exists.
        return true;
    }
}
