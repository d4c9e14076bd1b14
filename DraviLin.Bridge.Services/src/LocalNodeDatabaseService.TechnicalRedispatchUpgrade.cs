/*
 * Upgrades an open Local Node SQLite database in place, inside one immediate transaction, from the
 * attested predecessor schema to the schema with audited technical-conflict redispatch and its
 * overlay-set successor. It first reads the operational profile, the catalog names, the migration
 * markers and the cutover state. It returns without changes when the profile differs or when the
 * target state is already present. Otherwise it rejects any mixed, populated or drifted
 * predecessor and runs one SQL batch that creates the authorization table and then rebuilds it
 * along with its triggers and view. It then re-checks markers, foreign keys and a reference
 * fingerprint, rewrites the stored schema fingerprint and commits, and any exception rolls every
 * change back.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService : IDisposable
{
    /// <summary>
    /// Returns normally in only three cases: the profile differs, the schema is already fully
    /// upgraded, or the upgrade committed. Every consistency failure throws InvalidDataException.
    /// Any exception, including cancellation, reaches the catch block, which rolls back everything
    /// done in the transaction and then rethrows. Every read and write passes the same transaction,
    /// so each check sees exactly the state that the later checks and the DDL batch act on.
    /// </summary>
    private async Task UpgradeAttestedTechnicalRedispatchSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // With deferred: false, Microsoft.Data.Sqlite starts an immediate transaction, which takes
        // the write lock before the first read. No other writer can then change the schema,
        // markers or rows between the checks below and the DDL that depends on them. await using
        // disposes the transaction at the end, and a transaction that was neither committed nor
        // rolled back is rolled back on disposal.
        await using var transaction = connection.BeginTransaction(deferred: false);

        // The try covers every step up to the commit, so the catch can roll back any failure. That
        // includes a thrown InvalidDataException, a SQLite error raised by a trigger or CHECK
        // constraint inside the batch, and cancellation.
        try
        {
            // The stored operational profile decides whether this upgrade applies at all. Only an
            // exact ordinal match with CurrentOperationalProfileId continues; a null value never
            // equals the current id, so it also takes the early exit below.
            var storedProfile = await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalProfileMetadataKey,
                    cancellationToken)
                .ConfigureAwait(false);
            // The comparison is ordinal, so a profile string that differs only in letter case
            // counts as a different profile and leaves the database untouched.
            if (!string.Equals(
                    storedProfile,
                    CurrentOperationalProfileId,
                    StringComparison.Ordinal))
            {
                // Nothing has been written yet, so this commit only ends the immediate transaction
                // and releases the write lock. This is the no-op path for databases on another
                // profile.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // requiredNames lists the catalog objects that make up the predecessor redispatch
            // schema. Its length is the count at which that schema counts as fully present in the
            // checks below.
            var requiredNames = HybridEdgeTechnicalConflictRedispatchSchemaV1
                .RequiredSchemaObjects;
            // An ordinal set, so catalog names are matched exactly. It collects which of the
            // required names currently exist in the database.
            var presentNames = new HashSet<string>(StringComparer.Ordinal);
            // Builds a parameterized IN query rather than splicing the names into the SQL. With
            // three required names the text becomes SELECT name FROM sqlite_schema WHERE name IN
            // ($name0,$name1,$name2); and carries three bound parameters. sqlite_schema lists
            // tables, indexes, triggers and views together, so an object of any kind counts as
            // present.
            await using (var catalog = connection.CreateCommand())
            {
                // The connection has an active transaction, and Microsoft.Data.Sqlite refuses to
                // execute a command on such a connection unless the command is bound to that
                // transaction.
                catalog.Transaction = transaction;
                // Only the prefix is fixed; the IN list grows with requiredNames.
                var sql = new StringBuilder(
                    "SELECT name FROM sqlite_schema WHERE name IN (");
                // Adds one placeholder and one parameter per required name, in array order.
                for (var index = 0; index < requiredNames.Length; index++)
                {
                    // A comma goes only between entries, so the list never starts or ends with a
                    // separator.
                    if (index > 0)
                        sql.Append(',');
                    // Placeholder names come from the loop index, so they stay unique whatever the
                    // object names contain.
                    var parameterName = $"$name{index}";
                    sql.Append(parameterName);
                    // The name is bound as a value, not embedded in the text, so quotes or other
                    // SQL characters in a name cannot change the query.
                    catalog.Parameters.AddWithValue(parameterName, requiredNames[index]);
                }
                sql.Append(");");
                catalog.CommandText = sql.ToString();
                // The reader is disposed when this block ends, before any later command runs on
                // the same connection.
                await using var reader = await catalog
                    .ExecuteReaderAsync(cancellationToken)
                    .ConfigureAwait(false);
                // Each row is one existing object name. The set absorbs repeats, so
                // presentNames.Count is the number of distinct names found.
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    presentNames.Add(reader.GetString(0));
            }

            // The cutover state of the outage-budget retirement step. Its IntegerVersion is
            // compared both with zero and with the retired-table count below, and the state is
            // read again after the batch has run.
            var cutoverState = await ReadTechnicalCutoverStateAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // The number of recorded rows for the retirement migration id. The pair check below
            // accepts only 0 or 1.
            var retirementMarkerCount = await ReadMigrationMarkerCountAsync(
                    connection,
                    transaction,
                    "20260825_0099_offline_outage_budget_retirement_v1",
                    cancellationToken)
                .ConfigureAwait(false);
            // The same count for the predecessor redispatch migration id, which the first half of
            // the batch inserts through $migrationId. The checks below accept only 0 or 1.
            var authorizationMarkerCount = await ReadMigrationMarkerCountAsync(
                    connection,
                    transaction,
                    "20260825_0100_technical_conflict_redispatch_v1",
                    cancellationToken)
                .ConfigureAwait(false);
            // Fast path for a database that is already upgraded: all required objects exist, the
            // cutover IntegerVersion is 0, and each marker is recorded exactly once. Nothing is
            // rewritten, so repeated calls are idempotent. For example, with 5 of 5 names present,
            // version 0 and markers 1 and 1, the method returns here. With the retirement marker
            // at 0 instead, it falls through to the checks below.
            if (presentNames.Count == requiredNames.Length &&
                cutoverState.IntegerVersion == 0 &&
                retirementMarkerCount == 1 &&
                authorizationMarkerCount == 1)
            {
                // Nothing has been written, so this commit only ends the transaction.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }
            // A count between none and all of the required objects is a state that no path below
            // can rebuild from. For example, 3 of 5 names present throws here, while 0 or 5
            // continue.
            if (presentNames.Count != 0 &&
                presentNames.Count != requiredNames.Length)
            {
                throw new InvalidDataException(
                    "The technical redispatch schema is partially present.");
            }
            // The redispatch objects and their marker must agree. Either both are absent (count 0,
            // marker 0) or both are present (all names, marker 1). Objects without the marker, or
            // a marker without objects, make this false.
            var pairBeforeState =
                (presentNames.Count == 0 && authorizationMarkerCount == 0) ||
                (presentNames.Count == requiredNames.Length &&
                    authorizationMarkerCount == 1);
            // The retirement pair must agree in the same way. Either IntegerVersion equals the
            // number of retired table names with no retirement marker, or IntegerVersion is 0 with
            // exactly one marker. For example, IntegerVersion 0 with retirementMarkerCount 0
            // satisfies neither branch.
            var pairAfterState =
                (cutoverState.IntegerVersion ==
                    HybridEdgeOfflineOutageBudgetRetirementV1.RetiredTableNames.Count &&
                    retirementMarkerCount == 0) ||
                (cutoverState.IntegerVersion == 0 && retirementMarkerCount == 1);
            // Both pairs must hold independently, which allows four accepted combinations. The
            // batch's CREATE TABLE IF NOT EXISTS and its ON CONFLICT DO NOTHING marker inserts
            // accept the predecessor table and its marker both when they exist and when they do
            // not.
            if (!pairBeforeState || !pairAfterState)
            {
                throw new InvalidDataException(
                    "The combined technical redispatch predecessor marker and schema topology is inconsistent.");
            }
            // Rows are counted only when the table exists. When no redispatch object is present
            // the count is taken as 0, without querying a table that is not there.
            var authorizationRowCount = presentNames.Count == requiredNames.Length
                ? await ReadTableRowCountAsync(
                        connection,
                        transaction,
                        "hybrid_edge_command_v2_technical_redispatch_authorizations_v1",
                        cancellationToken)
                    .ConfigureAwait(false)
                : 0L;
            // The batch renames this table and then drops the renamed copy without copying any
            // rows, so an existing authorization would be lost. A nonzero count is therefore
            // refused here, before any DDL runs. The guard table inside the batch repeats the same
            // check in SQL.
            if (authorizationRowCount != 0L)
            {
                throw new InvalidDataException(
                    "The technical redispatch predecessor contains authorization evidence and cannot be rebuilt.");
            }
            // These are the names the overlay-set schema requires that the predecessor schema does
            // not. Except removes the shared names and yields each remaining name once, so the
            // query below looks only at objects the batch itself must create.
            var overlaySetRequiredNames =
                HybridEdgeTechnicalConflictRedispatchOverlaySetMigrationV1
                    .RequiredSchemaObjects
                    .Except(requiredNames, StringComparer.Ordinal)
                    .ToArray();
            // If any of these successor-only objects already exists, the successor step was partly
            // applied without going through this path.
            var overlaySetOnlyNames = await ReadSchemaObjectNamesAsync(
                    connection,
                    transaction,
                    overlaySetRequiredNames,
                    cancellationToken)
                .ConfigureAwait(false);
            // The batch inserts the successor marker as its final statement, so a marker recorded
            // before the batch counts as partial successor state.
            var overlaySetMarkerCount = await ReadMigrationMarkerCountAsync(
                    connection,
                    transaction,
                    "20260825_0101_technical_conflict_redispatch_overlay_set_v1",
                    cancellationToken)
                .ConfigureAwait(false);
            // The rebuilt table adds overlay_member_count and overlay_set_sha256. Either column
            // already present on the predecessor table is the same kind of partial successor
            // state.
            var hasOverlayMemberCountColumn = await TableColumnExistsAsync(
                    connection,
                    transaction,
                    "hybrid_edge_command_v2_technical_redispatch_authorizations_v1",
                    "overlay_member_count",
                    cancellationToken)
                .ConfigureAwait(false);
            // The second successor column is checked on its own, so the presence of either column
            // alone is caught.
            var hasOverlaySetHashColumn = await TableColumnExistsAsync(
                    connection,
                    transaction,
                    "hybrid_edge_command_v2_technical_redispatch_authorizations_v1",
                    "overlay_set_sha256",
                    cancellationToken)
                .ConfigureAwait(false);
            // All four successor signals must be absent; any single one is enough to refuse the
            // upgrade.
            if (overlaySetMarkerCount != 0 ||
                overlaySetOnlyNames.Count != 0 ||
                hasOverlayMemberCountColumn ||
                hasOverlaySetHashColumn)
            {
                throw new InvalidDataException(
                    "The pre-technical-redispatch schema contains partial overlay-set cutover state.");
            }

            // The predecessor must have no foreign-key violations before the cutover. Any
            // violation found after the batch can then only come from the batch itself.
            var foreignKeyViolationCount = await ReadForeignKeyViolationCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            if (foreignKeyViolationCount != 0L)
            {
                throw new InvalidDataException(
                    "The predecessor Local Node schema contains foreign-key violations and cannot be upgraded.");
            }

            // The attestation: the schema fingerprint that an earlier run recorded in metadata.
            var storedFingerprint = await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalSchemaFingerprintMetadataKey,
                    cancellationToken)
                .ConfigureAwait(false);
            // Recomputes the fingerprint from the live schema, with no exclusions, inside the same
            // transaction.
            var expectedFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // A blank or missing stored fingerprint counts as unattested. A mismatch means the
            // schema changed after it was last attested, and the upgrade stops before touching
            // anything.
            if (string.IsNullOrWhiteSpace(storedFingerprint) ||
                !string.Equals(
                    storedFingerprint,
                    expectedFingerprint,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The predecessor Local Node schema is not attested for technical redispatch.");
            }
            // A neutral fingerprint of the live database. It leaves out the objects and migration
            // ids owned by the redispatch and terminal-release upgrades, plus the retired
            // outage-budget tables, so the value reflects only the rest of the schema.
            var actualNeutralFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken,
                    TechnicalRedispatchAndTerminalReleaseUpgradeObjectNames,
                    TechnicalRedispatchAndTerminalReleaseUpgradeMigrationIds,
                    HybridEdgeOfflineOutageBudgetRetirementV1.RetiredTableNames)
                .ConfigureAwait(false);
            // The reference value for the same exclusion lists. It takes no connection, so it does
            // not read this database.
            var expectedNeutralFingerprint =
                await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                        cancellationToken,
                        TechnicalRedispatchAndTerminalReleaseUpgradeObjectNames,
                        TechnicalRedispatchAndTerminalReleaseUpgradeMigrationIds,
                        HybridEdgeOfflineOutageBudgetRetirementV1.RetiredTableNames)
                    .ConfigureAwait(false);
            // Any difference outside the excluded objects means drift elsewhere in the schema. The
            // batch rewrites only the excluded boundary and cannot reconcile that drift, so the
            // method throws instead.
            if (!string.Equals(
                    actualNeutralFingerprint,
                    expectedNeutralFingerprint,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The predecessor Local Node schema differs outside the technical redispatch boundary.");
            }

            // One command carries the whole DDL batch; Microsoft.Data.Sqlite runs the statements
            // of a multi-statement CommandText in order, and the first failing one throws. The
            // first half prepends the retirement schema SQL and creates the predecessor table only
            // if it is absent. It then recreates the triggers: updates always abort, and deletes
            // abort unless the tenant-reset flag is '1'. Inserts need a quarantined journal row,
            // its latest terminal conflict attempt, matching permission evidence and exactly one
            // discarded overlay. The quarantined-to-pending move needs an authorization stamped
            // with the new updated_at_utc.
            await using (var catalog = connection.CreateCommand())
            {
                // Binding to the immediate transaction means every statement of the batch,
                // including a RAISE(ROLLBACK) from its triggers, takes effect or is undone
                // together with the checks above.
                catalog.Transaction = transaction;
                // The second half rebuilds the authorization table. It fills a guard table whose
                // CHECK allows only 0 with the COUNT(*) of authorizations, so a populated table
                // aborts the batch before anything is dropped. It drops all six triggers that name
                // the table, because SQLite's RENAME rewrites table references inside triggers and
                // those triggers would follow the old copy. It then renames the table, creates the
                // new one with overlay_member_count limited to 1 to 32 and a lowercase 64-hex
                // overlay_set_sha256, and drops the old copy and the guard table without copying
                // rows.
                catalog.CommandText =
                    $"{HybridEdgeOfflineOutageBudgetRetirementV1.CurrentSchemaSql}\n" +
                    """
                    CREATE TABLE IF NOT EXISTS hybrid_edge_command_v2_technical_redispatch_authorizations_v1 (
                        authorization_id TEXT PRIMARY KEY
                            CHECK (
                                length(authorization_id) = 36 AND
                                authorization_id = lower(authorization_id) AND
                                substr(authorization_id, 9, 1) = '-' AND
                                substr(authorization_id, 14, 1) = '-' AND
                                substr(authorization_id, 19, 1) = '-' AND
                                substr(authorization_id, 24, 1) = '-' AND
                                length(replace(authorization_id, '-', '')) = 32 AND
                                replace(authorization_id, '-', '')
                                    NOT GLOB '*[^0-9a-f]*' AND
                                authorization_id <>
                                    '00000000-0000-0000-0000-000000000000'),
                        operation_id TEXT NOT NULL UNIQUE,
                        receipt_id TEXT NOT NULL UNIQUE,
                        business_id INTEGER NOT NULL CHECK (business_id > 0),
                        node_id TEXT NOT NULL,
                        command_type TEXT NOT NULL CHECK (command_type IN (
                            'payment.manual-created',
                            'payment.cash-created')),
                        aggregate_type TEXT NOT NULL CHECK (aggregate_type = 'order'),
                        aggregate_id TEXT NOT NULL,
                        local_sequence INTEGER NOT NULL UNIQUE
                            CHECK (local_sequence > 0),
                        prior_attempt_id TEXT NOT NULL UNIQUE,
                        prior_attempt_number INTEGER NOT NULL
                            CHECK (prior_attempt_number > 0),
                        conflict_reason_code TEXT NOT NULL
                            CHECK (
                                conflict_reason_code =
                                    'edge_payment_operational_contract_invalid'),
                        conflict_response_sha256 TEXT NOT NULL,
                        conflict_response_signing_key_id TEXT NOT NULL,
                        conflict_response_signature TEXT NOT NULL,
                        protected_conflict_response_sha256 TEXT NOT NULL,
                        original_request_sha256 TEXT NOT NULL,
                        protected_original_request_sha256 TEXT NOT NULL,
                        deterministic_result_hash TEXT NOT NULL,
                        original_required_user_permissions_json TEXT NOT NULL
                            CHECK (
                                length(original_required_user_permissions_json)
                                    BETWEEN 3 AND 512),
                        original_required_user_permissions_sha256 TEXT NOT NULL,
                        conflict_response_protection_key_id TEXT NOT NULL,
                        not_applied_proof_kind TEXT NOT NULL
                            CHECK (
                                not_applied_proof_kind =
                                    'signed_terminal_conflict'),
                        not_applied_proof_sha256 TEXT NOT NULL,
                        required_authorization_permission TEXT NOT NULL
                            CHECK (
                                required_authorization_permission =
                                    'CanApproveCashDifference'),
                        authorizer_device_id TEXT NOT NULL,
                        authorizer_user_id TEXT NOT NULL,
                        authorizer_role_version INTEGER NOT NULL
                            CHECK (authorizer_role_version > 0),
                        redispatch_reason_code TEXT NOT NULL
                            CHECK (
                                redispatch_reason_code =
                                    'technical_contract_remediated'),
                        authorized_at_utc TEXT NOT NULL,
                        authorization_sha256 TEXT NOT NULL UNIQUE,
                        CHECK (length(operation_id) BETWEEN 1 AND 256),
                        CHECK (length(receipt_id) BETWEEN 1 AND 128),
                        CHECK (length(node_id) BETWEEN 1 AND 128),
                        CHECK (length(aggregate_id) BETWEEN 1 AND 256),
                        CHECK (length(conflict_response_signing_key_id) BETWEEN 1 AND 128),
                        CHECK (length(conflict_response_signature) BETWEEN 16 AND 2048),
                        CHECK (length(conflict_response_protection_key_id) BETWEEN 1 AND 128),
                        CHECK (length(authorizer_device_id) BETWEEN 1 AND 128),
                        CHECK (length(authorizer_user_id) BETWEEN 1 AND 128),
                        CHECK (length(authorized_at_utc) = 28),
                        CHECK (authorized_at_utc GLOB
                            '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z'),
                        CHECK (
                            length(conflict_response_sha256) = 64 AND
                            conflict_response_sha256 = lower(conflict_response_sha256) AND
                            conflict_response_sha256 NOT GLOB '*[^0-9a-f]*'),
                        CHECK (
                            length(protected_conflict_response_sha256) = 64 AND
                            protected_conflict_response_sha256 =
                                lower(protected_conflict_response_sha256) AND
                            protected_conflict_response_sha256 NOT GLOB '*[^0-9a-f]*'),
                        CHECK (
                            length(original_request_sha256) = 64 AND
                            original_request_sha256 = lower(original_request_sha256) AND
                            original_request_sha256 NOT GLOB '*[^0-9a-f]*'),
                        CHECK (
                            length(protected_original_request_sha256) = 64 AND
                            protected_original_request_sha256 =
                                lower(protected_original_request_sha256) AND
                            protected_original_request_sha256 NOT GLOB '*[^0-9a-f]*'),
                        CHECK (
                            length(deterministic_result_hash) = 64 AND
                            deterministic_result_hash = lower(deterministic_result_hash) AND
                            deterministic_result_hash NOT GLOB '*[^0-9a-f]*'),
                        CHECK (
                            length(original_required_user_permissions_sha256) = 64 AND
                            original_required_user_permissions_sha256 =
                                lower(original_required_user_permissions_sha256) AND
                            original_required_user_permissions_sha256 NOT GLOB '*[^0-9a-f]*'),
                        CHECK (
                            length(not_applied_proof_sha256) = 64 AND
                            not_applied_proof_sha256 = lower(not_applied_proof_sha256) AND
                            not_applied_proof_sha256 NOT GLOB '*[^0-9a-f]*'),
                        CHECK (
                            length(authorization_sha256) = 64 AND
                            authorization_sha256 = lower(authorization_sha256) AND
                            authorization_sha256 NOT GLOB '*[^0-9a-f]*')
                    ) STRICT;

                    DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_authorization_immutable_v1;
                    CREATE TRIGGER trg_he_technical_redispatch_authorization_immutable_v1
                    BEFORE UPDATE
                    ON hybrid_edge_command_v2_technical_redispatch_authorizations_v1
                    BEGIN
                        SELECT RAISE(
                            ROLLBACK,
                            'hybrid edge technical redispatch authorization is immutable');
                    END;

                    DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_authorization_delete_guard_v1;
                    CREATE TRIGGER trg_he_technical_redispatch_authorization_delete_guard_v1
                    BEFORE DELETE
                    ON hybrid_edge_command_v2_technical_redispatch_authorizations_v1
                    WHEN NOT EXISTS (
                        SELECT 1
                        FROM local_node_metadata
                        WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
                          AND value = '1')
                    BEGIN
                        SELECT RAISE(
                            ROLLBACK,
                            'hybrid edge technical redispatch authorization requires controlled retention');
                    END;

                    DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_authorization_validate_insert_v1;
                    CREATE TRIGGER trg_he_technical_redispatch_authorization_validate_insert_v1
                    BEFORE INSERT
                    ON hybrid_edge_command_v2_technical_redispatch_authorizations_v1
                    WHEN NOT EXISTS (
                        SELECT 1
                        FROM hybrid_edge_command_v2_journal AS journal
                        JOIN hybrid_edge_command_v2_dispatch_attempts AS attempt
                          ON attempt.operation_id = journal.operation_id
                        JOIN hybrid_edge_command_v2_permission_evidence AS permission
                          ON permission.operation_id = journal.operation_id
                        WHERE journal.operation_id = NEW.operation_id
                          AND journal.receipt_id = NEW.receipt_id
                          AND journal.business_id = NEW.business_id
                          AND journal.node_id = NEW.node_id
                          AND journal.command_type = NEW.command_type
                          AND journal.aggregate_type = NEW.aggregate_type
                          AND journal.aggregate_id = NEW.aggregate_id
                          AND journal.local_sequence = NEW.local_sequence
                          AND journal.deterministic_result_hash =
                                NEW.deterministic_result_hash
                          AND permission.required_user_permissions_sha256 =
                                NEW.original_required_user_permissions_sha256
                          AND permission.required_user_permissions_json =
                                NEW.original_required_user_permissions_json
                          AND journal.transport_state = 'quarantined'
                          AND journal.last_error_code =
                                'hybrid_edge_v2_dispatch_conflict'
                          AND journal.cloud_receipt_id IS NULL
                          AND journal.server_watermark IS NULL
                          AND attempt.attempt_id = NEW.prior_attempt_id
                          AND attempt.attempt_number = NEW.prior_attempt_number
                          AND attempt.attempt_state = 'terminal'
                          AND attempt.response_disposition = 'conflict'
                          AND attempt.rejection_code = NEW.conflict_reason_code
                          AND attempt.response_sha256 = NEW.conflict_response_sha256
                          AND attempt.response_signing_key_id =
                                NEW.conflict_response_signing_key_id
                          AND attempt.response_signature =
                                NEW.conflict_response_signature
                          AND attempt.response_protection_key_id =
                                NEW.conflict_response_protection_key_id
                          AND attempt.protected_response_sha256 =
                                NEW.protected_conflict_response_sha256
                          AND attempt.request_sha256 = NEW.original_request_sha256
                          AND attempt.protected_request_sha256 =
                                NEW.protected_original_request_sha256
                          AND attempt.cloud_receipt_id IS NULL
                          AND attempt.server_watermark IS NULL
                          AND attempt.attempt_number = (
                                SELECT MAX(current_attempt.attempt_number)
                                FROM hybrid_edge_command_v2_dispatch_attempts
                                    AS current_attempt
                                WHERE current_attempt.operation_id =
                                    journal.operation_id)
                          AND NEW.not_applied_proof_kind =
                                'signed_terminal_conflict'
                          AND NEW.not_applied_proof_sha256 =
                                NEW.conflict_response_sha256
                          AND NEW.authorized_at_utc >= attempt.terminalized_at_utc
                          AND NOT EXISTS (
                                SELECT 1
                                FROM hybrid_edge_command_v2_dispatch_claims AS claim
                                WHERE claim.operation_id = journal.operation_id)
                          AND NOT EXISTS (
                                SELECT 1
                                FROM hybrid_edge_command_v2_dependencies AS dependency
                                WHERE dependency.prerequisite_operation_id =
                                    journal.operation_id)
                          AND NOT EXISTS (
                                SELECT 1
                                FROM hybrid_edge_command_v2_conflict_repairs_v1 AS repair
                                WHERE repair.operation_id = journal.operation_id)
                          AND 1 = (
                                SELECT COUNT(*)
                                FROM hybrid_edge_aggregate_overlays AS overlay
                                WHERE overlay.operation_id = journal.operation_id
                                  AND overlay.receipt_id = journal.receipt_id
                                  AND overlay.local_sequence = journal.local_sequence
                                  AND overlay.business_id = journal.business_id
                                  AND overlay.node_id = journal.node_id
                                  AND overlay.aggregate_type = journal.aggregate_type
                                  AND overlay.aggregate_id = journal.aggregate_id
                                  AND overlay.command_type = journal.command_type
                                  AND overlay.state = 'discarded')
                          AND NOT EXISTS (
                                SELECT 1
                                FROM hybrid_edge_aggregate_overlays AS overlay
                                WHERE overlay.operation_id = journal.operation_id
                                  AND (
                                      overlay.receipt_id <> journal.receipt_id OR
                                      overlay.local_sequence <> journal.local_sequence OR
                                      overlay.business_id <> journal.business_id OR
                                      overlay.node_id <> journal.node_id OR
                                      overlay.aggregate_type <> journal.aggregate_type OR
                                      overlay.aggregate_id <> journal.aggregate_id OR
                                      overlay.command_type <> journal.command_type OR
                                      overlay.state <> 'discarded')))
                    BEGIN
                        SELECT RAISE(
                            ROLLBACK,
                            'hybrid edge technical redispatch authorization evidence is invalid');
                    END;DROP TRIGGER IF EXISTS
                        trg_hybrid_edge_command_v2_transport_transition;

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
                               AND authorization.authorized_at_utc = NEW.updated_at_utc)))
                    BEGIN
                        SELECT RAISE(
                            ROLLBACK,
                            'invalid hybrid edge V2 command transport transition');
                    END;DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_journal_transition_v1;
                    CREATE TRIGGER trg_he_technical_redispatch_journal_transition_v1
                    BEFORE UPDATE OF transport_state
                    ON hybrid_edge_command_v2_journal
                    WHEN OLD.transport_state = 'quarantined'
                      AND NEW.transport_state = 'pending'
                      AND NOT (
                          OLD.last_error_code = 'hybrid_edge_v2_dispatch_conflict' AND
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
                                AND authorization.authorized_at_utc = NEW.updated_at_utc)
                          AND NOT EXISTS (
                              SELECT 1
                              FROM hybrid_edge_command_v2_dispatch_claims AS claim
                              WHERE claim.operation_id = NEW.operation_id)
                          AND NOT EXISTS (
                              SELECT 1
                              FROM hybrid_edge_command_v2_dependencies AS dependency
                              WHERE dependency.prerequisite_operation_id =
                                    NEW.operation_id))
                    BEGIN
                        SELECT RAISE(
                            ROLLBACK,
                            'hybrid edge technical redispatch transition is invalid');
                    END;

                    DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_overlay_reactivate_v1;
                    CREATE TRIGGER trg_he_technical_redispatch_overlay_reactivate_v1
                    AFTER UPDATE OF transport_state
                    ON hybrid_edge_command_v2_journal
                    WHEN OLD.transport_state = 'quarantined'
                      AND NEW.transport_state = 'pending'
                      AND EXISTS (
                          SELECT 1
                          FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
                              AS authorization
                          WHERE authorization.operation_id = NEW.operation_id
                            AND authorization.receipt_id = NEW.receipt_id
                            AND authorization.local_sequence = NEW.local_sequence
                            AND authorization.authorized_at_utc = NEW.updated_at_utc)
                    BEGIN
                        UPDATE hybrid_edge_aggregate_overlays
                        SET state = 'active',
                            updated_at_utc = NEW.updated_at_utc
                        WHERE operation_id = NEW.operation_id
                          AND receipt_id = NEW.receipt_id
                          AND local_sequence = NEW.local_sequence
                          AND business_id = NEW.business_id
                          AND node_id = NEW.node_id
                          AND command_type = NEW.command_type
                          AND state = 'discarded';

                        UPDATE hybrid_edge_order_discount_overlays
                        SET state = 'active',
                            updated_at_utc = NEW.updated_at_utc
                        WHERE operation_id = NEW.operation_id
                          AND receipt_id = NEW.receipt_id
                          AND local_sequence = NEW.local_sequence
                          AND business_id = NEW.business_id
                          AND node_id = NEW.node_id
                          AND command_type = NEW.command_type
                          AND state = 'discarded';
                    END;
                    INSERT INTO schema_migrations (id, applied_at_utc) VALUES ($migrationId, $appliedAtUtc) ON CONFLICT (id) DO NOTHING;
                    CREATE TABLE hybrid_edge_technical_redispatch_overlay_set_0101_guard (
                        authorization_count INTEGER NOT NULL CHECK (authorization_count = 0)
                    ) STRICT;

                    INSERT INTO hybrid_edge_technical_redispatch_overlay_set_0101_guard (
                        authorization_count)
                    SELECT COUNT(*)
                    FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1;

                    DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_authorization_immutable_v1;
                    DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_authorization_delete_guard_v1;
                    DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_authorization_validate_insert_v1;
                    DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_journal_transition_v1;
                    DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_overlay_reactivate_v1;
                    DROP TRIGGER IF EXISTS
                        trg_hybrid_edge_command_v2_transport_transition;

                    ALTER TABLE hybrid_edge_command_v2_technical_redispatch_authorizations_v1
                        RENAME TO
                            hybrid_edge_command_v2_technical_redispatch_authorizations_pre_0101;

                    CREATE TABLE hybrid_edge_command_v2_technical_redispatch_authorizations_v1 (
                        authorization_id TEXT PRIMARY KEY
                            CHECK (
                                length(authorization_id) = 36 AND
                                authorization_id = lower(authorization_id) AND
                                substr(authorization_id, 9, 1) = '-' AND
                                substr(authorization_id, 14, 1) = '-' AND
                                substr(authorization_id, 19, 1) = '-' AND
                                substr(authorization_id, 24, 1) = '-' AND
                                length(replace(authorization_id, '-', '')) = 32 AND
                                replace(authorization_id, '-', '')
                                    NOT GLOB '*[^0-9a-f]*' AND
                                authorization_id <>
                                    '00000000-0000-0000-0000-000000000000'),
                        operation_id TEXT NOT NULL UNIQUE,
                        receipt_id TEXT NOT NULL UNIQUE,
                        business_id INTEGER NOT NULL CHECK (business_id > 0),
                        node_id TEXT NOT NULL,
                        command_type TEXT NOT NULL CHECK (command_type IN (
                            'payment.manual-created',
                            'payment.cash-created')),
                        aggregate_type TEXT NOT NULL CHECK (aggregate_type = 'order'),
                        aggregate_id TEXT NOT NULL,
                        local_sequence INTEGER NOT NULL UNIQUE
                            CHECK (local_sequence > 0),
                        prior_attempt_id TEXT NOT NULL UNIQUE,
                        prior_attempt_number INTEGER NOT NULL
                            CHECK (prior_attempt_number > 0),
                        conflict_reason_code TEXT NOT NULL
                            CHECK (
                                conflict_reason_code =
                                    'edge_payment_operational_contract_invalid'),
                        conflict_response_sha256 TEXT NOT NULL,
                        conflict_response_signing_key_id TEXT NOT NULL,
                        conflict_response_signature TEXT NOT NULL,
                        protected_conflict_response_sha256 TEXT NOT NULL,
                        original_request_sha256 TEXT NOT NULL,
                        protected_original_request_sha256 TEXT NOT NULL,
                        deterministic_result_hash TEXT NOT NULL,
                        original_required_user_permissions_json TEXT NOT NULL
                            CHECK (
                                length(original_required_user_permissions_json)
                                    BETWEEN 3 AND 512),
                        original_required_user_permissions_sha256 TEXT NOT NULL,
                        conflict_response_protection_key_id TEXT NOT NULL,
                        not_applied_proof_kind TEXT NOT NULL
                            CHECK (not_applied_proof_kind = 'signed_terminal_conflict'),
                        not_applied_proof_sha256 TEXT NOT NULL,
                        required_authorization_permission TEXT NOT NULL
                            CHECK (
                                required_authorization_permission =
                                    'CanApproveCashDifference'),
                        authorizer_device_id TEXT NOT NULL,
                        authorizer_user_id TEXT NOT NULL,
                        authorizer_role_version INTEGER NOT NULL
                            CHECK (authorizer_role_version > 0),
                        redispatch_reason_code TEXT NOT NULL
                            CHECK (
                                redispatch_reason_code =
                                    'technical_contract_remediated'),
                        authorized_at_utc TEXT NOT NULL,
                        overlay_member_count INTEGER NOT NULL
                            CHECK (overlay_member_count BETWEEN 1 AND 32),
                        overlay_set_sha256 TEXT NOT NULL,
                        authorization_sha256 TEXT NOT NULL UNIQUE,
                        CHECK (length(operation_id) BETWEEN 1 AND 256),
                        CHECK (length(receipt_id) BETWEEN 1 AND 128),
                        CHECK (length(node_id) BETWEEN 1 AND 128),
                        CHECK (length(aggregate_id) BETWEEN 1 AND 256),
                        CHECK (length(conflict_response_signing_key_id) BETWEEN 1 AND 128),
                        CHECK (length(conflict_response_signature) BETWEEN 16 AND 2048),
                        CHECK (length(conflict_response_protection_key_id) BETWEEN 1 AND 128),
                        CHECK (length(authorizer_device_id) BETWEEN 1 AND 128),
                        CHECK (length(authorizer_user_id) BETWEEN 1 AND 128),
                        CHECK (length(authorized_at_utc) = 28),
                        CHECK (authorized_at_utc GLOB
                            '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z'),
                        CHECK (
                            length(conflict_response_sha256) = 64 AND
                            conflict_response_sha256 = lower(conflict_response_sha256) AND
                            conflict_response_sha256 NOT GLOB '*[^0-9a-f]*'),
                        CHECK (
                            length(protected_conflict_response_sha256) = 64 AND
                            protected_conflict_response_sha256 =
                                lower(protected_conflict_response_sha256) AND
                            protected_conflict_response_sha256 NOT GLOB '*[^0-9a-f]*'),
                        CHECK (
                            length(original_request_sha256) = 64 AND
                            original_request_sha256 = lower(original_request_sha256) AND
                            original_request_sha256 NOT GLOB '*[^0-9a-f]*'),
                        CHECK (
                            length(protected_original_request_sha256) = 64 AND
                            protected_original_request_sha256 =
                                lower(protected_original_request_sha256) AND
                            protected_original_request_sha256 NOT GLOB '*[^0-9a-f]*'),
                        CHECK (
                            length(deterministic_result_hash) = 64 AND
                            deterministic_result_hash = lower(deterministic_result_hash) AND
                            deterministic_result_hash NOT GLOB '*[^0-9a-f]*'),
                        CHECK (
                            length(original_required_user_permissions_sha256) = 64 AND
                            original_required_user_permissions_sha256 =
                                lower(original_required_user_permissions_sha256) AND
                            original_required_user_permissions_sha256 NOT GLOB '*[^0-9a-f]*'),
                        CHECK (
                            length(not_applied_proof_sha256) = 64 AND
                            not_applied_proof_sha256 = lower(not_applied_proof_sha256) AND
                            not_applied_proof_sha256 NOT GLOB '*[^0-9a-f]*'),
                        CHECK (
                            length(overlay_set_sha256) = 64 AND
                            overlay_set_sha256 = lower(overlay_set_sha256) AND
                            overlay_set_sha256 NOT GLOB '*[^0-9a-f]*'),
                        CHECK (
                            length(authorization_sha256) = 64 AND
                            authorization_sha256 = lower(authorization_sha256) AND
                            authorization_sha256 NOT GLOB '*[^0-9a-f]*')
                    ) STRICT;

                    DROP TABLE
                        hybrid_edge_command_v2_technical_redispatch_authorizations_pre_0101;

                    DROP TABLE hybrid_edge_technical_redispatch_overlay_set_0101_guard;DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_authorization_immutable_v1;
                    CREATE TRIGGER trg_he_technical_redispatch_authorization_immutable_v1
                    BEFORE UPDATE
                    ON hybrid_edge_command_v2_technical_redispatch_authorizations_v1
                    BEGIN
                        SELECT RAISE(
                            ROLLBACK,
                            'hybrid edge technical redispatch authorization is immutable');
                    END;

                    DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_authorization_delete_guard_v1;
                    CREATE TRIGGER trg_he_technical_redispatch_authorization_delete_guard_v1
                    BEFORE DELETE
                    ON hybrid_edge_command_v2_technical_redispatch_authorizations_v1
                    WHEN NOT EXISTS (
                        SELECT 1
                        FROM local_node_metadata
                        WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
                          AND value = '1')
                    BEGIN
                        SELECT RAISE(
                            ROLLBACK,
                            'hybrid edge technical redispatch authorization requires controlled retention');
                    END;

                    DROP VIEW IF EXISTS
                        hybrid_edge_technical_redispatch_exact_overlay_sets_v1;
                    CREATE VIEW hybrid_edge_technical_redispatch_exact_overlay_sets_v1 AS
                    SELECT journal.operation_id,
                           CASE journal.command_type
                               WHEN 'payment.manual-created' THEN 1
                               WHEN 'payment.cash-created' THEN 2
                           END AS overlay_member_count
                    FROM hybrid_edge_command_v2_journal AS journal
                    WHERE journal.command_type IN (
                              'payment.manual-created',
                              'payment.cash-created')
                      AND journal.aggregate_type = 'order'
                      AND (CASE journal.command_type
                               WHEN 'payment.manual-created' THEN 1
                               WHEN 'payment.cash-created' THEN 2
                           END) = (
                            SELECT COUNT(*)
                            FROM hybrid_edge_command_v2_aggregate_claims AS claim
                            WHERE claim.operation_id = journal.operation_id)
                      AND (CASE journal.command_type
                               WHEN 'payment.manual-created' THEN 1
                               WHEN 'payment.cash-created' THEN 2
                           END) = (
                            SELECT COUNT(*)
                            FROM hybrid_edge_aggregate_overlays AS overlay
                            WHERE overlay.operation_id = journal.operation_id)
                      AND (CASE journal.command_type
                               WHEN 'payment.manual-created' THEN 1
                               WHEN 'payment.cash-created' THEN 2
                           END) = (
                            SELECT COUNT(*)
                            FROM hybrid_edge_command_v2_aggregate_claims AS claim
                            JOIN hybrid_edge_aggregate_overlays AS overlay
                              ON overlay.operation_id = claim.operation_id
                             AND overlay.aggregate_type = claim.aggregate_type
                             AND overlay.aggregate_id = claim.aggregate_id
                             AND overlay.business_id = claim.business_id
                             AND overlay.node_id = claim.node_id
                             AND overlay.previous_aggregate_version =
                                    claim.previous_aggregate_version
                             AND overlay.resulting_aggregate_version =
                                    claim.resulting_aggregate_version
                            WHERE claim.operation_id = journal.operation_id
                              AND claim.business_id = journal.business_id
                              AND claim.node_id = journal.node_id
                              AND overlay.receipt_id = journal.receipt_id
                              AND overlay.local_sequence = journal.local_sequence
                              AND overlay.business_id = journal.business_id
                              AND overlay.node_id = journal.node_id
                              AND overlay.command_type = journal.command_type
                              AND overlay.command_sha256 = journal.command_sha256
                              AND overlay.result_sha256 =
                                    journal.deterministic_result_hash
                              AND overlay.state = 'discarded')
                      AND NOT EXISTS (
                            SELECT 1
                            FROM hybrid_edge_order_discount_overlays AS unsupported
                            WHERE unsupported.operation_id = journal.operation_id)
                      AND (
                          (journal.command_type = 'payment.manual-created' AND
                           EXISTS (
                               SELECT 1
                               FROM hybrid_edge_command_v2_aggregate_claims AS claim
                               JOIN hybrid_edge_aggregate_overlays AS overlay
                                 ON overlay.operation_id = claim.operation_id
                                AND overlay.aggregate_type = claim.aggregate_type
                                AND overlay.aggregate_id = claim.aggregate_id
                               WHERE claim.operation_id = journal.operation_id
                                 AND claim.claim_ordinal = 0
                                 AND claim.bundle_size = 1
                                 AND claim.aggregate_type = journal.aggregate_type
                                 AND claim.aggregate_id = journal.aggregate_id
                                 AND claim.previous_aggregate_version =
                                        journal.expected_aggregate_version
                                 AND claim.resulting_aggregate_version =
                                        journal.expected_aggregate_version + 1
                                 AND overlay.payload_kind =
                                        'pos-order-payment-state-v1')) OR
                          (journal.command_type = 'payment.cash-created' AND
                           EXISTS (
                               SELECT 1
                               FROM hybrid_edge_command_v2_aggregate_claims AS claim
                               JOIN hybrid_edge_aggregate_overlays AS overlay
                                 ON overlay.operation_id = claim.operation_id
                                AND overlay.aggregate_type = claim.aggregate_type
                                AND overlay.aggregate_id = claim.aggregate_id
                               WHERE claim.operation_id = journal.operation_id
                                 AND claim.claim_ordinal = 0
                                 AND claim.bundle_size = 2
                                 AND claim.aggregate_type = 'cash-shift'
                                 AND overlay.payload_kind = 'pos-cash-movement-v1')
                           AND EXISTS (
                               SELECT 1
                               FROM hybrid_edge_command_v2_aggregate_claims AS claim
                               JOIN hybrid_edge_aggregate_overlays AS overlay
                                 ON overlay.operation_id = claim.operation_id
                                AND overlay.aggregate_type = claim.aggregate_type
                                AND overlay.aggregate_id = claim.aggregate_id
                               WHERE claim.operation_id = journal.operation_id
                                 AND claim.claim_ordinal = 1
                                 AND claim.bundle_size = 2
                                 AND claim.aggregate_type = journal.aggregate_type
                                 AND claim.aggregate_id = journal.aggregate_id
                                 AND claim.previous_aggregate_version =
                                        journal.expected_aggregate_version
                                 AND claim.resulting_aggregate_version =
                                        journal.expected_aggregate_version + 1
                                 AND overlay.payload_kind =
                                        'pos-order-payment-state-v1')));

                    DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_authorization_validate_insert_v1;
                    CREATE TRIGGER trg_he_technical_redispatch_authorization_validate_insert_v1
                    BEFORE INSERT
                    ON hybrid_edge_command_v2_technical_redispatch_authorizations_v1
                    WHEN NOT EXISTS (
                        SELECT 1
                        FROM hybrid_edge_command_v2_journal AS journal
                        JOIN hybrid_edge_command_v2_dispatch_attempts AS attempt
                          ON attempt.operation_id = journal.operation_id
                        JOIN hybrid_edge_command_v2_permission_evidence AS permission
                          ON permission.operation_id = journal.operation_id
                        JOIN hybrid_edge_technical_redispatch_exact_overlay_sets_v1
                            AS overlay_set
                          ON overlay_set.operation_id = journal.operation_id
                        WHERE journal.operation_id = NEW.operation_id
                          AND journal.receipt_id = NEW.receipt_id
                          AND journal.business_id = NEW.business_id
                          AND journal.node_id = NEW.node_id
                          AND journal.command_type = NEW.command_type
                          AND journal.aggregate_type = NEW.aggregate_type
                          AND journal.aggregate_id = NEW.aggregate_id
                          AND journal.local_sequence = NEW.local_sequence
                          AND journal.deterministic_result_hash =
                                NEW.deterministic_result_hash
                          AND overlay_set.overlay_member_count =
                                NEW.overlay_member_count
                          AND permission.required_user_permissions_sha256 =
                                NEW.original_required_user_permissions_sha256
                          AND permission.required_user_permissions_json =
                                NEW.original_required_user_permissions_json
                          AND journal.transport_state = 'quarantined'
                          AND journal.last_error_code =
                                'hybrid_edge_v2_dispatch_conflict'
                          AND journal.cloud_receipt_id IS NULL
                          AND journal.server_watermark IS NULL
                          AND attempt.attempt_id = NEW.prior_attempt_id
                          AND attempt.attempt_number = NEW.prior_attempt_number
                          AND attempt.attempt_state = 'terminal'
                          AND attempt.response_disposition = 'conflict'
                          AND attempt.rejection_code = NEW.conflict_reason_code
                          AND attempt.response_sha256 = NEW.conflict_response_sha256
                          AND attempt.response_signing_key_id =
                                NEW.conflict_response_signing_key_id
                          AND attempt.response_signature =
                                NEW.conflict_response_signature
                          AND attempt.response_protection_key_id =
                                NEW.conflict_response_protection_key_id
                          AND attempt.protected_response_sha256 =
                                NEW.protected_conflict_response_sha256
                          AND attempt.request_sha256 = NEW.original_request_sha256
                          AND attempt.protected_request_sha256 =
                                NEW.protected_original_request_sha256
                          AND attempt.cloud_receipt_id IS NULL
                          AND attempt.server_watermark IS NULL
                          AND attempt.attempt_number = (
                                SELECT MAX(current_attempt.attempt_number)
                                FROM hybrid_edge_command_v2_dispatch_attempts
                                    AS current_attempt
                                WHERE current_attempt.operation_id =
                                    journal.operation_id)
                          AND NEW.not_applied_proof_kind =
                                'signed_terminal_conflict'
                          AND NEW.not_applied_proof_sha256 =
                                NEW.conflict_response_sha256
                          AND NEW.authorized_at_utc >= attempt.terminalized_at_utc
                          AND NOT EXISTS (
                                SELECT 1
                                FROM hybrid_edge_command_v2_dispatch_claims AS claim
                                WHERE claim.operation_id = journal.operation_id)
                          AND NOT EXISTS (
                                SELECT 1
                                FROM hybrid_edge_command_v2_dependencies AS dependency
                                WHERE dependency.prerequisite_operation_id =
                                    journal.operation_id)
                          AND NOT EXISTS (
                                SELECT 1
                                FROM hybrid_edge_command_v2_conflict_repairs_v1 AS repair
                                WHERE repair.operation_id = journal.operation_id))
                    BEGIN
                        SELECT RAISE(
                            ROLLBACK,
                            'hybrid edge technical redispatch authorization evidence is invalid');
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
                               AND authorization.authorized_at_utc = NEW.updated_at_utc)))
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
                          OLD.last_error_code = 'hybrid_edge_v2_dispatch_conflict' AND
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
                              SELECT 1
                              FROM hybrid_edge_command_v2_dispatch_claims AS claim
                              WHERE claim.operation_id = NEW.operation_id)
                          AND NOT EXISTS (
                              SELECT 1
                              FROM hybrid_edge_command_v2_dependencies AS dependency
                              WHERE dependency.prerequisite_operation_id =
                                    NEW.operation_id))
                    BEGIN
                        SELECT RAISE(
                            ROLLBACK,
                            'hybrid edge technical redispatch transition is invalid');
                    END;

                    DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_overlay_reactivate_v1;
                    CREATE TRIGGER trg_he_technical_redispatch_overlay_reactivate_v1
                    AFTER UPDATE OF transport_state
                    ON hybrid_edge_command_v2_journal
                    WHEN OLD.transport_state = 'quarantined'
                      AND NEW.transport_state = 'pending'
                      AND EXISTS (
                          SELECT 1
                          FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
                              AS authorization
                          WHERE authorization.operation_id = NEW.operation_id
                            AND authorization.receipt_id = NEW.receipt_id
                            AND authorization.local_sequence = NEW.local_sequence
                            AND authorization.authorized_at_utc = NEW.updated_at_utc)
                    BEGIN
                        UPDATE hybrid_edge_aggregate_overlays
                        SET state = 'active',
                            updated_at_utc = NEW.updated_at_utc
                        WHERE operation_id = NEW.operation_id
                          AND receipt_id = NEW.receipt_id
                          AND local_sequence = NEW.local_sequence
                          AND business_id = NEW.business_id
                          AND node_id = NEW.node_id
                          AND command_type = NEW.command_type
                          AND state = 'discarded'
                          AND EXISTS (
                              SELECT 1
                              FROM hybrid_edge_command_v2_aggregate_claims AS claim
                              WHERE claim.operation_id =
                                    hybrid_edge_aggregate_overlays.operation_id
                                AND claim.business_id =
                                    hybrid_edge_aggregate_overlays.business_id
                                AND claim.node_id =
                                    hybrid_edge_aggregate_overlays.node_id
                                AND claim.aggregate_type =
                                    hybrid_edge_aggregate_overlays.aggregate_type
                                AND claim.aggregate_id =
                                    hybrid_edge_aggregate_overlays.aggregate_id
                                AND claim.previous_aggregate_version =
                                    hybrid_edge_aggregate_overlays.previous_aggregate_version
                                AND claim.resulting_aggregate_version =
                                    hybrid_edge_aggregate_overlays.resulting_aggregate_version);
                    END;

                    DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_claim_update_guard_v1;
                    CREATE TRIGGER trg_he_technical_redispatch_claim_update_guard_v1
                    BEFORE UPDATE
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

                    DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_claim_delete_guard_v1;
                    CREATE TRIGGER trg_he_technical_redispatch_claim_delete_guard_v1
                    BEFORE DELETE
                    ON hybrid_edge_command_v2_aggregate_claims
                    WHEN EXISTS (
                        SELECT 1
                        FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
                            AS authorization
                        WHERE authorization.operation_id = OLD.operation_id)
                      AND NOT EXISTS (
                        SELECT 1
                        FROM local_node_metadata
                        WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
                          AND value = '1')
                    BEGIN
                        SELECT RAISE(
                            ROLLBACK,
                            'authorized technical redispatch claim bundle requires controlled retention');
                    END;

                    DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_claim_insert_guard_v1;
                    CREATE TRIGGER trg_he_technical_redispatch_claim_insert_guard_v1
                    BEFORE INSERT
                    ON hybrid_edge_command_v2_aggregate_claims
                    WHEN EXISTS (
                        SELECT 1
                        FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
                            AS authorization
                        WHERE authorization.operation_id = NEW.operation_id)
                    BEGIN
                        SELECT RAISE(
                            ROLLBACK,
                            'authorized technical redispatch claim bundle cannot grow');
                    END;

                    DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_overlay_binding_update_guard_v1;
                    CREATE TRIGGER trg_he_technical_redispatch_overlay_binding_update_guard_v1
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
                    WHEN EXISTS (
                        SELECT 1
                        FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
                            AS authorization
                        WHERE authorization.operation_id = OLD.operation_id
                           OR authorization.operation_id = NEW.operation_id)
                    BEGIN
                        SELECT RAISE(
                            ROLLBACK,
                            'authorized technical redispatch overlay binding is immutable');
                    END;

                    DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_overlay_delete_guard_v1;
                    CREATE TRIGGER trg_he_technical_redispatch_overlay_delete_guard_v1
                    BEFORE DELETE
                    ON hybrid_edge_aggregate_overlays
                    WHEN EXISTS (
                        SELECT 1
                        FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
                            AS authorization
                        WHERE authorization.operation_id = OLD.operation_id)
                      AND NOT EXISTS (
                        SELECT 1
                        FROM local_node_metadata
                        WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
                          AND value = '1')
                    BEGIN
                        SELECT RAISE(
                            ROLLBACK,
                            'authorized technical redispatch overlay requires controlled retention');
                    END;

                    DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_overlay_insert_guard_v1;
                    CREATE TRIGGER trg_he_technical_redispatch_overlay_insert_guard_v1
                    BEFORE INSERT
                    ON hybrid_edge_aggregate_overlays
                    WHEN EXISTS (
                        SELECT 1
                        FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
                            AS authorization
                        WHERE authorization.operation_id = NEW.operation_id)
                    BEGIN
                        SELECT RAISE(
                            ROLLBACK,
                            'authorized technical redispatch overlay set cannot grow');
                    END;

                    DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_discount_insert_guard_v1;
                    CREATE TRIGGER trg_he_technical_redispatch_discount_insert_guard_v1
                    BEFORE INSERT
                    ON hybrid_edge_order_discount_overlays
                    WHEN EXISTS (
                        SELECT 1
                        FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
                            AS authorization
                        WHERE authorization.operation_id = NEW.operation_id)
                    BEGIN
                        SELECT RAISE(
                            ROLLBACK,
                            'authorized technical redispatch cannot gain an unsupported overlay');
                    END;

                    DROP TRIGGER IF EXISTS
                        trg_he_technical_redispatch_discount_move_guard_v1;
                    CREATE TRIGGER trg_he_technical_redispatch_discount_move_guard_v1
                    BEFORE UPDATE OF operation_id
                    ON hybrid_edge_order_discount_overlays
                    WHEN EXISTS (
                        SELECT 1
                        FROM hybrid_edge_command_v2_technical_redispatch_authorizations_v1
                            AS authorization
                        WHERE authorization.operation_id = OLD.operation_id
                           OR authorization.operation_id = NEW.operation_id)
                    BEGIN
                        SELECT RAISE(
                            ROLLBACK,
                            'authorized technical redispatch unsupported overlay binding is immutable');
                    END;
                    INSERT INTO schema_migrations (id, applied_at_utc) VALUES ($overlaySetMigrationId, $appliedAtUtc) ON CONFLICT (id) DO NOTHING;
                    """;
                // $migrationId is used by the first half's marker INSERT into schema_migrations.
                // ON CONFLICT (id) DO NOTHING leaves an existing row in place, so a run over an
                // already present predecessor still ends with exactly one marker, as the fast path
                // requires on the next call.
                catalog.Parameters.AddWithValue(
                    "$migrationId",
                    "20260825_0100_technical_conflict_redispatch_v1");
                // One timestamp, in the round-trip O format, serves both marker inserts, so the
                // predecessor and successor markers written in one run share their applied_at_utc.
                catalog.Parameters.AddWithValue(
                    "$appliedAtUtc",
                    DateTimeOffset.UtcNow.ToString("O"));
                // $overlaySetMigrationId is used by the final INSERT, which runs only after the
                // guards exist. Once an authorization row exists, its aggregate claims cannot be
                // inserted or updated. Its overlays cannot be inserted or have their binding
                // columns changed, while state and updated_at_utc stay writable for reactivation.
                // Outside a tenant reset, those claims and overlays cannot be deleted, and
                // discount overlays cannot be added to or moved onto the operation.
                catalog.Parameters.AddWithValue(
                    "$overlaySetMigrationId",
                    "20260825_0101_technical_conflict_redispatch_overlay_set_v1");
                // The view lists an operation only when its claims, its overlays and its exactly
                // matching discarded claim-overlay pairs each number 1 for payment.manual-created
                // or 2 for payment.cash-created. There must also be no discount overlay, and the
                // claims must fit the expected shape: ordinal 0 on the order, moving from the
                // expected version to version + 1, or a cash-shift at ordinal 0 plus the order at
                // ordinal 1. A cash payment with two claims but one overlay is left out. The
                // rebuilt triggers join the view and require matching overlay_member_count.
                await catalog.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            // Runs after the batch on the same transaction and before the cutover state is
            // re-read, so whatever it changes is subject to the marker, foreign-key and
            // fingerprint checks that follow.
            await RestoreAppliedRedispatchSuccessorGuardsAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // Re-reads the cutover state now that the batch, including the prepended retirement
            // SQL, has run.
            cutoverState = await ReadTechnicalCutoverStateAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // Whichever of the accepted retirement combinations existed before the batch, the
            // state must now show IntegerVersion 0 and MarkerSchemaVersion 2. Any other value
            // means the batch did not leave the expected markers, and the catch rolls everything
            // back.
            if (cutoverState.IntegerVersion != 0 ||
                cutoverState.MarkerSchemaVersion != 2)
            {
                throw new InvalidDataException(
                    "The combined outage-budget retirement and technical redispatch markers are invalid.");
            }
            // Foreign keys are checked again. The predecessor was free of violations, so any
            // violation now comes from the cutover, and throwing undoes the whole batch.
            foreignKeyViolationCount = await ReadForeignKeyViolationCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            if (foreignKeyViolationCount != 0L)
            {
                throw new InvalidDataException(
                    "The technical redispatch schema cutover produced foreign-key violations.");
            }

            // The full fingerprint of the upgraded schema, with no exclusions. It is not compared
            // here; it is stored below as the new attested value.
            var upgradedFingerprint =
                await ComputeCurrentOperationalSchemaFingerprintAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
            // The neutral fingerprint of the result now excludes only the terminal aggregate-claim
            // and version-slot release objects and migration ids, and passes null for retired
            // tables. The redispatch objects are no longer excluded, so they must match the
            // reference as well.
            var upgradedNeutralFingerprint =
                await ComputeCurrentOperationalSchemaFingerprintAsync(
                        connection,
                        transaction,
                        cancellationToken,
                        TerminalAggregateClaimAndVersionSlotReleaseUpgradeObjectNames,
                        TerminalAggregateClaimAndVersionSlotReleaseUpgradeMigrationIds,
                        null)
                    .ConfigureAwait(false);
            // The reference computed from the same exclusion lists, again without reading this
            // database.
            var upgradedExpectedNeutralFingerprint =
                await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                        cancellationToken,
                        TerminalAggregateClaimAndVersionSlotReleaseUpgradeObjectNames,
                        TerminalAggregateClaimAndVersionSlotReleaseUpgradeMigrationIds,
                        null)
                    .ConfigureAwait(false);
            // A mismatch means the batch left the schema different from the reference. Nothing is
            // attested in that case, and the catch rolls the cutover back.
            if (!string.Equals(
                    upgradedNeutralFingerprint,
                    upgradedExpectedNeutralFingerprint,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The technical redispatch schema cutover did not produce the attested current schema.");
            }

            // Writes the new attestation in the same transaction, so the fingerprint and the
            // schema commit or roll back together.
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // The statement only updates and never inserts. The row for this key was read as
                // nonblank by the attestation check above, inside the same immediate transaction.
                command.CommandText =
                    """
                    UPDATE local_node_metadata
                    SET value = $fingerprint,
                        updated_at_utc = $updatedAtUtc
                    WHERE key = $fingerprintKey;
                    """;
                // The full fingerprint computed after the batch, so the next attestation check
                // compares against the upgraded schema.
                command.Parameters.AddWithValue(
                    "$fingerprint",
                    upgradedFingerprint);
                // The same key that the attestation check read before the batch.
                command.Parameters.AddWithValue(
                    "$fingerprintKey",
                    CurrentOperationalSchemaFingerprintMetadataKey);
                // This timestamp is taken separately from the marker timestamp, so the two values
                // can differ slightly.
                command.Parameters.AddWithValue(
                    "$updatedAtUtc",
                    DateTimeOffset.UtcNow.ToString("O"));
                // Returns the number of metadata rows changed by the UPDATE.
                var rows = await command.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
                // Exactly one row must change. Zero means the key was not found, and more than one
                // means the key matched several rows. Either case throws and rolls back the schema
                // change as well.
                if (rows != 1)
                {
                    throw new InvalidDataException(
                        "The technical redispatch schema attestation was not updated exactly once.");
                }
            }

            // The commit makes the batch, both markers and the new attestation durable together.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // Logged only after a successful commit, so the message never reports an upgrade that
            // was rolled back.
            _logger.LogInformation(
                "Local Node operational schema upgraded in place for audited technical-conflict redispatch.");
        }
        catch
        {
            // Uses CancellationToken.None, so a cancelled token, which may itself be the cause of
            // the failure, cannot also stop the rollback. The bare throw then rethrows the
            // original exception with its stack trace.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
