/*
 * Builds and checks the canonical payload of an aggregate-overlay inclusion bundle: a scope, a UTC
 * capture time, 1 to 32 operations and optional canonical order heads. Constructors validate and
 * normalise, sorting operations by OperationId and heads by id then SyncId, so equal content
 * yields the same bytes from PosSignedPaymentPayloadCanonicalizerV1 and the same SHA-256 hex. Each
 * order head must match an included "order" operation and be at least its resulting version. The
 * validator caps the input size, hands business id, user-scope digest and role version to the
 * generic bundle parser through selectors, and compares the remaining scope fields itself.
 */
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using DraviLin.Determinism;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Pairs an open order with a positive canonical id and optional contacts; Disallow makes
/// deserialisation fail on any unknown JSON member.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosAggregateOverlayCanonicalOrderHeadV1
{
    [JsonConstructor]
    public PosAggregateOverlayCanonicalOrderHeadV1(
        int canonicalOrderId,
        PosFloorOpenOrderV2 order,
        PosFloorCustomerContactsV1? customerContacts = null)
    {
        if (canonicalOrderId <= 0) throw new ArgumentOutOfRangeException(nameof(canonicalOrderId));
        Order = order ?? throw new ArgumentNullException(nameof(order));
        // Every contact's OrderSyncId must equal the order's SyncId, so a head cannot carry
        // contacts of another order.
        if (customerContacts is not null && customerContacts.Items.Any(contact =>
                !string.Equals(contact.OrderSyncId, order.SyncId, StringComparison.Ordinal)))
            throw new ArgumentException(
                "Canonical order-head contacts must belong to its order.",
                nameof(customerContacts));
        CanonicalOrderId = canonicalOrderId;
        CustomerContacts = customerContacts;
    }

    public int CanonicalOrderId { get; }
    public PosFloorOpenOrderV2 Order { get; }

    /// <summary>
    /// Null contacts are left out of the JSON rather than written as null, so a head without
    /// contacts adds no member to its canonical bytes.
    /// </summary>
    [JsonInclude]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PosFloorCustomerContactsV1? CustomerContacts { get; }

    public byte[] GetCanonicalJsonUtf8() =>
        PosSignedPaymentPayloadCanonicalizerV1.Serialize(this);

    public string ComputeCanonicalSha256() =>
        CanonicalJsonV1.ComputeSha256Hex(GetCanonicalJsonUtf8());
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosAggregateOverlayCanonicalInclusionPayloadV1
{
    [JsonConstructor]
    public PosAggregateOverlayCanonicalInclusionPayloadV1(
        int contractVersion,
        string bundleType,
        PosAggregateOverlayCanonicalInclusionScopeV1 scope,
        DateTimeOffset capturedAtUtc,
        ImmutableArray<PosAggregateOverlayCanonicalInclusionOperationV1> operations,
        ImmutableArray<PosAggregateOverlayCanonicalOrderHeadV1>? canonicalOrderHeads = null)
    {
        // The version and bundle type are checked although the properties return constants, so
        // JSON with another version or type fails here; a default array or an operation count
        // outside 1 to 32 also fails.
        if (contractVersion != 1 ||
            !string.Equals(bundleType, "pos-aggregate-overlay-canonical-inclusion-v1", StringComparison.Ordinal) ||
            scope is null || operations.IsDefault ||
            operations.Length is <= 0 or > 32)
            throw new ArgumentException("The inclusion payload is invalid.");
        Scope = scope;
        CapturedAtUtc = Guard.Utc(capturedAtUtc, nameof(capturedAtUtc));
        // Ordinal sorting makes the canonical bytes independent of the order in which operations
        // were supplied; duplicate ids are then detected on the sorted list.
        Operations = operations.OrderBy(value => value.OperationId, StringComparer.Ordinal).ToImmutableArray();
        if (Operations.Select(value => value.OperationId).Distinct(StringComparer.Ordinal).Count() != Operations.Length)
            throw new ArgumentException("Inclusion operations are ambiguous.");
        CanonicalOrderHeads = NormalizeCanonicalOrderHeads(canonicalOrderHeads, Operations);
    }

    /// <summary>
    /// Convenience constructor that supplies the only accepted version and bundle type.
    /// </summary>
    public PosAggregateOverlayCanonicalInclusionPayloadV1(
        PosAggregateOverlayCanonicalInclusionScopeV1 scope,
        DateTimeOffset capturedAtUtc,
        ImmutableArray<PosAggregateOverlayCanonicalInclusionOperationV1> operations,
        ImmutableArray<PosAggregateOverlayCanonicalOrderHeadV1>? canonicalOrderHeads = null)
        : this(1, "pos-aggregate-overlay-canonical-inclusion-v1", scope, capturedAtUtc, operations, canonicalOrderHeads)
    {
    }

    /// <summary>
    /// Constants are safe to serialise here because the constructor has already required the
    /// incoming values to equal them.
    /// </summary>
    public int ContractVersion => 1;
    public string BundleType => "pos-aggregate-overlay-canonical-inclusion-v1";
    public PosAggregateOverlayCanonicalInclusionScopeV1 Scope { get; }
    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset CapturedAtUtc { get; }

    [JsonInclude]
    public ImmutableArray<PosAggregateOverlayCanonicalInclusionOperationV1> Operations { get; }

    [JsonInclude]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImmutableArray<PosAggregateOverlayCanonicalOrderHeadV1>? CanonicalOrderHeads { get; }

    public byte[] GetCanonicalJsonUtf8()
    {
        var canonical = PosSignedPaymentPayloadCanonicalizerV1.Serialize(this);
        // 4194304 bytes is 4 MiB, the same limit the validator applies to incoming bytes.
        if (canonical.Length > 4194304)
            throw new InvalidDataException("The inclusion payload is oversized.");
        return canonical;
    }

    public string ComputeCanonicalSha256() => CanonicalJsonV1.ComputeSha256Hex(GetCanonicalJsonUtf8());

    private static ImmutableArray<PosAggregateOverlayCanonicalOrderHeadV1>? NormalizeCanonicalOrderHeads(
        ImmutableArray<PosAggregateOverlayCanonicalOrderHeadV1>? canonicalOrderHeads,
        ImmutableArray<PosAggregateOverlayCanonicalInclusionOperationV1> operations)
    {
        // Null and empty both become null, which WhenWritingNull then omits, so the two inputs
        // serialise identically.
        if (canonicalOrderHeads is null || canonicalOrderHeads.Value.IsDefaultOrEmpty)
            return null;
        var heads = canonicalOrderHeads.Value;
        if (heads.Length > 32 ||
            heads.Any(value => value is null))
            throw new ArgumentException(
                "Canonical order heads are invalid.",
                nameof(canonicalOrderHeads));

        var ordered = heads
            .OrderBy(value => value.CanonicalOrderId)
            .ThenBy(value => value.Order.SyncId, StringComparer.Ordinal)
            .ToImmutableArray();
        // CanonicalOrderId and SyncId must each be unique across all heads.
        if (ordered.Select(value => value.CanonicalOrderId).Distinct().Count() != ordered.Length ||
            ordered.Select(value => value.Order.SyncId).Distinct(StringComparer.Ordinal).Count() != ordered.Length)
            throw new ArgumentException(
                "Canonical order heads are ambiguous.",
                nameof(canonicalOrderHeads));

        // Maps each order SyncId among "order" operations to its highest
        // ResultingPrimaryAggregateVersion. Example: operations for order A ending at versions 3
        // and 5 give A to 5; a head for A at version 4 throws, at 5 or 6 passes, and a head for an
        // order without an operation throws.
        var requiredVersions = operations
            .Where(value => string.Equals(
                value.PrimaryAggregateType, "order", StringComparison.Ordinal))
            .GroupBy(value => value.PrimaryAggregateId, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.Max(value => value.ResultingPrimaryAggregateVersion),
                StringComparer.Ordinal);
        if (ordered.Any(head =>
                !requiredVersions.TryGetValue(head.Order.SyncId, out var requiredVersion) ||
                head.Order.Version < requiredVersion))
            throw new ArgumentException(
                "A canonical order head is not bound to its included operation.",
                nameof(canonicalOrderHeads));

        return ordered;
    }
}

/// <summary>
/// Turns received canonical bytes into a payload and checks that its scope matches the caller's
/// expected identity.
/// </summary>
public static class PosAggregateOverlayCanonicalInclusionPayloadValidatorV1
{
    public static PosAggregateOverlayCanonicalInclusionPayloadV1 ParseAndValidate(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int expectedBusinessId,
        long? expectedBranchId,
        string? expectedNodeId,
        string? expectedLocalDeviceId,
        string? expectedCloudBridgeDeviceId,
        string expectedUserId,
        string expectedUserScopeSha256,
        int expectedRoleVersion)
    {
        // The size is rejected before any parsing, using the same 4 MiB limit as serialisation.
        if (canonicalUtf8Json.IsEmpty ||
            canonicalUtf8Json.Length > 4194304)
            throw new ArgumentOutOfRangeException(nameof(canonicalUtf8Json));
        var parsed = PosBundlePayloadParserV1.ParseAndValidate<PosAggregateOverlayCanonicalInclusionPayloadV1>(
            canonicalUtf8Json, expectedBusinessId, expectedUserScopeSha256, expectedRoleVersion,
            value => value.Scope.BusinessId, value => value.Scope.UserScopeSha256,
            value => value.Scope.RoleVersion);
        var scope = parsed.Scope;
        // Null expectations must meet null scope fields: two nulls compare equal for both long?
        // and string.Equals, so a scope carrying a node id fails when none is expected.
        if (scope.BranchId != expectedBranchId ||
            !string.Equals(scope.NodeId, expectedNodeId, StringComparison.Ordinal) ||
            !string.Equals(scope.LocalDeviceId, expectedLocalDeviceId, StringComparison.Ordinal) ||
            !string.Equals(scope.CloudBridgeDeviceId, expectedCloudBridgeDeviceId, StringComparison.Ordinal) ||
            !string.Equals(scope.UserId, expectedUserId, StringComparison.Ordinal))
            throw new InvalidDataException("The inclusion payload scope is invalid.");
        return parsed;
    }
}
