/*
 * Turns a locally acquired floor bundle into a snapshot for one target order, using "pos-floor-v1"
 * for open orders and "pos-floor-v2" for item cancels. Each provider fetches the bundle through
 * the shared acquisition service, either from cache with sibling-manifest hydration or by a full
 * acquire. CreateResult then runs four checks in order: availability, integrity, scope, and
 * payload parsing. The first failing check returns Unavailable with its own reason code, and a
 * decoded payload buffer is zeroed in a finally block. The v1 provider can also queue
 * fire-and-forget warmup and refresh work, and the v2 result carries a reader that re-decodes the
 * envelope on demand.
 */
using System.Buffers;
using System.Collections.Frozen;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Builds open-order snapshot results from "pos-floor-v1" bundles, failing closed with a reason
/// code instead of throwing for bad or mismatched bundle data.
/// </summary>
internal sealed class HybridEdgePosFloorOpenOrderSnapshotProvider
{
    /// <summary>
    /// The acquisition service used by the cached, full and detached paths.
    /// </summary>
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;

    internal HybridEdgePosFloorOpenOrderSnapshotProvider(
        ILocalNodeEdgeBundleAcquisition acquisition)
    {
        _acquisition = acquisition
            ?? throw new ArgumentNullException(nameof(acquisition));
    }

