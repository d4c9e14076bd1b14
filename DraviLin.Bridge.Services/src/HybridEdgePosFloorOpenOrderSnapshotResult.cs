/*
 * Immutable outcome objects for acquiring POS floor snapshots, one for open orders and one for
 * item cancellation. Instances are created only through static factories. Available-style
 * factories require a generation id of 64 lowercase hex characters and an ETag equal to that id
 * wrapped in double quotes; on a mismatch they return an integrity-invalid Unavailable result
 * instead of throwing. Unavailable accepts only its class's listed failure reasons, leaves every
 * data field null, and throws for any other reason string. ToString masks the ETag, snapshot and
 * lease rotation so that logging a result does not expose them.
 */
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

#pragma warning disable S3427
/// <summary>
/// Outcome of acquiring an open-order snapshot. When available, the snapshot may be absent
/// (AvailableWithoutTarget), but the generation id and payload hash are always set.
/// </summary>
internal sealed class HybridEdgePosFloorOpenOrderSnapshotResult
{
    /// <summary>
    /// Unavailable accepts only the four failure reasons below; AvailableReason is set only by the
    /// available factories.
    /// </summary>
    internal const string AvailableReason = "edge_pos_floor_available";
    internal const string AcquisitionUnavailableReason = "edge_pos_floor_acquisition_unavailable";
    internal const string IntegrityInvalidReason = "edge_pos_floor_integrity_invalid";
    internal const string ScopeInvalidReason = "edge_pos_floor_scope_invalid";
    internal const string PayloadInvalidReason = "edge_pos_floor_payload_invalid";

    private HybridEdgePosFloorOpenOrderSnapshotResult(
        bool isAvailable,
        string reason,
        PosOpenOrderSnapshot? snapshot,
        HybridEdgeBundleAcquisitionSource? source,
        HybridEdgeBundleFreshness? freshness,
        string? eTag,
        string? snapshotVersion,
        string? generationId,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation,
        string? payloadSha256 = null)
    {
        IsAvailable = isAvailable;
        Reason = reason;
        Snapshot = snapshot;
        Source = source;
        Freshness = freshness;
        ETag = eTag;
        SnapshotVersion = snapshotVersion;
        GenerationId = generationId;
        PrincipalLeaseRotation = principalLeaseRotation;
        // When no hash is passed, the snapshot's own SnapshotHash is used. Available relies on
        // this, and AvailableWithoutTarget passes its hash explicitly.
        PayloadSha256 = payloadSha256 ?? snapshot?.SnapshotHash;
    }

    internal bool IsAvailable { get; }
    internal string Reason { get; }
    internal PosOpenOrderSnapshot? Snapshot { get; }
    internal HybridEdgeBundleAcquisitionSource? Source { get; }
    internal HybridEdgeBundleFreshness? Freshness { get; }
    internal string? ETag { get; }
    internal string? SnapshotVersion { get; }
    internal string? GenerationId { get; }
    internal string? PayloadSha256 { get; }
    internal HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation { get; }

