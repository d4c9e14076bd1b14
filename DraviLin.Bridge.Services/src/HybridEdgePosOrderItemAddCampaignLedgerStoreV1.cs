/*
 * Keeps one campaign-ledger snapshot per business, node and operation as JSON text in the
 * local_node_metadata table. RetainAsync stores a ledger once; a later call for the same key is
 * accepted only if it serializes to the same text, otherwise it throws. Reads run on their own
 * connection or inside a caller's transaction, return null when no row exists, and reject text
 * that fails to parse or is not exactly what Serialize would produce. RemoveAsync deletes the row.
 * Stored text and every check go through the one Serialize method.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderItemAddCampaignLedgerStoreV1
{
    private const string KeyPrefix = "hybrid_edge_item_add_campaign_ledger_v1:";
    private readonly LocalNodeDatabaseService _database;

    public HybridEdgePosOrderItemAddCampaignLedgerStoreV1(LocalNodeDatabaseService database) =>
        _database = database;

    /// <summary>
    /// The node id is URI-escaped so a ':' inside it cannot shift the segments; the operation id is
    /// not escaped. Example: business 7, node "a:b", operation "x" gives
    /// "hybrid_edge_item_add_campaign_ledger_v1:7:a%3Ab:x".
    /// </summary>
    internal static string Key(int businessId, string nodeId, string operationId) =>
        $"{KeyPrefix}{businessId}:{Uri.EscapeDataString(nodeId)}:{operationId}";

    internal async Task<bool> RetainAsync(
        int businessId,
        string nodeId,
        string operationId,
        PosOrderCampaignLedgerSnapshot ledger,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        // Serialized once up front; the same string is both stored and used to compare against an
        // existing row.
        string json = Serialize(ledger);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // ON CONFLICT DO NOTHING leaves an existing row untouched, and changes() reports the rows
        // the INSERT changed: 1 for a new row, 0 when the key already existed.
        command.CommandText = """
            INSERT INTO local_node_metadata (key, value, updated_at_utc)
            VALUES ($key, $value, $now) ON CONFLICT(key) DO NOTHING;
            SELECT changes();
            """;
        command.Parameters.AddWithValue("$key", Key(businessId, nodeId, operationId));
        command.Parameters.AddWithValue("$value", json);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        // True means this call stored the ledger.
        if (Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 1L)
        {
            return true;
        }
        // The key was already taken, so the kept row is read back on this connection. An identical
        // ledger returns false, making retries idempotent; a different or unreadable one throws.
        PosOrderCampaignLedgerSnapshot? exact = await ReadCoreAsync(
                connection, null, businessId, nodeId, operationId, cancellationToken)
            .ConfigureAwait(false);
        if (exact is null || Serialize(exact) != json)
        {
            throw new InvalidDataException(
                "The item-add campaign ledger kept for this operation is different.");
        }
        return false;
    }

    internal async Task<PosOrderCampaignLedgerSnapshot?> ReadAsync(
        int businessId,
        string nodeId,
        string operationId,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await ReadCoreAsync(
                connection, null, businessId, nodeId, operationId, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reads inside the caller's transaction, so a row written earlier in that uncommitted
    /// transaction is visible.
    /// </summary>
    internal async Task<PosOrderCampaignLedgerSnapshot?> ReadAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string operationId,
        CancellationToken cancellationToken) =>
        await ReadCoreAsync(
                connection, transaction, businessId, nodeId, operationId, cancellationToken)
            .ConfigureAwait(false);

    internal async Task RemoveAsync(
        int businessId,
        string nodeId,
        string operationId,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Deleting a key that does not exist changes nothing and raises no error.
        command.CommandText = "DELETE FROM local_node_metadata WHERE key = $key;";
        command.Parameters.AddWithValue("$key", Key(businessId, nodeId, operationId));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<PosOrderCampaignLedgerSnapshot?> ReadCoreAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        int businessId,
        string nodeId,
        string operationId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // A null transaction is allowed for the connection-owning callers.
        command.Transaction = transaction;
        command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key;";
        command.Parameters.AddWithValue("$key", Key(businessId, nodeId, operationId));
        // No row yields null, and so would a value that is not text, because of the "as string"
        // cast.
        var json = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
        if (json is null)
        {
            return null;
        }
        PosOrderCampaignLedgerSnapshot? ledger;
        try
        {
            ledger = JsonSerializer.Deserialize<PosOrderCampaignLedgerSnapshot>(json);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "The item-add campaign ledger kept for this operation is unreadable.",
                exception);
        }
        // Rejects a JSON null, a ledger whose Campaigns array is default (uninitialized), and any
        // text that re-serializes differently, such as other whitespace, property order or extra
        // fields. Only the exact canonical form is returned.
        if (ledger?.Campaigns.IsDefault != false || Serialize(ledger) != json)
        {
            throw new InvalidDataException(
                "The item-add campaign ledger kept for this operation is not canonical.");
        }
        return ledger;
    }

    /// <summary>
    /// Uses default JsonSerializer options; changing them would make existing rows fail the
    /// canonical check on read and the comparison in RetainAsync.
    /// </summary>
    internal static string Serialize(PosOrderCampaignLedgerSnapshot ledger) =>
        JsonSerializer.Serialize(ledger);
}
