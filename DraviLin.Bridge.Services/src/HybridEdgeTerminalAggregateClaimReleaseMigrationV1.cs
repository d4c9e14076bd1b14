/*
 * Rebuilds the SQLite aggregate-claim and overlay tables inside a caller-supplied transaction.
 * Claims gain a claim_state and a release timestamp, and new triggers tie claim and overlay
 * lifecycles to the command journal's transport_state. ApplyAttestedUpgradeAsync first requires an
 * absent marker, an exactly matching old schema, coherent old data and no staging tables. It then
 * hashes the old rows, drops dependent triggers and views, and copies both tables through temp
 * tables into the new definitions. Next it restores the view, triggers and marker, re-hashes the
 * rows and validates the result. Any mismatch throws InvalidDataException, and committing or
 * rolling back is left to the caller.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The SQL constants below are the texts that ValidateCurrentSchemaAsync compares against
/// sqlite_schema after collapsing whitespace. Editing a table or index constant without making the
/// same edit to the matching CREATE statement in the rebuild batch makes every later validation of
/// an upgraded database fail.
/// </summary>
internal static class HybridEdgeTerminalAggregateClaimReleaseMigrationV1
{
    /// <summary>
    /// Key of the schema_migrations row. ReadMigrationMarkerCountAsync counts rows with this id;
    /// the upgrade demands zero before it starts and inserts exactly one, and
    /// ValidateCurrentSchemaAsync then demands exactly one.
    /// </summary>
    internal const string MigrationId =
        "20260826_0112_terminal_aggregate_claim_release_v1";

    /// <summary>
    /// ValidatePredecessorSchemaAsync probes for this column: if the claims table already has it,
    /// the database is treated as partly upgraded and the upgrade stops.
    /// </summary>
    internal const string ClaimStateColumnName = "claim_state";
    internal const string ClaimReleasedAtColumnName = "released_at_utc";
    /// <summary>
    /// Both partial index names, like the claim_state column, must be absent before the upgrade and
    /// present with exactly the SQL below afterwards.
    /// </summary>
    internal const string ActiveClaimVersionIndexName =
        "ux_he_aggregate_claim_active_version_v1";
    internal const string LiveOverlayVersionIndexName =
        "ux_he_aggregate_overlay_live_version_v1";
    /// <summary>
    /// Names of the guard triggers installed at the end of the upgrade; each is later looked up by
    /// type and name and checked against its SQL constant.
    /// </summary>
    internal const string ClaimIdentityGuardTriggerName =
        "trg_he_aggregate_claim_identity_immutable_v1";
    internal const string ClaimLifecycleGuardTriggerName =
        "trg_he_aggregate_claim_lifecycle_guard_v1";
    internal const string ClaimInsertGuardTriggerName =
        "trg_he_aggregate_claim_insert_active_v1";
    internal const string OverlayIdentityGuardTriggerName =
        "trg_he_aggregate_overlay_identity_immutable_v1";
    internal const string OverlayClaimInsertGuardTriggerName =
        "trg_he_aggregate_overlay_active_claim_insert_v1";
    internal const string OverlayClaimReactivationGuardTriggerName =
        "trg_he_aggregate_overlay_active_claim_reactivation_v1";
    internal const string TechnicalRedispatchActiveClaimGuardTriggerName =
        "trg_he_technical_redispatch_active_claim_guard_v1";

    /// <summary>
    /// Sixteen names: both tables, both scope indexes, both partial unique indexes, the
    /// terminal-discard trigger, the eight guard triggers and the technical redispatch view. The
    /// scope indexes are rebuilt with unchanged definitions.
    /// </summary>
    internal static readonly string[] RequiredSchemaObjects =
    [
        "hybrid_edge_command_v2_aggregate_claims",
        "hybrid_edge_aggregate_overlays",
        "ix_hybrid_edge_command_v2_aggregate_claims_scope",
        "ix_hybrid_edge_aggregate_overlays_scope_sequence",
        "trg_hybrid_edge_aggregate_overlay_terminal_discard",
        ActiveClaimVersionIndexName,
        LiveOverlayVersionIndexName,
        ClaimIdentityGuardTriggerName,
        ClaimLifecycleGuardTriggerName,
        ClaimInsertGuardTriggerName,
        OverlayIdentityGuardTriggerName,
        OverlayClaimInsertGuardTriggerName,
        OverlayClaimReactivationGuardTriggerName,
        TechnicalRedispatchActiveClaimGuardTriggerName,
        "trg_he_technical_redispatch_claim_update_guard_v1",
        "hybrid_edge_technical_redispatch_exact_overlay_sets_v1"
    ];

    /// <summary>
    /// Ordinal, case-sensitive set holding the same names as RequiredSchemaObjects except the two
    /// scope indexes, so it has fourteen entries.
    /// </summary>
    internal static readonly IReadOnlySet<string>
        UpgradeBoundaryObjectNames = new HashSet<string>(
            StringComparer.Ordinal)
        {
            "hybrid_edge_command_v2_aggregate_claims",
            "hybrid_edge_aggregate_overlays",
            "trg_hybrid_edge_aggregate_overlay_terminal_discard",
            ActiveClaimVersionIndexName,
            LiveOverlayVersionIndexName,
            ClaimIdentityGuardTriggerName,
            ClaimLifecycleGuardTriggerName,
            ClaimInsertGuardTriggerName,
            OverlayIdentityGuardTriggerName,
            OverlayClaimInsertGuardTriggerName,
            OverlayClaimReactivationGuardTriggerName,
            TechnicalRedispatchActiveClaimGuardTriggerName,
            "trg_he_technical_redispatch_claim_update_guard_v1",
            "hybrid_edge_technical_redispatch_exact_overlay_sets_v1"
        };

    /// <summary>
    /// Names of the TEMP tables used during the rebuild. EnsureStagingTablesAreAbsentAsync checks
    /// these constants, while the rebuild batch creates and drops the tables by literal name, so
    /// the two spellings must stay identical.
    /// </summary>
    private const string ClaimUpgradeStagingTableName =
        "hybrid_edge_command_v2_aggregate_claims_release_0112";
    private const string OverlayUpgradeStagingTableName =
        "hybrid_edge_aggregate_overlays_release_0112";

    /// <summary>
    /// Only columns that exist both before and after the rebuild, so the before and after digests
    /// are comparable. claim_state and released_at_utc are left out because the rebuild derives
    /// them from the journal.
    /// </summary>
    private const string ClaimEvidenceColumns =
        "operation_id, business_id, node_id, aggregate_type, " +
        "aggregate_id, previous_aggregate_version, " +
        "resulting_aggregate_version, claim_ordinal, bundle_size";

    /// <summary>
    /// Every overlay column in table order, because overlays are copied unchanged; any altered
    /// value, including the protected blob, changes the digest.
    /// </summary>
    private const string OverlayEvidenceColumns =
        "operation_id, receipt_id, local_sequence, business_id, " +
        "node_id, aggregate_type, aggregate_id, command_type, " +
        "previous_aggregate_version, resulting_aggregate_version, " +
        "command_sha256, result_sha256, payload_kind, payload_sha256, " +
        "protection_key_id, protected_payload_sha256, " +
        "protected_payload_blob, state, created_at_utc, updated_at_utc";

    /// <summary>
    /// Same as the predecessor overlay table except that the table-level UNIQUE on (business_id,
    /// node_id, aggregate_type, aggregate_id, resulting_aggregate_version) is gone. Uniqueness now
    /// comes from the partial index in LiveOverlayVersionIndexSql, so a discarded overlay no longer
    /// occupies its version.
    /// </summary>
    internal const string CurrentOverlayTableSql = """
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
    /// Drops the predecessor's table-level version UNIQUE and adds claim_state plus
    /// released_at_utc. The last CHECK couples them: active rows need a NULL timestamp, and
    /// released rows need one matching the GLOB shape. That shape is four digits, dash, two digits,
    /// dash, two digits, T, hh:mm:ss, one separator character, seven digits and Z, giving
    /// 4+1+2+1+2+1+2+1+2+1+2+1+7+1 = 28 characters. A journal updated_at_utc in any other shape
    /// therefore cannot become a release time.
    /// </summary>
    internal const string CurrentClaimTableSql = """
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
            claim_state TEXT NOT NULL DEFAULT 'active',
            released_at_utc TEXT NULL,
            PRIMARY KEY (operation_id, aggregate_type, aggregate_id),
            UNIQUE (operation_id, claim_ordinal),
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
            CHECK (claim_ordinal < bundle_size),
            CHECK (claim_state IN ('active', 'released')),
            CHECK (
                (claim_state = 'active' AND released_at_utc IS NULL) OR
                (claim_state = 'released' AND
                 length(released_at_utc) = 28 AND
                 released_at_utc GLOB
                    '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z'))
        ) STRICT;
        """;

    /// <summary>
    /// Partial unique index: among active claims, only one may produce a given resulting version of
    /// an aggregate within a business and node, and released claims are outside the index. Example:
    /// a released claim taking aggregate A from version 4 to 5 does not prevent a new active claim
    /// from 4 to 5.
    /// </summary>
    internal const string ActiveClaimVersionIndexSql = """
        CREATE UNIQUE INDEX ux_he_aggregate_claim_active_version_v1
        ON hybrid_edge_command_v2_aggregate_claims (
            business_id,
            node_id,
            aggregate_type,
            aggregate_id,
            resulting_aggregate_version
        )
        WHERE claim_state = 'active';
        """;

    /// <summary>
    /// Same rule for overlays, where active and canonicalized both count as live. A discarded
    /// overlay for version 5 leaves version 5 free for a new overlay.
    /// </summary>
    internal const string LiveOverlayVersionIndexSql = """
        CREATE UNIQUE INDEX ux_he_aggregate_overlay_live_version_v1
        ON hybrid_edge_aggregate_overlays (
            business_id,
            node_id,
            aggregate_type,
            aggregate_id,
            resulting_aggregate_version
        )
        WHERE state IN ('active', 'canonicalized');
        """;

    /// <summary>
    /// Replaces the predecessor trigger of the same name, which only discarded overlays. It fires
    /// after the journal row already holds the new state. Overlays are discarded before claims are
    /// released, and that order is required because the lifecycle guard rejects a release while any
    /// overlay of the operation is not discarded. Quarantined operations discard their overlays but
    /// keep their claims active, through the extra transport_state test in the second UPDATE. The
    /// release time is the journal's updated_at_utc, which is exactly what the lifecycle guard
    /// demands.
    /// </summary>
    internal const string TerminalDiscardAndClaimReleaseTriggerSql = """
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

            UPDATE hybrid_edge_command_v2_aggregate_claims
            SET claim_state = 'released',
                released_at_utc = NEW.updated_at_utc
            WHERE operation_id = NEW.operation_id
              AND business_id = NEW.business_id
              AND node_id = NEW.node_id
              AND claim_state = 'active'
              AND NEW.transport_state IN (
                  'rejected',
                  'dependency_rejected');
        END;
        """;

    /// <summary>
    /// Any UPDATE whose SET list names one of these columns aborts, even when the value is
    /// unchanged, because UPDATE OF triggers on the statement's column list and this trigger has no
    /// WHEN clause. RAISE(ROLLBACK) undoes the whole enclosing transaction, not just the statement.
    /// Only claim_state and released_at_utc remain writable.
    /// </summary>
    internal const string ClaimIdentityGuardTriggerSql = """
        CREATE TRIGGER trg_he_aggregate_claim_identity_immutable_v1
        BEFORE UPDATE OF
            operation_id,
            business_id,
            node_id,
            aggregate_type,
            aggregate_id,
            previous_aggregate_version,
            resulting_aggregate_version,
            claim_ordinal,
            bundle_size
        ON hybrid_edge_command_v2_aggregate_claims
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge aggregate claim identity is immutable');
        END;
        """;

    /// <summary>
    /// Allows exactly one transition when claim_state or released_at_utc is in the SET list: active
    /// with a NULL time becomes released with a time. The journal row for the same operation,
    /// business and node must be rejected or dependency_rejected, with updated_at_utc equal to that
    /// time. No overlay of the operation may still be active or canonicalized. Everything else
    /// aborts, including released back to active, a second release, or setting claim_state =
    /// 'active' on a row that is already active.
    /// </summary>
    internal const string ClaimLifecycleGuardTriggerSql = """
        CREATE TRIGGER trg_he_aggregate_claim_lifecycle_guard_v1
        BEFORE UPDATE OF claim_state, released_at_utc
        ON hybrid_edge_command_v2_aggregate_claims
        WHEN NOT (
            OLD.claim_state = 'active' AND
            OLD.released_at_utc IS NULL AND
            NEW.claim_state = 'released' AND
            NEW.released_at_utc IS NOT NULL AND
            EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_journal AS journal
                WHERE journal.operation_id = NEW.operation_id
                  AND journal.business_id = NEW.business_id
                  AND journal.node_id = NEW.node_id
                  AND journal.transport_state IN (
                      'rejected',
                      'dependency_rejected')
                  AND journal.updated_at_utc = NEW.released_at_utc) AND
            NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_aggregate_overlays AS overlay
                WHERE overlay.operation_id = NEW.operation_id
                  AND overlay.state <> 'discarded'))
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge aggregate claim lifecycle transition is invalid');
        END;
        """;

    /// <summary>
    /// A new claim must arrive active with no release time, and only while the journal row for the
    /// same operation, business and node has transport_state pending. This trigger is created only
    /// after the rebuild, so the migration's own copy of released or non-pending claims is not
    /// subject to it.
    /// </summary>
    internal const string ClaimInsertGuardTriggerSql = """
        CREATE TRIGGER trg_he_aggregate_claim_insert_active_v1
        BEFORE INSERT
        ON hybrid_edge_command_v2_aggregate_claims
        WHEN NEW.claim_state <> 'active'
          OR NEW.released_at_utc IS NOT NULL
          OR NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_command_v2_journal AS journal
              WHERE journal.operation_id = NEW.operation_id
                AND journal.business_id = NEW.business_id
                AND journal.node_id = NEW.node_id
                AND journal.transport_state = 'pending')
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge aggregate claim must start active');
        END;
        """;

    /// <summary>
    /// Freezes every overlay column except state and updated_at_utc. As with the claim identity
    /// guard, naming a frozen column in the SET list is enough to abort.
    /// </summary>
    internal const string OverlayIdentityGuardTriggerSql = """
        CREATE TRIGGER trg_he_aggregate_overlay_identity_immutable_v1
        BEFORE UPDATE OF
            operation_id,
            receipt_id,
            local_sequence,
            business_id,
            node_id,
            aggregate_type,
            aggregate_id,
            command_type,
            previous_aggregate_version,
            resulting_aggregate_version,
            command_sha256,
            result_sha256,
            payload_kind,
            payload_sha256,
            protection_key_id,
            protected_payload_sha256,
            protected_payload_blob,
            created_at_utc
        ON hybrid_edge_aggregate_overlays
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge aggregate overlay identity is immutable');
        END;
        """;

    /// <summary>
    /// An overlay can be inserted only when an active claim matches it on operation, business,
    /// node, aggregate type and id, and both versions. Inserting an overlay for a released claim,
    /// or for a version step the operation never claimed, aborts.
    /// </summary>
    internal const string OverlayClaimInsertGuardTriggerSql = """
        CREATE TRIGGER trg_he_aggregate_overlay_active_claim_insert_v1
        BEFORE INSERT
        ON hybrid_edge_aggregate_overlays
        WHEN NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_aggregate_claims AS claim
            WHERE claim.operation_id = NEW.operation_id
              AND claim.business_id = NEW.business_id
              AND claim.node_id = NEW.node_id
              AND claim.aggregate_type = NEW.aggregate_type
              AND claim.aggregate_id = NEW.aggregate_id
              AND claim.previous_aggregate_version =
                    NEW.previous_aggregate_version
              AND claim.resulting_aggregate_version =
                    NEW.resulting_aggregate_version
              AND claim.claim_state = 'active')
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge aggregate overlay requires an active claim');
        END;
        """;

    /// <summary>
    /// Only a move from discarded to active needs a matching active claim. Other state changes,
    /// such as active to discarded or discarded to canonicalized, are not checked by this trigger.
    /// </summary>
    internal const string OverlayClaimReactivationGuardTriggerSql = """
        CREATE TRIGGER trg_he_aggregate_overlay_active_claim_reactivation_v1
        BEFORE UPDATE OF state
        ON hybrid_edge_aggregate_overlays
        WHEN OLD.state = 'discarded'
          AND NEW.state = 'active'
          AND NOT EXISTS (
              SELECT 1
              FROM hybrid_edge_command_v2_aggregate_claims AS claim
              WHERE claim.operation_id = NEW.operation_id
                AND claim.business_id = NEW.business_id
                AND claim.node_id = NEW.node_id
                AND claim.aggregate_type = NEW.aggregate_type
                AND claim.aggregate_id = NEW.aggregate_id
                AND claim.previous_aggregate_version =
                      NEW.previous_aggregate_version
                AND claim.resulting_aggregate_version =
                      NEW.resulting_aggregate_version
                AND claim.claim_state = 'active')
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge aggregate overlay reactivation requires an active claim');
        END;
        """;

    /// <summary>
    /// Aborts updates of claim identity columns when the old or new operation_id has a row in the
    /// technical redispatch authorizations table. It fires on the same column list as the claim
    /// identity guard.
    /// </summary>
    internal const string TechnicalClaimUpdateGuardTriggerSql = """
        CREATE TRIGGER trg_he_technical_redispatch_claim_update_guard_v1
        BEFORE UPDATE OF
            operation_id,
            business_id,
            node_id,
            aggregate_type,
            aggregate_id,
            previous_aggregate_version,
            resulting_aggregate_version,
            claim_ordinal,
            bundle_size
        ON hybrid_edge_command_v2_aggregate_claims
        WHEN EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
                AS authorization
            WHERE authorization.operation_id = OLD.operation_id
               OR authorization.operation_id = NEW.operation_id)
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'authorized technical redispatch claim bundle is immutable');
        END;
        """;

    /// <summary>
    /// Rejects a new redispatch authorization when any claim of that operation is not active, so an
    /// operation with a released claim cannot be authorized. An operation with no claim rows at all
    /// passes this check.
    /// </summary>
    internal const string TechnicalRedispatchActiveClaimGuardTriggerSql = """
        CREATE TRIGGER trg_he_technical_redispatch_active_claim_guard_v1
        BEFORE INSERT
        ON hybrid_edge_command_v2_technical_redispatch_authorizations_v1
        WHEN EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_aggregate_claims AS claim
            WHERE claim.operation_id = NEW.operation_id
              AND claim.claim_state <> 'active')
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge technical redispatch requires active claims');
        END;
        """;

    /// <summary>
    /// Runs the whole upgrade on the given connection, and every command is bound to the given
    /// transaction. A thrown exception leaves the work uncommitted, and the caller decides whether
    /// to roll back. The steps are ordered so that the guard triggers exist only after all data has
    /// been copied back.
    /// </summary>
    internal static async Task ApplyAttestedUpgradeAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);

        // Checked first so that a database already carrying this marker fails before anything is
        // read or dropped.
        if (await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false) != 0)
        {
            throw InvalidMigration("The migration marker is not new.");
        }

        // Schema is validated before data because the data query depends on the predecessor's
        // columns such as overlay state.
        await ValidatePredecessorSchemaAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        // Also runs the foreign-key check, so a database with dangling journal references is
        // rejected before any table is touched.
        await ValidatePredecessorDataAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        // Must pass before the rebuild batch, which creates the staging tables with plain CREATE
        // TEMP TABLE and would fail on an existing name.
        await EnsureStagingTablesAreAbsentAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);

        // Hashes both tables in primary-key order over the columns present on both sides of the
        // rebuild. The (row count, digest) pairs are compared after the copy to show that no row
        // was lost, duplicated or altered.
        var claimDigestBefore = await ReadEvidenceDigestAsync(
            connection,
            transaction,
            "hybrid_edge_command_v2_aggregate_claims",
            ClaimEvidenceColumns,
            "operation_id, aggregate_type, aggregate_id",
            cancellationToken).ConfigureAwait(false);
        var overlayDigestBefore = await ReadEvidenceDigestAsync(
            connection,
            transaction,
            "hybrid_edge_aggregate_overlays",
            OverlayEvidenceColumns,
            "operation_id, aggregate_type, aggregate_id",
            cancellationToken).ConfigureAwait(false);

        // Collects every trigger and view whose SQL mentions either table or the technical
        // redispatch view. These have to be removed before the tables are dropped, and some are
        // recreated afterwards.
        var dependencies = await ReadDependentSchemaObjectsAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        // The redispatch view is mandatory because its stored SQL is the base that
        // AddActiveClaimPredicate extends. A missing view, or an object of another type with that
        // name, stops the upgrade before anything is dropped.
        var predecessorView = dependencies.SingleOrDefault(
            item => string.Equals(
                item.Name,
                "hybrid_edge_technical_redispatch_exact_overlay_sets_v1",
                StringComparison.Ordinal));
        if (predecessorView is null ||
            !string.Equals(
                predecessorView.Type,
                "view",
                StringComparison.Ordinal))
        {
            throw InvalidMigration(
                "The predecessor technical redispatch view is missing.");
        }

        // Drops every collected trigger, including triggers attached to tables that are not
        // rebuilt, such as the journal trigger whose body updates overlays. Dropping the rebuilt
        // tables would not remove those.
        foreach (var trigger in dependencies
                     .Where(item => item.Type == "trigger"))
        {
            await ExecuteAsync(
                connection,
                transaction,
                $"DROP TRIGGER {QuoteIdentifier(trigger.Name)};",
                cancellationToken).ConfigureAwait(false);
        }
        // Every collected view is dropped here, but only the technical redispatch view is created
        // again below.
        foreach (var view in dependencies
                     .Where(item => item.Type == "view"))
        {
            await ExecuteAsync(
                connection,
                transaction,
                $"DROP VIEW {QuoteIdentifier(view.Name)};",
                cancellationToken).ConfigureAwait(false);
        }

        // The claim copy joins each claim to its journal row to derive the new columns. rejected
        // and dependency_rejected become released with the journal's updated_at_utc, and every
        // other state, quarantined included, stays active with NULL. Overlays are copied as they
        // are, then the old indexes and tables are dropped, the new tables are created and
        // refilled, the temp tables are dropped and four indexes are built. The INNER JOIN would
        // omit claims without a journal row, and ValidatePredecessorDataAsync has already rejected
        // those.
        await ExecuteAsync(
            connection,
            transaction,
            """
            CREATE TEMP TABLE
                hybrid_edge_command_v2_aggregate_claims_release_0112 AS
            SELECT claim.operation_id,
                   claim.business_id,
                   claim.node_id,
                   claim.aggregate_type,
                   claim.aggregate_id,
                   claim.previous_aggregate_version,
                   claim.resulting_aggregate_version,
                   claim.claim_ordinal,
                   claim.bundle_size,
                   CASE
                       WHEN journal.transport_state IN (
                           'rejected', 'dependency_rejected')
                       THEN 'released'
                       ELSE 'active'
                   END AS claim_state,
                   CASE
                       WHEN journal.transport_state IN (
                           'rejected', 'dependency_rejected')
                       THEN journal.updated_at_utc
                       ELSE NULL
                   END AS released_at_utc
            FROM hybrid_edge_command_v2_aggregate_claims AS claim
            INNER JOIN hybrid_edge_command_v2_journal AS journal
              ON journal.operation_id = claim.operation_id;

            CREATE TEMP TABLE hybrid_edge_aggregate_overlays_release_0112 AS
            SELECT operation_id, receipt_id, local_sequence, business_id, node_id, aggregate_type, aggregate_id, command_type, previous_aggregate_version, resulting_aggregate_version, command_sha256, result_sha256, payload_kind, payload_sha256, protection_key_id, protected_payload_sha256, protected_payload_blob, state, created_at_utc, updated_at_utc
            FROM hybrid_edge_aggregate_overlays;

            DROP INDEX ix_hybrid_edge_command_v2_aggregate_claims_scope;
            DROP INDEX ix_hybrid_edge_aggregate_overlays_scope_sequence;
            DROP TABLE hybrid_edge_command_v2_aggregate_claims;
            DROP TABLE hybrid_edge_aggregate_overlays;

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
                claim_state TEXT NOT NULL DEFAULT 'active',
                released_at_utc TEXT NULL,
                PRIMARY KEY (operation_id, aggregate_type, aggregate_id),
                UNIQUE (operation_id, claim_ordinal),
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
                CHECK (claim_ordinal < bundle_size),
                CHECK (claim_state IN ('active', 'released')),
                CHECK (
                    (claim_state = 'active' AND released_at_utc IS NULL) OR
                    (claim_state = 'released' AND
                     length(released_at_utc) = 28 AND
                     released_at_utc GLOB
                        '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z'))
            ) STRICT;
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

            INSERT INTO hybrid_edge_command_v2_aggregate_claims (
                operation_id, business_id, node_id, aggregate_type, aggregate_id, previous_aggregate_version, resulting_aggregate_version, claim_ordinal, bundle_size, claim_state, released_at_utc)
            SELECT operation_id, business_id, node_id, aggregate_type, aggregate_id, previous_aggregate_version, resulting_aggregate_version, claim_ordinal, bundle_size, claim_state, released_at_utc
            FROM hybrid_edge_command_v2_aggregate_claims_release_0112;

            INSERT INTO hybrid_edge_aggregate_overlays (
                operation_id, receipt_id, local_sequence, business_id, node_id, aggregate_type, aggregate_id, command_type, previous_aggregate_version, resulting_aggregate_version, command_sha256, result_sha256, payload_kind, payload_sha256, protection_key_id, protected_payload_sha256, protected_payload_blob, state, created_at_utc, updated_at_utc)
            SELECT operation_id, receipt_id, local_sequence, business_id, node_id, aggregate_type, aggregate_id, command_type, previous_aggregate_version, resulting_aggregate_version, command_sha256, result_sha256, payload_kind, payload_sha256, protection_key_id, protected_payload_sha256, protected_payload_blob, state, created_at_utc, updated_at_utc
            FROM hybrid_edge_aggregate_overlays_release_0112;

            DROP TABLE hybrid_edge_command_v2_aggregate_claims_release_0112;
            DROP TABLE hybrid_edge_aggregate_overlays_release_0112;

            CREATE INDEX ix_hybrid_edge_command_v2_aggregate_claims_scope
            ON hybrid_edge_command_v2_aggregate_claims (
                business_id,
                node_id,
                aggregate_type,
                aggregate_id,
                operation_id
            );
            CREATE INDEX ix_hybrid_edge_aggregate_overlays_scope_sequence
            ON hybrid_edge_aggregate_overlays (
                business_id,
                node_id,
                aggregate_type,
                aggregate_id,
                state,
                local_sequence
            );
            CREATE UNIQUE INDEX ux_he_aggregate_claim_active_version_v1
            ON hybrid_edge_command_v2_aggregate_claims (
                business_id,
                node_id,
                aggregate_type,
                aggregate_id,
                resulting_aggregate_version
            )
            WHERE claim_state = 'active';
            CREATE UNIQUE INDEX ux_he_aggregate_overlay_live_version_v1
            ON hybrid_edge_aggregate_overlays (
                business_id,
                node_id,
                aggregate_type,
                aggregate_id,
                resulting_aggregate_version
            )
            WHERE state IN ('active', 'canonicalized');
            """,
            cancellationToken).ConfigureAwait(false);

        // The extended view refers to the rebuilt claims table, so it can only be created once
        // that table exists again.
        var predecessorViewSql = AddActiveClaimPredicate(predecessorView.Sql);
        await ExecuteAsync(
            connection,
            transaction,
            predecessorViewSql,
            cancellationToken).ConfigureAwait(false);

        // These two triggers get new definitions under the same names further down. Their old SQL
        // must be skipped, or the later CREATE TRIGGER would fail on a duplicate name.
        var replacedNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "trg_hybrid_edge_aggregate_overlay_terminal_discard",
            "trg_he_technical_redispatch_claim_update_guard_v1"
        };
        // The remaining dropped triggers are restored from their stored SQL in ordinal name order,
        // so they are created in the same sequence on every run.
        foreach (var trigger in dependencies
                     .Where(item => item.Type == "trigger" &&
                                    !replacedNames.Contains(item.Name))
                     .OrderBy(item => item.Name, StringComparer.Ordinal))
        {
            await ExecuteAsync(
                connection,
                transaction,
                EnsureTerminated(trigger.Sql),
                cancellationToken).ConfigureAwait(false);
        }

        // New triggers come last, after all rows are back. Created earlier, the insert guards
        // would reject copied claims whose journal is no longer pending and overlays whose claims
        // are released.
        await ExecuteAsync(
            connection,
            transaction,
            TerminalDiscardAndClaimReleaseTriggerSql + '\n' +
            ClaimIdentityGuardTriggerSql + '\n' +
            ClaimLifecycleGuardTriggerSql + '\n' +
            ClaimInsertGuardTriggerSql + '\n' +
            OverlayIdentityGuardTriggerSql + '\n' +
            OverlayClaimInsertGuardTriggerSql + '\n' +
            OverlayClaimReactivationGuardTriggerSql + '\n' +
            TechnicalClaimUpdateGuardTriggerSql + '\n' +
            TechnicalRedispatchActiveClaimGuardTriggerSql,
            cancellationToken).ConfigureAwait(false);

        // The marker is written before the final checks because ValidateCurrentSchemaAsync
        // requires exactly one marker row. applied_at_utc is the current UTC time in the
        // round-trip "O" format.
        var marker = connection.CreateCommand();
        await using (marker.ConfigureAwait(false))
        {
            marker.Transaction = transaction;
            marker.CommandText = """
                INSERT INTO schema_migrations (id, applied_at_utc)
                VALUES ($migrationId, $appliedAtUtc);
                """;
            marker.Parameters.AddWithValue("$migrationId", MigrationId);
            marker.Parameters.AddWithValue(
                "$appliedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));
            // Any affected-row count other than one stops the upgrade.
            if (await marker.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false) != 1)
            {
                throw InvalidMigration(
                    "The migration marker was not inserted exactly once.");
            }
        }

        // Recomputed on the new tables with the same columns and ordering. Tuple inequality
        // compares both the row count and the hex digest, so a change in either fails.
        var claimDigestAfter = await ReadEvidenceDigestAsync(
            connection,
            transaction,
            "hybrid_edge_command_v2_aggregate_claims",
            ClaimEvidenceColumns,
            "operation_id, aggregate_type, aggregate_id",
            cancellationToken).ConfigureAwait(false);
        var overlayDigestAfter = await ReadEvidenceDigestAsync(
            connection,
            transaction,
            "hybrid_edge_aggregate_overlays",
            OverlayEvidenceColumns,
            "operation_id, aggregate_type, aggregate_id",
            cancellationToken).ConfigureAwait(false);
        if (claimDigestBefore != claimDigestAfter ||
            overlayDigestBefore != overlayDigestAfter)
        {
            throw InvalidMigration(
                "Aggregate claim or overlay evidence changed during rebuild.");
        }

        // Final checks: exact schema texts, the marker and foreign keys, then claim states against
        // the journal.
        await ValidateCurrentSchemaAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        await ValidateCurrentDataAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Compares each expected object's stored SQL with the expected text after collapsing
    /// whitespace. An object that is missing, of another type or different by a single token fails.
    /// The view is checked only for the predicate text that AddActiveClaimPredicate appends,
    /// because the rest of its SQL comes from the database. Exactly one marker and no foreign-key
    /// violations are also required, so calling this before the marker is written fails.
    /// </summary>
    internal static async Task ValidateCurrentSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        (string Type, string Name, string Sql)[] expectedObjects =
        [
            ("table",
                "hybrid_edge_command_v2_aggregate_claims",
                CurrentClaimTableSql),
            ("table",
                "hybrid_edge_aggregate_overlays",
                CurrentOverlayTableSql),
            ("index",
                "ix_hybrid_edge_command_v2_aggregate_claims_scope",
                """
                CREATE INDEX ix_hybrid_edge_command_v2_aggregate_claims_scope
                ON hybrid_edge_command_v2_aggregate_claims (
                    business_id,
                    node_id,
                    aggregate_type,
                    aggregate_id,
                    operation_id
                );
                """),
            ("index",
                "ix_hybrid_edge_aggregate_overlays_scope_sequence",
                """
                CREATE INDEX ix_hybrid_edge_aggregate_overlays_scope_sequence
                ON hybrid_edge_aggregate_overlays (
                    business_id,
                    node_id,
                    aggregate_type,
                    aggregate_id,
                    state,
                    local_sequence
                );
                """),
            ("index",
                ActiveClaimVersionIndexName,
                ActiveClaimVersionIndexSql),
            ("index",
                LiveOverlayVersionIndexName,
                LiveOverlayVersionIndexSql),
            ("trigger",
                "trg_hybrid_edge_aggregate_overlay_terminal_discard",
                TerminalDiscardAndClaimReleaseTriggerSql),
            ("trigger",
                ClaimIdentityGuardTriggerName,
                ClaimIdentityGuardTriggerSql),
            ("trigger",
                ClaimLifecycleGuardTriggerName,
                ClaimLifecycleGuardTriggerSql),
            ("trigger",
                ClaimInsertGuardTriggerName,
                ClaimInsertGuardTriggerSql),
            ("trigger",
                OverlayIdentityGuardTriggerName,
                OverlayIdentityGuardTriggerSql),
            ("trigger",
                OverlayClaimInsertGuardTriggerName,
                OverlayClaimInsertGuardTriggerSql),
            ("trigger",
                OverlayClaimReactivationGuardTriggerName,
                OverlayClaimReactivationGuardTriggerSql),
            ("trigger",
                "trg_he_technical_redispatch_claim_update_guard_v1",
                TechnicalClaimUpdateGuardTriggerSql),
            ("trigger",
                TechnicalRedispatchActiveClaimGuardTriggerName,
                TechnicalRedispatchActiveClaimGuardTriggerSql)
        ];
        foreach (var expected in expectedObjects)
        {
            var actual = await ReadSchemaSqlAsync(
                connection,
                transaction,
                expected.Type,
                expected.Name,
                cancellationToken).ConfigureAwait(false);
            if (!SqlEquals(actual, expected.Sql))
            {
                throw InvalidMigration(
                    $"The current schema object '{expected.Name}' is invalid.");
            }
        }

        var viewSql = await ReadSchemaSqlAsync(
            connection,
            transaction,
            "view",
            "hybrid_edge_technical_redispatch_exact_overlay_sets_v1",
            cancellationToken).ConfigureAwait(false);
        // A null result means no view with that name exists.
        if (viewSql is null ||
            !viewSql.Contains(
                "lifecycle_claim.claim_state <> 'active'",
                StringComparison.Ordinal))
        {
            throw InvalidMigration(
                "The current technical redispatch view does not require active claims.");
        }

        if (await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false) != 1)
        {
            throw InvalidMigration("The migration marker is invalid.");
        }

        await EnsureForeignKeysAreValidAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Counts schema_migrations rows carrying MigrationId. SQLite returns COUNT(*) as a 64-bit
    /// integer, which is narrowed here with Convert.ToInt32. Callers treat 0 as not applied and 1
    /// as applied.
    /// </summary>
    internal static async Task<int> ReadMigrationMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            command.CommandText =
                "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
            command.Parameters.AddWithValue("$id", MigrationId);
            var result = await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false);
            return Convert.ToInt32(result);
        }
    }

    /// <summary>
    /// Requires the five predecessor objects to match these texts after whitespace collapsing. Here
    /// both tables still carry table-level UNIQUE constraints on the version columns, and the
    /// terminal trigger only discards overlays. A database that already has the claim_state column
    /// or either new partial index is then rejected as partly upgraded.
    /// </summary>
    private static async Task ValidatePredecessorSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        (string Type, string Name, string Sql)[] expectedPredecessorObjects =
        [
            ("table",
                "hybrid_edge_command_v2_aggregate_claims",
                """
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
                """),
            ("table",
                "hybrid_edge_aggregate_overlays",
                """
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
                    CHECK (length(protected_payload_blob)
                        BETWEEN 1 AND 1052672),
                    CHECK (state IN ('active', 'discarded', 'canonicalized'))
                ) STRICT;
                """),
            ("index",
                "ix_hybrid_edge_command_v2_aggregate_claims_scope",
                """
                CREATE INDEX ix_hybrid_edge_command_v2_aggregate_claims_scope
                ON hybrid_edge_command_v2_aggregate_claims (
                    business_id,
                    node_id,
                    aggregate_type,
                    aggregate_id,
                    operation_id
                );
                """),
            ("index",
                "ix_hybrid_edge_aggregate_overlays_scope_sequence",
                """
                CREATE INDEX ix_hybrid_edge_aggregate_overlays_scope_sequence
                ON hybrid_edge_aggregate_overlays (
                    business_id,
                    node_id,
                    aggregate_type,
                    aggregate_id,
                    state,
                    local_sequence
                );
                """),
            ("trigger",
                "trg_hybrid_edge_aggregate_overlay_terminal_discard",
                """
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
                """)
        ];
        foreach (var expected in expectedPredecessorObjects)
        {
            var actual = await ReadSchemaSqlAsync(
                connection,
                transaction,
                expected.Type,
                expected.Name,
                cancellationToken).ConfigureAwait(false);
            if (!SqlEquals(actual, expected.Sql))
            {
                throw InvalidMigration(
                    $"The predecessor schema object '{expected.Name}' is invalid.");
            }
        }

        if (await ColumnExistsAsync(
                connection,
                transaction,
                "hybrid_edge_command_v2_aggregate_claims",
                ClaimStateColumnName,
                cancellationToken).ConfigureAwait(false) ||
            await SchemaObjectExistsAsync(
                connection,
                transaction,
                ActiveClaimVersionIndexName,
                cancellationToken).ConfigureAwait(false) ||
            await SchemaObjectExistsAsync(
                connection,
                transaction,
                LiveOverlayVersionIndexName,
                cancellationToken).ConfigureAwait(false))
        {
            throw InvalidMigration(
                "The predecessor contains a partial aggregate release schema.");
        }
    }

    /// <summary>
    /// Counts claims that break the expected lifecycle before the rebuild. A claim counts if it has
    /// no journal row, has no overlay with the same identity and versions, or has an overlay state
    /// that contradicts the journal state. For example, a claim whose journal is rejected while its
    /// overlay is still active is counted, and any nonzero count aborts. The query starts from
    /// claims, so overlays without a claim, and journal states outside the listed ones, are not
    /// examined here.
    /// </summary>
    private static async Task ValidatePredecessorDataAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            command.CommandText = """
                SELECT COUNT(*)
                FROM hybrid_edge_command_v2_aggregate_claims AS claim
                LEFT JOIN hybrid_edge_command_v2_journal AS journal
                  ON journal.operation_id = claim.operation_id
                LEFT JOIN hybrid_edge_aggregate_overlays AS overlay
                  ON overlay.operation_id = claim.operation_id
                 AND overlay.aggregate_type = claim.aggregate_type
                 AND overlay.aggregate_id = claim.aggregate_id
                 AND overlay.business_id = claim.business_id
                 AND overlay.node_id = claim.node_id
                 AND overlay.previous_aggregate_version =
                        claim.previous_aggregate_version
                 AND overlay.resulting_aggregate_version =
                        claim.resulting_aggregate_version
                WHERE journal.operation_id IS NULL
                   OR overlay.operation_id IS NULL
                   OR (journal.transport_state IN (
                           'rejected', 'dependency_rejected', 'quarantined')
                       AND overlay.state <> 'discarded')
                   OR (journal.transport_state IN (
                           'pending', 'dispatching', 'ack_uncertain')
                       AND overlay.state <> 'active')
                   OR (journal.transport_state = 'acked'
                       AND overlay.state NOT IN ('active', 'canonicalized'));
                """;
            if (Convert.ToInt64(await command.ExecuteScalarAsync(
                    cancellationToken).ConfigureAwait(false)) != 0)
            {
                throw InvalidMigration(
                    "The predecessor aggregate claim/overlay lifecycle is incoherent.");
            }
        }
        // Foreign keys must also be clean, since the rebuild copies claim and overlay rows that
        // reference journal operation ids.
        await EnsureForeignKeysAreValidAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// After the rebuild, a claim joined to a rejected or dependency_rejected journal row must be
    /// released, with released_at_utc equal to the journal's updated_at_utc. Any other claim must
    /// be active with a NULL release time. Example: a claim whose journal row is quarantined must
    /// remain active. Claims without a journal row drop out of the join; the foreign-key check in
    /// ValidateCurrentSchemaAsync reports those.
    /// </summary>
    private static async Task ValidateCurrentDataAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            command.CommandText = """
                SELECT COUNT(*)
                FROM hybrid_edge_command_v2_aggregate_claims AS claim
                INNER JOIN hybrid_edge_command_v2_journal AS journal
                  ON journal.operation_id = claim.operation_id
                WHERE
                    (journal.transport_state IN (
                        'rejected', 'dependency_rejected') AND NOT (
                            claim.claim_state = 'released' AND
                            claim.released_at_utc = journal.updated_at_utc))
                    OR
                    (journal.transport_state NOT IN (
                        'rejected', 'dependency_rejected') AND NOT (
                            claim.claim_state = 'active' AND
                            claim.released_at_utc IS NULL));
                """;
            if (Convert.ToInt64(await command.ExecuteScalarAsync(
                    cancellationToken).ConfigureAwait(false)) != 0)
            {
                throw InvalidMigration(
                    "The current aggregate claim lifecycle is incoherent.");
            }
        }
    }

    /// <summary>
    /// Selects triggers and views whose SQL contains any of the three names as a plain substring
    /// via instr, so a match inside a longer name also counts. Rows with NULL sql are excluded, so
    /// GetString(2) never reads NULL. Sorting by type and then name returns triggers before views.
    /// </summary>
    private static async Task<IReadOnlyList<SchemaObject>>
        ReadDependentSchemaObjectsAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            command.CommandText = """
                SELECT type, name, sql
                FROM sqlite_schema
                WHERE type IN ('trigger', 'view')
                  AND sql IS NOT NULL
                  AND (
                      instr(sql, $claimTable) > 0 OR
                      instr(sql, $overlayTable) > 0 OR
                      instr(sql, $technicalView) > 0)
                ORDER BY type, name;
                """;
            command.Parameters.AddWithValue(
                "$claimTable",
                "hybrid_edge_command_v2_aggregate_claims");
            command.Parameters.AddWithValue(
                "$overlayTable",
                "hybrid_edge_aggregate_overlays");
            command.Parameters.AddWithValue(
                "$technicalView",
                "hybrid_edge_technical_redispatch_exact_overlay_sets_v1");

            var result = new List<SchemaObject>();
            var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken)
                           .ConfigureAwait(false))
                {
                    result.Add(new SchemaObject(
                        reader.GetString(0),
                        reader.GetString(1),
                        reader.GetString(2)));
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Trims whitespace and trailing semicolons from the stored view SQL and appends an AND NOT
    /// EXISTS clause that excludes operations with any claim that is not active. The result is
    /// valid SQL only when the stored text ends inside a WHERE clause that has an alias named
    /// journal in scope. Example: text ending in 'WHERE journal.x = 1;' ends, after the change, in
    /// 'WHERE journal.x = 1' plus the new clause and one closing semicolon.
    /// </summary>
    private static string AddActiveClaimPredicate(string predecessorViewSql) =>
        predecessorViewSql.Trim().TrimEnd(';') + '\n' +
        "  AND NOT EXISTS (" + '\n' +
        "        SELECT 1" + '\n' +
        "        FROM hybrid_edge_command_v2_aggregate_claims" + '\n' +
        "            AS lifecycle_claim" + '\n' +
        "        WHERE lifecycle_claim.operation_id = journal.operation_id" + '\n' +
        "          AND lifecycle_claim.claim_state <> 'active');";

    /// <summary>
    /// Streams the chosen columns, in the given order, into one SHA-256 hash. Each value is
    /// prefixed with its length so neighbouring values cannot run together: the values 'ab','c' and
    /// 'a','bc' hash differently. Returns the row count and the 64-character lowercase hex digest.
    /// Table, column and ORDER BY texts are interpolated into the SQL, and the callers pass only
    /// this class's constants.
    /// </summary>
    private static async Task<(long Count, string Digest)>
        ReadEvidenceDigestAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            string tableName,
            string columns,
            string orderBy,
            CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            command.CommandText =
                $"SELECT {columns} FROM {tableName} ORDER BY {orderBy};";
            var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                using var digest = IncrementalHash.CreateHash(
                    HashAlgorithmName.SHA256);
                long count = 0;
                while (await reader.ReadAsync(cancellationToken)
                           .ConfigureAwait(false))
                {
                    count++;
                    for (var index = 0; index < reader.FieldCount; index++)
                    {
                        var value = reader.GetValue(index);
                        // BLOB values arrive as byte arrays and are hashed raw. The length prefix
                        // is the four bytes of an int from BitConverter, in the machine's byte
                        // order.
                        if (value is byte[] bytes)
                        {
                            digest.AppendData(
                                BitConverter.GetBytes(bytes.Length));
                            digest.AppendData(bytes);
                        }
                        else
                        {
                            // Integers and text are hashed as their invariant-culture string in
                            // UTF-8. For example, the integer 42 contributes the length 2 and then
                            // the two bytes of "42".
                            var text = Convert.ToString(
                                value,
                                CultureInfo.InvariantCulture) ?? string.Empty;
                            var encoded = Encoding.UTF8.GetBytes(text);
                            digest.AppendData(
                                BitConverter.GetBytes(encoded.Length));
                            digest.AppendData(encoded);
                        }
                    }
                }
                return (
                    count,
                    Convert.ToHexString(digest.GetHashAndReset())
                        .ToLowerInvariant());
            }
        }
    }

    /// <summary>
    /// The staging tables are TEMP, so they live in sqlite_temp_schema rather than sqlite_schema. A
    /// table already using either name on this connection stops the upgrade before anything is
    /// dropped.
    /// </summary>
    private static async Task EnsureStagingTablesAreAbsentAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            command.CommandText = """
                SELECT COUNT(*)
                FROM sqlite_temp_schema
                WHERE name IN ($claimStaging, $overlayStaging);
                """;
            command.Parameters.AddWithValue(
                "$claimStaging",
                ClaimUpgradeStagingTableName);
            command.Parameters.AddWithValue(
                "$overlayStaging",
                OverlayUpgradeStagingTableName);
            if (Convert.ToInt64(await command.ExecuteScalarAsync(
                    cancellationToken).ConfigureAwait(false)) != 0)
            {
                throw InvalidMigration(
                    "A migration staging table already exists.");
            }
        }
    }

    private static async Task EnsureForeignKeysAreValidAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            command.CommandText =
                "SELECT COUNT(*) FROM pragma_foreign_key_check;";
            if (Convert.ToInt64(await command.ExecuteScalarAsync(
                    cancellationToken).ConfigureAwait(false)) != 0)
            {
                throw InvalidMigration(
                    "The schema has foreign-key violations.");
            }
        }
    }

    private static async Task<bool> ColumnExistsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string tableName,
        string columnName,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            command.CommandText =
                $"SELECT COUNT(*) FROM pragma_table_info({QuoteLiteral(tableName)}) WHERE name = $columnName;";
            command.Parameters.AddWithValue("$columnName", columnName);
            var result = await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false);
            return Convert.ToInt64(result) == 1;
        }
    }

    /// <summary>
    /// Matches by name across every object type in the main sqlite_schema, not in the temp schema.
    /// </summary>
    private static async Task<bool> SchemaObjectExistsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string name,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            command.CommandText =
                "SELECT COUNT(*) FROM sqlite_schema WHERE name = $name;";
            command.Parameters.AddWithValue("$name", name);
            var result = await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false);
            return Convert.ToInt64(result) != 0;
        }
    }

    /// <summary>
    /// Returns null both when no object of that type and name exists and when its sql column is
    /// NULL. ExecuteScalarAsync then yields null or DBNull, and neither one is a string.
    /// </summary>
    private static async Task<string?> ReadSchemaSqlAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string type,
        string name,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            command.CommandText =
                "SELECT sql FROM sqlite_schema WHERE type = $type AND name = $name;";
            command.Parameters.AddWithValue("$type", type);
            command.Parameters.AddWithValue("$name", name);
            var result = await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false);
            return result as string;
        }
    }

    /// <summary>
    /// Used for single statements and for multi-statement batches, such as the rebuild and the
    /// concatenated trigger SQL, which Microsoft.Data.Sqlite executes statement by statement.
    /// </summary>
    private static async Task ExecuteAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            command.CommandText = sql;
            await command.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A null actual, meaning the object is missing, never matches. Otherwise both texts are
    /// normalized and compared ordinally, so letter case and spacing between tokens still matter:
    /// "(a" and "( a" differ.
    /// </summary>
    private static bool SqlEquals(string? actual, string expected) =>
        actual is not null &&
        string.Equals(
            NormalizeSql(actual),
            NormalizeSql(expected),
            StringComparison.Ordinal);

    /// <summary>
    /// Collapses each whitespace run to one space, trims, then removes trailing semicolons: 'CREATE
    /// INDEX x\n  ON t (a);' becomes 'CREATE INDEX x ON t (a)'. Texts then match whether or not
    /// either one ends with a semicolon.
    /// </summary>
    private static string NormalizeSql(string sql) =>
        Regex.Replace(sql, @"\s+", " ").Trim().TrimEnd(';');

    /// <summary>
    /// Gives replayed trigger SQL exactly one trailing semicolon: both 'END' and 'END;;' become
    /// 'END;'.
    /// </summary>
    private static string EnsureTerminated(string sql) =>
        sql.Trim().TrimEnd(';') + ';';

    /// <summary>
    /// Double-quotes an identifier and doubles embedded quotes, so the name a"b becomes "a""b".
    /// </summary>
    private static string QuoteIdentifier(string value) =>
        '"' + value.Replace("\"", "\"\"", StringComparison.Ordinal) + '"';

    /// <summary>
    /// Single-quotes a literal and doubles embedded quotes, so a'b becomes 'a''b'.
    /// </summary>
    private static string QuoteLiteral(string value) =>
        "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>
    /// Builds the exception without throwing it, so each caller writes throw InvalidMigration(...).
    /// The reason is appended after a fixed prefix that names the migration.
    /// </summary>
    private static InvalidDataException InvalidMigration(string reason) =>
        new(
            "The terminal aggregate-claim release migration is invalid. " +
            reason);

    /// <summary>
    /// One sqlite_schema row read by ReadDependentSchemaObjectsAsync. Type is 'trigger' or 'view',
    /// and Sql is the stored CREATE text that is later replayed or extended.
    /// </summary>
    private sealed record SchemaObject(
        string Type,
        string Name,
        string Sql);
}
