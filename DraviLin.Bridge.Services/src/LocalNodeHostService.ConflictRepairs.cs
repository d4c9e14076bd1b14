/*
 * These handlers serve the conflict-repair routes for a device lease. Each route writes 401-style
 * lease errors when no lease is given and returns early. The redispatch route hands the parsed
 * body to the optional redispatch service. The queue and resolve routes go through the journal
 * store instead. All routes resolve the lease's authoritative permission snapshot, wrap it in a
 * predicate, and let the service or journal decide with it. Result kinds are mapped to HTTP status
 * and error codes, and every JSON response is written with noStore set.
 */
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// POST /local-node/hybrid-edge/conflict-repairs/{receiptId}/redispatch: a supervisor authorizes
/// the resend of a command parked by a technical conflict
/// (<see cref="HybridEdgeTechnicalConflictRedispatchServiceV1"/>).
/// GET /local-node/hybrid-edge/conflict-repairs[?cursor=N]: the repair queue, each item with
/// whether this lease may resolve it; POST .../conflict-repairs/{receiptId}/resolve: the owner's
/// resolution of one signed conflict after manual compensation.
/// </summary>
public sealed partial class LocalNodeHostService
{
    /// <summary>
    /// Redispatch and resolve share the conflict-repair prefix, so only the case-insensitive suffix
    /// test tells them apart.
    /// </summary>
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

        // The receipt id is the text between prefix and suffix, unescaped before validation. For
        // example, "abc%2F" becomes "abc/", which the slash check below rejects with 400.
        var receiptId = Uri.UnescapeDataString(request.Path[
            HybridEdgeConflictRepairPathPrefix.Length..^HybridEdgeConflictRepairRedispatchPathSuffix.Length]);
        HybridEdgeTechnicalConflictRedispatchRequestV1? body;
        try
        {
            // Only JsonException is caught. Malformed JSON becomes a null body, which then fails
            // IsValidRequest and yields 400 rather than an exception.
            body = JsonSerializer.Deserialize<HybridEdgeTechnicalConflictRedispatchRequestV1>(request.Body, JsonOptions);
        }
        catch (JsonException)
        {
            body = null;
        }

