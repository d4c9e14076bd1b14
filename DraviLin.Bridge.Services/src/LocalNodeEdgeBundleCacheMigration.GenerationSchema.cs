/*
 * Holds the fixed SQLite definitions for a per-scope cache of bundle generations, plus the name
 * lists and check queries kept alongside them. A scope is the tuple of bundle type, business,
 * branch, user_scope_sha256, role version, node and device. edge_cache_entries stores one payload
 * ciphertext per scope and generation. edge_cache_manifests describes each stored generation and
 * cascades away with its entry. edge_cache_download_receipts logs download attempts, and
 * edge_runtime_state keeps one row per scope naming its active generation and last receipt. Column
 * CHECKs, deferred foreign keys, triggers and the row-invariant queries enforce overlapping
 * cross-table rules at different points.
 */
namespace DraviLin.Bridge.Services;

internal static partial class LocalNodeEdgeBundleCacheMigration
{
    /// <summary>
    /// Each entry passes an object kind, a name and the exact CREATE text. Timestamps are
    /// 28-character text in the form yyyy-MM-ddTHH:mm:ss.fffffffZ (4+1+2+1+2+1+2+1+2+1+2+1+7+1).
    /// The GLOB fixes that shape, datetime() on the first 19 characters rejects values such as
    /// month 13, and the fixed width lets fresh_until_utc &gt; issued_at_utc compare as plain text.
    /// Entries reject every UPDATE. A manifest may only move from verified to quarantined, with
    /// identity and content columns unchanged and no runtime row naming it active. A receipt is
    /// inserted as started and then allows one update to a non-started outcome; a committed outcome
    /// needs a verified manifest.
    /// </summary>
    private static readonly GenerationSchemaObject[] GenerationSchemaObjects =
    {
        new GenerationSchemaObject(
            "table",
            "edge_cache_entries",
            "CREATE TABLE edge_cache_entries (\n" +
            "    bundle_type TEXT NOT NULL\n" +
            "        CHECK (bundle_type IN (\n" +
            "            'pos-bootstrap-v1',\n" +
            "            'pos-catalog-v1',\n" +
            "            'pos-floor-v1',\n" +
            "            'pos-floor-v2')),\n" +
            "    business_id INTEGER NOT NULL CHECK (business_id > 0),\n" +
            "    branch_id INTEGER NOT NULL CHECK (branch_id >= 0),\n" +
            "    user_scope_sha256 TEXT NOT NULL\n" +
            "        CHECK (\n" +
            "            length(user_scope_sha256) = 64 AND\n" +
            "            user_scope_sha256 = lower(user_scope_sha256) AND\n" +
            "            user_scope_sha256 NOT GLOB '*[^0-9a-f]*'),\n" +
            "    role_version INTEGER NOT NULL CHECK (role_version > 0),\n" +
            "    node_id TEXT NOT NULL\n" +
            "        CHECK (length(node_id) BETWEEN 1 AND 128),\n" +
            "    device_id TEXT NOT NULL\n" +
            "        CHECK (length(device_id) BETWEEN 1 AND 128),\n" +
            "    generation_id TEXT NOT NULL\n" +
            "        CHECK (\n" +
            "            length(generation_id) = 64 AND\n" +
            "            generation_id = lower(generation_id) AND\n" +
            "            generation_id NOT GLOB '*[^0-9a-f]*'),\n" +
            "    encryption_version INTEGER NOT NULL\n" +
            "        CHECK (encryption_version = 2),\n" +
            "    response_nonce BLOB NOT NULL\n" +
            "        CHECK (\n" +
            "            typeof(response_nonce) = 'blob' AND\n" +
            "            length(response_nonce) = 12),\n" +
            "    response_tag BLOB NOT NULL\n" +
            "        CHECK (\n" +
            "            typeof(response_tag) = 'blob' AND\n" +
            "            length(response_tag) = 16),\n" +
            "    response_ciphertext BLOB NOT NULL\n" +
            "        CHECK (\n" +
            "            typeof(response_ciphertext) = 'blob' AND\n" +
            "            length(response_ciphertext) >= 1 AND\n" +
            "            (\n" +
            "                (bundle_type = 'pos-bootstrap-v1' AND\n" +
            "                 length(response_ciphertext) <= 524288) OR\n" +
            "                (bundle_type IN (\n" +
            "                    'pos-catalog-v1',\n" +
            "                    'pos-floor-v1',\n" +
            "                    'pos-floor-v2') AND\n" +
            "                 length(response_ciphertext) <= 16777216)\n" +
            "            )),\n" +
            "    ciphertext_sha256 TEXT NOT NULL\n" +
            "        CHECK (\n" +
            "            length(ciphertext_sha256) = 64 AND\n" +
            "            ciphertext_sha256 = lower(ciphertext_sha256) AND\n" +
            "            ciphertext_sha256 NOT GLOB '*[^0-9a-f]*'),\n" +
            "    stored_at_utc TEXT NOT NULL\n" +
            "        CHECK (\n" +
            "            length(stored_at_utc) = 28 AND\n" +
            "            stored_at_utc GLOB\n" +
            "                '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND\n" +
            "            datetime(substr(stored_at_utc, 1, 19) || 'Z') IS NOT NULL),\n" +
            "    PRIMARY KEY (\n" +
            "        bundle_type,\n" +
            "        business_id,\n" +
            "        branch_id,\n" +
            "        user_scope_sha256,\n" +
            "        role_version,\n" +
            "        node_id,\n" +
            "        device_id,\n" +
            "        generation_id)\n" +
            ")"),
        new GenerationSchemaObject(
            "table",
            "edge_cache_manifests",
            "CREATE TABLE edge_cache_manifests (\n" +
            "    bundle_type TEXT NOT NULL,\n" +
            "    business_id INTEGER NOT NULL CHECK (business_id > 0),\n" +
            "    branch_id INTEGER NOT NULL CHECK (branch_id >= 0),\n" +
            "    user_scope_sha256 TEXT NOT NULL,\n" +
            "    role_version INTEGER NOT NULL CHECK (role_version > 0),\n" +
            "    node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),\n" +
            "    device_id TEXT NOT NULL CHECK (length(device_id) BETWEEN 1 AND 128),\n" +
            "    generation_id TEXT NOT NULL\n" +
            "        CHECK (\n" +
            "            length(generation_id) = 64 AND\n" +
            "            generation_id = lower(generation_id) AND\n" +
            "            generation_id NOT GLOB '*[^0-9a-f]*'),\n" +
            "    contract_version INTEGER NOT NULL CHECK (contract_version > 0),\n" +
            "    snapshot_version TEXT NOT NULL\n" +
            "        CHECK (length(snapshot_version) BETWEEN 1 AND 128),\n" +
            "    issued_at_utc TEXT NOT NULL\n" +
            "        CHECK (\n" +
            "            length(issued_at_utc) = 28 AND\n" +
            "            issued_at_utc GLOB\n" +
            "                '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND\n" +
            "            datetime(substr(issued_at_utc, 1, 19) || 'Z') IS NOT NULL),\n" +
            "    fresh_until_utc TEXT NOT NULL\n" +
            "        CHECK (\n" +
            "            length(fresh_until_utc) = 28 AND\n" +
            "            fresh_until_utc GLOB\n" +
            "                '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND\n" +
            "            datetime(substr(fresh_until_utc, 1, 19) || 'Z') IS NOT NULL AND\n" +
            "            fresh_until_utc > issued_at_utc),\n" +
            "    stale_until_utc TEXT NOT NULL\n" +
            "        CHECK (\n" +
            "            length(stale_until_utc) = 28 AND\n" +
            "            stale_until_utc GLOB\n" +
            "                '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND\n" +
            "            datetime(substr(stale_until_utc, 1, 19) || 'Z') IS NOT NULL AND\n" +
            "            stale_until_utc >= fresh_until_utc),\n" +
            "    payload_sha256 TEXT NOT NULL\n" +
            "        CHECK (\n" +
            "            length(payload_sha256) = 64 AND\n" +
            "            payload_sha256 = lower(payload_sha256) AND\n" +
            "            payload_sha256 NOT GLOB '*[^0-9a-f]*'),\n" +
            "    signing_key_id TEXT NOT NULL\n" +
            "        CHECK (\n" +
            "            length(signing_key_id) BETWEEN 1 AND 80 AND\n" +
            "            signing_key_id = lower(signing_key_id) AND\n" +
            "            signing_key_id NOT GLOB '*[^a-z0-9._-]*'),\n" +
            "    response_etag TEXT NOT NULL\n" +
            "        CHECK (\n" +
            "            length(response_etag) = 66 AND\n" +
            "            substr(response_etag, 1, 1) = '\"' AND\n" +
            "            substr(response_etag, 66, 1) = '\"'),\n" +
            "    response_sha256 TEXT NOT NULL\n" +
            "        CHECK (\n" +
            "            length(response_sha256) = 64 AND\n" +
            "            response_sha256 = lower(response_sha256) AND\n" +
            "            response_sha256 NOT GLOB '*[^0-9a-f]*' AND\n" +
            "            response_etag = '\"' || response_sha256 || '\"' AND\n" +
            "            generation_id = response_sha256),\n" +
            "    verified_at_utc TEXT NOT NULL\n" +
            "        CHECK (\n" +
            "            length(verified_at_utc) = 28 AND\n" +
            "            verified_at_utc GLOB\n" +
            "                '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND\n" +
            "            datetime(substr(verified_at_utc, 1, 19) || 'Z') IS NOT NULL),\n" +
            "    integrity_state TEXT NOT NULL\n" +
            "        CHECK (integrity_state IN ('verified', 'quarantined')),\n" +
            "    quarantined_at_utc TEXT NULL\n" +
            "        CHECK (\n" +
            "            quarantined_at_utc IS NULL OR\n" +
            "            (\n" +
            "                length(quarantined_at_utc) = 28 AND\n" +
            "                quarantined_at_utc GLOB\n" +
            "                    '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND\n" +
            "                datetime(substr(quarantined_at_utc, 1, 19) || 'Z') IS NOT NULL\n" +
            "            )),\n" +
            "    quarantine_reason TEXT NULL\n" +
            "        CHECK (\n" +
            "            quarantine_reason IS NULL OR\n" +
            "            length(quarantine_reason) BETWEEN 1 AND 256),\n" +
            "    PRIMARY KEY (\n" +
            "        bundle_type,\n" +
            "        business_id,\n" +
            "        branch_id,\n" +
            "        user_scope_sha256,\n" +
            "        role_version,\n" +
            "        node_id,\n" +
            "        device_id,\n" +
            "        generation_id),\n" +
            "    UNIQUE (\n" +
            "        bundle_type,\n" +
            "        business_id,\n" +
            "        branch_id,\n" +
            "        user_scope_sha256,\n" +
            "        role_version,\n" +
            "        node_id,\n" +
            "        device_id,\n" +
            "        issued_at_utc),\n" +
            "    CHECK (\n" +
            "        (integrity_state = 'verified' AND\n" +
            "         quarantined_at_utc IS NULL AND\n" +
            "         quarantine_reason IS NULL) OR\n" +
            "        (integrity_state = 'quarantined' AND\n" +
            "         quarantined_at_utc IS NOT NULL AND\n" +
            "         quarantine_reason IS NOT NULL)),\n" +
            "    FOREIGN KEY (\n" +
            "        bundle_type,\n" +
            "        business_id,\n" +
            "        branch_id,\n" +
            "        user_scope_sha256,\n" +
            "        role_version,\n" +
            "        node_id,\n" +
            "        device_id,\n" +
            "        generation_id)\n" +
            "    REFERENCES edge_cache_entries (\n" +
            "        bundle_type,\n" +
            "        business_id,\n" +
            "        branch_id,\n" +
            "        user_scope_sha256,\n" +
            "        role_version,\n" +
            "        node_id,\n" +
            "        device_id,\n" +
            "        generation_id)\n" +
            "    ON DELETE CASCADE\n" +
            "    DEFERRABLE INITIALLY DEFERRED\n" +
            ")"),
        new GenerationSchemaObject(
            "table",
            "edge_cache_download_receipts",
            "CREATE TABLE edge_cache_download_receipts (\n" +
            "    receipt_id TEXT PRIMARY KEY NOT NULL\n" +
            "        CHECK (length(receipt_id) BETWEEN 1 AND 128),\n" +
            "    bundle_type TEXT NOT NULL\n" +
            "        CHECK (bundle_type IN (\n" +
            "            'pos-bootstrap-v1',\n" +
            "            'pos-catalog-v1',\n" +
            "            'pos-floor-v1',\n" +
            "            'pos-floor-v2')),\n" +
            "    business_id INTEGER NOT NULL CHECK (business_id > 0),\n" +
            "    branch_id INTEGER NOT NULL CHECK (branch_id >= 0),\n" +
            "    user_scope_sha256 TEXT NOT NULL\n" +
            "        CHECK (\n" +
            "            length(user_scope_sha256) = 64 AND\n" +
            "            user_scope_sha256 = lower(user_scope_sha256) AND\n" +
            "            user_scope_sha256 NOT GLOB '*[^0-9a-f]*'),\n" +
            "    role_version INTEGER NOT NULL CHECK (role_version > 0),\n" +
            "    node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),\n" +
            "    device_id TEXT NOT NULL CHECK (length(device_id) BETWEEN 1 AND 128),\n" +
            "    started_at_utc TEXT NOT NULL\n" +
            "        CHECK (\n" +
            "            length(started_at_utc) = 28 AND\n" +
            "            started_at_utc GLOB\n" +
            "                '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND\n" +
            "            datetime(substr(started_at_utc, 1, 19) || 'Z') IS NOT NULL),\n" +
            "    completed_at_utc TEXT NULL\n" +
            "        CHECK (\n" +
            "            completed_at_utc IS NULL OR\n" +
            "            (\n" +
            "                length(completed_at_utc) = 28 AND\n" +
            "                completed_at_utc GLOB\n" +
            "                    '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND\n" +
            "                datetime(substr(completed_at_utc, 1, 19) || 'Z') IS NOT NULL AND\n" +
            "                completed_at_utc >= started_at_utc\n" +
            "            )),\n" +
            "    outcome TEXT NOT NULL\n" +
            "        CHECK (outcome IN (\n" +
            "            'started',\n" +
            "            'not_modified',\n" +
            "            'committed',\n" +
            "            'already_current',\n" +
            "            'ignored_older',\n" +
            "            'verification_rejected',\n" +
            "            'authorization_denied',\n" +
            "            'network_failed',\n" +
            "            'storage_failed',\n" +
            "            'abandoned')),\n" +
            "    requested_etag TEXT NULL\n" +
            "        CHECK (\n" +
            "            requested_etag IS NULL OR\n" +
            "            (\n" +
            "                length(requested_etag) = 66 AND\n" +
            "                substr(requested_etag, 1, 1) = '\"' AND\n" +
            "                substr(requested_etag, 66, 1) = '\"'\n" +
            "            )),\n" +
            "    http_status INTEGER NULL\n" +
            "        CHECK (\n" +
            "            http_status IS NULL OR\n" +
            "            http_status BETWEEN 100 AND 599),\n" +
            "    response_etag TEXT NULL\n" +
            "        CHECK (\n" +
            "            response_etag IS NULL OR\n" +
            "            (\n" +
            "                length(response_etag) = 66 AND\n" +
            "                substr(response_etag, 1, 1) = '\"' AND\n" +
            "                substr(response_etag, 66, 1) = '\"'\n" +
            "            )),\n" +
            "    response_sha256 TEXT NULL\n" +
            "        CHECK (\n" +
            "            response_sha256 IS NULL OR\n" +
            "            (\n" +
            "                length(response_sha256) = 64 AND\n" +
            "                response_sha256 = lower(response_sha256) AND\n" +
            "                response_sha256 NOT GLOB '*[^0-9a-f]*'\n" +
            "            )),\n" +
            "    response_bytes INTEGER NULL\n" +
            "        CHECK (\n" +
            "            response_bytes IS NULL OR\n" +
            "            response_bytes BETWEEN 0 AND 16777216),\n" +
            "    committed_generation_id TEXT NULL\n" +
            "        CHECK (\n" +
            "            committed_generation_id IS NULL OR\n" +
            "            (\n" +
            "                length(committed_generation_id) = 64 AND\n" +
            "                committed_generation_id = lower(committed_generation_id) AND\n" +
            "                committed_generation_id NOT GLOB '*[^0-9a-f]*'\n" +
            "            )),\n" +
            "    failure_code TEXT NULL\n" +
            "        CHECK (\n" +
            "            failure_code IS NULL OR\n" +
            "            length(failure_code) BETWEEN 1 AND 128),\n" +
            "    lease_rotation_observed INTEGER NOT NULL DEFAULT 0\n" +
            "        CHECK (lease_rotation_observed IN (0, 1)),\n" +
            "    CHECK (\n" +
            "        (outcome = 'started' AND completed_at_utc IS NULL) OR\n" +
            "        (outcome <> 'started' AND completed_at_utc IS NOT NULL)),\n" +
            "    CHECK (\n" +
            "        committed_generation_id IS NULL OR\n" +
            "        response_sha256 = committed_generation_id),\n" +
            "    CHECK (\n" +
            "        (outcome = 'committed' AND\n" +
            "         committed_generation_id IS NOT NULL) OR\n" +
            "        (outcome <> 'committed' AND\n" +
            "         committed_generation_id IS NULL)),\n" +
            "    CHECK (\n" +
            "        outcome <> 'committed' OR\n" +
            "        (\n" +
            "            http_status = 200 AND\n" +
            "            response_sha256 IS NOT NULL AND\n" +
            "            response_etag = '\"' || response_sha256 || '\"' AND\n" +
            "            response_bytes > 0 AND\n" +
            "            committed_generation_id = response_sha256 AND\n" +
            "            failure_code IS NULL\n" +
            "        )),\n" +
            "    CHECK (\n" +
            "        outcome NOT IN (\n" +
            "            'verification_rejected',\n" +
            "            'authorization_denied',\n" +
            "            'network_failed',\n" +
            "            'storage_failed',\n" +
            "            'abandoned') OR\n" +
            "        failure_code IS NOT NULL),\n" +
            "    FOREIGN KEY (\n" +
            "        bundle_type,\n" +
            "        business_id,\n" +
            "        branch_id,\n" +
            "        user_scope_sha256,\n" +
            "        role_version,\n" +
            "        node_id,\n" +
            "        device_id,\n" +
            "        committed_generation_id)\n" +
            "    REFERENCES edge_cache_manifests (\n" +
            "        bundle_type,\n" +
            "        business_id,\n" +
            "        branch_id,\n" +
            "        user_scope_sha256,\n" +
            "        role_version,\n" +
            "        node_id,\n" +
            "        device_id,\n" +
            "        generation_id)\n" +
            "    ON DELETE CASCADE\n" +
            "    DEFERRABLE INITIALLY DEFERRED\n" +
            ")"),
        new GenerationSchemaObject(
            "table",
            "edge_runtime_state",
            "CREATE TABLE edge_runtime_state (\n" +
            "    bundle_type TEXT NOT NULL\n" +
            "        CHECK (bundle_type IN (\n" +
            "            'pos-bootstrap-v1',\n" +
            "            'pos-catalog-v1',\n" +
            "            'pos-floor-v1',\n" +
            "            'pos-floor-v2')),\n" +
            "    business_id INTEGER NOT NULL CHECK (business_id > 0),\n" +
            "    branch_id INTEGER NOT NULL CHECK (branch_id >= 0),\n" +
            "    user_scope_sha256 TEXT NOT NULL\n" +
            "        CHECK (\n" +
            "            length(user_scope_sha256) = 64 AND\n" +
            "            user_scope_sha256 = lower(user_scope_sha256) AND\n" +
            "            user_scope_sha256 NOT GLOB '*[^0-9a-f]*'),\n" +
            "    role_version INTEGER NOT NULL CHECK (role_version > 0),\n" +
            "    node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),\n" +
            "    device_id TEXT NOT NULL CHECK (length(device_id) BETWEEN 1 AND 128),\n" +
            "    state TEXT NOT NULL\n" +
            "        CHECK (state IN (\n" +
            "            'empty',\n" +
            "            'ready',\n" +
            "            'invalidated',\n" +
            "            'degraded',\n" +
            "            'quarantined')),\n" +
            "    active_generation_id TEXT NULL\n" +
            "        CHECK (\n" +
            "            active_generation_id IS NULL OR\n" +
            "            (\n" +
            "                length(active_generation_id) = 64 AND\n" +
            "                active_generation_id = lower(active_generation_id) AND\n" +
            "                active_generation_id NOT GLOB '*[^0-9a-f]*'\n" +
            "            )),\n" +
            "    active_revision INTEGER NOT NULL DEFAULT 0\n" +
            "        CHECK (active_revision >= 0),\n" +
            "    active_since_utc TEXT NULL\n" +
            "        CHECK (\n" +
            "            active_since_utc IS NULL OR\n" +
            "            (\n" +
            "                length(active_since_utc) = 28 AND\n" +
            "                active_since_utc GLOB\n" +
            "                    '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND\n" +
            "                datetime(substr(active_since_utc, 1, 19) || 'Z') IS NOT NULL\n" +
            "            )),\n" +
            "    invalidated_at_utc TEXT NULL\n" +
            "        CHECK (\n" +
            "            invalidated_at_utc IS NULL OR\n" +
            "            (\n" +
            "                length(invalidated_at_utc) = 28 AND\n" +
            "                invalidated_at_utc GLOB\n" +
            "                    '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND\n" +
            "                datetime(substr(invalidated_at_utc, 1, 19) || 'Z') IS NOT NULL\n" +
            "            )),\n" +
            "    last_checked_at_utc TEXT NULL\n" +
            "        CHECK (\n" +
            "            last_checked_at_utc IS NULL OR\n" +
            "            (\n" +
            "                length(last_checked_at_utc) = 28 AND\n" +
            "                last_checked_at_utc GLOB\n" +
            "                    '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND\n" +
            "                datetime(substr(last_checked_at_utc, 1, 19) || 'Z') IS NOT NULL\n" +
            "            )),\n" +
            "    last_served_at_utc TEXT NULL\n" +
            "        CHECK (\n" +
            "            last_served_at_utc IS NULL OR\n" +
            "            (\n" +
            "                length(last_served_at_utc) = 28 AND\n" +
            "                last_served_at_utc GLOB\n" +
            "                    '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND\n" +
            "                datetime(substr(last_served_at_utc, 1, 19) || 'Z') IS NOT NULL\n" +
            "            )),\n" +
            "    next_refresh_not_before_utc TEXT NULL\n" +
            "        CHECK (\n" +
            "            next_refresh_not_before_utc IS NULL OR\n" +
            "            (\n" +
            "                length(next_refresh_not_before_utc) = 28 AND\n" +
            "                next_refresh_not_before_utc GLOB\n" +
            "                    '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND\n" +
            "                datetime(substr(next_refresh_not_before_utc, 1, 19) || 'Z') IS NOT NULL\n" +
            "            )),\n" +
            "    updated_at_utc TEXT NOT NULL\n" +
            "        CHECK (\n" +
            "            length(updated_at_utc) = 28 AND\n" +
            "            updated_at_utc GLOB\n" +
            "                '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND\n" +
            "            datetime(substr(updated_at_utc, 1, 19) || 'Z') IS NOT NULL),\n" +
            "    consecutive_failure_count INTEGER NOT NULL DEFAULT 0\n" +
            "        CHECK (consecutive_failure_count >= 0),\n" +
            "    last_download_receipt_id TEXT NULL\n" +
            "        CHECK (\n" +
            "            last_download_receipt_id IS NULL OR\n" +
            "            length(last_download_receipt_id) BETWEEN 1 AND 128),\n" +
            "    reason_code TEXT NULL\n" +
            "        CHECK (\n" +
            "            reason_code IS NULL OR\n" +
            "            length(reason_code) BETWEEN 1 AND 128),\n" +
            "    PRIMARY KEY (\n" +
            "        bundle_type,\n" +
            "        business_id,\n" +
            "        branch_id,\n" +
            "        user_scope_sha256,\n" +
            "        role_version,\n" +
            "        node_id,\n" +
            "        device_id),\n" +
            "    CHECK (\n" +
            "        (state = 'ready' AND active_generation_id IS NOT NULL) OR\n" +
            "        (state IN ('empty', 'quarantined') AND active_generation_id IS NULL) OR\n" +
            "        state IN ('invalidated', 'degraded')),\n" +
            "    CHECK (\n" +
            "        (active_generation_id IS NULL AND active_since_utc IS NULL) OR\n" +
            "        (active_generation_id IS NOT NULL AND active_since_utc IS NOT NULL)),\n" +
            "    FOREIGN KEY (\n" +
            "        bundle_type,\n" +
            "        business_id,\n" +
            "        branch_id,\n" +
            "        user_scope_sha256,\n" +
            "        role_version,\n" +
            "        node_id,\n" +
            "        device_id,\n" +
            "        active_generation_id)\n" +
            "    REFERENCES edge_cache_manifests (\n" +
            "        bundle_type,\n" +
            "        business_id,\n" +
            "        branch_id,\n" +
            "        user_scope_sha256,\n" +
            "        role_version,\n" +
            "        node_id,\n" +
            "        device_id,\n" +
            "        generation_id)\n" +
            "    DEFERRABLE INITIALLY DEFERRED,\n" +
            "    FOREIGN KEY (last_download_receipt_id)\n" +
            "    REFERENCES edge_cache_download_receipts (receipt_id)\n" +
            "    ON DELETE SET NULL\n" +
            "    DEFERRABLE INITIALLY DEFERRED\n" +
            ")"),
        new GenerationSchemaObject(
            "index",
            "ix_edge_cache_entries_scope_stored",
            "CREATE INDEX ix_edge_cache_entries_scope_stored\n" +
            "ON edge_cache_entries (\n" +
            "    bundle_type,\n" +
            "    business_id,\n" +
            "    branch_id,\n" +
            "    user_scope_sha256,\n" +
            "    role_version,\n" +
            "    node_id,\n" +
            "    device_id,\n" +
            "    stored_at_utc,\n" +
            "    generation_id)"),
        new GenerationSchemaObject(
            "index",
            "ix_edge_cache_manifests_scope_integrity_issued",
            "CREATE INDEX ix_edge_cache_manifests_scope_integrity_issued\n" +
            "ON edge_cache_manifests (\n" +
            "    bundle_type,\n" +
            "    business_id,\n" +
            "    branch_id,\n" +
            "    user_scope_sha256,\n" +
            "    role_version,\n" +
            "    node_id,\n" +
            "    device_id,\n" +
            "    integrity_state,\n" +
            "    issued_at_utc DESC,\n" +
            "    generation_id)"),
        new GenerationSchemaObject(
            "index",
            "ix_edge_cache_manifests_expiry_integrity",
            "CREATE INDEX ix_edge_cache_manifests_expiry_integrity\n" +
            "ON edge_cache_manifests (\n" +
            "    stale_until_utc,\n" +
            "    integrity_state,\n" +
            "    fresh_until_utc,\n" +
            "    issued_at_utc)"),
        new GenerationSchemaObject(
            "index",
            "ix_edge_cache_download_receipts_scope_started",
            "CREATE INDEX ix_edge_cache_download_receipts_scope_started\n" +
            "ON edge_cache_download_receipts (\n" +
            "    bundle_type,\n" +
            "    business_id,\n" +
            "    branch_id,\n" +
            "    user_scope_sha256,\n" +
            "    role_version,\n" +
            "    node_id,\n" +
            "    device_id,\n" +
            "    started_at_utc DESC,\n" +
            "    receipt_id)"),
        new GenerationSchemaObject(
            "index",
            "ix_edge_cache_download_receipts_outcome_completed",
            "CREATE INDEX ix_edge_cache_download_receipts_outcome_completed\n" +
            "ON edge_cache_download_receipts (\n" +
            "    outcome,\n" +
            "    completed_at_utc,\n" +
            "    started_at_utc)"),
        new GenerationSchemaObject(
            "index",
            "ix_edge_cache_download_receipts_generation",
            "CREATE INDEX ix_edge_cache_download_receipts_generation\n" +
            "ON edge_cache_download_receipts (\n" +
            "    bundle_type,\n" +
            "    business_id,\n" +
            "    branch_id,\n" +
            "    user_scope_sha256,\n" +
            "    role_version,\n" +
            "    node_id,\n" +
            "    device_id,\n" +
            "    committed_generation_id)\n" +
            "WHERE committed_generation_id IS NOT NULL"),
        new GenerationSchemaObject(
            "index",
            "ix_edge_runtime_state_refresh",
            "CREATE INDEX ix_edge_runtime_state_refresh\n" +
            "ON edge_runtime_state (\n" +
            "    state,\n" +
            "    next_refresh_not_before_utc,\n" +
            "    updated_at_utc)"),
        new GenerationSchemaObject(
            "trigger",
            "trg_edge_cache_entries_no_update",
            "CREATE TRIGGER trg_edge_cache_entries_no_update\n" +
            "BEFORE UPDATE ON edge_cache_entries\n" +
            "BEGIN\n" +
            "    SELECT RAISE(ROLLBACK, 'edge cache entries are immutable');\n" +
            "END"),
        new GenerationSchemaObject(
            "trigger",
            "trg_edge_cache_manifests_guard_update",
            "CREATE TRIGGER trg_edge_cache_manifests_guard_update\n" +
            "BEFORE UPDATE ON edge_cache_manifests\n" +
            "BEGIN\n" +
            "    SELECT CASE\n" +
            "        WHEN NOT (\n" +
            "            OLD.integrity_state = 'verified' AND\n" +
            "            NEW.integrity_state = 'quarantined' AND\n" +
            "            NEW.bundle_type IS OLD.bundle_type AND\n" +
            "            NEW.business_id IS OLD.business_id AND\n" +
            "            NEW.branch_id IS OLD.branch_id AND\n" +
            "            NEW.user_scope_sha256 IS OLD.user_scope_sha256 AND\n" +
            "            NEW.role_version IS OLD.role_version AND\n" +
            "            NEW.node_id IS OLD.node_id AND\n" +
            "            NEW.device_id IS OLD.device_id AND\n" +
            "            NEW.generation_id IS OLD.generation_id AND\n" +
            "            NEW.contract_version IS OLD.contract_version AND\n" +
            "            NEW.snapshot_version IS OLD.snapshot_version AND\n" +
            "            NEW.issued_at_utc IS OLD.issued_at_utc AND\n" +
            "            NEW.fresh_until_utc IS OLD.fresh_until_utc AND\n" +
            "            NEW.stale_until_utc IS OLD.stale_until_utc AND\n" +
            "            NEW.payload_sha256 IS OLD.payload_sha256 AND\n" +
            "            NEW.signing_key_id IS OLD.signing_key_id AND\n" +
            "            NEW.response_etag IS OLD.response_etag AND\n" +
            "            NEW.response_sha256 IS OLD.response_sha256 AND\n" +
            "            NEW.verified_at_utc IS OLD.verified_at_utc AND\n" +
            "            NOT EXISTS (\n" +
            "                SELECT 1\n" +
            "                FROM edge_runtime_state AS runtime\n" +
            "                WHERE runtime.bundle_type = OLD.bundle_type\n" +
            "                  AND runtime.business_id = OLD.business_id\n" +
            "                  AND runtime.branch_id = OLD.branch_id\n" +
            "                  AND runtime.user_scope_sha256 = OLD.user_scope_sha256\n" +
            "                  AND runtime.role_version = OLD.role_version\n" +
            "                  AND runtime.node_id = OLD.node_id\n" +
            "                  AND runtime.device_id = OLD.device_id\n" +
            "                  AND runtime.active_generation_id = OLD.generation_id)\n" +
            "        )\n" +
            "        THEN RAISE(\n" +
            "            ROLLBACK,\n" +
            "            'edge cache manifests only allow inactive verified-to-quarantined transitions')\n" +
            "    END;\n" +
            "END"),
        new GenerationSchemaObject(
            "trigger",
            "trg_edge_cache_download_receipts_guard_insert",
            "CREATE TRIGGER trg_edge_cache_download_receipts_guard_insert\n" +
            "BEFORE INSERT ON edge_cache_download_receipts\n" +
            "BEGIN\n" +
            "    SELECT CASE\n" +
            "        WHEN NEW.outcome <> 'started'\n" +
            "          OR NEW.completed_at_utc IS NOT NULL\n" +
            "          OR NEW.committed_generation_id IS NOT NULL\n" +
            "        THEN RAISE(\n" +
            "            ROLLBACK,\n" +
            "            'edge cache receipts must begin in started state')\n" +
            "    END;\n" +
            "END"),
        new GenerationSchemaObject(
            "trigger",
            "trg_edge_cache_download_receipts_guard_update",
            "CREATE TRIGGER trg_edge_cache_download_receipts_guard_update\n" +
            "BEFORE UPDATE ON edge_cache_download_receipts\n" +
            "BEGIN\n" +
            "    SELECT CASE\n" +
            "        WHEN NOT (\n" +
            "            OLD.outcome = 'started' AND\n" +
            "            NEW.outcome <> 'started' AND\n" +
            "            NEW.receipt_id IS OLD.receipt_id AND\n" +
            "            NEW.bundle_type IS OLD.bundle_type AND\n" +
            "            NEW.business_id IS OLD.business_id AND\n" +
            "            NEW.branch_id IS OLD.branch_id AND\n" +
            "            NEW.user_scope_sha256 IS OLD.user_scope_sha256 AND\n" +
            "            NEW.role_version IS OLD.role_version AND\n" +
            "            NEW.node_id IS OLD.node_id AND\n" +
            "            NEW.device_id IS OLD.device_id AND\n" +
            "            NEW.started_at_utc IS OLD.started_at_utc AND\n" +
            "            NEW.requested_etag IS OLD.requested_etag AND\n" +
            "            (\n" +
            "                NEW.outcome <> 'committed' OR\n" +
            "                EXISTS (\n" +
            "                    SELECT 1\n" +
            "                    FROM edge_cache_manifests AS manifest\n" +
            "                    WHERE manifest.bundle_type = NEW.bundle_type\n" +
            "                      AND manifest.business_id = NEW.business_id\n" +
            "                      AND manifest.branch_id = NEW.branch_id\n" +
            "                      AND manifest.user_scope_sha256 =\n" +
            "                          NEW.user_scope_sha256\n" +
            "                      AND manifest.role_version = NEW.role_version\n" +
            "                      AND manifest.node_id = NEW.node_id\n" +
            "                      AND manifest.device_id = NEW.device_id\n" +
            "                      AND manifest.generation_id =\n" +
            "                          NEW.committed_generation_id\n" +
            "                      AND manifest.integrity_state = 'verified')\n" +
            "            ))\n" +
            "        THEN RAISE(\n" +
            "            ROLLBACK,\n" +
            "            'edge cache receipt permits one started-to-terminal transition')\n" +
            "    END;\n" +
            "END"),
        new GenerationSchemaObject(
            "trigger",
            "trg_edge_runtime_state_guard_insert",
            "CREATE TRIGGER trg_edge_runtime_state_guard_insert\n" +
            "BEFORE INSERT ON edge_runtime_state\n" +
            "BEGIN\n" +
            "    SELECT CASE\n" +
            "        WHEN NEW.active_generation_id IS NOT NULL\n" +
            "         AND NOT EXISTS (\n" +
            "            SELECT 1\n" +
            "            FROM edge_cache_manifests AS manifest\n" +
            "            WHERE manifest.bundle_type = NEW.bundle_type\n" +
            "              AND manifest.business_id = NEW.business_id\n" +
            "              AND manifest.branch_id = NEW.branch_id\n" +
            "              AND manifest.user_scope_sha256 =\n" +
            "                  NEW.user_scope_sha256\n" +
            "              AND manifest.role_version = NEW.role_version\n" +
            "              AND manifest.node_id = NEW.node_id\n" +
            "              AND manifest.device_id = NEW.device_id\n" +
            "              AND manifest.generation_id =\n" +
            "                  NEW.active_generation_id\n" +
            "              AND manifest.integrity_state = 'verified')\n" +
            "        THEN RAISE(\n" +
            "            ROLLBACK,\n" +
            "            'edge runtime active generation must be verified')\n" +
            "    END;\n" +
            "    SELECT CASE\n" +
            "        WHEN NEW.last_download_receipt_id IS NOT NULL\n" +
            "         AND NOT EXISTS (\n" +
            "            SELECT 1\n" +
            "            FROM edge_cache_download_receipts AS receipt\n" +
            "            WHERE receipt.receipt_id =\n" +
            "                  NEW.last_download_receipt_id\n" +
            "              AND receipt.bundle_type = NEW.bundle_type\n" +
            "              AND receipt.business_id = NEW.business_id\n" +
            "              AND receipt.branch_id = NEW.branch_id\n" +
            "              AND receipt.user_scope_sha256 =\n" +
            "                  NEW.user_scope_sha256\n" +
            "              AND receipt.role_version = NEW.role_version\n" +
            "              AND receipt.node_id = NEW.node_id\n" +
            "              AND receipt.device_id = NEW.device_id)\n" +
            "        THEN RAISE(\n" +
            "            ROLLBACK,\n" +
            "            'edge runtime receipt scope mismatch')\n" +
            "    END;\n" +
            "END"),
        new GenerationSchemaObject(
            "trigger",
            "trg_edge_runtime_state_verified_active",
            "CREATE TRIGGER trg_edge_runtime_state_verified_active\n" +
            "BEFORE UPDATE ON edge_runtime_state\n" +
            "WHEN NEW.active_generation_id IS NOT NULL\n" +
            "BEGIN\n" +
            "    SELECT CASE\n" +
            "        WHEN NOT EXISTS (\n" +
            "            SELECT 1\n" +
            "            FROM edge_cache_manifests AS manifest\n" +
            "            WHERE manifest.bundle_type = NEW.bundle_type\n" +
            "              AND manifest.business_id = NEW.business_id\n" +
            "              AND manifest.branch_id = NEW.branch_id\n" +
            "              AND manifest.user_scope_sha256 = NEW.user_scope_sha256\n" +
            "              AND manifest.role_version = NEW.role_version\n" +
            "              AND manifest.node_id = NEW.node_id\n" +
            "              AND manifest.device_id = NEW.device_id\n" +
            "              AND manifest.generation_id = NEW.active_generation_id\n" +
            "              AND manifest.integrity_state = 'verified')\n" +
            "        THEN RAISE(\n" +
            "            ROLLBACK,\n" +
            "            'edge runtime active generation must be verified')\n" +
            "    END;\n" +
            "END"),
        new GenerationSchemaObject(
            "trigger",
            "trg_edge_runtime_state_receipt_scope",
            "CREATE TRIGGER trg_edge_runtime_state_receipt_scope\n" +
            "BEFORE UPDATE ON edge_runtime_state\n" +
            "WHEN NEW.last_download_receipt_id IS NOT NULL\n" +
            "BEGIN\n" +
            "    SELECT CASE\n" +
            "        WHEN NOT EXISTS (\n" +
            "            SELECT 1\n" +
            "            FROM edge_cache_download_receipts AS receipt\n" +
            "            WHERE receipt.receipt_id = NEW.last_download_receipt_id\n" +
            "              AND receipt.bundle_type = NEW.bundle_type\n" +
            "              AND receipt.business_id = NEW.business_id\n" +
            "              AND receipt.branch_id = NEW.branch_id\n" +
            "              AND receipt.user_scope_sha256 = NEW.user_scope_sha256\n" +
            "              AND receipt.role_version = NEW.role_version\n" +
            "              AND receipt.node_id = NEW.node_id\n" +
            "              AND receipt.device_id = NEW.device_id)\n" +
            "        THEN RAISE(\n" +
            "            ROLLBACK,\n" +
            "            'edge runtime receipt scope mismatch')\n" +
            "    END;\n" +
            "END")
    };

