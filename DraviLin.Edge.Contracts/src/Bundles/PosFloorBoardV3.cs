/*
 * Builds a validated floor board of areas, tables and open-order summaries, and throws from the
 * constructor on bad input. Each collection is size-capped and key-checked. References are then
 * checked: tables against area keys, summaries against table ids, and each table's active order
 * against its summary. The stored arrays are sorted copies tie-broken by id.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>The complete area/table/open-order board.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorBoardV3
{
    public PosFloorBoardV3(
        ImmutableArray<PosFloorAreaV1> areas,
        ImmutableArray<PosFloorTableV3> tables,
        ImmutableArray<PosFloorOpenOrderSummaryV1> openOrderSummaries)
    {
        // The caps are 1,024 areas, 4,096 tables and 10,000 summaries. From here on, the
        // materialized copies are used rather than the arguments.
        var materializedAreas = areas.MaterializeBounded(1024, nameof(areas));
        var materializedTables = tables.MaterializeBounded(4096, nameof(tables));
        var materializedSummaries = openOrderSummaries.MaterializeBounded(10000, nameof(openOrderSummaries));
        materializedAreas.EnsureUnique(item => item.StableReadKey, nameof(areas));
        materializedTables.EnsureUnique(item => item.SyncId, nameof(tables));
        materializedSummaries.EnsureUnique(item => item.SyncId, nameof(openOrderSummaries));
        var areaKeys = materializedAreas.Select(item => item.StableReadKey).ToHashSet(StringComparer.Ordinal);
        materializedTables.Select(item => item.AreaStableReadKey).EnsureReferencesExist(areaKeys, nameof(tables));
        var tableIds = materializedTables.Select(item => item.SyncId).ToHashSet(StringComparer.Ordinal);
        materializedSummaries.Select(item => item.TableSyncId).EnsureReferencesExist(tableIds, nameof(openOrderSummaries));

        // A table's named active order must have a summary on the same
        // table, and the versions must agree.
        var summariesById = materializedSummaries.ToDictionary(item => item.SyncId, StringComparer.Ordinal);
        // Only the table side is checked, so a summary that no table names is still accepted.
        foreach (var table in materializedTables)
        {
            if (table.ActiveOrderSyncId is null) continue;
            // For example, a table T1 naming order O1 at version 3 passes only if O1 exists, O1's
            // TableSyncId is T1 and its Version is 3. A summary at version 2 throws.
            if (!summariesById.TryGetValue(table.ActiveOrderSyncId, out var summary)
                || !string.Equals(summary.TableSyncId, table.SyncId, StringComparison.Ordinal)
                || summary.Version != table.OrderVersion)
                throw new ArgumentException("A table active-order binding must match the exact summary.", nameof(tables));
        }

        Areas = materializedAreas.OrderBy(item => item.DisplayOrder).ThenBy(item => item.StableReadKey, StringComparer.Ordinal).ToImmutableArray();
        // Tables with no area sort after every area-bound table, then by area key, Position and
        // SyncId. For example, a null-area table at position 0 follows an area "A" table at
        // position 9.
        Tables = materializedTables.OrderBy(item => item.AreaStableReadKey is null ? 1 : 0).ThenBy(item => item.AreaStableReadKey, StringComparer.Ordinal).ThenBy(item => item.Position).ThenBy(item => item.SyncId, StringComparer.Ordinal).ToImmutableArray();
        // Newest first: UpdatedAtUtc decides, or CreatedAtUtc when UpdatedAtUtc is null. Equal
        // times fall back to SyncId in descending order.
        OpenOrderSummaries = materializedSummaries.OrderByDescending(item => item.UpdatedAtUtc ?? item.CreatedAtUtc).ThenByDescending(item => item.SyncId, StringComparer.Ordinal).ToImmutableArray();
    }

    [JsonInclude] public ImmutableArray<PosFloorAreaV1> Areas { get; }
    [JsonInclude] public ImmutableArray<PosFloorTableV3> Tables { get; }
    [JsonInclude] public ImmutableArray<PosFloorOpenOrderSummaryV1> OpenOrderSummaries { get; }
}
