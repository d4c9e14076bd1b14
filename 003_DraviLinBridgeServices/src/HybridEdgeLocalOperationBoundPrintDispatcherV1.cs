using System.Globalization;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Dispatches prints bound to local operations. At start-up, a job found executing was cut off by
/// the previous process: the printer may have printed it, so it becomes print-ack-uncertain for the
/// operator to settle instead of printing twice.
/// </summary>
internal sealed class HybridEdgeLocalOperationBoundPrintDispatcherV1
{
    internal const string InterruptedErrorCode = "interrupted_before_ack";
    private readonly LocalNodeDatabaseService _database;
    private readonly TimeProvider _time;

    public HybridEdgeLocalOperationBoundPrintDispatcherV1(LocalNodeDatabaseService database, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(database);
        _database = database;
        _time = time ?? TimeProvider.System;
    }

    internal async Task<int> RecoverInterruptedAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText =
            "UPDATE " + HybridEdgeLocalOperationBoundPrintJobMigrationV1.TableName + " " +
            "SET state = $uncertain, last_error_code = $errorCode, updated_at_utc = $now " +
            "WHERE state = $executing;";
        command.Parameters.AddWithValue("$uncertain", HybridEdgeLocalOperationBoundPrintJobStatesV1.PrintAckUncertain);
        command.Parameters.AddWithValue("$errorCode", InterruptedErrorCode);
        command.Parameters.AddWithValue(
            "$now",
            _time.GetUtcNow().UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$executing", "executing");
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
