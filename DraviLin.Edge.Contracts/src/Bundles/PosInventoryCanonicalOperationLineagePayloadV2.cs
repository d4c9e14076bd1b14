/*
 * Holds one validated lineage record that ties a parent inventory operation to the lifecycle step
 * and cloud receipt it produced for an order item. The constructor checks the command type, action
 * and version step first. It then passes each id, digest and timestamp through the catalog guard
 * and stores the values returned, so an instance exists only after every check passes. The record
 * has a single public constructor, so System.Text.Json deserialization runs the same checks, and
 * unknown JSON members are rejected.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Determinism;

namespace DraviLin.Edge.Contracts.Bundles;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosInventoryCanonicalOperationLineagePayloadV2
{
    public PosInventoryCanonicalOperationLineagePayloadV2(
        string parentOperationStableSyncId, string lifecycleOperationStableSyncId,
        string cloudReceiptStableSyncId, string parentCommandType, string orderStableSyncId,
        string orderItemStableSyncId, string action, long previousLifecycleVersion,
        long resultingLifecycleVersion, string kernelResultSha256,
        string canonicalReceiptResultSha256, DateTimeOffset committedAtUtc,
        string? canonicalEffectSha256 = null)
    {
        // These set and range checks run before any guard call. Versions must advance by exactly
        // one: previous 4 requires resulting 5, while previous 4 with resulting 6, or any negative
        // previous, throws. The action must match one of the five names exactly, case included.
        if (!PosInventoryOrderLifecycleCatalogValuesV2.CanonicalParentCommandTypes.Contains(parentCommandType) ||
            action is not ("ReconcileReservation" or "Consume" or "Release" or "RecordAuthorizedWaste" or "RestoreRefunded") ||
            previousLifecycleVersion < 0 || resultingLifecycleVersion != previousLifecycleVersion + 1)
        {
            throw new ArgumentException("Canonical inventory operation lineage is invalid.");
        }

        ParentOperationStableSyncId = PosInventoryOrderLifecycleCatalogGuardV2.StableId(parentOperationStableSyncId, "parentOperationStableSyncId");
        LifecycleOperationStableSyncId = PosInventoryOrderLifecycleCatalogGuardV2.StableId(lifecycleOperationStableSyncId, "lifecycleOperationStableSyncId");
        CloudReceiptStableSyncId = PosInventoryOrderLifecycleCatalogGuardV2.StableId(cloudReceiptStableSyncId, "cloudReceiptStableSyncId");
        ParentCommandType = parentCommandType;
        OrderStableSyncId = PosInventoryOrderLifecycleCatalogGuardV2.StableId(orderStableSyncId, "orderStableSyncId");
        OrderItemStableSyncId = PosInventoryOrderLifecycleCatalogGuardV2.StableId(orderItemStableSyncId, "orderItemStableSyncId");
        Action = action;
        PreviousLifecycleVersion = previousLifecycleVersion;
        ResultingLifecycleVersion = resultingLifecycleVersion;
        KernelResultSha256 = PosInventoryOrderLifecycleCatalogGuardV2.Sha(kernelResultSha256, "kernelResultSha256");
        CanonicalReceiptResultSha256 = PosInventoryOrderLifecycleCatalogGuardV2.Sha(canonicalReceiptResultSha256, "canonicalReceiptResultSha256");
        // The effect digest is optional. A null value skips the guard and stays null, and the JSON
        // writer then leaves the property out entirely.
        CanonicalEffectSha256 = canonicalEffectSha256 is null ? null : PosInventoryOrderLifecycleCatalogGuardV2.Sha(canonicalEffectSha256, "canonicalEffectSha256");
        CommittedAtUtc = PosInventoryOrderLifecycleCatalogGuardV2.Utc(committedAtUtc, "committedAtUtc");
    }

    public string ParentOperationStableSyncId { get; }
    public string LifecycleOperationStableSyncId { get; }
    public string CloudReceiptStableSyncId { get; }
    public string ParentCommandType { get; }
    public string OrderStableSyncId { get; }
    public string OrderItemStableSyncId { get; }
    public string Action { get; }
    public long PreviousLifecycleVersion { get; }
    public long ResultingLifecycleVersion { get; }
    public string KernelResultSha256 { get; }
    public string CanonicalReceiptResultSha256 { get; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CanonicalEffectSha256 { get; }

    /// <summary>
    /// Serialization of the commit timestamp goes through the shared canonical UTC converter
    /// instead of the default DateTimeOffset handling.
    /// </summary>
    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset CommittedAtUtc { get; }
}
