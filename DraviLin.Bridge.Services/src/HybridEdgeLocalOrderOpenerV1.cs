/*
 * Resolves the name of the waiter who opened a local order, for a printed ticket, by trying three
 * sources in turn. A non-blank waiter name supplied with the payload wins outright. Otherwise the
 * creator's user id is read from the journal's order.created entry and looked up in the offline
 * user store. Failing that, a JSON record stored in local_node_metadata under a per-order key is
 * read for its waiterName. Each source yields trimmed text or falls through, and null is returned
 * when none has a name.
 */
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;


namespace DraviLin.Bridge.Services;

/// <summary>Resolves the waiter who opened a local order, for printing.</summary>
internal sealed class HybridEdgeLocalOrderOpenerV1(LocalNodeDatabaseService database, HybridEdgeOfflineUserVerifierStore users)
{
    /// <summary>
    /// Key combines business id, escaped node id and order sync id, so each order on each node gets
    /// its own metadata row; escaping keeps a colon in the node id from shifting fields, e.g.
    /// business 7, node "a:b", order "x" gives "hybrid_edge_print_creator_v1:7:a%3Ab:x".
    /// </summary>
    internal static string CreatorKey(int businessId, string nodeId, string orderSyncId) => $"hybrid_edge_print_creator_v1:{businessId}:{Uri.EscapeDataString(nodeId)}:{orderSyncId}";

    internal async Task<string?> ResolveAsync(int businessId, string nodeId, string orderSyncId, string? payloadWaiterName, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(payloadWaiterName)) return payloadWaiterName.Trim();
        // Reuses the batch reader with a single id; a missing journal row, or one with an unusable
        // user id, just leaves this key out of the dictionary.
        var creators = await ReadLocalOrderCreatorsAsync(database, businessId, nodeId, [orderSyncId], cancellationToken).ConfigureAwait(false);
        if (creators.TryGetValue(orderSyncId, out var creator) && users is not null)
        {
            var displayName = await users.ReadDisplayNameAsync(businessId, nodeId, creator, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(displayName)) return displayName.Trim();
        }
        await using var connection = await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key;";
        command.Parameters.AddWithValue("$key", CreatorKey(businessId, nodeId, orderSyncId));
        // No row, or a NULL value, ends the lookup with null.
        if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not string value) return null;
        return JsonNode.Parse(value) is JsonObject root && root["waiterName"] is JsonValue author && author.TryGetValue<string>(out var name) && !string.IsNullOrWhiteSpace(name) ? name.Trim() : null;
    }

    internal static async Task<IReadOnlyDictionary<string, Guid>> ReadLocalOrderCreatorsAsync(
        LocalNodeDatabaseService? localNodeDatabase, int businessId, string nodeId,
        IReadOnlyList<string> orderSyncIds, CancellationToken cancellationToken)
    {
        // Ordinal comparison so sync ids match exactly as bound in the query.
        var creators = new Dictionary<string, Guid>(StringComparer.Ordinal);
        // Returns without opening a connection, which also avoids building an empty IN () clause.
        if (localNodeDatabase is null || orderSyncIds.Count == 0) return creators;
        await using var connection = await localNodeDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Never select payload_json — the waiter id lives in the envelope's user_id.
        var parameters = orderSyncIds.Select((_, index) => "$order" + index.ToString()).ToArray();
        command.CommandText = "SELECT aggregate_id, user_id\nFROM hybrid_edge_command_v2_journal\n" +
            "WHERE business_id = $businessId\n" +
            "  AND aggregate_type = 'order'\n" +
            "  AND aggregate_id IN (" + string.Join(", ", parameters) + ")\n" +
            "  AND node_id = $nodeId\n" +
            "  AND command_type = 'order.created'\n" +
            "ORDER BY local_sequence;";
        command.Parameters.AddWithValue("$businessId", businessId);
        command.Parameters.AddWithValue("$nodeId", nodeId);
        for (var index = 0; index < parameters.Length; index++) command.Parameters.AddWithValue(parameters[index], orderSyncIds[index]);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Skips rows with a null column, a user_id not in hyphenated "D" GUID form, or the
            // empty GUID.
            if (reader.IsDBNull(0) || reader.IsDBNull(1)
                || !Guid.TryParseExact(reader.GetString(1), "D", out var creator) || creator == Guid.Empty) continue;
            creators.TryAdd(reader.GetString(0), creator);
        }
        return creators;
    }
}
