/*
 * Evaluates an order-note command offline by chaining three awaited sources and then the kernel
 * adapter. The sources are the cached bootstrap snapshot, the floor snapshot for the order, and
 * the current local order state. The floor snapshot is fetched under the principal lease that
 * bootstrap may have rotated. Each stage that returns an unavailable or unbound result, or throws
 * an exception type accepted by IsFailClosed, ends the run with a NotEvaluated result and a reason
 * code. Any other exception, including cancellation, propagates to the caller. A successful run
 * returns the kernel result, the identity binding, evidence for both bundles and the newest lease
 * rotation.
 */
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Evaluates an offline order-note change against the cached bootstrap and floor bundles and the
/// current local state of the order. Expected failures come back as NotEvaluated results with a
/// reason code; the latest principal lease rotation is carried on every result after bootstrap.
/// </summary>
internal sealed class HybridEdgePosOrderNoteRuntimeService
{
    /// <summary>
    /// Upper bound used by IsCanonicalIdentity: a 256-character identity passes, a 257-character
    /// one is rejected.
    /// </summary>
    private const int MaximumIdentityLength = 256;
    /// <summary>
    /// The collaborators are called in field order, and each depends on the one before. The floor
    /// lookup uses the bootstrap result's lease rotation, and the state resolver receives the floor
    /// snapshot.
    /// </summary>
    private readonly HybridEdgePosBootstrapKernelSnapshotProvider _bootstrapProvider;
    private readonly HybridEdgePosOrderNoteBundleSnapshotProvider _floorProvider;
    private readonly HybridEdgeCurrentKitchenOrderStateResolver _currentOrderStateResolver;

    internal HybridEdgePosOrderNoteRuntimeService(
        HybridEdgePosBootstrapKernelSnapshotProvider bootstrapProvider,
        HybridEdgePosOrderNoteBundleSnapshotProvider floorProvider,
        HybridEdgeCurrentKitchenOrderStateResolver currentOrderStateResolver)
    {
        _bootstrapProvider = bootstrapProvider ?? throw new ArgumentNullException(nameof(bootstrapProvider));
        _floorProvider = floorProvider ?? throw new ArgumentNullException(nameof(floorProvider));
        _currentOrderStateResolver = currentOrderStateResolver
            ?? throw new ArgumentNullException(nameof(currentOrderStateResolver));
    }

    /// <summary>
    /// Validate, bootstrap, floor under the possibly rotated lease, current state, then the kernel.
    /// Cancellation is checked after each await.
    /// </summary>
    internal async Task<HybridEdgePosOrderNoteRuntimeResult> ExecuteAsync(
        HybridEdgePosOrderNoteRuntimeRequest request,
        CancellationToken cancellationToken)
    {
        // A null request throws, while a non-null request with bad contents returns
        // RequestInvalidReason instead.
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsValidRequest(request))
        {
            return HybridEdgePosOrderNoteRuntimeResult.NotEvaluated(
                HybridEdgePosOrderNoteRuntimeResult.RequestInvalidReason);
        }

