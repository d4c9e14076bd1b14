/*
 * Upgrades the Local Node's SQLite schema in place so that each technical-redispatch authorization
 * row records an overlay member count and an overlay-set hash, and reinstalls the view and
 * triggers that check those values. One immediate transaction carries every step. Probes of the
 * profile, schema objects, migration marker, two columns, a row count and foreign-key violations
 * decide between skipping, verifying an already-upgraded schema, or cutting over from an untouched
 * predecessor. The cutover runs two SQL batches and restores successor guards. It then re-runs the
 * probes and compares fingerprints with a reference before it stores the new attestation and
 * commits. Any exception rolls everything back.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService : IDisposable
{
    /// <summary>
    /// Expects an open connection with no transaction of its own, because the method begins,
    /// commits and rolls back its own transaction on it, and Microsoft.Data.Sqlite does not allow a
    /// second transaction while one is pending. It returns normally in three cases: a different
    /// operational profile, an already-upgraded and attested schema, or a finished cutover.
    /// Rejected shapes or attestations surface as InvalidDataException, and failing SQL surfaces as
    /// the provider's exception, in both cases after rollback.
    /// </summary>
    private async Task UpgradeAttestedTechnicalRedispatchOverlaySetSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Passing false asks Microsoft.Data.Sqlite for a non-deferred (immediate) transaction. The
        // write lock is taken before the first read, so no other writer can change the schema or
        // the authorization table between the checks below and the cutover that relies on them.
        await using var transaction = connection.BeginTransaction(false);
        // All reads, checks and writes sit inside this block. The InvalidDataException thrown by
        // any check, a cancellation and a failing SQL statement therefore all reach the one catch
        // below, which rolls the transaction back.
        try
        {
            // The profile is read inside the transaction, so the value compared below stays
            // protected by the write lock for the rest of the method. The comparison is ordinal,
            // so a stored value that differs only in letter case does not match and takes the
            // early exit.
            var storedProfileId = await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalProfileMetadataKey,
                    cancellationToken)
                .ConfigureAwait(false);
            // A node on a different operational profile is not covered by this upgrade. Committing
            // ends the transaction, which has only read, and leaves the database as it was.
            if (!string.Equals(
                    storedProfileId,
                    CurrentOperationalProfileId,
                    StringComparison.Ordinal))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                // Returning here leaves the schema and the stored fingerprint untouched and writes
                // no log entry. From the caller's side, a skipped node and an upgraded node
                // therefore look the same.
                return;
            }

            // These are the objects the upgraded schema must contain. They are used both to
            // recognise a finished upgrade and to verify the cutover.
            var requiredNames =
                HybridEdgeTechnicalConflictRedispatchOverlaySetMigrationV1
                    .RequiredSchemaObjects;
            // This one snapshot of present object names serves three tests: whether every required
            // object exists for the current shape, whether every predecessor object exists, and
            // whether any object that only this migration adds is already there. It is read again
            // after the cutover, because the batches change which objects exist.
            var presentNames = await ReadSchemaObjectNamesAsync(
                    connection,
                    transaction,
                    requiredNames,
                    cancellationToken)
                .ConfigureAwait(false);
            // The marker must be present exactly once for an upgraded schema and absent for the
            // predecessor.
            var markerCount = await ReadMigrationMarkerCountAsync(
                    connection,
                    transaction,
                    "20260825_0101_technical_conflict_redispatch_overlay_set_v1",
                    cancellationToken)
                .ConfigureAwait(false);
            // The two column probes must agree. Both true is part of the current shape, and both
            // false is required for the upgrade. A mix, such as overlay_member_count present but
            // overlay_set_sha256 absent, fails the current-shape test and then the upgrade check,
            // so it ends in an exception rather than a second cutover.
            var hasMemberCountColumn = await TableColumnExistsAsync(
                    connection,
                    transaction,
                    "hybrid_edge_command_v2_technical_redispatch_authorizations_v1",
                    "overlay_member_count",
                    cancellationToken)
                .ConfigureAwait(false);
            // On an upgradable predecessor, the table under this name must lack both columns.
            // After the first batch renames it, the same name refers to the table created by the
            // second batch, which is why the re-probe later expects both columns to be present.
            var hasSetShaColumn = await TableColumnExistsAsync(
                    connection,
                    transaction,
                    "hybrid_edge_command_v2_technical_redispatch_authorizations_v1",
                    "overlay_set_sha256",
                    cancellationToken)
                .ConfigureAwait(false);
            // This row count decides whether the drop-and-recreate path may run at all. See the
            // check at 152.
            var authorizationCount = await ReadTableRowCountAsync(
                    connection,
                    transaction,
                    "hybrid_edge_command_v2_technical_redispatch_authorizations_v1",
                    cancellationToken)
                .ConfigureAwait(false);
            // Foreign-key violations block every outcome: the already-current path, the upgrade
            // path and the post-cutover check all require zero. Because the count is taken before
            // anything changes, the cutover never starts on data that already reports a violation.
            var foreignKeyViolationCount = await ReadForeignKeyViolationCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // All five conditions must hold for the schema to count as already upgraded. A marker
            // count other than 1 falls through to the upgrade checks, and those reject it.
            var currentShape = markerCount == 1 &&
                               hasMemberCountColumn &&
                               hasSetShaColumn &&
                               requiredNames.All(presentNames.Contains) &&
                               foreignKeyViolationCount == 0;
            // The stored attestation is read once and serves both paths. It does not need
            // re-reading later, because this method replaces it only at the very end, after every
            // check has passed.
            var storedFingerprint = await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalSchemaFingerprintMetadataKey,
                    cancellationToken)
                .ConfigureAwait(false);
            // The live fingerprint is computed once here and reused by both paths as the value the
            // stored attestation must equal.
            var actualFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // The upgrade path below is reached whenever any of the five conditions fails. It then
            // throws unless the schema is an exact, untouched predecessor, so a schema that is
            // neither current nor predecessor never gets past the checks.
            if (currentShape)
            {
                // Already upgraded, so this path only verifies and never writes. It omits the
                // terminal aggregate claim and version slot release upgrade's objects and
                // migration ids from both sides, so those do not affect the comparison with the
                // reference.
                var currentComparableFingerprint =
                    await ComputeCurrentOperationalSchemaFingerprintAsync(
                            connection,
                            transaction,
                            cancellationToken,
                            schemaObjectNamesToExclude:
                                TerminalAggregateClaimAndVersionSlotReleaseUpgradeObjectNames,
                            migrationIdsToExcludeFromAppliedMigrationDigest:
                                TerminalAggregateClaimAndVersionSlotReleaseUpgradeMigrationIds)
                        .ConfigureAwait(false);
                // The reference fingerprint takes no connection or transaction, so it is not read
                // from this node's database. Both sides get the same two exclusion lists. The
                // objects and migration ids of the terminal aggregate claim and version slot
                // release upgrade can therefore differ between node and reference without changing
                // the result.
                var expectedComparableFingerprint =
                    await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                            cancellationToken,
                            schemaObjectNamesToExclude:
                                TerminalAggregateClaimAndVersionSlotReleaseUpgradeObjectNames,
                            migrationIdsToExcludeFromAppliedMigrationDigest:
                                TerminalAggregateClaimAndVersionSlotReleaseUpgradeMigrationIds)
                        .ConfigureAwait(false);
                // An already-current schema is accepted only if the stored fingerprint is present,
                // matches the live schema and matches the reference outside the omitted objects.
                // Anything else is treated as unattested rather than silently accepted.
                if (string.IsNullOrWhiteSpace(storedFingerprint) ||
                    !string.Equals(storedFingerprint, actualFingerprint, StringComparison.Ordinal) ||
                    !string.Equals(
                        currentComparableFingerprint,
                        expectedComparableFingerprint,
                        StringComparison.Ordinal))
                {
                    // Throwing inside the try sends control to the catch, which rolls back. This
                    // branch has written nothing, so the rollback only ends the transaction and
                    // the node stays exactly as it was.
                    throw new InvalidDataException(
                        "The current technical redispatch overlay-set schema is not exactly attested.");
                }

                // Committing only releases the write lock taken at the start, since this branch
                // has read but not written.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                // The stored fingerprint is left as it is, because it has just been shown to equal
                // the live one.
                return;
            }

            // These are the objects the predecessor schema must already contain. This migration
            // only adds to them.
            var predecessorRequiredNames =
                HybridEdgeTechnicalConflictRedispatchSchemaV1.RequiredSchemaObjects;
            // These are the objects this migration adds beyond the predecessor. Finding any of
            // them already present means an earlier attempt was partly applied.
            var unexpectedNames = requiredNames.Except(
                    predecessorRequiredNames,
                    StringComparer.Ordinal)
                .ToArray();
            // The upgrade path needs an untouched predecessor: no marker, neither new column,
            // every predecessor object present and no object that only this migration adds. A
            // marker count of 2 or more also lands here and fails. The authorization table must be
            // empty because it is dropped and recreated without copying rows, so existing
            // authorization evidence would be lost.
            if (markerCount != 0 ||
                hasMemberCountColumn ||
                hasSetShaColumn ||
                !predecessorRequiredNames.All(presentNames.Contains) ||
                unexpectedNames.Any(presentNames.Contains) ||
                authorizationCount != 0 ||
                foreignKeyViolationCount != 0)
            {
                // For example, a predecessor with every expected object and no marker but three
                // authorization rows stops here with nothing dropped. A predecessor that already
                // holds one of this migration's added objects also stops here, because that points
                // to an earlier attempt left half applied.
                throw new InvalidDataException(
                    "The technical redispatch overlay-set schema is partially present or cannot be upgraded without losing authorization evidence.");
            }

            // The stored attestation must match the live schema before anything is dropped. An
            // empty or stale value means the schema changed since it was last recorded.
            if (string.IsNullOrWhiteSpace(storedFingerprint) ||
                !string.Equals(storedFingerprint, actualFingerprint, StringComparison.Ordinal))
            {
                // This is reached only after the structural checks above have passed. This message
                // therefore points to a missing or stale attestation on a structurally valid
                // predecessor, not to a malformed schema.
                throw new InvalidDataException(
                    "The predecessor Local Node schema is not attested for the technical redispatch overlay-set upgrade.");
            }

            // This neutral fingerprint omits both this migration's objects and the
            // terminal-release upgrade's objects. Both the live schema and the reference must then
            // agree on everything else, so the cutover never runs on a schema that differs
            // elsewhere.
            var actualNeutralFingerprint =
                await ComputeCurrentOperationalSchemaFingerprintAsync(
                        connection,
                        transaction,
                        cancellationToken,
                        schemaObjectNamesToExclude:
                            TechnicalRedispatchOverlaySetAndTerminalReleaseUpgradeObjectNames,
                        migrationIdsToExcludeFromAppliedMigrationDigest:
                            TechnicalRedispatchOverlaySetAndTerminalReleaseUpgradeMigrationIds)
                    .ConfigureAwait(false);
            // This is computed from the reference with the same exclusions as the live neutral
            // value. The two differ only if some object or migration id outside both upgrades
            // differs between this node and the reference.
            var expectedNeutralFingerprint =
                await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                        cancellationToken,
                        schemaObjectNamesToExclude:
                            TechnicalRedispatchOverlaySetAndTerminalReleaseUpgradeObjectNames,
                        migrationIdsToExcludeFromAppliedMigrationDigest:
                            TechnicalRedispatchOverlaySetAndTerminalReleaseUpgradeMigrationIds)
                    .ConfigureAwait(false);
            // This is the last check before any write. Everything after it changes the schema, and
            // from here on only the rollback in the catch restores the predecessor.
            if (!string.Equals(
                    actualNeutralFingerprint,
                    expectedNeutralFingerprint,
                    StringComparison.Ordinal))
            {
                // This is thrown before any DDL runs, so the rollback leaves the predecessor
                // schema and its stored attestation exactly as they were.
                throw new InvalidDataException(
                    "The predecessor Local Node schema differs outside the technical redispatch overlay-set boundary.");
            }

            // The swap is split into two commands that run on the same transaction. The first
            // command is disposed before the second is created. The renamed predecessor table and
            // the guard table therefore exist only between the two batches and are never
            // committed.
            await using (var migration = connection.CreateCommand())
            {
                // Microsoft.Data.Sqlite requires a command to carry the connection's pending
                // transaction. A command without it throws when executed while that transaction is
                // open.
                migration.Transaction = transaction;
                // This first batch prepares the swap. The guard table's CHECK accepts only a count
                // of 0, so the INSERT aborts the batch inside SQL if any authorization row exists.
                // That repeats, at statement level, the authorizationCount check made in C#. Each
                // trigger that refers to the authorization table is dropped before the rename.
                // Otherwise SQLite's ALTER TABLE RENAME would keep it bound to, or pointing at,
                // the _pre_0101 table that is about to be dropped. The journal's
                // transport-transition trigger is dropped for the same reason: it queries the
                // authorization table.
                migration.CommandText = """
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
""";
                // Microsoft.Data.Sqlite runs the statements of a multi-statement CommandText one
                // after another and stops at the first failure. If the guard INSERT fails its
                // CHECK, the trigger drops and the rename never run, and the catch only has to
                // undo the created guard table.
                await migration.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // The batch creates the new table under the original name, drops the renamed
            // predecessor and the guard table, and recreates the view and triggers. It ends by
            // inserting the marker. It also installs guards for any operation that has an
            // authorization. Its aggregate claims and overlays cannot be inserted or have bound
            // columns updated, and discount overlays cannot be added to it or moved onto it.
            // Claims, overlays and authorizations can be deleted only while
            // hybrid_edge_tenant_reset_in_progress_v1 holds '1'. Overlay state and updated_at_utc
            // are not in the guarded column list, so the reactivation trigger can change them.
            await using (var migration = connection.CreateCommand())
            {
                // The view counts one overlay member for payment.manual-created and two for
                // payment.cash-created. It lists an operation only when its claims, its overlays
                // and its matched discarded claim-overlay pairs all equal that count, and it has
                // no discount overlay. A cash payment needs a cash-shift claim at ordinal 0 and
                // the order claim at ordinal 1, with the order version advancing by exactly one. A
                // cash payment with only the order claim counts 1 rather than 2, so it is not
                // listed.
                migration.Transaction = transaction;
                // Compared with the predecessor, the table gains overlay_member_count, limited to
                // 1 through 32, and overlay_set_sha256, limited like the other hashes to 64
                // lowercase hex characters. STRICT makes SQLite reject values that cannot be
                // stored as the declared column type. authorized_at_utc must be 28 characters,
                // with seven fractional-second digits and a trailing Z. A value with three
                // fractional digits is 24 characters long and fails.
                migration.CommandText =
                    """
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
INSERT INTO schema_migrations (id, applied_at_utc) VALUES ($migrationId, $appliedAtUtc);
""";
                // The marker id matches the one probed at 64 and 893. Changing one without the
                // others would make an upgraded node look partially migrated.
                migration.Parameters.AddWithValue(
                    "$migrationId",
                    "20260825_0101_technical_conflict_redispatch_overlay_set_v1");
                // The round-trip format of a DateTimeOffset keeps seven fractional digits but ends
                // in +00:00 rather than Z. This marker timestamp therefore does not have the shape
                // that the CHECK on authorized_at_utc requires.
                migration.Parameters.AddWithValue(
                    "$appliedAtUtc",
                    DateTimeOffset.UtcNow.ToString("O"));
                // Executing the batch installs the redispatch rules. An authorization insert is
                // rejected unless the journal row is quarantined after a signed terminal conflict
                // on its latest attempt, and the view lists an exact overlay set with the inserted
                // member count. A quarantined row may move to pending only if an authorization
                // matches its operation, receipt and sequence, and its updated_at_utc equals
                // authorized_at_utc exactly. The AFTER UPDATE trigger then sets the matching
                // discarded overlays back to active.
                await migration.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // This runs after the batch and inside the same transaction, so a failure here also
            // rolls back the whole cutover.
            await RestoreAppliedRedispatchSuccessorGuardsAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);

            // Every probe is re-read after the cutover, because the values read before it describe
            // the predecessor schema.
            presentNames = await ReadSchemaObjectNamesAsync(
                    connection,
                    transaction,
                    requiredNames,
                    cancellationToken)
                .ConfigureAwait(false);
            // The count was zero before the batches, so exactly one here confirms that the INSERT
            // at the end of the second batch ran once.
            markerCount = await ReadMigrationMarkerCountAsync(
                    connection,
                    transaction,
                    "20260825_0101_technical_conflict_redispatch_overlay_set_v1",
                    cancellationToken)
                .ConfigureAwait(false);
            // This name now refers to the table created by the second batch, so this probe must
            // turn true.
            hasMemberCountColumn = await TableColumnExistsAsync(
                    connection,
                    transaction,
                    "hybrid_edge_command_v2_technical_redispatch_authorizations_v1",
                    "overlay_member_count",
                    cancellationToken)
                .ConfigureAwait(false);
            // This column is checked separately from overlay_member_count, so a table created with
            // only one of the two is still rejected.
            hasSetShaColumn = await TableColumnExistsAsync(
                    connection,
                    transaction,
                    "hybrid_edge_command_v2_technical_redispatch_authorizations_v1",
                    "overlay_set_sha256",
                    cancellationToken)
                .ConfigureAwait(false);
            // Zero rows are expected, because the new table is created empty and neither batch
            // copies rows into it.
            authorizationCount = await ReadTableRowCountAsync(
                    connection,
                    transaction,
                    "hybrid_edge_command_v2_technical_redispatch_authorizations_v1",
                    cancellationToken)
                .ConfigureAwait(false);
            // This is re-checked after the predecessor table has been dropped and the new table
            // created. The cutover commits only if the database still reports no foreign-key
            // violations.
            foreignKeyViolationCount = await ReadForeignKeyViolationCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // The cutover must leave exactly one marker, both new columns, every required object,
            // an empty authorization table and no foreign-key violations.
            if (markerCount != 1 ||
                !hasMemberCountColumn ||
                !hasSetShaColumn ||
                !requiredNames.All(presentNames.Contains) ||
                authorizationCount != 0 ||
                foreignKeyViolationCount != 0)
            {
                // This rolls back both batches and the successor-guard restore, returning the node
                // to the attested predecessor it had before this call.
                throw new InvalidDataException(
                    "The technical redispatch overlay-set cutover is incomplete.");
            }

            // The full fingerprint is what gets stored. The comparable one, computed with the same
            // omissions as the already-current path, is checked against the reference. A later run
            // then passes the current-shape check at 131.
            var upgradedFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // This uses the same exclusions as the already-current path. A value that passes here
            // is the value a later start computes and compares on that path.
            var upgradedComparableFingerprint =
                await ComputeCurrentOperationalSchemaFingerprintAsync(
                        connection,
                        transaction,
                        cancellationToken,
                        schemaObjectNamesToExclude:
                            TerminalAggregateClaimAndVersionSlotReleaseUpgradeObjectNames,
                        migrationIdsToExcludeFromAppliedMigrationDigest:
                            TerminalAggregateClaimAndVersionSlotReleaseUpgradeMigrationIds)
                    .ConfigureAwait(false);
            // The reference is computed again here rather than reused, because the already-current
            // branch, which computes it with the same exclusions, did not run on this call.
            var expectedUpgradedComparableFingerprint =
                await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                        cancellationToken,
                        schemaObjectNamesToExclude:
                            TerminalAggregateClaimAndVersionSlotReleaseUpgradeObjectNames,
                        migrationIdsToExcludeFromAppliedMigrationDigest:
                            TerminalAggregateClaimAndVersionSlotReleaseUpgradeMigrationIds)
                    .ConfigureAwait(false);
            // The new fingerprint is written only if the upgraded node matches the reference
            // outside the excluded upgrade. Otherwise nothing from this call survives the
            // rollback.
            if (!string.Equals(
                    upgradedComparableFingerprint,
                    expectedUpgradedComparableFingerprint,
                    StringComparison.Ordinal))
            {
                // At this point the schema is structurally complete but differs from the reference
                // somewhere outside the excluded objects, so it is not accepted.
                throw new InvalidDataException(
                    "The technical redispatch overlay-set cutover did not produce the attested current schema.");
            }

            // The stored attestation is replaced last, inside the same transaction. It can
            // describe the new schema only if the schema change commits together with it.
            await using (var migration = connection.CreateCommand())
            {
                migration.Transaction = transaction;
                // This is an UPDATE, not an insert-or-replace, so the key must already exist. The
                // checks above imply that it does, since they required a non-blank stored value
                // under this key.
                migration.CommandText = """
UPDATE local_node_metadata SET value = $fingerprint, updated_at_utc = $updatedAtUtc WHERE key = $fingerprintKey;
""";
                // The full fingerprint, without exclusions, is stored, because the already-current
                // path compares the stored value with the unfiltered live fingerprint.
                migration.Parameters.AddWithValue("$fingerprint", upgradedFingerprint);
                migration.Parameters.AddWithValue(
                    "$fingerprintKey",
                    CurrentOperationalSchemaFingerprintMetadataKey);
                // This timestamp records when the attestation changed. It is separate from the
                // marker's appliedAtUtc, although both are taken during the same call.
                migration.Parameters.AddWithValue("$updatedAtUtc", DateTimeOffset.UtcNow.ToString("O"));
                // ExecuteNonQueryAsync returns the number of rows the single UPDATE changed. That
                // number is zero if the key is missing, and one when exactly one row holds this
                // key.
                var rows = await migration.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                // The metadata key must already exist exactly once. Zero rows would leave the old
                // attestation, which no longer matches the upgraded schema, so the next start
                // would fail the stored-equals-actual check.
                if (rows != 1)
                {
                    // This rolls back the whole cutover. Without a matching attestation, the
                    // upgraded schema would fail the stored-equals-actual check on the next start.
                    throw new InvalidDataException(
                        "The technical redispatch overlay-set schema attestation was not updated exactly once.");
                }
            }

            // This is the only point where the rename, the new table, view and triggers, the
            // marker row and the new fingerprint become durable, and they do so together.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // The message is logged only after a successful commit, so it appears only when the
            // upgrade has actually been persisted.
            _logger.LogInformation(
                "Local Node operational schema upgraded in place for exact multi-overlay technical-conflict redispatch.");
        }
        catch
        {
            // Rollback is passed CancellationToken.None so a cancelled upgrade still undoes every
            // dropped trigger, the renamed table and the marker row. The bare throw then rethrows
            // the original exception with its stack trace.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // Callers see InvalidDataException for rejected shapes or attestations, and the
            // original provider or cancellation exception for anything else.
            throw;
        }
    }
}
