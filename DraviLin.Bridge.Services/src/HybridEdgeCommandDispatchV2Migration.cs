/*
 * Creates and checks the SQLite tables that record each dispatch attempt of a journaled V2 hybrid
 * edge command, and the one claim a dispatcher holds on such an attempt. ApplyAsync first runs two
 * journal migrations. It then uses a marker row in schema_migrations to choose between validating
 * an existing schema and creating one inside a single immediate transaction. Validation runs the
 * same DDL in a private in-memory database and compares the resulting sqlite_master entries with
 * the live ones, then checks column order and foreign keys. The attempt state machine and its
 * bindings to the journal are enforced by CHECK constraints and triggers in CreateSql, not by C#
 * code here.
 */
using System.Data;

using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds no state. Methods that touch the database take the connection and, where given, the
/// transaction their commands must join, because Microsoft.Data.Sqlite will not execute a command
/// without its Transaction set while the connection has a transaction open.
/// </summary>
internal static class HybridEdgeCommandDispatchV2Migration
{
    /// <summary>
    /// Id of the marker row in schema_migrations. ReadMarkerCountAsync counts rows with this id:
    /// one means applied, zero means not started, and any other count makes ApplyAsync throw.
    /// </summary>
    internal const string MigrationId =
        "20260802_0042_hybrid_edge_command_v2_dispatch";

    /// <summary>
    /// Journal table DDL, run only in the in-memory database built by
    /// ReadExpectedSchemaObjectsAsync and before CreateSql there, so the dispatch tables' foreign
    /// keys and trigger subqueries name an existing table with the columns they use. Its own text
    /// is never compared, because ReadSchemaObjectsAsync reads only dispatch-table objects.
    /// </summary>
    private const string ExpectedJournalV2StubSql =
        """
        CREATE TABLE hybrid_edge_command_v2_journal (
            local_sequence INTEGER PRIMARY KEY,
            operation_id TEXT NOT NULL UNIQUE,
            transport_state TEXT NOT NULL,
            command_sha256 TEXT NOT NULL,
            command_payload_sha256 TEXT NOT NULL,
            kernel_canonical_input_hash TEXT NOT NULL,
            deterministic_result_hash TEXT NOT NULL,
            permission_lease_id TEXT NOT NULL,
            fencing_epoch INTEGER NOT NULL,
            cloud_receipt_id TEXT NULL,
            server_watermark TEXT NULL,
            last_error_code TEXT NULL,
            next_attempt_at_utc TEXT NULL
        );
        """;