    /// <summary>
    /// Names the four generation tables in an order where each table follows every table its
    /// foreign keys point to. edge_cache_manifests references edge_cache_entries,
    /// edge_cache_download_receipts references edge_cache_manifests, and edge_runtime_state
    /// references both of those. A forward pass therefore meets referenced tables before the tables
    /// that point at them, and a backward pass meets them in the opposite order.
    /// GenerationForeignKeyTables holds exactly the listed tables that declare foreign keys.
    /// </summary>
    private static readonly string[] GenerationTableNames =
    {
        "edge_cache_entries",
        "edge_cache_manifests",
        "edge_cache_download_receipts",
        "edge_runtime_state"
    };

    /// <summary>
    /// Exactly the generation tables that declare foreign keys, in the same order as
    /// GenerationTableNames; edge_cache_entries declares none and is left out. All of these keys
    /// are DEFERRABLE INITIALLY DEFERRED, so SQLite checks them at commit rather than per
    /// statement, and only when foreign-key enforcement is on. A composite key with any NULL column
    /// is not checked at all. For example, a receipt with a NULL committed_generation_id, or a
    /// runtime row with a NULL active_generation_id, needs no matching parent.
    /// </summary>
    private static readonly string[] GenerationForeignKeyTables =
    {
        "edge_cache_manifests",
        "edge_cache_download_receipts",
        "edge_runtime_state"
    };

