using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Active table-board row issued in a cloud-owned authoritative pull response.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorTableV1
{
    /// <summary>Largest accepted UTF-8 table name.</summary>
    public const int MaximumNameUtf8Bytes = 100;

    /// <summary>
    /// Statuses are matched with ordinal comparison, so casing must match exactly; "Closed" here is
    /// a separate value from the IsClosed flag, and no check ties the two together.
    /// </summary>
    private static readonly IReadOnlySet<string> TableStatuses = new HashSet<string>(StringComparer.Ordinal)
    {
        "Free", "Occupied", "Reserved", "Admin", "Takeaway", "Closed", "Available",
    };

    /// <param name="status">Canonical table status.</param>
    [JsonConstructor]
    public PosFloorTableV1(
        string syncId,
        string? areaStableReadKey,
        string name,
        int capacity,
        int position,
        bool isActive,
        bool isClosed,
        string status)
    {
        // Capacity is range-checked before any other field so an out-of-range row fails fast; zero
        // is accepted, and Position has no bound at all.
        if (capacity < 0 || capacity > 10000)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity), "Table capacity is outside the v1 bound.");
        }

        // SyncId is stored in the form the guard returns, so later comparisons should use the
        // property rather than the raw argument.
        SyncId = PosBundleContractGuardV1.NormalizeSyncId(syncId, nameof(syncId));
        // A null Area keeps its genuine "Area not configured" meaning; a supplied key
        // must still be a canonical reference.
        AreaStableReadKey = areaStableReadKey is null
            ? null
            : PosBundleContractGuardV1.NormalizeStableReadKey(areaStableReadKey, nameof(areaStableReadKey));
        // The name limit counts UTF-8 bytes, not characters, so multi-byte names reach the limit
        // sooner.
        Name = PosBundleContractGuardV1.ValidateRequiredText(name, MaximumNameUtf8Bytes, nameof(name));
        Capacity = capacity;
        Position = position;
        IsActive = isActive;
        IsClosed = isClosed;
        // The 20 passed here is a length limit separate from the allowlist; it must stay at least
        // as long as the longest status in the set.
        Status = PosBundleContractGuardV1.ValidateAllowlistedValue(status, TableStatuses, 20, nameof(status));
    }

    public string SyncId { get; }

    public string? AreaStableReadKey { get; }

    public string Name { get; }

    public int Capacity { get; }

    public int Position { get; }

    public bool IsActive { get; }

    public bool IsClosed { get; }

    public string Status { get; }
}
