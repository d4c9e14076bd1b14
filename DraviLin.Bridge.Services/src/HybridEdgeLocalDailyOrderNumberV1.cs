using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared.HybridEdge;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The daily order number as this Bridge shows it: the cloud's numbering policy kept in
/// local_node_metadata, an order's local daily number (its local day number continued from the
/// cloud's seed on the policy's business date), and the dailyOrderNumber/dailyBusinessDate pair of
/// JSON documents and papers.
/// </summary>
internal static class HybridEdgeLocalDailyOrderNumberV1
{
    private const string PolicyKeyPrefix = "hybrid_edge_daily_order_number_policy_v1:";
    private const string LocalNumberKeyPrefix = "hybrid_edge_local_order_number_v1:";
    internal const string NumberProperty = "dailyOrderNumber";
    internal const string BusinessDateProperty = "dailyBusinessDate";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static int _knownCutoffMinutes;
    private static long _cloudDailyCount;

    /// <summary>A daily number with the business date it belongs to.</summary>
    internal sealed record DisplayDaily(string Number, string BusinessDate)
    {
        /// <summary>Null unless both parts form a valid daily order number.</summary>
        internal static DisplayDaily? From(string? number, string? businessDate)
            => HybridEdgeDailyOrderNumberV1.TryParse(businessDate?.Trim(), number?.Trim(), out var parsed)
                ? new DisplayDaily(parsed.Format(), parsed.BusinessDate)
                : null;
    }

    /// <summary>The business-day cutoff of the last known policy, in minutes after midnight.</summary>
    internal static int KnownCutoffMinutes
    {
        get => Volatile.Read(ref _knownCutoffMinutes);
        set => Volatile.Write(ref _knownCutoffMinutes, Math.Clamp(value, 0, 24 * 60 - 1));
    }

    /// <summary>How many cloud-issued daily numbers this process has mapped.</summary>
    internal static long CloudDailyCount => Interlocked.Read(ref _cloudDailyCount);

    internal static void NoteCloudDaily() => Interlocked.Increment(ref _cloudDailyCount);