    /// <summary>
    /// Each query returns a row only when its named rule is broken, and LIMIT 1 stops at the first
    /// offender, so an empty result means the rule holds. Entries have no foreign key to manifests,
    /// so entry_without_manifest checks that direction. The runtime foreign keys neither require
    /// the active manifest to be verified nor match the receipt's scope, since that key uses
    /// receipt_id alone; the last two queries test both, as the runtime triggers do.
    /// committed_receipt_without_manifest, unlike the receipt update trigger, does not require a
    /// verified manifest. noncommitted_receipt_with_generation repeats a receipts table CHECK.
    /// </summary>
    private static readonly GenerationRowInvariant[] GenerationRowInvariants =
    {
        new GenerationRowInvariant(
            "entry_without_manifest",
            "SELECT 1\n" +
            "FROM edge_cache_entries AS entry\n" +
            "WHERE NOT EXISTS (\n" +
            "    SELECT 1\n" +
            "    FROM edge_cache_manifests AS manifest\n" +
            "    WHERE manifest.bundle_type = entry.bundle_type\n" +
            "      AND manifest.business_id = entry.business_id\n" +
            "      AND manifest.branch_id = entry.branch_id\n" +
            "      AND manifest.user_scope_sha256 =\n" +
            "          entry.user_scope_sha256\n" +
            "      AND manifest.role_version = entry.role_version\n" +
            "      AND manifest.node_id = entry.node_id\n" +
            "      AND manifest.device_id = entry.device_id\n" +
            "      AND manifest.generation_id = entry.generation_id)\n" +
            "LIMIT 1;"),
        new GenerationRowInvariant(
            "committed_receipt_without_manifest",
            "SELECT 1\n" +
            "FROM edge_cache_download_receipts AS receipt\n" +
            "WHERE receipt.outcome = 'committed'\n" +
            "  AND NOT EXISTS (\n" +
            "      SELECT 1\n" +
            "      FROM edge_cache_manifests AS manifest\n" +
            "      WHERE manifest.bundle_type = receipt.bundle_type\n" +
            "        AND manifest.business_id = receipt.business_id\n" +
            "        AND manifest.branch_id = receipt.branch_id\n" +
            "        AND manifest.user_scope_sha256 =\n" +
            "            receipt.user_scope_sha256\n" +
            "        AND manifest.role_version = receipt.role_version\n" +
            "        AND manifest.node_id = receipt.node_id\n" +
            "        AND manifest.device_id = receipt.device_id\n" +
            "        AND manifest.generation_id =\n" +
            "            receipt.committed_generation_id)\n" +
            "LIMIT 1;"),
        new GenerationRowInvariant(
            "noncommitted_receipt_with_generation",
            "SELECT 1\n" +
            "FROM edge_cache_download_receipts\n" +
            "WHERE outcome <> 'committed'\n" +
            "  AND committed_generation_id IS NOT NULL\n" +
            "LIMIT 1;"),
        new GenerationRowInvariant(
            "active_runtime_without_verified_manifest",
            "SELECT 1\n" +
            "FROM edge_runtime_state AS runtime\n" +
            "WHERE runtime.active_generation_id IS NOT NULL\n" +
            "  AND NOT EXISTS (\n" +
            "      SELECT 1\n" +
            "      FROM edge_cache_manifests AS manifest\n" +
            "      WHERE manifest.bundle_type = runtime.bundle_type\n" +
            "        AND manifest.business_id = runtime.business_id\n" +
            "        AND manifest.branch_id = runtime.branch_id\n" +
            "        AND manifest.user_scope_sha256 =\n" +
            "            runtime.user_scope_sha256\n" +
            "        AND manifest.role_version = runtime.role_version\n" +
            "        AND manifest.node_id = runtime.node_id\n" +
            "        AND manifest.device_id = runtime.device_id\n" +
            "        AND manifest.generation_id =\n" +
            "            runtime.active_generation_id\n" +
            "        AND manifest.integrity_state = 'verified')\n" +
            "LIMIT 1;"),
        new GenerationRowInvariant(
            "runtime_receipt_scope_mismatch",
            "SELECT 1\n" +
            "FROM edge_runtime_state AS runtime\n" +
            "WHERE runtime.last_download_receipt_id IS NOT NULL\n" +
            "  AND NOT EXISTS (\n" +
            "      SELECT 1\n" +
            "      FROM edge_cache_download_receipts AS receipt\n" +
            "      WHERE receipt.receipt_id =\n" +
            "            runtime.last_download_receipt_id\n" +
            "        AND receipt.bundle_type = runtime.bundle_type\n" +
            "        AND receipt.business_id = runtime.business_id\n" +
            "        AND receipt.branch_id = runtime.branch_id\n" +
            "        AND receipt.user_scope_sha256 =\n" +
            "            runtime.user_scope_sha256\n" +
            "        AND receipt.role_version = runtime.role_version\n" +
            "        AND receipt.node_id = runtime.node_id\n" +
            "        AND receipt.device_id = runtime.device_id)\n" +
            "LIMIT 1;")
    };