        // Non-null here because IsValidRequest already checked it.
        var bundleRequest = request.BundleRequest;
        HybridEdgePosBootstrapKernelSnapshotResult bootstrap;
        try
        {
            // A failure here yields RuntimeInvalidReason with no rotation, because no lease
            // rotation is known before bootstrap returns.
            bootstrap = await _bootstrapProvider.AcquireCachedAsync(bundleRequest, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsFailClosed(exception))
        {
            return HybridEdgePosOrderNoteRuntimeResult.NotEvaluated(
                HybridEdgePosOrderNoteRuntimeResult.RuntimeInvalidReason);
        }

        // A cancellation that arrives during an await that did not itself throw still ends the run
        // with OperationCanceledException rather than a NotEvaluated result.
        cancellationToken.ThrowIfCancellationRequested();
        // Covers both a null result and IsAvailable false. For a null result the rotation passed
        // on is null as well.
        if (bootstrap is not { IsAvailable: true })
        {
            return HybridEdgePosOrderNoteRuntimeResult.NotEvaluated(
                HybridEdgePosOrderNoteRuntimeResult.BootstrapUnavailableReason,
                bootstrap?.PrincipalLeaseRotation);
        }

        var bootstrapRotation = bootstrap.PrincipalLeaseRotation;
        // Every evidence field must be present and the ETag non-empty. The generation id and the
        // snapshot hash must be 64 lowercase hex characters. The snapshot's business id, role
        // version and user-scope hash must equal the request's exactly, using ordinal comparison
        // for the hash. Unlike the floor, the bootstrap SnapshotVersion only has to be non-null
        // here.
        if (bootstrap is not
            {
                Snapshot: { } bootstrapSnapshot,
                Source: { } bootstrapSource,
                Freshness: { } bootstrapFreshness,
                SnapshotVersion: { } bootstrapVersion,
                ETag: { Length: > 0 } bootstrapETag,
                GenerationId: { } bootstrapGeneration
            }
            || !IsLowercaseSha256(bootstrapGeneration)
            || !IsLowercaseSha256(bootstrapSnapshot.SnapshotHash)
            || bootstrapSnapshot.BusinessId != bundleRequest.BusinessId
            || bootstrapSnapshot.RoleVersion != bundleRequest.RoleVersion
            || !string.Equals(bootstrapSnapshot.UserScopeSha256, bundleRequest.UserScopeSha256, StringComparison.Ordinal))
        {
            return HybridEdgePosOrderNoteRuntimeResult.NotEvaluated(
                HybridEdgePosOrderNoteRuntimeResult.SnapshotBindingInvalidReason,
                bootstrapRotation);
        }

        // When bootstrap rotated the lease, the floor is requested under the new token; otherwise
        // the original request is reused unchanged.
        var floorAuthority = bootstrapRotation is null
            ? bundleRequest
            : bundleRequest.WithPrincipalLease(bootstrapRotation.Token);
        HybridEdgePosOrderNoteBundleSnapshotResult floor;
        try
        {
            // The floor snapshot is looked up per order, keyed by the command's stable sync id.
            floor = await _floorProvider
                .AcquireCachedAsync(floorAuthority, request.Command.OrderStableSyncId, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsFailClosed(exception))
        {
            return HybridEdgePosOrderNoteRuntimeResult.NotEvaluated(
                HybridEdgePosOrderNoteRuntimeResult.RuntimeInvalidReason,
                bootstrapRotation);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The floor's rotation wins, and the bootstrap's is the fallback. If bootstrap rotated to
        // lease A and the floor reports none, A is carried; if the floor rotated to B, B is
        // carried. This is computed before the availability check, so FloorUnavailableReason still
        // returns it.
        var latestRotation = floor?.PrincipalLeaseRotation ?? bootstrapRotation;
        if (floor is not { IsAvailable: true })
        {
            return HybridEdgePosOrderNoteRuntimeResult.NotEvaluated(
                HybridEdgePosOrderNoteRuntimeResult.FloorUnavailableReason,
                latestRotation);
        }
        // Besides the evidence fields, the floor snapshot must describe the same order as the
        // command (ordinal compare). A non-empty version is required because it is later passed to
        // the adapter as the floor version.
        if (floor is not
            {
                Snapshot: { } floorSnapshot,
                Source: { } floorSource,
                Freshness: { } floorFreshness,
                SnapshotVersion: { Length: > 0 } floorVersion,
                ETag: { Length: > 0 } floorETag,
                GenerationId: { } floorGeneration,
                SourcePayloadSha256: { } floorPayloadSha256
            }
            || !IsLowercaseSha256(floorGeneration)
            || !IsLowercaseSha256(floorPayloadSha256)
            || !string.Equals(floorSnapshot.OrderStableSyncId, request.Command.OrderStableSyncId, StringComparison.Ordinal))
        {
            return HybridEdgePosOrderNoteRuntimeResult.NotEvaluated(
                HybridEdgePosOrderNoteRuntimeResult.SnapshotBindingInvalidReason,
                latestRotation);
        }

        PosOrderNoteSnapshot current;
        try
        {
            // The checked narrowing cannot overflow, because IsValidRequest caps BusinessId at
            // int.MaxValue. A failure of this resolver is reported as
            // SnapshotBindingInvalidReason, not RuntimeInvalidReason.
            current = await _currentOrderStateResolver
                .ResolveOrderNoteCurrentStateAsync(
                    checked((int)bundleRequest.BusinessId),
                    request.NodeId,
                    request.Command.OrderStableSyncId,
                    request.Command.ExpectedOrderVersion,
                    floorSnapshot,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsFailClosed(exception))
        {
            return HybridEdgePosOrderNoteRuntimeResult.NotEvaluated(
                HybridEdgePosOrderNoteRuntimeResult.SnapshotBindingInvalidReason,
                latestRotation);
        }

        // Records the bootstrap and floor snapshot versions next to the identity, idempotency and
        // command fields, so the adapter sees which bundle versions it runs under.
        var adapterRequest = new PosOrderNoteRuntimeRequest(
            checked((int)bundleRequest.BusinessId),
            null,
            request.NodeId,
            bundleRequest.LocalDeviceId,
            request.UserId,
            bundleRequest.UserScopeSha256,
            bundleRequest.RoleVersion,
            bootstrapVersion,
            floorVersion,
            request.OperationId,
            request.IdempotencyKey,
            request.CreatedAtUtc,
            request.Command);
        PosOrderNoteResult result;
        try
        {
            // The adapter runs synchronously against the bootstrap snapshot and the resolved
            // current state. Failures of the accepted types become RuntimeInvalidReason.
            result = PosOrderNoteRuntimeAdapter.Execute(adapterRequest, bootstrapSnapshot, current);
        }
        catch (Exception exception) when (IsFailClosed(exception))
        {
            return HybridEdgePosOrderNoteRuntimeResult.NotEvaluated(
                HybridEdgePosOrderNoteRuntimeResult.RuntimeInvalidReason,
                latestRotation);
        }

        // The binding's branch id is always null, because IsValidRequest rejects any branch.
        // Bootstrap evidence carries the snapshot hash, while floor evidence carries the source
        // payload hash instead.
        return new HybridEdgePosOrderNoteRuntimeResult(
            true,
            HybridEdgePosOrderNoteRuntimeResult.EvaluatedReason,
            result,
            new HybridEdgePosOrderNoteRuntimeBinding(
                adapterRequest.BusinessId,
                bundleRequest.BranchId,
                adapterRequest.NodeId,
                adapterRequest.DeviceId,
                adapterRequest.UserId,
                adapterRequest.UserScopeSha256,
                adapterRequest.RoleVersion),
            new HybridEdgePosOrderNoteBundleEvidence(
                bootstrapSource,
                bootstrapFreshness,
                bootstrapETag,
                bootstrapGeneration,
                bootstrapVersion,
                bootstrapSnapshot.SnapshotHash),
            new HybridEdgePosOrderNoteBundleEvidence(
                floorSource,
                floorFreshness,
                floorETag,
                floorGeneration,
                floorVersion,
                floorPayloadSha256),
            latestRotation);
    }

    /// <summary>
    /// The request must bind one business without a branch, be valid for both bundle types and
    /// carry canonical identities and a zero-offset creation time.
    /// </summary>
    private static bool IsValidRequest(HybridEdgePosOrderNoteRuntimeRequest request)
    {
        // One request drives both acquisitions, so it must be valid for both bundle types. The
        // BusinessId range makes the later int casts safe. A creation time at +02:00 is rejected
        // even when it names the same instant as a UTC value. ExpectedOrderVersion must be at
        // least 1.
        var bundleRequest = request.BundleRequest;
        return bundleRequest is not null
            && bundleRequest.BusinessId is > 0 and <= int.MaxValue
            && bundleRequest.BranchId is null
            && bundleRequest.IsValidForBundleType("pos-bootstrap-v1")
            && bundleRequest.IsValidForBundleType("pos-floor-v2")
            && IsCanonicalIdentity(request.NodeId)
            && IsCanonicalIdentity(request.UserId)
            && IsCanonicalIdentity(request.OperationId)
            && IsCanonicalIdentity(request.IdempotencyKey)
            && request.CreatedAtUtc != default
            && request.CreatedAtUtc.Offset == TimeSpan.Zero
            && request.Command is not null
            && IsCanonicalIdentity(request.Command.OrderStableSyncId)
            && request.Command.ExpectedOrderVersion > 0;
    }

    /// <summary>
    /// Rejects null, empty, over-long values, anything with leading or trailing whitespace, and
    /// control characters. For example " abc" fails the trim comparison, while "a b" passes.
    /// </summary>
    private static bool IsCanonicalIdentity(string? value) =>
        value is { Length: > 0 and <= MaximumIdentityLength }
        && !string.IsNullOrWhiteSpace(value)
        && string.Equals(value, value.Trim(), StringComparison.Ordinal)
        && !value.Any(char.IsControl);

    /// <summary>
    /// Accepts exactly 64 characters of 0-9 and a-f, so uppercase hex or a 63-character value
    /// fails.
    /// </summary>
    private static bool IsLowercaseSha256(string? value) =>
        value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Only these exception types, and their subclasses such as ArgumentNullException, become
    /// NotEvaluated results. Every other exception propagates out of ExecuteAsync.
    /// </summary>
    private static bool IsFailClosed(Exception exception) =>
        exception is ArgumentException
            or InvalidDataException
            or InvalidOperationException
            or System.Text.Json.JsonException
            or NotSupportedException
            or OverflowException;
}
