/*
 * Serves two stock routes on the local node host. The count route turns the path tail into an
 * optional session id and an action, answers 404 for unknown shapes and 403 for missing lease
 * scope or permission, then passes business, node, action, id and JSON body to the count store and
 * returns its JSON result uncached. Stock adjustment, waste and count operations go to the
 * mutation intake instead. Its result is mapped by the host adapter to a status, a terminal flag
 * and a choice to withhold the no-commit proof.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService
{
    /// <summary>
    /// Stock count sessions kept on this Bridge: GET lists them, GET /{id} reads one, POST starts
    /// the draft (or returns the open one), POST /{id}/{save|prepare|finish|cancel} changes it.
    /// Session ids are the negative ids the store hands out.
    /// </summary>
    private async Task HandleInventoryCountAsync(Stream stream, LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? lease, CancellationToken ct)
    {
        // The prefix is cut off and empty pieces are dropped, so a tail of "/-12/save" gives
        // ["-12", "save"] and a bare tail gives no segments.
        var segments = request.Path[InventoryCountPath.Length..].Split('/', StringSplitOptions.RemoveEmptyEntries);
        var isRead = request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase);
        long? id = null;
        string? action = null;
        if (segments.Length == 0)
        {
            action = isRead ? "read" : "start";
        }
        else if (long.TryParse(segments[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsed))
        {
            id = parsed;
            // GET accepts only "/{id}". POST needs exactly "/{id}/{action}" and refuses "read" or
            // "start" as the action, so POST "/-12/start" leaves action null and ends in 404. A
            // first segment that is not a number also leaves action null.
            action = isRead ? segments.Length == 1 ? "read" : null
                : segments.Length == 2 && segments[1] is not ("read" or "start") ? segments[1] : null;
        }

        // A missing count store, an unmatched path, or a method other than GET or POST answers 404
        // before any permission is looked up.
        if (_inventoryCounts is null || action is null || !isRead && !IsPost(request))
        {
            await WriteRouteErrorAsync(stream, 404, "Not Found", "local_node_route_not_found", ct).ConfigureAwait(false);
            return;
        }

        // Reads need any of the realtime inventory availability permissions, while every POST
        // action needs CanAdjustInventory. A missing permission snapshot also answers 403.
        if (!HasExactLocalOperationalOrderReadScope(lease) ||
            await ResolveAuthoritativePermissionSnapshotAsync(lease!, ct).ConfigureAwait(false) is not { } snapshot ||
            !(isRead ? HasAnyExplicitPermission(snapshot, InventoryAvailabilityRealtimePermissionNames)
                : HasExplicitPermission(snapshot, "CanAdjustInventory")))
        {
            await WriteRouteErrorAsync(stream, 403, "Forbidden", "inventory_count_forbidden", ct).ConfigureAwait(false);
            return;
        }

        try
        {
            // Reads and empty POST bodies become an empty object. Text that is not JSON throws
            // JsonException and answers 400.
            var body = isRead || request.Body.Length == 0 ? new JsonObject()
                : JsonNode.Parse(request.Body) as JsonObject ?? throw new ArgumentException("İstek gövdesi geçersiz.");
            var result = await _inventoryCounts.ExecuteAsync(lease!.BusinessId!.Value, lease.NodeId!, action, id, body, ct)
                .ConfigureAwait(false);
            // A null result is sent as the JSON literal null, with the response marked no-store.
            await WriteResponseAsync(stream, 200, "OK", result?.ToJsonString(JsonOptions) ?? "null", ct, noStore: true)
                .ConfigureAwait(false);
        }
        catch (ArgumentException ex)
        {
            // The store's refusals carry the message the counting screen shows.
            await WriteResponseAsync(stream, 409, "Conflict",
                new JsonObject { ["error"] = "inventory_count_refused", ["message"] = ex.Message }.ToJsonString(JsonOptions),
                ct, noStore: true).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or InvalidDataException)
        {
            _logger.LogWarning(ex, "Inventory count request failed.");
            await WriteRouteErrorAsync(stream, 400, "Bad Request", "inventory_count_request_invalid", ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A stock adjustment, waste or count line sent as an operation. A refused count line whose
    /// commit may still be unknown keeps its no-commit proof back.
    /// </summary>
    private async Task<bool> TryHandleHybridEdgePosInventoryStockMutationAsync(
        Stream stream, HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult protectedLease, CancellationToken cancellationToken)
    {
        // Returning false writes nothing, so the caller can try other handlers for this operation.
        if (_hybridEdgePosInventoryStockMutationCommandIntakeServiceV2 is null
            || !HybridEdgePosInventoryStockMutationHostAdapterV2.Matches(request)) return false;
        var result = await _hybridEdgePosInventoryStockMutationCommandIntakeServiceV2
            .TryAcceptAsync(request, protectedLease, cancellationToken).ConfigureAwait(false);
        var (statusCode, reasonPhrase, terminal) = HybridEdgePosInventoryStockMutationHostAdapterV2.Resolve(result);
        // When the proof is withheld, the captured stream is flagged and knownNotCommitted in the
        // body is sent as false even if the intake reported it true.
        var withheld = HybridEdgePosInventoryStockMutationHostAdapterV2.WithholdsNoCommitProof(request, result, statusCode);
        if (stream is OperationalResponseStream captured) captured.NoCommitProofWithheld = withheld;
        var receiptId = result.ReceiptId;
        // statusPath is set only for a non-empty receipt id, which is URL-escaped between the
        // status path prefix and suffix. operationId is echoed only when the operation is
        // accepted.
        await WriteResponseAsync(stream, statusCode, reasonPhrase,
            JsonSerializer.Serialize(new
            {
                accepted = result.IsAccepted, terminal, result = result.Reason,
                knownNotCommitted = result.KnownNotCommitted && !withheld,
                operationId = result.IsAccepted ? request.OperationId : null, receiptId,
                localSequence = result.LocalSequence, resultSha256 = result.ResultSha256,
                statusPath = receiptId is { Length: > 0 }
                    ? HybridEdgeCommandStatusPathPrefix + Uri.EscapeDataString(receiptId) + HybridEdgeCommandStatusPathSuffix
                    : null,
            }, JsonOptions), cancellationToken).ConfigureAwait(false);
        return true;
    }
}