    /// <summary>
    /// Eighteen column names spanning both halves of a generation. encryption_version,
    /// response_nonce, response_tag and response_ciphertext live in edge_cache_entries.
    /// contract_version, snapshot_version, the four timestamps, payload_sha256, signing_key_id,
    /// response_etag and response_sha256 live only in edge_cache_manifests. The list therefore
    /// names a layout that holds them in one row. It leaves out branch_id, node_id, device_id,
    /// generation_id, ciphertext_sha256 and stored_at_utc, all of which are NOT NULL in the
    /// generation tables.
    /// </summary>
    private static readonly string[] EncryptedColumnNames =
    {
        "bundle_type",
        "business_id",
        "user_scope_sha256",
        "role_version",
        "contract_version",
        "snapshot_version",
        "issued_at_utc",
        "fresh_until_utc",
        "stale_until_utc",
        "payload_sha256",
        "signing_key_id",
        "response_etag",
        "response_sha256",
        "encryption_version",
        "response_nonce",
        "response_tag",
        "response_ciphertext",
        "verified_at_utc"
    };

    /// <summary>
    /// Same names in the same order as EncryptedColumnNames, with branch_id inserted after
    /// business_id, giving nineteen. Every name after business_id therefore sits one place later
    /// than in the other list. For example, response_ciphertext is 18th here and 17th in
    /// EncryptedColumnNames, so positional use has to pick the list that matches the row's shape.
    /// </summary>
    private static readonly string[] BranchScopedEncryptedColumnNames =
    {
        "bundle_type",
        "business_id",
        "branch_id",
        "user_scope_sha256",
        "role_version",
        "contract_version",
        "snapshot_version",
        "issued_at_utc",
        "fresh_until_utc",
        "stale_until_utc",
        "payload_sha256",
        "signing_key_id",
        "response_etag",
        "response_sha256",
        "encryption_version",
        "response_nonce",
        "response_tag",
        "response_ciphertext",
        "verified_at_utc"
    };

