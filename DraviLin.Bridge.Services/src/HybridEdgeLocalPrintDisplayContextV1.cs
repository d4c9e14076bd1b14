using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Adds what this Bridge knows locally to a paper before it prints: the order's daily number and
/// the waiter who opened it. The stored canonical payload of a job is never changed; only the copy
/// that is rendered.
/// </summary>
internal sealed class HybridEdgeLocalPrintDisplayContextV1
{
    private const string CarriedLineIdsKeyPrefix = "hybrid_edge_local_print_carried_line_ids_v1:";
    private readonly LocalNodeDatabaseService _database;
    private readonly HybridEdgeOfflineUserVerifierStore? _users;

    internal HybridEdgeLocalPrintDisplayContextV1(
        LocalNodeDatabaseService database, HybridEdgeOfflineUserVerifierStore? users = null)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _users = users;
    }

    /// <summary>Where the server line ids of one kitchen paper are kept.</summary>
    internal static string CarriedLineIdsKey(int businessId, string nodeId, Guid lineageReceiptId)
        => CarriedLineIdsKeyPrefix + businessId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
           Uri.EscapeDataString(nodeId) + ":" + lineageReceiptId.ToString("D");

    /// <summary>The paper of a job bound to a local operation, in the layout its payload names.</summary>
    internal async Task<HybridEdgeLocalPrintDisplayV1> PrepareAsync(
        HybridEdgeLocalOperationBoundPrintJobV1 job, bool reprint, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(job);
        if (JsonNode.Parse(job.CanonicalPayloadJson) is not JsonObject payload)
            throw new InvalidDataException("The local print payload is not a JSON object.");
        await AddLocalFactsAsync(payload, job.BusinessId, job.NodeId, waiter: true, cancellationToken).ConfigureAwait(false);
        return new HybridEdgeLocalPrintDisplayV1(payload.ToJsonString(), PrintJobService.ResolveTicketLayout(payload));
    }

    /// <summary>
    /// A Cloud paper with the order's local daily number added; null when it needs none or the
    /// payload is not an order paper.
    /// </summary>
    internal async Task<string?> PrepareCloudDailyAsync(
        int businessId, string? nodeId, string? payloadJson, CancellationToken cancellationToken)
    {
        if (businessId <= 0 || string.IsNullOrWhiteSpace(nodeId) || ParseObject(payloadJson) is not { } payload)
            return null;
        return await AddLocalFactsAsync(payload, businessId, nodeId, waiter: false, cancellationToken).ConfigureAwait(false)
            ? payload.ToJsonString()
            : null;
    }

    /// <summary>
    /// Keeps the waiter a Cloud kitchen paper names for its order, so local papers of the same order
    /// can name the opener too. The first one kept stays.
    /// </summary>
    internal async Task RetainCloudKitchenCreatorAsync(
        int businessId, string? nodeId, string? payloadJson, CancellationToken cancellationToken)
    {
        if (businessId <= 0 || string.IsNullOrWhiteSpace(nodeId) || ParseObject(payloadJson) is not { } payload ||
            OrderId(payload) is not { } orderSyncId ||
            HybridEdgeLocalDailyOrderNumberV1.Text(payload, "waiterName") is not { } waiterName)
            return;
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO local_node_metadata (key, value, updated_at_utc) VALUES ($key, $value, $now)
ON CONFLICT(key) DO NOTHING;
""";
        command.Parameters.AddWithValue("$key", HybridEdgeLocalOrderOpenerV1.CreatorKey(businessId, nodeId, orderSyncId));
        command.Parameters.AddWithValue("$value", new JsonObject { ["waiterName"] = waiterName }.ToJsonString());
        command.Parameters.AddWithValue("$now", HybridEdgeLocalOperationBoundPrintGuardV1.FormatUtc(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>True when the payload gained a fact.</summary>
    private async Task<bool> AddLocalFactsAsync(
        JsonObject payload, int businessId, string nodeId, bool waiter, CancellationToken cancellationToken)
    {
        if (OrderId(payload) is not { } orderSyncId) return false;
        var changed = false;
        if (HybridEdgeLocalDailyOrderNumberV1.FromJson(payload) is null)
        {
            await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            var daily = await HybridEdgeLocalDailyOrderNumberV1.ReadOrderDisplayAsync(
                connection, null, businessId, nodeId, orderSyncId, cancellationToken).ConfigureAwait(false);
            HybridEdgeLocalDailyOrderNumberV1.SetOn(payload, daily);
            changed = daily is not null;
        }

        if (waiter && _users is not null && HybridEdgeLocalDailyOrderNumberV1.Text(payload, "waiterName") is null &&
            await new HybridEdgeLocalOrderOpenerV1(_database, _users)
                .ResolveAsync(businessId, nodeId, orderSyncId, null, cancellationToken).ConfigureAwait(false) is { } name)
        {
            payload["waiterName"] = name;
            changed = true;
        }

        return changed;
    }

    private static string? OrderId(JsonObject payload)
        => HybridEdgeLocalDailyOrderNumberV1.Text(payload, "orderSyncId") is { } text &&
           Guid.TryParseExact(text, "D", out var id) && id != Guid.Empty
            ? text
            : null;

    private static JsonObject? ParseObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