    /// <summary>
    /// Attempts holds one row per send attempt of a journal operation; claims holds at most one row
    /// per operation_id, pointing at one attempt. Id columns must be 36-character lowercase hex
    /// with hyphens at positions 9, 14, 19 and 24. Hashes must be 64 lowercase hex characters.
    /// Free-text ids must be trimmed, with no NUL, tab, LF or CR. Timestamps must be exactly 28
    /// characters: four-digit year through seconds, a dot, seven fractional digits, then Z
    /// (4+1+2+1+2+1+2+1+2+1+2+1+7+1). That fixed width is what makes the text comparisons between
    /// timestamps correct.
    /// </summary>
    private const string CreateSql =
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
        """;

    /// <summary>
    /// Safe to call repeatedly. If the marker exists it only validates; if neither marker nor any
    /// dispatch object exists it creates the schema; otherwise it throws without touching dispatch
    /// objects. The connection must already be open, because BeginTransaction and the commands need
    /// it. A failure during creation rolls everything back, so the next call again sees count 0 and
    /// no artifacts.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Rejects null before the prerequisite migrations receive the connection.
        ArgumentNullException.ThrowIfNull(connection);

        // The journal migrations run first, so the journal table that this schema's foreign keys
        // and triggers reference is in place before the marker is read or anything is created.
        await HybridEdgeCommandJournalV2Migration.ApplyAsync(
                connection,
                cancellationToken)
            .ConfigureAwait(false);
        // Runs after the journal migration and before the marker read. An exception from either
        // prerequisite propagates, and this migration then does nothing.
        await HybridEdgeCommandJournalV2PinFenceMigration.ApplyAsync(
                connection,
                cancellationToken)
            .ConfigureAwait(false);

        // Read with transaction: null because no transaction is open on the connection yet.
        var count = await ReadMarkerCountAsync(
                connection,
                transaction: null,
                cancellationToken)
            .ConfigureAwait(false);

        // One marker means an earlier run committed both DDL and marker together, so only
        // validation runs. A schema altered since then throws from ValidateAsync instead of being
        // recreated.
        if (count == 1)
        {
            await ValidateAsync(connection, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // A duplicate marker, or leftover dispatch objects with no marker, counts as unknown
        // state. Refusing here keeps CREATE from failing on existing names and avoids a second
        // marker. Example: count 0 plus a stray trigger named with the
        // trg_hybrid_edge_command_v2_dispatch_ prefix throws.
        if (count != 0 || await HasAnySchemaArtifactAsync(
                connection,
                cancellationToken)
            .ConfigureAwait(false))
        {
            throw new InvalidDataException(
                "The hybrid edge V2 command dispatch migration is partial or ambiguous.");
        }

        // deferred: false begins an IMMEDIATE transaction, which takes the write lock at BEGIN.
        // The DDL, marker insert and validation therefore all run under one write lock held from
        // the start.
        await using var transaction = connection.BeginTransaction(
            deferred: false);

        // The DDL makes responses write-once. After response_disposition is set, none of the
        // response columns or response_verified_at_utc may change, and updated_at_utc may never
        // move backwards. An attempt row can only advance, never be rewritten.
        try
        {
            // Table-level CHECKs tie the columns together. terminal needs terminalized_at_utc, and
            // every other state requires it to be NULL. response_verified needs both send and
            // verify times. Response columns stay NULL until a disposition is set; then acked
            // needs receipt and watermark, rejected or conflict a rejection_code, and deferred a
            // retry_after_utc. Send time must not precede creation, and verify time must not
            // precede send time.
            await using (var create = connection.CreateCommand())
            {
                create.Transaction = transaction;
                // Microsoft.Data.Sqlite runs each statement in the text in turn, creating two
                // tables, three indexes and nine triggers in this transaction. The triggers fix
                // the write order. An attempt can only be inserted while its journal row is
                // pending and matches its hashes, lease and fencing epoch. A claim can only be
                // inserted while that attempt is prepared and the journal row is dispatching.
                create.CommandText = CreateSql;
                // Once these triggers exist, setting attempt_state to terminal succeeds only if
                // the journal row already shows the matching outcome. That is: acked with the same
                // receipt and watermark; rejected with last_error_code equal to
                // hybrid_edge_v2_dispatch_ plus rejection_code (code E gives
                // hybrid_edge_v2_dispatch_E); quarantined for conflict; pending for deferred with
                // next_attempt_at_utc equal to retry_after_utc; or quarantined with the
                // evidence-invalid code. RAISE(ROLLBACK) then aborts the whole transaction, not
                // just the statement.
                await create.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            // The marker goes into the same transaction as the DDL, so tables and marker commit
            // together or not at all. That is what lets a count of 1 stand for a complete schema.
            await using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText =
                    """
                    INSERT INTO schema_migrations (
                        id,
                        applied_at_utc)
                    VALUES ($migrationId, $appliedAtUtc);
                    """;
                insert.Parameters.AddWithValue("$migrationId", MigrationId);
                // A DateTimeOffset formatted with "O" ends in +00:00, not Z, so this 33-character
                // value does not follow the 28-character layout that the dispatch tables require
                // of their own timestamps.
                insert.Parameters.AddWithValue(
                    "$appliedAtUtc",
                    DateTimeOffset.UtcNow.ToString("O"));

                // An affected-row count other than 1 throws into the catch, which also rolls back
                // the DDL created above.
                if (await insert.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false) != 1)
                {
                    throw new InvalidDataException(
                        "The hybrid edge V2 command dispatch marker was not written exactly once.");
                }
            }

            // Validates through the open transaction, so the new objects and marker are checked
            // before anyone else can see them. A mismatch rolls everything back instead of
            // committing a schema the next run would reject.
            await ValidateAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // Only after this commit do the tables and marker become durable. A cancellation
            // before it lands in the catch and rolls back.
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // The rollback's own failures are swallowed, so throw; rethrows the creation, insert
            // or validation error rather than a rollback error.
            await RollbackBestEffortAsync(transaction).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Used for an already-applied schema. It wraps the checks in a deferred transaction so every
    /// read sees one consistent snapshot of sqlite_master and the tables, then commits to end it,
    /// since nothing is written.
    /// </summary>
    private static async Task ValidateAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var transaction =
            connection.BeginTransaction(deferred: true);

        try
        {
            await ValidateAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // The same best-effort rollback as in ApplyAsync, so the caller sees the validation
            // error and not a rollback error.
            await RollbackBestEffortAsync(transaction).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Reads only, and throws InvalidDataException at the first failed check. The order is: marker,
    /// object set and SQL text, column order per table, then foreign keys. It must use the given
    /// transaction so ApplyAsync can check objects it has not yet committed.
    /// </summary>
    private static async Task ValidateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Inside ApplyAsync's transaction this sees the row just inserted, so the count is 1 there
        // too. Any other count fails.
        if (await ReadMarkerCountAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The hybrid edge V2 command dispatch migration marker is invalid.");
        }

        // Decides which state-transition trigger text counts as correct. When that migration's
        // marker is present, the expected set also allows ack_uncertain to move to abandoned.
        var hasAckUncertainAbandonUpgrade =
            await HybridEdgeCommandDispatchV2AckUncertainAbandonMigration
                .HasMarkerAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
        var actual = await ReadSchemaObjectsAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        // Built fresh in memory with the same SQLite library, so the expected CREATE text is
        // stored the same way the live database stored it.
        var expected = await ReadExpectedSchemaObjectsAsync(
                hasAckUncertainAbandonUpgrade,
                cancellationToken)
            .ConfigureAwait(false);

        // Catches an extra or missing object before the name-by-name loop, which only visits names
        // in RequiredSchemaObjects. Example: an added index on the attempts table makes actual one
        // larger than expected and throws here.
        if (actual.Count != expected.Count)
        {
            throw new InvalidDataException(
                "The hybrid edge V2 command dispatch schema contains an unexpected object.");
        }

        // Each required name must appear in both sets with the same type and the same SQL after
        // whitespace is stripped. Spacing or line-break differences in the stored CREATE text
        // pass; changed keywords, names or literals do not, apart from whitespace inside them.
        foreach (var name in HybridEdgeCommandDispatchV2Schema.RequiredSchemaObjects)
        {
            if (!actual.TryGetValue(name, out var actualObject) ||
                !expected.TryGetValue(name, out var expectedObject) ||
                !string.Equals(
                    actualObject.Type,
                    expectedObject.Type,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    NormalizeSchemaSql(actualObject.Sql),
                    NormalizeSchemaSql(expectedObject.Sql),
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The hybrid edge V2 command dispatch schema definition is invalid.");
            }
        }

        // The attempts table must list its columns in CreateSql's order. Its request fields and
        // created_at_utc are fixed at insert by a trigger that rejects changing any of them.
        // request_length ranges from 2 to 1,048,576, protected blobs from 1 to 1,052,672 (4,096
        // more), and request_contract_version must be 2.
        await ValidateColumnsAsync(
                connection,
                transaction,
                "hybrid_edge_command_v2_dispatch_attempts",
                HybridEdgeCommandDispatchV2Schema.AttemptColumns,
                cancellationToken)
            .ConfigureAwait(false);
        // Claims can only be inserted or deleted: any UPDATE is refused, and deletion is refused
        // while the attempt is prepared, send_started or response_verified. The claim's lifetime
        // is measured in 100-ns ticks. Example: claimed at :00.0000000 and expiring at :30.5000000
        // gives 30*10^7 + 5,000,000 = 305,000,000 ticks, inside the allowed range of 1 to
        // 3,600,000,000 (one hour).
        await ValidateColumnsAsync(
                connection,
                transaction,
                "hybrid_edge_command_v2_dispatch_claims",
                HybridEdgeCommandDispatchV2Schema.ClaimColumns,
                cancellationToken)
            .ConfigureAwait(false);
        await EnsureNoForeignKeyViolationAsync(
                connection,
                transaction,
                "hybrid_edge_command_v2_dispatch_attempts",
                cancellationToken)
            .ConfigureAwait(false);
        await EnsureNoForeignKeyViolationAsync(
                connection,
                transaction,
                "hybrid_edge_command_v2_dispatch_claims",
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Compares the table's column names, in declaration order, with the expected list. A missing
    /// table yields no rows and so fails unless expected is empty. Ordinal comparison makes letter
    /// case significant.
    /// </summary>
    private static async Task ValidateColumnsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string tableName,
        IReadOnlyList<string> expected,
        CancellationToken cancellationToken)
    {
        var actual = new List<string>();

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // ORDER BY cid returns columns in the order the table declares them, so a reordered column
        // fails even when every name matches.
        command.CommandText =
            "SELECT name FROM pragma_table_info($tableName) ORDER BY cid;";
        command.Parameters.AddWithValue("$tableName", tableName);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            actual.Add(reader.GetString(0));
        }

        if (!actual.SequenceEqual(expected, StringComparer.Ordinal))
        {
            throw new InvalidDataException(
                "The hybrid edge V2 command dispatch column layout is invalid.");
        }
    }

    /// <summary>
    /// Builds the reference schema in a throwaway in-memory database by running the journal DDL,
    /// then CreateSql, then, if hasAckUncertainAbandonUpgrade is true, the replacement transition
    /// trigger. It reads the result back with the same query used on the live database, so both
    /// dictionaries have the same shape.
    /// </summary>
    private static async Task<Dictionary<string, SchemaObject>>
        ReadExpectedSchemaObjectsAsync(
            bool hasAckUncertainAbandonUpgrade,
            CancellationToken cancellationToken)
    {
        // Pooling=False makes disposal really close the connection, and an in-memory database is
        // discarded when its last connection closes. Nothing from one validation carries over into
        // the next.
        await using var expected = new SqliteConnection(
            "Data Source=:memory:;Pooling=False");
        await expected.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using (var command = expected.CreateCommand())
        {
            command.CommandText = ExpectedJournalV2StubSql;
            await command.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        await using (var command = expected.CreateCommand())
        {
            // Its transition trigger allows: prepared to send_started, abandoned, ack_uncertain or
            // terminal; send_started to response_verified, ack_uncertain or terminal;
            // response_verified only to terminal; ack_uncertain back to prepared or to terminal.
            // Abandoned and terminal allow no other state. The partial unique index lets only one
            // row per operation be prepared, send_started or response_verified at a time, so
            // moving ack_uncertain back to prepared fails while another attempt of that operation
            // is active.
            command.CommandText = CreateSql;
            await command.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);

            if (hasAckUncertainAbandonUpgrade)
            {
                // Replaces only the transition trigger, adding ack_uncertain to abandoned.
                // Dropping and recreating it leaves every other object exactly as CreateSql made
                // it, so only this trigger's expected text differs.
                command.CommandText =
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
                    """;
                await command.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        // transaction: null because this private connection has no transaction open.
        return await ReadSchemaObjectsAsync(
                expected,
                transaction: null,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the two dispatch tables and each index and trigger attached to them, keyed by name
    /// with ordinal comparison. Dictionary.Add throws if the query ever returns a name twice.
    /// </summary>
    private static async Task<Dictionary<string, SchemaObject>>
        ReadSchemaObjectsAsync(
            SqliteConnection connection,
            SqliteTransaction? transaction,
            CancellationToken cancellationToken)
    {
        var objects = new Dictionary<string, SchemaObject>(
            StringComparer.Ordinal);

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // sql IS NOT NULL leaves out the automatic indexes SQLite creates for PRIMARY KEY and
        // UNIQUE constraints, which have generated names and no CREATE text. Indexes and triggers
        // are selected by tbl_name, so one whose name lacks the dispatch prefix is still counted
        // and can fail the count check.
        command.CommandText =
            """
            SELECT type, name, sql
            FROM sqlite_master
            WHERE (
                    type = 'table' AND
                    name IN (
                        'hybrid_edge_command_v2_dispatch_attempts',
                        'hybrid_edge_command_v2_dispatch_claims')
                  )
               OR (
                    type IN ('index', 'trigger') AND
                    tbl_name IN (
                        'hybrid_edge_command_v2_dispatch_attempts',
                        'hybrid_edge_command_v2_dispatch_claims') AND
                    sql IS NOT NULL
                  )
            ORDER BY type, name;
            """;

        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Columns 0, 1 and 2 are type, name and sql, as in the SELECT list; the name becomes
            // the key.
            objects.Add(
                reader.GetString(1),
                new SchemaObject(
                    Type: reader.GetString(0),
                    Sql: reader.GetString(2)));
        }

        return objects;
    }

