/*
 * Runs the inner reconciled-money rebuild and then a scan of cloud-rebuild markers in
 * local_node_metadata, all in one transaction, and sorts the markers' orders into completed and
 * residual lists. Markers that fail to parse or name a non-order aggregate are deleted, as are
 * markers whose order has no live row or no last operation id. Markers whose order is reconciled
 * or in flight are kept for a later pass. The _cloudCopyRefreshRequested map lives across passes
 * and records which marker JSON was already reported, so an unchanged marker yields its order
 * once.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore : 
        ILocalCurrentOrderStore,
        ILocalCurrentOrderHistoryCursorStore,
        ILocalCurrentOrderHistoryRepairStore
{
    /// <summary>
    /// Returns the orders that are newly ready for a cloud copy refresh, and the orders whose live
    /// row lacks a last operation id; the inner rebuild and the marker deletions take effect only
    /// at commit.
    /// </summary>
    public async ValueTask<LocalCurrentOrderRebuildPassResult> RebuildReconciledMoneyOrdersAsync(
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(
            cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(false);
        await RebuildReconciledMoneyOrdersAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        var markers = new List<(
            string MetadataKey,
            string MarkerJson,
            HybridEdgeCommandJournalV2Store.CloudResultMarker? Marker)>();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
SELECT key, value FROM local_node_metadata
WHERE key >= $prefix AND key < $prefixEnd
ORDER BY key
LIMIT 256;
""";
            // The range matches keys that start with the prefix and sort below the prefix plus
            // '~'; ordering by key makes each pass read the lowest 256 such keys.
            AddParameter(command, "$prefix", "hybrid_edge_cloud_rebuild_v1:");
            AddParameter(command, "$prefixEnd", "hybrid_edge_cloud_rebuild_v1:~");
            await using var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                HybridEdgeCommandJournalV2Store.CloudResultMarker? marker;
                try
                {
                    marker = JsonSerializer.Deserialize<HybridEdgeCommandJournalV2Store.CloudResultMarker>(
                        reader.GetString(1));
                }
                catch (JsonException)
                {
                    // A value that will not parse becomes null, so the loop below deletes its row
                    // instead of the whole pass failing.
                    marker = null;
                }

                markers.Add((reader.GetString(0), reader.GetString(1), marker));
            }
        }

        var completedOrders = new List<LocalCurrentOrderKey>();
        var completedMarkers = new List<(string MetadataKey, string MarkerJson)>();
        var residualOrders = new List<LocalCurrentOrderKey>();
        foreach (var (metadataKey, markerJson, marker) in markers)
        {
            if (marker is null || marker.AggregateType != "order")
            {
                await DeleteMetadataAsync(connection, transaction, metadataKey, cancellationToken)
                    .ConfigureAwait(false);
                continue;
            }

            var key = new LocalCurrentOrderKey(
                marker.BusinessId,
                marker.NodeId,
                marker.AggregateId);
            // Markers whose order this check reports as reconciled or in flight are left in place,
            // unreported and undeleted.
            if (await IsReconciledOrInFlightAsync(
                    connection,
                    transaction,
                    key,
                    marker.OperationId,
                    cancellationToken,
                    true,
                    true).ConfigureAwait(false))
            {
                continue;
            }

            long? revision = null;
            string? lastOperationId = null;
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
SELECT revision, last_operation_id
FROM hybrid_edge_local_current_orders
WHERE business_id = $businessId
  AND node_id = $nodeId
  AND order_stable_sync_id = $orderStableSyncId
  AND is_invalidated = 0;
""";
                AddKeyParameters(command, key);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken)
                    .ConfigureAwait(false);
                if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    revision = reader.GetInt64(0);
                    lastOperationId = reader.IsDBNull(1) ? null : reader.GetString(1);
                }
            }

            // The marker is dropped both when no live row exists and when the row's last operation
            // id is null; only the second case, where a revision was read, counts as residual.
            if (!revision.HasValue || lastOperationId is null)
            {
                await DeleteMetadataAsync(connection, transaction, metadataKey, cancellationToken)
                    .ConfigureAwait(false);
                if (revision.HasValue)
                    residualOrders.Add(key);
                continue;
            }

            // An order is reported only when this exact marker JSON is not already recorded; a
            // marker rewritten under the same key with different JSON is reported again.
            if (!_cloudCopyRefreshRequested.TryGetValue(metadataKey, out var requestedMarkerJson)
                || !string.Equals(requestedMarkerJson, markerJson, StringComparison.Ordinal))
            {
                completedMarkers.Add((metadataKey, markerJson));
                completedOrders.Add(key);
            }
        }

        // The map is written only after commit, so a failed commit records nothing and the same
        // markers come back on the next pass.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        foreach (var (metadataKey, markerJson) in completedMarkers)
            _cloudCopyRefreshRequested[metadataKey] = markerJson;
        // When fewer rows than CloudRebuildMarkersPerPass come back, the read is taken to cover
        // every marker, so map entries for keys no longer present are pruned; after a full page,
        // absence proves nothing and pruning waits.
        if (markers.Count < CloudRebuildMarkersPerPass)
        {
            var present = markers.Select(marker => marker.MetadataKey).ToHashSet(StringComparer.Ordinal);
            foreach (var markerKey in _cloudCopyRefreshRequested.Keys.Where(
                         markerKey => !present.Contains(markerKey)).ToArray())
            {
                _cloudCopyRefreshRequested.TryRemove(markerKey, out _);
            }
        }

        return new LocalCurrentOrderRebuildPassResult(completedOrders, residualOrders);
    }
}
