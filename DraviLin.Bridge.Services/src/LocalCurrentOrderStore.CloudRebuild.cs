/*
 * Keeps the local current-order projection in step with Cloud results. It reads stored Cloud
 * discount ledgers for a set of orders, and it retires current-order rows whose local operations
 * Cloud rebased or rejected. Each retire entry point opens a connection and one SQLite
 * transaction, runs its steps inside it and commits once at the end, so an error thrown by any
 * step rolls back all of them. A rebase pass promotes parked markers, collects due and rebuilding
 * orders, retires the due rows, deletes the rebuilding orders' markers, rebuilds reconciled money
 * orders and then folds Cloud-rejected rows. Retiring a row deletes its items, nulls its displayed
 * columns and marks it invalidated, and throws unless exactly one row at the expected revision
 * changed.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using DraviLin.PosKernel;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Rebuilds deterministic current-state rows from the privileged Bridge segment and
/// compares them only against cursor-strong authenticated Snapshot V2 rows. The
/// Bridge ledger remains the owner of claim/apply/recovery truth; this store owns
/// only its separate projection tables and never changes runtime POS data.
/// </summary>
internal sealed partial class LocalCurrentOrderStore
    : ILocalCurrentOrderStore, ILocalCurrentOrderHistoryCursorStore,
        ILocalCurrentOrderHistoryRepairStore
{
    /// Cursor-strong terms the guard compares per orderStableSyncId; a
    /// lineage change is a new guest bill and its Cloud cursor is absent.
    internal static async Task<IReadOnlyDictionary<string, LocalCurrentOrderCloudDiscountLedgerV1>>
        ReadCloudDiscountLedgersAsync(
            LocalNodeDatabaseService database,
            int businessId, string nodeId,
            IReadOnlyCollection<string> orderStableSyncIds,
            CancellationToken cancellationToken)
    {
        // Keys are compared ordinally, so order ids that differ only in case or culture stay
        // separate entries.
        var result = new Dictionary<string, LocalCurrentOrderCloudDiscountLedgerV1>(StringComparer.Ordinal);
        // An empty request returns the empty map without opening a connection.
        if (orderStableSyncIds.Count == 0)
        {
            return result;
        }

        await using var connection = await database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // One row per order is merged into the guard's snapshot pass on
        // every cursor-commit tick, so the common single-order pass is a
        // keyed point read rather than a prefix scan of every order's row.
        if (orderStableSyncIds.Count == 1)
        {
            // The count is exactly one here, so First is the only id and the batch path below is
            // skipped.
            var orderStableSyncId = orderStableSyncIds.First();
            var single = await ReadCloudDiscountLedgerAsync(
                    connection, transaction: null,
                    new LocalCurrentOrderKey(businessId, nodeId, orderStableSyncId), cancellationToken)
                .ConfigureAwait(false);
            // An order with no stored or valid ledger is left out of the map rather than mapped to
            // null, so callers test with ContainsKey or TryGetValue.
            if (single is not null)
            {
                result[orderStableSyncId] = single;
            }

            return result;
        }

        // The range read below returns every ledger row of this node, so this set filters out the
        // orders that were not asked for.
        var wanted = orderStableSyncIds.ToHashSet(StringComparer.Ordinal);
        var prefix = CloudDiscountLedgerPrefix(businessId, nodeId);
        using var commandLease = RentReadCommand(
            connection, nameof(ReadCloudDiscountLedgersAsync), line: 158);
        var command = commandLease.Command;
        // Half-open range over the node's own rows (the prefix ends in a
        // colon, so prefix..prefix+U+FFFF bounds exactly this node): SQLite
        // walks the persisted index rather than testing every row's prefix.
        command.CommandText = """
            SELECT key, value FROM local_node_metadata
            WHERE key >= $prefix AND key < $end;
            """;
        command.Parameters.AddWithValue("$prefix", prefix);
        command.Parameters.AddWithValue("$end", prefix + '\uFFFF');
        var rows = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        await using (rows.ConfigureAwait(false))
        {
            while (await rows.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var rowKey = rows.GetString(0);
                // The order id is the part of the stored key after the node prefix, which is also
                // the key of the returned map.
                var orderStableSyncId = rowKey[prefix.Length..];
                // Rows for other orders and rows with a NULL value are skipped before any JSON is
                // parsed.
                if (!wanted.Contains(orderStableSyncId) || rows.IsDBNull(1))
                {
                    continue;
                }

                // A row that no longer parses or whose embedded key
                // disagrees (a schema change or a manual edit) is
                // tolerated, not fatal: it is simply left out of the
                // result instead of aborting the snapshot being refreshed.
                var candidate = ParseCloudDiscountLedger(
                    rows.GetString(1),
                    new LocalCurrentOrderKey(businessId, nodeId, orderStableSyncId));
                if (candidate is not null)
                {
                    result[orderStableSyncId] = candidate;
                }
            }
        }

        return result;
    }

    /// Parses one stored ledger, null for anything that is not a valid
    /// ledger of exactly <paramref name="key"/>; the caller treats null as
    /// no cursor-strong terms.
    private static LocalCurrentOrderCloudDiscountLedgerV1? ParseCloudDiscountLedger(
        string json, LocalCurrentOrderKey key)
    {
        // A null or empty payload is treated the same as an unparsable one.
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            var ledger = JsonSerializer
                .Deserialize<LocalCurrentOrderCloudDiscountLedgerV1>(json, HistoryCursorJsonOptions);
            // A ledger that deserializes but fails IsValidFor for this key is dropped, so a row
            // copied under another order's key does not supply terms.
            return ledger is not null && ledger.IsValidFor(key) ? ledger : null;
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException or InvalidOperationException
                or NotSupportedException or FormatException or OverflowException)
        {
            return null;
        }
    }

    /// Retires every currently-saved order row whose only local operations
    /// were rebased by Cloud. Its revision is not yet Cloud-known, so its
    /// first persisted Snapshot V2 must install before the reset saves.
    internal async Task<LocalCurrentOrderRebuildPassResult> RetireOrdersRebasedByCloudAsync(
        CancellationToken cancellationToken)
    {
        // The connection is disposed through the ConfigureAwait wrapper, and the transaction, if
        // not committed, is rolled back when it is disposed.
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var _ = connection.ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection
            .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // Markers parked by the durable-claim reactions are promoted once
        // their claim has materialized, BEFORE reading the queue, so they
        // are eligible this pass.
        await HybridEdgeCommandJournalV2Store
            .PromoteDueParkedReactionMarkersAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);

        var due = new List<(LocalCurrentOrderKey key, long revision)>();
        var rebuilding = new List<LocalCurrentOrderKey>();
        var marked = new List<string>();
        // Fills the due and rebuilding lists passed in and returns a count, which the log below
        // reports as rows still waiting for their installed Snapshot V2.
        var stillWaiting = await ProcessOldestCloudRebuildMarkersInTransactionAsync(
                connection, transaction, due, rebuilding, cancellationToken)
            .ConfigureAwait(false);

        // With nothing due or rebuilding, only the marker promotion above is committed, and the
        // result has no keys but still asks for a full sync.
        if (due.Count == 0 && rebuilding.Count == 0)
        {
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogWarning(
                "Local current-order Cloud-rebased reset deferred for {Count} order row(s) "
                + "until their durable installed Snapshot V2.",
                stillWaiting);
            return new LocalCurrentOrderRebuildPassResult([], []) { FullSyncRequired = true };
        }

        // Each due row is retired at the revision recorded with it; a revision that no longer
        // matches makes RetireCloudRebuiltRowAsync throw and the whole pass rolls back.
        foreach (var d in due)
        {
            await RetireCloudRebuiltRowAsync(
                    connection, transaction, d.key, d.revision, cancellationToken)
                .ConfigureAwait(false);
        }

        foreach (var key in rebuilding)
        {
            // Rebuilding orders keep their rows but lose their Cloud-rebuild marker, using the
            // same key shape that TakeDueCloudRebuildInTransactionAsync reads.
            marked.Add(HybridEdgeCommandJournalV2Store.AggregateMarkerKey(
                "hybrid_edge_cloud_rebuild_v1:", key.BusinessId, key.NodeId,
                "order", key.OrderStableSyncId));
        }
        foreach (var markerKey in marked)
        {
            await DeleteMetadataAsync(
                    connection, transaction, markerKey, cancellationToken)
                .ConfigureAwait(false);
        }

        // Runs inside the same transaction, after the rebase retirements and marker deletes.
        await RebuildReconciledMoneyOrdersAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);

        // A null key folds every foldable Cloud-rejected row in this pass, up to the candidate
        // limit of ReadCloudRejectedCandidatesAsync.
        var rejectionResult =
            await RetireCloudRejectedLocalOperationsInTransactionAsync(
                    connection, transaction, null, cancellationToken)
                .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Counts rows retired by either path; for example 2 due rows and 3 rejected-folded keys
        // give 5.
        var folded = due.Count + rejectionResult.Keys.Count;
        // The returned keys are the rebuilding orders, not the rejected-folded ones, which appear
        // only in the retired count; a full sync is requested only when some order is rebuilding.
        return rejectionResult with
        {
            Keys = rebuilding,
            FullSyncRequired = rebuilding.Count > 0,
            RetiredOrderCount = folded,
            CloudRebaseRetirementCount =
                rebuilding.Count + due.Count + marked.Count + stillWaiting,
        };
    }

    /// Takes this order's Cloud-rebuild marker when its trigger is an order
    /// operation that is neither reconciled nor in flight: without a carried
    /// snapshot the row waits, otherwise it is retired and the marker removed.
    private static async Task<CloudRebuildDue> TakeDueCloudRebuildInTransactionAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        LocalCurrentOrderKey key, long revision, bool carriesSnapshot,
        CancellationToken cancellationToken)
    {
        // The marker key is derived from the order key alone, so there is at most one
        // Cloud-rebuild marker per order.
        var markerKey = HybridEdgeCommandJournalV2Store.AggregateMarkerKey(
            "hybrid_edge_cloud_rebuild_v1:", key.BusinessId, key.NodeId, "order",
            key.OrderStableSyncId);
        string? value;
        await using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key;";
            AddParameter(select, "$key", markerKey);
            // A missing row or a NULL value both yield null here and the order is reported as not
            // due.
            value = await select.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
        }

        if (value is null)
        {
            return CloudRebuildDue.NotDue;
        }

        HybridEdgeCommandJournalV2Store.CloudResultMarker? trigger;
        try
        {
            // A marker that is not valid JSON is treated as absent rather than failing the
            // caller's transaction.
            trigger = JsonSerializer.Deserialize<
                HybridEdgeCommandJournalV2Store.CloudResultMarker>(value);
        }
        catch (JsonException)
        {
            return CloudRebuildDue.NotDue;
        }

        // Only markers raised by an order operation are handled here; markers of other aggregate
        // types stay in place.
        if (trigger is null || trigger.AggregateType != "order")
        {
            return CloudRebuildDue.NotDue;
        }

        // The staleness check comes before the snapshot check, so a stale trigger reports NotDue
        // instead of making the caller wait for a snapshot.
        if (await IsReconciledOrInFlightAsync(
                    connection, transaction, key, trigger.OperationId, cancellationToken)
                .ConfigureAwait(false))
        {
            return CloudRebuildDue.NotDue;
        }

        // Nothing is written when waiting; the marker stays so a later call that carries a
        // snapshot can retire the row.
        if (!carriesSnapshot)
        {
            return CloudRebuildDue.WaitsForSnapshot;
        }

        // The row is retired before its marker is deleted, in the same transaction, so the marker
        // is never consumed without the retire.
        await RetireCloudRebuiltRowAsync(
                connection, transaction, key, revision, cancellationToken)
            .ConfigureAwait(false);
        await DeleteMetadataAsync(
                connection, transaction, markerKey, cancellationToken)
            .ConfigureAwait(false);
        return CloudRebuildDue.Retired;
    }

    /// Clears the displayed state of one rebased row and keeps its current
    /// revision as the logical canonical revision.
    private static async Task RetireCloudRebuiltRowAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        LocalCurrentOrderKey key, long revision,
        CancellationToken cancellationToken)
    {
        // Items go first so that no item rows remain under an invalidated order once the
        // transaction commits.
        await DeleteCurrentItemsAsync(connection, transaction, key, cancellationToken)
            .ConfigureAwait(false);
        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        // Unlike the rejected retire, revision is left unchanged and copied into
        // logical_canonical_revision; the WHERE clause matches only a still-valid row at the
        // expected revision.
        update.CommandText = """
            UPDATE hybrid_edge_local_current_orders
            SET status = NULL, currency_code = NULL, total_amount = NULL,
                discount_amount = NULL, tax_amount = NULL, final_amount = NULL,
                amount_paid = NULL, amount_due = NULL, change_amount = NULL,
                table_stable_sync_id = NULL, order_type = NULL,
                delivery_status = NULL, is_pre_paid = NULL,
                is_actually_delivered = NULL,
                is_delivery_workflow_bypassed = NULL,
                payment_ledger_state = 0, refund_ledger_state = 0,
                stock_movement_state = 0,
                is_invalidated = 1,
                invalidation_reason = $reason,
                last_result_sha256 = NULL,
                logical_canonical_revision = revision,
                updated_at_utc = $updatedAtUtc
            WHERE business_id = $businessId
              AND node_id = $nodeId
              AND order_stable_sync_id = $orderStableSyncId
              AND revision = $revision
              AND is_invalidated = 0;
            """;
        AddKeyParameters(update, key);
        AddParameter(update, "$revision", revision);
        AddParameter(update, "$reason", CloudRebasedLocalOperationReason);
        AddParameter(update, "$updatedAtUtc", FormatUtc(DateTimeOffset.UtcNow));
        // Zero matches means the row moved to another revision or was already invalidated; the
        // exception leaves the transaction uncommitted.
        if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw InvalidCurrentRow(
                "The Cloud-rebased local current-order row was not retired exactly once.");
        }
    }

    /// Money effectively supplied by accepted un-rebased operations or
    /// imported Cloud history wins over an earlier non-money revision conflict.
    /// A non-money revision conflict deliberately does not imply consequence.
    private static async Task RebuildReconciledMoneyOrdersAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var money = new List<HybridEdgeCommandJournalV2Store.CloudResultMarker>();
        await using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            // Bounded: a reconciled money marker whose companion money
            // marker is MISSING would otherwise be picked up on EVERY
            // pass; the companion converges on a later pass and the row
            // leaves the candidate window.
            select.CommandText = """
                SELECT reconciled.value FROM local_node_metadata AS reconciled
                WHERE reconciled.key >= $prefix AND reconciled.key < $prefixEnd
                  AND CASE WHEN json_valid(reconciled.value)
                           THEN json_extract(reconciled.value, '$.CommandType')
                      END IN ('order.refunded', 'payment.refunded', 'payment.reversed')
                  AND NOT EXISTS (
                      SELECT 1 FROM local_node_metadata AS money
                      WHERE money.key = $moneyPrefix ||
                          json_extract(reconciled.value, '$.OperationId'))
                ORDER BY reconciled.key
                LIMIT 32;
                """;
            AddParameter(select, "$prefix", "hybrid_edge_reconciled_aggregate_v1:");
            // Range end for the node's keys; '~' follows the only
            // character in the emitted key alphabet.
            AddParameter(select, "$prefixEnd", "hybrid_edge_reconciled_aggregate_v1:~");
            AddParameter(select, "$moneyPrefix", "hybrid_edge_reconciled_money_v1:");
            await using var reader = await select.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    var candidate = JsonSerializer
                        .Deserialize<HybridEdgeCommandJournalV2Store.CloudResultMarker>(
                            reader.GetString(0));
                    // Markers without an OperationId are skipped, since the money marker lookup is
                    // keyed by it.
                    if (candidate is not null
                        && !string.IsNullOrEmpty(candidate.OperationId))
                    {
                        money.Add(candidate);
                    }
                }
                catch (JsonException)
                {
                    // A corrupt row is skipped; nothing to rebuild.
                }
            }
        }

        // Candidates are fully read before any write, so the reader is closed before
        // RecordReconciledMoneyAsync uses the same connection and transaction.
        foreach (var candidate in money)
        {
            await HybridEdgeCommandJournalV2Store.RecordReconciledMoneyAsync(
                    connection, transaction, candidate, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// A trigger whose own operation has since reconciled or moved back in
    /// flight is stale.
    private static async Task<bool> IsReconciledOrInFlightAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        string rebasedOperationId,
        CancellationToken cancellationToken,
        bool includeReconciled = true,
        bool includeInFlight = true)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // True when any clause holds: a reconciled marker whose CommandType is not a refund or
        // reversal (invalid JSON counts as not one through COALESCE), an in-flight journal entry
        // for the order, a quarantined money command for the order, or an in-flight claim on the
        // order or on a table the rebased operation touched.
        command.CommandText = """
            SELECT ($includeReconciled AND EXISTS (
                SELECT 1 FROM local_node_metadata WHERE key = $reconciledKey
                  AND NOT COALESCE(CASE WHEN json_valid(value)
                      THEN json_extract(value, '$.CommandType')
                      END IN ('order.refunded', 'payment.refunded', 'payment.reversed'), 0)))
            OR ($includeInFlight AND EXISTS (
                SELECT 1 FROM hybrid_edge_command_v2_journal
                WHERE business_id = $businessId
                  AND node_id = $nodeId
                  AND aggregate_type = 'order'
                  AND aggregate_id = $orderStableSyncId
                  AND transport_state IN ('pending', 'dispatching', 'ack_uncertain')))
            OR EXISTS (
                SELECT 1 FROM hybrid_edge_command_v2_journal
                WHERE business_id = $businessId
                  AND node_id = $nodeId
                  AND aggregate_type = 'order'
                  AND aggregate_id = $orderStableSyncId
                  AND transport_state = 'quarantined'
                  AND command_type IN ('payment.cash-created', 'payment.manual-created',
                                       'payment.refunded', 'payment.reversed', 'order.refunded'))
            OR ($includeInFlight AND EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_aggregate_claims AS claim
                INNER JOIN hybrid_edge_command_v2_journal AS journal
                  ON journal.operation_id = claim.operation_id
                WHERE claim.business_id = $businessId
                  AND claim.node_id = $nodeId
                  AND journal.transport_state IN ('pending', 'dispatching', 'ack_uncertain')
                  AND (claim.aggregate_type = 'order' AND
                       claim.aggregate_id = $orderStableSyncId OR
                       claim.aggregate_type = 'table' AND
                       claim.aggregate_id IN (
                           SELECT touched.aggregate_id
                           FROM hybrid_edge_command_v2_aggregate_claims AS touched
                           WHERE touched.operation_id = $rebasedOperationId
                             AND touched.aggregate_type = 'table'))));
            """;
        // The quarantined-money clause is not governed by either flag, so it applies even when
        // both are false.
        AddKeyParameters(command, key);
        AddParameter(command, "$rebasedOperationId", rebasedOperationId);
        AddParameter(command, "$includeReconciled", includeReconciled ? 1 : 0);
        AddParameter(command, "$includeInFlight", includeInFlight ? 1 : 0);
        AddParameter(command, "$reconciledKey", HybridEdgeCommandJournalV2Store.AggregateMarkerKey(
            "hybrid_edge_reconciled_aggregate_v1:", key.BusinessId, key.NodeId,
            "order", key.OrderStableSyncId));
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // SQLite returns the boolean expression as an integer 0 or 1, which is converted here.
        return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
    }

    private static async Task DeleteMetadataAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        string key, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Deleting a key that does not exist changes nothing and does not throw.
        command.CommandText = "DELETE FROM local_node_metadata WHERE key = $key;";
        AddParameter(command, "$key", key);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// Every Cloud-rejected candidate of this node's still-unrebuilt current
    /// rows, optionally narrowed to one key. Both `rejected` and
    /// `dependency_rejected` count.
    private static Task<List<CloudRejectedCandidate>> ReadCloudRejectedCandidatesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey? only,
        CancellationToken cancellationToken)
    {
        // Example: with no fence and expected_aggregate_version 4, the accepted revision is 4;
        // with a fence whose latest expected version is 6, it becomes 7 and the row qualifies only
        // if its revision exceeds 7.
        const string rebuiltExpected = """
            CASE WHEN fence.aggregate_id IS NULL
                 THEN j.expected_aggregate_version
                 ELSE fence.latest_expected_aggregate_version + 1 END
            """;
        // Without a key the filter is empty and all of the node's rows qualify; the key parameters
        // are bound only when this filter is present.
        var narrow = only is null
            ? string.Empty
            : "AND o.business_id = $businessId AND o.node_id = $nodeId AND o.order_stable_sync_id = $orderStableSyncId";
        // The operation whose expected_aggregate_version sits one below
        // the row's current revision: the row's base when it is rejected;
        // when a fence exists, the version after the fence's latest one.
        var candidates = new List<CloudRejectedCandidate>();
        // The method is not async, so the command is disposed here only if setup throws; otherwise
        // DrainAsync takes ownership and disposes it after reading.
        var select = connection.CreateCommand();
        try
        {
            select.Transaction = transaction;
            select.CommandText = $"""
                SELECT o.business_id, o.node_id, o.order_stable_sync_id, o.revision,
                       {rebuiltExpected}, fence.latest_operation_id, o.last_operation_id
                FROM hybrid_edge_local_current_orders AS o
                -- A table merge journals the source order; its target is a
                -- secondary claim that ends in the same operation.
                INNER JOIN hybrid_edge_command_v2_journal AS j
                  ON j.operation_id = o.last_operation_id
                 AND j.business_id = o.business_id AND j.node_id = o.node_id
                LEFT JOIN hybrid_edge_command_v2_aggregate_fences AS fence
                  ON fence.business_id = o.business_id
                 AND fence.aggregate_type = 'order'
                 AND fence.aggregate_id = o.order_stable_sync_id
                WHERE o.is_invalidated = 0
                  AND j.transport_state IN ('rejected', 'dependency_rejected')
                  AND {rebuiltExpected} < o.revision
                  AND {rebuiltExpected} > 0
                  {narrow}
                ORDER BY o.order_stable_sync_id
                LIMIT 256;
                """;
            if (only is { } key)
            {
                AddKeyParameters(select, key);
            }

            // The task is returned without awaiting, so execution and reading happen when the
            // caller awaits it.
            return DrainAsync();
        }
        catch
        {
            select.Dispose();
            throw;
        }

        async Task<List<CloudRejectedCandidate>> DrainAsync()
        {
            await using (select)
            {
                var reader = await select.ExecuteReaderAsync(cancellationToken)
                    .ConfigureAwait(false);
                await using (reader)
                {
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // A NULL fence operation id becomes a null AcceptedOperationId, which
                        // RetireCloudRejectedRowAsync writes back as NULL.
                        candidates.Add(new CloudRejectedCandidate(
                            new LocalCurrentOrderKey(
                                reader.GetInt32(0), reader.GetString(1), reader.GetString(2)),
                            reader.GetInt64(3), reader.GetInt64(4),
                            reader.IsDBNull(5) ? null : reader.GetString(5),
                            reader.GetString(6)));
                    }
                }

                return candidates;
            }
        }
    }

    /// Applies the Cloud-rejected fold to every foldable current row and
    /// returns the folded keys.
    internal async Task<IReadOnlyList<LocalCurrentOrderKey>> RetireCloudRejectedLocalOperationsAsync(
        CancellationToken cancellationToken)
    {
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var _ = connection.ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection
            .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // The same fold used at the end of the rebase pass, run alone in its own transaction; only
        // the folded keys are returned.
        var result = await RetireCloudRejectedLocalOperationsInTransactionAsync(
                connection, transaction, null, cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result.Keys;
    }

    private static string CloudRejectedRequestKey(LocalCurrentOrderKey key)
        => HybridEdgeCommandJournalV2Store.AggregateMarkerKey(
            string.Empty, key.BusinessId, key.NodeId, "order", key.OrderStableSyncId);

    /// Durable-response counterpart of the rebase retire: folds this order's
    /// Cloud-rejected row in its own transaction and commits only when there
    /// was something due.
    internal async Task<CloudRebuildDue> TakeDueCloudRejectedRetireAsync(
        LocalCurrentOrderKey key,
        bool carriesSnapshot,
        CancellationToken cancellationToken)
    {
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var _ = connection.ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection
            .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var due = await TakeDueCloudRejectedRetireInTransactionAsync(
                connection, transaction, key, carriesSnapshot, cancellationToken)
            .ConfigureAwait(false);
        // Returning before the commit lets the transaction roll back on dispose; WaitsForSnapshot
        // and Retired both commit.
        if (due == CloudRebuildDue.NotDue)
        {
            return due;
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return due;
    }

    private static async Task<CloudRebuildDue> TakeDueCloudRejectedRetireInTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        bool carriesSnapshot,
        CancellationToken cancellationToken)
    {
        var candidates = await ReadCloudRejectedCandidatesAsync(
                connection, transaction, key, cancellationToken)
            .ConfigureAwait(false);
        // SingleOrDefault throws if the narrowed query returns more than one candidate for this
        // key.
        if (candidates.SingleOrDefault() is not { } candidate)
        {
            return CloudRebuildDue.NotDue;
        }

        // Without a carried snapshot nothing is written and the row stays as it is.
        if (!carriesSnapshot)
        {
            return CloudRebuildDue.WaitsForSnapshot;
        }

        await RetireCloudRejectedRowAsync(connection, transaction, candidate, cancellationToken)
            .ConfigureAwait(false);
        // Notices are recorded after the row is reset, in the same transaction, so both commit or
        // neither does.
        await RecordRefusedCashPaymentNoticesAsync(
                connection, transaction, candidate.Key, cancellationToken)
            .ConfigureAwait(false);

        return CloudRebuildDue.Retired;
    }

    /// The Cloud rejected the local operation; the row's display therefore
    /// goes away and it is reset to the accepted revision and operation.
    private static async Task RetireCloudRejectedRowAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CloudRejectedCandidate candidate,
        CancellationToken cancellationToken)
    {
        // Items are removed first, as in the rebase retire.
        await DeleteCurrentItemsAsync(connection, transaction, candidate.Key, cancellationToken)
            .ConfigureAwait(false);
        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        // Unlike the rebase retire, revision and last_operation_id are reset to the accepted
        // values; for example a row at revision 5 whose accepted revision is 4 ends at revision 4.
        update.CommandText = """
            UPDATE hybrid_edge_local_current_orders
            SET revision = $acceptedRevision,
                status = NULL, currency_code = NULL, total_amount = NULL,
                discount_amount = NULL, tax_amount = NULL, final_amount = NULL,
                amount_paid = NULL, amount_due = NULL, change_amount = NULL,
                table_stable_sync_id = NULL, order_type = NULL,
                delivery_status = NULL, is_pre_paid = NULL,
                is_actually_delivered = NULL,
                is_delivery_workflow_bypassed = NULL,
                payment_ledger_state = 0, refund_ledger_state = 0,
                stock_movement_state = 0,
                is_invalidated = 1,
                invalidation_reason = $reason,
                last_operation_id = $acceptedOperationId,
                last_result_sha256 = NULL,
                logical_canonical_revision = $acceptedRevision,
                updated_at_utc = $updatedAtUtc
            WHERE business_id = $businessId
              AND node_id = $nodeId
              AND order_stable_sync_id = $orderStableSyncId
              AND revision = $revision
              AND is_invalidated = 0;
            """;
        AddKeyParameters(update, candidate.Key);
        AddParameter(update, "$revision", candidate.Revision);
        AddParameter(update, "$acceptedRevision", candidate.AcceptedRevision);
        // A null accepted operation id is stored as NULL, since a null parameter value is not sent
        // as NULL by the provider.
        AddParameter(update, "$acceptedOperationId",
            (object?)candidate.AcceptedOperationId ?? DBNull.Value);
        AddParameter(update, "$reason", CloudRejectedLocalOperationReason);
        AddParameter(update, "$updatedAtUtc", FormatUtc(DateTimeOffset.UtcNow));
        if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw InvalidCurrentRow(
                "The Cloud-rejected local current-order row was not retired exactly once.");
        }
    }

    /// Records a not-applied outcome for each rejected cash payment of this
    /// order that has none yet. The rejected operation's effect is its
    /// delta — resulting minus previous recorded expected closing, when both
    /// figures are present; otherwise no amount is recorded.
    private static async Task RecordRefusedCashPaymentNoticesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        CancellationToken cancellationToken)
    {
        var refused = new List<(string OperationId, decimal? Amount)>();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Finds rejected cash-payment operations of this order that have no sync outcome yet;
            // the LEFT JOIN keeps operations that have no cash movement row, which then get no
            // amount.
            command.CommandText = """
                SELECT j.operation_id, m.previous_expected_closing_amount, m.resulting_expected_closing_amount
                FROM hybrid_edge_command_v2_journal AS j
                LEFT JOIN hybrid_edge_local_current_cash_movements AS m
                  ON m.source_operation_id = j.operation_id
                 AND m.business_id = j.business_id AND m.node_id = j.node_id
                WHERE j.business_id = $businessId AND j.node_id = $nodeId
                  AND j.aggregate_type = 'order' AND j.aggregate_id = $orderStableSyncId
                  AND j.command_type = 'payment.cash-created'
                  AND j.transport_state IN ('rejected', 'dependency_rejected')
                  AND NOT EXISTS (SELECT 1 FROM local_node_metadata WHERE key = $prefix || j.operation_id);
                """;
            AddKeyParameters(command, key);
            AddParameter(command, "$prefix", "hybrid_edge_sync_outcome_v1:");
            await using var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                decimal? amount = null;
                // Both closings must be present and parse as invariant-culture numbers, or the
                // amount stays null.
                if (!reader.IsDBNull(1) && !reader.IsDBNull(2)
                    && decimal.TryParse(reader.GetString(1), NumberStyles.Number,
                        CultureInfo.InvariantCulture, out var previous)
                    && decimal.TryParse(reader.GetString(2), NumberStyles.Number,
                        CultureInfo.InvariantCulture, out var resulting))
                {
                    // Example: previous 100.00 and resulting 125.50 give a recorded amount of
                    // 25.50.
                    amount = resulting - previous;
                }

                refused.Add((reader.GetString(0), amount));
            }
        }

        // One timestamp is taken for all notices written in this call.
        var now = HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(DateTimeOffset.UtcNow);
        foreach (var (operationId, amount) in refused)
        {
            await HybridEdgeCommandJournalV2Store.RecordSyncOutcomeAsync(
                    connection, transaction, operationId, "payment.cash-created",
                    "order", key.OrderStableSyncId, CashPaymentNotAppliedOutcome,
                    null, now, amount, true, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    internal static string ComplimentaryMetadataKey(LocalCurrentOrderKey key)
    {
        // The node id is escaped, so a colon inside it cannot be read as a field separator; for
        // example business 7 and node "a:b" give the prefix plus "7:a%3Ab:" and the order id.
        return ComplimentaryMetadataPrefix
            + key.BusinessId.ToString(CultureInfo.InvariantCulture) + ":"
            + Uri.EscapeDataString(key.NodeId) + ":" + key.OrderStableSyncId;
    }

}