        // The receipt id must be 1 to 128 characters after unescaping, and it must contain no
        // slash.
        if (receiptId.Length is 0 or > 128 || receiptId.Contains('/') ||
            !HybridEdgeTechnicalConflictRedispatchServiceV1.IsValidRequest(body))
        {
            await WriteRouteErrorAsync(stream, 400, "Bad Request", "conflict_repair_request_invalid", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Input is validated before the service is checked. A malformed request therefore gets 400
        // even when redispatch is not configured.
        if (_hybridEdgeTechnicalConflictRedispatchService is not { } service)
        {
            await WriteRouteErrorAsync(stream, 503, "Service Unavailable", "conflict_repair_unavailable", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // The snapshot may be null. The predicate passed below then denies every permission, and
        // the service makes the final decision.
        var snapshot = await ResolveAuthoritativePermissionSnapshotAsync(lease, cancellationToken).ConfigureAwait(false);
        var result = await service.RedispatchAsync(
                lease,
                receiptId,
                body!,
                permission => snapshot is not null && HasExplicitPermission(snapshot, permission),
                cancellationToken)
            .ConfigureAwait(false);
        // StaleConflict and NotAppliedProofUnavailable both map to 409 but keep distinct error
        // codes. Any other kind, including values not listed here, falls through to 503.
        var (status, phrase, error) = result.Kind switch
        {
            HybridEdgeTechnicalConflictRedispatchResultKindV1.RedispatchAuthorized => (200, "OK", (string?)null),
            HybridEdgeTechnicalConflictRedispatchResultKindV1.NotFound => (404, "Not Found", "conflict_repair_not_found"),
            HybridEdgeTechnicalConflictRedispatchResultKindV1.PermissionDenied => (403, "Forbidden", "conflict_repair_permission_denied"),
            HybridEdgeTechnicalConflictRedispatchResultKindV1.StaleConflict => (409, "Conflict", "conflict_repair_stale"),
            HybridEdgeTechnicalConflictRedispatchResultKindV1.NotAppliedProofUnavailable => (409, "Conflict", "conflict_repair_not_applied_proof_unavailable"),
            _ => (503, "Service Unavailable", "conflict_repair_authority_unavailable"),
        };
        // On success, error is serialized as null, while reason and receipt come from the result
        // in every case.
        await WriteResponseAsync(
                stream,
                status,
                phrase,
                JsonSerializer.Serialize(new { error, reason = result.Reason, receipt = result.Receipt }, JsonOptions),
                cancellationToken,
                noStore: true)
            .ConfigureAwait(false);
    }

    private async Task HandleHybridEdgeConflictRepairAsync(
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

        // This route needs the journal store and a lease with IsValid true and a BusinessId. It
        // also needs non-empty node, device and user ids and a RoleVersion above zero. If any of
        // these is missing, the client gets 503, not 403.
        if (_cloudBehindTraceStore is not { } journal ||
            lease is not { IsValid: true, BusinessId: { } businessId, NodeId: { Length: > 0 } nodeId,
                DeviceId: { Length: > 0 } deviceId, UserId: { Length: > 0 } userId, RoleVersion: > 0 and var roleVersion })
        {
            await WriteRouteErrorAsync(stream, 503, "Service Unavailable", "conflict_repair_unavailable", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var snapshot = await ResolveAuthoritativePermissionSnapshotAsync(lease, cancellationToken).ConfigureAwait(false);
        // This local function closes over the one snapshot. Queue items and the resolve call
        // therefore judge permissions against the same data.
        bool HasPermission(string permission) => snapshot is not null && HasExplicitPermission(snapshot, permission);
        if (IsGetOrHead(request))
        {
            var cursorText = TryGetQueryValue(request.Query, "cursor");
            long cursor = 0;
            // A missing cursor means 0. NumberStyles.None allows digits only, so "-1", " 5" or a
            // value above long.MaxValue fails parsing and returns 400.
            if (cursorText is not null && (!long.TryParse(cursorText, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out cursor)))
            {
                await WriteRouteErrorAsync(stream, 400, "Bad Request", "conflict_repair_cursor_invalid", cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            // The next cursor and the unsigned value from the journal go into the response
            // unchanged.
            var (conflicts, next, unsigned) = await journal.ReadConflictRepairQueueAsync(businessId, nodeId, cursor, cancellationToken)
                .ConfigureAwait(false);
            var items = conflicts.Select(conflict =>
            {
                // A command type with no required permission yields null. The item then shows an
                // empty string and can never be marked resolvable.
                var required = HybridEdgeCommandJournalV2Store.RequiredConflictRepairPermission(conflict.CommandType);
                // The resolvable flag needs the required permission and all of the conflict's
                // RequiredUserPermissions. A default array counts as no extra requirement. For
                // example, if "x" is required and held but the extras are ["a","b"] with only "a"
                // held, the flag is false.
                return new HybridEdgeCommandConflictRepairQueueItemV1(
                    1, conflict.ReceiptId, conflict.CommandType, conflict.AggregateType, conflict.AggregateId,
                    conflict.LocalSequence, conflict.ConflictReasonCode, conflict.ConflictResponseSha256, conflict.OccurredAtUtc,
                    conflict.DependentCommandCount, required ?? string.Empty,
                    required is not null && HasPermission(required) &&
                    (conflict.RequiredUserPermissions.IsDefault || conflict.RequiredUserPermissions.All(HasPermission)));
            }).ToArray();
            await WriteResponseAsync(
                    stream, 200, "OK",
                    JsonSerializer.Serialize(new HybridEdgeCommandConflictRepairQueueV1(1, items, next, unsigned), JsonOptions),
                    cancellationToken, noStore: true)
                .ConfigureAwait(false);
            return;
        }

        // Any request that is not GET or HEAD is treated as resolve, so the slice uses the resolve
        // suffix length.
        var receiptId = Uri.UnescapeDataString(request.Path[
            HybridEdgeConflictRepairPathPrefix.Length..^HybridEdgeConflictRepairResolvePathSuffix.Length]);
        HybridEdgeCommandConflictRepairRequestV1? body;
        try
        {
            body = JsonSerializer.Deserialize<HybridEdgeCommandConflictRepairRequestV1>(request.Body, JsonOptions);
        }
        catch (JsonException)
        {
            body = null;
        }

        // A resolve request needs contract version 1, an explicit ManualCompensationConfirmed of
        // true, and the schema's resolution type. It also needs a conflict response hash that
        // passes the lowercase SHA-256 check.
        if (receiptId.Length is 0 or > 128 || receiptId.Contains('/') ||
            body is not { ContractVersion: 1, ManualCompensationConfirmed: true } ||
            body.ResolutionType != HybridEdgeCommandConflictRepairSchemaV1.ResolutionType ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(body.ConflictResponseSha256))
        {
            await WriteRouteErrorAsync(stream, 400, "Bad Request", "conflict_repair_request_invalid", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // The journal receives the lease identity and the permission predicate, and it performs
        // the permission and staleness checks itself.
        var result = await journal.ResolveConflictRepairAsync(
                businessId, nodeId, receiptId, body, deviceId, userId, roleVersion, HasPermission, cancellationToken)
            .ConfigureAwait(false);
        // Only Resolved, NotFound and PermissionDenied have their own statuses. Every other kind
        // is reported as a stale conflict with 409.
        var (status, phrase, error) = result.Kind switch
        {
            HybridEdgeCommandConflictRepairResultKindV1.Resolved => (200, "OK", (string?)null),
            HybridEdgeCommandConflictRepairResultKindV1.NotFound => (404, "Not Found", "conflict_repair_not_found"),
            HybridEdgeCommandConflictRepairResultKindV1.PermissionDenied => (403, "Forbidden", "conflict_repair_permission_denied"),
            _ => (409, "Conflict", "conflict_repair_stale"),
        };
        // The receipt id, resolution hash and resolution time are echoed from the result even when
        // an error code is set.
        await WriteResponseAsync(stream, status, phrase, JsonSerializer.Serialize(new
            {
                error, receiptId = result.ReceiptId, resolutionSha256 = result.ResolutionSha256, resolvedAtUtc = result.ResolvedAtUtc,
            }, JsonOptions), cancellationToken, noStore: true)
            .ConfigureAwait(false);
    }
}