    /// <summary>
    /// Fourteen migration identifiers, each made of two underscore-separated numeric fields
    /// followed by a descriptive slug. The list is in ascending order of those numbers, and because
    /// the numeric fields have fixed widths, ordinal string order matches the listed order.
    /// </summary>
    private static readonly string[] CurrentSchemaCompatibilityMigrationIds =
    {
        "20260730_0032_hybrid_edge_bundle_cache",
        "20260730_0033_hybrid_edge_bundle_cache_encryption",
        "20260730_0034_hybrid_edge_bundle_cache_branch_scope",
        "20260730_0035_hybrid_edge_bundle_generations",
        "20260803_0044_hybrid_edge_payment_bundle_cache",
        "20260805_0072_hybrid_edge_payment_reversal_target_bundle_cache",
        "20260806_0073_hybrid_edge_payment_reversal_targets_v2_bundle_cache",
        "20260806_0074_hybrid_edge_pos_floor_v3_bundle_cache",
        "20260809_0075_hybrid_edge_canonical_bundle_cache",
        "20260814_0076_hybrid_edge_floor_screen_read_bundle",
        "20260816_0077_hybrid_edge_payment_reversal_targets_v3_bundle_cache",
        "20260822_0078_hybrid_edge_payment_state_read_bundle_cache",
        "20260823_0079_hybrid_edge_payment_refund_current_bundle_cache",
        "20260823_0080_hybrid_edge_inventory_lifecycle_catalog_bundle_cache"
    };
}
