/*
 * Answers a kitchen screen's read of several current orders at once. Requests match only GET or
 * HEAD on the exact path, and the handler checks in a fixed order: lease scope (404), kitchen
 * permission (403), the orderSyncIds list (400), then the read service (503). Each id is then read
 * in turn. Unknown orders are skipped, and any other outcome that is not available stops the loop
 * and answers 503 with that read's reason. The gathered orders are returned with the lease's
 * business and node and the cloud-behind marks.
 */
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

/// <summary>
/// GET /local-node/hybrid-edge/operational-read/orders/kitchen-staff?orderSyncIds=a,b,...: the
/// current orders a kitchen screen shows, read by kitchen staff (who see the kitchen, not the
/// floor). Up to <see cref="MaximumKitchenOrderStaffIds"/> orders at once; orders this node does
/// not hold are left out.
/// </summary>
public sealed partial class LocalNodeHostService
{
    private static bool IsLocalKitchenOrderStaffRequest(LocalNodeHttpRequest request)
        => IsGetOrHead(request) && request.Path.Equals(LocalKitchenOrderStaffPath, StringComparison.OrdinalIgnoreCase);

    private async Task HandleLocalKitchenOrderStaffReadAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        // Without the exact scope the route answers 404, not 403, as if it were absent.
        if (!HasExactLocalOperationalOrderReadScope(lease))
        {
            await WriteLocalOrderReadErrorAsync(stream, request, 404, "Not Found", "edge_pos_local_operational_orders_not_found", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var snapshot = await ResolveAuthoritativePermissionSnapshotAsync(lease, cancellationToken).ConfigureAwait(false);
        if (snapshot is null || !HasAnyExplicitPermission(snapshot, KitchenRealtimePermissionNames))
        {
            await WriteLocalOrderReadErrorAsync(stream, request, 403, "Forbidden", "edge_pos_local_operational_orders_forbidden", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Ids are comma-separated, trimmed and deduplicated, so "a, b,,a" yields ["a", "b"]. A
        // missing parameter yields no ids and answers 400.
        var ids = (TryGetQueryValue(request.Query, "orderSyncIds") ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // The count limit is checked after deduplication, and every id must parse as a canonical
        // stable sync id.
        if (ids.Length is 0 or > MaximumKitchenOrderStaffIds || !ids.All(TryParseCanonicalStableSyncId))
        {
            await WriteLocalOrderReadErrorAsync(stream, request, 400, "Bad Request", "edge_pos_local_operational_order_selector_invalid", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (_hybridEdgeLocalOperationalOrderReadService is not { } service)
        {
            await WriteLocalOrderReadErrorAsync(stream, request, 503, "Service Unavailable", "edge_pos_local_operational_orders_unavailable", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var orders = ImmutableArray.CreateBuilder<HybridEdgeLocalOperationalOrderView>();
        // Reads run one after another, so the orders keep the order of the ids. One read can add
        // several orders, and a failure midway discards everything gathered.
        foreach (var id in ids)
        {
            var read = await service.ReadCurrentByStableIdAsync(lease!, includeDurableCommit: true, id, cancellationToken)
                .ConfigureAwait(false);
            switch (read.Kind)
            {
                // An Available read without a view falls to the default branch and answers 503.
                case HybridEdgeLocalOperationalOrderReadKind.Available when read.View is not null:
                    orders.AddRange(read.View.Orders);
                    break;
                case HybridEdgeLocalOperationalOrderReadKind.NotFound:
                    break;
                default:
                    await WriteLocalOrderReadErrorAsync(stream, request, 503, "Service Unavailable", read.Reason, cancellationToken)
                        .ConfigureAwait(false);
                    return;
            }
        }

        await WriteLocalOperationalOrderReadResponseAsync(
                stream,
                request,
                200,
                "OK",
                string.Empty,
                new HybridEdgeLocalOperationalOrderList(lease!.BusinessId!.Value, lease.NodeId!, orders.ToImmutable()),
                cancellationToken,
                cloudBehind: _cloudBehindMarks)
            .ConfigureAwait(false);
    }
}
