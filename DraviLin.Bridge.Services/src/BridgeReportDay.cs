using System.Text.Json;
using DraviLin.Shared.HybridEdge;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The report-day facts Cloud last reported for this node (business-day cutoff and the day
/// windows it computed), as stored in node metadata.
/// </summary>
internal sealed record BridgeReportDay(
    int CutoffMinutes,
    IReadOnlyList<BridgeDayCloseFactsV1> Days)
{
    internal const string MetadataKey = "bridge_report_day_v1";
    private const int MaximumCutoffMinutes = 360;

    /// <summary>
    /// Null when nothing was stored or the stored value is unreadable or out of range, so callers
    /// report the cutoff as unknown.
    /// </summary>
    internal static async Task<BridgeReportDay?> ReadStoredAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key;";
        command.Parameters.AddWithValue("$key", MetadataKey);
        if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not string json)
            return null;
        BridgeReportDayV1? stored;
        try
        {
            stored = JsonSerializer.Deserialize<BridgeReportDayV1>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (JsonException)
        {
            return null;
        }
        return stored is { BusinessDayCutoffMinutes: >= 0 and <= MaximumCutoffMinutes } &&
            (stored.Days?.Count ?? 0) <= BridgeReportDayV1.MaximumDays
            ? new BridgeReportDay(stored.BusinessDayCutoffMinutes, stored.Days ?? [])
            : null;
    }

    /// <summary>
    /// Keeps the report day the cloud's heartbeat carried, replacing the one held before; the
    /// reader above judges it when it is read.
    /// </summary>
    internal static async Task StoreAsync(
        LocalNodeDatabaseService database,
        BridgeReportDayV1 reportDay,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(reportDay);
        await using var connection = await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await BridgeUpdateDowntime.UpsertAsync(
                connection,
                null,
                MetadataKey,
                JsonSerializer.Serialize(reportDay, new JsonSerializerOptions(JsonSerializerDefaults.Web)),
                now,
                cancellationToken)
            .ConfigureAwait(false);
    }
}
