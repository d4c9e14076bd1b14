/*
 * Assigns each order a per-day local number inside the caller's SQLite transaction, using the
 * local_node_metadata key/value table. One counter row per business, node and local date is
 * incremented by an upsert. A separate row per order stores the allocated number as a JSON record.
 * Because allocation shares the write's transaction, the counter bump and the number row commit or
 * roll back together with that write. Start runs a single background pass that deletes counter
 * rows older than seven days. Number rows are never pruned because their key prefix is different.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Serilog;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Local order numbers: each order gets the next number of its node's business day when its first
/// accepted write is stored, in the same transaction. Numbers restart at 1 every local day.
/// </summary>
internal sealed class HybridEdgeLocalOrderNumberService
{
    private const string NumberKeyPrefix = "hybrid_edge_local_order_number_v1:";
    private const string SequenceKeyPrefix = "hybrid_edge_local_order_sequence_v1:";
    private const int RetainedSequenceDays = 7;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly LocalNodeDatabaseService _database;
    /// <summary>
    /// Holds 0 or 1. Interlocked.Exchange lets only the first Start call, even among concurrent
    /// callers, launch pruning.
    /// </summary>
    private int _started;

    public HybridEdgeLocalOrderNumberService(LocalNodeDatabaseService database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    private sealed record LocalOrderNumberRecord(string Number, string BusinessDate, DateTimeOffset AllocatedAtUtc);

    /// <summary>
    /// Starts once: drops the day counters older than a week; the numbers themselves stay.
    /// </summary>
    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1)
            return;
        // The pruning is fire-and-forget, so Start returns before the delete finishes.
        _ = Task.Run(async () =>
        {
            try
            {
                await PruneSequencesAsync(DateTimeOffset.UtcNow, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is SqliteException or InvalidOperationException)
            {
                Log.Warning(exception, "Old local order number counters were not pruned.");
            }
        });
    }

    private async Task PruneSequencesAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The key range selects exactly the counter keys. The character after the prefix is a
        // business-id digit or sign, and those sort below '~'.
        command.CommandText = """
DELETE FROM local_node_metadata
WHERE key >= $prefix AND key < $end AND julianday(updated_at_utc) < julianday($before);
""";
        command.Parameters.AddWithValue("$prefix", SequenceKeyPrefix);
        command.Parameters.AddWithValue("$end", SequenceKeyPrefix + "~");
        // The cutoff is now minus seven days in round-trip UTC text. julianday compares both sides
        // as instants rather than as strings. For example, pruning at noon on day 10 removes
        // counters last updated before noon on day 3.
        command.Parameters.AddWithValue("$before", now.AddDays(-RetainedSequenceDays).ToUniversalTime()
            .ToString("O", CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Gives the command's order its number unless it already has one. Commands on other
    /// aggregates allocate nothing.
    /// </summary>
    internal static async Task AllocateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(context);
        var command = context.Command;
        // Only the exact ordinal aggregate type "order" allocates; every other command returns
        // without writing.
        if (!string.Equals(command.AggregateType, "order", StringComparison.Ordinal))
            return;
        var key = new LocalCurrentOrderKey(command.BusinessId, command.NodeId, command.AggregateId);
        // The read runs on the same transaction, so a number allocated earlier keeps the order's
        // first number on later writes.
        if (await ReadNumberAsync(connection, transaction, key, cancellationToken).ConfigureAwait(false) is not null)
            return;
        // The business date follows the host's local time zone. An order at 23:50 and one at 00:10
        // local time fall on different counters, and the second order starts again at 1.
        var businessDate = DateOnly.FromDateTime(now.ToLocalTime().DateTime)
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The node id is escaped so a ':' inside it cannot be confused with the key's separators.
        var sequenceKey = SequenceKeyPrefix + command.BusinessId.ToString(CultureInfo.InvariantCulture) + ":" +
            Uri.EscapeDataString(command.NodeId) + ":" + businessDate;
        var nowText = now.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        long next;
        await using (var sequence = connection.CreateCommand())
        {
            sequence.Transaction = transaction;
            // The first allocation of the day inserts '1', and each later one adds one to the
            // stored text. The SELECT in the same batch returns the new value. For example, a
            // counter holding '4' becomes '5' and the order is numbered 5.
            sequence.CommandText = """
INSERT INTO local_node_metadata (key, value, updated_at_utc) VALUES ($key, '1', $now)
ON CONFLICT(key) DO UPDATE SET value = CAST(CAST(value AS INTEGER) + 1 AS TEXT),
    updated_at_utc = excluded.updated_at_utc;
SELECT CAST(value AS INTEGER) FROM local_node_metadata WHERE key = $key;
""";
            sequence.Parameters.AddWithValue("$key", sequenceKey);
            sequence.Parameters.AddWithValue("$now", nowText);
            next = Convert.ToInt64(await sequence.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                CultureInfo.InvariantCulture);
        }
        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = "INSERT INTO local_node_metadata (key, value, updated_at_utc) VALUES ($key, $value, $now);";
        insert.Parameters.AddWithValue("$key", NumberKey(key));
        // The record keeps the number as text, along with the business date and the UTC allocation
        // time.
        insert.Parameters.AddWithValue("$value", JsonSerializer.Serialize(
            new LocalOrderNumberRecord(next.ToString(CultureInfo.InvariantCulture), businessDate, now.ToUniversalTime()),
            JsonOptions));
        insert.Parameters.AddWithValue("$now", nowText);
        await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The order's local number, or null when none was allocated. A stored value that is not a
    /// number record throws JsonException.
    /// </summary>
    internal static async Task<string?> ReadNumberAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        LocalCurrentOrderKey key,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key;";
        command.Parameters.AddWithValue("$key", NumberKey(key));
        // A missing row gives a null scalar, which means no number has been allocated yet.
        if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not string json)
            return null;
        var record = JsonSerializer.Deserialize<LocalOrderNumberRecord>(json, JsonOptions);
        // A present row whose record is null or has an empty number throws. This keeps a broken
        // record distinct from an absent one.
        return record?.Number is { Length: > 0 } number ? number : throw new JsonException("The local order number is empty.");
    }

    /// <summary>
    /// For example, business 12 and node "a:b" give the prefix, then "12:a%3Ab:", then the order's
    /// stable sync id.
    /// </summary>
    private static string NumberKey(LocalCurrentOrderKey key) =>
        NumberKeyPrefix + key.BusinessId.ToString(CultureInfo.InvariantCulture) + ":" +
        Uri.EscapeDataString(key.NodeId) + ":" + key.OrderStableSyncId;
}
