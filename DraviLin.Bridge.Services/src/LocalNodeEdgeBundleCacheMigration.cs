/*
 * Holds the SQLite schema stages of an encrypted, per-scope bundle cache and the routines that
 * move a database from one stage to the next. The oldest stages keep one encrypted row per scope.
 * The generation stage splits storage into immutable entries, manifests, download receipts and
 * per-scope runtime state, tied together by deferred foreign keys and by triggers that limit which
 * updates are allowed. Several later stages are built by splicing bundle types and size caps into
 * earlier SQL at exact anchor strings, so anchors and predecessor text must match character for
 * character. A stage is skipped when its id is recorded once in schema_migrations, and a rebuild
 * runs inside a wrapper that turns foreign keys off and legacy rename on outside its transaction
 * and restores both afterwards.
 */
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static partial class LocalNodeEdgeBundleCacheMigration
{
    /// <summary>
    /// Marker id for the canonical bundle stage. Every id in this class is matched exactly against
    /// schema_migrations.id, where HasMigrationAsync treats zero rows as not applied, one as
    /// applied and more than one as an error.
    /// </summary>
    internal const string CanonicalBundleMigrationId =
        "20260809_0075_hybrid_edge_canonical_bundle_cache";

    private const string CanonicalBundleMigrationSuffix =
        "_canonical_bundle_0075";

    /// <summary>
    /// Column definition admitting twenty bundle types. The CHECK is an exact IN match, so
    /// 'POS-CATALOG-V1' fails, and so does any spelling not listed. The text ends with the same
    /// 'pos-stock-recipe-read-v1')) characters that ExistingBundleTypeConstraintTail looks for.
    /// </summary>
    private const string CanonicalBundleTypeColumnSql = """
        bundle_type TEXT NOT NULL
                CHECK (bundle_type IN (
                    'pos-bootstrap-v1',
                    'pos-catalog-v1',
                    'pos-floor-v1',
                    'pos-floor-v2',
                    'pos-floor-v3',
                    'pos-payment-policy-v1',
                    'pos-payment-open-orders-v1',
                    'pos-payment-reversal-targets-v1',
                    'pos-payment-reversal-targets-v2',
                    'pos-discount-ledger-v1',
                    'pos-inventory-authority-v1',
                    'pos-cash-shift-lifecycle-snapshot-v1',
                    'pos-cash-read-v1',
                    'pos-customer-read-v1',
                    'pos-finance-read-v1',
                    'pos-payments-read-v1',
                    'pos-printer-settings-read-v1',
                    'pos-qr-menu-read-v1',
                    'pos-identity-settings-read-v1',
                    'pos-stock-recipe-read-v1'))
        """;

    /// <summary>
    /// Ciphertext column with one size cap per bundle type. Bootstrap and payment policy get 524288
    /// bytes (512 KiB). Open orders and both reversal-target versions get 2097152 (2 MiB). The
    /// discount ledger gets 2162688 (2 MiB plus 64 KiB), inventory authority 16842752 (16 MiB plus
    /// 64 KiB), the cash-shift snapshot 196608 (192 KiB), and the other twelve types 16 MiB. Each
    /// allowlisted type has exactly one clause, so a row whose type matched no clause would fail.
    /// Example: a 600000-byte bootstrap blob fails, while a catalog blob of the same size passes.
    /// The lower bound of 1 rejects empty blobs.
    /// </summary>
    private const string CanonicalCiphertextColumnSql = """
        response_ciphertext BLOB NOT NULL
                CHECK (
                    typeof(response_ciphertext) = 'blob' AND
                    length(response_ciphertext) >= 1 AND
                    (
                        (bundle_type = 'pos-bootstrap-v1' AND
                         length(response_ciphertext) <= 524288) OR
                        (bundle_type = 'pos-payment-policy-v1' AND
                         length(response_ciphertext) <= 524288) OR
                        (bundle_type IN (
                            'pos-payment-open-orders-v1',
                            'pos-payment-reversal-targets-v1',
                            'pos-payment-reversal-targets-v2') AND
                         length(response_ciphertext) <= 2097152) OR
                        (bundle_type = 'pos-discount-ledger-v1' AND
                         length(response_ciphertext) <= 2162688) OR
                        (bundle_type = 'pos-inventory-authority-v1' AND
                         length(response_ciphertext) <= 16842752) OR
                        (bundle_type =
                            'pos-cash-shift-lifecycle-snapshot-v1' AND
                         length(response_ciphertext) <= 196608) OR
                        (bundle_type IN (
                            'pos-catalog-v1',
                            'pos-floor-v1',
                            'pos-floor-v2',
                            'pos-floor-v3',
                            'pos-cash-read-v1',
                            'pos-customer-read-v1',
                            'pos-finance-read-v1',
                            'pos-payments-read-v1',
                            'pos-printer-settings-read-v1',
                            'pos-qr-menu-read-v1',
                            'pos-identity-settings-read-v1',
                            'pos-stock-recipe-read-v1') AND
                         length(response_ciphertext) <= 16777216)
                    ))
        """;

    /// <summary>
    /// Receipt size column that mirrors the ciphertext caps type by type, with bootstrap and
    /// payment policy merged into one IN list. NULL passes outright. Otherwise the value must be at
    /// least 0, so unlike the ciphertext check a zero-byte response is allowed. Example: a
    /// 'pos-discount-ledger-v1' receipt of 2162689 bytes fails, and one of 2162688 passes.
    /// </summary>
    private const string CanonicalResponseBytesColumnSql = """
        response_bytes INTEGER NULL
                CHECK (
                    response_bytes IS NULL OR
                    (
                        response_bytes >= 0 AND
                        (
                            (bundle_type IN (
                                'pos-bootstrap-v1',
                                'pos-payment-policy-v1') AND
                             response_bytes <= 524288) OR
                            (bundle_type IN (
                                'pos-payment-open-orders-v1',
                                'pos-payment-reversal-targets-v1',
                                'pos-payment-reversal-targets-v2') AND
                             response_bytes <= 2097152) OR
                            (bundle_type = 'pos-discount-ledger-v1' AND
                             response_bytes <= 2162688) OR
                            (bundle_type = 'pos-inventory-authority-v1' AND
                             response_bytes <= 16842752) OR
                            (bundle_type =
                                'pos-cash-shift-lifecycle-snapshot-v1' AND
                             response_bytes <= 196608) OR
                            (bundle_type IN (
                                'pos-catalog-v1',
                                'pos-floor-v1',
                                'pos-floor-v2',
                                'pos-floor-v3',
                                'pos-cash-read-v1',
                                'pos-customer-read-v1',
                                'pos-finance-read-v1',
                                'pos-payments-read-v1',
                                'pos-printer-settings-read-v1',
                                'pos-qr-menu-read-v1',
                                'pos-identity-settings-read-v1',
                                'pos-stock-recipe-read-v1') AND
                             response_bytes <= 16777216)
                        )
                    ))
        """;

    /// <summary>
    /// Marker id for the floor-screen read stage, whose bundle type 'pos-floor-screen-read-v1'
    /// appears in the four tail constants below.
    /// </summary>
    internal const string FloorScreenReadBundleMigrationId =
        "20260814_0076_hybrid_edge_floor_screen_read_bundle";

    private const string FloorScreenReadMigrationSuffix =
        "_floor_screen_read_bundle_0076";

    /// <summary>
    /// Anchor for the end of the bundle_type allowlist. The trailing '))' closes both the IN list
    /// and the CHECK. That is what tells it apart from the size-group occurrence of the same type
    /// name, which ends in ') AND' instead. Without those characters the match would also hit the
    /// size clauses.
    /// </summary>
    private const string ExistingBundleTypeConstraintTail = """
        'pos-stock-recipe-read-v1'))
        """;

    /// <summary>
    /// Replacement for the allowlist tail: the same closing text with 'pos-floor-screen-read-v1'
    /// added as the last admitted type. After the raw literal's common indentation is stripped, its
    /// second line keeps 20 leading spaces.
    /// </summary>
    private const string FloorScreenReadBundleTypeConstraintTail = """
        'pos-stock-recipe-read-v1',
                            'pos-floor-screen-read-v1'))
        """;

    /// <summary>
    /// Anchor for the end of the 16 MiB size group. In both the canonical ciphertext fragment and
    /// the canonical response_bytes fragment, that group closes with 'pos-stock-recipe-read-v1')
    /// AND. A table holding only one of those fragments therefore has a single occurrence.
    /// </summary>
    private const string ExistingLargePayloadConstraintTail = """
        'pos-stock-recipe-read-v1') AND
        """;

    /// <summary>
    /// Replacement that puts 'pos-floor-screen-read-v1' into the 16 MiB group, so the new type
    /// inherits the 16777216-byte cap rather than needing a clause of its own.
    /// </summary>
    private const string FloorScreenReadLargePayloadConstraintTail = """
        'pos-stock-recipe-read-v1',
                                    'pos-floor-screen-read-v1') AND
        """;

    /// <summary>
    /// Marker id for the generation stage, whose tables, indexes and triggers are spelled out in
    /// the Create constants that follow.
    /// </summary>
    internal const string GenerationMigrationId =
        "20260730_0035_hybrid_edge_bundle_generations";

    /// <summary>
    /// Immutable ciphertext store keyed by the full scope plus generation_id, so several
    /// generations of one bundle can coexist for the same business, branch, user scope, role
    /// version, node and device. Hash columns must be exactly 64 lowercase hex characters, and node
    /// and device ids 1 to 128 characters. business_id must be positive, while branch_id may be 0.
    /// encryption_version is fixed at 2, the nonce at 12 bytes and the tag at 16. The datetime()
    /// test on the first 19 characters of stored_at_utc rejects impossible values, such as month
    /// 13, that the 28-character GLOB alone would accept.
    /// </summary>
    private const string CreateGenerationEntriesTableSql = """
        CREATE TABLE edge_cache_entries (
            bundle_type TEXT NOT NULL
                CHECK (bundle_type IN (
                    'pos-bootstrap-v1',
                    'pos-catalog-v1',
                    'pos-floor-v1',
                    'pos-floor-v2')),
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            branch_id INTEGER NOT NULL CHECK (branch_id >= 0),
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
            encryption_version INTEGER NOT NULL
                CHECK (encryption_version = 2),
            response_nonce BLOB NOT NULL
                CHECK (
                    typeof(response_nonce) = 'blob' AND
                    length(response_nonce) = 12),
            response_tag BLOB NOT NULL
                CHECK (
                    typeof(response_tag) = 'blob' AND
                    length(response_tag) = 16),
            response_ciphertext BLOB NOT NULL
                CHECK (
                    typeof(response_ciphertext) = 'blob' AND
                    length(response_ciphertext) >= 1 AND
                    (
                        (bundle_type = 'pos-bootstrap-v1' AND
                         length(response_ciphertext) <= 524288) OR
                        (bundle_type IN (
                            'pos-catalog-v1',
                            'pos-floor-v1',
                            'pos-floor-v2') AND
                         length(response_ciphertext) <= 16777216)
                    )),
            ciphertext_sha256 TEXT NOT NULL
                CHECK (
                    length(ciphertext_sha256) = 64 AND
                    ciphertext_sha256 = lower(ciphertext_sha256) AND
                    ciphertext_sha256 NOT GLOB '*[^0-9a-f]*'),
            stored_at_utc TEXT NOT NULL
                CHECK (
                    length(stored_at_utc) = 28 AND
                    stored_at_utc GLOB
                        '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(substr(stored_at_utc, 1, 19) || 'Z') IS NOT NULL),
            PRIMARY KEY (
                bundle_type,
                business_id,
                branch_id,
                user_scope_sha256,
                role_version,
                node_id,
                device_id,
                generation_id)
        )
        """;

    /// <summary>
    /// Metadata with at most one row per entry, keyed the same way. response_sha256 must equal
    /// generation_id, and response_etag must be that hash in double quotes, so for hash h the only
    /// legal etag is "h", 66 characters long. Times are compared as text: fresh_until must be after
    /// issued_at, and stale_until not before fresh_until. This works because the fixed format sorts
    /// like time. UNIQUE forbids two generations in one scope with the same issued_at_utc. The
    /// foreign key to entries cascades deletes and is checked at commit, so a manifest may be
    /// written before its entry within a transaction.
    /// </summary>
    private const string CreateGenerationManifestsTableSql = """
        CREATE TABLE edge_cache_manifests (
            bundle_type TEXT NOT NULL,
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            branch_id INTEGER NOT NULL CHECK (branch_id >= 0),
            user_scope_sha256 TEXT NOT NULL,
            role_version INTEGER NOT NULL CHECK (role_version > 0),
            node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
            device_id TEXT NOT NULL CHECK (length(device_id) BETWEEN 1 AND 128),
            generation_id TEXT NOT NULL
                CHECK (
                    length(generation_id) = 64 AND
                    generation_id = lower(generation_id) AND
                    generation_id NOT GLOB '*[^0-9a-f]*'),
            contract_version INTEGER NOT NULL CHECK (contract_version > 0),
            snapshot_version TEXT NOT NULL
                CHECK (length(snapshot_version) BETWEEN 1 AND 128),
            issued_at_utc TEXT NOT NULL
                CHECK (
                    length(issued_at_utc) = 28 AND
                    issued_at_utc GLOB
                        '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(substr(issued_at_utc, 1, 19) || 'Z') IS NOT NULL),
            fresh_until_utc TEXT NOT NULL
                CHECK (
                    length(fresh_until_utc) = 28 AND
                    fresh_until_utc GLOB
                        '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(substr(fresh_until_utc, 1, 19) || 'Z') IS NOT NULL AND
                    fresh_until_utc > issued_at_utc),
            stale_until_utc TEXT NOT NULL
                CHECK (
                    length(stale_until_utc) = 28 AND
                    stale_until_utc GLOB
                        '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(substr(stale_until_utc, 1, 19) || 'Z') IS NOT NULL AND
                    stale_until_utc >= fresh_until_utc),
            payload_sha256 TEXT NOT NULL
                CHECK (
                    length(payload_sha256) = 64 AND
                    payload_sha256 = lower(payload_sha256) AND
                    payload_sha256 NOT GLOB '*[^0-9a-f]*'),
            signing_key_id TEXT NOT NULL
                CHECK (
                    length(signing_key_id) BETWEEN 1 AND 80 AND
                    signing_key_id = lower(signing_key_id) AND
                    signing_key_id NOT GLOB '*[^a-z0-9._-]*'),
            response_etag TEXT NOT NULL
                CHECK (
                    length(response_etag) = 66 AND
                    substr(response_etag, 1, 1) = '"' AND
                    substr(response_etag, 66, 1) = '"'),
            response_sha256 TEXT NOT NULL
                CHECK (
                    length(response_sha256) = 64 AND
                    response_sha256 = lower(response_sha256) AND
                    response_sha256 NOT GLOB '*[^0-9a-f]*' AND
                    response_etag = '"' || response_sha256 || '"' AND
                    generation_id = response_sha256),
            verified_at_utc TEXT NOT NULL
                CHECK (
                    length(verified_at_utc) = 28 AND
                    verified_at_utc GLOB
                        '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(substr(verified_at_utc, 1, 19) || 'Z') IS NOT NULL),
            integrity_state TEXT NOT NULL
                CHECK (integrity_state IN ('verified', 'quarantined')),
            quarantined_at_utc TEXT NULL
                CHECK (
                    quarantined_at_utc IS NULL OR
                    (
                        length(quarantined_at_utc) = 28 AND
                        quarantined_at_utc GLOB
                            '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                        datetime(substr(quarantined_at_utc, 1, 19) || 'Z') IS NOT NULL
                    )),
            quarantine_reason TEXT NULL
                CHECK (
                    quarantine_reason IS NULL OR
                    length(quarantine_reason) BETWEEN 1 AND 256),
            PRIMARY KEY (
                bundle_type,
                business_id,
                branch_id,
                user_scope_sha256,
                role_version,
                node_id,
                device_id,
                generation_id),
            UNIQUE (
                bundle_type,
                business_id,
                branch_id,
                user_scope_sha256,
                role_version,
                node_id,
                device_id,
                issued_at_utc),
            CHECK (
                (integrity_state = 'verified' AND
                 quarantined_at_utc IS NULL AND
                 quarantine_reason IS NULL) OR
                (integrity_state = 'quarantined' AND
                 quarantined_at_utc IS NOT NULL AND
                 quarantine_reason IS NOT NULL)),
            FOREIGN KEY (
                bundle_type,
                business_id,
                branch_id,
                user_scope_sha256,
                role_version,
                node_id,
                device_id,
                generation_id)
            REFERENCES edge_cache_entries (
                bundle_type,
                business_id,
                branch_id,
                user_scope_sha256,
                role_version,
                node_id,
                device_id,
                generation_id)
            ON DELETE CASCADE
            DEFERRABLE INITIALLY DEFERRED
        )
        """;

    /// <summary>
    /// Log of download attempts, one row per receipt_id. A 'started' row has no completed_at_utc;
    /// every other outcome requires one, no earlier than started_at_utc. Only 'committed' may carry
    /// committed_generation_id, and then http_status must be 200, response_bytes positive, the etag
    /// the quoted response hash and failure_code NULL. The five failure outcomes require a
    /// failure_code. Because SQLite skips a composite foreign key when any column is NULL, the
    /// manifest reference binds only when committed_generation_id is set. Deleting that manifest
    /// deletes its receipts.
    /// </summary>
    private const string CreateGenerationReceiptsTableSql = """
        CREATE TABLE edge_cache_download_receipts (
            receipt_id TEXT PRIMARY KEY NOT NULL
                CHECK (length(receipt_id) BETWEEN 1 AND 128),
            bundle_type TEXT NOT NULL
                CHECK (bundle_type IN (
                    'pos-bootstrap-v1',
                    'pos-catalog-v1',
                    'pos-floor-v1',
                    'pos-floor-v2')),
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            branch_id INTEGER NOT NULL CHECK (branch_id >= 0),
            user_scope_sha256 TEXT NOT NULL
                CHECK (
                    length(user_scope_sha256) = 64 AND
                    user_scope_sha256 = lower(user_scope_sha256) AND
                    user_scope_sha256 NOT GLOB '*[^0-9a-f]*'),
            role_version INTEGER NOT NULL CHECK (role_version > 0),
            node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
            device_id TEXT NOT NULL CHECK (length(device_id) BETWEEN 1 AND 128),
            started_at_utc TEXT NOT NULL
                CHECK (
                    length(started_at_utc) = 28 AND
                    started_at_utc GLOB
                        '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(substr(started_at_utc, 1, 19) || 'Z') IS NOT NULL),
            completed_at_utc TEXT NULL
                CHECK (
                    completed_at_utc IS NULL OR
                    (
                        length(completed_at_utc) = 28 AND
                        completed_at_utc GLOB
                            '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                        datetime(substr(completed_at_utc, 1, 19) || 'Z') IS NOT NULL AND
                        completed_at_utc >= started_at_utc
                    )),
            outcome TEXT NOT NULL
                CHECK (outcome IN (
                    'started',
                    'not_modified',
                    'committed',
                    'already_current',
                    'ignored_older',
                    'verification_rejected',
                    'authorization_denied',
                    'network_failed',
                    'storage_failed',
                    'abandoned')),
            requested_etag TEXT NULL
                CHECK (
                    requested_etag IS NULL OR
                    (
                        length(requested_etag) = 66 AND
                        substr(requested_etag, 1, 1) = '"' AND
                        substr(requested_etag, 66, 1) = '"'
                    )),
            http_status INTEGER NULL
                CHECK (
                    http_status IS NULL OR
                    http_status BETWEEN 100 AND 599),
            response_etag TEXT NULL
                CHECK (
                    response_etag IS NULL OR
                    (
                        length(response_etag) = 66 AND
                        substr(response_etag, 1, 1) = '"' AND
                        substr(response_etag, 66, 1) = '"'
                    )),
            response_sha256 TEXT NULL
                CHECK (
                    response_sha256 IS NULL OR
                    (
                        length(response_sha256) = 64 AND
                        response_sha256 = lower(response_sha256) AND
                        response_sha256 NOT GLOB '*[^0-9a-f]*'
                    )),
            response_bytes INTEGER NULL
                CHECK (
                    response_bytes IS NULL OR
                    response_bytes BETWEEN 0 AND 16777216),
            committed_generation_id TEXT NULL
                CHECK (
                    committed_generation_id IS NULL OR
                    (
                        length(committed_generation_id) = 64 AND
                        committed_generation_id = lower(committed_generation_id) AND
                        committed_generation_id NOT GLOB '*[^0-9a-f]*'
                    )),
            failure_code TEXT NULL
                CHECK (
                    failure_code IS NULL OR
                    length(failure_code) BETWEEN 1 AND 128),
            lease_rotation_observed INTEGER NOT NULL DEFAULT 0
                CHECK (lease_rotation_observed IN (0, 1)),
            CHECK (
                (outcome = 'started' AND completed_at_utc IS NULL) OR
                (outcome <> 'started' AND completed_at_utc IS NOT NULL)),
            CHECK (
                committed_generation_id IS NULL OR
                response_sha256 = committed_generation_id),
            CHECK (
                (outcome = 'committed' AND
                 committed_generation_id IS NOT NULL) OR
                (outcome <> 'committed' AND
                 committed_generation_id IS NULL)),
            CHECK (
                outcome <> 'committed' OR
                (
                    http_status = 200 AND
                    response_sha256 IS NOT NULL AND
                    response_etag = '"' || response_sha256 || '"' AND
                    response_bytes > 0 AND
                    committed_generation_id = response_sha256 AND
                    failure_code IS NULL
                )),
            CHECK (
                outcome NOT IN (
                    'verification_rejected',
                    'authorization_denied',
                    'network_failed',
                    'storage_failed',
                    'abandoned') OR
                failure_code IS NOT NULL),
            FOREIGN KEY (
                bundle_type,
                business_id,
                branch_id,
                user_scope_sha256,
                role_version,
                node_id,
                device_id,
                committed_generation_id)
            REFERENCES edge_cache_manifests (
                bundle_type,
                business_id,
                branch_id,
                user_scope_sha256,
                role_version,
                node_id,
                device_id,
                generation_id)
            ON DELETE CASCADE
            DEFERRABLE INITIALLY DEFERRED
        )
        """;

    /// <summary>
    /// One row per scope, with no generation in the key, recording the active generation and
    /// refresh bookkeeping. 'ready' requires an active generation, 'empty' and 'quarantined' forbid
    /// one, and 'invalidated' or 'degraded' allow either. active_since_utc is set exactly when
    /// active_generation_id is. The active foreign key has no ON DELETE action, so with foreign
    /// keys on, deleting the referenced manifest fails at commit while a row still points at it.
    /// Deleting the referenced receipt only clears last_download_receipt_id.
    /// </summary>
    private const string CreateGenerationRuntimeStateTableSql = """
        CREATE TABLE edge_runtime_state (
            bundle_type TEXT NOT NULL
                CHECK (bundle_type IN (
                    'pos-bootstrap-v1',
                    'pos-catalog-v1',
                    'pos-floor-v1',
                    'pos-floor-v2')),
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            branch_id INTEGER NOT NULL CHECK (branch_id >= 0),
            user_scope_sha256 TEXT NOT NULL
                CHECK (
                    length(user_scope_sha256) = 64 AND
                    user_scope_sha256 = lower(user_scope_sha256) AND
                    user_scope_sha256 NOT GLOB '*[^0-9a-f]*'),
            role_version INTEGER NOT NULL CHECK (role_version > 0),
            node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
            device_id TEXT NOT NULL CHECK (length(device_id) BETWEEN 1 AND 128),
            state TEXT NOT NULL
                CHECK (state IN (
                    'empty',
                    'ready',
                    'invalidated',
                    'degraded',
                    'quarantined')),
            active_generation_id TEXT NULL
                CHECK (
                    active_generation_id IS NULL OR
                    (
                        length(active_generation_id) = 64 AND
                        active_generation_id = lower(active_generation_id) AND
                        active_generation_id NOT GLOB '*[^0-9a-f]*'
                    )),
            active_revision INTEGER NOT NULL DEFAULT 0
                CHECK (active_revision >= 0),
            active_since_utc TEXT NULL
                CHECK (
                    active_since_utc IS NULL OR
                    (
                        length(active_since_utc) = 28 AND
                        active_since_utc GLOB
                            '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                        datetime(substr(active_since_utc, 1, 19) || 'Z') IS NOT NULL
                    )),
            invalidated_at_utc TEXT NULL
                CHECK (
                    invalidated_at_utc IS NULL OR
                    (
                        length(invalidated_at_utc) = 28 AND
                        invalidated_at_utc GLOB
                            '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                        datetime(substr(invalidated_at_utc, 1, 19) || 'Z') IS NOT NULL
                    )),
            last_checked_at_utc TEXT NULL
                CHECK (
                    last_checked_at_utc IS NULL OR
                    (
                        length(last_checked_at_utc) = 28 AND
                        last_checked_at_utc GLOB
                            '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                        datetime(substr(last_checked_at_utc, 1, 19) || 'Z') IS NOT NULL
                    )),
            last_served_at_utc TEXT NULL
                CHECK (
                    last_served_at_utc IS NULL OR
                    (
                        length(last_served_at_utc) = 28 AND
                        last_served_at_utc GLOB
                            '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                        datetime(substr(last_served_at_utc, 1, 19) || 'Z') IS NOT NULL
                    )),
            next_refresh_not_before_utc TEXT NULL
                CHECK (
                    next_refresh_not_before_utc IS NULL OR
                    (
                        length(next_refresh_not_before_utc) = 28 AND
                        next_refresh_not_before_utc GLOB
                            '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                        datetime(substr(next_refresh_not_before_utc, 1, 19) || 'Z') IS NOT NULL
                    )),
            updated_at_utc TEXT NOT NULL
                CHECK (
                    length(updated_at_utc) = 28 AND
                    updated_at_utc GLOB
                        '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(substr(updated_at_utc, 1, 19) || 'Z') IS NOT NULL),
            consecutive_failure_count INTEGER NOT NULL DEFAULT 0
                CHECK (consecutive_failure_count >= 0),
            last_download_receipt_id TEXT NULL
                CHECK (
                    last_download_receipt_id IS NULL OR
                    length(last_download_receipt_id) BETWEEN 1 AND 128),
            reason_code TEXT NULL
                CHECK (
                    reason_code IS NULL OR
                    length(reason_code) BETWEEN 1 AND 128),
            PRIMARY KEY (
                bundle_type,
                business_id,
                branch_id,
                user_scope_sha256,
                role_version,
                node_id,
                device_id),
            CHECK (
                (state = 'ready' AND active_generation_id IS NOT NULL) OR
                (state IN ('empty', 'quarantined') AND active_generation_id IS NULL) OR
                state IN ('invalidated', 'degraded')),
            CHECK (
                (active_generation_id IS NULL AND active_since_utc IS NULL) OR
                (active_generation_id IS NOT NULL AND active_since_utc IS NOT NULL)),
            FOREIGN KEY (
                bundle_type,
                business_id,
                branch_id,
                user_scope_sha256,
                role_version,
                node_id,
                device_id,
                active_generation_id)
            REFERENCES edge_cache_manifests (
                bundle_type,
                business_id,
                branch_id,
                user_scope_sha256,
                role_version,
                node_id,
                device_id,
                generation_id)
            DEFERRABLE INITIALLY DEFERRED,
            FOREIGN KEY (last_download_receipt_id)
            REFERENCES edge_cache_download_receipts (receipt_id)
            ON DELETE SET NULL
            DEFERRABLE INITIALLY DEFERRED
        )
        """;

    /// <summary>
    /// Orders one scope's entries by stored_at_utc and then generation_id, so a lookup on the scope
    /// prefix reads them in storage order without a sort, with ties in a fixed order.
    /// </summary>
    private const string CreateGenerationEntriesIndexSql = """
        CREATE INDEX ix_edge_cache_entries_scope_stored
        ON edge_cache_entries (
            bundle_type,
            business_id,
            branch_id,
            user_scope_sha256,
            role_version,
            node_id,
            device_id,
            stored_at_utc,
            generation_id)
        """;

    /// <summary>
    /// Within a scope and integrity state, lists manifests with the newest issued_at_utc first, so
    /// a query for the latest verified generation of a scope can take the first matching index row.
    /// </summary>
    private const string CreateGenerationManifestScopeIndexSql = """
        CREATE INDEX ix_edge_cache_manifests_scope_integrity_issued
        ON edge_cache_manifests (
            bundle_type,
            business_id,
            branch_id,
            user_scope_sha256,
            role_version,
            node_id,
            device_id,
            integrity_state,
            issued_at_utc DESC,
            generation_id)
        """;

    /// <summary>
    /// Leads with stale_until_utc, so rows past a stale cutoff across all scopes form one range
    /// scan, which integrity state and freshness then narrow.
    /// </summary>
    private const string CreateGenerationManifestExpiryIndexSql = """
        CREATE INDEX ix_edge_cache_manifests_expiry_integrity
        ON edge_cache_manifests (
            stale_until_utc,
            integrity_state,
            fresh_until_utc,
            issued_at_utc)
        """;

    /// <summary>
    /// Lists one scope's receipts with the newest started_at_utc first, using receipt_id to order
    /// attempts that share a start time.
    /// </summary>
    private const string CreateGenerationReceiptScopeIndexSql = """
        CREATE INDEX ix_edge_cache_download_receipts_scope_started
        ON edge_cache_download_receipts (
            bundle_type,
            business_id,
            branch_id,
            user_scope_sha256,
            role_version,
            node_id,
            device_id,
            started_at_utc DESC,
            receipt_id)
        """;

    /// <summary>
    /// Groups receipts by outcome, then by completion and start time. For example, all 'started'
    /// rows, whose completed_at_utc is NULL, sit together ordered by start.
    /// </summary>
    private const string CreateGenerationReceiptOutcomeIndexSql = """
        CREATE INDEX ix_edge_cache_download_receipts_outcome_completed
        ON edge_cache_download_receipts (
            outcome,
            completed_at_utc,
            started_at_utc)
        """;

    /// <summary>
    /// Partial index holding only committed receipts, with the same columns as the
    /// receipt-to-manifest foreign key. Finding the receipts of one generation, as a cascading
    /// manifest delete must, then avoids scanning the whole table.
    /// </summary>
    private const string CreateGenerationReceiptGenerationIndexSql = """
        CREATE INDEX ix_edge_cache_download_receipts_generation
        ON edge_cache_download_receipts (
            bundle_type,
            business_id,
            branch_id,
            user_scope_sha256,
            role_version,
            node_id,
            device_id,
            committed_generation_id)
        WHERE committed_generation_id IS NOT NULL
        """;

    /// <summary>
    /// Orders runtime rows by state and then next_refresh_not_before_utc, so the rows of one state
    /// that are due for refresh come out as a range.
    /// </summary>
    private const string CreateGenerationRuntimeRefreshIndexSql = """
        CREATE INDEX ix_edge_runtime_state_refresh
        ON edge_runtime_state (
            state,
            next_refresh_not_before_utc,
            updated_at_utc)
        """;

    /// <summary>
    /// Any UPDATE of an entry, even one that changes nothing, raises with ROLLBACK, which in SQLite
    /// undoes the whole enclosing transaction, not just the statement. New content for a scope must
    /// arrive as a new generation row. Deletes are not guarded.
    /// </summary>
    private const string CreateGenerationEntriesTriggerSql = """
        CREATE TRIGGER trg_edge_cache_entries_no_update
        BEFORE UPDATE ON edge_cache_entries
        BEGIN
            SELECT RAISE(ROLLBACK, 'edge cache entries are immutable');
        END
        """;

    /// <summary>
    /// Permits one kind of manifest update: integrity_state moves from 'verified' to 'quarantined'
    /// while every key, version, time, hash and etag column stays equal under IS. It is also
    /// allowed only while no runtime row in the same scope has this generation active.
    /// quarantined_at_utc and quarantine_reason are left free, and the table CHECK then requires
    /// both to be set. Example: quarantining the active generation, or moving a quarantined row
    /// back to verified, rolls back the transaction. The runtime row must therefore move off a
    /// generation before that generation can be quarantined.
    /// </summary>
    private const string CreateGenerationManifestTriggerSql = """
        CREATE TRIGGER trg_edge_cache_manifests_guard_update
        BEFORE UPDATE ON edge_cache_manifests
        BEGIN
            SELECT CASE
                WHEN NOT (
                    OLD.integrity_state = 'verified' AND
                    NEW.integrity_state = 'quarantined' AND
                    NEW.bundle_type IS OLD.bundle_type AND
                    NEW.business_id IS OLD.business_id AND
                    NEW.branch_id IS OLD.branch_id AND
                    NEW.user_scope_sha256 IS OLD.user_scope_sha256 AND
                    NEW.role_version IS OLD.role_version AND
                    NEW.node_id IS OLD.node_id AND
                    NEW.device_id IS OLD.device_id AND
                    NEW.generation_id IS OLD.generation_id AND
                    NEW.contract_version IS OLD.contract_version AND
                    NEW.snapshot_version IS OLD.snapshot_version AND
                    NEW.issued_at_utc IS OLD.issued_at_utc AND
                    NEW.fresh_until_utc IS OLD.fresh_until_utc AND
                    NEW.stale_until_utc IS OLD.stale_until_utc AND
                    NEW.payload_sha256 IS OLD.payload_sha256 AND
                    NEW.signing_key_id IS OLD.signing_key_id AND
                    NEW.response_etag IS OLD.response_etag AND
                    NEW.response_sha256 IS OLD.response_sha256 AND
                    NEW.verified_at_utc IS OLD.verified_at_utc AND
                    NOT EXISTS (
                        SELECT 1
                        FROM edge_runtime_state AS runtime
                        WHERE runtime.bundle_type = OLD.bundle_type
                          AND runtime.business_id = OLD.business_id
                          AND runtime.branch_id = OLD.branch_id
                          AND runtime.user_scope_sha256 = OLD.user_scope_sha256
                          AND runtime.role_version = OLD.role_version
                          AND runtime.node_id = OLD.node_id
                          AND runtime.device_id = OLD.device_id
                          AND runtime.active_generation_id = OLD.generation_id)
                )
                THEN RAISE(
                    ROLLBACK,
                    'edge cache manifests only allow inactive verified-to-quarantined transitions')
            END;
        END
        """;

    /// <summary>
    /// Allows a receipt to change once, from 'started' to any other outcome, while receipt id,
    /// scope, start time and requested etag stay fixed. A second update fails because OLD.outcome
    /// is no longer 'started'. A move to 'committed' also needs a verified manifest in the same
    /// scope with generation_id equal to the new committed_generation_id, so that manifest must
    /// exist before the receipt is completed. Response fields and http_status may change during
    /// that one update.
    /// </summary>
    private const string CreateGenerationReceiptTriggerSql = """
        CREATE TRIGGER trg_edge_cache_download_receipts_guard_update
        BEFORE UPDATE ON edge_cache_download_receipts
        BEGIN
            SELECT CASE
                WHEN NOT (
                    OLD.outcome = 'started' AND
                    NEW.outcome <> 'started' AND
                    NEW.receipt_id IS OLD.receipt_id AND
                    NEW.bundle_type IS OLD.bundle_type AND
                    NEW.business_id IS OLD.business_id AND
                    NEW.branch_id IS OLD.branch_id AND
                    NEW.user_scope_sha256 IS OLD.user_scope_sha256 AND
                    NEW.role_version IS OLD.role_version AND
                    NEW.node_id IS OLD.node_id AND
                    NEW.device_id IS OLD.device_id AND
                    NEW.started_at_utc IS OLD.started_at_utc AND
                    NEW.requested_etag IS OLD.requested_etag AND
                    (
                        NEW.outcome <> 'committed' OR
                        EXISTS (
                            SELECT 1
                            FROM edge_cache_manifests AS manifest
                            WHERE manifest.bundle_type = NEW.bundle_type
                              AND manifest.business_id = NEW.business_id
                              AND manifest.branch_id = NEW.branch_id
                              AND manifest.user_scope_sha256 =
                                  NEW.user_scope_sha256
                              AND manifest.role_version = NEW.role_version
                              AND manifest.node_id = NEW.node_id
                              AND manifest.device_id = NEW.device_id
                              AND manifest.generation_id =
                                  NEW.committed_generation_id
                              AND manifest.integrity_state = 'verified')
                    ))
                THEN RAISE(
                    ROLLBACK,
                    'edge cache receipt permits one started-to-terminal transition')
            END;
        END
        """;

    /// <summary>
    /// New receipts must start as 'started', with no completion time and no committed generation,
    /// so every other outcome is reached only through the guarded update. Example: inserting a row
    /// directly as 'network_failed' rolls back, even though its column values would pass the table
    /// CHECKs.
    /// </summary>
    private const string CreateGenerationReceiptInsertTriggerSql = """
        CREATE TRIGGER trg_edge_cache_download_receipts_guard_insert
        BEFORE INSERT ON edge_cache_download_receipts
        BEGIN
            SELECT CASE
                WHEN NEW.outcome <> 'started'
                  OR NEW.completed_at_utc IS NOT NULL
                  OR NEW.committed_generation_id IS NOT NULL
                THEN RAISE(
                    ROLLBACK,
                    'edge cache receipts must begin in started state')
            END;
        END
        """;

    /// <summary>
    /// On any runtime update that leaves an active generation set, requires a verified manifest for
    /// that generation in the same scope. It tests NEW whichever column changed, so every such
    /// update re-checks the active generation. A NULL active generation skips the test through the
    /// WHEN clause.
    /// </summary>
    private const string CreateGenerationRuntimeVerifiedTriggerSql = """
        CREATE TRIGGER trg_edge_runtime_state_verified_active
        BEFORE UPDATE ON edge_runtime_state
        WHEN NEW.active_generation_id IS NOT NULL
        BEGIN
            SELECT CASE
                WHEN NOT EXISTS (
                    SELECT 1
                    FROM edge_cache_manifests AS manifest
                    WHERE manifest.bundle_type = NEW.bundle_type
                      AND manifest.business_id = NEW.business_id
                      AND manifest.branch_id = NEW.branch_id
                      AND manifest.user_scope_sha256 = NEW.user_scope_sha256
                      AND manifest.role_version = NEW.role_version
                      AND manifest.node_id = NEW.node_id
                      AND manifest.device_id = NEW.device_id
                      AND manifest.generation_id = NEW.active_generation_id
                      AND manifest.integrity_state = 'verified')
                THEN RAISE(
                    ROLLBACK,
                    'edge runtime active generation must be verified')
            END;
        END
        """;

    /// <summary>
    /// On update, a non-NULL last_download_receipt_id must name a receipt in the same scope.
    /// Pointing one scope's runtime row at another scope's receipt rolls back.
    /// </summary>
    private const string CreateGenerationRuntimeReceiptTriggerSql = """
        CREATE TRIGGER trg_edge_runtime_state_receipt_scope
        BEFORE UPDATE ON edge_runtime_state
        WHEN NEW.last_download_receipt_id IS NOT NULL
        BEGIN
            SELECT CASE
                WHEN NOT EXISTS (
                    SELECT 1
                    FROM edge_cache_download_receipts AS receipt
                    WHERE receipt.receipt_id = NEW.last_download_receipt_id
                      AND receipt.bundle_type = NEW.bundle_type
                      AND receipt.business_id = NEW.business_id
                      AND receipt.branch_id = NEW.branch_id
                      AND receipt.user_scope_sha256 = NEW.user_scope_sha256
                      AND receipt.role_version = NEW.role_version
                      AND receipt.node_id = NEW.node_id
                      AND receipt.device_id = NEW.device_id)
                THEN RAISE(
                    ROLLBACK,
                    'edge runtime receipt scope mismatch')
            END;
        END
        """;

    /// <summary>
    /// Insert-time counterpart of the two update triggers, written as two SELECT CASE statements in
    /// one body. A NULL active generation or NULL receipt id skips its test; otherwise the
    /// verified-manifest or same-scope-receipt condition applies. A runtime row for a new scope
    /// must therefore be inserted after the manifest and receipt it names.
    /// </summary>
    private const string CreateGenerationRuntimeInsertTriggerSql = """
        CREATE TRIGGER trg_edge_runtime_state_guard_insert
        BEFORE INSERT ON edge_runtime_state
        BEGIN
            SELECT CASE
                WHEN NEW.active_generation_id IS NOT NULL
                 AND NOT EXISTS (
                    SELECT 1
                    FROM edge_cache_manifests AS manifest
                    WHERE manifest.bundle_type = NEW.bundle_type
                      AND manifest.business_id = NEW.business_id
                      AND manifest.branch_id = NEW.branch_id
                      AND manifest.user_scope_sha256 =
                          NEW.user_scope_sha256
                      AND manifest.role_version = NEW.role_version
                      AND manifest.node_id = NEW.node_id
                      AND manifest.device_id = NEW.device_id
                      AND manifest.generation_id =
                          NEW.active_generation_id
                      AND manifest.integrity_state = 'verified')
                THEN RAISE(
                    ROLLBACK,
                    'edge runtime active generation must be verified')
            END;
            SELECT CASE
                WHEN NEW.last_download_receipt_id IS NOT NULL
                 AND NOT EXISTS (
                    SELECT 1
                    FROM edge_cache_download_receipts AS receipt
                    WHERE receipt.receipt_id =
                          NEW.last_download_receipt_id
                      AND receipt.bundle_type = NEW.bundle_type
                      AND receipt.business_id = NEW.business_id
                      AND receipt.branch_id = NEW.branch_id
                      AND receipt.user_scope_sha256 =
                          NEW.user_scope_sha256
                      AND receipt.role_version = NEW.role_version
                      AND receipt.node_id = NEW.node_id
                      AND receipt.device_id = NEW.device_id)
                THEN RAISE(
                    ROLLBACK,
                    'edge runtime receipt scope mismatch')
            END;
        END
        """;

    /// <summary>
    /// Marker id for the stage whose bundle type 'pos-inventory-order-lifecycle-catalog-v2' appears
    /// in the four constants below.
    /// </summary>
    internal const string InventoryLifecycleCatalogBundleMigrationId =
        "20260823_0080_hybrid_edge_inventory_lifecycle_catalog_bundle_cache";

    private const string InventoryLifecycleCatalogMigrationSuffix =
        "_inventory_lifecycle_catalog_0080";

    /// <summary>
    /// Anchor for inventory authority in the bundle_type allowlist. The trailing comma separates it
    /// from the size clause, where the name is followed by ' AND', so this text matches only the
    /// list entry.
    /// </summary>
    private const string ExistingInventoryAuthorityBundleType = """
        'pos-inventory-authority-v1',
        """;

    /// <summary>
    /// Allowlist replacement that inserts the lifecycle catalog type right after inventory
    /// authority and keeps the trailing comma, so the next listed type still follows a comma.
    /// </summary>
    private const string InventoryLifecycleCatalogBundleType = """
        'pos-inventory-authority-v1',
                            'pos-inventory-order-lifecycle-catalog-v2',
        """;

    /// <summary>
    /// Anchor for the inventory authority size clause, from its opening parenthesis to AND. Only
    /// that clause uses the single-type equality form for this name.
    /// </summary>
    private const string ExistingInventoryAuthorityPayloadConstraint = """
        (bundle_type = 'pos-inventory-authority-v1' AND
        """;

    /// <summary>
    /// Turns that clause into an IN list, so the lifecycle catalog shares the 16842752-byte cap
    /// with inventory authority. Without this, an admitted type matching no size clause would make
    /// every ciphertext CHECK for it fail.
    /// </summary>
    private const string InventoryLifecycleCatalogPayloadConstraint = """
        (bundle_type IN (
                                    'pos-inventory-authority-v1',
                                    'pos-inventory-order-lifecycle-catalog-v2') AND
        """;

    /// <summary>
    /// Marker ids for the three earliest cache stages. BranchScopeMigrationId is the one
    /// RebuildAsBranchScopedEncryptedCacheAsync records.
    /// </summary>
    internal const string MigrationId = "20260730_0032_hybrid_edge_bundle_cache";
    internal const string EncryptionMigrationId =
        "20260730_0033_hybrid_edge_bundle_cache_encryption";
    internal const string BranchScopeMigrationId =
        "20260730_0034_hybrid_edge_bundle_cache_branch_scope";

    /// <summary>
    /// Encrypted cache with one row per bundle type, business, branch, user scope and role version,
    /// so a second insert for an existing scope violates the key. bundle_type is free-form within a
    /// pattern: 1 to 128 characters, starting with a lowercase letter and using only a-z, 0-9 and
    /// '-'. Encryption version is 1, and ciphertext may reach 100663296 bytes (96 MiB). The text
    /// holds two statements, the table and its expiry index, and ExecuteNonQueryAsync runs both in
    /// one command.
    /// </summary>
    private const string CreateBranchScopedEncryptedSchemaSql = """
        CREATE TABLE edge_cache_entries (
            bundle_type TEXT NOT NULL
                CHECK (
                    length(bundle_type) BETWEEN 1 AND 128 AND
                    bundle_type = lower(bundle_type) AND
                    substr(bundle_type, 1, 1) GLOB '[a-z]' AND
                    bundle_type NOT GLOB '*[^a-z0-9-]*'),
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            branch_id INTEGER NOT NULL CHECK (branch_id >= 0),
            user_scope_sha256 TEXT NOT NULL
                CHECK (
                    length(user_scope_sha256) = 64 AND
                    user_scope_sha256 = lower(user_scope_sha256) AND
                    user_scope_sha256 NOT GLOB '*[^0-9a-f]*'),
            role_version INTEGER NOT NULL CHECK (role_version > 0),
            contract_version INTEGER NOT NULL CHECK (contract_version > 0),
            snapshot_version TEXT NOT NULL
                CHECK (length(snapshot_version) BETWEEN 1 AND 128),
            issued_at_utc TEXT NOT NULL
                CHECK (
                    length(issued_at_utc) = 28 AND
                    issued_at_utc GLOB
                        '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(substr(issued_at_utc, 1, 19) || 'Z') IS NOT NULL),
            fresh_until_utc TEXT NOT NULL
                CHECK (
                    length(fresh_until_utc) = 28 AND
                    fresh_until_utc GLOB
                        '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(substr(fresh_until_utc, 1, 19) || 'Z') IS NOT NULL AND
                    fresh_until_utc > issued_at_utc),
            stale_until_utc TEXT NOT NULL
                CHECK (
                    length(stale_until_utc) = 28 AND
                    stale_until_utc GLOB
                        '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(substr(stale_until_utc, 1, 19) || 'Z') IS NOT NULL AND
                    stale_until_utc >= fresh_until_utc),
            payload_sha256 TEXT NOT NULL
                CHECK (
                    length(payload_sha256) = 64 AND
                    payload_sha256 = lower(payload_sha256) AND
                    payload_sha256 NOT GLOB '*[^0-9a-f]*'),
            signing_key_id TEXT NOT NULL
                CHECK (
                    length(signing_key_id) BETWEEN 1 AND 80 AND
                    signing_key_id = lower(signing_key_id) AND
                    signing_key_id NOT GLOB '*[^a-z0-9._-]*'),
            response_etag TEXT NOT NULL
                CHECK (
                    length(response_etag) = 66 AND
                    substr(response_etag, 1, 1) = '"' AND
                    substr(response_etag, 66, 1) = '"'),
            response_sha256 TEXT NOT NULL
                CHECK (
                    length(response_sha256) = 64 AND
                    response_sha256 = lower(response_sha256) AND
                    response_sha256 NOT GLOB '*[^0-9a-f]*' AND
                    response_etag = '"' || response_sha256 || '"'),
            encryption_version INTEGER NOT NULL
                CHECK (encryption_version = 1),
            response_nonce BLOB NOT NULL
                CHECK (
                    typeof(response_nonce) = 'blob' AND
                    length(response_nonce) = 12),
            response_tag BLOB NOT NULL
                CHECK (
                    typeof(response_tag) = 'blob' AND
                    length(response_tag) = 16),
            response_ciphertext BLOB NOT NULL
                CHECK (
                    typeof(response_ciphertext) = 'blob' AND
                    length(response_ciphertext) BETWEEN 1 AND 100663296),
            verified_at_utc TEXT NOT NULL
                CHECK (
                    length(verified_at_utc) = 28 AND
                    verified_at_utc GLOB
                        '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(substr(verified_at_utc, 1, 19) || 'Z') IS NOT NULL),
            PRIMARY KEY (
                bundle_type,
                business_id,
                branch_id,
                user_scope_sha256,
                role_version)
        );

        CREATE INDEX ix_edge_cache_entries_expiry
        ON edge_cache_entries (
            stale_until_utc,
            issued_at_utc,
            bundle_type,
            business_id,
            branch_id,
            user_scope_sha256,
            role_version);
        """;

    /// <summary>
    /// Same encrypted layout without branch_id, keyed by bundle type, business, user scope and role
    /// version, so it holds one row per user scope and role across all branches of a business. Its
    /// expiry index omits the branch as well.
    /// </summary>
    private const string CreateEncryptedSchemaWithoutBranchSql = """
        CREATE TABLE edge_cache_entries (
            bundle_type TEXT NOT NULL
                CHECK (
                    length(bundle_type) BETWEEN 1 AND 128 AND
                    bundle_type = lower(bundle_type) AND
                    substr(bundle_type, 1, 1) GLOB '[a-z]' AND
                    bundle_type NOT GLOB '*[^a-z0-9-]*'),
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            user_scope_sha256 TEXT NOT NULL
                CHECK (
                    length(user_scope_sha256) = 64 AND
                    user_scope_sha256 = lower(user_scope_sha256) AND
                    user_scope_sha256 NOT GLOB '*[^0-9a-f]*'),
            role_version INTEGER NOT NULL CHECK (role_version > 0),
            contract_version INTEGER NOT NULL CHECK (contract_version > 0),
            snapshot_version TEXT NOT NULL
                CHECK (length(snapshot_version) BETWEEN 1 AND 128),
            issued_at_utc TEXT NOT NULL
                CHECK (
                    length(issued_at_utc) = 28 AND
                    issued_at_utc GLOB
                        '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(substr(issued_at_utc, 1, 19) || 'Z') IS NOT NULL),
            fresh_until_utc TEXT NOT NULL
                CHECK (
                    length(fresh_until_utc) = 28 AND
                    fresh_until_utc GLOB
                        '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(substr(fresh_until_utc, 1, 19) || 'Z') IS NOT NULL AND
                    fresh_until_utc > issued_at_utc),
            stale_until_utc TEXT NOT NULL
                CHECK (
                    length(stale_until_utc) = 28 AND
                    stale_until_utc GLOB
                        '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(substr(stale_until_utc, 1, 19) || 'Z') IS NOT NULL AND
                    stale_until_utc >= fresh_until_utc),
            payload_sha256 TEXT NOT NULL
                CHECK (
                    length(payload_sha256) = 64 AND
                    payload_sha256 = lower(payload_sha256) AND
                    payload_sha256 NOT GLOB '*[^0-9a-f]*'),
            signing_key_id TEXT NOT NULL
                CHECK (
                    length(signing_key_id) BETWEEN 1 AND 80 AND
                    signing_key_id = lower(signing_key_id) AND
                    signing_key_id NOT GLOB '*[^a-z0-9._-]*'),
            response_etag TEXT NOT NULL
                CHECK (
                    length(response_etag) = 66 AND
                    substr(response_etag, 1, 1) = '"' AND
                    substr(response_etag, 66, 1) = '"'),
            response_sha256 TEXT NOT NULL
                CHECK (
                    length(response_sha256) = 64 AND
                    response_sha256 = lower(response_sha256) AND
                    response_sha256 NOT GLOB '*[^0-9a-f]*' AND
                    response_etag = '"' || response_sha256 || '"'),
            encryption_version INTEGER NOT NULL
                CHECK (encryption_version = 1),
            response_nonce BLOB NOT NULL
                CHECK (
                    typeof(response_nonce) = 'blob' AND
                    length(response_nonce) = 12),
            response_tag BLOB NOT NULL
                CHECK (
                    typeof(response_tag) = 'blob' AND
                    length(response_tag) = 16),
            response_ciphertext BLOB NOT NULL
                CHECK (
                    typeof(response_ciphertext) = 'blob' AND
                    length(response_ciphertext) BETWEEN 1 AND 100663296),
            verified_at_utc TEXT NOT NULL
                CHECK (
                    length(verified_at_utc) = 28 AND
                    verified_at_utc GLOB
                        '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(substr(verified_at_utc, 1, 19) || 'Z') IS NOT NULL),
            PRIMARY KEY (
                bundle_type,
                business_id,
                user_scope_sha256,
                role_version)
        );

        CREATE INDEX ix_edge_cache_entries_expiry
        ON edge_cache_entries (
            stale_until_utc,
            issued_at_utc,
            bundle_type,
            business_id,
            user_scope_sha256,
            role_version);
        """;

    /// <summary>
    /// Marker id for the payment stage. EnsurePaymentBundleMigrationAsync returns early once it is
    /// recorded.
    /// </summary>
    internal const string PaymentBundleMigrationId =
        "20260803_0044_hybrid_edge_payment_bundle_cache";

    /// <summary>
    /// Appended to each generation table name when RenameHistoricalGenerationTablesAsync moves the
    /// old tables aside. DropHistoricalGenerationTablesAsync reuses it, so both refer to the same
    /// names. Example: edge_cache_entries becomes edge_cache_entries_payment_bundle_0044.
    /// </summary>
    private const string PaymentMigrationSuffix =
        "_payment_bundle_0044";

    internal const string PaymentRefundCurrentBundleMigrationId =
        "20260823_0079_hybrid_edge_payment_refund_current_bundle_cache";

    /// <summary>
    /// Marker id that ReadPaymentReversalTargetMarkerCountAsync counts directly, inside a
    /// transaction.
    /// </summary>
    internal const string PaymentReversalTargetBundleMigrationId =
        "20260805_0072_hybrid_edge_payment_reversal_target_bundle_cache";

    private const string PaymentReversalTargetMigrationSuffix =
        "_payment_reversal_target_bundle_0072";

    internal const string PaymentReversalTargetsV2BundleMigrationId =
        "20260806_0073_hybrid_edge_payment_reversal_targets_v2_bundle_cache";

    private const string PaymentReversalTargetsV2MigrationSuffix =
        "_payment_reversal_targets_v2_bundle_0073";

    /// <summary>
    /// Marker id for the stage whose bundle type 'pos-payment-reversal-targets-v3' appears in the
    /// six sequence constants below.
    /// </summary>
    internal const string PaymentReversalTargetsV3BundleMigrationId =
        "20260816_0077_hybrid_edge_payment_reversal_targets_v3_bundle_cache";

    private const string PaymentReversalTargetsV3MigrationSuffix =
        "_payment_reversal_targets_v3_bundle_0077";

    /// <summary>
    /// Anchor for reversal-targets v2 in the allowlist. It includes the following discount-ledger
    /// line, so it matches the list entry and not the size clause, where v2 is followed by ') AND'.
    /// </summary>
    private const string ExistingBundleTypeSequence = """
        'pos-payment-reversal-targets-v2',
                    'pos-discount-ledger-v1',
        """;

    /// <summary>
    /// Replacement that inserts 'pos-payment-reversal-targets-v3' between v2 and the discount
    /// ledger, keeping list order and commas.
    /// </summary>
    private const string V3BundleTypeSequence = """
        'pos-payment-reversal-targets-v2',
                    'pos-payment-reversal-targets-v3',
                    'pos-discount-ledger-v1',
        """;

    /// <summary>
    /// Anchor for the end of the 2 MiB ciphertext group. Because it carries the
    /// length(response_ciphertext) test, it matches entry SQL only; receipt SQL tests
    /// response_bytes instead.
    /// </summary>
    private const string ExistingEntrySizeSequence = """
        'pos-payment-reversal-targets-v2') AND
                         length(response_ciphertext) <= 2097152) OR
        """;

    /// <summary>
    /// Adds v3 to that group, so a v3 ciphertext gets the same 2097152-byte cap as v1 and v2.
    /// </summary>
    private const string V3EntrySizeSequence = """
        'pos-payment-reversal-targets-v2',
                            'pos-payment-reversal-targets-v3') AND
                         length(response_ciphertext) <= 2097152) OR
        """;

    /// <summary>
    /// Receipt counterpart of the entry-size anchor, matching the response_bytes form of the same 2
    /// MiB group.
    /// </summary>
    private const string ExistingReceiptSizeSequence = """
        'pos-payment-reversal-targets-v2') AND
                             response_bytes <= 2097152) OR
        """;

    /// <summary>
    /// Adds v3 to the receipt size group. Example: a v3 receipt of 2097153 bytes still fails this
    /// clause.
    /// </summary>
    private const string V3ReceiptSizeSequence = """
        'pos-payment-reversal-targets-v2',
                                'pos-payment-reversal-targets-v3') AND
                             response_bytes <= 2097152) OR
        """;

    /// <summary>
    /// Marker id for the payment-state read stage, whose schema objects the refund-current stage
    /// starts from.
    /// </summary>
    internal const string PaymentStateReadBundleMigrationId =
        "20260822_0078_hybrid_edge_payment_state_read_bundle_cache";

    private const string PaymentStateReadMigrationSuffix =
        "_payment_state_read_bundle_0078";

    /// <summary>
    /// Allowlist entry that AddPaymentRefundCurrentBundleType uses both as a precondition and as
    /// its replacement anchor. Because of the trailing comma, only occurrences followed by another
    /// item match; a 'pos-payment-state-read-v1' that ends a list stays unchanged.
    /// </summary>
    private const string PaymentStateReadBundleType = """
        'pos-payment-state-read-v1',
        """;

    private const string PaymentsReadBundleType = """
        'pos-payments-read-v1',
        """;

    internal const string PosFloorV3BundleMigrationId =
        "20260806_0074_hybrid_edge_pos_floor_v3_bundle_cache";

    private const string PosFloorV3MigrationSuffix =
        "_pos_floor_v3_bundle_0074";


    private const string EntriesTable = "edge_cache_entries";

    /// <summary>
    /// The payment stage: the generation schema with the payment policy and open-orders bundles
    /// admitted, each capped at 2 MiB. The manifest bundle column stays unconstrained until the
    /// reversal-target stage.
    /// </summary>
    private static GenerationSchemaObject[] PaymentGenerationSchemaObjects =>
        GenerationSchemaObjects.Select(item => item with
        {
            Sql = item.Name switch
            {
                "edge_cache_entries" => ReplaceTextExactlyOnce(
                    AddPaymentBundleTypes(item.Sql),
                    "length(response_ciphertext) <= 16777216)",
                    "length(response_ciphertext) <= 16777216) OR\n" +
                    "                        (bundle_type = 'pos-payment-policy-v1' AND\n" +
                    "                         length(response_ciphertext) <= 2097152) OR\n" +
                    "                        (bundle_type = 'pos-payment-open-orders-v1' AND\n" +
                    "                         length(response_ciphertext) <= 2097152)"),
                "edge_cache_download_receipts" => ReplaceTextExactlyOnce(
                    AddPaymentBundleTypes(item.Sql),
                    "            response_bytes BETWEEN 0 AND 16777216),",
                    "            (response_bytes BETWEEN 0 AND 16777216 AND (\n" +
                    "                            bundle_type NOT IN (\n" +
                    "                                'pos-payment-policy-v1',\n" +
                    "                                'pos-payment-open-orders-v1') OR\n" +
                    "                            (bundle_type =\n" +
                    "                                'pos-payment-policy-v1' AND\n" +
                    "                             response_bytes <= 2097152) OR\n" +
                    "                            (bundle_type =\n" +
                    "                                'pos-payment-open-orders-v1' AND\n" +
                    "                             response_bytes <= 2097152)))),"),
                "edge_runtime_state" => AddPaymentBundleTypes(item.Sql),
                _ => item.Sql
            }
        }).ToArray();

    /// <summary>
    /// The reversal-target stage: the payment stage with the reversal-targets and discount-ledger
    /// bundles admitted and the manifest bundle column constrained to the full allowlist.
    /// </summary>
    private static GenerationSchemaObject[] PaymentReversalTargetGenerationSchemaObjects =>
        PaymentGenerationSchemaObjects.Select(item => item with
        {
            Sql = item.Name switch
            {
                "edge_cache_entries" => ReplaceTextExactlyOnce(
                    ExpandPaymentReversalTargetBundleTypes(item.Sql),
                    "(bundle_type = 'pos-payment-open-orders-v1' AND\n" +
                    "                         length(response_ciphertext) <= 2097152)",
                    "(bundle_type = 'pos-payment-open-orders-v1' AND\n" +
                    "                         length(response_ciphertext) <= 2097152) OR\n" +
                    "                        (bundle_type = 'pos-payment-reversal-targets-v1' AND\n" +
                    "                         length(response_ciphertext) <= 2097152) OR\n" +
                    "                        (bundle_type = 'pos-discount-ledger-v1' AND\n" +
                    "                         length(response_ciphertext) <= 2162688)"),
                "edge_cache_download_receipts" => ExpandPaymentReversalTargetReceiptSchema(item.Sql),
                "edge_cache_manifests" => ConstrainPaymentReversalTargetManifestSchema(item.Sql),
                "edge_runtime_state" => ExpandPaymentReversalTargetBundleTypes(item.Sql),
                _ => item.Sql
            }
        }).ToArray();

    /// <summary>
    /// The refund-current stage: the payment-state read schema with the order refund-intent bundle
    /// admitted next to the payment-state read bundle, in the same size group.
    /// </summary>
    private static GenerationSchemaObject[] PaymentRefundCurrentGenerationSchemaObjects =>
        PaymentStateReadGenerationSchemaObjects.Select(item => item with
        {
            Sql = item.Name is "edge_cache_entries" or "edge_cache_download_receipts"
                    or "edge_cache_manifests" or "edge_runtime_state"
                ? AddPaymentRefundCurrentBundleType(item.Sql)
                : item.Sql
        }).ToArray();

    /// <summary>
    /// Appends the payment policy and open-orders types to an allowlist ending with 'pos-floor-v2'.
    /// The anchor keeps the closing '))', so it matches the allowlist and not the size clause,
    /// where floor-v2 is followed by ') AND'. Example: ...'pos-floor-v2')) becomes
    /// ...'pos-floor-v2', 'pos-payment-policy-v1', 'pos-payment-open-orders-v1')), with each new
    /// item on its own line indented 20 spaces.
    /// </summary>
    private static string AddPaymentBundleTypes(string sql) => ReplaceTextExactlyOnce(
        sql,
        "'pos-floor-v2'))",
        "'pos-floor-v2',\n                    'pos-payment-policy-v1',\n                    'pos-payment-open-orders-v1'))");

    /// <summary>
    /// Adds 'pos-order-refund-intent-v1' after every occurrence of the payment-state read entry in
    /// the given SQL. string.Replace rewrites every match, not just one, so the new type lands in
    /// the allowlist and in any size group where the anchor text occurs.
    /// </summary>
    private static string AddPaymentRefundCurrentBundleType(string sql)
    {
        // The predecessor must already contain the payment-state read entry and must not yet name
        // the refund-intent type. Running this over text that was already upgraded therefore
        // throws instead of listing the type twice.
        if (!sql.Contains(PaymentStateReadBundleType, StringComparison.Ordinal) ||
            sql.Contains("'pos-order-refund-intent-v1'", StringComparison.Ordinal))
        {
            // Raised as InvalidDataException, the exception this class uses whenever stored or
            // derived schema is not the expected shape.
            throw new InvalidDataException("The payment refund-current cache predecessor schema drifted.");
        }

        // Ordinal matching keeps the comparison byte-exact. Example: 'pos-payment-state-read-v1',
        // becomes that same entry, then a new line indented 20 spaces holding
        // 'pos-order-refund-intent-v1', so a comma still precedes whatever item followed.
        return sql.Replace(
            PaymentStateReadBundleType,
            "'pos-payment-state-read-v1',\n                    'pos-order-refund-intent-v1',",
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Payment bundle migration: rebuilds the generation tables in the payment stage when its
    /// marker is absent.
    /// </summary>
    private static async Task EnsurePaymentBundleMigrationAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        if (await HasMigrationAsync(connection, PaymentBundleMigrationId, cancellationToken)
                .ConfigureAwait(false))
        {
            return;
        }

        // The rebuild is passed as a delegate, so it starts only after foreign keys are off and
        // legacy rename is on. The flags are restored whether it succeeds, fails or is cancelled.
        await WithGenerationRebuildPragmasAsync(
                connection,
                () => RebuildPaymentBundleCacheAsync(connection, cancellationToken),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Refund-current bundle migration: rebuilds the generation tables from the payment-state read
    /// stage when its marker is absent.
    /// </summary>
    private static async Task EnsurePaymentRefundCurrentBundleMigrationAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Same pattern keyed by the refund-current marker, so this stage is skipped or run
        // independently of the payment stage.
        if (await HasMigrationAsync(connection, PaymentRefundCurrentBundleMigrationId, cancellationToken)
                .ConfigureAwait(false))
        {
            return;
        }

        await WithGenerationRebuildPragmasAsync(
                connection,
                () => RebuildPaymentRefundCurrentBundleCacheAsync(connection, cancellationToken),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Table rebuilds run with foreign keys off and legacy rename on, so renaming and dropping the
    /// old tables neither cascades nor rewrites other tables' references. Both flags are set
    /// outside the rebuild's transaction, where SQLite honours them, and restored afterwards.
    /// </summary>
    private static async Task WithGenerationRebuildPragmasAsync(
        SqliteConnection connection,
        Func<Task> rebuild,
        CancellationToken cancellationToken)
    {
        // Original values are captured first so the finally block can put back exactly what the
        // caller had, rather than forcing foreign keys on for a connection that had them off.
        var foreignKeysEnabled = await ReadPragmaFlagAsync(connection, "foreign_keys", cancellationToken)
            .ConfigureAwait(false);
        var legacyAlterTableEnabled = await ReadPragmaFlagAsync(connection, "legacy_alter_table", cancellationToken)
            .ConfigureAwait(false);
        try
        {
            // If either SetPragmaFlagAsync call throws, the finally block still restores both
            // captured values before the exception leaves.
            await SetPragmaFlagAsync(connection, "foreign_keys", false, cancellationToken).ConfigureAwait(false);
            await SetPragmaFlagAsync(connection, "legacy_alter_table", true, cancellationToken).ConfigureAwait(false);
            // An exception from rebuild() reaches the caller only after both flags are restored.
            await rebuild().ConfigureAwait(false);
        }
        finally
        {
            // Nested try/finally: if restoring legacy_alter_table throws, foreign_keys is still
            // restored. Both restores pass CancellationToken.None, so a cancelled rebuild cannot
            // leave the connection with foreign keys off.
            try
            {
                await SetPragmaFlagAsync(connection, "legacy_alter_table", legacyAlterTableEnabled, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            finally
            {
                await SetPragmaFlagAsync(connection, "foreign_keys", foreignKeysEnabled, CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Runs SQL text as one command on the given transaction, or on none when it is null.
    /// Microsoft.Data.Sqlite executes each statement of the text in turn, which the two-statement
    /// schema constants rely on. The library rejects a command whose Transaction does not match a
    /// transaction open on the connection, so callers inside a transaction must pass it.
    /// </summary>
    private static async Task ExecuteNonQueryAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string sql,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // With a null transaction the connection is in autocommit mode, so each statement in a
        // multi-statement text commits on its own.
        command.Transaction = transaction;
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// True when the marker is recorded once; a repeated marker is ambiguous and throws. A ledger
    /// that does not exist yet holds no marker.
    /// </summary>
    private static async Task<bool> HasMigrationAsync(
        SqliteConnection connection,
        string migrationId,
        CancellationToken cancellationToken)
    {
        // The command is reused for both queries and never gets a Transaction, so this must run
        // while no transaction is open on the connection.
        await using var command = connection.CreateCommand();
        // Checking sqlite_schema first lets a fresh database with no ledger table report every
        // stage as unapplied instead of failing on the missing table.
        command.CommandText =
            "SELECT EXISTS (SELECT 1 FROM sqlite_schema WHERE type = 'table' AND name = 'schema_migrations');";
        if (Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 0)
        {
            return false;
        }

        // A count rather than EXISTS is used so duplicate rows for one id can be detected.
        command.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE id = $migrationId;";
        command.Parameters.AddWithValue("$migrationId", migrationId);
        // Example: no row for the id returns false, one returns true, and two throws rather than
        // guessing whether the stage ran.
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) switch
        {
            0 => false,
            1 => true,
            _ => throw new InvalidDataException("The edge-cache migration marker is ambiguous.")
        };
    }

    /// <summary>
    /// Returns the raw number of reversal-target markers, skipping HasMigrationAsync's
    /// table-existence check and its 0/1 mapping. It can run inside a transaction.
    /// schema_migrations must already exist or the query fails, and
    /// EnsureUnappliedOrExactlyAppliedMarkerCount judges the result.
    /// </summary>
    private static async Task<long> ReadPaymentReversalTargetMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE id = $migrationId;";
        command.Parameters.AddWithValue("$migrationId", PaymentReversalTargetBundleMigrationId);
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Accepts only 0 (stage not applied) or 1 (applied once). Any other count, such as 2 from a
    /// duplicated marker, throws.
    /// </summary>
    private static void EnsureUnappliedOrExactlyAppliedMarkerCount(long markerCount)
    {
        if (markerCount is not (0 or 1))
        {
            throw new InvalidDataException("The edge-cache migration marker count is ambiguous.");
        }
    }

    /// <summary>
    /// The payment stage must be complete and recorded before the reversal-target rebuild.
    /// </summary>
    private static async Task ValidatePaymentSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Reads the live generation objects inside the caller's transaction, so earlier changes in
        // that transaction are visible. It hands them to ValidateGenerationSchemaObjects together
        // with the payment stage derived from GenerationSchemaObjects.
        ValidateGenerationSchemaObjects(
            await ReadGenerationSchemaObjectsAsync(connection, transaction, cancellationToken).ConfigureAwait(false),
            PaymentGenerationSchemaObjects,
            requireComplete: true);
    }

    private static async Task ValidatePaymentReversalTargetSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Same check against the reversal-target stage. That stage is itself derived from the
        // payment stage, so changing either stage's text changes what this expects.
        ValidateGenerationSchemaObjects(
            await ReadGenerationSchemaObjectsAsync(connection, transaction, cancellationToken).ConfigureAwait(false),
            PaymentReversalTargetGenerationSchemaObjects,
            requireComplete: true);
    }

    /// <summary>
    /// Counts rows per named table inside the given transaction and returns them keyed by exact,
    /// case-sensitive name. A name passed twice keeps its last count.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, long>> ReadGenerationTableRowCountsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IEnumerable<string> tableNames,
        CancellationToken cancellationToken)
    {
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        // Each table gets its own command, disposed at the end of its iteration.
        foreach (var table in tableNames)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The names come from the fixed generation table list.
            command.CommandText = $"SELECT COUNT(*) FROM {table};";
            counts[table] = Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
        }

        return counts;
    }

    /// <summary>
    /// A rebuild copies every row: each table must hold exactly as many rows as before.
    /// </summary>
    private static async Task EnsurePaymentMigrationRowCountsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyDictionary<string, long> expectedRowCounts,
        CancellationToken cancellationToken)
    {
        // Recounts exactly the tables named in the expected map. The expected counts must
        // therefore be taken earlier in the same transaction, from tables with the same names.
        var actual = await ReadGenerationTableRowCountsAsync(
                connection,
                transaction,
                expectedRowCounts.Keys,
                cancellationToken)
            .ConfigureAwait(false);
        // Example: 5 entries and 5 manifests before, 5 entries and 4 manifests after, throws; one
        // table's mismatch is enough. actual holds every key because it was built from the same
        // key list.
        if (expectedRowCounts.Any(pair => actual[pair.Key] != pair.Value))
        {
            throw new InvalidDataException("The edge-cache rebuild did not copy every generation row.");
        }
    }

    /// <summary>
    /// Drops the indexes and triggers of the generation tables, so they neither move with a
    /// renamed table nor clash with the rebuilt ones.
    /// </summary>
    private static async Task DropHistoricalGenerationSecondaryObjectsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Names are collected first and dropped only after the reader is disposed, so no DROP runs
        // while the query over sqlite_schema is still open.
        var objects = new List<(string Type, string Name)>();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // sql IS NOT NULL excludes the automatic indexes SQLite creates for PRIMARY KEY and
            // UNIQUE constraints; those cannot be dropped and belong to their table. ORDER BY type
            // DESC drops triggers before indexes. Table names enter the IN list as single-quoted
            // SQL literals.
            command.CommandText = $"""
                SELECT type, name FROM sqlite_schema
                WHERE type IN ('index', 'trigger') AND sql IS NOT NULL
                  AND tbl_name IN ({string.Join(", ", GenerationTableNames.Select(static name => $"'{name}'"))})
                ORDER BY type DESC, name;
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                objects.Add((reader.GetString(0), reader.GetString(1)));
            }
        }

        foreach (var item in objects)
        {
            // Builds DROP TRIGGER or DROP INDEX from the stored type and quotes the name as an
            // identifier, doubling any embedded double quote, so an unusual name still yields
            // valid SQL.
            await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    $"DROP {item.Type.ToUpperInvariant()} \"{item.Name.Replace("\"", "\"\"", StringComparison.Ordinal)}\";",
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Moves each current generation table to its name plus PaymentMigrationSuffix, in
    /// GenerationTableNames order, freeing the original names for the new tables. With legacy
    /// rename on and foreign keys off, foreign key clauses elsewhere keep naming the original
    /// tables, so they bind to the replacements once those exist.
    /// </summary>
    private static async Task RenameHistoricalGenerationTablesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        foreach (var table in GenerationTableNames)
        {
            // Table names come from the fixed list and are interpolated unquoted, so each must be
            // a plain identifier.
            await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    $"ALTER TABLE {table} RENAME TO {table}{PaymentMigrationSuffix};",
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Drops every table carrying PaymentMigrationSuffix, walking GenerationTableNames from last to
    /// first, the reverse of the rename order. Nothing here checks that rows were copied, so
    /// callers must finish copying and recounting first.
    /// </summary>
    private static async Task DropHistoricalGenerationTablesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // The index starts at Length - 1 and stops after 0, so an empty list drops nothing.
        for (var index = GenerationTableNames.Length - 1; index >= 0; index--)
        {
            await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    $"DROP TABLE {GenerationTableNames[index]}{PaymentMigrationSuffix};",
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Turns secure_delete on for the connection and proves it took effect, so freed pages are
    /// overwritten instead of keeping deleted cache content.
    /// </summary>
    private static async Task SetAndVerifySecureDeleteAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // No transaction is attached, so this must run while none is open.
        // RebuildAsBranchScopedEncryptedCacheAsync calls it before BeginTransaction.
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA secure_delete = ON;";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        command.CommandText = "PRAGMA secure_delete;";
        // The read-back must be exactly 1; any other value, including a different secure_delete
        // mode, throws.
        if (Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) != 1)
        {
            throw new InvalidDataException("SQLite secure_delete could not be enabled for the edge cache.");
        }
    }

    /// <summary>
    /// Runs a truncating WAL checkpoint and requires it to complete: not busy, and no frames left
    /// in the log (-1 when the database is not in WAL mode).
    /// </summary>
    private static async Task VerifyWalCheckpointTruncatedAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Fails when no row comes back, when the busy flag is not 0, or when any log frame
        // remains. A database not in WAL mode passes because its frame count is -1.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ||
            reader.GetInt64(0) != 0 ||
            reader.GetInt64(1) > 0)
        {
            throw new InvalidDataException("The edge-cache WAL checkpoint did not truncate.");
        }
    }

    private static async Task<bool> HasColumnAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string columnName,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT EXISTS (SELECT 1 FROM pragma_table_info($table) WHERE name = $column);";
        command.Parameters.AddWithValue("$table", EntriesTable);
        command.Parameters.AddWithValue("$column", columnName);
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 1;
    }

    /// <summary>
    /// The encrypted entry table must carry exactly the expected columns, in order, among those the
    /// list names.
    /// </summary>
    private static async Task ValidateEncryptedSchemaAsync(
        SqliteConnection connection,
        IReadOnlyList<string> expectedColumnNames,
        CancellationToken cancellationToken)
    {
        // The expected list doubles as a filter: only table columns it names are collected, in cid
        // order. Extra columns are ignored, while missing or reordered ones fail. Example:
        // expected [a, b, c] against columns a, x, c, b collects [a, c, b], which differs and
        // throws.
        var expected = expectedColumnNames.ToHashSet(StringComparer.Ordinal);
        var actual = new List<string>();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM pragma_table_info($table) ORDER BY cid;";
        command.Parameters.AddWithValue("$table", EntriesTable);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var name = reader.GetString(0);
            if (expected.Contains(name))
            {
                actual.Add(name);
            }
        }

        // Ordinal comparison of the collected names with the list. A missing table yields an empty
        // sequence, which fails for any non-empty list.
        if (!actual.SequenceEqual(expectedColumnNames, StringComparer.Ordinal))
        {
            throw new InvalidDataException("The encrypted edge-cache schema is not the expected layout.");
        }
    }

    /// <summary>
    /// Rebuilds the encrypted cache with its branch scope. Cached rows are disposable and carry no
    /// branch, so their ciphertext is zeroed and deleted under secure_delete before the table is
    /// recreated and the branch-scope marker recorded.
    /// </summary>
    private static async Task RebuildAsBranchScopedEncryptedCacheAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await SetAndVerifySecureDeleteAsync(connection, cancellationToken).ConfigureAwait(false);
        // deferred: false opens an immediate transaction that takes the write lock up front, so no
        // other writer can act between the data wipe and the schema swap.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            // Overwrites every ciphertext with zeros of the same length, then deletes the rows and
            // drops the index and table. The IF EXISTS forms make the drops no-ops when an object
            // is absent, but the UPDATE and DELETE still require the table to exist.
            await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    """
                    UPDATE edge_cache_entries
                    SET response_ciphertext = zeroblob(length(response_ciphertext));
                    DELETE FROM edge_cache_entries;
                    DROP INDEX IF EXISTS ix_edge_cache_entries_expiry;
                    DROP TABLE IF EXISTS edge_cache_entries;
                    """,
                    cancellationToken)
                .ConfigureAwait(false);
            // Recreates the branch-scoped table and its expiry index inside the same transaction
            // as the wipe.
            await ExecuteNonQueryAsync(connection, transaction, CreateBranchScopedEncryptedSchemaSql, cancellationToken)
                .ConfigureAwait(false);
            // The marker is written in the same transaction, so schema and marker commit together
            // or not at all. A failure before commit leaves the old table and no marker.
            await using (var marker = connection.CreateCommand())
            {
                marker.Transaction = transaction;
                marker.CommandText = """
                    INSERT INTO schema_migrations (id, applied_at_utc)
                    VALUES ($migrationId, $appliedAtUtc);
                    """;
                marker.Parameters.AddWithValue("$migrationId", BranchScopeMigrationId);
                // The applied time is a UTC DateTimeOffset in the round-trip 'O' format.
                marker.Parameters.AddWithValue("$appliedAtUtc", DateTimeOffset.UtcNow.ToString("O"));
                await marker.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Rollback ignores cancellation, so a cancelled rebuild still releases the write lock
            // and keeps the old table; the original exception is then rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
