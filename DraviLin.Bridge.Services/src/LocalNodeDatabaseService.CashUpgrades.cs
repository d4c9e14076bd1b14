/*
 * These methods upgrade or repair a live SQLite Local Node database only when its schema exactly
 * matches an expected image. They compare a fingerprint computed from the installed schema with
 * fingerprints computed from in-memory reference databases built by the same schema steps. Each
 * transition checks a migration marker in schema_migrations and checks that the fingerprint stored
 * in local_node_metadata agrees with the computed one. It then applies its change, recomputes, and
 * throws InvalidDataException, rolling back, if the result differs from the current reference. The
 * cash per-shift path also toggles _cashBalancePerShiftReference; changing it disposes and clears
 * the cached _startupSchemaReference.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService : IDisposable
{
    // Returns whether this caller applied the attested canonical-order head attachment repair.
    private async Task<bool> RepairAttestedCanonicalOrderHeadAttachmentSchemaAsync(SqliteConnection connection, SqliteTransaction transaction, CancellationToken cancellationToken)
    {
        // Read the stored fingerprint before any change, so the repair starts only from a schema
        // that was attested earlier.
        var storedFingerprint = await ReadMetadataValueAsync(connection, transaction, CurrentOperationalSchemaFingerprintMetadataKey, cancellationToken).ConfigureAwait(false);
        // Computed from the live schema inside the caller's transaction, so it sees the same state
        // the repair will change.
        var actualCurrentNeutralFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
        // Unlike the Try methods further down, an unattested schema makes this repair throw
        // instead of returning false. The cases are a blank or missing stored value, a mismatch,
        // or any foreign-key violation.
        if (string.IsNullOrWhiteSpace(storedFingerprint) ||
            !string.Equals(storedFingerprint, actualCurrentNeutralFingerprint, StringComparison.Ordinal) ||
            await ReadForeignKeyViolationCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != 0)
        {
            throw new InvalidDataException("The current Local Node schema is not attested for canonical-order head attachment repair.");
        }

        // Stays false when the current trigger already validates, so that path returns false
        // without writing anything.
        var repaired = false;
        try
        {
            // If the installed trigger already has the current shape, there is nothing to repair.
            // Only InvalidDataException is caught here; any other failure propagates.
            await HybridEdgeCanonicalOrderHeadAttachmentMigrationV1.ValidateCurrentInsertValidationTriggerAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            // If the trigger matches neither the current nor the legacy shape, this call's
            // InvalidDataException escapes and the caller's transaction is left for the caller to
            // roll back.
            await HybridEdgeCanonicalOrderHeadAttachmentMigrationV1.ValidateLegacyInsertValidationTriggerAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // Both this fingerprint and the reference below leave out the same boundary objects
            // and migration ids, so the only difference they tolerate is the part this repair is
            // about to replace.
            var actualNeutralFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken,
                schemaObjectNamesToExclude: HybridEdgeCanonicalOrderHeadAttachmentMigrationV1.UpgradeBoundaryObjectNames,
                migrationIdsToExcludeFromAppliedMigrationDigest: HybridEdgeCanonicalOrderHeadAttachmentMigrationV1.UpgradeBoundaryMigrationIds).ConfigureAwait(false);
            var referenceNeutralFingerprint = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                cancellationToken,
                schemaObjectNamesToExclude: HybridEdgeCanonicalOrderHeadAttachmentMigrationV1.UpgradeBoundaryObjectNames,
                migrationIdsToExcludeFromAppliedMigrationDigest: HybridEdgeCanonicalOrderHeadAttachmentMigrationV1.UpgradeBoundaryMigrationIds).ConfigureAwait(false);
            // Any other divergence outside the boundary stops the repair before the trigger is
            // touched.
            if (!string.Equals(actualNeutralFingerprint, referenceNeutralFingerprint, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The current Local Node schema differs outside the canonical-order head attachment repair boundary.");
            }

            // Runs inside the caller's transaction. Commit and rollback belong to the caller, so a
            // later throw in this method undoes the replacement.
            await HybridEdgeCanonicalOrderHeadAttachmentMigrationV1.ReplaceCurrentInsertValidationTriggerAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // This time there are no exclusions: the whole repaired schema must equal the whole
            // current reference.
            var repairedFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            var currentReferenceFingerprint = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(cancellationToken).ConfigureAwait(false);
            // The foreign-key check is repeated because the replacement happens inside the same
            // transaction, and violations must still be zero afterwards.
            if (!string.Equals(repairedFingerprint, currentReferenceFingerprint, StringComparison.Ordinal) ||
                await ReadForeignKeyViolationCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != 0)
            {
                throw new InvalidDataException("The canonical-order head attachment repair did not produce the attested current schema.");
            }

            // Rewrite the stored attestation so a later comparison of stored and computed
            // fingerprints matches the repaired schema.
            await using var attestationCommand = connection.CreateCommand();
            attestationCommand.Transaction = transaction;
            attestationCommand.CommandText = "UPDATE local_node_metadata SET value = $fingerprint, updated_at_utc = $updatedAtUtc WHERE key = $fingerprintKey;";
            attestationCommand.Parameters.AddWithValue("$fingerprint", repairedFingerprint);
            attestationCommand.Parameters.AddWithValue("$fingerprintKey", CurrentOperationalSchemaFingerprintMetadataKey);
            // The round-trip "O" format keeps the UTC offset and full fractional seconds.
            attestationCommand.Parameters.AddWithValue("$updatedAtUtc", DateTimeOffset.UtcNow.ToString("O"));
            // Exactly one row must change. Zero means the key row is absent, and more than one
            // means the key is duplicated. Either case aborts the repair.
            if (await attestationCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                throw new InvalidDataException("The canonical-order head attachment repair attestation was not updated exactly once.");
            }

            // Only set after the attestation write, so true means the trigger, fingerprint check
            // and metadata update all succeeded.
            repaired = true;
        }
        return repaired;
    }

    /// <summary>
    /// Calling with the value already held returns early, so the cached startup reference survives
    /// repeated calls with the same setting.
    /// </summary>
    private void SetCashBalanceReferenceVersion(bool current)
    {
        if (_cashBalancePerShiftReference == current)
        {
            return;
        }

        // The cached reference was built under the previous setting, so it is disposed and cleared
        // rather than reused with the new one.
        _startupSchemaReference?.Dispose();
        _startupSchemaReference = null;
        _cashBalancePerShiftReference = current;
    }

    private async Task TryApplyAttestedCashBalancePerShiftAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        // Without a schema_migrations table there is nothing to attest; the flag is left as it
        // was.
        if (!await TableExistsOptionalTransactionAsync(connection, null, "schema_migrations", cancellationToken))
        {
            return;
        }

        // Read before locking as a fast path; it is read again under the write lock below.
        var markerCount = await ReadMigrationMarkerCountAsync(connection, null, "20261009_2000_cash_balance_per_shift_v1", cancellationToken);
        // Two or more rows with this id cannot be interpreted, so the method throws instead of
        // guessing.
        if (markerCount > 1)
        {
            throw new InvalidDataException("Cash per-shift migration marker is ambiguous.");
        }

        // The marker is present, so the per-shift schema is taken as installed and the flag is set
        // to current.
        if (markerCount == 1)
        {
            SetCashBalanceReferenceVersion(current: true);
            return;
        }

        // The flag is false while the pre-upgrade schema is attested below. If the attestation
        // fails, it stays false.
        SetCashBalanceReferenceVersion(current: false);

        var previousForeignKeys = Convert.ToInt64(
            await HybridEdgeCashBalancePerShiftMigrationV1.ScalarAsync(connection, null, "PRAGMA foreign_keys;", cancellationToken));
        await HybridEdgeCashBalancePerShiftMigrationV1.ExecuteAsync(connection, null, "PRAGMA foreign_keys=OFF;", cancellationToken);
        try
        {
            // deferred: false starts an immediate transaction, which takes the write lock up front
            // so no other writer can apply the same upgrade concurrently.
            await using var transaction = connection.BeginTransaction(deferred: false);
            try
            {
                // Another connection may have applied the upgrade between the unlocked read and
                // the lock; if so, only the flag is updated.
                if (await ReadMigrationMarkerCountAsync(connection, transaction, "20261009_2000_cash_balance_per_shift_v1", cancellationToken) == 1)
                {
                    SetCashBalanceReferenceVersion(current: true);
                    await transaction.CommitAsync(cancellationToken);
                    return;
                }

                // Every gate must pass: corrected-order fence installed, current operational
                // profile present, stored fingerprint non-blank and equal to the live one, and the
                // live one equal to the pre-per-shift reference.
                var actual = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, cancellationToken);
                var stored = await ReadMetadataValueAsync(connection, transaction, CurrentOperationalSchemaFingerprintMetadataKey, cancellationToken);
                if (!await HybridEdgeCorrectedOrderFenceMigrationV1.ValidateInstalledAsync(connection, transaction, cancellationToken) ||
                    !await HasCurrentOperationalProfileAsync(connection, transaction, cancellationToken) ||
                    string.IsNullOrWhiteSpace(stored) ||
                    !string.Equals(stored, actual, StringComparison.Ordinal) ||
                    !string.Equals(actual,
                        await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(cancellationToken),
                        StringComparison.Ordinal))
                {
                    // A failed gate is not an error here: the empty transaction is committed and
                    // the flag stays false, so EnsureCashBalancePerShiftReadyAsync will reject the
                    // database later.
                    await transaction.CommitAsync(cancellationToken);
                    return;
                }
                await HybridEdgeCashBalancePerShiftMigrationV1.ApplyAsync(connection, transaction, cancellationToken);

                // Flipped to current before recomputing, so the reference fingerprint compared
                // below is produced under the per-shift setting.
                SetCashBalanceReferenceVersion(current: true);
                // Fail-closed against the attested current schema fingerprint.
                var upgraded = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, cancellationToken);
                // Any difference from the current reference throws. The catch then resets the flag
                // and rolls back the migration.
                if (!string.Equals(upgraded,
                        await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(cancellationToken),
                        StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Cash per-shift upgrade did not reach its exact current schema.");
                }

                // The stored attestation is replaced with the upgraded fingerprint inside the same
                // transaction, so the schema and its attestation commit together.
                await UpdateLocalCurrentStartupAttestationAsync(connection, transaction, upgraded, cancellationToken);
                await transaction.CommitAsync(cancellationToken);
                _logger.LogInformation("Local Node cash balances now retain successive shifts under one writer epoch; history preserved.");
            }
            catch
            {
                // Resetting the flag first keeps it consistent with the rolled-back schema.
                // CancellationToken.None lets the rollback run even when the original token has
                // already been cancelled.
                SetCashBalanceReferenceVersion(current: false);
                await transaction.RollbackAsync(CancellationToken.None);
                throw;
            }
        }
        finally
        {
            // Runs on every path, including early returns and throws. For example, if
            // previousForeignKeys was 1, foreign_keys is turned back ON.
            await HybridEdgeCashBalancePerShiftMigrationV1.ExecuteAsync(
                connection,
                null,
                previousForeignKeys == 0 ? "PRAGMA foreign_keys=OFF;" : "PRAGMA foreign_keys=ON;",
                CancellationToken.None);
        }
    }

    /// <summary>
    /// Gate for cash-balance work: it tries the per-shift upgrade first, then insists that both the
    /// flag and the live fingerprint describe the current schema.
    /// </summary>
    private async Task EnsureCashBalancePerShiftReadyAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await TryApplyAttestedCashBalancePerShiftAsync(connection, cancellationToken);
        // A database whose upgrade attempt returned early with the flag still false fails here, as
        // does one whose live schema differs from the reference.
        if (!_cashBalancePerShiftReference ||
            !string.Equals(
                await ComputeCurrentOperationalSchemaFingerprintAsync(connection, null, cancellationToken),
                await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(cancellationToken),
                StringComparison.Ordinal))
        {
            throw new InvalidDataException("The current cash balance schema is not ready.");
        }

        // Also checks the stored attestation, which the two checks above do not look at.
        await RequireAttestedCurrentSchemaFingerprintAsync(connection, null, cancellationToken);
    }

    // The cash-movement carry. This is deliberately a separate transition
    // from both the Kitchen v3 repair and the later physical historical noninvalidation:
    // it attests the already-current/retired schemas immediately before the exact
    // transaction-local trigger delta removes the vacuous, self-contradictory frozen
    // predecessor refund constraint. It does not invoke the redated
    // Kitchen step and does not accept any other cash schema divergence.
    private async Task<bool> TryApplyAttestedCashMovementCarryAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        // Immediate transaction; the marker reads and the upgrade below all happen under the same
        // write lock.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            if (!await TableExistsOptionalTransactionAsync(connection, transaction, "schema_migrations", cancellationToken).ConfigureAwait(false))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return false;
            }

            // Counts rows with the v1 carry id; more than one is treated as corrupt state.
            var markerCount = await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                "20260920_0200_hybrid_edge_cash_movement_carry_v1",
                cancellationToken).ConfigureAwait(false);
            if (markerCount > 1)
            {
                throw new InvalidDataException("The local cash movement carry marker is ambiguous.");
            }

            var actual = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            var currentReference = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(cancellationToken).ConfigureAwait(false);
            // The v1 marker alone is not enough: the schema must also match the current reference
            // before the method reports that there is nothing to do.
            if (markerCount == 1 &&
                string.Equals(actual, currentReference, StringComparison.Ordinal))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return false; // The current canonical schema is already complete and attested.
            }

            // Once the later compatibility marker (carry v2) exists, the predecessor
            // authorization below must be unavailable. Absence of that marker is not
            // itself acceptable: the exact immediate predecessor attestation below still
            // gates promoting this sidecar to that final runtime contract.
            if (await ReadMigrationMarkerCountAsync(connection, transaction, "20260928_0600_hybrid_edge_cash_movement_carry_v2", cancellationToken).ConfigureAwait(false) != 0)
            {
                // Returns false without changing anything; this path is for databases that never
                // recorded v2.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return false;
            }

            var hasCurrentProfile = await HasCurrentOperationalProfileAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            var stored = await ReadMetadataValueAsync(connection, transaction, CurrentOperationalSchemaFingerprintMetadataKey, cancellationToken).ConfigureAwait(false);
            // With the v1 marker present but the schema not yet current, the predecessor reference
            // is built with that marker inserted by hand so the two marker sets line up.
            var cashMovementCarryPredecessor = await ComputeCashMovementCarryPredecessorFingerprintAsync(cancellationToken, withManualCarry: markerCount == 1).ConfigureAwait(false);
            // Any failed gate commits the empty transaction and returns false, leaving rejection
            // to later checks instead of throwing here.
            if (!hasCurrentProfile ||
                string.IsNullOrWhiteSpace(stored) ||
                !string.Equals(stored, actual, StringComparison.Ordinal) ||
                !string.Equals(actual, cashMovementCarryPredecessor, StringComparison.Ordinal))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return false;
            }

            // The carry delta is applied in the locked transaction; the fingerprint check below
            // decides whether it commits.
            await HybridEdgeLocalCurrentCashMovementMigrationV1.ApplyCurrentSchemaAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            var upgraded = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // Compared with the reference captured before the change, which is the full current
            // schema.
            if (!string.Equals(upgraded, currentReference, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The local cash movement carry schema did not reach the current attested fingerprint.");
            }
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // True only when this call moved the database from the exact predecessor to the
            // current schema.
            return true;
        }
        catch
        {
            // CancellationToken.None lets the rollback run even if cancellation caused the
            // failure.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    // Exact immediate predecessor reached after Kitchen v3's repair and before
    // the cash-movement carry. It intentionally restores the earlier side-table transition
    // guard and removes only the current trigger delta's transaction-local
    // movement-shape refund predicate. If a future runtime migration changes cash
    // triggers, this no longer matches that future predecessor.
    private async Task<string> ComputeCashMovementCarryPredecessorFingerprintAsync(CancellationToken cancellationToken, IReadOnlySet<string>? excludedSchemaObjectNames = null, bool withManualCarry = false)
    {
        // A private in-memory database used only to derive a fingerprint; it is disposed when the
        // method returns.
        await using var reference = new SqliteConnection("Data Source=:memory:");
        await reference.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The reference is rebuilt through the same schema steps, in this order, so its
        // fingerprint is comparable with a live database that took that path.
        await ApplyPragmasAsync(reference, cancellationToken).ConfigureAwait(false);
        await ApplyCoreSchemaAsync(reference, cancellationToken).ConfigureAwait(false);
        await RetireEmbeddedIdentitySchemaAsync(reference, cancellationToken).ConfigureAwait(false);
        await ApplyCurrentOperationalSchemaAsync(reference, cancellationToken).ConfigureAwait(false);
        // This reference is intentionally the pre-carry image. Its marker set is fixed
        // by the reference, not by the later installed marker state being tested.
        await ApplyLowStockNotificationCurrentSchemaAsync(reference, cancellationToken).ConfigureAwait(false);
        // The predecessor adjustments run in their own transaction on the reference connection.
        await using var transaction = reference.BeginTransaction(deferred: false);
        try
        {
            // Taken when the live database already carries the v1 marker, so the reference must
            // carry it too.
            if (withManualCarry)
            {
                // The later markers/occupancies/trigger markers must remain as
                // expected, while the historical fence guard retains only the exact
                // earlier start/no-refund side-table guard. The later movement-shape
                // refund addition is transaction-local, exactly as on a pre-carry
                // retained database. The final physical/cash attestation below is
                // separate and never trusts the historical side-table trigger's SQL text.
                await using var restorePredecessorTrigger = reference.CreateCommand();
                restorePredecessorTrigger.Transaction = transaction;
                // Restores the earlier guard trigger. Its first check allows either an epoch
                // advance with every other column unchanged, or the same epoch with a higher
                // cash_shift_version and every last_* column non-null. Its second check requires a
                // matching movement row. With OLD version 5 and a movement previous version of 7,
                // there must be two distinct overlay resulting versions, each previous+1 and
                // within 6..7. The script then inserts the v1 marker and deletes the v2 marker.
                restorePredecessorTrigger.CommandText = """
DROP TRIGGER IF EXISTS trg_he_local_current_cash_balance_transition_guard;
CREATE TRIGGER trg_he_local_current_cash_balance_transition_guard
BEFORE UPDATE ON hybrid_edge_local_current_cash_balances
BEGIN
    SELECT CASE WHEN NOT (
        NEW.business_id = OLD.business_id AND
        NEW.node_id = OLD.node_id AND
        NEW.cash_shift_stable_sync_id = OLD.cash_shift_stable_sync_id AND
        NEW.register_stable_sync_id = OLD.register_stable_sync_id AND
        NEW.currency_code = OLD.currency_code AND
        OLD.is_open = 1 AND NEW.is_open = 1 AND (
            (NEW.register_epoch > OLD.register_epoch AND
             NEW.cash_shift_version = OLD.cash_shift_version AND
             NEW.expected_closing_amount = OLD.expected_closing_amount AND
             NEW.last_operation_id IS OLD.last_operation_id AND
             NEW.last_payment_stable_sync_id IS OLD.last_payment_stable_sync_id AND
             NEW.last_order_stable_sync_id IS OLD.last_order_stable_sync_id AND
             NEW.last_receipt_id IS OLD.last_receipt_id AND
             NEW.last_local_sequence IS OLD.last_local_sequence AND
             NEW.last_result_sha256 IS OLD.last_result_sha256 AND
             NEW.updated_at_utc = OLD.updated_at_utc)
            OR
            (NEW.register_epoch = OLD.register_epoch AND
             NEW.cash_shift_version > OLD.cash_shift_version AND
             NEW.last_operation_id IS NOT NULL AND
             NEW.last_payment_stable_sync_id IS NOT NULL AND
             NEW.last_order_stable_sync_id IS NOT NULL AND
             NEW.last_receipt_id IS NOT NULL AND
             NEW.last_local_sequence IS NOT NULL AND
             NEW.last_result_sha256 IS NOT NULL)
        )
    ) THEN RAISE(ABORT, 'local current cash balance transition is invalid') END;

    SELECT CASE WHEN NEW.register_epoch = OLD.register_epoch AND NOT EXISTS (
        SELECT 1
        FROM hybrid_edge_local_current_cash_movements AS movement
        WHERE movement.business_id = NEW.business_id
          AND movement.node_id = NEW.node_id
          AND movement.cash_shift_stable_sync_id = NEW.cash_shift_stable_sync_id
          AND movement.register_stable_sync_id = NEW.register_stable_sync_id
          AND movement.register_epoch = NEW.register_epoch
          AND movement.source_operation_id = NEW.last_operation_id
          AND movement.payment_stable_sync_id = NEW.last_payment_stable_sync_id
          AND movement.order_stable_sync_id = NEW.last_order_stable_sync_id
          AND movement.resulting_cash_shift_version = NEW.cash_shift_version
          AND movement.resulting_expected_closing_amount = NEW.expected_closing_amount
          AND movement.currency_code = NEW.currency_code
          AND movement.receipt_id = NEW.last_receipt_id
          AND movement.local_sequence = NEW.last_local_sequence
          AND movement.result_sha256 = NEW.last_result_sha256
          AND movement.occurred_at_utc = NEW.updated_at_utc
          AND ((movement.direction = 'Inflow' AND
                movement.movement_amount = movement.captured_amount AND
                movement.refund_amount IS NULL) OR
               (movement.direction = 'Outflow' AND
                movement.refund_amount = movement.movement_amount))
          AND (
            (movement.previous_cash_shift_version = OLD.cash_shift_version AND
             movement.previous_expected_closing_amount = OLD.expected_closing_amount)
            OR
            (movement.previous_cash_shift_version > OLD.cash_shift_version AND
             movement.previous_cash_shift_version - OLD.cash_shift_version = (
                SELECT COUNT(DISTINCT overlay.resulting_aggregate_version)
                FROM hybrid_edge_aggregate_overlays AS overlay
                JOIN hybrid_edge_command_v2_journal AS journal
                  ON journal.operation_id = overlay.operation_id
                 AND journal.receipt_id = overlay.receipt_id
                 AND journal.command_sha256 = overlay.command_sha256
                 AND journal.deterministic_result_hash = overlay.result_sha256
                 AND journal.business_id = overlay.business_id
                 AND journal.node_id = overlay.node_id
                 AND journal.aggregate_type = overlay.aggregate_type
                 AND journal.aggregate_id = overlay.aggregate_id
                 AND journal.command_type = overlay.command_type
                WHERE overlay.business_id = OLD.business_id
                  AND overlay.node_id = OLD.node_id
                  AND overlay.aggregate_type = 'cash-shift'
                  AND overlay.aggregate_id = OLD.cash_shift_stable_sync_id
                  AND overlay.command_type = 'cash-movement.created'
                  AND overlay.payload_kind = 'pos-cash-movement-v1'
                  AND overlay.state IN ('active', 'canonicalized')
                  AND journal.transport_state IN ('pending', 'dispatching', 'ack_uncertain', 'acked')
                  AND overlay.previous_aggregate_version >= OLD.cash_shift_version
                  AND overlay.resulting_aggregate_version <= movement.previous_cash_shift_version
                  AND overlay.resulting_aggregate_version = overlay.previous_aggregate_version + 1
             ))
          )
    ) THEN RAISE(ABORT, 'local current cash balance movement binding is invalid') END;
END;
INSERT OR IGNORE INTO schema_migrations (id, applied_at_utc)
VALUES ('20260920_0200_hybrid_edge_cash_movement_carry_v1', strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
DELETE FROM schema_migrations WHERE id = '20260928_0600_hybrid_edge_cash_movement_carry_v2';
""";
                await restorePredecessorTrigger.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // Without the manual carry, the migration's own reference helper builds the fence
                // predecessor instead of the inline trigger script.
                await HybridEdgeLocalCurrentCashMovementMigrationV1.ApplyCashFencePredecessorForReferenceAsync(reference, transaction, cancellationToken).ConfigureAwait(false);
            }
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        // Fingerprinted after commit and without a transaction. Optional exclusions let a caller
        // drop named schema objects from the comparison.
        return await ComputeCurrentOperationalSchemaFingerprintAsync(reference, null, cancellationToken, schemaObjectNamesToExclude: excludedSchemaObjectNames).ConfigureAwait(false);
    }

    /// <summary>
    /// Same pattern as the carry: marker check, attestation against an exact predecessor, the same
    /// ApplyCurrentSchemaAsync delta, then a fingerprint check against the current reference.
    /// </summary>
    private async Task<bool> TryApplyAttestedCaughtUpCashFenceRebaseAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            if (!await TableExistsOptionalTransactionAsync(connection, transaction, "schema_migrations", cancellationToken).ConfigureAwait(false))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return false;
            }

            var markerCount = await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                "20260914_1445_hybrid_edge_local_current_cash_caught_up_fence_rebase_v1",
                cancellationToken).ConfigureAwait(false);
            if (markerCount > 1)
            {
                throw new InvalidDataException("The caught-up local current cash fence-rebase marker is ambiguous.");
            }

            var actual = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            var currentReference = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(cancellationToken).ConfigureAwait(false);
            // Here the marker alone ends the method with false; unlike the carry path, the
            // fingerprints computed above are not compared in this branch.
            if (markerCount == 1)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return false; // The current canonical schema/fingerprint is already complete and attested.
            }

            var hasCurrentProfile = await HasCurrentOperationalProfileAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            var stored = await ReadMetadataValueAsync(connection, transaction, CurrentOperationalSchemaFingerprintMetadataKey, cancellationToken).ConfigureAwait(false);
            // Built fresh for every call from an in-memory reference database.
            var caughtUpCashFenceRebasePredecessor = await ComputeCaughtUpCashFenceRebasePredecessorFingerprintAsync(cancellationToken).ConfigureAwait(false);
            if (!hasCurrentProfile ||
                string.IsNullOrWhiteSpace(stored) ||
                !string.Equals(stored, actual, StringComparison.Ordinal) ||
                !string.Equals(actual, caughtUpCashFenceRebasePredecessor, StringComparison.Ordinal))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return false;
            }

            // This is the same migration call used by the carry path, so both predecessors must
            // lead to the one current fingerprint.
            await HybridEdgeLocalCurrentCashMovementMigrationV1.ApplyCurrentSchemaAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            var upgraded = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(upgraded, currentReference, StringComparison.Ordinal))
            {
                // Throwing sends control to the catch, which rolls back the schema change.
                throw new InvalidDataException("The caught-up local current cash fence-rebase schema did not reach the current attested fingerprint.");
            }
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    // Exact immediate predecessor reached after the current cash-movement carry and before
    // this fence-only rebase. This helper is polarity-independent and never signs bytes.
    private async Task<string> ComputeCaughtUpCashFenceRebasePredecessorFingerprintAsync(CancellationToken cancellationToken)
    {
        // Same build sequence as the carry predecessor, without its manual trigger script or
        // marker edits.
        await using var reference = new SqliteConnection("Data Source=:memory:");
        await reference.OpenAsync(cancellationToken).ConfigureAwait(false);
        await ApplyPragmasAsync(reference, cancellationToken).ConfigureAwait(false);
        await ApplyCoreSchemaAsync(reference, cancellationToken).ConfigureAwait(false);
        await RetireEmbeddedIdentitySchemaAsync(reference, cancellationToken).ConfigureAwait(false);
        await ApplyCurrentOperationalSchemaAsync(reference, cancellationToken).ConfigureAwait(false);
        await ApplyLowStockNotificationCurrentSchemaAsync(reference, cancellationToken).ConfigureAwait(false);
        await using var transaction = reference.BeginTransaction(deferred: false);
        try
        {
            // The migration installs its predecessor guard on the reference, producing the schema
            // a database has just before this rebase.
            await HybridEdgeLocalCurrentCashMovementMigrationV1.ApplyPredecessorGuardForReferenceAsync(reference, transaction, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        // The fingerprint covers the whole schema, with no objects or migration ids excluded.
        return await ComputeCurrentOperationalSchemaFingerprintAsync(reference, null, cancellationToken).ConfigureAwait(false);
    }
}
