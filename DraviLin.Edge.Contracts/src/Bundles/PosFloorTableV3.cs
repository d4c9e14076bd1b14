/*
 * Holds one floor table, whose values are checked and normalized once in the constructor and never
 * change afterward. Ids and the area key pass through PosBundleContractGuardV1, the status must
 * come from a fixed list, and the occupied status must agree with the active-order fields. JSON
 * with unknown members is refused.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>One floor table. An occupied table and its open-order summary
/// together form an active-order binding.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorTableV3
{
    /// <summary>
    /// Status matching is ordinal, so it is case-sensitive: "free" is rejected while "Free" is
    /// accepted.
    /// </summary>
    private static readonly IReadOnlySet<string> TableStatuses = new HashSet<string>(
        new[] { "Free", "Occupied", "Reserved", "Admin", "Takeaway", "Closed", "Available" },
        StringComparer.Ordinal);

    public PosFloorTableV3(
        string syncId, string? areaStableReadKey, string name, int capacity, int position,
        bool isActive, bool isClosed, string status, long occupancyVersion,
        string? activeOrderSyncId, long? orderVersion, bool? qrAccessBound = null)
    {
        // Capacity 0 and 10,000 are both allowed; -1 and 10,001 throw.
        if (capacity is < 0 or > 10000) throw new ArgumentOutOfRangeException(nameof(capacity));
        if (occupancyVersion <= 0) throw new ArgumentOutOfRangeException(nameof(occupancyVersion));
        // The order id and version must both be null or both be set, and a set version must be
        // positive. For example, an id with a null version throws, and so does version 0.
        if ((activeOrderSyncId is null) != (orderVersion is null) || orderVersion is <= 0)
            throw new ArgumentException("Active-order identity and version must be present together.", nameof(activeOrderSyncId));

        SyncId = PosBundleContractGuardV1.NormalizeSyncId(syncId, nameof(syncId));
        AreaStableReadKey = areaStableReadKey is null ? null : PosBundleContractGuardV1.NormalizeStableReadKey(areaStableReadKey, nameof(areaStableReadKey));
        Name = PosBundleContractGuardV1.ValidateRequiredText(name, 100, nameof(name));
        Capacity = capacity;
        // Position has no range check and is used as a sort key by the board.
        Position = position;
        IsActive = isActive;
        IsClosed = isClosed;
        // The value 20 is passed here as a length limit alongside the allowlist.
        Status = PosBundleContractGuardV1.ValidateAllowlistedValue(status, TableStatuses, 20, nameof(status));
        OccupancyVersion = occupancyVersion;
        ActiveOrderSyncId = activeOrderSyncId is null ? null : PosBundleContractGuardV1.NormalizeSyncId(activeOrderSyncId, nameof(activeOrderSyncId));
        OrderVersion = orderVersion;
        QrAccessBound = qrAccessBound;

        // Occupied ⇔ active-order binding. A table claiming Occupied
        // without a named order, or naming an order while claiming free, is
        // internally contradictory and rejected at construction.
        if ((ActiveOrderSyncId is null) == string.Equals(Status, "Occupied", StringComparison.Ordinal))
            throw new ArgumentException("Occupied status and the active-order binding must agree exactly.", nameof(status));
    }

    public string SyncId { get; }
    public string? AreaStableReadKey { get; }
    public string Name { get; }
    public int Capacity { get; }
    public int Position { get; }
    public bool IsActive { get; }
    public bool IsClosed { get; }
    public string Status { get; }
    public long OccupancyVersion { get; }
    public string? ActiveOrderSyncId { get; }
    public long? OrderVersion { get; }

    /// <summary>The table's current QR-access grant; omitted from
    /// JSON when null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? QrAccessBound { get; }
}
