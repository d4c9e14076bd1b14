/*
 * Fetches the "pos-floor-v2" bundle through a local acquisition service and turns it into a
 * per-order note snapshot, or into a failure result with a fixed reason code. The three public
 * entry points differ only in the acquisition mode they request: normal, cache-only or forced
 * refresh. Each response goes through checks in a set order: availability, then envelope and
 * metadata integrity, then scope, then payload mapping. Each failed stage maps to its own reason.
 * The result record validates generation id and ETag again before it reports success. Decoded
 * payload bytes are wiped whatever the outcome.
 */
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Immutable outcome of one acquisition. When IsAvailable is false, only Reason is populated and
/// every other reference member is null.
/// </summary>
internal sealed record HybridEdgePosOrderNoteBundleSnapshotResult
{
    /// <summary>
    /// The only success reason; Unavailable refuses it, so a false IsAvailable is never paired with
    /// it.
    /// </summary>
    internal const string AvailableReason = "edge_pos_order_note_floor_available";
    internal const string AcquisitionUnavailableReason = "edge_pos_order_note_floor_acquisition_unavailable";
    internal const string IntegrityInvalidReason = "edge_pos_order_note_floor_integrity_invalid";
    internal const string ScopeInvalidReason = "edge_pos_order_note_floor_scope_invalid";
    internal const string OrderNotFoundReason = "edge_pos_order_note_floor_order_not_found";
    internal const string PayloadInvalidReason = "edge_pos_order_note_floor_payload_invalid";

    public HybridEdgePosOrderNoteBundleSnapshotResult(
        bool IsAvailable,
        string Reason,
        global::DraviLin.PosKernel.PosOrderNoteSnapshot Snapshot,
        HybridEdgeBundleAcquisitionSource? Source,
        HybridEdgeBundleFreshness? Freshness,
        string ETag,
        string SnapshotVersion,
        string GenerationId,
        HybridEdgePrincipalLeaseRotation PrincipalLeaseRotation,
        string? SourcePayloadSha256 = null)
    {
        this.IsAvailable = IsAvailable;
        this.Reason = Reason;
        this.Snapshot = Snapshot;
        this.Source = Source;
        this.Freshness = Freshness;
        this.ETag = ETag;
        this.SnapshotVersion = SnapshotVersion;
        this.GenerationId = GenerationId;
        this.PrincipalLeaseRotation = PrincipalLeaseRotation;
        this.SourcePayloadSha256 = SourcePayloadSha256;
    }

    public bool IsAvailable { get; init; }
    public string Reason { get; init; }
    public global::DraviLin.PosKernel.PosOrderNoteSnapshot Snapshot { get; init; }
    public HybridEdgeBundleAcquisitionSource? Source { get; init; }
    public HybridEdgeBundleFreshness? Freshness { get; init; }
    public string ETag { get; init; }
    public string SnapshotVersion { get; init; }
    public string GenerationId { get; init; }
    public HybridEdgePrincipalLeaseRotation PrincipalLeaseRotation { get; init; }
    public string? SourcePayloadSha256 { get; init; }

    /// <summary>Exact authority bytes digest, independent of protected snapshot wiping.</summary>
    internal string? PayloadSha256 => SourcePayloadSha256 ?? Snapshot?.SnapshotHash;

    /// <summary>
    /// Success can still downgrade to an integrity failure. The generation id must be 64 lowercase
    /// hex characters and the ETag must be that id wrapped in double quotes. For example, id "ab…"
    /// (64 chars) requires ETag "\"ab…\"". SnapshotVersion must be non-blank. SourcePayloadSha256
    /// is left null here, so PayloadSha256 falls back to the snapshot's own hash.
    /// </summary>
    internal static HybridEdgePosOrderNoteBundleSnapshotResult Available(
        global::DraviLin.PosKernel.PosOrderNoteSnapshot snapshot,
        HybridEdgeBundleAcquisitionSource source,
        HybridEdgeBundleFreshness freshness,
        string eTag,
        string snapshotVersion,
        string generationId,
        HybridEdgePrincipalLeaseRotation rotation)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!IsSha(generationId) ||
            !string.Equals(eTag, $"\"{generationId}\"", StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(snapshotVersion))
        {
            return Unavailable(IntegrityInvalidReason);
        }

