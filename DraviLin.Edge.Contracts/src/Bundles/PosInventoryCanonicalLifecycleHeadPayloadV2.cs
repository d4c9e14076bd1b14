/*
 * Validates one inventory lifecycle transition when the immutable record is constructed. The
 * action must be one of five fixed names, and the resulting version must be exactly one above a
 * non-negative previous version. The three ids and the two hashes go through the catalog guard,
 * and the three JSON snapshots are canonicalized and size-checked. Every property only returns a
 * readonly field set in the constructor, so a constructed instance holds only values that passed
 * these checks.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Disallow makes System.Text.Json throw on any incoming JSON property that maps to no member,
/// instead of silently ignoring it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosInventoryCanonicalLifecycleHeadPayloadV2
{
    /// <summary>
    /// This 1 MiB limit applies twice per snapshot: once to the raw UTF-8 input and once to the
    /// canonical output.
    /// </summary>
    public const int MaximumSnapshotBytes = 1048576;
    private readonly string sourceOperationStableSyncId;
    public string SourceOperationStableSyncId => sourceOperationStableSyncId;
    private readonly string orderStableSyncId;
    public string OrderStableSyncId => orderStableSyncId;
    private readonly string orderItemStableSyncId;
    public string OrderItemStableSyncId => orderItemStableSyncId;
    private readonly string action;
    public string Action => action;
    private readonly long previousLifecycleVersion;
    public long PreviousLifecycleVersion => previousLifecycleVersion;
    private readonly long resultingLifecycleVersion;
    public long ResultingLifecycleVersion => resultingLifecycleVersion;
    private readonly string catalogRevisionSha256;
    public string CatalogRevisionSha256 => catalogRevisionSha256;
    private readonly string resultSha256;
    public string ResultSha256 => resultSha256;
    private readonly string catalogSnapshotCanonicalJson;
    public string CatalogSnapshotCanonicalJson => catalogSnapshotCanonicalJson;
    private readonly string catalogAvailabilityCanonicalJson;
    public string CatalogAvailabilityCanonicalJson => catalogAvailabilityCanonicalJson;
    private readonly string reservationSnapshotCanonicalJson;
    public string ReservationSnapshotCanonicalJson => reservationSnapshotCanonicalJson;
    public PosInventoryCanonicalLifecycleHeadPayloadV2(string sourceOperationStableSyncId, string orderStableSyncId, string orderItemStableSyncId, string action, long previousLifecycleVersion, long resultingLifecycleVersion, string catalogRevisionSha256, string resultSha256, string catalogSnapshotCanonicalJson, string catalogAvailabilityCanonicalJson, string reservationSnapshotCanonicalJson)
    {
        // Example: previous 4 requires resulting 5, while previous 4 with resulting 6, or previous
        // -1, fails. This check runs before any id or hash is examined, so a bad action or version
        // gets this generic message first.
        if (action is not ("ReconcileReservation" or "Consume" or "Release" or "RecordAuthorizedWaste" or "RestoreRefunded") || previousLifecycleVersion < 0L || resultingLifecycleVersion != previousLifecycleVersion + 1L)
            throw new ArgumentException("Canonical inventory lifecycle head is invalid.");
        // The field stores whatever StableId returns, not the raw argument.
        this.sourceOperationStableSyncId = PosInventoryOrderLifecycleCatalogGuardV2.StableId(sourceOperationStableSyncId, nameof(sourceOperationStableSyncId));
        this.orderStableSyncId = PosInventoryOrderLifecycleCatalogGuardV2.StableId(orderStableSyncId, nameof(orderStableSyncId));
        this.orderItemStableSyncId = PosInventoryOrderLifecycleCatalogGuardV2.StableId(orderItemStableSyncId, nameof(orderItemStableSyncId));
        this.action = action;
        this.previousLifecycleVersion = previousLifecycleVersion;
        this.resultingLifecycleVersion = resultingLifecycleVersion;
        this.catalogRevisionSha256 = PosInventoryOrderLifecycleCatalogGuardV2.Sha(catalogRevisionSha256, nameof(catalogRevisionSha256));
        this.resultSha256 = PosInventoryOrderLifecycleCatalogGuardV2.Sha(resultSha256, nameof(resultSha256));
        // The catalog and reservation snapshots must have an object at their root, while the
        // availability snapshot must have an array.
        this.catalogSnapshotCanonicalJson = CanonicalSnapshot(catalogSnapshotCanonicalJson, JsonValueKind.Object, nameof(catalogSnapshotCanonicalJson));
        this.catalogAvailabilityCanonicalJson = CanonicalSnapshot(catalogAvailabilityCanonicalJson, JsonValueKind.Array, nameof(catalogAvailabilityCanonicalJson));
        this.reservationSnapshotCanonicalJson = CanonicalSnapshot(reservationSnapshotCanonicalJson, JsonValueKind.Object, nameof(reservationSnapshotCanonicalJson));
    }
    private static string CanonicalSnapshot(string value, JsonValueKind expectedKind, string parameterName)
    {
        // Null, empty or whitespace-only text is rejected before any encoding or allocation of the
        // byte buffer.
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Canonical inventory lifecycle snapshot is required.", parameterName);
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        // Starting as an empty array lets the finally block clear it even when the size check or
        // canonicalization throws before it is assigned.
        byte[] canonical = [];
        try
        {
            if (bytes.Length > MaximumSnapshotBytes) throw new ArgumentOutOfRangeException(parameterName);
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(bytes);
            // The length is checked again because canonicalization can change the byte count of
            // the input.
            if (canonical.Length > MaximumSnapshotBytes) throw new ArgumentOutOfRangeException(parameterName);
            using var document = JsonDocument.Parse(canonical);
            // Only the root kind is checked here; the nested content is kept exactly as
            // canonicalized.
            if (document.RootElement.ValueKind != expectedKind) throw new ArgumentException("Canonical inventory lifecycle snapshot shape is invalid.", parameterName);
            return System.Text.Encoding.UTF8.GetString(canonical);
        }
        finally
        {
            // Both buffers are zeroed on every exit path, success or exception. The returned
            // string was already built from the canonical bytes before they are cleared.
            Array.Clear(bytes);
            Array.Clear(canonical);
        }
    }
}
