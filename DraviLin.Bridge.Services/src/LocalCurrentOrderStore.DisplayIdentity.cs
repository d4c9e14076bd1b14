/*
 * Looks up the display identity saved for an order key in the local_node_metadata table, within
 * the caller's transaction. It returns the identity only when the stored JSON parses and passes
 * the validity check for that key.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore : ILocalCurrentOrderStore, ILocalCurrentOrderHistoryCursorStore, ILocalCurrentOrderHistoryRepairStore
{
    private static async Task<LocalCurrentOrderDisplayIdentity?> ReadDisplayIdentityAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        CancellationToken cancellationToken)
    {
        using var lease = RentReadCommand(connection, nameof(ReadDisplayIdentityAsync), 211);
        var command = lease.Command;
        // Microsoft.Data.Sqlite rejects commands that run without the connection's active
        // transaction, so the command must join it.
        command.Transaction = transaction;
        command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key;";
        command.Parameters.AddWithValue("$key", DisplayIdentityKey(key));
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
        // A missing row or a non-string value means no identity.
        if (value is null) return null;
        try
        {
            var parsed = JsonSerializer.Deserialize<LocalCurrentOrderDisplayIdentity>(value, HistoryCursorJsonOptions);
            // Malformed JSON, a null result, or a record that fails the check for this key all
            // read as absent instead of throwing.
            return parsed?.IsValidFor(key) == true ? parsed : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
