/*
 * Immutable, validating contract records for a floor screen's courier data: a roster of active
 * couriers, one courier projection, and one courier's list of active deliveries. Both list
 * constructors materialize their input under a size cap through PosBundleContractGuardV1 and
 * reject duplicates. They then require the caller to supply items already in canonical order,
 * rather than sorting them, so the stored array is exactly the input order. Each courier also
 * checks that its revision equals the microseconds since the Unix epoch of its latest timestamp.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>Bounded, canonically ordered active-courier roster.</summary>
public sealed record PosFloorScreenCourierRosterV1
{
    public const int MaximumCourierCount = 500;

    public PosFloorScreenCourierRosterV1(IEnumerable<PosFloorScreenCourierV1> items)
    {
        var materialized = PosBundleContractGuardV1.MaterializeBounded(
            items, MaximumCourierCount, nameof(items));
        // Id uniqueness is checked locally, while SyncId and UserId uniqueness go through the
        // guard helper; a repeat of any of the three rejects the whole roster.
        EnsureUniqueIds(materialized, nameof(items));
        PosBundleContractGuardV1.EnsureUnique(
            materialized, item => item.SyncId, nameof(items));
        PosBundleContractGuardV1.EnsureUnique(
            materialized, item => item.UserId, nameof(items));

        // A single inactive item rejects the roster; the courier constructor below applies the
        // same active rule to each item.
        if (materialized.Any(item => !item.IsActive))
        {
            throw new ArgumentException(
                "The operational courier roster can contain only active couriers.",
                nameof(items));
        }

        // Ordinal ordering compares character codes, so a SyncId starting with "B" (66) must come
        // before one starting with "a" (97).
        var canonical = materialized
            .OrderBy(item => item.SyncId, StringComparer.Ordinal)
            .ToImmutableArray();
        // The input is only validated against the sorted copy, never replaced by it, so
        // out-of-order input throws instead of being silently reordered.
        if (!materialized.SequenceEqual(canonical))
        {
            throw new ArgumentException(
                "Couriers must use the canonical stable-id order.", nameof(items));
        }

        // The materialized array is stored; after the check above it equals the canonical order
        // element by element.
        Items = materialized;
    }

    [JsonInclude] public ImmutableArray<PosFloorScreenCourierV1> Items { get; }

    private static void EnsureUniqueIds(
        IEnumerable<PosFloorScreenCourierV1> items, string parameterName)
    {
        var ids = new HashSet<int>();
        // HashSet.Add returns false for an id it already holds, and Any stops at that first
        // duplicate.
        if (items.Any(item => !ids.Add(item.Id)))
        {
            throw new ArgumentException("Couriers contain a duplicate id.", parameterName);
        }
    }
}

/// <summary>One bounded active courier projection.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorScreenCourierV1
{
    [JsonConstructor]
    public PosFloorScreenCourierV1(int id, string syncId, string courierSyncId,
        string userId, string name, string? phone, string? vehicleType,
        string? vehiclePlate, bool isAvailable, bool isActive, int totalDeliveries,
        int activeDeliveryCount, string? notes, DateTimeOffset createdAt,
        DateTimeOffset? updatedAt, long revision)
    {
        // This check on isActive means every courier that is successfully built is active.
        if (id <= 0 || totalDeliveries < 0 || activeDeliveryCount < 0
            || !isActive)
        {
            throw new ArgumentException("Courier projection data is invalid.");
        }

        Id = id;
        SyncId = PosBundleContractGuardV1.NormalizeSyncId(syncId, nameof(syncId));
        CourierSyncId = PosBundleContractGuardV1.NormalizeSyncId(
            courierSyncId, nameof(courierSyncId));
        // After normalization the two stable identities must match exactly under ordinal
        // comparison.
        if (!string.Equals(
            SyncId, CourierSyncId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Courier stable identities must agree.", nameof(courierSyncId));
        }

        UserId = PosBundleContractGuardV1.NormalizeSyncId(
            userId, nameof(userId));
        // Each text field gets its own maximum length: 100 for Name, 20 for Phone, 50 for
        // VehicleType, 20 for VehiclePlate and 500 for Notes.
        Name = PosFloorScreenDeliveryReadContractV1.RequiredText(name, 100, nameof(name));
        Phone = PosFloorScreenDeliveryReadContractV1.OptionalText(phone, 20, nameof(phone));
        VehicleType = PosFloorScreenDeliveryReadContractV1.OptionalText(
            vehicleType, 50, nameof(vehicleType));
        VehiclePlate = PosFloorScreenDeliveryReadContractV1.OptionalText(
            vehiclePlate, 20, nameof(vehiclePlate));
        IsAvailable = isAvailable;
        IsActive = isActive;
        TotalDeliveries = totalDeliveries;
        ActiveDeliveryCount = activeDeliveryCount;
        Notes = PosFloorScreenDeliveryReadContractV1.OptionalText(notes, 500, nameof(notes));
        CreatedAt = PosFloorScreenDeliveryReadContractV1.RequiredUtc(
            createdAt, nameof(createdAt));
        UpdatedAt = PosFloorScreenDeliveryReadContractV1.OptionalUtc(
            updatedAt, nameof(updatedAt));
        // A null UpdatedAt skips this ordering check.
        if (UpdatedAt is { } updatedUtc && updatedUtc < CreatedAt)
        {
            throw new ArgumentException(
                "Courier update time cannot precede creation.", nameof(updatedAt));
        }

        var canonicalSource = UpdatedAt ?? CreatedAt;
        // The revision is UTC microseconds since the Unix epoch, taken from UpdatedAt when present
        // and CreatedAt otherwise. For example, 1970-01-01T00:00:01Z gives 10,000,000 ticks
        // divided by 10 ticks per microsecond, which is 1,000,000. Sub-microsecond ticks are
        // truncated.
        var expectedRevision = (canonicalSource.UtcDateTime.Ticks
            - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerMicrosecond;
        // The revision must match exactly. Because it must also be positive, a timestamp at or
        // before the epoch can never produce a valid courier.
        if (revision <= 0 || revision != expectedRevision)
        {
            throw new ArgumentException(
                "Courier revision is not canonical.", nameof(revision));
        }
        Revision = revision;
    }

    public int Id { get; }
    public string SyncId { get; }
    public string CourierSyncId { get; }
    public string UserId { get; }
    public string Name { get; }
    public string? Phone { get; }
    public string? VehicleType { get; }
    public string? VehiclePlate { get; }
    public bool IsAvailable { get; }
    public bool IsActive { get; }
    public int TotalDeliveries { get; }
    public int ActiveDeliveryCount { get; }
    public string? Notes { get; }

    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset CreatedAt { get; }

    /// <summary>
    /// When UpdatedAt is null it is left out of the JSON, while CreatedAt is always written through
    /// the canonical UTC converter.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? UpdatedAt { get; }
    public long Revision { get; }
}

/// <summary>Bounded, canonically ordered active-delivery list for one courier.</summary>
public sealed record PosFloorScreenCourierActiveDeliveryListV1
{
    public const int MaximumActiveDeliveryCount = 100;

    public PosFloorScreenCourierActiveDeliveryListV1(
        IEnumerable<PosFloorScreenCourierActiveDeliveryV1> items)
    {
        var materialized = PosBundleContractGuardV1.MaterializeBounded(
            items, MaximumActiveDeliveryCount, nameof(items));
        var ids = new HashSet<int>();
        // Duplicates are detected by OrderId alone, using the same HashSet pattern as the roster's
        // id check.
        if (materialized.Any(item => !ids.Add(item.OrderId)))
        {
            throw new ArgumentException(
                "Courier active deliveries contain a duplicate order id.", nameof(items));
        }

        // SortAt orders the deliveries and OrderId breaks ties, so two deliveries with the same
        // SortAt and OrderIds 7 and 9 must appear as 7 then 9.
        var canonical = materialized
            .OrderBy(item => item.SortAt)
            .ThenBy(item => item.OrderId)
            .ToImmutableArray();
        if (!materialized.SequenceEqual(canonical))
        {
            throw new ArgumentException(
                "Courier active deliveries must use the canonical due-time order.",
                nameof(items));
        }

        Items = materialized;
    }

    [JsonInclude] public ImmutableArray<PosFloorScreenCourierActiveDeliveryV1> Items { get; }
}
