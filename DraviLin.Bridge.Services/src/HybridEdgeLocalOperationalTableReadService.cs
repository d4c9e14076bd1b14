/*
 * Reads one table from a node's cached floor-screen bundle after the composer applies the local
 * operational overlay. The read goes through these steps in order: check the principal, acquire
 * the bundle, compose, pick the table-board response, select the table, then link an order. A
 * failure at any step returns Unavailable with that step's reason. Only a board that loads but
 * lacks the selected table returns NotFound. The service keeps no state of its own beyond the two
 * injected dependencies.
 */
using System.Text.Json;
using DraviLin.Shared.DTOs.Tables.Responses;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reads one table from the node's floor screen copy, with the local operational overlay applied,
/// and names the order currently on it.
/// </summary>
internal sealed class HybridEdgeLocalOperationalTableReadService
{
    private const string FloorScreenBundleType = "pos-floor-screen-read-v1";
    private const string TableBoardRequestKey = "GET /api/v1/tables/board";
    /// <summary>
    /// Web defaults match camelCase JSON property names without regard to case when the board body
    /// is deserialized.
    /// </summary>
    private static readonly JsonSerializerOptions BoardJsonOptions = new(JsonSerializerDefaults.Web);
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;
    private readonly HybridEdgeOperationalReadComposer _composer;

    public HybridEdgeLocalOperationalTableReadService(
        ILocalNodeEdgeBundleAcquisition acquisition,
        HybridEdgeOperationalReadComposer composer)
    {
        ArgumentNullException.ThrowIfNull(acquisition);
        ArgumentNullException.ThrowIfNull(composer);
        _acquisition = acquisition;
        _composer = composer;
    }

    internal async Task<HybridEdgeLocalOperationalTableReadResult> ReadAsync(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgeLocalOperationalTableReadSelector selector,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // Only the hyphenated 36-character GUID form is accepted. Any other user id becomes an
        // Unavailable result instead of an exception.
        if (!Guid.TryParseExact(binding.UserId, "D", out var userId))
        {
            return HybridEdgeLocalOperationalTableReadResult.Unavailable("edge_pos_local_operational_table_principal_invalid");
        }

        var source = await _acquisition
            .AcquireCachedAsync(FloorScreenBundleType, binding.AcquisitionRequest, cancellationToken)
            .ConfigureAwait(false);
        // The acquisition's own reason is passed on, so callers see why the bundle was missing.
        if (!source.IsAvailable)
        {
            return HybridEdgeLocalOperationalTableReadResult.Unavailable(source.Reason);
        }

        var composed = await _composer
            .ComposeTableAsync(source, binding.BusinessId, binding.NodeId, userId, binding.RoleVersion, selector, cancellationToken)
            .ConfigureAwait(false);
        // Both checks are needed: an Available kind with a null view is still treated as
        // unavailable.
        if (composed.Kind != HybridEdgeOperationalReadKind.Available || composed.View is not { } view)
        {
            return HybridEdgeLocalOperationalTableReadResult.Unavailable(composed.Reason);
        }

        // The first response wins only if it has the exact ordinal key, status 200, and a JSON
        // object body. A null or array body is rejected before any deserialization is tried.
        var boardResponse = view.Responses.FirstOrDefault(response =>
            string.Equals(response.RequestKey, TableBoardRequestKey, StringComparison.Ordinal) &&
            response.Status == StatusCodes.Status200OK &&
            response.Body.ValueKind == JsonValueKind.Object);
        // A body that deserializes to null counts the same as a missing board response.
        if (boardResponse is null ||
            boardResponse.Body.Deserialize<TableBoardResponse>(BoardJsonOptions) is not { } board)
        {
            return HybridEdgeLocalOperationalTableReadResult.Unavailable("edge_pos_local_operational_table_board_unavailable");
        }

        // If several tables match the selector, the first one in board order is used.
        var table = board.Tables.FirstOrDefault(selector.Matches);
        if (table is null)
        {
            return HybridEdgeLocalOperationalTableReadResult.NotFound();
        }

        // The order on the table: the one the table names, else the one that names the table.
        var order = board.Orders.FirstOrDefault(candidate =>
                (table.CurrentOrderId ?? table.ActiveOrderId) is { } orderId && candidate.Id == orderId) ??
            board.Orders.FirstOrDefault(candidate =>
                (candidate.TableSyncId is { } tableSyncId && tableSyncId == table.SyncId) ||
                (candidate.TableId is { } tableId && tableId == table.Id));
        // For order lookup, CurrentOrderId takes precedence over ActiveOrderId. If the named id
        // matches no order, the lookup falls back to the first order that points at the table's
        // sync id or id. A found order is reported only when the table says it has an active
        // order. Otherwise currentOrder is null even if an order references the table.
        var currentOrder = table.HasActiveOrder && order is not null
            ? new HybridEdgeLocalOperationalTableCurrentOrderReference(
                order.Id,
                order.SyncId,
                order.TableId,
                order.TableSyncId,
                order.Version)
            : null;
        // The source generation id and payload hash from the composed view let a caller tie this
        // result to the exact bundle it came from.
        return HybridEdgeLocalOperationalTableReadResult.Available(new HybridEdgeLocalOperationalTableReadView(
            HybridEdgeLocalOperationalTableReadView.LocalOperationalAuthority,
            binding.BusinessId,
            binding.NodeId,
            view.SourceGenerationId,
            view.SourcePayloadSha256,
            table,
            currentOrder));
    }
}
