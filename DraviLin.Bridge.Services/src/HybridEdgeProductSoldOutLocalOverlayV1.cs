/*
 * Keeps optimistic product sold-out flags per business in the local_node_metadata table, so a
 * change still being sent to the edge shows before the signed projection confirms it. Entries are
 * JSON-serialized Entry records under keys built by Key, upserted by WriteAsync inside the command
 * journal's transaction through the side effect class below. ResolveAsync reads one business's
 * entries, looks up each entry's command in hybrid_edge_command_v2_journal, keeps the entries
 * still in flight or within the grace window, deletes the rest, and returns the kept flags by
 * product id.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeProductSoldOutLocalOverlayV1(LocalNodeDatabaseService database)
{
    internal const string KeyPrefix = "hybrid_edge_product_sold_out_v1:";
    internal static readonly TimeSpan AckedGrace = TimeSpan.FromMinutes(15);
    private readonly LocalNodeDatabaseService _database = database ?? throw new ArgumentNullException(nameof(database));

    /// <summary>
    /// For example, business 42 and product "p-1" give "hybrid_edge_product_sold_out_v1:42:p-1";
    /// the invariant culture keeps the number's digits stable.
    /// </summary>
    internal static string Key(int businessId, string productStableSyncId) => KeyPrefix + businessId.ToString(CultureInfo.InvariantCulture) + ":" + productStableSyncId;

    internal sealed record Entry(bool SoldOut, string OperationId, DateTimeOffset AtUtc);

    /// <summary>
    /// Upserts by key, so a later command for the same product replaces the earlier entry; it runs
    /// on the caller's transaction, so the entry commits or rolls back with it.
    /// </summary>
    internal static async Task WriteAsync(SqliteConnection connection, SqliteTransaction transaction, int businessId, string productStableSyncId, Entry entry, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand(); command.Transaction = transaction;
        command.CommandText = """
        INSERT INTO local_node_metadata (key, value, updated_at_utc)
        VALUES ($key, $value, $now)
        ON CONFLICT(key) DO UPDATE SET value = excluded.value,
            updated_at_utc = excluded.updated_at_utc;
        """;
        command.Parameters.AddWithValue("$key", Key(businessId, productStableSyncId));
        command.Parameters.AddWithValue("$value", JsonSerializer.Serialize(entry));
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns only products whose overlay entry is still kept; for other products the caller's
    /// signed value stands.
    /// </summary>
    internal async Task<IReadOnlyDictionary<string, bool>> ResolveAsync(int businessId, IReadOnlyDictionary<string, bool> signedSoldOut, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(signedSoldOut);
        var prefix = KeyPrefix + businessId.ToString(CultureInfo.InvariantCulture) + ":";
        var rows = new List<(string Key, string Value, string? State, string? AckedAt)>();
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        {
            // All stored rows are read and the reader closed before the journal queries, so only
            // one reader is open on the connection at a time.
            var stored = new List<(string Key, string Value)>();
            await using (var command = connection.CreateCommand())
            {
                // Comparing the leading substring exactly keeps the underscores in the prefix from
                // acting as wildcards, as they would with LIKE.
                command.CommandText = "SELECT key, value FROM local_node_metadata WHERE substr(key, 1, length($prefix)) = $prefix;";
                command.Parameters.AddWithValue("$prefix", prefix);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))

                    stored.Add((reader.GetString(0), reader.GetString(1)));
            }
            foreach (var (key, value) in stored)
            {
                string? operationId;
                // A value that does not parse gives no operation id; the row is still collected
                // and is deleted in the second pass.
                try { operationId = JsonSerializer.Deserialize<Entry>(value)?.OperationId; }
                catch (JsonException) { operationId = null; }
                string? state = null, ackedAt = null;
                // With no operation id, state stays null and the entry falls under the time-only
                // rule below.
                if (operationId is { Length: > 0 })
                {
                    await using var command = connection.CreateCommand();
                    command.CommandText = """
                    SELECT transport_state, acked_at_utc
                    FROM hybrid_edge_command_v2_journal
                    WHERE operation_id = $operationId AND command_type = $commandType;
                    """;
                    command.Parameters.AddWithValue("$operationId", operationId);
                    command.Parameters.AddWithValue(
                        "$commandType",
                        "catalog.product-sold-out-set");
                    await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        state = reader.GetString(0);
                        // A NULL ack time is passed on as null, and AckedAt then falls back to the
                        // entry's own timestamp.
                        ackedAt = reader.IsDBNull(1) ? null : reader.GetString(1);
                    }
                }
                rows.Add((key, value, state, ackedAt));
            }
        }
        var now = DateTimeOffset.UtcNow;
        var effective = new Dictionary<string, bool>(StringComparer.Ordinal);
        var deletes = new List<(string Key, string Value)>();
        foreach (var (fullKey, rawValue, state, ackedAtUtc) in rows)
        {
            // The query matched only keys starting with this prefix, so the rest of the key is the
            // product id.
            var productId = fullKey[prefix.Length..];
            Entry? entry;
            try { entry = JsonSerializer.Deserialize<Entry>(rawValue); }
            catch (JsonException) { entry = null; }
            if (entry is null)
            {
                deletes.Add((fullKey, rawValue));
                continue;
            }
            // True only when the signed map has the product with the same flag; a missing product
            // counts as not matching.
            var signedMatches = signedSoldOut.TryGetValue(productId, out var signedValue) &&
                                signedValue == entry.SoldOut;
            // Example with no journal row and no signed value: an entry written at 10:00 is kept
            // at 10:10 and deleted at 10:16. A journal state outside the listed ones is never
            // kept.
            var retain = state switch
            {
                "pending" or "dispatching" or "ack_uncertain" => true,
                // After the edge has acknowledged, keep the optimistic
                // value until the signed projection agrees or the grace period ends.
                "acked" => !signedMatches && now - AckedAt(ackedAtUtc, entry.AtUtc) < AckedGrace,
                _ => state is null && !signedMatches && now - entry.AtUtc < AckedGrace
            };
            if (retain)
            {
                effective[productId] = entry.SoldOut;
            }
            else if (state is not ("pending" or "dispatching" or "ack_uncertain"))
            {
                deletes.Add((fullKey, rawValue));
            }
        }

        foreach (var (key, value) in deletes)
        {
            await using var command = connection.CreateCommand();
            // Matching the value too means an entry rewritten by WriteAsync since it was read is
            // not deleted.
            command.CommandText = "DELETE FROM local_node_metadata WHERE key = $key AND value = $value;";
            command.Parameters.AddWithValue("$key", key);
            command.Parameters.AddWithValue("$value", value);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        return effective;
    }

    /// <summary>
    /// Reads the ack time as UTC; a null or unparsable value gives the fallback.
    /// </summary>
    private static DateTimeOffset AckedAt(string? ackedAtUtc, DateTimeOffset fallback) =>
        DateTimeOffset.TryParse(ackedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            ? parsed
            : fallback;
}

/// <summary>
/// Records a sold-out command's flag in the overlay as part of the journal write.
/// </summary>
internal sealed class HybridEdgeProductSoldOutLocalOverlaySideEffectV1 : IHybridEdgeCommandJournalV2TransactionalSideEffect
{
    public async ValueTask ApplyAsync(SqliteConnection connection, SqliteTransaction transaction, HybridEdgeCommandJournalV2TransactionalWriteContext context, CancellationToken cancellationToken)
    {
        // A replay of the same command leaves the existing entry and its timestamp untouched.
        if (context.IsExactDuplicate) return;
        var command = context.Command;
        byte[] payload = command.GetCanonicalPayloadJsonUtf8();
        HybridEdgePosProductSoldOutPayloadV1 product;
        // The payload copy is zeroed whether parsing succeeds or throws.
        try { product = HybridEdgePosProductSoldOutPayloadV1.Parse(payload); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload); }
        // The entry's time is the command's creation time, not the time of this write.
        await HybridEdgeProductSoldOutLocalOverlayV1.WriteAsync(
            connection, transaction, command.BusinessId, product.ProductStableSyncId,
            new(product.SoldOut, command.OperationId, command.CreatedAtUtc), cancellationToken).ConfigureAwait(false);
    }
}
