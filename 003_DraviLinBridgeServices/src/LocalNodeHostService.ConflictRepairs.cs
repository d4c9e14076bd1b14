using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// POST /local-node/hybrid-edge/conflict-repairs/{receiptId}/redispatch: a supervisor authorizes
/// the resend of a command parked by a technical conflict
/// (<see cref="HybridEdgeTechnicalConflictRedispatchServiceV1"/>).
/// </summary>
public sealed partial class LocalNodeHostService
{
    private static bool IsHybridEdgeTechnicalConflictRedispatchRequest(LocalNodeHttpRequest request)
        => IsHybridEdgeConflictRepairRequest(request) &&
           request.Path.EndsWith(HybridEdgeConflictRepairRedispatchPathSuffix, StringComparison.OrdinalIgnoreCase);

    private async Task HandleHybridEdgeTechnicalConflictRedispatchAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        if (lease is null)
        {
            await WriteLeaseRequiredAsync(stream, cancellationToken).ConfigureAwait(false);
            return;
        }

        var receiptId = Uri.UnescapeDataString(request.Path[
            HybridEdgeConflictRepairPathPrefix.Length..^HybridEdgeConflictRepairRedispatchPathSuffix.Length]);
        HybridEdgeTechnicalConflictRedispatchRequestV1? body;
        try
        {
            body = JsonSerializer.Deserialize<HybridEdgeTechnicalConflictRedispatchRequestV1>(request.Body, JsonOptions);
        }
        catch (JsonException)
        {
            body = null;
        }

        if (receiptId.Length is 0 or > 128 || receiptId.Contains('/') ||
            !HybridEdgeTechnicalConflictRedispatchServiceV1.IsValidRequest(body))
        {
            await WriteRouteErrorAsync(stream, 400, "Bad Request", "conflict_repair_request_invalid", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (_hybridEdgeTechnicalConflictRedispatchService is not { } service)
        {
            await WriteRouteErrorAsync(stream, 503, "Service Unavailable", "conflict_repair_unavailable", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var snapshot = await ResolveAuthoritativePermissionSnapshotAsync(lease, cancellationToken).ConfigureAwait(false);
        var result = await service.RedispatchAsync(
                lease,
                receiptId,
                body!,
                permission => snapshot is not null && HasExplicitPermission(snapshot, permission),
                cancellationToken)
            .ConfigureAwait(false);
        var (status, phrase, error) = result.Kind switch
        {
            HybridEdgeTechnicalConflictRedispatchResultKindV1.RedispatchAuthorized => (200, "OK", (string?)null),
            HybridEdgeTechnicalConflictRedispatchResultKindV1.NotFound => (404, "Not Found", "conflict_repair_not_found"),
            HybridEdgeTechnicalConflictRedispatchResultKindV1.PermissionDenied => (403, "Forbidden", "conflict_repair_permission_denied"),
            HybridEdgeTechnicalConflictRedispatchResultKindV1.StaleConflict => (409, "Conflict", "conflict_repair_stale"),
            HybridEdgeTechnicalConflictRedispatchResultKindV1.NotAppliedProofUnavailable => (409, "Conflict", "conflict_repair_not_applied_proof_unavailable"),
            _ => (503, "Service Unavailable", "conflict_repair_authority_unavailable"),
        };
        await WriteResponseAsync(
                stream,
                status,
                phrase,
                JsonSerializer.Serialize(new { error, reason = result.Reason, receipt = result.Receipt }, JsonOptions),
                cancellationToken,
                noStore: true)
            .ConfigureAwait(false);
    }
}
