/*
 * Records how one order item lifecycle step, run under a parent operation, was included in a POS
 * aggregate overlay, as an immutable record validated entirely in its constructor. The lifecycle
 * version check runs first. Then the identifiers, command type, action, both result hashes and the
 * commit time go through Guard helpers, whose results are stored. An optional effect hash is
 * validated only when present and is left out of serialized JSON when null.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosAggregateOverlayInventoryLineageV1
{
    [JsonConstructor]
    public PosAggregateOverlayInventoryLineageV1(
        string parentOperationId,
        string lifecycleOperationId,
        string canonicalOperationReceiptId,
        string parentCommandType,
        string orderId,
        string orderItemId,
        string action,
        long previousLifecycleVersion,
        long resultingLifecycleVersion,
        string childKernelResultSha256,
        string parentCanonicalResultSha256,
        DateTimeOffset committedAtUtc,
        string? canonicalEffectSha256 = null)
    {
        // Unlike the cash lineage, a previous version of 0 is allowed, so the first step is 0 to
        // 1; a previous version of 7 requires a resulting version of 8.
        if (previousLifecycleVersion < 0 ||
            resultingLifecycleVersion != previousLifecycleVersion + 1)
        {
            throw new ArgumentException(
                "The inventory inclusion lineage is invalid.");
        }

        ParentOperationId = Guard.Guid(
            parentOperationId,
            "parentOperationId");
        LifecycleOperationId = Guard.Guid(
            lifecycleOperationId,
            "lifecycleOperationId");
        CanonicalOperationReceiptId = Guard.Guid(
            canonicalOperationReceiptId,
            "canonicalOperationReceiptId");
        // The command type and action go through Guard.Identity with the argument 80, while the
        // ids go through Guard.Guid.
        ParentCommandType = Guard.Identity(
            parentCommandType,
            80,
            "parentCommandType");
        // OrderId is a string here and passes the Guid guard, unlike the integer OrderId of the
        // cash lineage.
        OrderId = Guard.Guid(orderId, "orderId");
        OrderItemId = Guard.Guid(orderItemId, "orderItemId");
        Action = Guard.Identity(action, 80, "action");

        PreviousLifecycleVersion = previousLifecycleVersion;
        ResultingLifecycleVersion = resultingLifecycleVersion;

        ChildKernelResultSha256 = Guard.Sha(
            childKernelResultSha256,
            "childKernelResultSha256");

        ParentCanonicalResultSha256 = Guard.Sha(
            parentCanonicalResultSha256,
            "parentCanonicalResultSha256");

        CommittedAtUtc = Guard.Utc(
            committedAtUtc,
            "committedAtUtc");

        // A null effect hash skips Guard.Sha and stays null, so a JSON payload that omits it
        // deserializes through the default parameter value.
        CanonicalEffectSha256 = canonicalEffectSha256 is null
            ? null
            : Guard.Sha(
                canonicalEffectSha256,
                "canonicalEffectSha256");
    }

    public string ParentOperationId { get; }

    public string LifecycleOperationId { get; }

    public string CanonicalOperationReceiptId { get; }

    public string ParentCommandType { get; }

    public string OrderId { get; }

    public string OrderItemId { get; }

    public string Action { get; }

    public long PreviousLifecycleVersion { get; }

    public long ResultingLifecycleVersion { get; }

    public string ChildKernelResultSha256 { get; }

    public string ParentCanonicalResultSha256 { get; }

    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset CommittedAtUtc { get; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CanonicalEffectSha256 { get; }
}
