/*
 * Measures how long an update kept the Bridge silent, using two keys in the SQLite
 * local_node_metadata table. RecordStopAsync writes a stop mark with the old version and time; on
 * the next start MeasureAfterStartAsync reads that mark and the last stored figure in one
 * transaction, stores a new figure when the gap qualifies, deletes the mark, and publishes the
 * seconds through LastSeconds. The two calls must run in that order across a restart for any
 * figure to be measured.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

// Measures how long an update kept the Bridge from answering. The moment the Bridge stops for its update is
// written to the local metadata; the next start measures the gap and keeps it so it can be shown.
internal sealed class BridgeUpdateDowntime
{
    internal const string StopKey = "bridge_update_stop_v1";
    internal const string LastDowntimeKey = "bridge_update_last_downtime_v1";

    // Longer gaps point to something other than the update; no figure is kept for them.
    internal static readonly TimeSpan MaximumDowntime = TimeSpan.FromMinutes(15);

    private static readonly TimeSpan StopWriteTimeout = TimeSpan.FromSeconds(2);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly Func<CancellationToken, Task<SqliteConnection>> _openConnection;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// Zero means no figure yet; written and read with Volatile so a reader on another thread sees
    /// the published value.
    /// </summary>
    private int _lastSeconds;

    internal BridgeUpdateDowntime(
        Func<CancellationToken, Task<SqliteConnection>> openConnection,
        ILogger<BridgeUpdateDowntime> logger,
        TimeProvider? time = null)
    {
        _openConnection = openConnection ?? throw new ArgumentNullException(nameof(openConnection));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _time = time ?? TimeProvider.System;
    }

    internal int? LastSeconds
    {
        get
        {
            var seconds = Volatile.Read(ref _lastSeconds);
            // Only positive figures are ever written, so zero can stand for none.
            return seconds > 0 ? seconds : null;
        }
    }

    // Every failure is only logged; the write is bounded by a short timeout so an update never waits long for it.
    internal async Task RecordStopAsync(string fromVersion)
    {
        try
        {
            // One two-second token covers both opening the connection and the write; when it
            // expires the resulting cancellation exception is caught and logged below.
            using var timeout = new CancellationTokenSource(StopWriteTimeout);
            var now = _time.GetUtcNow();
            await using var connection = await _openConnection(timeout.Token).ConfigureAwait(false);
            // No transaction is passed, since a single upsert statement is atomic on its own.
            await UpsertAsync(
                    connection,
                    null,
                    StopKey,
                    JsonSerializer.Serialize(new UpdateStopV1(fromVersion, now), JsonOptions),
                    now,
                    timeout.Token)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _logger.LogWarning(exception, "The Bridge could not note the moment it stops for its update");
        }
    }

    internal async Task MeasureAfterStartAsync(
        string currentVersion,
        DateTimeOffset answeringSince,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = await _openConnection(cancellationToken).ConfigureAwait(false);
            await using var transaction = (SqliteTransaction)await connection
                .BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);
            // Both reads share the transaction, so the mark and the last figure are seen together
            // with the write and delete that follow.
            var stop = Deserialize<UpdateStopV1>(
                await ReadAsync(connection, transaction, StopKey, cancellationToken).ConfigureAwait(false));
            // A missing or malformed value reads as null; a null last figure leaves LastSeconds
            // unchanged.
            var last = Deserialize<UpdateDowntimeV1>(
                await ReadAsync(connection, transaction, LastDowntimeKey, cancellationToken).ConfigureAwait(false));
            if (stop is not null)
            {
                // The mark is this start's alone, whatever the width comes to; a start restarting its own
                // version is nobody's update and the stale mark must not travel further.
                var span = answeringSince - stop.StoppedAtUtc;
                if (!string.Equals(stop.FromVersion, currentVersion, StringComparison.Ordinal)
                    && span > TimeSpan.Zero && span <= MaximumDowntime)
                {
                    // Seconds round up: a 42.3 s gap records 43, and the 15-minute cap keeps the
                    // value at most 900.
                    last = new UpdateDowntimeV1(
                        (int)Math.Ceiling(span.TotalSeconds),
                        stop.FromVersion,
                        currentVersion,
                        answeringSince);
                    await UpsertAsync(
                            connection,
                            transaction,
                            LastDowntimeKey,
                            JsonSerializer.Serialize(last, JsonOptions),
                            answeringSince,
                            cancellationToken)
                        .ConfigureAwait(false);
                    _logger.LogInformation(
                        "The update from {FromVersion} to {ToVersion} kept the Bridge from answering for {Seconds} s",
                        stop.FromVersion,
                        currentVersion,
                        last.Seconds);
                }

                await using var delete = connection.CreateCommand();
                delete.Transaction = transaction;
                delete.CommandText = "DELETE FROM local_node_metadata WHERE key = $key;";
                delete.Parameters.AddWithValue("$key", StopKey);
                await delete.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // If anything above throws, disposing the uncommitted transaction rolls back the write
            // and the delete, so the mark survives for the next start.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // Publishes either the new figure or the one kept from an earlier update, so a plain
            // restart still shows the last update's downtime; a stored value outside 1 to 900
            // seconds is ignored.
            if (last is { Seconds: > 0 and var seconds } && TimeSpan.FromSeconds(seconds) <= MaximumDowntime)
            {
                Volatile.Write(ref _lastSeconds, seconds);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Cancellation of cancellationToken also lands here and is logged as a warning rather
            // than thrown.
            _logger.LogWarning(exception, "The Bridge could not measure its last update's downtime");
        }
    }

    private static async Task<string?> ReadAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string key,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key;";
        command.Parameters.AddWithValue("$key", key);
        // A missing row gives null from ExecuteScalar, and any non-text value becomes null through
        // the as-cast.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
    }

    internal static async Task UpsertAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string key,
        string value,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // A null transaction runs the statement outside any explicit transaction, as
        // RecordStopAsync needs.
        command.Transaction = transaction;
        // Inserts the key or, if it exists, replaces both value and timestamp, so each key holds
        // one row with the latest write.
        command.CommandText = """
            INSERT INTO local_node_metadata (key, value, updated_at_utc)
            VALUES ($key, $value, $now)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value,
                updated_at_utc = excluded.updated_at_utc;
            """;
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        command.Parameters.AddWithValue("$now", HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(now));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static T? Deserialize<T>(string? value) where T : class
    {
        // Empty or whitespace text and invalid JSON both yield null instead of throwing, so a
        // damaged value is treated as absent.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(value, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Stored as JSON with web defaults, so property names are camel-case, such as fromVersion.
    /// </summary>
    private sealed record UpdateStopV1(string FromVersion, DateTimeOffset StoppedAtUtc);

    private sealed record UpdateDowntimeV1(
        int Seconds,
        string FromVersion,
        string ToVersion,
        DateTimeOffset MeasuredAtUtc);
}
