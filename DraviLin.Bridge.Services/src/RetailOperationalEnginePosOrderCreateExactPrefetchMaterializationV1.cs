/*
 * Immutable records describe a point-of-sale order-create prefetch: the request pins an operation
 * to a catalog snapshot, and the result reports readiness plus optional expiry, warmup intents and
 * cash-shift data.
 */
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// JsonIgnore keeps the order-create warmup intent and cash-shift snapshot out of System.Text.Json
/// output for this result.
/// </summary>
internal sealed record HybridEdgePosOrderCreatePrefetchResultV2(
    bool Ready,
    string Reason,
    DateTimeOffset? ExpiresAtUtc = null,
    DateTimeOffset? CommandNotBeforeUtc = null,
    string? PreparedGenerationContextId = null,
    HybridEdgePosOrderRefundCapabilityWarmupIntentV2? WarmupIntent = null,
    [property: JsonIgnore]
    HybridEdgePosOrderCreateWarmupIntentV2? OrderCreateWarmupIntent = null,
    [property: JsonIgnore]
    HybridEdgeBundleAcquisitionResult? CashShiftSnapshot = null,
    HybridEdgeCurrentCashShiftState? CurrentCashShift = null);

internal sealed record HybridEdgePosOrderRefundCapabilityWarmupIntentV2(
    HybridEdgeOfflineCapabilityLeaseAcquisitionRequest LeaseRequest,
    HybridEdgeOfflineCapabilityLeaseStateIdentityV2 Identity,
    HybridEdgePosCommandDescriptorV2 Descriptor);

internal sealed record HybridEdgePosOrderCreateWarmupIntentV2(
    HybridEdgeOperationIntakeRequestV2 Operation,
    HybridEdgePosOrderCreateCatalogSnapshotPinV1 CatalogSnapshotPin);

internal sealed record HybridEdgePosOrderCreateCatalogSnapshotPinV1(
    string GenerationId,
    string SnapshotVersion,
    string PayloadSha256)
{
    /// <summary>
    /// True only when both hashes are canonical and the version has 1 to 256 characters, no
    /// surrounding whitespace and no control characters; for example "v1 " fails the Trim
    /// comparison.
    /// </summary>
    internal bool IsCanonical =>
        IsCanonicalSha256(GenerationId)
        && IsCanonicalSha256(PayloadSha256)
        && SnapshotVersion is { Length: > 0 and <= 256 }
        && string.Equals(SnapshotVersion, SnapshotVersion.Trim(), StringComparison.Ordinal)
        && !SnapshotVersion.Any(char.IsControl);

    /// <summary>
    /// Needs exactly 64 characters, each 0-9 or a-f, so uppercase hex or null returns false.
    /// </summary>
    private static bool IsCanonicalSha256(string? value) =>
        value is { Length: 64 } && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
}

internal sealed record HybridEdgePosOrderCreateExactPrefetchRequestV2(
    HybridEdgeOperationIntakeRequestV2 Operation,
    HybridEdgePosOrderCreateCatalogSnapshotPinV1 CatalogSnapshotPin,
    bool PreferLocalCache = false,
    bool? AllowCloudFallback = null);
