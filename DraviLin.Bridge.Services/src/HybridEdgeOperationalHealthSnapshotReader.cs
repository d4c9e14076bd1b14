/*
 * Reports the node's operational health from its SQLite database. ReadAsync opens one connection
 * and runs three queries on it: journal counts by transport_state, print-job counts by state, and
 * the most recent journal error. It then sums the pending and review states from the journal
 * counts. ReadStuckJournalAsync and ReadOldestPendingAsync each open their own connection and look
 * only at the three pending states. Timestamps are read as text and parsed as UTC; the stuck
 * cutoff is written as text in the same way.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reads the operational health of the node from its database: the command journal by transport
/// state and the operation-bound print jobs by state.
/// </summary>
public sealed class HybridEdgeOperationalHealthSnapshotReader
{
    private const string JournalTable = "hybrid_edge_command_v2_journal";
    /// <summary>
    /// The order is part of the contract: the queries bind indexes 0, 1 and 2 to $pending,
    /// $dispatching and $ackUncertain.
    /// </summary>
    private static readonly string[] PendingStates = ["pending", "dispatching", "ack_uncertain"];
    private static readonly string[] ReviewStates = ["quarantined", "rejected", "dependency_rejected"];
    /// <summary>
    /// Used only to compute the stuck cutoff, so a test can supply a fixed clock.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>
    /// A null time falls back to the system clock.
    /// </summary>
    internal HybridEdgeOperationalHealthSnapshotReader(LocalNodeDatabaseService database, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(database);
        Database = database;
        _time = time ?? TimeProvider.System;
    }

    internal LocalNodeDatabaseService Database { get; }

    internal async Task<HybridEdgeOperationalHealthSnapshot> ReadAsync(CancellationToken cancellationToken)
    {
        await using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var commandCounts = await ReadCountsAsync(
                connection,
                "SELECT transport_state, COUNT(*) FROM " + JournalTable + " GROUP BY transport_state;",
                cancellationToken)
            .ConfigureAwait(false);
        var printCounts = await ReadCountsAsync(
                connection,
                "SELECT state, COUNT(*) FROM " + HybridEdgeLocalOperationBoundPrintJobMigrationV1.TableName + " GROUP BY state;",
                cancellationToken)
            .ConfigureAwait(false);
        // Stays null when no journal row has an error code.
        HybridEdgeBridgeErrorV1? lastError = null;
        await using (var command = connection.CreateCommand())
        {
            command.CommandText =
                "SELECT last_error_code, updated_at_utc FROM " + JournalTable + " " +
                "WHERE last_error_code IS NOT NULL ORDER BY updated_at_utc DESC LIMIT 1;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // An error whose updated_at_utc does not parse is dropped, and lastError stays null.
            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false) &&
                TryParseUtc(reader.GetString(1), out var at))
            {
                lastError = new HybridEdgeBridgeErrorV1(reader.GetString(0), at);
            }
        }

        // States absent from the counts add 0; for example, pending=3 and ack_uncertain=2 with no
        // dispatching rows give a pending total of 5.
        return new HybridEdgeOperationalHealthSnapshot(
            PendingStates.Sum(state => commandCounts.GetValueOrDefault(state)),
            commandCounts,
            printCounts,
            ReviewStates.Sum(state => commandCounts.GetValueOrDefault(state)),
            lastError);
    }

    /// <summary>
    /// Journal entries still unsent after stuckAfter, grouped by their last error (or their state
    /// when none was recorded), with the oldest creation time of each group.
    /// </summary>
    internal async Task<IReadOnlyList<HybridEdgeBridgeStuckJournalV1>> ReadStuckJournalAsync(
        TimeSpan stuckAfter,
        CancellationToken cancellationToken)
    {
        await using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Rows with no error code are grouped under their transport state name, so every entry
        // still falls into some group.
        command.CommandText =
            "SELECT COALESCE(last_error_code, transport_state), COUNT(*), MIN(created_at_utc) FROM " + JournalTable + " " +
            "WHERE transport_state IN ($pending, $dispatching, $ackUncertain) AND created_at_utc <= $cutoff " +
            "GROUP BY COALESCE(last_error_code, transport_state) ORDER BY 1;";
        command.Parameters.AddWithValue("$pending", PendingStates[0]);
        command.Parameters.AddWithValue("$dispatching", PendingStates[1]);
        command.Parameters.AddWithValue("$ackUncertain", PendingStates[2]);
        // For example, with now at 12:00Z and stuckAfter of 30 minutes, the cutoff is 11:30Z, and
        // entries created at or before it count. The comparison is on text, so it follows time
        // order only when the stored values share FormatUtc's fixed-width layout.
        command.Parameters.AddWithValue("$cutoff", FormatUtc(_time.GetUtcNow() - stuckAfter));
        var stuck = new List<HybridEdgeBridgeStuckJournalV1>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            stuck.Add(new HybridEdgeBridgeStuckJournalV1(
                reader.GetString(0),
                reader.GetInt32(1),
                !reader.IsDBNull(2) && TryParseUtc(reader.GetString(2), out var oldest) ? oldest : null));
        }

        return stuck;
    }

    internal async Task<DateTimeOffset?> ReadOldestPendingAsync(CancellationToken cancellationToken)
    {
        await using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT MIN(created_at_utc) FROM " + JournalTable + " " +
            "WHERE transport_state IN ($pending, $dispatching, $ackUncertain);";
        command.Parameters.AddWithValue("$pending", PendingStates[0]);
        command.Parameters.AddWithValue("$dispatching", PendingStates[1]);
        command.Parameters.AddWithValue("$ackUncertain", PendingStates[2]);
        // MIN over no matching rows gives a database NULL rather than a string, so the result is
        // null when nothing is pending.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string text &&
               TryParseUtc(text, out var oldest)
            ? oldest
            : null;
    }

    private static async Task<IReadOnlyDictionary<string, int>> ReadCountsAsync(
        SqliteConnection connection,
        string sql,
        CancellationToken cancellationToken)
    {
        // Ordinal matching, so state names are case-sensitive when ReadAsync looks them up.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // GROUP BY returns each key once, so the assignment never overwrites an earlier count.
            counts[reader.GetString(0)] = reader.GetInt32(1);
        }

        return counts;
    }

    /// <summary>
    /// Always seven fractional digits and a trailing Z, which keeps every value the same width.
    /// </summary>
    private static string FormatUtc(DateTimeOffset value)
        => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Text without an offset is taken as UTC, and the result is normalized to offset zero.
    /// </summary>
    private static bool TryParseUtc(string text, out DateTimeOffset value)
        => DateTimeOffset.TryParse(
            text,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out value);
}
