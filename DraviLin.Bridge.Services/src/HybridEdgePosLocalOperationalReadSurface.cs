/*
 * Defines the values returned when a hybrid edge POS node reads its local operational state: an
 * order-list read outcome, an order list, and a table selector and table view. A read yields a
 * result whose Kind says whether a view is present, and only the Available factory attaches a
 * list. Table reads are addressed by a selector holding either a stable sync GUID string or a
 * canonical table id. Its Matches method checks a board table against whichever of the two is set.
 */
using System.Collections.Immutable;
using DraviLin.Shared.DTOs.Tables.Responses;

namespace DraviLin.Bridge.Services;

internal enum HybridEdgeLocalOperationalOrderReadKind
{
    Available,
    Forbidden,
    NotFound,
    Unavailable
}

internal sealed record HybridEdgeLocalOperationalOrderReadResult(
    HybridEdgeLocalOperationalOrderReadKind Kind,
    string Reason,
    HybridEdgeLocalOperationalOrderList View)
{
    /// <summary>
    /// Only this factory supplies a view; the other three pass null! for View, so callers must
    /// check Kind before reading View.
    /// </summary>
    internal static HybridEdgeLocalOperationalOrderReadResult Available(
        HybridEdgeLocalOperationalOrderList view) =>
        new(HybridEdgeLocalOperationalOrderReadKind.Available, "edge_pos_local_operational_orders_available", view);

    internal static HybridEdgeLocalOperationalOrderReadResult Forbidden() =>
        new(HybridEdgeLocalOperationalOrderReadKind.Forbidden, "edge_pos_local_operational_orders_forbidden", null!);

    internal static HybridEdgeLocalOperationalOrderReadResult NotFound() =>
        new(HybridEdgeLocalOperationalOrderReadKind.NotFound, "edge_pos_local_operational_orders_not_found", null!);

    internal static HybridEdgeLocalOperationalOrderReadResult Unavailable() =>
        new(HybridEdgeLocalOperationalOrderReadKind.Unavailable, "edge_pos_local_operational_orders_invalid_overlay", null!);
}

internal sealed record HybridEdgeLocalOperationalOrderList
{
    internal const string LocalOperationalAuthority = "local-operational";

    internal HybridEdgeLocalOperationalOrderList(
        int businessId,
        string nodeId,
        ImmutableArray<HybridEdgeLocalOperationalOrderView> orders)
    {
        BusinessId = businessId;
        NodeId = nodeId;
        Orders = orders;
    }

    public string Authority => LocalOperationalAuthority;

    public int BusinessId { get; }

    public string NodeId { get; }

    public ImmutableArray<HybridEdgeLocalOperationalOrderView> Orders { get; }

    /// <summary>
    /// The printed form shows only the authority and the order count, so BusinessId and NodeId
    /// never appear in it.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgeLocalOperationalOrderList)} {{ Authority = {Authority}, Orders = {Orders.Length}, Scope = [REDACTED] }}";
}

/// <summary>
/// Table read selector value for local_operational reads.
/// </summary>
internal readonly record struct HybridEdgeLocalOperationalTableReadSelector(
    string? TableStableSyncId,
    int? CanonicalTableId)
{
    internal bool Matches(TableBoardTableDto table)
    {
        var stableId = TableStableSyncId;

        if (stableId is null)
        {
            // With no stable id, matching falls back to the numeric id. The HasValue check stops
            // an unset id, which GetValueOrDefault reads as 0, from matching a table whose Id is
            // 0.
            return table.Id == CanonicalTableId.GetValueOrDefault() && CanonicalTableId.HasValue;
        }

        // "D" formatting yields lowercase hex, so a selector holding an uppercase GUID string
        // never matches. Tables with no SyncId, or an empty one, never match a stable-id selector.
        return table.SyncId is { } tableSyncId && tableSyncId != Guid.Empty
            && string.Equals(tableSyncId.ToString("D"), stableId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Exactly one of the two ids is set: a lowercase "D" form non-empty GUID or a positive table id.
    /// </summary>
    internal bool IsCanonical => TableStableSyncId is { } stableId
        ? CanonicalTableId is null
            && Guid.TryParseExact(stableId, "D", out var parsed)
            && parsed != Guid.Empty
            && string.Equals(parsed.ToString("D"), stableId, StringComparison.Ordinal)
        : CanonicalTableId is > 0;
}

/// <summary>
/// CurrentOrder is nullable, so a table view can be built for a table with no current order
/// reference.
/// </summary>
internal sealed record HybridEdgeLocalOperationalTableReadView(
    string Authority,
    int BusinessId,
    string NodeId,
    string SourceGenerationId,
    string SourcePayloadSha256,
    TableBoardTableDto Table,
    HybridEdgeLocalOperationalTableCurrentOrderReference? CurrentOrder)
{
    internal const string LocalOperationalAuthority = "local-operational";
}

internal sealed record HybridEdgeLocalOperationalTableCurrentOrderReference(
    int Id,
    Guid? SyncId,
    int? TableId,
    Guid? TableSyncId,
    int Version);
