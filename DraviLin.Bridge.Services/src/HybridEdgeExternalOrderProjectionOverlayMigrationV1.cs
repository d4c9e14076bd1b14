/*
 * Creates the SQLite schema for an append-only store of external-order projection overlays: one
 * table, a per-order lookup index, an update-blocking trigger, and a row in schema_migrations.
 * ApplyCurrentSchemaAsync runs the whole script as a single command on the caller's connection and
 * transaction. The IF NOT EXISTS clauses and INSERT OR IGNORE let the script run again without
 * error or duplicate rows. The script assumes schema_migrations already exists.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

/// <summary>
/// External-order read-overlay writer projection migration v1.
///
/// Immutable overlay table only.
/// </summary>
internal static class HybridEdgeExternalOrderProjectionOverlayMigrationV1
{
    internal const string MigrationId =
        "20260827_0114_external_order_projection_read_overlay_v1";
    internal const string TableName =
        "hybrid_edge_external_order_projection_read_overlays_v1";
    internal const string ScopeVersionIndexName =
        "ix_he_external_order_projection_overlay_scope_version";
    internal const string ImmutableUpdateTriggerName =
        "trg_he_external_order_projection_overlay_update_guard";

    /// <summary>
    /// STRICT enforces declared column types. Each hash column must be exactly 64 characters of
    /// lowercase hex: the NOT GLOB pattern rejects any character outside 0-9a-f, so a value
    /// containing 'A' fails. The trim checks reject ids with leading or trailing whitespace.
    /// operation_id, canonical_envelope_sha256 and the (business, node, order, version) tuple are
    /// each unique, so a repeated insert of any of them violates a constraint. The index stores
    /// versions in descending order within each order scope, and the trigger aborts every UPDATE.
    /// </summary>
    internal const string CurrentSchemaSql = """
CREATE TABLE IF NOT EXISTS hybrid_edge_external_order_projection_read_overlays_v1 (
    projection_id TEXT PRIMARY KEY NOT NULL,
    operation_id TEXT NOT NULL UNIQUE,
    business_id INTEGER NOT NULL CHECK(business_id > 0),
    node_id TEXT NOT NULL CHECK(
        length(node_id) BETWEEN 1 AND 128 AND
        node_id = trim(node_id)),
    channel TEXT NOT NULL CHECK(
        length(channel) BETWEEN 1 AND 32 AND
        channel = trim(channel)),
    external_operation_id TEXT NOT NULL CHECK(
        length(external_operation_id) BETWEEN 1 AND 256 AND
        external_operation_id = trim(external_operation_id)),
    order_stable_sync_id TEXT NOT NULL,
    order_version INTEGER NOT NULL CHECK(
        order_version > 0 AND
        order_version < 9007199254740991),
    canonical_graph_sha256 TEXT NOT NULL CHECK(
        length(canonical_graph_sha256) = 64 AND
        canonical_graph_sha256 NOT GLOB '*[^0-9a-f]*'),
    canonical_envelope_sha256 TEXT NOT NULL UNIQUE CHECK(
        length(canonical_envelope_sha256) = 64 AND
        canonical_envelope_sha256 NOT GLOB '*[^0-9a-f]*'),
    protection_key_id TEXT NOT NULL CHECK(
        length(protection_key_id) BETWEEN 1 AND 128),
    protected_graph_sha256 TEXT NOT NULL CHECK(
        length(protected_graph_sha256) = 64 AND
        protected_graph_sha256 NOT GLOB '*[^0-9a-f]*'),
    protected_graph_blob BLOB NOT NULL CHECK(
        length(protected_graph_blob) BETWEEN 1 AND 1052672),
    committed_at_utc TEXT NOT NULL,
    applied_at_utc TEXT NOT NULL,
    UNIQUE (
        business_id, node_id, order_stable_sync_id, order_version)
) STRICT;

CREATE INDEX IF NOT EXISTS ix_he_external_order_projection_overlay_scope_version
ON hybrid_edge_external_order_projection_read_overlays_v1 (
    business_id, node_id, order_stable_sync_id,
    order_version DESC, projection_id);

CREATE TRIGGER IF NOT EXISTS trg_he_external_order_projection_overlay_update_guard
BEFORE UPDATE ON hybrid_edge_external_order_projection_read_overlays_v1
BEGIN
    SELECT RAISE(
        ABORT,
        'external-order projection read overlays are immutable');
END;

INSERT OR IGNORE INTO schema_migrations (id, applied_at_utc)
VALUES (
    '20260827_0114_external_order_projection_read_overlay_v1',
    strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
""";

    /// <summary>
    /// Holds the names of the three schema objects the script creates; ordinal comparison means a
    /// name must match exactly, including case.
    /// </summary>
    internal static readonly IReadOnlySet<string> UpgradeBoundaryObjectNames =
        new HashSet<string>(StringComparer.Ordinal)
        {
            TableName,
            ScopeVersionIndexName,
            ImmutableUpdateTriggerName,
        };

    internal static readonly IReadOnlySet<string> UpgradeBoundaryMigrationIds =
        new HashSet<string>(StringComparer.Ordinal) { MigrationId };

    internal static async Task ApplyCurrentSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Only the connection is checked here; the transaction is assigned to the command exactly
        // as passed in.
        ArgumentNullException.ThrowIfNull(connection);

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = CurrentSchemaSql;
        // The command text holds several statements, and Microsoft.Data.Sqlite runs them in order,
        // so an error in one statement stops the statements after it.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