    internal static async Task<BridgeOrderNumberingV1?> ReadPolicyAsync(
        SqliteConnection connection, SqliteTransaction? transaction, int businessId, string nodeId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var json = await ReadMetadataAsync(connection, transaction, PolicyKey(businessId, nodeId), cancellationToken)
            .ConfigureAwait(false);
        if (json is null) return null;
        try
        {
            return JsonSerializer.Deserialize<BridgeOrderNumberingV1>(json, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps the cloud's answer unless it keeps the last one; true when the stored policy changed.
    /// </summary>
    internal static async Task<bool> StorePolicyAsync(
        SqliteConnection connection, int businessId, string nodeId, BridgeOrderNumberingReadV1 read,
        DateTimeOffset now, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        if (read.KeepsLast) return false;
        var policy = read.Value ?? BridgeOrderNumberingV1.Unknown;
        var json = policy.ToJsonObject().ToJsonString();
        var key = PolicyKey(businessId, nodeId);
        var stored = await ReadMetadataAsync(connection, null, key, cancellationToken).ConfigureAwait(false);
        KnownCutoffMinutes = policy.CutoffMinutes;
        if (string.Equals(stored, json, StringComparison.Ordinal)) return false;
        await using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO local_node_metadata (key, value, updated_at_utc) VALUES ($key, $value, $now)
ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at_utc = excluded.updated_at_utc;
""";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", json);
        command.Parameters.AddWithValue("$now", now.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The order's local daily number while the policy is on; null when numbering is off or
    /// unknown, or the order has no local number.
    /// </summary>
    internal static async Task<DisplayDaily?> ReadOrderDisplayAsync(
        SqliteConnection connection, SqliteTransaction? transaction, int businessId, string nodeId,
        string orderStableSyncId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var policy = await ReadPolicyAsync(connection, transaction, businessId, nodeId, cancellationToken)
            .ConfigureAwait(false);
        if (policy is not { IsOn: true }) return null;
        var json = await ReadMetadataAsync(connection, transaction,
            LocalNumberKeyPrefix + businessId.ToString(CultureInfo.InvariantCulture) + ":" +
            Uri.EscapeDataString(nodeId) + ":" + orderStableSyncId, cancellationToken).ConfigureAwait(false);
        if (json is null) return null;
        JsonObject? record;
        try
        {
            record = JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
        var businessDate = Text(record, "businessDate");
        if (!int.TryParse(Text(record, "number"), NumberStyles.None, CultureInfo.InvariantCulture, out var sequence) ||
            sequence < 1 || businessDate is null)
            return null;
        // The cloud's seed counts the numbers it gave on its business date; local numbers of
        // another day restart at 1.
        var seed = string.Equals(businessDate, policy.BusinessDate, StringComparison.Ordinal) ? Math.Max(policy.Seed, 0) : 0;
        var number = (long)seed + sequence;
        return number > HybridEdgeDailyOrderNumberV1.MaximumSeq
            ? null
            : DisplayDaily.From(number.ToString(CultureInfo.InvariantCulture), businessDate);
    }

    /// <summary>
    /// The daily number a paper prints: the caller's known number first, then the local one; with
    /// preferLocal the local one is tried first.
    /// </summary>
    internal static async Task<DisplayDaily?> ResolveForPaperAsync(
        SqliteConnection connection, int businessId, string nodeId, string orderSyncId,
        Func<DisplayDaily?> known, CancellationToken cancellationToken, bool preferLocal)
    {
        ArgumentNullException.ThrowIfNull(known);
        if (!preferLocal && known() is { } first) return first;
        var local = await ReadOrderDisplayAsync(connection, null, businessId, nodeId, orderSyncId, cancellationToken)
            .ConfigureAwait(false);
        return local ?? (preferLocal ? known() : null);
    }

    internal static DisplayDaily? FromJson(JsonObject? value)
        => value is null ? null : DisplayDaily.From(Text(value, NumberProperty), Text(value, BusinessDateProperty));

    internal static void SetOn(JsonObject container, DisplayDaily? daily)
    {
        ArgumentNullException.ThrowIfNull(container);
        if (daily is null) return;
        container[NumberProperty] = daily.Number;
        container[BusinessDateProperty] = daily.BusinessDate;
    }

    /// <summary>A trimmed, non-empty string property, or null.</summary>
    internal static string? Text(JsonObject? value, string propertyName)
        => value?[propertyName] is JsonValue node && node.TryGetValue<string>(out var text) &&
           text.Trim() is { Length: > 0 } trimmed
            ? trimmed
            : null;

    /// <summary>
    /// A paper shows a daily number only on its own business day: a number of another day is
    /// dropped, so the order number prints instead of a number today may repeat.
    /// </summary>
    internal static string TagForPaper(string payloadJson, DateTimeOffset now)
    {
        JsonObject? payload;
        try
        {
            payload = JsonNode.Parse(payloadJson) as JsonObject;
        }
        catch (JsonException)
        {
            return payloadJson;
        }
        if (payload is null || Text(payload, BusinessDateProperty) is not { } businessDate ||
            Text(payload, NumberProperty) is null)
            return payloadJson;
        var today = DateOnly.FromDateTime(now.ToLocalTime().AddMinutes(-KnownCutoffMinutes).DateTime);
        if (string.Equals(businessDate, HybridEdgeDailyOrderNumberV1.FormatBusinessDate(today), StringComparison.Ordinal))
            return payloadJson;
        payload.Remove(NumberProperty);
        payload.Remove(BusinessDateProperty);
        return payload.ToJsonString();
    }

    private static string PolicyKey(int businessId, string nodeId)
        => PolicyKeyPrefix + businessId.ToString(CultureInfo.InvariantCulture) + ":" + Uri.EscapeDataString(nodeId);

    private static async Task<string?> ReadMetadataAsync(
        SqliteConnection connection, SqliteTransaction? transaction, string key, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key;";
        command.Parameters.AddWithValue("$key", key);
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
    }
}
