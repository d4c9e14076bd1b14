/*
 * Maintains the local node's SQLite schema and its tenant-scoped state. One migration adds the
 * realtime event outbox, its source receipts and two triggers on the V2 command journal, and
 * another idempotently adds the low-stock notification tables. Other methods rewrite the node row
 * and metadata from configuration, drop legacy runtime tables once they are proven empty, and wipe
 * tenant-scoped tables when the configured business no longer matches what is stored. A wipe that
 * hits unresolved durable outbox state is quarantined instead. Delete-guard triggers on the wiped
 * tables are dropped before the deletes and recreated from their saved text inside the same
 * transaction.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService
{
    /// <summary>
    /// Runs the whole migration in one transaction, so the tables, indexes, triggers and the
    /// schema_migrations row are created together or not at all. The CREATE statements have no IF
    /// NOT EXISTS, so the outbox and receipt tables must not exist yet. The journal table the
    /// triggers attach to must already exist.
    /// </summary>
    private static async Task ApplyRealtimeEventCurrentSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Every statement in the script below runs through this transaction, and the catch block
        // rolls all of them back if any one fails.
        await using var transaction = connection.BeginTransaction();
        try
        {
            // The two triggers enforce ordering for callers: a journal row may be inserted, or
            // change its transport_state, only after a matching event and receipt pair exists in
            // the same transaction. Otherwise RAISE(ROLLBACK) aborts the entire transaction. The
            // matching event must be the newest visible status event for that receipt_id. Its
            // source_key must be 32 lowercase hex characters, and operation_id is 'hecv2-status:'
            // plus that key. For an initial 'pending' row, operation_type must be
            // 'hybrid-edge-command-v2-status.pending', local_sequence must be 0, and both
            // timestamps must equal the journal row's updated_at_utc. The receipt must mirror the
            // event field for field, with binding_version 1.
            await ExecuteNonQueryAsync(
                connection,
                @"CREATE TABLE realtime_event_outbox (
    event_id INTEGER PRIMARY KEY AUTOINCREMENT,
    stream_name TEXT NOT NULL
        CHECK (stream_name IN (
            'order',
            'kitchen',
            'delivery',
            'operation',
            'command-status')),
    entity_type TEXT NOT NULL,
    entity_id TEXT NOT NULL,
    operation_id TEXT NOT NULL,
    business_id INTEGER NOT NULL,
    branch_id INTEGER NULL,
    node_id TEXT NOT NULL,
    device_id TEXT NULL,
    user_id TEXT NULL,
    operation_type TEXT NOT NULL,
    base_version TEXT NULL,
    local_sequence INTEGER NOT NULL,
    source_kind TEXT NOT NULL
        CHECK (source_kind IN (
            'local-operation',
            'cloud-change',
            'reconciliation',
            'hybrid-edge-command-v2-status')),
    source_key TEXT NOT NULL,
    visibility_status TEXT NOT NULL
        CHECK (visibility_status IN (
            'pending',
            'visible',
            'suppressed')),
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    CHECK (business_id > 0),
    UNIQUE (source_kind, source_key)
);
CREATE INDEX ix_realtime_event_outbox_visible_sequence
ON realtime_event_outbox(visibility_status, event_id);
CREATE INDEX ix_realtime_event_outbox_stream_sequence
ON realtime_event_outbox(stream_name, visibility_status, event_id);
CREATE INDEX ix_realtime_event_outbox_operation
ON realtime_event_outbox(operation_id);
CREATE TABLE realtime_event_source_receipts (
    source_kind TEXT NOT NULL
        CHECK (source_kind IN (
            'local-operation',
            'cloud-change',
            'reconciliation',
            'hybrid-edge-command-v2-status')),
    source_key TEXT NOT NULL,
    business_id INTEGER NOT NULL,
    node_id TEXT NOT NULL,
    replay_event_id INTEGER NULL
        CHECK (replay_event_id IS NULL OR replay_event_id > 0),
    stream_name TEXT NOT NULL
        CHECK (stream_name IN (
            'order',
            'kitchen',
            'delivery',
            'operation',
            'command-status')),
    entity_type TEXT NOT NULL,
    entity_id TEXT NOT NULL,
    operation_id TEXT NOT NULL,
    branch_id INTEGER NULL,
    device_id TEXT NULL,
    user_id TEXT NULL,
    operation_type TEXT NOT NULL,
    base_version TEXT NULL,
    local_sequence INTEGER NOT NULL,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    payload_canonical_hash TEXT NOT NULL
        CHECK (
            length(payload_canonical_hash) = 64 AND
            payload_canonical_hash = lower(payload_canonical_hash) AND
            payload_canonical_hash NOT GLOB '*[^0-9a-f]*'),
    terminal_visibility_status TEXT NOT NULL
        CHECK (terminal_visibility_status IN (
            'pending',
            'visible',
            'suppressed')),
    binding_version INTEGER NOT NULL
        CHECK (binding_version IN (0, 1)),
    CHECK (business_id > 0),
    CHECK (length(trim(node_id)) > 0),
    PRIMARY KEY (source_kind, source_key)
);
CREATE INDEX ix_realtime_event_source_receipts_tenant
ON realtime_event_source_receipts(
    business_id,
    node_id,
    source_kind);
CREATE INDEX ix_realtime_event_source_receipts_replay
ON realtime_event_source_receipts(replay_event_id);
CREATE TRIGGER
    trg_hybrid_edge_command_v2_status_event_required
AFTER UPDATE OF transport_state
ON hybrid_edge_command_v2_journal
WHEN NEW.transport_state <> OLD.transport_state
BEGIN
    SELECT CASE WHEN NOT (EXISTS (
        SELECT 1
        FROM realtime_event_outbox AS event
        JOIN realtime_event_source_receipts AS receipt
          ON receipt.source_kind = event.source_kind
         AND receipt.source_key = event.source_key
         AND receipt.replay_event_id = event.event_id
         AND receipt.stream_name = event.stream_name
         AND receipt.entity_type = event.entity_type
         AND receipt.entity_id = event.entity_id
         AND receipt.operation_id = event.operation_id
         AND receipt.business_id = event.business_id
         AND receipt.node_id = event.node_id
         AND receipt.operation_type = event.operation_type
         AND receipt.local_sequence = event.local_sequence
         AND receipt.created_at_utc = event.created_at_utc
         AND receipt.updated_at_utc = event.updated_at_utc
         AND receipt.terminal_visibility_status =
                event.visibility_status
         AND length(receipt.payload_canonical_hash) = 64
         AND receipt.payload_canonical_hash =
                lower(receipt.payload_canonical_hash)
         AND receipt.payload_canonical_hash NOT GLOB
                '*[^0-9a-f]*'
         AND receipt.binding_version = 1
        WHERE event.source_kind =
                'hybrid-edge-command-v2-status'
          AND length(event.source_key) = 32
          AND event.source_key = lower(event.source_key)
          AND event.source_key NOT GLOB '*[^0-9a-f]*'
          AND event.stream_name = 'command-status'
          AND event.entity_type =
                'hybrid-edge-command-v2-status'
          AND event.entity_id = NEW.receipt_id
          AND event.operation_id =
                'hecv2-status:' || event.source_key
          AND event.business_id = NEW.business_id
          AND event.branch_id IS NULL
          AND event.node_id = NEW.node_id
          AND event.device_id IS NULL
          AND event.user_id IS NULL
          AND event.operation_type =
                'hybrid-edge-command-v2-status.' ||
                NEW.transport_state
          AND event.base_version IS NULL
          AND event.local_sequence = 0
          AND event.created_at_utc = NEW.updated_at_utc
          AND event.updated_at_utc = NEW.updated_at_utc
          AND event.visibility_status = 'visible'
          AND event.event_id = (
                SELECT MAX(latest.event_id)
                FROM realtime_event_outbox AS latest
                WHERE latest.source_kind =
                        'hybrid-edge-command-v2-status'
                  AND latest.entity_id = NEW.receipt_id
                  AND latest.visibility_status = 'visible')
    )    ) THEN RAISE(
        ROLLBACK,
        'hybrid edge V2 command status event is required') END;
END;
CREATE TRIGGER
    trg_hybrid_edge_command_v2_initial_status_event_required
AFTER INSERT ON hybrid_edge_command_v2_journal
BEGIN
    SELECT CASE WHEN NEW.transport_state <> 'pending'
        OR NEW.retry_count <> 0
        OR NOT (EXISTS (
        SELECT 1
        FROM realtime_event_outbox AS event
        JOIN realtime_event_source_receipts AS receipt
          ON receipt.source_kind = event.source_kind
         AND receipt.source_key = event.source_key
         AND receipt.replay_event_id = event.event_id
         AND receipt.stream_name = event.stream_name
         AND receipt.entity_type = event.entity_type
         AND receipt.entity_id = event.entity_id
         AND receipt.operation_id = event.operation_id
         AND receipt.business_id = event.business_id
         AND receipt.node_id = event.node_id
         AND receipt.operation_type = event.operation_type
         AND receipt.local_sequence = event.local_sequence
         AND receipt.created_at_utc = event.created_at_utc
         AND receipt.updated_at_utc = event.updated_at_utc
         AND receipt.terminal_visibility_status =
                event.visibility_status
         AND length(receipt.payload_canonical_hash) = 64
         AND receipt.payload_canonical_hash =
                lower(receipt.payload_canonical_hash)
         AND receipt.payload_canonical_hash NOT GLOB
                '*[^0-9a-f]*'
         AND receipt.binding_version = 1
        WHERE event.source_kind =
                'hybrid-edge-command-v2-status'
          AND length(event.source_key) = 32
          AND event.source_key = lower(event.source_key)
          AND event.source_key NOT GLOB '*[^0-9a-f]*'
          AND event.stream_name = 'command-status'
          AND event.entity_type =
                'hybrid-edge-command-v2-status'
          AND event.entity_id = NEW.receipt_id
          AND event.operation_id =
                'hecv2-status:' || event.source_key
          AND event.business_id = NEW.business_id
          AND event.branch_id IS NULL
          AND event.node_id = NEW.node_id
          AND event.device_id IS NULL
          AND event.user_id IS NULL
          AND event.operation_type =
                'hybrid-edge-command-v2-status.' ||
                NEW.transport_state
          AND event.base_version IS NULL
          AND event.local_sequence = 0
          AND event.created_at_utc = NEW.updated_at_utc
          AND event.updated_at_utc = NEW.updated_at_utc
          AND event.visibility_status = 'visible'
          AND event.event_id = (
                SELECT MAX(latest.event_id)
                FROM realtime_event_outbox AS latest
                WHERE latest.source_kind =
                        'hybrid-edge-command-v2-status'
                  AND latest.entity_id = NEW.receipt_id
                  AND latest.visibility_status = 'visible')
    )    ) THEN RAISE(
        ROLLBACK,
        'hybrid edge V2 initial command status event is required') END;
END;
INSERT OR IGNORE INTO schema_migrations (
    id,
    applied_at_utc)
VALUES ($migrationId, $now);",
                cancellationToken,
                transaction,
                new SqliteParameter(
                    "$migrationId",
                    "20260804_0049_hybrid_edge_command_v2_status_realtime"),
                new SqliteParameter(
                    "$now",
                    DateTimeOffset.UtcNow.ToString("O"))).ConfigureAwait(false);
            // The migration id and its timestamp become durable only with this commit, together
            // with the schema objects.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Uses CancellationToken.None so the rollback still runs when the failure was itself a
            // cancellation of cancellationToken.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            // Rethrows the original exception after the rollback, so the caller sees the real
            // failure.
            throw;
        }
    }

    /// <summary>
    /// Unlike the realtime migration, every statement here uses IF NOT EXISTS, runs without an
    /// explicit transaction and records no schema_migrations row, so calling it on an up-to-date
    /// database changes nothing.
    /// </summary>
    private static Task ApplyLowStockNotificationCurrentSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // low_stock_notification_states holds one row per notification. The seen_states table is
        // keyed by (notification_id, seen_scope_key), so the same notification can carry a
        // separate seen timestamp for each scope.
        return ExecuteNonQueryAsync(
            connection,
            @"CREATE TABLE IF NOT EXISTS low_stock_notification_states (
    notification_id INTEGER PRIMARY KEY NOT NULL,
    item_type TEXT NULL,
    item_id INTEGER NULL,
    seen_at_utc TEXT NULL,
    resolved_at_utc TEXT NULL,
    incident_reset_at_utc TEXT NULL,
    updated_at_utc TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS ix_low_stock_notification_states_item
    ON low_stock_notification_states(item_type, item_id);

CREATE INDEX IF NOT EXISTS ix_low_stock_notification_states_resolved
    ON low_stock_notification_states(resolved_at_utc);

CREATE TABLE IF NOT EXISTS low_stock_notification_seen_states (
    notification_id INTEGER NOT NULL,
    seen_scope_key TEXT NOT NULL,
    item_type TEXT NULL,
    item_id INTEGER NULL,
    seen_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    PRIMARY KEY (notification_id, seen_scope_key)
);

CREATE INDEX IF NOT EXISTS ix_low_stock_notification_seen_states_scope
    ON low_stock_notification_seen_states(seen_scope_key, notification_id);

CREATE INDEX IF NOT EXISTS ix_low_stock_notification_seen_states_item
    ON low_stock_notification_seen_states(item_type, item_id);",
            cancellationToken);
    }

    /// <summary>
    /// Writes the node row and the metadata keys in a single transaction, so a failure leaves none
    /// of the four upserts or the quarantine-key delete applied.
    /// </summary>
    private async Task UpsertLocalNodeMetadataAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var config = _configurationService.GetConfiguration();
        // Called before NodeId is read, so the value used below is whatever EnsureDefaults leaves
        // in place.
        config.LocalNode.EnsureDefaults();

        var now = DateTimeOffset.UtcNow.ToString("O");
        // A null NodeId becomes an empty string, so the upsert below still has a non-null key.
        var nodeId = config.LocalNode.NodeId ?? string.Empty;
        // The fingerprint is computed with a null transaction before the write transaction opens,
        // so it reflects the schema as it stands on entry.
        var schemaFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                null,
                cancellationToken)
            .ConfigureAwait(false);
        // BeginTransaction is called only after the fingerprint read has finished.
        await using var transaction = connection.BeginTransaction();
        try
        {
            // On conflict, business_id keeps the stored value when the configured one is null, and
            // business_name is replaced only when a business id is supplied. Example: stored (42,
            // 'A') with config BusinessId null and BusinessName 'B' stays (42, 'A').
            // schema_version is always set to '1'. Both quarantine metadata keys are deleted on
            // every successful run.
            await ExecuteNonQueryAsync(
                connection,
                @"INSERT INTO local_nodes (node_id, business_id, business_name, status, created_at_utc, updated_at_utc)
VALUES ($nodeId, $businessId, $businessName, 'active', $now, $now)
ON CONFLICT(node_id) DO UPDATE SET
    business_id = COALESCE(excluded.business_id, local_nodes.business_id),
    business_name = CASE WHEN excluded.business_id IS NULL
        THEN local_nodes.business_name ELSE excluded.business_name END,
    status = 'active',
    updated_at_utc = excluded.updated_at_utc;

INSERT INTO local_node_metadata (key, value, updated_at_utc)
VALUES ('schema_version', '1', $now)
ON CONFLICT(key) DO UPDATE SET
    value = excluded.value,
    updated_at_utc = excluded.updated_at_utc;

INSERT INTO local_node_metadata (key, value, updated_at_utc)
VALUES ($currentProfileKey, $currentProfileId, $now)
ON CONFLICT(key) DO UPDATE SET
    value = excluded.value,
    updated_at_utc = excluded.updated_at_utc;

INSERT INTO local_node_metadata (key, value, updated_at_utc)
VALUES ($currentSchemaFingerprintKey, $currentSchemaFingerprint, $now)
ON CONFLICT(key) DO UPDATE SET
    value = excluded.value,
    updated_at_utc = excluded.updated_at_utc;

DELETE FROM local_node_metadata
WHERE key IN (
    $tenantResetQuarantineKey,
    $runtimeTenantQuarantineKey);",
                cancellationToken,
                transaction,
                new SqliteParameter("$nodeId", nodeId),
                new SqliteParameter(
                    "$businessId",
                    (object?)config.BusinessId ?? DBNull.Value),
                new SqliteParameter(
                    "$businessName",
                    (object?)config.BusinessName ?? DBNull.Value),
                new SqliteParameter(
                    "$currentProfileKey",
                    CurrentOperationalProfileMetadataKey),
                new SqliteParameter(
                    "$currentProfileId",
                    CurrentOperationalProfileId),
                new SqliteParameter(
                    "$currentSchemaFingerprintKey",
                    CurrentOperationalSchemaFingerprintMetadataKey),
                new SqliteParameter(
                    "$currentSchemaFingerprint",
                    schemaFingerprint),
                new SqliteParameter(
                    "$tenantResetQuarantineKey",
                    TenantResetQuarantineMetadataKey),
                new SqliteParameter(
                    "$runtimeTenantQuarantineKey",
                    RuntimeTenantQuarantineMetadataKey),
                new SqliteParameter("$now", now)).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Any failure in the upsert batch or the commit rolls back all of the metadata writes.
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Refuses to retire legacy tables while any of them reports rows; otherwise it drops the
    /// legacy triggers, tables and index.
    /// </summary>
    private static async Task RetireEmptyLegacyRuntimeSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // A deferred transaction takes no write lock up front; it only gives the row check a
        // consistent read.
        await using var legacyReadTransaction = connection.BeginTransaction(deferred: true);
        try
        {
            // LegacyRuntimeTables supplies the tables to inspect. If any reports rows, the method
            // throws before anything is dropped.
            if (await HasRowsInTablesAsync(
                    connection,
                    legacyReadTransaction,
                    LegacyRuntimeTables,
                    cancellationToken).ConfigureAwait(false))
            {
                // InvalidDataException is from System.IO, which is why that namespace is imported.
                throw new InvalidDataException(
                    "The legacy LocalSync schema contains durable rows and requires explicit discard before retirement.");
            }

            await legacyReadTransaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The rollback ignores the caller's token so it cannot be skipped after a
            // cancellation.
            await legacyReadTransaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }

        // Runs after the read transaction has committed, as a separate batch. The trigger is
        // dropped before the tables, and the expiry index before edge_cache_entries. IF EXISTS
        // makes each statement a no-op for objects that are already gone.
        await ExecuteNonQueryAsync(
            connection,
            @"DROP TRIGGER IF EXISTS trg_sync_outbox_realtime_visibility;
DROP TABLE IF EXISTS sync_outbox_before_discarded_status;
DROP TABLE IF EXISTS sync_outbox;
DROP TABLE IF EXISTS sync_inbox;
DROP TABLE IF EXISTS sync_watermarks;
DROP TABLE IF EXISTS conflict_records;
DROP TABLE IF EXISTS audit_log;
DROP TABLE IF EXISTS projection_reconciliation_state;
DROP TABLE IF EXISTS sync_read_models;
DROP TABLE IF EXISTS hybrid_edge_command_journal;
DROP TABLE IF EXISTS hybrid_edge_legacy_sync_quarantine_v1;
DROP TABLE IF EXISTS edge_runtime_state;
DROP TABLE IF EXISTS edge_cache_download_receipts;
DROP TABLE IF EXISTS edge_cache_manifests;
DROP INDEX IF EXISTS ix_edge_cache_entries_expiry;
DROP TABLE IF EXISTS edge_cache_entries;",
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Decides between four outcomes: no action, an in-place wipe of tenant-scoped tables, a
    /// committed quarantine followed by an exception, or only a logged cache purge. A reset is
    /// considered only when both a positive business id and a non-blank node id are configured. The
    /// durable-outbox check also runs when that binding is incomplete.
    /// </summary>
    private async Task ResetTenantScopedStateIfBusinessChangedOrContaminatedAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var config = _configurationService.GetConfiguration();
        config.LocalNode.EnsureDefaults();
        // A null BusinessId becomes 0, and any value of 0 or below counts as no business.
        var businessId = config.BusinessId ?? 0;
        var hasBusinessId = businessId > 0;
        // The node id is trimmed, so a configured value of "  " counts as blank.
        var nodeId = config.LocalNode.NodeId?.Trim() ?? string.Empty;
        var hasExactConfiguredBinding = hasBusinessId &&
            !string.IsNullOrWhiteSpace(nodeId);
        // The && short-circuits, so the purge runs only with a complete binding. It runs outside
        // the main transaction, so its effect does not depend on whether the later steps commit.
        var disposableCachePurged = hasExactConfiguredBinding &&
            await PurgeForeignDisposableEdgeCacheStateAsync(
                    connection,
                    businessId,
                    nodeId,
                    cancellationToken)
                .ConfigureAwait(false);
        // These flags are declared outside the try so the code after the commit can choose between
        // the exception, the warning and the info log.
        int? previousBusinessId = null;
        var businessChanged = false;
        var hasForeignBusinessSettings = false;
        var hasForeignTenantBinding = false;
        var manualDispositionRequired = false;
        var resetRequired = false;

        // Every check, the quarantine and the wipe below share this one transaction.
        await using var transaction = connection.BeginTransaction();
        try
        {
            if (hasExactConfiguredBinding)
            {
                // Runs before the stored business id is read, so that comparison sees the
                // recovered metadata.
                await RecoverSameTenantNodeMetadataAsync(
                        connection,
                        transaction,
                        businessId,
                        nodeId,
                        cancellationToken)
                    .ConfigureAwait(false);
                previousBusinessId = await GetStoredBusinessIdAsync(
                        connection,
                        transaction,
                        nodeId,
                        cancellationToken)
                    .ConfigureAwait(false);
                // A missing stored value does not count as a change. On a first run with nothing
                // stored, this stays false.
                businessChanged = previousBusinessId.HasValue &&
                                  previousBusinessId.Value != businessId;
                hasForeignBusinessSettings = await HasForeignBusinessSettingsSnapshotAsync(
                        connection,
                        transaction,
                        businessId,
                        cancellationToken)
                    .ConfigureAwait(false);
                hasForeignTenantBinding = await HasForeignTenantBindingAsync(
                        connection,
                        transaction,
                        businessId,
                        nodeId,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            // Any one of the three signals forces a reset. All three stay false when the binding
            // is incomplete.
            resetRequired = businessChanged ||
                            hasForeignBusinessSettings ||
                            hasForeignTenantBinding;
            if (resetRequired || !hasExactConfiguredBinding)
            {
                // A missing or incomplete binding is equally dangerous: durable
                // outbox state must not be inherited before the binding is known.
                manualDispositionRequired = await HasUnresolvedDurableOutboxAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            // Quarantine takes precedence over the reset. When outbox state is unresolved, no
            // tenant rows are deleted, even if resetRequired is true.
            if (manualDispositionRequired)
            {
                // If acknowledgement is unknown, quarantine the inherited ledger
                // instead of deleting it.
                await QuarantineTenantResetAsync(
                        connection,
                        transaction,
                        businessId,
                        nodeId,
                        TenantResetUnresolvedOutboxQuarantineReason,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            else if (resetRequired)
            {
                // Writes the in-progress marker as '1'. The marker is removed again before this
                // transaction commits, so it only exists while the deletes run.
                await ExecuteNonQueryAsync(
                        connection,
                        @"INSERT INTO local_node_metadata (
    key, value, updated_at_utc)
VALUES ($key, '1', $now)
ON CONFLICT(key) DO UPDATE SET
    value = excluded.value,
    updated_at_utc = excluded.updated_at_utc;",
                        cancellationToken,
                        transaction,
                        new SqliteParameter(
                            "$key",
                            TenantResetInProgressMetadataKey),
                        new SqliteParameter(
                            "$now",
                            DateTimeOffset.UtcNow.ToString("O")))
                    .ConfigureAwait(false);
                // The reset covers the configured tenant tables plus the three payment-history
                // tables, and all of them pass through guard lifting and deletion.
                var tenantResetTables = ResettableTenantScopedTables
                    .Concat(
                    [
                        "local_payment_history_rows",
                        "local_payment_history_orders",
                        "local_payment_history_cursor",
                    ])
                    .ToArray();
                // Delete-guard triggers are removed before any rows are deleted; otherwise they
                // could block the deletes below.
                var liftedDeleteGuards = await LiftTenantResetBlockingDeleteGuardsAsync(
                        connection,
                        transaction,
                        tenantResetTables,
                        cancellationToken)
                    .ConfigureAwait(false);
                foreach (var tableName in tenantResetTables)
                {
                    // Tables that do not exist in this database are skipped rather than failing
                    // the reset.
                    if (!await TableExistsAsync(
                                connection,
                                transaction,
                                tableName,
                                cancellationToken)
                            .ConfigureAwait(false))
                    {
                        continue;
                    }

                    await DeleteAllTenantRowsAsync(
                            connection,
                            transaction,
                            tableName,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                // Recreates each lifted guard. If any guard cannot be restored exactly, the
                // exception rolls back the deletes too.
                await RestoreTenantResetDeleteGuardsAsync(
                        connection,
                        transaction,
                        liftedDeleteGuards,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Clearing the marker is the last write before the commit.
                await ExecuteNonQueryAsync(
                        connection,
                        @"DELETE FROM local_node_metadata
WHERE key = $key;",
                        cancellationToken,
                        transaction,
                        new SqliteParameter(
                            "$key",
                            TenantResetInProgressMetadataKey))
                    .ConfigureAwait(false);
            }
            // The quarantine, or the wipe together with its guard restore and marker cleanup,
            // becomes durable only here.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The rollback discards every write made in this transaction. The purge above ran
            // outside it, so it is not undone.
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            throw;
        }

        // The exception is thrown only after the commit, so the quarantine stays in place even
        // though initialization fails.
        if (manualDispositionRequired)
        {
            _logger.LogCritical(
                "Local Node tenant binding requires manual disposition because unresolved or acknowledgement-uncertain durable commands exist.");
            throw new InvalidDataException(
                "The Local Node tenant cannot be initialized or reset while a durable command requires manual disposition.");
        }
        // Covers both the no-conflict path and the incomplete-binding path with no unresolved
        // outbox state.
        if (!resetRequired)
        {
            // Logs a warning only when the purge actually removed foreign cache state and no reset
            // happened.
            if (disposableCachePurged)
            {
                _logger.LogWarning(
                    "Foreign disposable edge-cache state was purged without resetting durable Local Node commands or projections.");
            }
            return;
        }

        // Reached only after a successful wipe. previousBusinessId is null when nothing was stored
        // or the binding check was skipped.
        _logger.LogInformation(
            "Local Node tenant state reset because Bridge business is {BusinessId}, previous business was {PreviousBusinessId}, foreign business settings were present: {HasForeignBusinessSettings}, or a foreign durable tenant binding was present: {HasForeignTenantBinding}.",
            businessId,
            previousBusinessId,
            hasForeignBusinessSettings,
            hasForeignTenantBinding);
    }

    /// <summary>
    /// Returns the name and original CREATE text of every trigger it drops, so the caller can
    /// recreate them after the deletes.
    /// </summary>
    private static async Task<IReadOnlyList<(string Name, string Sql)>>
        LiftTenantResetBlockingDeleteGuardsAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            IReadOnlyCollection<string> tableNames,
            CancellationToken cancellationToken)
    {
        // Drop only the triggers on the reset tables that are recognized as
        // tenant-reset delete guards; they are restored with their original
        // text afterwards.
        var tables = new HashSet<string>(tableNames, StringComparer.Ordinal);
        // The guards are collected while the reader is open and dropped only after the reader is
        // disposed.
        var guards = new List<(string Name, string Sql)>();
        await using (var savedGuards = connection.CreateCommand())
        {
            savedGuards.Transaction = transaction;
            // The query reads every trigger with stored SQL and filters the results in C#, not in
            // SQL. ORDER BY name fixes the order of the drops and the restores.
            savedGuards.CommandText =
                @"SELECT name, tbl_name, sql
FROM sqlite_schema
WHERE type = 'trigger' AND sql IS NOT NULL
ORDER BY name;";
            await using var reader = await savedGuards.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var sql = reader.GetString(2);
                // The table match is ordinal and case-sensitive, so a trigger whose tbl_name
                // differs only in case from a reset table name is left in place.
                if (tables.Contains(reader.GetString(1)) &&
                    IsTenantResetBlockingDeleteGuard(sql))
                {
                    guards.Add((reader.GetString(0), sql));
                }
            }
        }

        foreach (var guard in guards)
        {
            // The name is quoted and any embedded double quote is doubled. Example: a trigger
            // named a"b is dropped as "a""b".
            await ExecuteNonQueryAsync(
                    connection,
                    "DROP TRIGGER \"" +
                        guard.Name.Replace("\"", "\"\"", StringComparison.Ordinal) +
                        "\";",
                    cancellationToken,
                    transaction)
                .ConfigureAwait(false);
        }
        // The returned text is exactly what sqlite_schema held, and it is the input
        // RestoreTenantResetDeleteGuardsAsync replays.
        return guards;
    }

    /// <summary>
    /// Replays each saved CREATE TRIGGER statement in the caller's transaction and then checks that
    /// sqlite_schema holds identical text.
    /// </summary>
    private static async Task RestoreTenantResetDeleteGuardsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<(string Name, string Sql)> guards,
        CancellationToken cancellationToken)
    {
        foreach (var guard in guards)
        {
            // A semicolon is appended because the stored schema text has no trailing terminator.
            await ExecuteNonQueryAsync(
                    connection,
                    guard.Sql + ";",
                    cancellationToken,
                    transaction)
                .ConfigureAwait(false);
            // Reads the trigger back by name within the same transaction, so the trigger that was
            // just created is visible to this check.
            await using var check = connection.CreateCommand();
            check.Transaction = transaction;
            check.CommandText =
                "SELECT sql FROM sqlite_schema WHERE type = 'trigger' AND name = $name;";
            check.Parameters.AddWithValue("$name", guard.Name);
            // The comparison is ordinal, so a difference in a single character counts as a
            // mismatch. A missing trigger yields null, which also fails the comparison.
            if (!string.Equals(
                await check.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string,
                guard.Sql,
                StringComparison.Ordinal))
            {
                // This exception ends the caller's reset, and its catch rolls back both the
                // recreated guards and all of the deleted rows.
                throw new InvalidDataException(
                    $"The tenant reset could not restore delete guard '{guard.Name}' exactly.");
            }
        }
    }
}
