/*
 * Upgrades a SQLite node database by rebuilding the aggregate overlay table, adding an aggregate
 * claim table, and recreating their indexes and the terminal-discard trigger. It then checks the
 * stored schema text against the expected definitions. ApplyAsync checks a schema_migrations
 * marker outside any transaction and runs HybridEdgeAggregateOverlayMigrationV2.ApplyAsync. It
 * then re-checks the marker inside one transaction that runs the whole script plus the marker
 * insert, and validates before commit. ValidateAsync serves both a fresh apply and an
 * already-applied database, and every mismatch, missing object or wrong marker count ends in the
 * same InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Transactionally replaces the one-aggregate overlay table with the required
/// one-to-32 aggregate overlay and durable claim set. The predecessor's terminal
/// state trigger and overlay index are dropped and recreated around the table
/// switch, and existing overlays are carried over as single-claim bundles.
/// </summary>
internal static class HybridEdgeMultiAggregateOverlayMigrationV2
{
    /// <summary>
    /// Key of this migration's schema_migrations row. IsAppliedAsync counts rows with this id, and
    /// ApplyAsync inserts it in the same command as the schema script, so the marker commits only
    /// together with the schema change.
    /// </summary>
    internal const string MigrationId = "20260806_0075_hybrid_edge_multi_aggregate_overlay_v2";
    internal const string OverlayTableName = "hybrid_edge_aggregate_overlays";
    internal const string ClaimTableName = "hybrid_edge_command_v2_aggregate_claims";
    internal const string OverlayIndexName = "ix_hybrid_edge_aggregate_overlays_scope_sequence";
    internal const string ClaimIndexName = "ix_hybrid_edge_command_v2_aggregate_claims_scope";
    internal const string TerminalDiscardTriggerName = "trg_hybrid_edge_aggregate_overlay_terminal_discard";

    /// <summary>
    /// Expected overlay table definition, compared by ValidateAsync with the text in sqlite_master,
    /// so it must match the CREATE TABLE inside MigrationSql apart from whitespace runs. Rows are
    /// keyed per operation and aggregate, so one operation can hold overlays for several
    /// aggregates. The UNIQUE scope plus resulting_aggregate_version lets only one row produce a
    /// given version of an aggregate on a node. Each row moves one version forward: previous 4 must
    /// pair with resulting 5. STRICT makes SQLite reject values of the wrong column type.
    /// </summary>
    internal const string OverlayTableSql = """
CREATE TABLE hybrid_edge_aggregate_overlays (
    operation_id TEXT NOT NULL,
    receipt_id TEXT NOT NULL,
    local_sequence INTEGER NOT NULL,
    business_id INTEGER NOT NULL,
    node_id TEXT NOT NULL,
    aggregate_type TEXT NOT NULL,
    aggregate_id TEXT NOT NULL,
    command_type TEXT NOT NULL,
    previous_aggregate_version INTEGER NOT NULL,
    resulting_aggregate_version INTEGER NOT NULL,
    command_sha256 TEXT NOT NULL,
    result_sha256 TEXT NOT NULL,
    payload_kind TEXT NOT NULL,
    payload_sha256 TEXT NOT NULL,
    protection_key_id TEXT NOT NULL,
    protected_payload_sha256 TEXT NOT NULL,
    protected_payload_blob BLOB NOT NULL,
    state TEXT NOT NULL DEFAULT 'active',
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    PRIMARY KEY (operation_id, aggregate_type, aggregate_id),
    UNIQUE (
        business_id,
        node_id,
        aggregate_type,
        aggregate_id,
        resulting_aggregate_version),
    FOREIGN KEY (operation_id)
        REFERENCES hybrid_edge_command_v2_journal(operation_id)
        ON DELETE CASCADE,
    CHECK (local_sequence > 0),
    CHECK (business_id > 0),
    CHECK (length(node_id) BETWEEN 1 AND 128),
    CHECK (length(aggregate_type) BETWEEN 1 AND 64),
    CHECK (length(aggregate_id) BETWEEN 1 AND 128),
    CHECK (length(command_type) BETWEEN 1 AND 128),
    CHECK (previous_aggregate_version >= 0),
    CHECK (resulting_aggregate_version =
        previous_aggregate_version + 1),
    CHECK (length(command_sha256) = 64),
    CHECK (length(result_sha256) = 64),
    CHECK (length(payload_kind) BETWEEN 1 AND 128),
    CHECK (length(payload_sha256) = 64),
    CHECK (length(protection_key_id) BETWEEN 1 AND 128),
    CHECK (length(protected_payload_sha256) = 64),
    CHECK (length(protected_payload_blob) BETWEEN 1 AND 1052672),
    CHECK (state IN ('active', 'discarded', 'canonicalized'))
) STRICT;
""";

    /// <summary>
    /// Expected claim table definition, one row per aggregate an operation touches. A bundle_size
    /// of 3 allows claim_ordinal 0, 1 and 2, and UNIQUE (operation_id, claim_ordinal) stops two
    /// claims in one operation from sharing an ordinal. bundle_size is limited to 1 through 32. The
    /// cascade removes claims together with their journal row when SQLite foreign-key enforcement
    /// is on.
    /// </summary>
    internal const string ClaimTableSql = """
CREATE TABLE hybrid_edge_command_v2_aggregate_claims (
    operation_id TEXT NOT NULL,
    business_id INTEGER NOT NULL,
    node_id TEXT NOT NULL,
    aggregate_type TEXT NOT NULL,
    aggregate_id TEXT NOT NULL,
    previous_aggregate_version INTEGER NOT NULL,
    resulting_aggregate_version INTEGER NOT NULL,
    claim_ordinal INTEGER NOT NULL,
    bundle_size INTEGER NOT NULL,
    PRIMARY KEY (operation_id, aggregate_type, aggregate_id),
    UNIQUE (operation_id, claim_ordinal),
    UNIQUE (
        business_id,
        node_id,
        aggregate_type,
        aggregate_id,
        resulting_aggregate_version),
    FOREIGN KEY (operation_id)
        REFERENCES hybrid_edge_command_v2_journal(operation_id)
        ON DELETE CASCADE,
    CHECK (business_id > 0),
    CHECK (length(node_id) BETWEEN 1 AND 128),
    CHECK (length(aggregate_type) BETWEEN 1 AND 64),
    CHECK (length(aggregate_id) BETWEEN 1 AND 128),
    CHECK (previous_aggregate_version >= 0),
    CHECK (resulting_aggregate_version =
        previous_aggregate_version + 1),
    CHECK (bundle_size BETWEEN 1 AND 32),
    CHECK (claim_ordinal >= 0),
    CHECK (claim_ordinal < bundle_size)
) STRICT;
""";

    /// <summary>
    /// Scope columns come first, then state, then local_sequence, so a query that fixes an
    /// aggregate's scope and state can read its overlays in local_sequence order straight from the
    /// index.
    /// </summary>
    internal const string OverlayIndexSql = """
CREATE INDEX ix_hybrid_edge_aggregate_overlays_scope_sequence
ON hybrid_edge_aggregate_overlays (
    business_id,
    node_id,
    aggregate_type,
    aggregate_id,
    state,
    local_sequence
);
""";

    /// <summary>
    /// Claim lookups by aggregate scope, with operation_id last so the owning operations are read
    /// from the index itself.
    /// </summary>
    internal const string ClaimIndexSql = """
CREATE INDEX ix_hybrid_edge_command_v2_aggregate_claims_scope
ON hybrid_edge_command_v2_aggregate_claims (
    business_id,
    node_id,
    aggregate_type,
    aggregate_id,
    operation_id
);
""";

    /// <summary>
    /// Fires after a journal row's transport_state is set to one of the three listed states. It
    /// marks that operation's overlays for the same business and node as discarded, copying the
    /// journal row's updated_at_utc. Rows already discarded are left alone, so a repeated update
    /// does not move their timestamp.
    /// </summary>
    internal const string TriggerSql = """
CREATE TRIGGER trg_hybrid_edge_aggregate_overlay_terminal_discard
AFTER UPDATE OF transport_state
ON hybrid_edge_command_v2_journal
WHEN NEW.transport_state IN (
    'rejected',
    'dependency_rejected',
    'quarantined')
BEGIN
    UPDATE hybrid_edge_aggregate_overlays
    SET state = 'discarded',
        updated_at_utc = NEW.updated_at_utc
    WHERE operation_id = NEW.operation_id
      AND business_id = NEW.business_id
      AND node_id = NEW.node_id
      AND state IN ('active', 'canonicalized');
END;
""";

    /// <summary>
    /// Runs as one command inside ApplyAsync's transaction. A renamed table keeps its indexes under
    /// their old names, so the index is dropped first or recreating that name would collide. The
    /// trigger is dropped so it is recreated against the new table rather than left referring to
    /// the renamed one. Rows are copied with explicit column lists, the legacy table is dropped,
    /// and each carried-over overlay becomes claim ordinal 0 of a bundle of size 1. Indexes and the
    /// trigger come last, after the data is in place.
    /// </summary>
    private const string MigrationSql = """
DROP TRIGGER trg_hybrid_edge_aggregate_overlay_terminal_discard;
DROP INDEX ix_hybrid_edge_aggregate_overlays_scope_sequence;
ALTER TABLE hybrid_edge_aggregate_overlays
    RENAME TO hybrid_edge_aggregate_overlays_legacy_0075;

CREATE TABLE hybrid_edge_aggregate_overlays (
    operation_id TEXT NOT NULL,
    receipt_id TEXT NOT NULL,
    local_sequence INTEGER NOT NULL,
    business_id INTEGER NOT NULL,
    node_id TEXT NOT NULL,
    aggregate_type TEXT NOT NULL,
    aggregate_id TEXT NOT NULL,
    command_type TEXT NOT NULL,
    previous_aggregate_version INTEGER NOT NULL,
    resulting_aggregate_version INTEGER NOT NULL,
    command_sha256 TEXT NOT NULL,
    result_sha256 TEXT NOT NULL,
    payload_kind TEXT NOT NULL,
    payload_sha256 TEXT NOT NULL,
    protection_key_id TEXT NOT NULL,
    protected_payload_sha256 TEXT NOT NULL,
    protected_payload_blob BLOB NOT NULL,
    state TEXT NOT NULL DEFAULT 'active',
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    PRIMARY KEY (operation_id, aggregate_type, aggregate_id),
    UNIQUE (
        business_id,
        node_id,
        aggregate_type,
        aggregate_id,
        resulting_aggregate_version),
    FOREIGN KEY (operation_id)
        REFERENCES hybrid_edge_command_v2_journal(operation_id)
        ON DELETE CASCADE,
    CHECK (local_sequence > 0),
    CHECK (business_id > 0),
    CHECK (length(node_id) BETWEEN 1 AND 128),
    CHECK (length(aggregate_type) BETWEEN 1 AND 64),
    CHECK (length(aggregate_id) BETWEEN 1 AND 128),
    CHECK (length(command_type) BETWEEN 1 AND 128),
    CHECK (previous_aggregate_version >= 0),
    CHECK (resulting_aggregate_version =
        previous_aggregate_version + 1),
    CHECK (length(command_sha256) = 64),
    CHECK (length(result_sha256) = 64),
    CHECK (length(payload_kind) BETWEEN 1 AND 128),
    CHECK (length(payload_sha256) = 64),
    CHECK (length(protection_key_id) BETWEEN 1 AND 128),
    CHECK (length(protected_payload_sha256) = 64),
    CHECK (length(protected_payload_blob) BETWEEN 1 AND 1052672),
    CHECK (state IN ('active', 'discarded', 'canonicalized'))
) STRICT;

INSERT INTO hybrid_edge_aggregate_overlays (
    operation_id, receipt_id, local_sequence, business_id, node_id,
    aggregate_type, aggregate_id, command_type,
    previous_aggregate_version, resulting_aggregate_version,
    command_sha256, result_sha256, payload_kind, payload_sha256,
    protection_key_id, protected_payload_sha256,
    protected_payload_blob, state, created_at_utc, updated_at_utc)
SELECT operation_id, receipt_id, local_sequence, business_id, node_id,
       aggregate_type, aggregate_id, command_type,
       previous_aggregate_version, resulting_aggregate_version,
       command_sha256, result_sha256, payload_kind, payload_sha256,
       protection_key_id, protected_payload_sha256,
       protected_payload_blob, state, created_at_utc, updated_at_utc
FROM hybrid_edge_aggregate_overlays_legacy_0075;

DROP TABLE hybrid_edge_aggregate_overlays_legacy_0075;

CREATE TABLE hybrid_edge_command_v2_aggregate_claims (
    operation_id TEXT NOT NULL,
    business_id INTEGER NOT NULL,
    node_id TEXT NOT NULL,
    aggregate_type TEXT NOT NULL,
    aggregate_id TEXT NOT NULL,
    previous_aggregate_version INTEGER NOT NULL,
    resulting_aggregate_version INTEGER NOT NULL,
    claim_ordinal INTEGER NOT NULL,
    bundle_size INTEGER NOT NULL,
    PRIMARY KEY (operation_id, aggregate_type, aggregate_id),
    UNIQUE (operation_id, claim_ordinal),
    UNIQUE (
        business_id,
        node_id,
        aggregate_type,
        aggregate_id,
        resulting_aggregate_version),
    FOREIGN KEY (operation_id)
        REFERENCES hybrid_edge_command_v2_journal(operation_id)
        ON DELETE CASCADE,
    CHECK (business_id > 0),
    CHECK (length(node_id) BETWEEN 1 AND 128),
    CHECK (length(aggregate_type) BETWEEN 1 AND 64),
    CHECK (length(aggregate_id) BETWEEN 1 AND 128),
    CHECK (previous_aggregate_version >= 0),
    CHECK (resulting_aggregate_version =
        previous_aggregate_version + 1),
    CHECK (bundle_size BETWEEN 1 AND 32),
    CHECK (claim_ordinal >= 0),
    CHECK (claim_ordinal < bundle_size)
) STRICT;

INSERT INTO hybrid_edge_command_v2_aggregate_claims (
    operation_id, business_id, node_id, aggregate_type, aggregate_id,
    previous_aggregate_version, resulting_aggregate_version,
    claim_ordinal, bundle_size)
SELECT operation_id, business_id, node_id, aggregate_type, aggregate_id,
       previous_aggregate_version, resulting_aggregate_version, 0, 1
FROM hybrid_edge_aggregate_overlays;

CREATE INDEX ix_hybrid_edge_aggregate_overlays_scope_sequence
ON hybrid_edge_aggregate_overlays (
    business_id,
    node_id,
    aggregate_type,
    aggregate_id,
    state,
    local_sequence
);

CREATE INDEX ix_hybrid_edge_command_v2_aggregate_claims_scope
ON hybrid_edge_command_v2_aggregate_claims (
    business_id,
    node_id,
    aggregate_type,
    aggregate_id,
    operation_id
);

CREATE TRIGGER trg_hybrid_edge_aggregate_overlay_terminal_discard
AFTER UPDATE OF transport_state
ON hybrid_edge_command_v2_journal
WHEN NEW.transport_state IN (
    'rejected',
    'dependency_rejected',
    'quarantined')
BEGIN
    UPDATE hybrid_edge_aggregate_overlays
    SET state = 'discarded',
        updated_at_utc = NEW.updated_at_utc
    WHERE operation_id = NEW.operation_id
      AND business_id = NEW.business_id
      AND node_id = NEW.node_id
      AND state IN ('active', 'canonicalized');
END;
""";

    /// <summary>
    /// The five expected definitions in the order MigrationSql creates them: both tables, then the
    /// index on each, then the trigger.
    /// </summary>
    internal static IEnumerable<string> CurrentSchemaObjectSql =>
    [
        OverlayTableSql,
        ClaimTableSql,
        OverlayIndexSql,
        ClaimIndexSql,
        TriggerSql
    ];

    /// <summary>
    /// Returns true when exactly one marker row exists and false when none does; any other count
    /// throws. The transaction may be null, which ApplyAsync uses for its pre-check before opening
    /// one.
    /// </summary>
    internal static async Task<bool> IsAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        var count = await ReadMarkerCountAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        // Two or more marker rows leave the applied state ambiguous, so they count as an invalid
        // migration rather than as applied.
        if (count is not 0 and not 1)
        {
            throw InvalidMigration();
        }

        return count == 1;
    }

    /// <summary>
    /// On an already-applied database this only validates. Otherwise it applies and validates the
    /// migration in a single transaction that is rolled back on any failure.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Fast path without a transaction. An applied database that fails validation throws here
        // instead of being migrated again.
        if (await IsAppliedAsync(connection, null, cancellationToken)
            .ConfigureAwait(false))
        {
            await ValidateAsync(connection, null, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Runs before this migration's transaction opens. ValidateAsync later requires the marker
        // read by ReadPredecessorMarkerCountAsync to exist exactly once.
        await HybridEdgeAggregateOverlayMigrationV2.ApplyAsync(
                connection,
                cancellationToken)
            .ConfigureAwait(false);

        await using var transaction = connection.BeginTransaction();
        try
        {
            // The marker is read again inside the transaction because the first read happened
            // outside it. If the marker is now present, the schema is validated and the unused
            // transaction is committed.
            if (await IsAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false))
            {
                await ValidateAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // The migration script and the marker insert share one command and one
                // transaction, so the schema rebuild and its marker commit together or not at all.
                command.CommandText =
                    MigrationSql + Environment.NewLine + """
INSERT INTO schema_migrations (id, applied_at_utc)
VALUES ($migrationId, $appliedAtUtc);
""";
                command.Parameters.AddWithValue(
                    "$migrationId",
                    MigrationId);
                // The round-trip "O" format with the invariant culture gives an ISO 8601 UTC
                // timestamp that does not depend on the machine's culture.
                command.Parameters.AddWithValue(
                    "$appliedAtUtc",
                    DateTimeOffset.UtcNow.ToString("O",
                        CultureInfo.InvariantCulture));
                await command.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            // Validation runs before commit, so a result that does not match the expected
            // definitions is rolled back by the catch below.
            await ValidateAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None keeps a cancelled caller token from stopping the rollback.
            // The original exception is then rethrown unchanged.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Checks the predecessor marker, this migration's marker, and the stored SQL of both tables,
    /// both indexes and the trigger. The || chain stops at the first failure, and every failure
    /// throws the same InvalidMigration exception.
    /// </summary>
    private static async Task ValidateAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        if (await ReadPredecessorMarkerCountAsync(
                connection,
                transaction,
                cancellationToken)
                .ConfigureAwait(false) != 1
            || !await IsAppliedAsync(
                connection,
                transaction,
                cancellationToken)
                .ConfigureAwait(false)
            || !SqlEquals(
                await ReadSqlAsync(
                    connection,
                    transaction,
                    "table",
                    OverlayTableName,
                    cancellationToken)
                .ConfigureAwait(false),
                OverlayTableSql)
            || !SqlEquals(
                await ReadSqlAsync(
                    connection,
                    transaction,
                    "table",
                    ClaimTableName,
                    cancellationToken)
                .ConfigureAwait(false),
                ClaimTableSql)
            || !SqlEquals(
                await ReadSqlAsync(
                    connection,
                    transaction,
                    "index",
                    OverlayIndexName,
                    cancellationToken)
                .ConfigureAwait(false),
                OverlayIndexSql)
            || !SqlEquals(
                await ReadSqlAsync(
                    connection,
                    transaction,
                    "index",
                    ClaimIndexName,
                    cancellationToken)
                .ConfigureAwait(false),
                ClaimIndexSql)
            || !SqlEquals(
                await ReadSqlAsync(
                    connection,
                    transaction,
                    "trigger",
                    TerminalDiscardTriggerName,
                    cancellationToken)
                .ConfigureAwait(false),
                TriggerSql))
        {
            throw InvalidMigration();
        }
    }

    /// <summary>
    /// COUNT(*) comes back from SQLite as a 64-bit integer and is narrowed with Convert.ToInt32.
    /// </summary>
    private static async Task<int> ReadMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT COUNT(*)
FROM schema_migrations
WHERE id = $migrationId;
""";
        command.Parameters.AddWithValue("$migrationId", MigrationId);
        var value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Same count as ReadMarkerCountAsync but for the predecessor migration's id, which
    /// ValidateAsync requires to be present exactly once.
    /// </summary>
    private static async Task<int> ReadPredecessorMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT COUNT(*)
FROM schema_migrations
WHERE id = $migrationId;
""";
        command.Parameters.AddWithValue(
            "$migrationId",
            "20260805_0074_hybrid_edge_aggregate_overlay_v2");
        var value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the CREATE text SQLite stored for the named object, or null when no row matches. A
    /// NULL sql column also yields null through the as cast, and SqlEquals treats null as a
    /// mismatch.
    /// </summary>
    private static async Task<string?> ReadSqlAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string type,
        string name,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT sql
FROM sqlite_master
WHERE type = $type
  AND name = $name
LIMIT 1;
""";
        command.Parameters.AddWithValue("$type", type);
        command.Parameters.AddWithValue("$name", name);
        return await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false) as string;
    }

    /// <summary>
    /// Ordinal comparison after normalizing both sides, so only whitespace runs and trailing
    /// semicolons are forgiven. Letter case and the presence or absence of a space still count.
    /// </summary>
    private static bool SqlEquals(string? actual, string expected)
    {
        return actual is not null
            && string.Equals(
                NormalizeSql(actual),
                NormalizeSql(expected),
                StringComparison.Ordinal);
    }

    private static string NormalizeSql(string value)
    {
        // Collapses every whitespace run to one space, trims, then strips trailing semicolons. For
        // example, "(\n    business_id" becomes "( business_id", and a definition ending in "END;"
        // compares equal to one ending in "END". The semicolon inside the trigger body stays.
        return Regex.Replace(value, @"\s+", " ").Trim().TrimEnd(';');
    }

    /// <summary>
    /// One exception for every validation failure; it does not say which object or count was wrong.
    /// </summary>
    private static InvalidDataException InvalidMigration()
    {
        return new(
            "The Hybrid Edge multi-aggregate overlay migration is invalid.");
    }
}