    /// <summary>
    /// Cached path: the acquisition service may answer from cache or by hydrating a sibling
    /// manifest, and the result goes through the same CreateResult checks as AcquireAsync.
    /// </summary>
    internal async Task<HybridEdgePosFloorOpenOrderSnapshotResult> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string targetOrderStableSyncId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetOrderStableSyncId);
        cancellationToken.ThrowIfCancellationRequested();

        var acquired = await _acquisition
            .AcquireCachedOrHydrateSiblingManifestAsync(
                "pos-floor-v1",
                request,
                cancellationToken)
            .ConfigureAwait(false);
        // Checked again after the await, so a cancellation that arrives during acquisition stops
        // before any payload is decoded.
        cancellationToken.ThrowIfCancellationRequested();

        return CreateResult(
            acquired,
            request,
            targetOrderStableSyncId,
            cancellationToken);
    }

    /// <summary>
    /// SuppressFlow keeps the caller's ExecutionContext, including AsyncLocal values, out of the
    /// background task. The task is discarded, so WarmDetachedAsync must catch its own errors.
    /// </summary>
    internal void QueueDetachedWarmup(HybridEdgeBundleAcquisitionRequest request)
    {
        using (ExecutionContext.SuppressFlow())
        {
            // CancellationToken.None means the queued work is not cancelled along with the caller.
            _ = Task.Run(() => WarmDetachedAsync(request), CancellationToken.None);
        }
    }

    internal void QueueDetachedRefresh(HybridEdgeBundleAcquisitionRequest request)
    {
        using (ExecutionContext.SuppressFlow())
        {
            _ = Task.Run(() => RefreshDetachedAsync(request), CancellationToken.None);
        }
    }

    /// <summary>
    /// Fire-and-forget refresh with a no-op callback. Cancellation and every exception except
    /// OutOfMemory, StackOverflow and AccessViolation are swallowed, so nothing escapes to the
    /// discarded task.
    /// </summary>
    private async Task RefreshDetachedAsync(
        HybridEdgeBundleAcquisitionRequest request)
    {
        try
        {
            await _acquisition.RefreshDetachedAsync(
                    "pos-floor-v1",
                    request,
                    static _ => { },
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
            when (exception is not OutOfMemoryException
                and not StackOverflowException
                and not AccessViolationException)
        {
        }
    }

    /// <summary>
    /// Full acquisition path. Validation and cancellation checks run before and after the await, in
    /// the same way as AcquireCachedAsync.
    /// </summary>
    internal async Task<HybridEdgePosFloorOpenOrderSnapshotResult> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string targetOrderStableSyncId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetOrderStableSyncId);
        cancellationToken.ThrowIfCancellationRequested();

        var acquired = await _acquisition.AcquireAsync(
                "pos-floor-v1",
                request,
                cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        return CreateResult(
            acquired,
            request,
            targetOrderStableSyncId,
            cancellationToken);
    }

    /// <summary>
    /// Checks run in a fixed order, and each failure has its own reason code. Availability comes
    /// first, then integrity, then scope, then payload parsing. The payload is decoded only after
    /// the envelope has matched the response bytes and the requested scope.
    /// </summary>
    private static HybridEdgePosFloorOpenOrderSnapshotResult CreateResult(
        HybridEdgeBundleAcquisitionResult acquired,
        HybridEdgeBundleAcquisitionRequest request,
        string targetOrderStableSyncId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(acquired);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetOrderStableSyncId);
        cancellationToken.ThrowIfCancellationRequested();

        if (!acquired.IsAvailable)
        {
            return HybridEdgePosFloorOpenOrderSnapshotResult.Unavailable(
                "edge_pos_floor_acquisition_unavailable");
        }

        // Integrity needs all of these: a verified envelope, a source, a freshness value and a
        // non-blank ETag. The generation id must be a 64-character lowercase hex string, and the
        // canonical response body must equal the envelope's own canonical response bytes. The
        // pattern matches also bind source, freshness and generationId for later use.
        EdgeBundleEnvelopeV1? envelope = acquired.VerifiedEnvelope;
        if (envelope is null
            || acquired.Source is not { } source
            || acquired.Freshness is not { } freshness
            || string.IsNullOrWhiteSpace(acquired.ETag)
            || acquired.GenerationId is not { } generationId
            || !IsLowercaseSha256(generationId)
            || !ResponseMatchesVerifiedEnvelope(acquired, envelope))
        {
            return HybridEdgePosFloorOpenOrderSnapshotResult.Unavailable(
                "edge_pos_floor_integrity_invalid");
        }

        if (!MatchesRequestedScope(envelope.Manifest, request))
        {
            return HybridEdgePosFloorOpenOrderSnapshotResult.Unavailable(
                "edge_pos_floor_scope_invalid");
        }

        PosOpenOrderSnapshot snapshot;
        // Starts as null so the finally block zeroes only a buffer that was actually decoded.
        byte[]? canonicalPayload = null;
        try
        {
            canonicalPayload = envelope.DecodeCanonicalPayloadUtf8();
            PosFloorPayloadV1 verifiedPayload =
                PosFloorPayloadV1Validator.ParseAndValidate(
                    canonicalPayload,
                    checked((int)request.BusinessId),
                    request.UserScopeSha256,
                    request.RoleVersion);
            // Reports the target as absent only when the order section is Available, has data, and
            // holds no open order whose SyncId equals the target (string == is ordinal). If the
            // section is unavailable or its data is null, control falls through to the mapper
            // instead.
            if (verifiedPayload.OrderDetails.State
                    == PosBundleSectionStateV1.Available
                && verifiedPayload.OrderDetails.Data is { } verifiedOrders
                && !verifiedOrders.OpenOrders.Any(order =>
                    order.SyncId == targetOrderStableSyncId))
            {
                // Returned from inside the try, so the finally block still zeroes the payload. The
                // envelope's payload digest is passed here in place of a snapshot.
                return HybridEdgePosFloorOpenOrderSnapshotResult.AvailableWithoutTarget(
                    source,
                    freshness,
                    acquired.ETag,
                    envelope.Manifest.SnapshotVersion,
                    generationId,
                    envelope.PayloadSha256,
                    acquired.PrincipalLeaseRotation);
            }

            // The already-decoded payload is mapped again for the target order, with the
            // envelope's PayloadSha256 passed as the digest.
            snapshot =
                PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                    canonicalPayload,
                    envelope.PayloadSha256,
                    checked((int)request.BusinessId),
                    request.UserScopeSha256,
                    request.RoleVersion,
                    targetOrderStableSyncId);
        }
        catch (Exception exception) when (IsFailClosedPayloadException(exception))
        {
            return HybridEdgePosFloorOpenOrderSnapshotResult.Unavailable(
                "edge_pos_floor_payload_invalid");
        }
        finally
        {
            // Wipes the decoded payload bytes on every exit path, including the early
            // AvailableWithoutTarget return and the exception path.
            if (canonicalPayload is not null)
            {
                CryptographicOperations.ZeroMemory(canonicalPayload);
            }
        }

        return HybridEdgePosFloorOpenOrderSnapshotResult.Available(
            snapshot,
            source,
            freshness,
            acquired.ETag,
            envelope.Manifest.SnapshotVersion,
            generationId,
            acquired.PrincipalLeaseRotation);
    }

    /// <summary>
    /// Detached warmup mirrors RefreshDetachedAsync but calls AcquireDetachedAsync, with the same
    /// no-op callback and the same exception filter.
    /// </summary>
    private async Task WarmDetachedAsync(HybridEdgeBundleAcquisitionRequest request)
    {
        try
        {
            await _acquisition.AcquireDetachedAsync(
                    "pos-floor-v1",
                    request,
                    static _ => { },
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
            when (exception is not OutOfMemoryException
                and not StackOverflowException
                and not AccessViolationException)
        {
        }
    }

    /// <summary>
    /// Compares the cached response bytes with the envelope's canonical JSON using FixedTimeEquals,
    /// which returns false when the lengths differ. Listed serialization exceptions return false so
    /// they surface as integrity_invalid.
    /// </summary>
    private static bool ResponseMatchesVerifiedEnvelope(
        HybridEdgeBundleAcquisitionResult acquired,
        EdgeBundleEnvelopeV1 envelope)
    {
        try
        {
            byte[] canonicalResponse = envelope.GetCanonicalResponseJsonUtf8();
            return CryptographicOperations.FixedTimeEquals(
                acquired.CanonicalResponseBodyUtf8.Span,
                canonicalResponse);
        }
        catch (Exception exception)
            when (exception is ArgumentException
                or InvalidOperationException
                or System.Text.Json.JsonException
                or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Example: a request with BusinessId 42, no branch, and the same user-scope hash and role
    /// version as a "pos-floor-v1" manifest for business 42 gives true. A BranchId on either side
    /// gives false, and so does a BusinessId of 0.
    /// </summary>
    private static bool MatchesRequestedScope(
        EdgeBundleManifestV1 manifest,
        HybridEdgeBundleAcquisitionRequest request)
        => string.Equals(
            manifest.BundleType,
            "pos-floor-v1",
            StringComparison.Ordinal)
            && request.BusinessId is > 0
                and <= int.MaxValue
            && manifest.BusinessId == request.BusinessId
            && !request.BranchId.HasValue
            && !manifest.BranchId.HasValue
            && string.Equals(
                manifest.UserScopeSha256,
                request.UserScopeSha256,
                StringComparison.Ordinal)
            && manifest.RoleVersion == request.RoleVersion;

    /// <summary>
    /// These exception types are treated as bad payload data and turned into an Unavailable result
    /// rather than thrown.
    /// </summary>
    private static bool IsFailClosedPayloadException(Exception exception)
        => exception is PosFloorOpenOrderSnapshotMappingException
            or ArgumentException
            or InvalidOperationException
            or System.Text.Json.JsonException
            or NotSupportedException
            or OverflowException;

    /// <summary>
    /// A SHA-256 digest written as hex is 64 characters long. Any uppercase letter, such as 'A', or
    /// any non-hex character fails the check.
    /// </summary>
    private static bool IsLowercaseSha256(string value)
        => value.Length == 64
            && value.All(static character =>
                character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}

/// <summary>
/// Same pipeline for "pos-floor-v2" bundles, but it produces item-cancel snapshots and requires the
/// order section to be present.
/// </summary>
internal sealed class HybridEdgePosFloorOrderItemCancelSnapshotProvider
{
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;

    internal HybridEdgePosFloorOrderItemCancelSnapshotProvider(
        ILocalNodeEdgeBundleAcquisition acquisition)
    {
        _acquisition = acquisition
            ?? throw new ArgumentNullException(nameof(acquisition));
    }

    internal async Task<HybridEdgePosFloorOrderItemCancelSnapshotResult>
        AcquireCachedAsync(
            HybridEdgeBundleAcquisitionRequest request,
            string targetOrderStableSyncId,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetOrderStableSyncId);
        cancellationToken.ThrowIfCancellationRequested();
        // Uses the v2 bundle type, so the manifest must also say "pos-floor-v2" to pass
        // MatchesRequestedScope.
        var acquired = await _acquisition
            .AcquireCachedOrHydrateSiblingManifestAsync(
                "pos-floor-v2",
                request,
                cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        return CreateResult(
            acquired,
            request,
            targetOrderStableSyncId,
            cancellationToken);
    }

    internal async Task<HybridEdgePosFloorOrderItemCancelSnapshotResult>
        AcquireAsync(
            HybridEdgeBundleAcquisitionRequest request,
            string targetOrderStableSyncId,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetOrderStableSyncId);
        cancellationToken.ThrowIfCancellationRequested();
        var acquired = await _acquisition
            .AcquireAsync("pos-floor-v2", request, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        return CreateResult(
            acquired,
            request,
            targetOrderStableSyncId,
            cancellationToken);
    }

    /// <summary>
    /// Unlike v1, an unavailable or empty order section is a payload error here. A target order
    /// that appears more than once is also rejected. A successful result gets a reader for other
    /// orders in the same verified envelope.
    /// </summary>
    private static HybridEdgePosFloorOrderItemCancelSnapshotResult CreateResult(
        HybridEdgeBundleAcquisitionResult acquired,
        HybridEdgeBundleAcquisitionRequest request,
        string targetOrderStableSyncId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(acquired);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetOrderStableSyncId);
        cancellationToken.ThrowIfCancellationRequested();
        if (!acquired.IsAvailable)
        {
            return HybridEdgePosFloorOrderItemCancelSnapshotResult.Unavailable(
                "edge_pos_floor_v2_item_cancel_acquisition_unavailable");
        }
        EdgeBundleEnvelopeV1? envelope = acquired.VerifiedEnvelope;
        if (envelope is null
            || acquired.Source is not { } source
            || acquired.Freshness is not { } freshness
            || string.IsNullOrWhiteSpace(acquired.ETag)
            || acquired.GenerationId is not { } generationId
            || !IsLowercaseSha256(generationId)
            || !ResponseMatchesVerifiedEnvelope(acquired, envelope))
        {
            return HybridEdgePosFloorOrderItemCancelSnapshotResult.Unavailable(
                "edge_pos_floor_v2_item_cancel_integrity_invalid");
        }
        if (!MatchesRequestedScope(envelope.Manifest, request))
        {
            return HybridEdgePosFloorOrderItemCancelSnapshotResult.Unavailable(
                "edge_pos_floor_v2_item_cancel_scope_invalid");
        }
        // snapshot stays null and targetPresent stays false unless exactly one open order matches
        // the target.
        PosOrderItemCancelSnapshot? snapshot = null;
        bool targetPresent = false;
        byte[]? canonicalPayload = null;
        try
        {
            canonicalPayload = envelope.DecodeCanonicalPayloadUtf8();
            PosFloorPayloadV2 payload = PosFloorPayloadV2Validator.ParseAndValidate(
                canonicalPayload,
                checked((int)request.BusinessId),
                request.UserScopeSha256,
                request.RoleVersion);
            // The thrown InvalidOperationException is caught below and becomes payload_invalid.
            if (payload.OrderDetails.State != PosBundleSectionStateV1.Available
                || payload.OrderDetails.Data is not { } orders)
            {
                throw new InvalidOperationException(
                    "The verified FloorV2 order section is unavailable.");
            }
            // Take(2) stops after a second match. For example, three matching orders produce an
            // array of length 2, which is enough to reject duplicates without scanning the whole
            // list.
            PosFloorOpenOrderV2[] targets = orders.OpenOrders.Where(order =>
                string.Equals(
                    order.SyncId,
                    targetOrderStableSyncId,
                    StringComparison.Ordinal))
                .Take(2)
                .ToArray();
            if (targets.Length > 1)
            {
                throw new InvalidOperationException(
                    "The verified FloorV2 contains duplicate target orders.");
            }
            if (targets.Length == 1)
            {
                // The payload is mapped only when exactly one match exists.
                snapshot = PosFloorOpenOrderSnapshotMapper
                    .MapCanonicalPayloadWithTrustedDigestForItemCancel(
                        canonicalPayload,
                        envelope.PayloadSha256,
                        checked((int)request.BusinessId),
                        request.UserScopeSha256,
                        request.RoleVersion,
                        targetOrderStableSyncId);
                targetPresent = true;
            }
        }
        catch (Exception exception) when (IsFailClosedPayloadException(exception))
        {
            return HybridEdgePosFloorOrderItemCancelSnapshotResult.Unavailable(
                "edge_pos_floor_v2_item_cancel_payload_invalid");
        }
        finally
        {
            if (canonicalPayload is not null)
            {
                CryptographicOperations.ZeroMemory(canonicalPayload);
            }
        }
        // The null-coalescing throw sits outside the try. If the mapper returns null, the
        // InvalidOperationException propagates to the caller instead of becoming payload_invalid.
        HybridEdgePosFloorOrderItemCancelSnapshotResult result = targetPresent
            ? HybridEdgePosFloorOrderItemCancelSnapshotResult.Available(
                snapshot ?? throw new InvalidOperationException(),
                source,
                freshness,
                acquired.ETag,
                envelope.Manifest.SnapshotVersion,
                generationId,
                acquired.PrincipalLeaseRotation)
            : HybridEdgePosFloorOrderItemCancelSnapshotResult.AvailableWithoutTarget(
                source,
                freshness,
                acquired.ETag,
                envelope.Manifest.SnapshotVersion,
                generationId,
                envelope.PayloadSha256,
                acquired.PrincipalLeaseRotation);
        // Copies the request values into locals so the reader closure captures plain values, not
        // the request. The cast cannot overflow after the scope check.
        int businessId = checked((int)request.BusinessId);
        string userScopeSha256 = request.UserScopeSha256;
        int roleVersion = request.RoleVersion;
        // Only an available result gets the reader. The closure keeps the verified envelope alive
        // and decodes it again on each call.
        return result.IsAvailable
            ? result.WithSignedOrderReader(orderStableSyncId => ReadSignedOrder(
                envelope,
                businessId,
                userScopeSha256,
                roleVersion,
                orderStableSyncId))
            : result;
    }

    /// <summary>
    /// Decodes the envelope's payload afresh on every call and maps the requested order. It returns
    /// null on any fail-closed exception and zeroes the decoded bytes on every exit path.
    /// </summary>
    internal static PosOrderItemCancelSnapshot? ReadSignedOrder(
        EdgeBundleEnvelopeV1 envelope,
        int businessId,
        string userScopeSha256,
        int roleVersion,
        string orderStableSyncId)
    {
        byte[]? canonicalPayload = null;
        try
        {
            canonicalPayload = envelope.DecodeCanonicalPayloadUtf8();
            return PosFloorOpenOrderSnapshotMapper
                .MapCanonicalPayloadWithTrustedDigestForItemCancel(
                    canonicalPayload,
                    envelope.PayloadSha256,
                    businessId,
                    userScopeSha256,
                    roleVersion,
                    orderStableSyncId);
        }
        catch (Exception exception) when (IsFailClosedPayloadException(exception))
        {
            return null;
        }
        finally
        {
            if (canonicalPayload is not null)
            {
                CryptographicOperations.ZeroMemory(canonicalPayload);
            }
        }
    }

    private static bool ResponseMatchesVerifiedEnvelope(
        HybridEdgeBundleAcquisitionResult acquired,
        EdgeBundleEnvelopeV1 envelope)
    {
        try
        {
            byte[] canonicalResponse = envelope.GetCanonicalResponseJsonUtf8();
            return CryptographicOperations.FixedTimeEquals(
                acquired.CanonicalResponseBodyUtf8.Span,
                canonicalResponse);
        }
        catch (Exception exception)
            when (exception is ArgumentException
                or InvalidOperationException
                or System.Text.Json.JsonException
                or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Same rules as the v1 scope check, except the manifest's bundle type must be "pos-floor-v2".
    /// </summary>
    private static bool MatchesRequestedScope(
        EdgeBundleManifestV1 manifest,
        HybridEdgeBundleAcquisitionRequest request)
        => string.Equals(
            manifest.BundleType,
            "pos-floor-v2",
            StringComparison.Ordinal)
            && request.BusinessId is > 0 and <= int.MaxValue
            && manifest.BusinessId == request.BusinessId
            && !request.BranchId.HasValue
            && !manifest.BranchId.HasValue
            && string.Equals(
                manifest.UserScopeSha256,
                request.UserScopeSha256,
                StringComparison.Ordinal)
            && manifest.RoleVersion == request.RoleVersion;

    /// <summary>
    /// Also treats InvalidDataException as bad payload, which the v1 filter does not.
    /// </summary>
    private static bool IsFailClosedPayloadException(Exception exception)
        => exception is PosFloorOpenOrderSnapshotMappingException
            or System.IO.InvalidDataException
            or System.Text.Json.JsonException
            or ArgumentException
            or InvalidOperationException
            or NotSupportedException
            or OverflowException;

    private static bool IsLowercaseSha256(string value)
        => value.Length == 64
            && value.All(static character =>
                character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}
