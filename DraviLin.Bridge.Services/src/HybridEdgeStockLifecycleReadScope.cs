/*
 * Builds and checks the stock read scope, meaning the set of order-item inventory ids that a
 * writer node's stock snapshot must cover. CaptureAsync records the node's latest journal sequence
 * and its active items, plus any ids held in RepairItems. ReadPublication pulls the shipped scope
 * back out of a cached stock bundle. ValidatePublicationAsync compares that scope with the
 * database and, when ids are missing, stores them in RepairItems and throws. The shared
 * RepairItems map is how ids from a failed validation reach the next capture in the same process.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Raised when rows journaled after the shipped snapshot are not covered by its stock read scope.
/// The current base is retained; the missing items are included in the next captured scope.
/// </summary>
internal sealed class HybridEdgeStockReadScopeChangedException : IOException
{
    /// <summary>
    /// Carries no payload: the ids that caused it are already recorded in RepairItems before it is
    /// thrown.
    /// </summary>
    public HybridEdgeStockReadScopeChangedException()
        : base("Stock read scope changed during background acquisition; retain the current base.")
    {
    }
}

internal static class HybridEdgeStockLifecycleReadScope
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Process-wide and in memory only, keyed by business and node; each value holds ids waiting to
    /// join the next captured scope, and a restart empties it.
    /// </summary>
    private static readonly ConcurrentDictionary<(long BusinessId, string NodeId), string[]> RepairItems = new();

    internal static async Task<PosStockLifecycleReadScopeV1> CaptureAsync(
        LocalNodeDatabaseService database,
        long businessId,
        string nodeId,
        CancellationToken ct)
    {
        await using var connection = await database.OpenConnectionAsync(ct).ConfigureAwait(false);
        // The sequence and the item ids are read inside one transaction, so both come from the
        // same view of the journal.
        await using var transaction = connection.BeginTransaction(deferred: true);
        await using var query = connection.CreateCommand();
        query.Transaction = transaction;
        // COALESCE turns an empty journal for this node into sequence 0 rather than null.
        query.CommandText = """
            SELECT COALESCE(MAX(local_sequence),0) FROM hybrid_edge_command_v2_journal
            WHERE business_id=$business AND node_id=$node;
            """;
        query.Parameters.AddWithValue("$business", businessId);
        query.Parameters.AddWithValue("$node", nodeId);
        var rawSequence = await query.ExecuteScalarAsync(ct).ConfigureAwait(false);
        var sequence = Convert.ToInt64(rawSequence, CultureInfo.InvariantCulture);
        // With null sequence and capture time, the SQL comparisons against $sequence and $captured
        // are never true, so only the currently active items come back.
        var items = await ReadRequiredIdsAsync(connection, transaction, businessId, nodeId, null, null, ct).ConfigureAwait(false);
        // Items that ValidatePublicationAsync found missing from the earlier scope are merged
        // here. They are removed only once the scope is built, so a failure keeps them for the next capture.
        if (RepairItems.TryGetValue((businessId, nodeId), out var preserved)) items.UnionWith(preserved);
        await transaction.CommitAsync(ct).ConfigureAwait(false);
        // Ordinal sorting makes the same id set always produce the same array.
        var scope = new PosStockLifecycleReadScopeV1(
            nodeId,
            sequence,
            items.Order(StringComparer.Ordinal).ToArray());
        // This throws before the repair entry is removed, so the preserved ids survive for the
        // next capture.
        if (!scope.IsValid) throw new InvalidDataException("The active stock read scope exceeds one refresh batch.");
        if (preserved is not null)
            RepairItems.TryRemove(new KeyValuePair<(long, string), string[]>((businessId, nodeId), preserved));
        return scope;
    }

    internal static Publication? ReadPublication(
        LocalNodeEdgeBundleCacheArtifact artifact,
        string nodeId)
    {
        // Other bundle types carry no stock scope; null tells the caller there is nothing to
        // validate.
        if (artifact.Key.BundleType != "pos-stock-recipe-read-v1") return null;
        var envelope = JsonSerializer.Deserialize<DraviLin.Edge.Contracts.Bundles.EdgeBundleEnvelopeV1>(
            artifact.ResponseBodyUtf8.Span, Json)
            ?? throw new InvalidDataException("The verified stock envelope is missing.");
        var payload = envelope.DecodeCanonicalPayloadUtf8();
        try
        {
            var model = JsonSerializer.Deserialize<PosOperationalReadModelPayloadV1>(new ReadOnlySpan<byte>(payload), Json)
                ?? throw new InvalidDataException("The verified stock snapshot is missing.");
            // The checked cast throws OverflowException for a business id beyond the int range
            // instead of wrapping it.
            var index = HybridEdgeOperationalReadComposer.ParseResponseIndex(
                model, "pos-stock-recipe-read-v1", checked((int)artifact.Key.BusinessId));
            // SingleOrDefault throws if the index holds two scope responses; none at all yields
            // null.
            var received = index.Responses.SingleOrDefault(value => value.RequestKey ==
                "GET /api/v1/inventory/stock-lifecycle-read-scope");
            if (received is null) return null;
            var scope = JsonSerializer.Deserialize<PosStockLifecycleReadScopeV1>(received.Body, Json);
            if (scope is null || !scope.IsValid || scope.NodeId != nodeId)
                throw new InvalidDataException("The stock read scope belongs to a different writer.");
            return new Publication(scope, model.CapturedAtUtc);
        }
        finally
        {
            // The decoded payload buffer is cleared whether parsing succeeds or throws.
            CryptographicOperations.ZeroMemory(payload.AsSpan());
        }
    }

    internal static async Task ValidatePublicationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long businessId,
        Publication publication,
        CancellationToken ct)
    {
        var scope = publication.Scope;
        // Passing the capture time and sequence widens the query to items journaled after the
        // shipped sequence and items canonicalized under proofs issued after the snapshot.
        var current = await ReadRequiredIdsAsync(
            connection, transaction, businessId, scope.NodeId, publication.CapturedAtUtc, scope.LocalSequence, ct).ConfigureAwait(false);
        // missing is the same set object as current, trimmed in place. Example: scope {a,b} and
        // current {a,b,c} leave missing {c}.
        var missing = current; missing.ExceptWith(scope.OrderItemStableSyncIds);
        if (missing.Count == 0) return;
        // The newly observed items are held back and included in the next captured scope instead
        // of being silently dropped from the projection refresh.
        RepairItems.AddOrUpdate((businessId, scope.NodeId), missing.ToArray(), (_, previous) =>
            previous.Concat(missing).Distinct(StringComparer.Ordinal).ToArray());
        // A repeated gap for the same node merges into the stored array without duplicates, so the
        // next CaptureAsync unions every id seen so far.
        throw new HybridEdgeStockReadScopeChangedException();
    }

    private static async Task<HashSet<string>> ReadRequiredIdsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long businessId,
        string nodeId,
        DateTimeOffset? capturedAtUtc,
        long? sequence,
        CancellationToken ct)
    {
        await using var query = connection.CreateCommand();
        query.Transaction = transaction;
        // Besides the active items, this also collects items journaled after the given sequence
        // and items canonicalized under authority proofs issued after the snapshot was captured.
        query.CommandText = """
            WITH new_stock_operations AS MATERIALIZED (
                SELECT operation_id FROM hybrid_edge_command_v2_journal
                WHERE business_id=$business AND node_id=$node AND local_sequence > $sequence
            ), new_stock_items AS MATERIALIZED (
                SELECT o.business_id,o.node_id,o.aggregate_type,o.aggregate_id
                FROM new_stock_operations j
                CROSS JOIN hybrid_edge_aggregate_overlays o ON o.operation_id=j.operation_id
            ), canonical_stock_operations AS MATERIALIZED (
                SELECT c.operation_id
                FROM hybrid_edge_aggregate_overlay_canonicalizations c
                JOIN hybrid_edge_aggregate_overlay_authority_proofs p ON p.generation_id=c.authority_generation_id
                WHERE c.business_id=$business AND c.node_id=$node AND p.authority_issued_at_utc > $captured
            ), canonical_stock_items AS MATERIALIZED (
                SELECT o.business_id,o.node_id,o.aggregate_type,o.aggregate_id,o.state
                FROM canonical_stock_operations c
                CROSS JOIN hybrid_edge_aggregate_overlays o ON o.operation_id=c.operation_id
            )
            SELECT DISTINCT aggregate_id FROM hybrid_edge_aggregate_overlays
            WHERE business_id=$business AND node_id=$node
              AND aggregate_type='order-item-inventory' AND state='active'
            UNION
            SELECT DISTINCT aggregate_id FROM new_stock_items
            WHERE business_id=$business AND node_id=$node AND aggregate_type='order-item-inventory'
            UNION
            SELECT DISTINCT aggregate_id FROM canonical_stock_items
            WHERE business_id=$business AND node_id=$node
              AND aggregate_type='order-item-inventory' AND state='canonicalized';
            """;
        query.Parameters.AddWithValue("$business", businessId);
        query.Parameters.AddWithValue("$node", nodeId);
        // DBNull rather than null is needed for the parameter to bind as SQL NULL.
        query.Parameters.AddWithValue("$sequence", (object?)sequence ?? DBNull.Value);
        // The time is written as fixed-width UTC text with seven fractional digits. SQL compares
        // it as text, so its order matches time order only against values stored in this same
        // form.
        query.Parameters.AddWithValue("$captured", capturedAtUtc is { } captured
            ? captured.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture)
            : DBNull.Value);
        var result = new HashSet<string>(StringComparer.Ordinal);
        await using var reader = await query.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false)) result.Add(reader.GetString(0));
        return result;
    }

    /// <summary>
    /// The scope travels with its snapshot's capture time because validation needs both to find
    /// items that arrived later.
    /// </summary>
    internal sealed record Publication(
        PosStockLifecycleReadScopeV1 Scope,
        DateTimeOffset CapturedAtUtc);
}
