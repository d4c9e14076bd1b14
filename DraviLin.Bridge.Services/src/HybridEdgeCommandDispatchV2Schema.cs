/*
 * Defines the SQLite schema that records each dispatch attempt of a version-2 edge command and the
 * short-lived claim a dispatcher holds on it, plus name lists that describe that schema. An
 * attempt row is accepted only while its journal row is pending and carries the same command,
 * kernel, result, lease and fencing values. A claim row is accepted only while its attempt is
 * prepared and the journal row is dispatching. Request evidence is frozen at insert, response
 * evidence is frozen once a disposition is written, and an attempt may become terminal only when
 * the journal shows a matching outcome.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Every member is a constant or a static readonly array, so the class holds no mutable state.
/// CreateSql reads operation_id, local_sequence, transport_state, the hash, lease and fencing
/// columns, cloud_receipt_id, server_watermark, last_error_code and next_attempt_at_utc from
/// hybrid_edge_command_v2_journal, so that table must exist with those columns before attempts or
/// claims are written, or the inserts fail. Each violation is raised with RAISE(ROLLBACK, ...),
/// which in SQLite ends the whole enclosing transaction, not just the failing statement, so callers
/// lose every earlier write in that transaction.
/// </summary>
internal static class HybridEdgeCommandDispatchV2Schema
{
    /// <summary>
    /// The state_transition trigger fixes the moves for attempt_state. prepared may go to
    /// send_started, abandoned, ack_uncertain or terminal. send_started may go to
    /// response_verified, ack_uncertain or terminal. response_verified may go only to terminal, and
    /// ack_uncertain may go back to prepared or on to terminal. abandoned and terminal accept
    /// nothing else. The partial unique index allows at most one row per operation in prepared,
    /// send_started or response_verified. So a new attempt for an operation can be inserted only
    /// after the previous one leaves those states, and an ack_uncertain row cannot return to
    /// prepared while another attempt for the same operation is active.
    /// </summary>
    internal const string AttemptsTableName =
        "hybrid_edge_command_v2_dispatch_attempts";

    /// <summary>
    /// Claims are keyed by operation_id and attempt_id is unique, so an operation holds at most one
    /// claim at a time. The span check turns each timestamp into ten-millionths of a second:
    /// unixepoch seconds times 10,000,000, plus the seven fraction digits. For example, a claim
    /// made at 12:00:00.0000000 and expiring at 12:06:00.0000000 on the same day gives 360 ×
    /// 10,000,000 = 3,600,000,000, which is the largest span allowed. A claim therefore lasts from
    /// one such unit up to 360 seconds. It cannot be updated, and it cannot be deleted while its
    /// attempt is prepared, send_started or response_verified.
    /// </summary>
    internal const string ClaimsTableName =
        "hybrid_edge_command_v2_dispatch_claims";

    /// <summary>
    /// Every timestamp must be exactly 28 characters: yyyy-MM-ddTHH:mm:ss, a dot, seven fraction
    /// digits and Z. The strftime round trip rejects values SQLite would otherwise roll over, such
    /// as February 30, because the normalized text then no longer equals the first 19 characters.
    /// The fixed width lets plain text comparison order these values, which the ordering CHECKs and
    /// the updated_monotonic trigger depend on. Hashes must be 64 lowercase hex characters, and
    /// identifiers must be 36-character lowercase hex with hyphens at positions 9, 14, 19 and 24.
    /// Free-text fields must be trimmed and contain no NUL, tab, line feed or carriage return.
    /// </summary>
    internal const string CreateSql = """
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
    /// Names each of the two tables, three indexes and nine triggers that CreateSql creates,
    /// fourteen in all. Adding, dropping or renaming an object in the SQL needs the matching change
    /// here.
    /// </summary>
    internal static readonly string[] RequiredSchemaObjects =
    [
        AttemptsTableName,
        ClaimsTableName,
        "ix_hybrid_edge_command_v2_dispatch_attempts_operation",
        "ux_hybrid_edge_command_v2_dispatch_attempts_active",
        "ix_hybrid_edge_command_v2_dispatch_claims_expiry",
        "trg_hybrid_edge_command_v2_dispatch_attempts_request_immutable",
        "trg_hybrid_edge_command_v2_dispatch_attempts_response_write_once",
        "trg_hybrid_edge_command_v2_dispatch_attempts_state_transition",
        "trg_hybrid_edge_command_v2_dispatch_attempts_terminal_evidence",
        "trg_hybrid_edge_command_v2_dispatch_attempts_updated_monotonic",
        "trg_hybrid_edge_command_v2_dispatch_attempts_validate_insert",
        "trg_hybrid_edge_command_v2_dispatch_claims_immutable",
        "trg_hybrid_edge_command_v2_dispatch_claims_delete_guard",
        "trg_hybrid_edge_command_v2_dispatch_claims_validate_insert"
    ];

    /// <summary>
    /// Lists the 35 attempt columns in the order CreateSql declares them. Which response columns
    /// may be filled depends on response_disposition. With no disposition, every response field and
    /// response_verified_at_utc must be null. acked requires cloud_receipt_id and server_watermark.
    /// rejected and conflict require rejection_code. deferred requires retry_after_utc. Each
    /// non-null disposition also needs the full hash, key, signature and protected-response set.
    /// </summary>
    internal static readonly string[] AttemptColumns =
    [
        "attempt_id",
        "operation_id",
        "local_sequence",
        "attempt_number",
        "request_contract_version",
        "attempt_nonce_sha256",
        "command_sha256",
        "command_payload_sha256",
        "kernel_canonical_input_hash",
        "deterministic_result_hash",
        "permission_lease_id",
        "fencing_epoch",
        "request_sha256",
        "request_length",
        "request_protection_key_id",
        "protected_request_sha256",
        "protected_request_blob",
        "attempt_state",
        "last_transport_code",
        "response_disposition",
        "response_sha256",
        "response_signing_key_id",
        "response_signature",
        "response_protection_key_id",
        "protected_response_sha256",
        "protected_response_blob",
        "cloud_receipt_id",
        "server_watermark",
        "rejection_code",
        "retry_after_utc",
        "created_at_utc",
        "send_started_at_utc",
        "response_verified_at_utc",
        "terminalized_at_utc",
        "updated_at_utc"
    ];

    /// <summary>
    /// Lists the six claim columns in the order CreateSql declares them. Because claim rows are
    /// never updated, every value here stays fixed from insert until the row is deleted.
    /// </summary>
    internal static readonly string[] ClaimColumns =
    [
        "operation_id",
        "attempt_id",
        "dispatcher_id",
        "claim_token_sha256",
        "claimed_at_utc",
        "expires_at_utc"
    ];
}
