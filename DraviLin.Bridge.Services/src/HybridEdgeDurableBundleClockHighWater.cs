using System.Globalization;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The durable trusted clock: a high-water mark of trusted time kept in local_node_metadata of the
/// operation database, so it survives restarts. Trusted now is the later of the system clock and
/// the mark, so a system clock turned back never brings an expired bundle or lease back into its
/// window. Verified instants only move the mark forward; a server anchor (simple trust) is stored
/// as given. Any storage failure is reported as an unavailable clock.
/// </summary>
internal sealed class HybridEdgeDurableBundleClockHighWater :
    IHybridEdgeBundleClockHighWater,
    IHybridEdgeBundleClockVerifiedTimeObserver,
    IHybridEdgeBundleClockServerAnchorStore
{
    internal const string MetadataKey = "hybrid_edge_trusted_clock_high_water_v1";
    private const string StoredFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";

    private readonly LocalNodeDatabaseService _database;
    private readonly TimeProvider _timeProvider;

    public HybridEdgeDurableBundleClockHighWater(LocalNodeDatabaseService database, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _database = database;
        _timeProvider = timeProvider;
    }

    public async ValueTask<DateTimeOffset> GetTrustedUtcNowAsync(CancellationToken cancellationToken)
    {
        var mark = await RunAsync(ReadMarkAsync, cancellationToken).ConfigureAwait(false);
        return Later(mark, SystemUtcNow());
    }

    public async ValueTask<DateTimeOffset> ObserveVerifiedUtcAsync(
        DateTimeOffset verifiedUtc,
        CancellationToken cancellationToken)
    {
        if (verifiedUtc == default) throw Unavailable();
        var mark = await RunAsync(
                (connection, ct) => WriteMarkAsync(connection, verifiedUtc.ToUniversalTime(), forwardOnly: true, ct),
                cancellationToken)
            .ConfigureAwait(false);
        return Later(mark, SystemUtcNow());
    }

    public async ValueTask<DateTimeOffset> PersistServerAnchoredUtcAsync(
        DateTimeOffset utc,
        CancellationToken cancellationToken)
    {
        if (utc == default || utc.Offset != TimeSpan.Zero) throw Unavailable();
        return await RunAsync(
                (connection, ct) => WriteMarkAsync(connection, utc, forwardOnly: false, ct),
                cancellationToken)
            .ConfigureAwait(false) ?? throw Unavailable();
    }

    private async Task<DateTimeOffset?> RunAsync(
        Func<SqliteConnection, CancellationToken, Task<DateTimeOffset?>> action,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            return await action(connection, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is SqliteException or IOException
            or InvalidOperationException or InvalidDataException or UnauthorizedAccessException)
        {
            throw new HybridEdgeBundleClockUnavailableException("The durable trusted clock is unavailable.", exception);
        }
    }

    private static async Task<DateTimeOffset?> ReadMarkAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key;";
        command.Parameters.AddWithValue("$key", MetadataKey);
        return ParseMark(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Writes the mark in one immediate transaction and returns what is stored afterwards. Forward
    /// only keeps a later stored mark; otherwise the given instant replaces it.
    /// </summary>
    private async Task<DateTimeOffset?> WriteMarkAsync(
        SqliteConnection connection,
        DateTimeOffset utc,
        bool forwardOnly,
        CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction(deferred: false);
        await using var read = connection.CreateCommand();
        read.Transaction = transaction;
        read.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key;";
        read.Parameters.AddWithValue("$key", MetadataKey);
        var stored = ParseMark(await read.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
        if (forwardOnly && stored is { } current && current >= utc)
        {
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return current;
        }

        await using var write = connection.CreateCommand();
        write.Transaction = transaction;
        write.CommandText =
            "INSERT INTO local_node_metadata (key, value, updated_at_utc) VALUES ($key, $value, $now)\n" +
            "ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at_utc = excluded.updated_at_utc;";
        write.Parameters.AddWithValue("$key", MetadataKey);
        write.Parameters.AddWithValue("$value", Format(utc));
        write.Parameters.AddWithValue("$now", Format(SystemUtcNow()));
        await write.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return utc;
    }

    /// <summary>A missing mark reads as none; a mark that does not parse fails closed.</summary>
    private static DateTimeOffset? ParseMark(object? value) => value switch
    {
        null or DBNull => null,
        string text when DateTimeOffset.TryParseExact(text, StoredFormat, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed) => parsed,
        _ => throw Unavailable(),
    };

    private static string Format(DateTimeOffset utc) =>
        utc.UtcDateTime.ToString(StoredFormat, CultureInfo.InvariantCulture);

    private DateTimeOffset SystemUtcNow() => _timeProvider.GetUtcNow().ToUniversalTime();

    private static DateTimeOffset Later(DateTimeOffset? mark, DateTimeOffset now) =>
        mark is { } stored && stored > now ? stored : now;

    private static HybridEdgeBundleClockUnavailableException Unavailable() =>
        new("The durable trusted clock high-water mark is unavailable.");
}
