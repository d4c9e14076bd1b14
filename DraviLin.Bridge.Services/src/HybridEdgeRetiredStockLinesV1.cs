using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Retired stock markers: one local_node_metadata row per settled stock operation whose lines
/// no longer need to be replayed. The value is JSON naming the acknowledged response it retired.
/// </summary>
internal static class HybridEdgeRetiredStockLinesV1
{
    internal const string KeyPrefix = "hybrid_edge_retired_stock_op_v1:";

    /// <summary>
    /// A marker excludes its lines only from walks whose source was captured at least this long
    /// after the marker's own source.
    /// </summary>
    internal static readonly TimeSpan SourceTimeMargin = TimeSpan.FromMinutes(2);

    internal static string Key(string operationId) => KeyPrefix + operationId;

    internal static string SerializeIds(IEnumerable<string> operationIds) =>
        JsonSerializer.Serialize(operationIds.Order(StringComparer.Ordinal).ToArray());

    /// <summary>
    /// Markers whose JSON is well formed and whose operation is still acked in this node's
    /// journal with the same response hash. Stale or malformed markers are skipped.
    /// </summary>
    internal static async Task<IReadOnlyList<HybridEdgeRetiredStockMarkerLinesV1>> ReadValidAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var markers = new List<HybridEdgeRetiredStockMarkerLinesV1>();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT j.operation_id, j.command_type,
                   json_extract(m.value, '$.sourceGenerationId'),
                   json_extract(m.value, '$.sourceCapturedAtUtc'),
                   COALESCE(json_extract(m.value, '$.lines'), '[]')
            FROM local_node_metadata AS m
            INNER JOIN hybrid_edge_command_v2_journal AS j
              ON j.operation_id = substr(m.key, $prefixLength + 1)
            WHERE m.key >= $prefix AND m.key < $prefixUpper
              AND json_valid(m.value)
              AND j.business_id = $businessId
              AND j.node_id = $nodeId
              AND j.transport_state = 'acked'
              AND j.response_sha256 = json_extract(m.value, '$.responseSha256')
            ORDER BY j.local_sequence, j.operation_id;
            """;
        command.Parameters.AddWithValue("$prefix", KeyPrefix);
        command.Parameters.AddWithValue("$prefixUpper", KeyPrefix[..^1] + ";");
        command.Parameters.AddWithValue("$prefixLength", KeyPrefix.Length);
        command.Parameters.AddWithValue("$businessId", businessId);
        command.Parameters.AddWithValue("$nodeId", nodeId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            DateTimeOffset? capturedAtUtc = null;
            if (!reader.IsDBNull(3))
            {
                // An unreadable capture time keeps the marker but never lets it exclude a walk.
                if (DateTimeOffset.TryParse(reader.GetString(3), CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var parsed))
                {
                    capturedAtUtc = parsed;
                }
            }
            markers.Add(new HybridEdgeRetiredStockMarkerLinesV1(
                reader.GetString(0),
                reader.GetString(1),
                reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                capturedAtUtc,
                reader.GetString(4)));
        }
        return markers;
    }

    /// <summary>
    /// For each stock aggregate type, the JSON list of aggregate ids whose active rows all belong
    /// to retired operations. Every type gets a row, empty lists included.
    /// </summary>
    internal static async Task<IReadOnlyList<(string AggregateType, string AggregateId)>>
        ReadRetiredOnlyScopesAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string retiredOperationIdsJson,
            CancellationToken cancellationToken)
    {
        var scopes = new List<(string AggregateType, string AggregateId)>();
        foreach (var aggregateType in new[] { "order-item-inventory", "inventory-item", "purchase-document" })
        {
            var aggregateIds = new List<string>();
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                SELECT o.aggregate_id
                FROM hybrid_edge_aggregate_overlays AS o
                WHERE o.business_id = $businessId
                  AND o.node_id = $nodeId
                  AND o.aggregate_type = $aggregateType
                  AND o.state = 'active'
                GROUP BY o.aggregate_id
                HAVING SUM(CASE WHEN o.operation_id IN (
                               SELECT value FROM json_each($retiredIds)) THEN 0 ELSE 1 END) = 0
                ORDER BY o.aggregate_id;
                """;
            command.Parameters.AddWithValue("$businessId", businessId);
            command.Parameters.AddWithValue("$nodeId", nodeId);
            command.Parameters.AddWithValue("$aggregateType", aggregateType);
            command.Parameters.AddWithValue("$retiredIds", retiredOperationIdsJson);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                aggregateIds.Add(reader.GetString(0));
            scopes.Add((aggregateType, JsonSerializer.Serialize(aggregateIds)));
        }
        return scopes;
    }
}