    /// <summary>
    /// Reports whether sqlite_master holds any object whose name matches a dispatch prefix.
    /// ApplyAsync calls it only when no marker exists, and it runs outside any transaction.
    /// </summary>
    private static async Task<bool> HasAnySchemaArtifactAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // LIKE is case-insensitive for ASCII and treats _ as a single-character wildcard. These
        // patterns therefore match somewhat more than the literal prefixes, erring toward
        // reporting an artifact.
        command.CommandText =
            """
            SELECT EXISTS (
                SELECT 1
                FROM sqlite_master
                WHERE name LIKE 'hybrid_edge_command_v2_dispatch_%'
                   OR name LIKE
                        'ix_hybrid_edge_command_v2_dispatch_%'
                   OR name LIKE
                        'ux_hybrid_edge_command_v2_dispatch_%'
                   OR name LIKE
                        'trg_hybrid_edge_command_v2_dispatch_%'
            );
            """;

        var value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);

        // EXISTS yields integer 1 or 0, which Convert.ToInt64 turns into a long for the
        // comparison.
        return Convert.ToInt64(value) == 1L;
    }

    /// <summary>
    /// Counts marker rows for MigrationId. When a transaction is given, the count sees rows
    /// inserted but not yet committed in it.
    /// </summary>
    private static async Task<long> ReadMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT COUNT(*)
            FROM schema_migrations
            WHERE id = $migrationId;
            """;
        command.Parameters.AddWithValue("$migrationId", MigrationId);

        var value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);

        // COUNT(*) always returns a number, so the conversion has a value even when no rows match.
        return Convert.ToInt64(value);
    }

    private static async Task EnsureNoForeignKeyViolationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string tableName,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT * FROM pragma_foreign_key_check($tableName);";
        command.Parameters.AddWithValue("$tableName", tableName);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);

        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException(
                "The hybrid edge V2 command dispatch schema has a foreign-key violation.");
        }
    }

    /// <summary>
    /// Removes every whitespace character, including inside quoted literals. Example: CHECK (x &gt;
    /// 0) and CHECK(x&gt;0) both become CHECK(x&gt;0) and compare equal.
    /// </summary>
    private static string NormalizeSchemaSql(string sql) =>
        new(sql.Where(character => !char.IsWhiteSpace(character)).ToArray());

    /// <summary>
    /// Rolls back without letting a second exception replace the one already in flight in the
    /// caller's catch.
    /// </summary>
    private static async Task RollbackBestEffortAsync(
        SqliteTransaction transaction)
    {
        try
        {
            // CancellationToken.None keeps an already-cancelled token from skipping the rollback.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch
        {
            // Preserve the original migration failure.
        }
    }

    /// <summary>
    /// Type and CREATE text of one sqlite_master row; the object's name is the dictionary key that
    /// holds it.
    /// </summary>
    private sealed record SchemaObject(string Type, string Sql);
}
