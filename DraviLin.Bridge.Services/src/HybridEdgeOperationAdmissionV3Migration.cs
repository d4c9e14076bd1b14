/*
 * Installs and later re-checks the SQLite schema that ties V2 command journal rows to signed V3
 * admission proofs. ApplyAsync branches on the schema_migrations marker. With one marker it only
 * validates. With none, and no leftover column or objects, it adds the journal state column,
 * creates the tables and triggers in Objects, quarantines existing rows, writes the marker and
 * validates, all in one immediate transaction. ValidateAsync compares stored object SQL with the
 * expected text, runs SQL counts for journal consistency and the hash chain, then re-verifies
 * every proof blob. The triggers force writes in order: quarantined journal row, proof, head, then
 * admitted_v3.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Upgrades the V2 command journal to V3 operation-admission guards.
/// Existing journal rows are quarantined with proof NULL; they are not
/// fake-admitted. Every new insert and transition is schema-enforceable:
/// a row may only move to admitted_v3 when an exact canonical signer proof
/// for it has been inserted.
/// </summary>
internal static class HybridEdgeOperationAdmissionV3Migration
{
    /// <summary>
    /// Key of the single schema_migrations row that marks this migration as applied;
    /// ReadMarkerCountAsync counts rows with this id, and only a count of exactly one means
    /// installed.
    /// </summary>
    internal const string MigrationId = "20260804_0051_hybrid_edge_operation_admission_v3";
    /// <summary>
    /// Holds one signed proof per admitted journal row, keyed by the journal's operation_id and
    /// local_sequence; rows can be inserted but never updated or deleted.
    /// </summary>
    internal const string AdmissionTable = "hybrid_edge_operation_admission_v3";
    /// <summary>
    /// One row per admission chain, holding the latest sequence number, record hash and accepted
    /// time, so that the next proof can be checked against them.
    /// </summary>
    internal const string HeadTable = "hybrid_edge_operation_admission_v3_heads";
    /// <summary>
    /// Write-once registry of activated signing keys per business, node and cloud bridge device,
    /// including the genesis hash that sequence 1 of each chain must point back to.
    /// </summary>
    internal const string ActivationTable = "hybrid_edge_operation_admission_v3_activations";
    /// <summary>
    /// At most one row per business, node and cloud bridge device, naming the activation that new
    /// proofs must use.
    /// </summary>
    internal const string ActiveGenerationTable = "hybrid_edge_operation_admission_v3_active_generation";
    /// <summary>
    /// Journal state for rows without a proof: ApplyAsync sets it on every pre-existing row, and
    /// the insert trigger sets it on new rows whose state is NULL.
    /// </summary>
    internal const string LegacyWithoutProofState = "legacy_no_proof_quarantined";
    /// <summary>
    /// Journal state reachable only from the quarantined state, and only while exactly one proof
    /// row with the same operation_id and local_sequence exists.
    /// </summary>
    internal const string AdmittedState = "admitted_v3";
    private const string JournalAdmissionColumn = "operation_admission_state";
    /// <summary>
    /// Column appended to the journal by ALTER TABLE. NULL is allowed because ADD COLUMN leaves
    /// existing rows NULL, and ApplyAsync then backfills them to the quarantined state.
    /// </summary>
    private const string JournalAdmissionColumnSql =
        "operation_admission_state TEXT NULL\n" +
        "    CHECK (operation_admission_state IS NULL OR\n" +
        "           operation_admission_state IN (\n" +
        "               'legacy_no_proof_quarantined',\n" +
        "               'admitted_v3'))";
    /// <summary>
    /// Exposes the same column text to other code. IsExactJournalTableExpansion looks for exactly
    /// this text, after whitespace normalization, in the stored journal definition.
    /// </summary>
    internal const string CurrentJournalAdmissionColumnSql =
        JournalAdmissionColumnSql;
    /// <summary>
    /// Hash columns must be 64 characters of 0-9a-f; the GLOB rejects any other character,
    /// uppercase included. Timestamps must be 28 characters, yyyy-MM-ddTHH:mm:ss plus seven
    /// fractional digits and Z, and their first 19 characters must parse as a SQLite datetime, so a
    /// month of 13 fails even though the GLOB passes. clock_epoch_id must be a lowercase,
    /// hyphenated, non-nil GUID. UNIQUE local_sequence allows one proof per journal row. STRICT
    /// rejects values of the wrong storage type.
    /// </summary>
    private const string AdmissionTableSql = """
        CREATE TABLE hybrid_edge_operation_admission_v3 (
            operation_id TEXT PRIMARY KEY NOT NULL,
            local_sequence INTEGER NOT NULL UNIQUE CHECK (local_sequence > 0),
            key_generation INTEGER NOT NULL
                CHECK (key_generation > 0),
            activation_receipt_sha256 TEXT NOT NULL
                CHECK (length(activation_receipt_sha256) = 64 AND activation_receipt_sha256 = lower(activation_receipt_sha256) AND activation_receipt_sha256 NOT GLOB '*[^0-9a-f]*'),
            proof_contract_version INTEGER NOT NULL
                CHECK (proof_contract_version = 3),
            accepted_at_utc TEXT NOT NULL
                CHECK (
                    length(accepted_at_utc) = 28 AND
                    accepted_at_utc GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(substr(accepted_at_utc, 1, 19) || 'Z') IS NOT NULL),
            clock_epoch_id TEXT NOT NULL
                CHECK (
                    length(clock_epoch_id) = 36 AND
                    clock_epoch_id = lower(clock_epoch_id) AND
                    substr(clock_epoch_id, 9, 1) = '-' AND
                    substr(clock_epoch_id, 14, 1) = '-' AND
                    substr(clock_epoch_id, 19, 1) = '-' AND
                    substr(clock_epoch_id, 24, 1) = '-' AND
                    length(replace(clock_epoch_id, '-', '')) = 32 AND
                    replace(clock_epoch_id, '-', '') NOT GLOB '*[^0-9a-f]*' AND
                    clock_epoch_id <> '00000000-0000-0000-0000-000000000000'),
            admission_sequence INTEGER NOT NULL
                CHECK (admission_sequence > 0),
            previous_admission_record_sha256 TEXT NOT NULL
                CHECK (
                    length(previous_admission_record_sha256) = 64 AND
                    previous_admission_record_sha256 =
                        lower(previous_admission_record_sha256) AND
                    previous_admission_record_sha256 NOT GLOB '*[^0-9a-f]*'),
            command_sha256 TEXT NOT NULL
                CHECK (length(command_sha256) = 64 AND command_sha256 = lower(command_sha256) AND command_sha256 NOT GLOB '*[^0-9a-f]*'),
            command_payload_sha256 TEXT NOT NULL
                CHECK (length(command_payload_sha256) = 64 AND command_payload_sha256 = lower(command_payload_sha256) AND command_payload_sha256 NOT GLOB '*[^0-9a-f]*'),
            kernel_canonical_input_sha256 TEXT NOT NULL
                CHECK (length(kernel_canonical_input_sha256) = 64 AND kernel_canonical_input_sha256 = lower(kernel_canonical_input_sha256) AND kernel_canonical_input_sha256 NOT GLOB '*[^0-9a-f]*'),
            deterministic_result_sha256 TEXT NOT NULL
                CHECK (length(deterministic_result_sha256) = 64 AND deterministic_result_sha256 = lower(deterministic_result_sha256) AND deterministic_result_sha256 NOT GLOB '*[^0-9a-f]*'),
            capability_token_sha256 TEXT NOT NULL
                CHECK (length(capability_token_sha256) = 64 AND capability_token_sha256 = lower(capability_token_sha256) AND capability_token_sha256 NOT GLOB '*[^0-9a-f]*'),
            parent_principal_lease_id TEXT NOT NULL
                CHECK (
                    length(parent_principal_lease_id) = 36 AND
                    parent_principal_lease_id = lower(parent_principal_lease_id) AND
                    replace(parent_principal_lease_id, '-', '') NOT GLOB '*[^0-9a-f]*' AND
                    parent_principal_lease_id <> '00000000-0000-0000-0000-000000000000'),
            lease_issued_at_utc TEXT NOT NULL
                CHECK (length(lease_issued_at_utc) = 28),
            lease_not_before_utc TEXT NOT NULL
                CHECK (length(lease_not_before_utc) = 28),
            lease_expires_at_utc TEXT NOT NULL
                CHECK (length(lease_expires_at_utc) = 28),
            signing_key_id TEXT NOT NULL
                CHECK (length(signing_key_id) = 64 AND signing_key_id = lower(signing_key_id) AND signing_key_id NOT GLOB '*[^0-9a-f]*'),
            signing_public_key_spki BLOB NOT NULL
                CHECK (length(signing_public_key_spki) BETWEEN 1 AND 1024),
            admission_payload_sha256 TEXT NOT NULL
                CHECK (length(admission_payload_sha256) = 64 AND admission_payload_sha256 = lower(admission_payload_sha256) AND admission_payload_sha256 NOT GLOB '*[^0-9a-f]*'),
            admission_record_sha256 TEXT NOT NULL UNIQUE
                CHECK (length(admission_record_sha256) = 64 AND admission_record_sha256 = lower(admission_record_sha256) AND admission_record_sha256 NOT GLOB '*[^0-9a-f]*'),
            signature_base64url TEXT NOT NULL
                CHECK (length(signature_base64url) BETWEEN 80 AND 128),
            canonical_proof_blob BLOB NOT NULL
                CHECK (length(canonical_proof_blob) BETWEEN 1 AND 65536),
            canonical_proof_sha256 TEXT NOT NULL
                CHECK (length(canonical_proof_sha256) = 64 AND canonical_proof_sha256 = lower(canonical_proof_sha256) AND canonical_proof_sha256 NOT GLOB '*[^0-9a-f]*'),
            recorded_at_utc TEXT NOT NULL
                CHECK (
                    length(recorded_at_utc) = 28 AND
                    recorded_at_utc GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(substr(recorded_at_utc, 1, 19) || 'Z') IS NOT NULL),
            FOREIGN KEY (operation_id)
                REFERENCES hybrid_edge_command_v2_journal (operation_id)
                ON DELETE RESTRICT,
            FOREIGN KEY (local_sequence)
                REFERENCES hybrid_edge_command_v2_journal (local_sequence)
                ON DELETE RESTRICT
        ) STRICT;
        """;

    /// <summary>
    /// The seven-column primary key identifies one chain: business, node, local device, cloud
    /// bridge device, key generation, clock epoch and signing key. A new generation or epoch
    /// therefore starts a new head rather than continuing the old one. The update trigger freezes
    /// the identity columns and the genesis hash, and rows cannot be deleted.
    /// </summary>
    private const string HeadTableSql = """
        CREATE TABLE hybrid_edge_operation_admission_v3_heads (
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
            local_device_id TEXT NOT NULL
                CHECK (length(local_device_id) BETWEEN 1 AND 128),
            cloud_bridge_device_id TEXT NOT NULL
                CHECK (length(cloud_bridge_device_id) = 36),
            key_generation INTEGER NOT NULL
                CHECK (key_generation > 0),
            clock_epoch_id TEXT NOT NULL
                CHECK (length(clock_epoch_id) = 36),
            signing_key_id TEXT NOT NULL
                CHECK (length(signing_key_id) = 64),
            activation_receipt_sha256 TEXT NOT NULL
                CHECK (length(activation_receipt_sha256) = 64),
            genesis_admission_record_sha256 TEXT NOT NULL
                CHECK (length(genesis_admission_record_sha256) = 64),
            latest_admission_sequence INTEGER NOT NULL
                CHECK (latest_admission_sequence > 0),
            latest_admission_record_sha256 TEXT NOT NULL
                CHECK (length(latest_admission_record_sha256) = 64),
            latest_accepted_at_utc TEXT NOT NULL
                CHECK (length(latest_accepted_at_utc) = 28),
            updated_at_utc TEXT NOT NULL
                CHECK (length(updated_at_utc) = 28),
            PRIMARY KEY (
                business_id,
                node_id,
                local_device_id,
                cloud_bridge_device_id,
                key_generation,
                clock_epoch_id,
                signing_key_id)
        ) STRICT;
        """;

    /// <summary>
    /// The primary key leaves out bridge_token_id and the local device, so one activation covers
    /// every local device of a node for a given generation, epoch and key. The UNIQUE request and
    /// receipt hashes stop one request or receipt being stored under two keys. The update and
    /// delete triggers make every row permanent.
    /// </summary>
    private const string ActivationTableSql = """
        CREATE TABLE hybrid_edge_operation_admission_v3_activations (
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
            cloud_bridge_device_id TEXT NOT NULL CHECK (length(cloud_bridge_device_id) = 36),
            bridge_token_id TEXT NOT NULL CHECK (length(bridge_token_id) = 36),
            key_generation INTEGER NOT NULL CHECK (key_generation > 0),
            clock_epoch_id TEXT NOT NULL CHECK (length(clock_epoch_id) = 36),
            signing_key_id TEXT NOT NULL CHECK (length(signing_key_id) = 64),
            signing_public_key_spki BLOB NOT NULL CHECK (length(signing_public_key_spki) BETWEEN 1 AND 1024),
            genesis_admission_record_sha256 TEXT NOT NULL CHECK (length(genesis_admission_record_sha256) = 64),
            server_time_floor_utc TEXT NOT NULL CHECK (length(server_time_floor_utc) = 28),
            not_before_utc TEXT NOT NULL CHECK (length(not_before_utc) = 28),
            expires_at_utc TEXT NOT NULL CHECK (length(expires_at_utc) = 28),
            registration_request_blob BLOB NOT NULL CHECK (length(registration_request_blob) BETWEEN 1 AND 65536),
            registration_request_sha256 TEXT NOT NULL UNIQUE CHECK (length(registration_request_sha256) = 64),
            activation_receipt_blob BLOB NOT NULL CHECK (length(activation_receipt_blob) BETWEEN 1 AND 65536),
            activation_receipt_sha256 TEXT NOT NULL UNIQUE CHECK (length(activation_receipt_sha256) = 64),
            server_signing_key_id TEXT NOT NULL CHECK (length(server_signing_key_id) = 64),
            activated_at_utc TEXT NOT NULL CHECK (length(activated_at_utc) = 28),
            PRIMARY KEY (
                business_id, node_id, cloud_bridge_device_id, key_generation,
                clock_epoch_id, signing_key_id)
        ) STRICT;
        """;

    /// <summary>
    /// The primary key allows only one active row per business, node and cloud bridge device. The
    /// composite foreign key requires that row to name a stored activation. Rotation changes the
    /// row in place, and the row is never deleted.
    /// </summary>
    private const string ActiveGenerationTableSql = """
        CREATE TABLE hybrid_edge_operation_admission_v3_active_generation (
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
            cloud_bridge_device_id TEXT NOT NULL CHECK (length(cloud_bridge_device_id) = 36),
            key_generation INTEGER NOT NULL CHECK (key_generation > 0),
            clock_epoch_id TEXT NOT NULL CHECK (length(clock_epoch_id) = 36),
            signing_key_id TEXT NOT NULL CHECK (length(signing_key_id) = 64),
            activation_receipt_sha256 TEXT NOT NULL CHECK (length(activation_receipt_sha256) = 64),
            updated_at_utc TEXT NOT NULL CHECK (length(updated_at_utc) = 28),
            PRIMARY KEY (
                business_id, node_id, cloud_bridge_device_id),
            FOREIGN KEY (
                business_id, node_id, cloud_bridge_device_id, key_generation,
                clock_epoch_id, signing_key_id)
            REFERENCES hybrid_edge_operation_admission_v3_activations (
                business_id, node_id, cloud_bridge_device_id, key_generation,
                clock_epoch_id, signing_key_id)
            ON DELETE RESTRICT
        ) STRICT;
        """;

    /// <summary>
    /// Fires after each journal insert that leaves the state NULL and moves it to the quarantined
    /// state. Its UPDATE passes the state trigger because NULL to quarantined is the only
    /// transition that needs no proof.
    /// </summary>
    internal const string JournalInsertMarkerTriggerSql = """
        CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_mark_new
        AFTER INSERT ON hybrid_edge_command_v2_journal
        WHEN NEW.operation_admission_state IS NULL
        BEGIN
            UPDATE hybrid_edge_command_v2_journal
            SET operation_admission_state = 'legacy_no_proof_quarantined'
            WHERE operation_id = NEW.operation_id;
        END;
        """;

    /// <summary>
    /// Permits only two changes of the state column: NULL to quarantined, and quarantined to
    /// admitted_v3 when exactly one proof with the same operation_id and local_sequence exists.
    /// Anything else raises, including admitted_v3 back to quarantined. RAISE(ROLLBACK) ends the
    /// caller's whole transaction, not just the statement. Updates that do not name this column in
    /// their SET skip the trigger.
    /// </summary>
    private const string JournalStateTriggerSql = """
        CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_state
        BEFORE UPDATE OF operation_admission_state
        ON hybrid_edge_command_v2_journal
        WHEN NOT (
            OLD.operation_admission_state IS NULL AND
            NEW.operation_admission_state = 'legacy_no_proof_quarantined'
        ) AND NOT (
            OLD.operation_admission_state = 'legacy_no_proof_quarantined' AND
            NEW.operation_admission_state = 'admitted_v3' AND
            (SELECT COUNT(*)
             FROM hybrid_edge_operation_admission_v3 AS proof
             WHERE proof.operation_id = OLD.operation_id
               AND proof.local_sequence = OLD.local_sequence) = 1
        )
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge operation admission state is immutable');
        END;
        """;

    /// <summary>
    /// A new proof needs its journal row, matched by operation_id and local_sequence, to exist and
    /// still be quarantined. The row's command, payload, kernel input, result, capability and lease
    /// values must equal the proof's; the journal names two of them kernel_canonical_input_hash and
    /// deterministic_result_hash. The generation, epoch, key and receipt must name the journal's
    /// currently active activation. Sequence 1 must cite that activation's genesis hash while no
    /// head exists. A later sequence must cite the head's latest hash and number. Accepted times
    /// compare as text, which orders correctly in the fixed 28-character form.
    /// </summary>
    private const string AdmissionInsertTriggerSql = """
        CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_insert
        BEFORE INSERT ON hybrid_edge_operation_admission_v3
        WHEN NOT EXISTS (
                 SELECT 1
                 FROM hybrid_edge_command_v2_journal AS journal
                 WHERE journal.operation_id = NEW.operation_id
                   AND journal.local_sequence = NEW.local_sequence
                   AND journal.operation_admission_state =
                       'legacy_no_proof_quarantined'
             )
          OR NEW.command_sha256 <> (
                 SELECT journal.command_sha256
                 FROM hybrid_edge_command_v2_journal AS journal
                 WHERE journal.operation_id = NEW.operation_id)
          OR NEW.command_payload_sha256 <> (
                 SELECT journal.command_payload_sha256
                 FROM hybrid_edge_command_v2_journal AS journal
                 WHERE journal.operation_id = NEW.operation_id)
          OR NEW.kernel_canonical_input_sha256 <> (
                 SELECT journal.kernel_canonical_input_hash
                 FROM hybrid_edge_command_v2_journal AS journal
                 WHERE journal.operation_id = NEW.operation_id)
          OR NEW.deterministic_result_sha256 <> (
                 SELECT journal.deterministic_result_hash
                 FROM hybrid_edge_command_v2_journal AS journal
                 WHERE journal.operation_id = NEW.operation_id)
          OR NEW.capability_token_sha256 <> (
                 SELECT journal.capability_token_sha256
                 FROM hybrid_edge_command_v2_journal AS journal
                 WHERE journal.operation_id = NEW.operation_id)
          OR NEW.parent_principal_lease_id <> (
                 SELECT journal.parent_principal_lease_id
                 FROM hybrid_edge_command_v2_journal AS journal
                 WHERE journal.operation_id = NEW.operation_id)
          OR NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_operation_admission_v3_activations AS activation
                INNER JOIN hybrid_edge_command_v2_journal AS journal
                    ON journal.operation_id = NEW.operation_id
                INNER JOIN hybrid_edge_operation_admission_v3_active_generation AS active
                    ON active.business_id = activation.business_id
                   AND active.node_id = activation.node_id
                   AND active.cloud_bridge_device_id = activation.cloud_bridge_device_id
                   AND active.key_generation = activation.key_generation
                   AND active.clock_epoch_id = activation.clock_epoch_id
                   AND active.signing_key_id = activation.signing_key_id
                WHERE activation.business_id = journal.business_id
                  AND activation.node_id = journal.node_id
                  AND activation.cloud_bridge_device_id = journal.cloud_bridge_device_id
                  AND activation.key_generation = NEW.key_generation
                  AND activation.clock_epoch_id = NEW.clock_epoch_id
                  AND activation.signing_key_id = NEW.signing_key_id
                  AND activation.activation_receipt_sha256 = NEW.activation_receipt_sha256)
          OR NOT (
                (NEW.admission_sequence = 1 AND
                 NEW.previous_admission_record_sha256 = (
                    SELECT activation.genesis_admission_record_sha256
                    FROM hybrid_edge_operation_admission_v3_activations AS activation
                    INNER JOIN hybrid_edge_command_v2_journal AS journal
                        ON journal.operation_id = NEW.operation_id
                    WHERE activation.business_id = journal.business_id
                      AND activation.node_id = journal.node_id
                      AND activation.cloud_bridge_device_id = journal.cloud_bridge_device_id
                      AND activation.key_generation = NEW.key_generation
                      AND activation.clock_epoch_id = NEW.clock_epoch_id
                      AND activation.signing_key_id = NEW.signing_key_id) AND
                 NOT EXISTS (
                    SELECT 1
                    FROM hybrid_edge_operation_admission_v3_heads AS head
                    INNER JOIN hybrid_edge_command_v2_journal AS journal
                        ON journal.operation_id = NEW.operation_id
                    WHERE head.business_id = journal.business_id
                      AND head.node_id = journal.node_id
                      AND head.local_device_id = journal.device_id
                      AND head.cloud_bridge_device_id =
                            journal.cloud_bridge_device_id
                      AND head.key_generation = NEW.key_generation
                      AND head.clock_epoch_id = NEW.clock_epoch_id
                      AND head.signing_key_id = NEW.signing_key_id))
                OR
                (NEW.admission_sequence > 1 AND
                 EXISTS (
                    SELECT 1
                    FROM hybrid_edge_operation_admission_v3_heads AS head
                    INNER JOIN hybrid_edge_command_v2_journal AS journal
                        ON journal.operation_id = NEW.operation_id
                    WHERE head.business_id = journal.business_id
                      AND head.node_id = journal.node_id
                      AND head.local_device_id = journal.device_id
                      AND head.cloud_bridge_device_id =
                            journal.cloud_bridge_device_id
                      AND head.key_generation = NEW.key_generation
                      AND head.clock_epoch_id = NEW.clock_epoch_id
                      AND head.signing_key_id = NEW.signing_key_id
                      AND head.latest_admission_sequence =
                            NEW.admission_sequence - 1
                      AND head.latest_admission_record_sha256 =
                            NEW.previous_admission_record_sha256
                      AND head.latest_accepted_at_utc <=
                            NEW.accepted_at_utc)))
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge operation admission proof does not match the journal');
        END;
        """;

    /// <summary>
    /// Proof rows are write-once: any UPDATE, even one that changes no values, rolls back the
    /// transaction.
    /// </summary>
    private const string AdmissionImmutableTriggerSql = """
        CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_immutable
        BEFORE UPDATE ON hybrid_edge_operation_admission_v3
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge operation admission proof is immutable');
        END;
        """;
    /// <summary>
    /// Blocks deletion of proofs, which keeps every admitted_v3 journal row paired with its proof
    /// and every chain link present for ValidateAsync.
    /// </summary>
    private const string AdmissionDeleteTriggerSql = """
        CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_delete_guard
        BEFORE DELETE ON hybrid_edge_operation_admission_v3
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge operation admission proof cannot be deleted');
        END;
        """;

    /// <summary>
    /// A head advances one step per update. The identity columns and genesis hash must not change
    /// (IS NOT also catches changes to or from NULL). The sequence must be exactly old plus one,
    /// and the accepted time must not go backwards. A stored proof in the same chain must carry the
    /// new sequence, hash and time, with the old latest hash as its previous hash. For example,
    /// moving from 4 with hash H4 to 5 needs a proof 5 whose previous hash is H4; a jump to 6 is
    /// refused.
    /// </summary>
    private const string HeadUpdateTriggerSql = """
        CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_head_monotonic
        BEFORE UPDATE ON hybrid_edge_operation_admission_v3_heads
        WHEN NEW.business_id IS NOT OLD.business_id
          OR NEW.node_id IS NOT OLD.node_id
          OR NEW.local_device_id IS NOT OLD.local_device_id
          OR NEW.cloud_bridge_device_id IS NOT OLD.cloud_bridge_device_id
          OR NEW.key_generation IS NOT OLD.key_generation
          OR NEW.clock_epoch_id IS NOT OLD.clock_epoch_id
          OR NEW.signing_key_id IS NOT OLD.signing_key_id
          OR NEW.activation_receipt_sha256 IS NOT OLD.activation_receipt_sha256
          OR NEW.genesis_admission_record_sha256 IS NOT OLD.genesis_admission_record_sha256
          OR NEW.latest_admission_sequence <>
                OLD.latest_admission_sequence + 1
          OR NEW.latest_accepted_at_utc < OLD.latest_accepted_at_utc
          OR NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_operation_admission_v3 AS proof
                INNER JOIN hybrid_edge_command_v2_journal AS journal
                    ON journal.operation_id = proof.operation_id
                WHERE proof.admission_sequence =
                        NEW.latest_admission_sequence
                  AND proof.admission_record_sha256 =
                        NEW.latest_admission_record_sha256
                  AND proof.previous_admission_record_sha256 =
                        OLD.latest_admission_record_sha256
                  AND proof.key_generation = NEW.key_generation
                  AND proof.activation_receipt_sha256 =
                        NEW.activation_receipt_sha256
                  AND proof.clock_epoch_id = NEW.clock_epoch_id
                  AND proof.signing_key_id = NEW.signing_key_id
                  AND proof.accepted_at_utc = NEW.latest_accepted_at_utc
                  AND journal.business_id = NEW.business_id
                  AND journal.node_id = NEW.node_id
                  AND journal.device_id = NEW.local_device_id
                  AND journal.cloud_bridge_device_id =
                        NEW.cloud_bridge_device_id)
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge operation admission head must advance exactly once');
        END;
        """;

    /// <summary>
    /// A head can only be created at sequence 1, for the generation that is currently active with
    /// the matching receipt and genesis hash. The sequence-1 proof linking from that genesis hash
    /// must already be stored, so the proof insert has to come before the head insert. Once the
    /// head exists, the admission insert trigger refuses any further sequence-1 proof for that
    /// chain.
    /// </summary>
    private const string HeadInsertTriggerSql = """
        CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_head_insert
        BEFORE INSERT ON hybrid_edge_operation_admission_v3_heads
        WHEN NEW.latest_admission_sequence <> 1
          OR NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_operation_admission_v3_active_generation AS active
                INNER JOIN hybrid_edge_operation_admission_v3_activations AS activation
                  ON activation.business_id = active.business_id
                 AND activation.node_id = active.node_id
                 AND activation.cloud_bridge_device_id = active.cloud_bridge_device_id
                 AND activation.key_generation = active.key_generation
                 AND activation.clock_epoch_id = active.clock_epoch_id
                 AND activation.signing_key_id = active.signing_key_id
                WHERE active.business_id = NEW.business_id
                  AND active.node_id = NEW.node_id
                  AND active.cloud_bridge_device_id = NEW.cloud_bridge_device_id
                  AND active.key_generation = NEW.key_generation
                  AND active.clock_epoch_id = NEW.clock_epoch_id
                  AND active.signing_key_id = NEW.signing_key_id
                  AND active.activation_receipt_sha256 =
                        NEW.activation_receipt_sha256
                  AND activation.genesis_admission_record_sha256 =
                        NEW.genesis_admission_record_sha256)
          OR NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_operation_admission_v3 AS proof
                INNER JOIN hybrid_edge_command_v2_journal AS journal
                    ON journal.operation_id = proof.operation_id
                WHERE proof.admission_sequence = 1
                  AND proof.previous_admission_record_sha256 =
                        NEW.genesis_admission_record_sha256
                  AND proof.admission_record_sha256 =
                        NEW.latest_admission_record_sha256
                  AND proof.key_generation = NEW.key_generation
                  AND proof.activation_receipt_sha256 =
                        NEW.activation_receipt_sha256
                  AND proof.clock_epoch_id = NEW.clock_epoch_id
                  AND proof.signing_key_id = NEW.signing_key_id
                  AND proof.accepted_at_utc = NEW.latest_accepted_at_utc
                  AND journal.business_id = NEW.business_id
                  AND journal.node_id = NEW.node_id
                  AND journal.device_id = NEW.local_device_id
                  AND journal.cloud_bridge_device_id =
                        NEW.cloud_bridge_device_id)
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge operation admission head requires exact genesis proof');
        END;
        """;

    /// <summary>
    /// Heads cannot be deleted, so a chain can never restart at sequence 1 under the same identity.
    /// </summary>
    private const string HeadDeleteTriggerSql = """
        CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_head_delete_guard
        BEFORE DELETE ON hybrid_edge_operation_admission_v3_heads
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge operation admission head cannot be deleted');
        END;
        """;

    /// <summary>
    /// Activations cannot change after insert, so the genesis hash and public key that proofs were
    /// checked against stay fixed.
    /// </summary>
    private const string ActivationImmutableTriggerSql = """
        CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_activation_immutable
        BEFORE UPDATE ON hybrid_edge_operation_admission_v3_activations
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge operation admission activation is write-once');
        END;
        """;
    /// <summary>
    /// Activations cannot be deleted, so every proof keeps the activation record it was checked
    /// against.
    /// </summary>
    private const string ActivationDeleteTriggerSql = """
        CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_activation_delete_guard
        BEFORE DELETE ON hybrid_edge_operation_admission_v3_activations
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge operation admission activation cannot be deleted');
        END;
        """;
    /// <summary>
    /// The first active row for a business, node and cloud bridge device must be generation 1 and
    /// must name a stored activation with the same generation, epoch, key and receipt. Later
    /// generations arrive only by updating this row.
    /// </summary>
    private const string ActiveGenerationInsertTriggerSql = """
        CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_active_insert
        BEFORE INSERT ON hybrid_edge_operation_admission_v3_active_generation
        WHEN NEW.key_generation <> 1
          OR NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_operation_admission_v3_activations AS activation
                WHERE activation.business_id = NEW.business_id
                  AND activation.node_id = NEW.node_id
                  AND activation.cloud_bridge_device_id = NEW.cloud_bridge_device_id
                  AND activation.key_generation = NEW.key_generation
                  AND activation.clock_epoch_id = NEW.clock_epoch_id
                  AND activation.signing_key_id = NEW.signing_key_id
                  AND activation.activation_receipt_sha256 = NEW.activation_receipt_sha256)
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge operation admission active generation lacks activation');
        END;
        """;
    /// <summary>
    /// Rotation keeps the business, node and cloud bridge device, raises the generation by exactly
    /// one, and needs the next activation to be stored already. It is refused while any journal row
    /// for that pairing has a transport_state other than acked, rejected or quarantined. For
    /// example, moving from 1 to 2 fails while one row is still pending and passes once that row is
    /// acked, but moving from 1 to 3 never passes.
    /// </summary>
    private const string ActiveGenerationUpdateTriggerSql = """
        CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_active_rotate
        BEFORE UPDATE ON hybrid_edge_operation_admission_v3_active_generation
        WHEN NEW.business_id IS NOT OLD.business_id
          OR NEW.node_id IS NOT OLD.node_id
          OR NEW.cloud_bridge_device_id IS NOT OLD.cloud_bridge_device_id
          OR NEW.key_generation <> OLD.key_generation + 1
          OR EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_journal
                WHERE business_id = OLD.business_id
                  AND node_id = OLD.node_id
                  AND cloud_bridge_device_id = OLD.cloud_bridge_device_id
                  AND transport_state NOT IN ('acked', 'rejected', 'quarantined'))
          OR NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_operation_admission_v3_activations AS activation
                WHERE activation.business_id = NEW.business_id
                  AND activation.node_id = NEW.node_id
                  AND activation.cloud_bridge_device_id = NEW.cloud_bridge_device_id
                  AND activation.key_generation = NEW.key_generation
                  AND activation.clock_epoch_id = NEW.clock_epoch_id
                  AND activation.signing_key_id = NEW.signing_key_id
                  AND activation.activation_receipt_sha256 = NEW.activation_receipt_sha256)
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge operation admission rotation requires drained queue and exact next activation');
        END;
        """;
    /// <summary>
    /// The active row cannot be deleted, so a pairing can never fall back to inserting generation 1
    /// again.
    /// </summary>
    private const string ActiveGenerationDeleteTriggerSql = """
        CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_active_delete_guard
        BEFORE DELETE ON hybrid_edge_operation_admission_v3_active_generation
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge operation admission active generation cannot be deleted');
        END;
        """;

    /// <summary>
    /// Maps each sqlite_master name to the SQL that ApplyAsync runs and that ValidateAsync compares
    /// against. The tables are listed ahead of the triggers attached to them, because CREATE
    /// TRIGGER needs its ON table to exist. The names must stay in step with the literal list in
    /// ReadObjectCountAsync.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Objects =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [AdmissionTable] = AdmissionTableSql,
            [HeadTable] = HeadTableSql,
            [ActivationTable] = ActivationTableSql,
            [ActiveGenerationTable] = ActiveGenerationTableSql,
            ["trg_hybrid_edge_operation_admission_v3_mark_new"] =
                JournalInsertMarkerTriggerSql,
            ["trg_hybrid_edge_operation_admission_v3_state"] =
                JournalStateTriggerSql,
            ["trg_hybrid_edge_operation_admission_v3_insert"] =
                AdmissionInsertTriggerSql,
            ["trg_hybrid_edge_operation_admission_v3_immutable"] =
                AdmissionImmutableTriggerSql,
            ["trg_hybrid_edge_operation_admission_v3_delete_guard"] =
                AdmissionDeleteTriggerSql,
            ["trg_hybrid_edge_operation_admission_v3_head_monotonic"] =
                HeadUpdateTriggerSql,
            ["trg_hybrid_edge_operation_admission_v3_head_insert"] =
                HeadInsertTriggerSql,
            ["trg_hybrid_edge_operation_admission_v3_head_delete_guard"] =
                HeadDeleteTriggerSql,
            ["trg_hybrid_edge_operation_admission_v3_activation_immutable"] =
                ActivationImmutableTriggerSql,
            ["trg_hybrid_edge_operation_admission_v3_activation_delete_guard"] =
                ActivationDeleteTriggerSql,
            ["trg_hybrid_edge_operation_admission_v3_active_insert"] =
                ActiveGenerationInsertTriggerSql,
            ["trg_hybrid_edge_operation_admission_v3_active_rotate"] =
                ActiveGenerationUpdateTriggerSql,
            ["trg_hybrid_edge_operation_admission_v3_active_delete_guard"] =
                ActiveGenerationDeleteTriggerSql
        };

    /// <summary>
    /// Expected object SQL for other code to compare with. The rotate trigger text here is the base
    /// form, not the variants that ValidateAsync substitutes.
    /// </summary>
    internal static IEnumerable<string> CurrentSchemaObjectSql =>
        Objects.Values;

    /// <summary>
    /// Runs the migration at most once per database. A present marker turns the call into a
    /// validation, and any other mix of marker, journal column and schema objects is refused rather
    /// than repaired.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // A null connection fails at once, before any query runs.
        ArgumentNullException.ThrowIfNull(connection);
        // The marker count chooses the path: 1 means already applied, 0 means possibly fresh, and
        // any other count is treated as ambiguous below.
        long markerCount = await ReadMarkerCountAsync(
            connection,
            transaction: null,
            cancellationToken).ConfigureAwait(false);
        if (markerCount == 1)
        {
            // Already applied, so validate without writing; a schema that has drifted from the
            // expected text fails here instead of passing silently.
            await ValidateAsync(
                connection,
                transaction: null,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // A fresh install needs all three signs absent: no marker, no admission column, and none
        // of the 17 objects. For example, a database with the column but no marker, or with two
        // marker rows, throws here instead of being patched.
        if (markerCount is not 0 ||
            await HasAdmissionColumnAsync(
                connection,
                transaction: null,
                cancellationToken).ConfigureAwait(false) ||
            await ReadObjectCountAsync(
                connection,
                transaction: null,
                cancellationToken).ConfigureAwait(false) is not 0)
        {
            throw new InvalidDataException(
                "The Hybrid Edge operation admission V3 migration is partial or ambiguous.");
        }

        // deferred: false takes the write lock at BEGIN rather than at the first write, and the
        // column, objects, backfill and marker are then committed together or not at all.
        await using var transaction = connection.BeginTransaction(
            deferred: false);
        try
        {
            // Added first, because the triggers created next read and write this column.
            await ExecuteAsync(
                connection,
                transaction,
                $"""
                ALTER TABLE hybrid_edge_command_v2_journal
                ADD COLUMN {JournalAdmissionColumnSql};
                """,
                cancellationToken).ConfigureAwait(false);
            // Creates the four tables and thirteen triggers; a failing statement throws, and the
            // catch block below rolls everything back.
            foreach (string sql in Objects.Values)
            {
                await ExecuteAsync(
                    connection,
                    transaction,
                    sql,
                    cancellationToken).ConfigureAwait(false);
            }

            // Existing rows received NULL from ALTER TABLE and move to the quarantined state,
            // never to admitted_v3, because they have no proof. The state trigger allows this one
            // change, and ValidateAsync would reject any row left NULL.
            await ExecuteAsync(
                connection,
                transaction,
                """
                UPDATE hybrid_edge_command_v2_journal
                SET operation_admission_state =
                    'legacy_no_proof_quarantined'
                WHERE operation_admission_state IS NULL;
                """,
                cancellationToken).ConfigureAwait(false);
            // Written inside the same transaction, so the marker exists only if the schema changes
            // commit with it.
            await using (var marker = connection.CreateCommand())
            {
                marker.Transaction = transaction;
                marker.CommandText = """
                    INSERT INTO schema_migrations (id, applied_at_utc)
                    VALUES ($id, $appliedAtUtc);
                    """;
                marker.Parameters.AddWithValue("$id", MigrationId);
                // Round-trip "O" text of the current UTC time; unlike the proof timestamps,
                // nothing here checks this column's format.
                marker.Parameters.AddWithValue(
                    "$appliedAtUtc",
                    DateTimeOffset.UtcNow.ToString("O"));
                // Any affected-row count other than one counts as a failed migration and rolls
                // back.
                if (await marker.ExecuteNonQueryAsync(
                        cancellationToken).ConfigureAwait(false) != 1)
                {
                    throw new InvalidDataException(
                        "The Hybrid Edge operation admission V3 migration marker was not written exactly once.");
                }
            }

            // Validates the uncommitted schema inside the transaction, so a mismatch rolls the
            // whole migration back instead of leaving a marked but invalid database.
            await ValidateAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when the failure came from
            // cancelling the original token.
            await transaction.RollbackAsync(
                CancellationToken.None).ConfigureAwait(false);
            // Rethrows the original exception, with its stack, after the rollback.
            throw;
        }
    }

    /// <summary>
    /// True only when exactly one marker row exists; zero rows and duplicate rows both give false.
    /// The optional transaction lets it run inside a caller's open transaction.
    /// </summary>
    internal static async Task<bool> HasInstalledMarkerAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken) =>
        await ReadMarkerCountAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false) is 1;

    /// <summary>
    /// Decides whether the stored journal CREATE TABLE is the baseline plus exactly one appended
    /// admission column and nothing else. For example, baseline "CREATE TABLE t (a, b)" matches
    /// "CREATE TABLE t (a, b, operation_admission_state ...)" once the column text and its leading
    /// comma are removed.
    /// </summary>
    internal static bool IsExactJournalTableExpansion(
        string actualSql,
        string baselineSql)
    {
        string actual = NormalizeSql(actualSql);
        string baseline = NormalizeSql(baselineSql);
        // Only the actual text is unquoted, so a stored definition that quotes the journal name,
        // as table or foreign-key target, still compares equal to an unquoted baseline.
        actual = NormalizeAggregateVersionZeroCompatibility(actual)
            .Replace(
                "CREATE TABLE \"hybrid_edge_command_v2_journal\"",
                "CREATE TABLE hybrid_edge_command_v2_journal",
                StringComparison.Ordinal)
            .Replace(
                "REFERENCES \"hybrid_edge_command_v2_journal\"",
                "REFERENCES hybrid_edge_command_v2_journal",
                StringComparison.Ordinal);
        // The baseline gets the same CHECK folding, so either side may carry the relaxed
        // aggregate-version rule.
        baseline = NormalizeAggregateVersionZeroCompatibility(baseline);

        // The leading ", " matches how the column follows the previous definition in normalized
        // text. Normalization also leaves "IN ( '" with one space where a line break stood.
        string columnSql = ", " +
            NormalizeSql(JournalAdmissionColumnSql);
        // No occurrence, or a second occurrence found by searching past the first, means the table
        // is not an exact one-column expansion.
        int columnStart = actual.IndexOf(columnSql, StringComparison.Ordinal);
        if (columnStart < 0 ||
            actual.IndexOf(columnSql, columnStart + columnSql.Length, StringComparison.Ordinal) >= 0)
        {
            return false;
        }

        // Removing the single column occurrence must leave exactly the baseline, compared
        // ordinally and case-sensitively.
        return string.Equals(
            actual.Remove(columnStart, columnSql.Length),
            baseline,
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Rewrites the journal CHECK that also allows expected_aggregate_version 0 for order.created
    /// and cash-shift.lifecycle into the plain "&gt; 0" check, so definitions that differ only by
    /// that rule compare equal. There are two spellings because normalization turns a line break
    /// after "CHECK (" into "CHECK ( (", while an unbroken form stays "CHECK ((". Input must
    /// already be normalized.
    /// </summary>
    private static string NormalizeAggregateVersionZeroCompatibility(
        string normalizedSql) =>
        normalizedSql
            .Replace(
                "CHECK ( (command_type = 'order.created' AND " +
                "expected_aggregate_version = 0) OR " +
                "(command_type = 'cash-shift.lifecycle' AND " +
                "expected_aggregate_version = 0) OR " +
                "(command_type <> 'order.created' AND " +
                "expected_aggregate_version > 0))",
                "CHECK (expected_aggregate_version > 0)",
                StringComparison.Ordinal)
            .Replace(
                "CHECK ((command_type = 'order.created' AND " +
                "expected_aggregate_version = 0) OR " +
                "(command_type = 'cash-shift.lifecycle' AND " +
                "expected_aggregate_version = 0) OR " +
                "(command_type <> 'order.created' AND " +
                "expected_aggregate_version > 0))",
                "CHECK (expected_aggregate_version > 0)",
                StringComparison.Ordinal);

    /// <summary>
    /// Throws InvalidDataException at the first problem, checking in order the marker and column,
    /// the SQL text of every object, journal-to-proof consistency, the hash chain, and then each
    /// proof's signature and fields. The optional transaction lets ApplyAsync validate before it
    /// commits.
    /// </summary>
    private static async Task ValidateAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // Exactly one marker and the journal column must both be present before any object is
        // inspected.
        if (await ReadMarkerCountAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false) is not 1 ||
            !await HasAdmissionColumnAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException(
                "The Hybrid Edge operation admission V3 migration marker or journal column is invalid.");
        }

        // When the retention schema is installed, a trigger it has replaced may differ from
        // Objects and is accepted if that class judges it compatible.
        bool retentionOverrideInstalled =
            await HybridEdgeBridgeOperationRetentionSchema.HasExactInstalledSchemaAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
        // Likewise, once the tenant-reset delete guard marker exists, its compatible trigger
        // variants are accepted in place of the expected text.
        bool tenantResetDeleteGuardInstalled =
            await HybridEdgeOperationAdmissionTenantResetDeleteGuardMigrationV3
                .HasInstalledMarkerAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
        foreach (KeyValuePair<string, string> expected in Objects)
        {
            // Null when no object has that name. NormalizeSql turns null into an empty string that
            // never equals expected text, and the null checks below refuse both exemptions, so a
            // missing object always fails.
            string? actual = await ReadObjectSqlAsync(
                connection,
                transaction,
                expected.Key,
                cancellationToken).ConfigureAwait(false);
            // Starts as the base text; only the rotate trigger's expected text may be swapped
            // below.
            string expectedSql = expected.Value;
            // With the same-generation rollover migration installed, its rotate trigger is
            // expected. This branch is tested first, so it wins when the backlog migration's
            // marker is present as well.
            if (string.Equals(
                    expected.Key,
                    "trg_hybrid_edge_operation_admission_v3_active_rotate",
                    StringComparison.Ordinal) &&
                await HybridEdgeOperationAdmissionSameGenerationRolloverMigrationV1.HasInstalledMarkerAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false))
            {
                // Besides a generation step of one, this form accepts staying on the same
                // generation with a different receipt. That path requires no journal row outside
                // acked, rejected, dependency_rejected or quarantined, and requires the old and
                // new activations to have different bridge_token_id values. The drained-queue
                // condition applies only to that path, and both paths still need the new
                // activation to be stored.
                expectedSql = """
                    CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_active_rotate
                    BEFORE UPDATE ON hybrid_edge_operation_admission_v3_active_generation
                    WHEN NEW.business_id IS NOT OLD.business_id
                      OR NEW.node_id IS NOT OLD.node_id
                      OR NEW.cloud_bridge_device_id IS NOT OLD.cloud_bridge_device_id
                      OR NOT (
                            NEW.key_generation = OLD.key_generation + 1
                            OR (
                                NEW.key_generation = OLD.key_generation
                                AND NEW.activation_receipt_sha256 <>
                                    OLD.activation_receipt_sha256
                                AND NOT EXISTS (
                                    SELECT 1
                                    FROM hybrid_edge_command_v2_journal
                                    WHERE business_id = OLD.business_id
                                      AND node_id = OLD.node_id
                                      AND cloud_bridge_device_id =
                                            OLD.cloud_bridge_device_id
                                      AND transport_state NOT IN (
                                            'acked',
                                            'rejected',
                                            'dependency_rejected',
                                            'quarantined'))
                                AND EXISTS (
                                    SELECT 1
                                    FROM hybrid_edge_operation_admission_v3_activations
                                        AS prior
                                    INNER JOIN hybrid_edge_operation_admission_v3_activations
                                        AS successor
                                      ON successor.business_id = NEW.business_id
                                     AND successor.node_id = NEW.node_id
                                     AND successor.cloud_bridge_device_id =
                                            NEW.cloud_bridge_device_id
                                     AND successor.key_generation = NEW.key_generation
                                     AND successor.clock_epoch_id = NEW.clock_epoch_id
                                     AND successor.signing_key_id = NEW.signing_key_id
                                     AND successor.activation_receipt_sha256 =
                                            NEW.activation_receipt_sha256
                                    WHERE prior.business_id = OLD.business_id
                                      AND prior.node_id = OLD.node_id
                                      AND prior.cloud_bridge_device_id =
                                            OLD.cloud_bridge_device_id
                                      AND prior.key_generation = OLD.key_generation
                                      AND prior.clock_epoch_id = OLD.clock_epoch_id
                                      AND prior.signing_key_id = OLD.signing_key_id
                                      AND prior.activation_receipt_sha256 =
                                            OLD.activation_receipt_sha256
                                      AND prior.bridge_token_id <>
                                            successor.bridge_token_id)
                            )
                        )
                      OR NOT EXISTS (
                            SELECT 1
                            FROM hybrid_edge_operation_admission_v3_activations AS activation
                            WHERE activation.business_id = NEW.business_id
                              AND activation.node_id = NEW.node_id
                              AND activation.cloud_bridge_device_id =
                                    NEW.cloud_bridge_device_id
                              AND activation.key_generation = NEW.key_generation
                              AND activation.clock_epoch_id = NEW.clock_epoch_id
                              AND activation.signing_key_id = NEW.signing_key_id
                              AND activation.activation_receipt_sha256 =
                                    NEW.activation_receipt_sha256)
                    BEGIN
                        SELECT RAISE(
                            ROLLBACK,
                            'hybrid edge operation admission rotation requires exact successor activation');
                    END;
                    """;
            }
            else if (string.Equals(
                         expected.Key,
                         "trg_hybrid_edge_operation_admission_v3_active_rotate",
                         StringComparison.Ordinal) &&
                     await HybridEdgeOperationAdmissionRotationBacklogMigrationV3
                         .HasInstalledMarkerAsync(
                             connection,
                             transaction,
                             cancellationToken).ConfigureAwait(false))
            {
                // Backlog migration form: the same one-step generation rule and activation
                // requirement as the base trigger, but with no drained-queue condition, so
                // rotation proceeds while journal rows are still pending.
                expectedSql = """
                    CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_active_rotate
                    BEFORE UPDATE ON hybrid_edge_operation_admission_v3_active_generation
                    WHEN NEW.business_id IS NOT OLD.business_id
                      OR NEW.node_id IS NOT OLD.node_id
                      OR NEW.cloud_bridge_device_id IS NOT OLD.cloud_bridge_device_id
                      OR NEW.key_generation <> OLD.key_generation + 1
                      OR NOT EXISTS (
                            SELECT 1
                            FROM hybrid_edge_operation_admission_v3_activations AS activation
                            WHERE activation.business_id = NEW.business_id
                              AND activation.node_id = NEW.node_id
                              AND activation.cloud_bridge_device_id = NEW.cloud_bridge_device_id
                              AND activation.key_generation = NEW.key_generation
                              AND activation.clock_epoch_id = NEW.clock_epoch_id
                              AND activation.signing_key_id = NEW.signing_key_id
                              AND activation.activation_receipt_sha256 = NEW.activation_receipt_sha256)
                    BEGIN
                        SELECT RAISE(
                            ROLLBACK,
                            'hybrid edge operation admission rotation requires exact next activation');
                    END;
                    """;
            }
            // A normalized text mismatch is an error unless one of the two installed later schemas
            // recognizes the actual trigger text as its own compatible variant; each exemption
            // check receives the object name and the type "trigger".
            if (!string.Equals(
                    NormalizeSql(actual),
                    NormalizeSql(expectedSql),
                    StringComparison.Ordinal) &&
                (!retentionOverrideInstalled ||
                 actual is null ||
                 !HybridEdgeBridgeOperationRetentionSchema
                     .IsCompatibleCommandJournalV2RetentionDeleteGuard(
                         expected.Key,
                         "trigger",
                         actual)) &&
                (!tenantResetDeleteGuardInstalled ||
                 actual is null ||
                 !HybridEdgeOperationAdmissionTenantResetDeleteGuardMigrationV3
                     .IsCompatibleTenantResetDeleteGuard(
                         expected.Key,
                         "trigger",
                         actual)))
            {
                throw new InvalidDataException(
                    $"The Hybrid Edge operation admission V3 schema object '{expected.Key}' is invalid.");
            }
        }

        // Counts journal rows that disagree with the proofs: a NULL state, a quarantined row that
        // has a proof, an admitted_v3 row without one, or a proof whose hash or lease columns
        // differ from its journal row's. Any non-zero count fails.
        await using var consistency = connection.CreateCommand();
        consistency.Transaction = transaction;
        consistency.CommandText = """
            SELECT COUNT(*)
            FROM hybrid_edge_command_v2_journal AS journal
            LEFT JOIN hybrid_edge_operation_admission_v3 AS proof
                ON proof.operation_id = journal.operation_id
               AND proof.local_sequence = journal.local_sequence
            WHERE journal.operation_admission_state IS NULL
               OR (journal.operation_admission_state =
                       'legacy_no_proof_quarantined' AND
                   proof.operation_id IS NOT NULL)
               OR (journal.operation_admission_state = 'admitted_v3' AND
                   proof.operation_id IS NULL)
               OR (proof.operation_id IS NOT NULL AND (
                   proof.command_sha256 <> journal.command_sha256 OR
                   proof.command_payload_sha256 <>
                       journal.command_payload_sha256 OR
                   proof.kernel_canonical_input_sha256 <>
                       journal.kernel_canonical_input_hash OR
                   proof.deterministic_result_sha256 <>
                       journal.deterministic_result_hash OR
                   proof.capability_token_sha256 <>
                       journal.capability_token_sha256 OR
                   proof.parent_principal_lease_id <>
                       journal.parent_principal_lease_id));
            """;
        // COUNT comes back boxed, and Convert.ToInt64 turns it into a number before the zero test.
        if (Convert.ToInt64(await consistency.ExecuteScalarAsync(
                cancellationToken).ConfigureAwait(false)) is not 0)
        {
            throw new InvalidDataException(
                "The Hybrid Edge operation admission V3 evidence is inconsistent with the journal.");
        }

        // Counts proofs that break the chain. A proof fails with no matching activation for its
        // journal's business, node and cloud bridge device plus its generation, epoch, key and
        // receipt, or at sequence 1 with a previous hash other than the genesis hash. A later
        // proof fails unless one proof in the same chain has sequence minus one and its previous
        // hash. For example, proof 3 citing H2 passes only if one proof 2 hashes to H2.
        await using var chain = connection.CreateCommand();
        chain.Transaction = transaction;
        chain.CommandText = """
            SELECT COUNT(*)
            FROM hybrid_edge_operation_admission_v3 AS current
            INNER JOIN hybrid_edge_command_v2_journal AS current_journal
                ON current_journal.operation_id = current.operation_id
            LEFT JOIN hybrid_edge_operation_admission_v3_activations AS activation
              ON activation.business_id = current_journal.business_id
             AND activation.node_id = current_journal.node_id
             AND activation.cloud_bridge_device_id = current_journal.cloud_bridge_device_id
             AND activation.key_generation = current.key_generation
             AND activation.clock_epoch_id = current.clock_epoch_id
             AND activation.signing_key_id = current.signing_key_id
             AND activation.activation_receipt_sha256 =
                    current.activation_receipt_sha256
            WHERE activation.activation_receipt_sha256 IS NULL
               OR (current.admission_sequence = 1 AND
                   current.previous_admission_record_sha256 <>
                        activation.genesis_admission_record_sha256)
               OR (current.admission_sequence > 1 AND
                   (SELECT COUNT(*)
                    FROM hybrid_edge_operation_admission_v3 AS previous
                    INNER JOIN hybrid_edge_command_v2_journal AS previous_journal
                        ON previous_journal.operation_id = previous.operation_id
                    WHERE previous.admission_sequence =
                            current.admission_sequence - 1
                      AND previous.admission_record_sha256 =
                            current.previous_admission_record_sha256
                      AND previous.key_generation = current.key_generation
                      AND previous.activation_receipt_sha256 =
                            current.activation_receipt_sha256
                      AND previous.clock_epoch_id = current.clock_epoch_id
                      AND previous.signing_key_id = current.signing_key_id
                      AND previous_journal.business_id =
                            current_journal.business_id
                      AND previous_journal.node_id = current_journal.node_id
                      AND previous_journal.device_id = current_journal.device_id
                      AND previous_journal.cloud_bridge_device_id =
                            current_journal.cloud_bridge_device_id) <> 1);
            """;
        // Any broken link fails, including two predecessors with the same hash, because the
        // subquery count must be exactly one.
        if (Convert.ToInt64(await chain.ExecuteScalarAsync(
                cancellationToken).ConfigureAwait(false)) is not 0)
        {
            throw new InvalidDataException(
                "The Hybrid Edge operation admission V3 hash chain is invalid.");
        }


        // Runs last, and re-derives each proof's fields from the signed blob instead of relying on
        // the stored columns.
        await ValidateCanonicalProofRowsAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
    }

    private static async Task<bool> HasAdmissionColumnAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            PRAGMA table_info("hybrid_edge_command_v2_journal");
            """;
        await using var reader = await command.ExecuteReaderAsync(
            cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (string.Equals(
                    reader.GetString(1),
                    JournalAdmissionColumn,
                    StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Counts marker rows for MigrationId so callers can tell 0, 1 and more than one apart; a
    /// missing schema_migrations table makes the query throw.
    /// </summary>
    private static async Task<long> ReadMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT COUNT(*) FROM schema_migrations WHERE id = $id;
            """;
        command.Parameters.AddWithValue("$id", MigrationId);
        object? value = await command.ExecuteScalarAsync(
            cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(value);
    }

    /// <summary>
    /// Counts how many of the 17 migration-owned names already exist in sqlite_master, of any
    /// object type; ApplyAsync refuses to install when the count is not zero. The literal list
    /// repeats the keys of Objects and must be edited together with them.
    /// </summary>
    private static async Task<long> ReadObjectCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT COUNT(*)
            FROM sqlite_master
            WHERE name IN (
                'hybrid_edge_operation_admission_v3',
                'hybrid_edge_operation_admission_v3_heads',
                'hybrid_edge_operation_admission_v3_activations',
                'hybrid_edge_operation_admission_v3_active_generation',
                'trg_hybrid_edge_operation_admission_v3_mark_new',
                'trg_hybrid_edge_operation_admission_v3_state',
                'trg_hybrid_edge_operation_admission_v3_insert',
                'trg_hybrid_edge_operation_admission_v3_immutable',
                'trg_hybrid_edge_operation_admission_v3_delete_guard',
                'trg_hybrid_edge_operation_admission_v3_head_monotonic',
                'trg_hybrid_edge_operation_admission_v3_head_insert',
                'trg_hybrid_edge_operation_admission_v3_head_delete_guard',
                'trg_hybrid_edge_operation_admission_v3_activation_immutable',
                'trg_hybrid_edge_operation_admission_v3_activation_delete_guard',
                'trg_hybrid_edge_operation_admission_v3_active_insert',
                'trg_hybrid_edge_operation_admission_v3_active_rotate',
                'trg_hybrid_edge_operation_admission_v3_active_delete_guard');
            """;
        object? value = await command.ExecuteScalarAsync(
            cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(value);
    }
    /// <summary>
    /// Returns the stored CREATE text for a name, or null when there is no row; "as string" also
    /// turns a database NULL into null.
    /// </summary>
    private static async Task<string?> ReadObjectSqlAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string name,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT sql FROM sqlite_master WHERE name = $name;
            """;
        command.Parameters.AddWithValue("$name", name);
        object? value = await command.ExecuteScalarAsync(
            cancellationToken).ConfigureAwait(false);
        return value as string;
    }

    /// <summary>
    /// Runs one statement in the given transaction and ignores the affected-row count; errors
    /// surface as exceptions.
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
        await command.ExecuteNonQueryAsync(
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Collapses every whitespace run to one space, trims, then strips trailing semicolons, with
    /// null becoming empty. For example, "END;" followed by a newline becomes "END", so text with
    /// or without a final semicolon compares equal.
    /// </summary>
    private static string NormalizeSql(string? value) =>
        Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim().TrimEnd(';');
    /// <summary>
    /// Reads every proof row in local_sequence order and checks each one. The SELECT column order
    /// fixes the ordinals that ValidateCanonicalProofRow reads, so the two must change together.
    /// </summary>
    private static async Task ValidateCanonicalProofRowsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT proof_contract_version, key_generation,
                   activation_receipt_sha256, accepted_at_utc,
                   clock_epoch_id, admission_sequence,
                   previous_admission_record_sha256, command_sha256,
                   command_payload_sha256,
                   kernel_canonical_input_sha256,
                   deterministic_result_sha256,
                   capability_token_sha256,
                   parent_principal_lease_id,
                   lease_issued_at_utc, lease_not_before_utc,
                   lease_expires_at_utc, signing_key_id,
                   signing_public_key_spki,
                   admission_payload_sha256,
                   admission_record_sha256, signature_base64url,
                   canonical_proof_blob, canonical_proof_sha256
            FROM hybrid_edge_operation_admission_v3
            ORDER BY local_sequence;
            """;
        await using var reader = await command.ExecuteReaderAsync(
            cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            ValidateCanonicalProofRow(reader);
        }
    }

    /// <summary>
    /// Checks in order that the blob hashes to canonical_proof_sha256, and that the SPKI is a
    /// complete ECDSA key whose computed id equals signing_key_id. The blob must then parse and
    /// verify under that key, and each stored column must equal the matching proof field.
    /// </summary>
    private static void ValidateCanonicalProofRow(
        SqliteDataReader reader)
    {
        // Ordinal 21 is canonical_proof_blob and 17 is signing_public_key_spki; both are NOT NULL
        // BLOB columns in a STRICT table.
        byte[] canonicalProof = (byte[])reader.GetValue(21);
        byte[] spki = (byte[])reader.GetValue(17);
        try
        {
            // SHA-256 of the blob as lowercase hex, the only form the table's hash constraint
            // admits.
            if (!string.Equals(
                    Convert.ToHexStringLower(SHA256.HashData(canonicalProof)),
                    reader.GetString(22),
                    StringComparison.Ordinal))
            {
                throw InvalidProof();
            }
            // Creates an ECDsa object that the import below fills; "using" disposes it once the
            // checks finish.
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(spki, out int bytesRead);
            // bytesRead must equal the array length, so an SPKI with trailing bytes after the key
            // structure is rejected rather than partly read.
            if (bytesRead != spki.Length ||
                !string.Equals(
                    EdgeBundleSignatureProtocolV1.ComputeKeyId(key),
                    reader.GetString(16),
                    StringComparison.Ordinal))
            {
                throw InvalidProof();
            }
            // The parsed proof, not the stored columns, is the reference for every comparison that
            // follows.
            var proof = HybridEdgeOperationAdmissionV3.ParseAndVerify(
                canonicalProof,
                key);
            // Each entry pairs a stored column, by ordinal, with a proof field. Timestamps are
            // compared as formatted text, and the lease id uses "D", the lowercase hyphenated
            // 36-character form the table requires.
            var checks = new[]
            {
                reader.GetInt32(0) == proof.ContractVersion,
                reader.GetInt64(1) == proof.KeyGeneration,
                TimestampMatches(reader.GetString(3), proof.AcceptedAtUtc),
                string.Equals(reader.GetString(4), proof.ClockEpochId, StringComparison.Ordinal),
                reader.GetInt64(5) == proof.AdmissionSequence,
                string.Equals(reader.GetString(6), proof.PreviousAdmissionRecordSha256, StringComparison.Ordinal),
                string.Equals(reader.GetString(7), proof.CommandSha256, StringComparison.Ordinal),
                string.Equals(reader.GetString(8), proof.CommandPayloadSha256, StringComparison.Ordinal),
                string.Equals(reader.GetString(9), proof.KernelCanonicalInputSha256, StringComparison.Ordinal),
                string.Equals(reader.GetString(10), proof.DeterministicResultSha256, StringComparison.Ordinal),
                string.Equals(reader.GetString(11), proof.CapabilityTokenSha256, StringComparison.Ordinal),
                string.Equals(
                    reader.GetString(12),
                    proof.ParentPrincipalLeaseId.ToString("D"),
                    StringComparison.Ordinal),
                TimestampMatches(reader.GetString(13), proof.LeaseIssuedAtUtc),
                TimestampMatches(reader.GetString(14), proof.LeaseNotBeforeUtc),
                TimestampMatches(reader.GetString(15), proof.LeaseExpiresAtUtc),
                string.Equals(reader.GetString(16), proof.SigningKeyId, StringComparison.Ordinal),
                string.Equals(reader.GetString(18), proof.AdmissionPayloadSha256, StringComparison.Ordinal),
                string.Equals(reader.GetString(19), proof.AdmissionRecordSha256, StringComparison.Ordinal),
                string.Equals(reader.GetString(20), proof.Signature, StringComparison.Ordinal)
            };
            // All entries are computed first, and a single false entry rejects the row.
            if (checks.Any(valid => !valid))
            {
                throw InvalidProof();
            }
        }
        catch (InvalidDataException)
        {
            // InvalidDataException, including those thrown above, passes through unchanged so it
            // is not wrapped twice.
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException or CryptographicException or FormatException)
        {
            // Argument, cryptographic and format errors from key import, parsing or verification
            // become the same invalid-proof error, with the cause kept as the inner exception;
            // other exception types propagate unchanged.
            throw InvalidProof(exception);
        }
    }

    /// <summary>
    /// The stored text must equal exactly what the journal fingerprint formatter produces for the
    /// instant, so another spelling of the same moment does not match.
    /// </summary>
    private static bool TimestampMatches(string stored, DateTimeOffset value)
    {
        return string.Equals(
            stored,
            HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(value),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds the fixed invalid-proof exception, optionally carrying the underlying cause.
    /// </summary>
    private static InvalidDataException InvalidProof(
        Exception? innerException = null) =>
        new(
            "The Hybrid Edge operation admission V3 canonical proof is invalid.",
            innerException);
}