    /// <summary>
    /// A null or blank ETag or version throws. A malformed generation id or an ETag mismatch
    /// instead yields an integrity-invalid result. For example, with a 64-hex id "ab…", only the
    /// exact string "\"ab…\"" matches; the unquoted id or a W/ prefixed value does not.
    /// </summary>
    internal static HybridEdgePosFloorOpenOrderSnapshotResult Available(
        PosOpenOrderSnapshot snapshot,
        HybridEdgeBundleAcquisitionSource source,
        HybridEdgeBundleFreshness freshness,
        string eTag,
        string snapshotVersion,
        string generationId,
        HybridEdgePrincipalLeaseRotation principalLeaseRotation)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(eTag);
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshotVersion);
        if (!IsLowercaseSha256(generationId) ||
            !string.Equals(eTag, "\"" + generationId + "\"", StringComparison.Ordinal))
        {
            return Unavailable(IntegrityInvalidReason);
        }
        return new HybridEdgePosFloorOpenOrderSnapshotResult(
            true,
            AvailableReason,
            snapshot,
            source,
            freshness,
            eTag,
            snapshotVersion,
            generationId,
            principalLeaseRotation);
    }

    /// <summary>
    /// No snapshot is stored. Unlike Available, every bad input here, including a null ETag or a
    /// blank version, returns integrity-invalid rather than throwing. The ETag is compared with
    /// ordinal string equality.
    /// </summary>
    internal static HybridEdgePosFloorOpenOrderSnapshotResult AvailableWithoutTarget(
        HybridEdgeBundleAcquisitionSource source,
        HybridEdgeBundleFreshness freshness,
        string eTag,
        string snapshotVersion,
        string generationId,
        string payloadSha256,
        HybridEdgePrincipalLeaseRotation rotation)
    {
        if (!IsLowercaseSha256(generationId) || !IsLowercaseSha256(payloadSha256) ||
            eTag != "\"" + generationId + "\"" || string.IsNullOrWhiteSpace(snapshotVersion))
        {
            return Unavailable(IntegrityInvalidReason);
        }
        return new(true, AvailableReason, null, source, freshness, eTag,
            snapshotVersion, generationId, rotation, payloadSha256);
    }

    internal static HybridEdgePosFloorOpenOrderSnapshotResult Unavailable(string reason)
    {
        // A constant pattern compares string contents, so any reason outside the four listed
        // throws, including AvailableReason.
        if (reason is not AcquisitionUnavailableReason and
            not IntegrityInvalidReason and
            not ScopeInvalidReason and
            not PayloadInvalidReason)
        {
            throw new ArgumentOutOfRangeException(
                nameof(reason),
                "The POS floor provider reason is not allowlisted.");
        }

        return new HybridEdgePosFloorOpenOrderSnapshotResult(
            false,
            reason,
            null,
            null,
            null,
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Reason, source, freshness and snapshot version are printed as is; the other values are
    /// masked.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgePosFloorOpenOrderSnapshotResult)} {{ " +
        $"IsAvailable = {IsAvailable}, Reason = {Reason}, " +
        $"Source = {Source}, Freshness = {Freshness}, " +
        "ETag = [PROTECTED], SnapshotVersion = " +
        $"{SnapshotVersion}, GenerationId = [PROTECTED], " +
        "Snapshot = [PROTECTED], PrincipalLeaseRotation = [REDACTED] }";

    /// <summary>
    /// Exactly 64 characters in 0-9 or a-f. Upper-case hex and null both fail.
    /// </summary>
    private static bool IsLowercaseSha256(string? value) =>
        value is { Length: 64 } &&
        value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
}

/// <summary>
/// Item-cancel counterpart that adds HasTargetOrder. A signed bundle with no target order is still
/// available, but it carries TargetAbsentReason and no snapshot.
/// </summary>
internal sealed class HybridEdgePosFloorOrderItemCancelSnapshotResult
{
    internal const string AvailableReason = "edge_pos_floor_v2_item_cancel_available";
    /// <summary>
    /// Produced only by AvailableWithoutTarget. Unavailable does not accept it, so an absent target
    /// can never be reported as unavailable.
    /// </summary>
    internal const string TargetAbsentReason = "edge_pos_floor_v2_item_cancel_target_absent";
    internal const string AcquisitionUnavailableReason = "edge_pos_floor_v2_item_cancel_acquisition_unavailable";
    internal const string IntegrityInvalidReason = "edge_pos_floor_v2_item_cancel_integrity_invalid";
    internal const string ScopeInvalidReason = "edge_pos_floor_v2_item_cancel_scope_invalid";
    internal const string PayloadInvalidReason = "edge_pos_floor_v2_item_cancel_payload_invalid";

    private HybridEdgePosFloorOrderItemCancelSnapshotResult(
        bool isAvailable,
        bool hasTargetOrder,
        string reason,
        PosOrderItemCancelSnapshot? snapshot,
        HybridEdgeBundleAcquisitionSource? source,
        HybridEdgeBundleFreshness? freshness,
        string? eTag,
        string? snapshotVersion,
        string? generationId,
        string? payloadSha256,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation)
    {
        IsAvailable = isAvailable;
        HasTargetOrder = hasTargetOrder;
        Reason = reason;
        Snapshot = snapshot;
        Source = source;
        Freshness = freshness;
        ETag = eTag;
        SnapshotVersion = snapshotVersion;
        GenerationId = generationId;
        PayloadSha256 = payloadSha256;
        PrincipalLeaseRotation = principalLeaseRotation;
    }

    internal bool IsAvailable { get; }
    internal bool HasTargetOrder { get; }
    internal string Reason { get; }
    internal PosOrderItemCancelSnapshot? Snapshot { get; }
    internal HybridEdgeBundleAcquisitionSource? Source { get; }
    internal HybridEdgeBundleFreshness? Freshness { get; }
    internal string? ETag { get; }
    internal string? SnapshotVersion { get; }
    internal string? GenerationId { get; }
    internal string? PayloadSha256 { get; }
    internal HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation { get; }
    /// <summary>
    /// The only mutable member. It stays null until WithSignedOrderReader sets it after
    /// construction.
    /// </summary>
    internal Func<string, PosOrderItemCancelSnapshot?>? ReadSignedOrder { get; private set; }

    /// <summary>
    /// Mutates this instance and returns it for chaining. A null reader throws.
    /// </summary>
    internal HybridEdgePosFloorOrderItemCancelSnapshotResult WithSignedOrderReader(
        Func<string, PosOrderItemCancelSnapshot?> reader)
    {
        ReadSignedOrder = reader ?? throw new ArgumentNullException(nameof(reader));
        return this;
    }

    /// <summary>
    /// The payload hash is taken from the snapshot's SnapshotHash, and HasTargetOrder is true.
    /// </summary>
    internal static HybridEdgePosFloorOrderItemCancelSnapshotResult Available(
        PosOrderItemCancelSnapshot snapshot,
        HybridEdgeBundleAcquisitionSource source,
        HybridEdgeBundleFreshness freshness,
        string eTag,
        string snapshotVersion,
        string generationId,
        HybridEdgePrincipalLeaseRotation principalLeaseRotation)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(eTag);
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshotVersion);
        if (!IsLowercaseSha256(generationId) ||
            !string.Equals(eTag, "\"" + generationId + "\"", StringComparison.Ordinal))
        {
            return Unavailable(IntegrityInvalidReason);
        }
        return new HybridEdgePosFloorOrderItemCancelSnapshotResult(
            true,
            true,
            AvailableReason,
            snapshot,
            source,
            freshness,
            eTag,
            snapshotVersion,
            generationId,
            snapshot.SnapshotHash,
            principalLeaseRotation);
    }

    /// <summary>
    /// Unlike the open-order version, a blank ETag or version throws here before the hash and ETag
    /// checks. The payload hash must be 64 lowercase hex characters because no snapshot supplies
    /// one.
    /// </summary>
    internal static HybridEdgePosFloorOrderItemCancelSnapshotResult AvailableWithoutTarget(
        HybridEdgeBundleAcquisitionSource source,
        HybridEdgeBundleFreshness freshness,
        string eTag,
        string snapshotVersion,
        string generationId,
        string payloadSha256,
        HybridEdgePrincipalLeaseRotation principalLeaseRotation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eTag);
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshotVersion);
        if (!IsLowercaseSha256(generationId) ||
            !IsLowercaseSha256(payloadSha256) ||
            !string.Equals(eTag, "\"" + generationId + "\"", StringComparison.Ordinal))
        {
            return Unavailable(IntegrityInvalidReason);
        }
        return new HybridEdgePosFloorOrderItemCancelSnapshotResult(
            true,
            false,
            TargetAbsentReason,
            null,
            source,
            freshness,
            eTag,
            snapshotVersion,
            generationId,
            payloadSha256,
            principalLeaseRotation);
    }

    internal static HybridEdgePosFloorOrderItemCancelSnapshotResult Unavailable(
        string reason)
    {
        // Only the four failure reasons pass; AvailableReason and TargetAbsentReason throw.
        if (reason is not AcquisitionUnavailableReason and
            not IntegrityInvalidReason and
            not ScopeInvalidReason and
            not PayloadInvalidReason)
        {
            throw new ArgumentOutOfRangeException(
                nameof(reason),
                "The POS floor-v2 item-cancel provider reason is not allowlisted.");
        }
        return new HybridEdgePosFloorOrderItemCancelSnapshotResult(
            false,
            false,
            reason,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Snapshot version and generation id are left out; the ETag, payload hash, snapshot and
    /// rotation are masked.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgePosFloorOrderItemCancelSnapshotResult)} {{ " +
        $"IsAvailable = {IsAvailable}, Reason = {Reason}, " +
        $"Source = {Source}, Freshness = {Freshness}, " +
        "ETag = [PROTECTED], PayloadSha256 = [PROTECTED], " +
        $"Snapshot = [PROTECTED], PrincipalLeaseRotation = [REDACTED] }}";

    /// <summary>
    /// Exactly 64 characters in 0-9 or a-f; null and upper-case values fail.
    /// </summary>
    private static bool IsLowercaseSha256(string? value) =>
        value is { Length: 64 } &&
        value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
#pragma warning restore S3427
