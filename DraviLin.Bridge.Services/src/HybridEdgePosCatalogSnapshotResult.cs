/*
 * Carries the outcome of acquiring a POS catalog snapshot. The result is either an available
 * snapshot with its acquisition metadata, or an unavailable result that holds only a reason code.
 * The private constructor leaves Available and Unavailable as the only ways to build one.
 * Available checks that the generation id is a lowercase SHA-256 hex string and that the ETag is
 * that id in quotes, and downgrades to an integrity failure otherwise. ToString keeps identifying
 * values out of text output.
 */
namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosCatalogSnapshotResult
{
    /// <summary>
    /// Unavailable accepts only the four failure codes, so AvailableReason can only come from
    /// Available.
    /// </summary>
    internal const string AvailableReason = "edge_pos_catalog_available";
    internal const string AcquisitionUnavailableReason =
        "edge_pos_catalog_acquisition_unavailable";
    internal const string IntegrityInvalidReason = "edge_pos_catalog_integrity_invalid";
    internal const string ScopeInvalidReason = "edge_pos_catalog_scope_invalid";
    internal const string PayloadInvalidReason = "edge_pos_catalog_payload_invalid";

    private HybridEdgePosCatalogSnapshotResult(
        bool isAvailable,
        string reason,
        DraviLin.PosKernel.PosCatalogSnapshot? snapshot,
        HybridEdgeBundleAcquisitionSource? source,
        HybridEdgeBundleFreshness? freshness,
        string? eTag,
        string? snapshotVersion,
        string? generationId,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation)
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
    }

    internal bool IsAvailable { get; }
    internal string Reason { get; }
    internal DraviLin.PosKernel.PosCatalogSnapshot? Snapshot { get; }
    internal HybridEdgeBundleAcquisitionSource? Source { get; }
    internal HybridEdgeBundleFreshness? Freshness { get; }
    internal string? ETag { get; }
    internal string? SnapshotVersion { get; }
    internal string? GenerationId { get; }
    internal HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation { get; }

    internal static HybridEdgePosCatalogSnapshotResult Available(
        DraviLin.PosKernel.PosCatalogSnapshot snapshot,
        HybridEdgeBundleAcquisitionSource source,
        HybridEdgeBundleFreshness freshness,
        string eTag,
        string snapshotVersion,
        string generationId,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation)
    {
        // A missing snapshot, ETag or snapshot version throws. A malformed generation id or a
        // mismatched ETag returns an unavailable result instead.
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(eTag);
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshotVersion);
        // If generationId is 64 lowercase hex characters h, the ETag must be exactly 66
        // characters: a quote, h, then a quote. An unquoted or W/-prefixed ETag fails.
        if (!IsLowercaseSha256(generationId)
            || !string.Equals(eTag, $"\"{generationId}\"", StringComparison.Ordinal))
        {
            return Unavailable(IntegrityInvalidReason);
        }
        return new HybridEdgePosCatalogSnapshotResult(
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

    internal static HybridEdgePosCatalogSnapshotResult Unavailable(string reason)
    {
        // Any other string, including AvailableReason, throws rather than producing an unavailable
        // result.
        if (reason is not (AcquisitionUnavailableReason or IntegrityInvalidReason
            or ScopeInvalidReason or PayloadInvalidReason))
        {
            throw new ArgumentOutOfRangeException(
                nameof(reason),
                "The POS catalog provider reason is not allowlisted.");
        }
        // Every metadata field is null on this path, so a consumer must check IsAvailable before
        // reading Snapshot.
        return new HybridEdgePosCatalogSnapshotResult(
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
    /// ETag, GenerationId, Snapshot and PrincipalLeaseRotation are replaced by placeholders.
    /// Reason, source, freshness and snapshot version are printed as they are.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgePosCatalogSnapshotResult)} {{ " +
        $"IsAvailable = {IsAvailable}, Reason = {Reason}, " +
        $"Source = {Source}, Freshness = {Freshness}, " +
        $"ETag = [PROTECTED], SnapshotVersion = {SnapshotVersion}, " +
        "GenerationId = [PROTECTED], Snapshot = [PROTECTED], " +
        "PrincipalLeaseRotation = [REDACTED] }";

    /// <summary>
    /// Applies the same rule as the overlay's hash check: exactly 64 characters, using only digits
    /// and a through f.
    /// </summary>
    private static bool IsLowercaseSha256(string? value)
        => value is { Length: 64 } &&
           value.All(static character =>
               character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
