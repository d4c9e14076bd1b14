/*
 * Keeps a per-order guest count in the shared local_node_metadata key/value table, scoped by
 * business and node, as JSON records that also carry the order version they came from. WriteAsync
 * checks its input, drops writes older than the stored version, upserts the row and then prunes
 * old guest-count rows. ReadAsync and ReadManyAsync look rows up by the same Key format and pass
 * each value through Parse, which rejects oversized, malformed or out-of-range records. All three
 * async methods run on the caller's connection and transaction, so the caller decides when changes
 * commit.
 */
using System.Collections.Immutable;
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeOrderGuestCountLocalStoreV1
{
    internal const string MetadataPrefix = "hybrid_edge_order_guest_count_v1:";
    /// <summary>
    /// Same text as MetadataPrefix with the trailing ':' swapped for ';', the next character in
    /// order, so under binary comparison the range from MetadataPrefix up to but not including
    /// MetadataPrefixEnd holds exactly the keys that start with MetadataPrefix; the prune uses this
    /// as its prefix match.
    /// </summary>
    private const string MetadataPrefixEnd = "hybrid_edge_order_guest_count_v1;";
    internal const int RetentionDays = 14;
    private const int MaximumValueLength = 256;
    private const int MaximumBatch = 500;

    /// <summary>
    /// The node id is URI-escaped, so a ':' inside it becomes %3A and cannot shift the separators.
    /// For example, business 7, node "a:b" and order "X" give the prefix followed by "7:a%3Ab:X".
    /// </summary>
    internal static string Key(
        int businessId,
        string nodeId,
        string orderStableSyncId) =>
        MetadataPrefix
            + businessId.ToString(CultureInfo.InvariantCulture)
            + ":"
            + Uri.EscapeDataString(nodeId)
            + ":"
            + orderStableSyncId;

    /// <summary>
    /// Returns null when no row exists, when Parse rejects the stored value, and also when the
    /// record holds a null guest count, so callers cannot tell these cases apart.
    /// </summary>
    internal static async Task<int?> ReadAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT value FROM local_node_metadata WHERE key = $key;";
        command.Parameters.AddWithValue(
            "$key",
            Key(businessId, nodeId, orderStableSyncId));
        var value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return value is string text
            ? Parse(text)?.GuestCount
            : null;
    }

    internal static async
        Task<ImmutableDictionary<string, int>>
        ReadManyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            IReadOnlyCollection<string> orderStableSyncIds,
            CancellationToken cancellationToken)
    {
        var result = ImmutableDictionary
            .CreateBuilder<string, int>(StringComparer.Ordinal);
        // Duplicates are removed first so no key is bound twice in one IN list, then ids go out in
        // chunks of MaximumBatch; for example, 1,200 distinct ids run as 500, 500 and 200.
        var ids = orderStableSyncIds.Distinct(StringComparer.Ordinal)
            .ToArray();
        for (var offset = 0; offset < ids.Length; offset += MaximumBatch)
        {
            var batch = ids.Skip(offset).Take(MaximumBatch).ToArray();
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            var names = new string[batch.Length];
            for (var i = 0; i < batch.Length; i++)
            {
                // Each key gets its own parameter ($k0, $k1, ...); only these generated names are
                // joined into the SQL text, while the key values stay bound.
                names[i] = "$k" + i.ToString(
                    CultureInfo.InvariantCulture);
                command.Parameters.AddWithValue(
                    names[i],
                    Key(businessId, nodeId, batch[i]));
            }
            command.CommandText =
                "SELECT key, value FROM local_node_metadata "
                + "WHERE key IN (" + string.Join(", ", names) + ");";
            await using var reader = await command.ExecuteReaderAsync(
                cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                var key = reader.GetString(0);
                // The order id is taken as the text after the key's last ':'. Ids with no row or
                // no usable guest count are absent from the result.
                var separator = key.LastIndexOf(':');
                var id = key[(separator + 1)..];
                var record = Parse(reader.GetString(1));
                if (record?.GuestCount is { } guestCount)
                {
                    result[id] = guestCount;
                }
            }
        }
        return result.ToImmutable();
    }

    internal static async Task WriteAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long orderVersion,
        int? guestCount,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // Rejects a transaction from another connection, a non-positive version, or a guest count
        // outside 1..99. A null count is allowed and is stored as such.
        if (transaction.Connection != connection
            || orderVersion <= 0
            || guestCount is { } count
                && count is < 1 or > 99)
        {
            throw new InvalidDataException(
                "The local guest count write is invalid.");
        }
        var key = Key(
            businessId,
            nodeId,
            orderStableSyncId);
        await using var read = connection.CreateCommand();
        read.Transaction = transaction;
        read.CommandText =
            "SELECT value FROM local_node_metadata WHERE key = $key;";
        read.Parameters.AddWithValue("$key", key);
        // A stored record with a higher version wins, and the call returns without writing or
        // pruning. An equal version is overwritten, and an unreadable stored value counts as
        // absent.
        if (await read.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false)
            is string current
            && Parse(current) is { } record
            && record.OrderVersion > orderVersion)
        {
            return;
        }
        var now = nowUtc.ToUniversalTime();
        await using (var write = connection.CreateCommand())
        {
            write.Transaction = transaction;
            // Upserts on key, so a second write for the same order replaces the value and
            // timestamp instead of adding a row.
            write.CommandText =
                """
                INSERT INTO local_node_metadata (key, value, updated_at_utc)
                VALUES ($key, $value, $now)
                ON CONFLICT(key) DO UPDATE SET value = excluded.value,
                    updated_at_utc = excluded.updated_at_utc;
                """;
            write.Parameters.AddWithValue("$key", key);
            write.Parameters.AddWithValue(
                "$value",
                JsonSerializer.Serialize(
                    new Record(guestCount, orderVersion)));
            write.Parameters.AddWithValue(
                "$now",
                Format(now));
            await write.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        // After each accepted write, guest-count rows last updated more than RetentionDays before
        // now are deleted; the row just written carries now and is kept.
        await using var prune = connection.CreateCommand();
        prune.Transaction = transaction;
        prune.CommandText =
            """
            DELETE FROM local_node_metadata
            WHERE key >= $prefix AND key < $prefixEnd AND updated_at_utc < $cutoff;
            """;
        prune.Parameters.AddWithValue("$prefix", MetadataPrefix);
        prune.Parameters.AddWithValue("$prefixEnd", MetadataPrefixEnd);
        prune.Parameters.AddWithValue(
            "$cutoff",
            Format(now.AddDays(-RetentionDays)));
        await prune.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Fixed-width UTC text with seven fraction digits, so the prune's string comparison on
    /// updated_at_utc follows time order.
    /// </summary>
    private static string Format(DateTimeOffset value) =>
        value.UtcDateTime.ToString(
            "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
            CultureInfo.InvariantCulture);

    private static Record? Parse(string value)
    {
        // Oversized values are refused before any JSON parsing.
        if (value.Length > MaximumValueLength)
        {
            return null;
        }
        try
        {
            var result = JsonSerializer.Deserialize<Record>(value);
            // Applies the same ranges WriteAsync enforces. A JSON null, a missing or zero
            // OrderVersion, or a count outside 1..99 all yield null.
            return result is { OrderVersion: > 0 }
                    && result.GuestCount is null
                        or >= 1 and <= 99
                ? result : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Serialized with System.Text.Json default naming, so a stored value looks like
    /// {"GuestCount":4,"OrderVersion":12}.
    /// </summary>
    private sealed record Record(
        int? GuestCount,
        long OrderVersion);
}
