/*
 * Defines the SQLite schema for a local command journal as SQL text: the journal table, three
 * satellite tables for bundle pins, dependencies and per-aggregate fences, plus their indexes and
 * triggers. The rules live in CHECK constraints and triggers, so any writer gets them, and every
 * trigger failure uses RAISE(ROLLBACK), which undoes the caller's whole transaction. Commands on
 * one aggregate form a chain. A new row must name the current live head as predecessor at version
 * plus one, and that head must match the fence row. The aggregate_fifo dependency must exist
 * before the fence moves, and the next insert fails until the fence points at the new head.
 * RequiredSchemaObjects pairs each object name with its DDL, and CurrentJournalTableSql is derived
 * from JournalTableSql when the type initializes.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Defines the standalone SQLite journal for Hybrid Edge Command V2.
/// </summary>
internal static class HybridEdgeCommandJournalV2Schema
{
    /// <summary>
    /// Must match the journal table's predecessor foreign-key line character for character,
    /// including its four leading spaces, and must occur only once in that SQL.
    /// AddCurrentAdmissionColumn relies on both.
    /// </summary>
    private const string JournalForeignKeyAnchor =
        "    FOREIGN KEY (predecessor_operation_id)";

    /// <summary>
    /// Table-name constants are plain literals, and neither the DDL, the trigger bodies nor
    /// RequiredSchemaObjects reads them, so renaming a table means editing every one of those texts
    /// by hand. The journal's local_sequence is INTEGER PRIMARY KEY AUTOINCREMENT, so SQLite never
    /// hands out a value lower than one already used. The triggers depend on that when they treat a
    /// higher local_sequence as a later command, for example in the MAX(local_sequence) head lookup
    /// and the backward-only dependency rule.
    /// </summary>
    internal const string JournalTableName =
        "hybrid_edge_command_v2_journal";

    /// <summary>
    /// Pin rows are keyed by (operation_id, bundle_type) and are also unique on (operation_id,
    /// pin_ordinal), so a second pin of the same bundle type or ordinal for one command fails. Each
    /// pin carries a copy of its command's scope columns. The pins validate trigger compares those
    /// to the journal row and, by the same columns plus generation, snapshot and payload hash, to a
    /// verified row in edge_cache_manifests.
    /// </summary>
    internal const string PinsTableName =
        "hybrid_edge_command_v2_bundle_pins";

    /// <summary>
    /// Dependency rows are keyed by (operation_id, prerequisite_operation_id), so each pair of
    /// commands has at most one edge and one kind. The fence triggers look up aggregate_fifo edges
    /// as proof of a chain step. For example, a command at version 1 whose predecessor is the
    /// version 0 head needs an edge (new op, head op, 'aggregate_fifo') before the fence can be
    /// inserted or moved onto it.
    /// </summary>
    internal const string DependenciesTableName =
        "hybrid_edge_command_v2_dependencies";

    /// <summary>
    /// Worked example: an order.created row at version 0 gets local_sequence 5, and its fence is
    /// inserted as (op A, 5, 0). A later row B at version 1 names A as predecessor and gets
    /// sequence 9. After its aggregate_fifo edge to A is inserted, the fence updates to (B, 9, 1),
    /// since 9 &gt; 5 and 1 = 0 + 1. If B is later rejected, the fence may move back to (A, 5, 0),
    /// and version 1 can be reserved again by a new row naming A.
    /// </summary>
    internal const string AggregateFencesTableName =
        "hybrid_edge_command_v2_aggregate_fences";

    /// <summary>
    /// Each row is one journaled command. Its identity and evidence columns are frozen by the
    /// immutable trigger, and only the transport and ack columns change after insert.
    /// </summary>
    internal const string JournalTableSql =
        """
CREATE TABLE hybrid_edge_command_v2_journal (
    local_sequence INTEGER PRIMARY KEY AUTOINCREMENT,
    receipt_id TEXT NOT NULL UNIQUE
        CHECK (length(receipt_id) BETWEEN 1 AND 128),
    operation_id TEXT NOT NULL UNIQUE
        CHECK (
            length(operation_id) = 36 AND
            operation_id = lower(operation_id) AND
            substr(operation_id, 9, 1) = '-' AND
            substr(operation_id, 14, 1) = '-' AND
            substr(operation_id, 19, 1) = '-' AND
            substr(operation_id, 24, 1) = '-' AND
            length(replace(operation_id, '-', '')) = 32 AND
            replace(operation_id, '-', '')
                NOT GLOB '*[^0-9a-f]*' AND
            operation_id <>
                '00000000-0000-0000-0000-000000000000'),
    idempotency_key TEXT NOT NULL UNIQUE
        CHECK (length(idempotency_key) BETWEEN 1 AND 256),
    command_type TEXT NOT NULL
        CHECK (
            length(command_type) BETWEEN 1 AND 128 AND
            command_type = lower(command_type) AND
            command_type NOT GLOB '*[^a-z0-9._-]*'),
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    branch_id INTEGER NULL CHECK (branch_id IS NULL),
    node_id TEXT NOT NULL
        CHECK (length(node_id) BETWEEN 1 AND 128),
    device_id TEXT NOT NULL
        CHECK (
            length(device_id) BETWEEN 1 AND 128 AND
            device_id NOT GLOB '*[^-A-Za-z0-9_.~]*'),
    user_id TEXT NOT NULL
        CHECK (
            length(user_id) = 36 AND
            user_id = lower(user_id) AND
            substr(user_id, 9, 1) = '-' AND
            substr(user_id, 14, 1) = '-' AND
            substr(user_id, 19, 1) = '-' AND
            substr(user_id, 24, 1) = '-' AND
            length(replace(user_id, '-', '')) = 32 AND
            replace(user_id, '-', '')
                NOT GLOB '*[^0-9a-f]*' AND
            user_id <>
                '00000000-0000-0000-0000-000000000000'),
    user_scope_sha256 TEXT NOT NULL
        CHECK (
            length(user_scope_sha256) = 64 AND
            user_scope_sha256 = lower(user_scope_sha256) AND
            user_scope_sha256 NOT GLOB '*[^0-9a-f]*'),
    role_version INTEGER NOT NULL CHECK (role_version > 0),
    command_contract_version INTEGER NOT NULL
        CHECK (command_contract_version > 0),
    engine_version TEXT NOT NULL
        CHECK (length(engine_version) BETWEEN 1 AND 128),
    aggregate_type TEXT NOT NULL
        CHECK (
            length(aggregate_type) BETWEEN 1 AND 64 AND
            aggregate_type = lower(aggregate_type) AND
            aggregate_type NOT GLOB '*[^a-z0-9._-]*'),
    aggregate_id TEXT NOT NULL
        CHECK (
            length(aggregate_id) = 36 AND
            aggregate_id = lower(aggregate_id) AND
            substr(aggregate_id, 9, 1) = '-' AND
            substr(aggregate_id, 14, 1) = '-' AND
            substr(aggregate_id, 19, 1) = '-' AND
            substr(aggregate_id, 24, 1) = '-' AND
            length(replace(aggregate_id, '-', '')) = 32 AND
            replace(aggregate_id, '-', '')
                NOT GLOB '*[^0-9a-f]*' AND
            aggregate_id <>
                '00000000-0000-0000-0000-000000000000'),
    expected_aggregate_version INTEGER NOT NULL
        CHECK (
            (command_type IN (
                 'order.created',
                 'customer.created',
                 'low-stock.acknowledgement') AND
             expected_aggregate_version = 0) OR
            (command_type IN (
                 'cash-shift.lifecycle',
                 'purchase-order.lifecycle') AND
             expected_aggregate_version >= 0 AND
             expected_aggregate_version < 9223372036854775807) OR
            (command_type NOT IN (
                 'order.created',
                 'customer.created',
                 'low-stock.acknowledgement',
                 'cash-shift.lifecycle',
                 'purchase-order.lifecycle') AND
             expected_aggregate_version > 0)),
    predecessor_operation_id TEXT NULL
        CHECK (
            predecessor_operation_id IS NULL OR
            (
                length(predecessor_operation_id) = 36 AND
                predecessor_operation_id =
                    lower(predecessor_operation_id) AND
                substr(predecessor_operation_id, 9, 1) = '-' AND
                substr(predecessor_operation_id, 14, 1) = '-' AND
                substr(predecessor_operation_id, 19, 1) = '-' AND
                substr(predecessor_operation_id, 24, 1) = '-' AND
                length(replace(
                    predecessor_operation_id,
                    '-',
                    '')) = 32 AND
                replace(predecessor_operation_id, '-', '')
                    NOT GLOB '*[^0-9a-f]*' AND
                predecessor_operation_id <>
                    '00000000-0000-0000-0000-000000000000' AND
                predecessor_operation_id <> operation_id
            )),
    created_at_utc TEXT NOT NULL
        CHECK (
            length(created_at_utc) = 28 AND
            created_at_utc GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
            datetime(substr(created_at_utc, 1, 19) || 'Z')
                IS NOT NULL),
    permission_lease_id TEXT NOT NULL
        CHECK (
            length(permission_lease_id) = 36 AND
            permission_lease_id = lower(permission_lease_id) AND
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
    capability_token_sha256 TEXT NOT NULL
        CHECK (
            length(capability_token_sha256) = 64 AND
            capability_token_sha256 =
                lower(capability_token_sha256) AND
            capability_token_sha256
                NOT GLOB '*[^0-9a-f]*'),
    cloud_bridge_device_id TEXT NOT NULL
        CHECK (
            length(cloud_bridge_device_id) = 36 AND
            cloud_bridge_device_id =
                lower(cloud_bridge_device_id) AND
            substr(cloud_bridge_device_id, 9, 1) = '-' AND
            substr(cloud_bridge_device_id, 14, 1) = '-' AND
            substr(cloud_bridge_device_id, 19, 1) = '-' AND
            substr(cloud_bridge_device_id, 24, 1) = '-' AND
            length(replace(cloud_bridge_device_id, '-', '')) = 32 AND
            replace(cloud_bridge_device_id, '-', '')
                NOT GLOB '*[^0-9a-f]*' AND
            cloud_bridge_device_id <>
                '00000000-0000-0000-0000-000000000000'),
    bridge_token_id TEXT NOT NULL
        CHECK (
            length(bridge_token_id) = 36 AND
            bridge_token_id = lower(bridge_token_id) AND
            substr(bridge_token_id, 9, 1) = '-' AND
            substr(bridge_token_id, 14, 1) = '-' AND
            substr(bridge_token_id, 19, 1) = '-' AND
            substr(bridge_token_id, 24, 1) = '-' AND
            length(replace(bridge_token_id, '-', '')) = 32 AND
            replace(bridge_token_id, '-', '')
                NOT GLOB '*[^0-9a-f]*' AND
            bridge_token_id <>
                '00000000-0000-0000-0000-000000000000'),
    parent_principal_lease_id TEXT NOT NULL
        CHECK (
            length(parent_principal_lease_id) = 36 AND
            parent_principal_lease_id =
                lower(parent_principal_lease_id) AND
            substr(parent_principal_lease_id, 9, 1) = '-' AND
            substr(parent_principal_lease_id, 14, 1) = '-' AND
            substr(parent_principal_lease_id, 19, 1) = '-' AND
            substr(parent_principal_lease_id, 24, 1) = '-' AND
            length(replace(
                parent_principal_lease_id,
                '-',
                '')) = 32 AND
            replace(parent_principal_lease_id, '-', '')
                NOT GLOB '*[^0-9a-f]*' AND
            parent_principal_lease_id <>
                '00000000-0000-0000-0000-000000000000'),
    request_fingerprint_sha256 TEXT NOT NULL
        CHECK (
            length(request_fingerprint_sha256) = 64 AND
            request_fingerprint_sha256 =
                lower(request_fingerprint_sha256) AND
            request_fingerprint_sha256
                NOT GLOB '*[^0-9a-f]*'),
    command_protection_key_id TEXT NOT NULL
        CHECK (
            length(command_protection_key_id)
                BETWEEN 1 AND 128),
    protected_command_sha256 TEXT NOT NULL
        CHECK (
            length(protected_command_sha256) = 64 AND
            protected_command_sha256 =
                lower(protected_command_sha256) AND
            protected_command_sha256
                NOT GLOB '*[^0-9a-f]*'),
    protected_command_blob BLOB NOT NULL
        CHECK (
            length(protected_command_blob)
                BETWEEN 1 AND 1052672),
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
            command_payload_sha256
                NOT GLOB '*[^0-9a-f]*'),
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
    transport_state TEXT NOT NULL DEFAULT 'pending'
        CHECK (transport_state IN (
            'pending',
            'dispatching',
            'ack_uncertain',
            'acked',
            'rejected',
            'dependency_rejected',
            'quarantined')),
    retry_count INTEGER NOT NULL DEFAULT 0
        CHECK (retry_count >= 0),
    next_attempt_at_utc TEXT NULL
        CHECK (
            next_attempt_at_utc IS NULL OR
            (
                length(next_attempt_at_utc) = 28 AND
                next_attempt_at_utc GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                datetime(
                    substr(next_attempt_at_utc, 1, 19) || 'Z')
                    IS NOT NULL)),
    last_error_code TEXT NULL
        CHECK (
            last_error_code IS NULL OR
            length(last_error_code) BETWEEN 1 AND 128),
    response_sha256 TEXT NULL
        CHECK (
            response_sha256 IS NULL OR
            (
                length(response_sha256) = 64 AND
                response_sha256 = lower(response_sha256) AND
                response_sha256 NOT GLOB '*[^0-9a-f]*')),
    response_signing_key_id TEXT NULL
        CHECK (
            response_signing_key_id IS NULL OR
            length(response_signing_key_id) BETWEEN 1 AND 256),
    response_signature TEXT NULL
        CHECK (
            response_signature IS NULL OR
            length(response_signature) BETWEEN 1 AND 4096),
    canonical_response_body BLOB NULL
        CHECK (canonical_response_body IS NULL),
    cloud_receipt_id TEXT NULL
        CHECK (
            cloud_receipt_id IS NULL OR
            length(cloud_receipt_id) BETWEEN 1 AND 256),
    server_watermark TEXT NULL
        CHECK (
            server_watermark IS NULL OR
            length(server_watermark) BETWEEN 1 AND 4096),
    acked_at_utc TEXT NULL
        CHECK (
            acked_at_utc IS NULL OR
            (
                length(acked_at_utc) = 28 AND
                acked_at_utc GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                datetime(substr(acked_at_utc, 1, 19) || 'Z')
                    IS NOT NULL)),
    updated_at_utc TEXT NOT NULL
        CHECK (
            length(updated_at_utc) = 28 AND
            updated_at_utc GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
            datetime(substr(updated_at_utc, 1, 19) || 'Z')
                IS NOT NULL),
    FOREIGN KEY (predecessor_operation_id)
        REFERENCES hybrid_edge_command_v2_journal (operation_id)
        ON DELETE RESTRICT
        DEFERRABLE INITIALLY DEFERRED,
    CHECK (
        (transport_state = 'acked' AND
            response_sha256 IS NOT NULL AND
            response_signing_key_id IS NOT NULL AND
            response_signature IS NOT NULL AND
            canonical_response_body IS NULL AND
            cloud_receipt_id IS NOT NULL AND
            server_watermark IS NOT NULL AND
            acked_at_utc IS NOT NULL
        ) OR
        (transport_state <> 'acked' AND
            response_sha256 IS NULL AND
            response_signing_key_id IS NULL AND
            response_signature IS NULL AND
            canonical_response_body IS NULL AND
            cloud_receipt_id IS NULL AND
            server_watermark IS NULL AND
            acked_at_utc IS NULL))
);
""";

    /// <summary>
    /// Up to 16 pins per command, ordinals 0 to 15, with one pin per bundle type. cache_branch_id
    /// is fixed at 0 to line up with the manifest key, while the journal's branch_id must be null.
    /// </summary>
    private const string PinsTableSql =
        """
CREATE TABLE hybrid_edge_command_v2_bundle_pins (
    operation_id TEXT NOT NULL,
    pin_ordinal INTEGER NOT NULL
        CHECK (pin_ordinal BETWEEN 0 AND 15),
    bundle_type TEXT NOT NULL
        CHECK (
            length(bundle_type) BETWEEN 1 AND 128 AND
            bundle_type = lower(bundle_type) AND
            bundle_type NOT GLOB '*[^a-z0-9._-]*'),
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    cache_branch_id INTEGER NOT NULL
        CHECK (cache_branch_id = 0),
    user_scope_sha256 TEXT NOT NULL
        CHECK (
            length(user_scope_sha256) = 64 AND
            user_scope_sha256 = lower(user_scope_sha256) AND
            user_scope_sha256 NOT GLOB '*[^0-9a-f]*'),
    role_version INTEGER NOT NULL CHECK (role_version > 0),
    node_id TEXT NOT NULL
        CHECK (length(node_id) BETWEEN 1 AND 128),
    device_id TEXT NOT NULL
        CHECK (length(device_id) BETWEEN 1 AND 128),
    generation_id TEXT NOT NULL
        CHECK (
            length(generation_id) = 64 AND
            generation_id = lower(generation_id) AND
            generation_id NOT GLOB '*[^0-9a-f]*'),
    snapshot_version TEXT NOT NULL
        CHECK (length(snapshot_version) BETWEEN 1 AND 128),
    payload_sha256 TEXT NOT NULL
        CHECK (
            length(payload_sha256) = 64 AND
            payload_sha256 = lower(payload_sha256) AND
            payload_sha256 NOT GLOB '*[^0-9a-f]*'),
    pinned_at_utc TEXT NOT NULL
        CHECK (
            length(pinned_at_utc) = 28 AND
            pinned_at_utc GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
            datetime(substr(pinned_at_utc, 1, 19) || 'Z')
                IS NOT NULL),
    PRIMARY KEY (operation_id, bundle_type),
    UNIQUE (operation_id, pin_ordinal),
    FOREIGN KEY (operation_id)
        REFERENCES hybrid_edge_command_v2_journal (operation_id)
        ON DELETE CASCADE,
    FOREIGN KEY (
        bundle_type,
        business_id,
        cache_branch_id,
        user_scope_sha256,
        role_version,
        node_id,
        device_id,
        generation_id)
        REFERENCES edge_cache_manifests (
            bundle_type,
            business_id,
            branch_id,
            user_scope_sha256,
            role_version,
            node_id,
            device_id,
            generation_id)
        ON DELETE RESTRICT
        DEFERRABLE INITIALLY DEFERRED
);
""";

    /// <summary>
    /// The self-loop CHECK and the RESTRICT on prerequisites keep a command from depending on
    /// itself or losing a prerequisite row.
    /// </summary>
    private const string DependenciesTableSql =
        """
CREATE TABLE hybrid_edge_command_v2_dependencies (
    operation_id TEXT NOT NULL,
    prerequisite_operation_id TEXT NOT NULL,
    dependency_kind TEXT NOT NULL
        CHECK (dependency_kind IN ('aggregate_fifo', 'causal')),
    created_at_utc TEXT NOT NULL
        CHECK (
            length(created_at_utc) = 28 AND
            created_at_utc GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
            datetime(substr(created_at_utc, 1, 19) || 'Z')
                IS NOT NULL),
    PRIMARY KEY (operation_id, prerequisite_operation_id),
    CHECK (operation_id <> prerequisite_operation_id),
    FOREIGN KEY (operation_id)
        REFERENCES hybrid_edge_command_v2_journal (operation_id)
        ON DELETE CASCADE,
    FOREIGN KEY (prerequisite_operation_id)
        REFERENCES hybrid_edge_command_v2_journal (operation_id)
        ON DELETE RESTRICT
);
""";

    /// <summary>
    /// Holds one row per aggregate that records the current live head. The insert trigger compares
    /// against it, so the fence must move in the same transaction as each new journal row.
    /// </summary>
    private const string AggregateFencesTableSql =
        """
CREATE TABLE hybrid_edge_command_v2_aggregate_fences (
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    aggregate_type TEXT NOT NULL,
    aggregate_id TEXT NOT NULL,
    latest_operation_id TEXT NOT NULL UNIQUE,
    latest_local_sequence INTEGER NOT NULL
        CHECK (latest_local_sequence > 0),
    latest_expected_aggregate_version INTEGER NOT NULL
        CHECK (latest_expected_aggregate_version >= 0),
    updated_at_utc TEXT NOT NULL
        CHECK (
            length(updated_at_utc) = 28 AND
            updated_at_utc GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
            datetime(substr(updated_at_utc, 1, 19) || 'Z')
                IS NOT NULL),
    PRIMARY KEY (business_id, aggregate_type, aggregate_id),
    FOREIGN KEY (latest_operation_id)
        REFERENCES hybrid_edge_command_v2_journal (operation_id)
        ON DELETE RESTRICT,
    FOREIGN KEY (latest_local_sequence)
        REFERENCES hybrid_edge_command_v2_journal (local_sequence)
        ON DELETE RESTRICT
);
""";

    /// <summary>
    /// Supports scanning by state and due time, with local_sequence preserving journal order within
    /// ties.
    /// </summary>
    private const string TransportIndexSql =
        """
CREATE INDEX ix_hybrid_edge_command_v2_transport
ON hybrid_edge_command_v2_journal (
    transport_state,
    next_attempt_at_utc,
    local_sequence);
""";

    /// <summary>
    /// Its column order matches the filters the triggers use for one aggregate: business_id,
    /// aggregate_type and aggregate_id by equality, then local_sequence. That lets it serve the
    /// existence checks for live rows on an aggregate, the search for any later live row, and the
    /// MAX(local_sequence) subquery that finds the newest live row. local_sequence as the last
    /// column keeps rows of one aggregate in journal order.
    /// </summary>
    private const string AggregateIndexSql =
        """
CREATE INDEX ix_hybrid_edge_command_v2_aggregate
ON hybrid_edge_command_v2_journal (
    business_id,
    aggregate_type,
    aggregate_id,
    local_sequence);
""";

    /// <summary>
    /// Allows at most one live command per aggregate and expected version. Rejected and
    /// dependency_rejected rows drop out of the partial index, so a version they held can be
    /// reserved again. The WHERE clause must stay in step with the rejected-state lists in the
    /// triggers.
    /// </summary>
    internal const string ReservedAggregateVersionIndexSql =
        """
CREATE UNIQUE INDEX ux_hybrid_edge_command_v2_reserved_aggregate_version
ON hybrid_edge_command_v2_journal (
    business_id,
    aggregate_type,
    aggregate_id,
    expected_aggregate_version)
WHERE transport_state NOT IN (
    'rejected',
    'dependency_rejected');
""";

    /// <summary>
    /// Its eight columns match, in the same order, the pins table's foreign key to
    /// edge_cache_manifests. SQLite checks a change to a parent manifest row by searching the child
    /// table on those key columns. Without an index on them that search is a full scan of the pins
    /// table, because the primary key (operation_id, bundle_type) starts with a different column.
    /// </summary>
    private const string PinsIndexSql =
        """
CREATE INDEX ix_hybrid_edge_command_v2_pins_generation
ON hybrid_edge_command_v2_bundle_pins (
    bundle_type,
    business_id,
    cache_branch_id,
    user_scope_sha256,
    role_version,
    node_id,
    device_id,
    generation_id);
""";

    /// <summary>
    /// The dependencies primary key begins with operation_id, so it cannot serve lookups by
    /// prerequisite. This index covers the search SQLite makes on prerequisite_operation_id when
    /// enforcing the RESTRICT foreign key against a journal row. It also serves any query for the
    /// commands that depend on a given prerequisite, with operation_id as the second column.
    /// </summary>
    private const string DependenciesIndexSql =
        """
CREATE INDEX ix_hybrid_edge_command_v2_dependencies_prerequisite
ON hybrid_edge_command_v2_dependencies (
    prerequisite_operation_id,
    operation_id);
""";

    /// <summary>
    /// Returns a copy of the given DDL with operation_admission_state inserted as the last column
    /// before the predecessor foreign key. The anchor is found by ordinal comparison, so spacing
    /// and case must match exactly. The column literal's own line breaks are indented by replacing
    /// each "\n", which works whether the source file uses LF or CRLF, while the added break after
    /// the comma is Environment.NewLine. It is called from the CurrentJournalTableSql field
    /// initializer, so any exception it throws arises during type initialization.
    /// </summary>
    private static string AddCurrentAdmissionColumn(string sql)
    {
        // Finds where the extra admission column is spliced in: the text just before the journal's
        // predecessor foreign key, which is the first table-level clause after the last column
        // definition.
        var anchor = sql.IndexOf(
            JournalForeignKeyAnchor,
            StringComparison.Ordinal);

        // The anchor must occur exactly once. If it is missing, or a second copy appears after the
        // first, the insert point is ambiguous and the method throws rather than emit malformed
        // DDL.
        if (anchor < 0 ||
            sql.IndexOf(
                JournalForeignKeyAnchor,
                anchor + JournalForeignKeyAnchor.Length,
                StringComparison.Ordinal) >= 0)
        {
            // A second occurrence is searched for starting just past the end of the first match,
            // so one copy of the anchor does not count twice. Because this runs inside a static
            // field initializer, the exception reaches callers wrapped in
            // TypeInitializationException on first use of the class. After that the type stays
            // unusable for the rest of the process, and every member access throws again.
            throw new InvalidOperationException(
                "The current journal admission-column anchor is invalid.");
        }

        // A NULL admission state is allowed, so rows written before this column existed still
        // satisfy the CHECK. Any non-null value must be one of the two listed states.
        const string column = """
operation_admission_state TEXT NULL
    CHECK (operation_admission_state IS NULL OR
           operation_admission_state IN (
               'legacy_no_proof_quarantined',
               'admitted_v3'))
""";

        // Inserts the column before the anchor with four-space indentation on every line and a
        // trailing comma. This yields "    operation_admission_state TEXT NULL ...," followed by
        // the unchanged FOREIGN KEY clause. The comma keeps the column list valid because the
        // foreign key always follows it.
        return sql.Insert(
            anchor,
            "    "
                + column.Replace("\n", "\n    ", StringComparison.Ordinal)
                + ","
                + Environment.NewLine);
    }

    /// <summary>
    /// Exposes the pins validation trigger text under a historical name. The same constant is also
    /// listed in RequiredSchemaObjects.
    /// </summary>
    internal static string HistoricalPinsValidateTriggerSql
    {
        // Returns the private PinsValidateTriggerSql constant, so internal callers see exactly the
        // text that RequiredSchemaObjects pairs with trg_hybrid_edge_command_v2_pins_validate.
        // Editing that trigger changes both at once, and they cannot drift apart.
        get { return PinsValidateTriggerSql; }
    }

    /// <summary>
    /// Column names in table declaration order, without operation_admission_state. Keep this list
    /// in sync with JournalTableSql when columns are added or reordered.
    /// </summary>
    internal static readonly string[] JournalColumns =
    {
        "local_sequence",
        "receipt_id",
        "operation_id",
        "idempotency_key",
        "command_type",
        "business_id",
        "branch_id",
        "node_id",
        "device_id",
        "user_id",
        "user_scope_sha256",
        "role_version",
        "command_contract_version",
        "engine_version",
        "aggregate_type",
        "aggregate_id",
        "expected_aggregate_version",
        "predecessor_operation_id",
        "created_at_utc",
        "permission_lease_id",
        "fencing_epoch",
        "capability_token_sha256",
        "cloud_bridge_device_id",
        "bridge_token_id",
        "parent_principal_lease_id",
        "request_fingerprint_sha256",
        "command_protection_key_id",
        "protected_command_sha256",
        "protected_command_blob",
        "command_sha256",
        "command_payload_sha256",
        "kernel_canonical_input_hash",
        "deterministic_result_hash",
        "transport_state",
        "retry_count",
        "next_attempt_at_utc",
        "last_error_code",
        "response_sha256",
        "response_signing_key_id",
        "response_signature",
        "canonical_response_body",
        "cloud_receipt_id",
        "server_watermark",
        "acked_at_utc",
        "updated_at_utc",
    };

    /// <summary>
    /// Holds the thirteen pins table columns in the order PinsTableSql declares them, from
    /// operation_id through pinned_at_utc. The list must be edited together with that DDL whenever
    /// a pin column is added, renamed or moved, because nothing here checks the two against each
    /// other.
    /// </summary>
    internal static readonly string[] PinColumns =
    {
        "operation_id",
        "pin_ordinal",
        "bundle_type",
        "business_id",
        "cache_branch_id",
        "user_scope_sha256",
        "role_version",
        "node_id",
        "device_id",
        "generation_id",
        "snapshot_version",
        "payload_sha256",
        "pinned_at_utc",
    };

    /// <summary>
    /// Holds the four dependency columns in declaration order. Nothing checks this list against
    /// DependenciesTableSql, so the two must be changed together.
    /// </summary>
    internal static readonly string[] DependencyColumns =
    {
        "operation_id",
        "prerequisite_operation_id",
        "dependency_kind",
        "created_at_utc",
    };

    /// <summary>
    /// Holds the seven fence columns in the order AggregateFencesTableSql declares them. The first
    /// three form the primary key, and the three latest_ columns are the head values that the
    /// journal insert trigger and the fence triggers compare against journal rows. Nothing checks
    /// this list against the DDL, so a column change means editing both.
    /// </summary>
    internal static readonly string[] AggregateFenceColumns =
    {
        "business_id",
        "aggregate_type",
        "aggregate_id",
        "latest_operation_id",
        "latest_local_sequence",
        "latest_expected_aggregate_version",
        "updated_at_utc",
    };

    /// <summary>
    /// Pairs each schema object name with the exact SQL that creates it. The list holds the journal
    /// table without the admission column, and it omits edge_cache_manifests, which the pins table
    /// and pins trigger reference.
    /// </summary>
    internal static readonly (string Name, string Sql)[] RequiredSchemaObjects =
    {
        ("hybrid_edge_command_v2_journal", JournalTableSql),
        ("hybrid_edge_command_v2_bundle_pins", PinsTableSql),
        (
            "hybrid_edge_command_v2_dependencies",
            DependenciesTableSql),
        (
            "hybrid_edge_command_v2_aggregate_fences",
            AggregateFencesTableSql),
        ("ix_hybrid_edge_command_v2_transport", TransportIndexSql),
        ("ix_hybrid_edge_command_v2_aggregate", AggregateIndexSql),
        (
            "ux_hybrid_edge_command_v2_reserved_aggregate_version",
            ReservedAggregateVersionIndexSql),
        (
            "ix_hybrid_edge_command_v2_pins_generation",
            PinsIndexSql),
        (
            "ix_hybrid_edge_command_v2_dependencies_prerequisite",
            DependenciesIndexSql),
        (
            "trg_hybrid_edge_command_v2_journal_validate_insert",
            JournalValidateInsertTriggerSql),
        (
            "trg_hybrid_edge_command_v2_journal_immutable",
            JournalImmutableTriggerSql),
        (
            "trg_hybrid_edge_command_v2_transport_transition",
            TransportTransitionTriggerSql),
        (
            "trg_hybrid_edge_command_v2_journal_delete_guard",
            JournalDeleteGuardTriggerSql),
        (
            "trg_hybrid_edge_command_v2_pins_immutable",
            PinsImmutableTriggerSql),
        (
            "trg_hybrid_edge_command_v2_pins_delete_guard",
            PinsDeleteGuardTriggerSql),
        (
            "trg_hybrid_edge_command_v2_pins_validate",
            PinsValidateTriggerSql),
        (
            "trg_hybrid_edge_command_v2_dependencies_immutable",
            DependenciesImmutableTriggerSql),
        (
            "trg_hybrid_edge_command_v2_dependencies_delete_guard",
            DependenciesDeleteGuardTriggerSql),
        (
            "trg_hybrid_edge_command_v2_dependencies_validate",
            DependenciesValidateTriggerSql),
        (
            "trg_hybrid_edge_command_v2_fences_validate_insert",
            AggregateFenceInsertTriggerSql),
        (
            "trg_hybrid_edge_command_v2_fences_validate_update",
            AggregateFenceUpdateTriggerSql),
        (
            "trg_hybrid_edge_command_v2_fences_delete_guard",
            AggregateFenceDeleteGuardTriggerSql),
    };

    /// <summary>
    /// This is derived from JournalTableSql at type initialization, so the two texts differ only by
    /// the admission column. Changing the anchor text or the layout of the foreign key in
    /// JournalTableSql makes this initializer throw.
    /// </summary>
    internal static readonly string CurrentJournalTableSql =
        AddCurrentAdmissionColumn(JournalTableSql);

    /// <summary>
    /// RAISE(ROLLBACK) aborts the whole enclosing transaction, not just this statement. A caller
    /// that writes the journal row, pins, dependencies and fence together loses all of them on any
    /// failure here.
    /// </summary>
    internal const string JournalValidateInsertTriggerSql =
        """
CREATE TRIGGER trg_hybrid_edge_command_v2_journal_validate_insert
BEFORE INSERT ON hybrid_edge_command_v2_journal
BEGIN
    SELECT CASE
        WHEN (NEW.command_type IN (
                  'order.created',
                  'customer.created',
                  'low-stock.acknowledgement') AND
              NEW.expected_aggregate_version <> 0) OR
             (NEW.command_type IN (
                  'cash-shift.lifecycle',
                  'purchase-order.lifecycle') AND
              (NEW.expected_aggregate_version < 0 OR
               NEW.expected_aggregate_version >=
                   9223372036854775807)) OR
             (NEW.command_type NOT IN (
                  'order.created',
                  'customer.created',
                  'low-stock.acknowledgement',
                  'cash-shift.lifecycle',
                  'purchase-order.lifecycle') AND
              NEW.expected_aggregate_version <= 0)
        THEN RAISE(
            ROLLBACK,
            'hybrid edge V2 aggregate version is invalid')
    END;
    SELECT CASE
        WHEN NEW.transport_state <> 'pending' OR
             NEW.cloud_receipt_id IS NOT NULL OR
             NEW.server_watermark IS NOT NULL OR
             NEW.acked_at_utc IS NOT NULL
        THEN RAISE(
            ROLLBACK,
            'hybrid edge V2 journal intake must start pending')
    END;
    SELECT CASE
        WHEN NEW.predecessor_operation_id IS NULL AND (
             EXISTS (
                 SELECT 1
                 FROM hybrid_edge_command_v2_journal AS existing
                 WHERE existing.business_id = NEW.business_id
                   AND existing.aggregate_type = NEW.aggregate_type
                   AND existing.aggregate_id = NEW.aggregate_id
                   AND existing.transport_state NOT IN (
                       'rejected',
                       'dependency_rejected'))
             OR EXISTS (
                 SELECT 1
                 FROM hybrid_edge_command_v2_aggregate_fences AS fence
                 WHERE fence.business_id = NEW.business_id
                   AND fence.aggregate_type = NEW.aggregate_type
                   AND fence.aggregate_id = NEW.aggregate_id))
        THEN RAISE(
            ROLLBACK,
            'hybrid edge V2 aggregate predecessor is required')
    END;
    SELECT CASE
        WHEN NEW.predecessor_operation_id IS NOT NULL AND
             NOT EXISTS (
                 SELECT 1
                 FROM hybrid_edge_command_v2_journal AS predecessor
                 WHERE predecessor.operation_id =
                           NEW.predecessor_operation_id
                   AND predecessor.business_id = NEW.business_id
                   AND predecessor.aggregate_type = NEW.aggregate_type
                   AND predecessor.aggregate_id = NEW.aggregate_id
                   AND predecessor.transport_state NOT IN (
                       'rejected',
                       'dependency_rejected')
                   AND NEW.expected_aggregate_version =
                       predecessor.expected_aggregate_version + 1
                   AND predecessor.local_sequence = (
                       SELECT MAX(latest.local_sequence)
                       FROM hybrid_edge_command_v2_journal AS latest
                       WHERE latest.business_id = NEW.business_id
                         AND latest.aggregate_type =
                             NEW.aggregate_type
                         AND latest.aggregate_id = NEW.aggregate_id
                         AND latest.transport_state NOT IN (
                             'rejected',
                             'dependency_rejected'))
                   AND EXISTS (
                       SELECT 1
                       FROM hybrid_edge_command_v2_aggregate_fences
                           AS fence
                       WHERE fence.business_id = NEW.business_id
                         AND fence.aggregate_type =
                             NEW.aggregate_type
                         AND fence.aggregate_id = NEW.aggregate_id
                         AND fence.latest_operation_id =
                             predecessor.operation_id
                         AND fence.latest_local_sequence =
                             predecessor.local_sequence
                         AND fence.latest_expected_aggregate_version =
                             predecessor.expected_aggregate_version))
        THEN RAISE(
            ROLLBACK,
            'hybrid edge V2 aggregate predecessor is invalid')
    END;
END;
""";

    /// <summary>
    /// IS NOT is used so that null-to-value and value-to-null changes count as modifications. The
    /// ack, retry and transport columns are deliberately left out so dispatch bookkeeping can still
    /// update them.
    /// </summary>
    private const string JournalImmutableTriggerSql =
        """
CREATE TRIGGER trg_hybrid_edge_command_v2_journal_immutable
BEFORE UPDATE ON hybrid_edge_command_v2_journal
WHEN NEW.receipt_id IS NOT OLD.receipt_id
  OR NEW.operation_id IS NOT OLD.operation_id
  OR NEW.idempotency_key IS NOT OLD.idempotency_key
  OR NEW.command_type IS NOT OLD.command_type
  OR NEW.business_id IS NOT OLD.business_id
  OR NEW.branch_id IS NOT OLD.branch_id
  OR NEW.node_id IS NOT OLD.node_id
  OR NEW.device_id IS NOT OLD.device_id
  OR NEW.user_id IS NOT OLD.user_id
  OR NEW.user_scope_sha256 IS NOT OLD.user_scope_sha256
  OR NEW.role_version IS NOT OLD.role_version
  OR NEW.command_contract_version
        IS NOT OLD.command_contract_version
  OR NEW.engine_version IS NOT OLD.engine_version
  OR NEW.aggregate_type IS NOT OLD.aggregate_type
  OR NEW.aggregate_id IS NOT OLD.aggregate_id
  OR NEW.expected_aggregate_version
        IS NOT OLD.expected_aggregate_version
  OR NEW.predecessor_operation_id
        IS NOT OLD.predecessor_operation_id
  OR NEW.created_at_utc IS NOT OLD.created_at_utc
  OR NEW.permission_lease_id IS NOT OLD.permission_lease_id
  OR NEW.fencing_epoch IS NOT OLD.fencing_epoch
  OR NEW.capability_token_sha256
        IS NOT OLD.capability_token_sha256
  OR NEW.cloud_bridge_device_id
        IS NOT OLD.cloud_bridge_device_id
  OR NEW.bridge_token_id IS NOT OLD.bridge_token_id
  OR NEW.parent_principal_lease_id
        IS NOT OLD.parent_principal_lease_id
  OR NEW.request_fingerprint_sha256
        IS NOT OLD.request_fingerprint_sha256
  OR NEW.command_protection_key_id
        IS NOT OLD.command_protection_key_id
  OR NEW.protected_command_sha256
        IS NOT OLD.protected_command_sha256
  OR NEW.protected_command_blob
        IS NOT OLD.protected_command_blob
  OR NEW.command_sha256 IS NOT OLD.command_sha256
  OR NEW.command_payload_sha256
        IS NOT OLD.command_payload_sha256
  OR NEW.kernel_canonical_input_hash
        IS NOT OLD.kernel_canonical_input_hash
  OR NEW.deterministic_result_hash
        IS NOT OLD.deterministic_result_hash
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 command identity and evidence are immutable');
END;
""";

    /// <summary>
    /// The WHEN clause only fires when transport_state appears in the UPDATE's SET list. Setting a
    /// state to itself is always allowed. acked, rejected and dependency_rejected have no outgoing
    /// transitions, and quarantined can only move to rejected.
    /// </summary>
    private const string TransportTransitionTriggerSql =
        """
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
     NEW.transport_state = 'rejected')
)
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'invalid hybrid edge V2 command transport transition');
END;
""";

    /// <summary>
    /// Unconditional, so deleting a journal row always fails. This also means the CASCADE from pins
    /// and dependencies never runs through a journal delete.
    /// </summary>
    private const string JournalDeleteGuardTriggerSql =
        """
CREATE TRIGGER trg_hybrid_edge_command_v2_journal_delete_guard
BEFORE DELETE ON hybrid_edge_command_v2_journal
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 command evidence requires controlled disposition');
END;
""";

    /// <summary>
    /// Has no WHEN clause, so any UPDATE that matches a pin row rolls back, even one that writes
    /// every column back to its current value; an UPDATE matching no rows fires nothing. Because
    /// the validate trigger runs only on INSERT, this is what keeps its scope and
    /// verified-generation checks true for the whole life of a pin.
    /// </summary>
    private const string PinsImmutableTriggerSql =
        """
CREATE TRIGGER trg_hybrid_edge_command_v2_pins_immutable
BEFORE UPDATE ON hybrid_edge_command_v2_bundle_pins
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 command pins are immutable');
END;
""";

    /// <summary>
    /// Blocks every direct delete of a pin. The pins foreign key to the journal is ON DELETE
    /// CASCADE, but the journal delete guard rolls back first, so that cascade does not remove pins
    /// either. While a pin exists, the RESTRICT key to edge_cache_manifests (when SQLite
    /// foreign-key enforcement is on) refuses to delete the pinned manifest row at commit, so
    /// pinned generations stay in the cache table.
    /// </summary>
    private const string PinsDeleteGuardTriggerSql =
        """
CREATE TRIGGER trg_hybrid_edge_command_v2_pins_delete_guard
BEFORE DELETE ON hybrid_edge_command_v2_bundle_pins
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 pin evidence requires controlled disposition');
END;
""";

    /// <summary>
    /// Checks that the pin's scope matches its command exactly. It also requires the pinned cache
    /// generation to exist with the same snapshot, payload hash and a verified integrity state,
    /// which the foreign key alone does not ensure.
    /// </summary>
    private const string PinsValidateTriggerSql =
        """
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
              AND journal.user_scope_sha256 =
                  NEW.user_scope_sha256
              AND journal.role_version = NEW.role_version
              AND journal.node_id = NEW.node_id
              AND journal.device_id = NEW.device_id)
        THEN RAISE(
            ROLLBACK,
            'hybrid edge V2 pin scope does not match its command')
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
""";

    /// <summary>
    /// Makes every edge fixed once inserted. The fence insert and update triggers accept a chain
    /// step only when the matching aggregate_fifo edge exists, and the dependencies validate
    /// trigger checks an edge only on insert. An edge whose kind or endpoints changed afterwards
    /// would no longer match what those checks saw.
    /// </summary>
    private const string DependenciesImmutableTriggerSql =
        """
CREATE TRIGGER trg_hybrid_edge_command_v2_dependencies_immutable
BEFORE UPDATE ON hybrid_edge_command_v2_dependencies
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 command dependencies are immutable');
END;
""";

    /// <summary>
    /// Unconditional, so a dependency row can never be removed by a DELETE statement. This also
    /// covers the ON DELETE CASCADE from a dependent journal row, which the journal delete guard
    /// already prevents from starting. Prerequisite journal rows are further held by the RESTRICT
    /// key, so both ends of every recorded edge stay present.
    /// </summary>
    private const string DependenciesDeleteGuardTriggerSql =
        """
CREATE TRIGGER trg_hybrid_edge_command_v2_dependencies_delete_guard
BEFORE DELETE ON hybrid_edge_command_v2_dependencies
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 dependency evidence requires controlled disposition');
END;
""";

    /// <summary>
    /// The prerequisite must share the business and be journaled earlier (a lower local_sequence),
    /// so dependency edges only point backward and cannot form cycles. An aggregate_fifo edge must
    /// additionally mirror the dependent's predecessor link at version plus one.
    /// </summary>
    internal const string DependenciesValidateTriggerSql =
        """
CREATE TRIGGER trg_hybrid_edge_command_v2_dependencies_validate
BEFORE INSERT ON hybrid_edge_command_v2_dependencies
BEGIN
    SELECT CASE
        WHEN NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_journal AS dependent
            INNER JOIN hybrid_edge_command_v2_journal AS prerequisite
                ON prerequisite.operation_id =
                    NEW.prerequisite_operation_id
            WHERE dependent.operation_id = NEW.operation_id
              AND dependent.business_id = prerequisite.business_id
              AND prerequisite.local_sequence <
                  dependent.local_sequence)
        THEN RAISE(
            ROLLBACK,
            'hybrid edge V2 dependency scope or order is invalid')
    END;
    SELECT CASE
        WHEN NEW.dependency_kind = 'aggregate_fifo' AND
             NOT EXISTS (
                 SELECT 1
                 FROM hybrid_edge_command_v2_journal AS dependent
                 INNER JOIN hybrid_edge_command_v2_journal AS prerequisite
                     ON prerequisite.operation_id =
                         NEW.prerequisite_operation_id
                 WHERE dependent.operation_id = NEW.operation_id
                   AND dependent.predecessor_operation_id =
                       prerequisite.operation_id
                   AND dependent.aggregate_type =
                       prerequisite.aggregate_type
                   AND dependent.aggregate_id =
                       prerequisite.aggregate_id
                   AND dependent.expected_aggregate_version =
                       prerequisite.expected_aggregate_version + 1)
        THEN RAISE(
            ROLLBACK,
            'hybrid edge V2 aggregate dependency is invalid')
    END;
END;
""";

    /// <summary>
    /// A new fence must point at a live journal row whose key and version match exactly, with no
    /// newer live row for the aggregate. If that head has a predecessor, its aggregate_fifo
    /// dependency must already be inserted, so insert the dependency before the fence.
    /// </summary>
    internal const string AggregateFenceInsertTriggerSql =
        """
CREATE TRIGGER trg_hybrid_edge_command_v2_fences_validate_insert
BEFORE INSERT ON hybrid_edge_command_v2_aggregate_fences
WHEN NOT EXISTS (
         SELECT 1
         FROM hybrid_edge_command_v2_journal AS journal
         WHERE journal.operation_id = NEW.latest_operation_id
           AND journal.local_sequence = NEW.latest_local_sequence
           AND journal.business_id = NEW.business_id
           AND journal.aggregate_type = NEW.aggregate_type
           AND journal.aggregate_id = NEW.aggregate_id
           AND journal.expected_aggregate_version =
               NEW.latest_expected_aggregate_version
           AND journal.transport_state NOT IN (
               'rejected',
               'dependency_rejected'))
  OR EXISTS (
         SELECT 1
         FROM hybrid_edge_command_v2_journal AS later
         WHERE later.business_id = NEW.business_id
           AND later.aggregate_type = NEW.aggregate_type
           AND later.aggregate_id = NEW.aggregate_id
           AND later.local_sequence > NEW.latest_local_sequence
           AND later.transport_state NOT IN (
               'rejected',
               'dependency_rejected'))
  OR EXISTS (
         SELECT 1
         FROM hybrid_edge_command_v2_journal AS journal
         WHERE journal.operation_id = NEW.latest_operation_id
           AND journal.predecessor_operation_id IS NOT NULL
           AND NOT EXISTS (
               SELECT 1
               FROM hybrid_edge_command_v2_dependencies AS dependency
               WHERE dependency.operation_id =
                         journal.operation_id
                 AND dependency.prerequisite_operation_id =
                         journal.predecessor_operation_id
                 AND dependency.dependency_kind =
                         'aggregate_fifo'))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 aggregate fence does not match its command');
END;
""";

    /// <summary>
    /// The key never changes. The fence may advance only to a live row that names the old head as
    /// predecessor, is exactly one version higher, and has the matching aggregate_fifo dependency.
    /// It may move backward only when the old head was rejected, and then only onto the newest
    /// remaining live row.
    /// </summary>
    internal const string AggregateFenceUpdateTriggerSql =
        """
CREATE TRIGGER trg_hybrid_edge_command_v2_fences_validate_update
BEFORE UPDATE ON hybrid_edge_command_v2_aggregate_fences
WHEN NOT (
    NEW.business_id IS OLD.business_id
    AND NEW.aggregate_type IS OLD.aggregate_type
    AND NEW.aggregate_id IS OLD.aggregate_id
    AND (
        (
            NEW.latest_local_sequence > OLD.latest_local_sequence
            AND NEW.latest_expected_aggregate_version =
                OLD.latest_expected_aggregate_version + 1
            AND EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_journal AS journal
                WHERE journal.operation_id =
                        NEW.latest_operation_id
                  AND journal.local_sequence =
                        NEW.latest_local_sequence
                  AND journal.business_id = NEW.business_id
                  AND journal.aggregate_type = NEW.aggregate_type
                  AND journal.aggregate_id = NEW.aggregate_id
                  AND journal.expected_aggregate_version =
                        NEW.latest_expected_aggregate_version
                  AND journal.predecessor_operation_id =
                        OLD.latest_operation_id
                  AND journal.transport_state NOT IN (
                      'rejected',
                      'dependency_rejected'))
            AND EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_dependencies
                    AS dependency
                WHERE dependency.operation_id =
                        NEW.latest_operation_id
                  AND dependency.prerequisite_operation_id =
                        OLD.latest_operation_id
                  AND dependency.dependency_kind =
                        'aggregate_fifo')
        )
        OR
        (
            NEW.latest_local_sequence < OLD.latest_local_sequence
            AND EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_journal AS old_head
                WHERE old_head.operation_id =
                        OLD.latest_operation_id
                  AND old_head.local_sequence =
                        OLD.latest_local_sequence
                  AND old_head.business_id = OLD.business_id
                  AND old_head.aggregate_type = OLD.aggregate_type
                  AND old_head.aggregate_id = OLD.aggregate_id
                  AND old_head.transport_state IN (
                      'rejected',
                      'dependency_rejected'))
            AND EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_journal AS journal
                WHERE journal.operation_id =
                        NEW.latest_operation_id
                  AND journal.local_sequence =
                        NEW.latest_local_sequence
                  AND journal.business_id = NEW.business_id
                  AND journal.aggregate_type = NEW.aggregate_type
                  AND journal.aggregate_id = NEW.aggregate_id
                  AND journal.expected_aggregate_version =
                        NEW.latest_expected_aggregate_version
                  AND journal.transport_state NOT IN (
                      'rejected',
                      'dependency_rejected')
                  AND journal.local_sequence = (
                      SELECT MAX(latest.local_sequence)
                      FROM hybrid_edge_command_v2_journal AS latest
                      WHERE latest.business_id = NEW.business_id
                        AND latest.aggregate_type =
                            NEW.aggregate_type
                        AND latest.aggregate_id = NEW.aggregate_id
                        AND latest.transport_state NOT IN (
                            'rejected',
                            'dependency_rejected')))
        )
    )
)
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 aggregate fence transition is invalid');
END;
""";

    /// <summary>
    /// A fence may be removed only when its head was rejected and no live row remains for the
    /// aggregate, for example after the aggregate's only command is rejected. That lets a later
    /// command start again without a predecessor.
    /// </summary>
    internal const string AggregateFenceDeleteGuardTriggerSql =
        """
CREATE TRIGGER trg_hybrid_edge_command_v2_fences_delete_guard
BEFORE DELETE ON hybrid_edge_command_v2_aggregate_fences
WHEN NOT (
    EXISTS (
        SELECT 1
        FROM hybrid_edge_command_v2_journal AS old_head
        WHERE old_head.operation_id = OLD.latest_operation_id
          AND old_head.local_sequence = OLD.latest_local_sequence
          AND old_head.business_id = OLD.business_id
          AND old_head.aggregate_type = OLD.aggregate_type
          AND old_head.aggregate_id = OLD.aggregate_id
          AND old_head.transport_state IN (
              'rejected',
              'dependency_rejected'))
    AND NOT EXISTS (
        SELECT 1
        FROM hybrid_edge_command_v2_journal AS reserved
        WHERE reserved.business_id = OLD.business_id
          AND reserved.aggregate_type = OLD.aggregate_type
          AND reserved.aggregate_id = OLD.aggregate_id
          AND reserved.transport_state NOT IN (
              'rejected',
              'dependency_rejected'))
)
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 aggregate fence requires controlled disposition');
END;
""";
}
