/*
 * Keeps an immutable, bounded list of delivery orders. The constructor rejects more than the cap,
 * a repeated Id or SyncId, or input that is not already in canonical order. It stores the input as
 * given and never sorts it.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

public sealed record PosFloorScreenDeliveryListV1 : IEquatable<PosFloorScreenDeliveryListV1>
{
    public const int RecentTerminalOrderCount = 25;
    /// <summary>
    /// 10000 plus 25 recent terminal orders gives a cap of 10025.
    /// </summary>
    public const int MaximumOrderCount = 10000 + RecentTerminalOrderCount;

    public PosFloorScreenDeliveryListV1(
        IEnumerable<PosFloorScreenDeliveryOrderV1> items)
    {
        var materialized = PosBundleContractGuardV1.MaterializeBounded(
            items,
            MaximumOrderCount,
            nameof(items));
        EnsureUniqueIds(materialized, nameof(items));
        PosBundleContractGuardV1.EnsureUnique(
            materialized,
            item => item.SyncId,
            nameof(items));
        // The canonical order is newest CreatedAt first, with ties broken by higher Id first; for
        // equal CreatedAt, Id 9 must come before Id 7.
        var ordered = materialized
            .OrderByDescending(item => item.CreatedAt)
            .ThenByDescending(item => item.Id)
            .ToImmutableArray();
        if (!materialized.SequenceEqual(ordered))
        {
            throw new ArgumentException(
                "Delivery orders must use the canonical operational order.",
                nameof(items));
        }

        Items = materialized;
    }

    [JsonInclude]
    public ImmutableArray<PosFloorScreenDeliveryOrderV1> Items { get; }

    private static void EnsureUniqueIds(
        IEnumerable<PosFloorScreenDeliveryOrderV1> items,
        string parameterName)
    {
        var ids = new HashSet<int>();
        // HashSet.Add returns false for a repeat, so Any stops at the first duplicate Id.
        if (items.Any(item => !ids.Add(item.Id)))
        {
            throw new ArgumentException(
                "Delivery orders contain a duplicate id.",
                parameterName);
        }
    }
}