        return new HybridEdgePosOrderNoteBundleSnapshotResult(
            true,
            AvailableReason,
            snapshot,
            source,
            freshness,
            eTag,
            snapshotVersion,
            generationId,
            rotation);
    }

    /// <summary>
    /// Accepts only the five failure reasons; any other string, including AvailableReason, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    internal static HybridEdgePosOrderNoteBundleSnapshotResult Unavailable(string reason)
    {
        if (reason is not (
            AcquisitionUnavailableReason or
            IntegrityInvalidReason or
            ScopeInvalidReason or
            OrderNotFoundReason or
            PayloadInvalidReason))
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }

        // Snapshot and SourcePayloadSha256 are null here, so PayloadSha256 is also null for every
        // unavailable result.
        return new HybridEdgePosOrderNoteBundleSnapshotResult(
            false,
            reason,
            null!,
            null,
            null,
            null!,
            null!,
            null!,
            null!,
            null!);
    }

    /// <summary>
    /// Yields all ten constructor values in constructor order, so positional deconstruction matches
    /// the constructor.
    /// </summary>
    public void Deconstruct(
        out bool IsAvailable,
        out string Reason,
        out global::DraviLin.PosKernel.PosOrderNoteSnapshot Snapshot,
        out HybridEdgeBundleAcquisitionSource? Source,
        out HybridEdgeBundleFreshness? Freshness,
        out string ETag,
        out string SnapshotVersion,
        out string GenerationId,
        out HybridEdgePrincipalLeaseRotation PrincipalLeaseRotation,
        out string? SourcePayloadSha256)
    {
        IsAvailable = this.IsAvailable;
        Reason = this.Reason;
        Snapshot = this.Snapshot;
        Source = this.Source;
        Freshness = this.Freshness;
        ETag = this.ETag;
        SnapshotVersion = this.SnapshotVersion;
        GenerationId = this.GenerationId;
        PrincipalLeaseRotation = this.PrincipalLeaseRotation;
        SourcePayloadSha256 = this.SourcePayloadSha256;
    }

    /// <summary>
    /// Prints only availability and reason, shows placeholders for the snapshot and lease rotation,
    /// and omits every other member.
    /// </summary>
    public override string ToString()
    {
        return
            $"{nameof(HybridEdgePosOrderNoteBundleSnapshotResult)} {{ " +
            $"IsAvailable = {IsAvailable}, Reason = {Reason}, " +
            "Snapshot = [PROTECTED], PrincipalLeaseRotation = [REDACTED] }";
    }

    /// <summary>
    /// Uppercase hex fails, so a digest written in uppercase is rejected.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is { Length: 64 } && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
}

internal sealed class HybridEdgePosOrderNoteBundleSnapshotProvider
{
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;

    public HybridEdgePosOrderNoteBundleSnapshotProvider(ILocalNodeEdgeBundleAcquisition acquisition)
    {
        _acquisition = acquisition ?? throw new ArgumentNullException(nameof(acquisition));
    }

    /// <summary>
    /// Normal acquisition: neither refresh nor cache-only.
    /// </summary>
    internal async Task<HybridEdgePosOrderNoteBundleSnapshotResult> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string orderStableSyncId,
        CancellationToken cancellationToken)
        => await AcquireCoreAsync(request, orderStableSyncId, false, false, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Cache-only acquisition, delegated to the acquisition service's cached call.
    /// </summary>
    internal async Task<HybridEdgePosOrderNoteBundleSnapshotResult> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string orderStableSyncId,
        CancellationToken cancellationToken)
        => await AcquireCoreAsync(request, orderStableSyncId, false, true, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Forced refresh; in AcquireCoreAsync the refresh flag is checked before the cache-only flag.
    /// </summary>
    internal async Task<HybridEdgePosOrderNoteBundleSnapshotResult> RefreshAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string orderStableSyncId,
        CancellationToken cancellationToken)
        => await AcquireCoreAsync(request, orderStableSyncId, true, false, cancellationToken).ConfigureAwait(false);

    private async Task<HybridEdgePosOrderNoteBundleSnapshotResult> AcquireCoreAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string orderStableSyncId,
        bool forceRefresh,
        bool cacheOnly,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(orderStableSyncId);
        // Cancellation is checked before and after the acquisition await, so a token cancelled
        // during the fetch throws instead of returning a result.
        cancellationToken.ThrowIfCancellationRequested();

        HybridEdgeBundleAcquisitionResult acquired = await (forceRefresh ?
            _acquisition.RefreshAsync("pos-floor-v2", request, cancellationToken) :
            cacheOnly ?
                _acquisition.AcquireCachedAsync("pos-floor-v2", request, cancellationToken) :
                _acquisition.AcquireAsync("pos-floor-v2", request, cancellationToken))
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        if (!acquired.IsAvailable)
            return HybridEdgePosOrderNoteBundleSnapshotResult.Unavailable(
                HybridEdgePosOrderNoteBundleSnapshotResult.AcquisitionUnavailableReason);

        EdgeBundleEnvelopeV1? envelope = acquired.VerifiedEnvelope;
        // Integrity gate: every metadata field must be present, and the generation id must have
        // the digest length. The raw response body must also equal the envelope's canonical form.
        // Only length is checked here; the hex and ETag format checks happen in Available.
        if (envelope is null ||
            acquired.Source is not { } source ||
            acquired.Freshness is not { } freshness ||
            string.IsNullOrWhiteSpace(acquired.ETag) ||
            acquired.GenerationId is not { Length: 64 } ||
            !ResponseMatchesEnvelope(acquired, envelope))
        {
            return HybridEdgePosOrderNoteBundleSnapshotResult.Unavailable(
                HybridEdgePosOrderNoteBundleSnapshotResult.IntegrityInvalidReason);
        }

        // Scope is checked only after integrity passes, so a tampered envelope reports integrity
        // rather than scope.
        if (!MatchesScope(envelope.Manifest, request))
            return HybridEdgePosOrderNoteBundleSnapshotResult.Unavailable(
                HybridEdgePosOrderNoteBundleSnapshotResult.ScopeInvalidReason);

        byte[]? payload = null;
        try
        {
            payload = envelope.DecodeCanonicalPayloadUtf8();
            // The checked cast cannot overflow once MatchesScope has passed, since that requires
            // BusinessId between 1 and int.MaxValue. The envelope's payload digest is passed as
            // the trusted digest for the mapping.
            PosOrderNoteSnapshot snapshot = PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigestForOrderNote(
                payload,
                envelope.PayloadSha256,
                checked((int)request.BusinessId),
                request.UserScopeSha256,
                request.RoleVersion,
                orderStableSyncId);
            return HybridEdgePosOrderNoteBundleSnapshotResult.Available(
                snapshot,
                source,
                freshness,
                acquired.ETag,
                envelope.Manifest.SnapshotVersion,
                acquired.GenerationId,
                acquired.PrincipalLeaseRotation);
        }
        catch (PosFloorOpenOrderSnapshotMappingException ex)
            when (string.Equals(ex.Code, "floor-v2-order-not-found", StringComparison.Ordinal))
        {
            return HybridEdgePosOrderNoteBundleSnapshotResult.Unavailable(
                HybridEdgePosOrderNoteBundleSnapshotResult.OrderNotFoundReason);
        }
        catch (Exception ex) when (
            ex is PosFloorOpenOrderSnapshotMappingException or
            ArgumentException or
            InvalidOperationException or
            System.Text.Json.JsonException or
            NotSupportedException or
            OverflowException)
        {
            return HybridEdgePosOrderNoteBundleSnapshotResult.Unavailable(
                HybridEdgePosOrderNoteBundleSnapshotResult.PayloadInvalidReason);
        }
        finally
        {
            // Null when decoding threw before assignment, in which case there is nothing to wipe.
            if (payload is not null)
                CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Compares the response body bytes with the envelope's re-serialized canonical response in
    /// fixed time. A length mismatch gives false, and serialization errors of the listed types also
    /// count as a mismatch.
    /// </summary>
    private static bool ResponseMatchesEnvelope(
        HybridEdgeBundleAcquisitionResult acquired,
        EdgeBundleEnvelopeV1 envelope)
    {
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                acquired.CanonicalResponseBodyUtf8.Span,
                envelope.GetCanonicalResponseJsonUtf8());
        }
        catch (Exception ex) when (
            ex is ArgumentException or InvalidOperationException or System.Text.Json.JsonException or
            NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Branch-scoped requests or bundles never match, because both branch ids must be null. The
    /// bundle type, business id, role version and user scope digest must all equal the request's
    /// values exactly, and a business id of zero or less fails.
    /// </summary>
    private static bool MatchesScope(EdgeBundleManifestV1 manifest, HybridEdgeBundleAcquisitionRequest request)
    {
        return string.Equals(manifest.BundleType, "pos-floor-v2", StringComparison.Ordinal) &&
               request.BusinessId is > 0 and <= int.MaxValue &&
               manifest.BusinessId == request.BusinessId &&
               request.BranchId is null &&
               manifest.BranchId is null &&
               manifest.RoleVersion == request.RoleVersion &&
               string.Equals(manifest.UserScopeSha256, request.UserScopeSha256, StringComparison.Ordinal);
    }
}
