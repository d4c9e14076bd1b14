/*
 * Decides whether an order-item note command can be evaluated on the edge and, if so, runs it
 * through the kernel adapter against cached snapshots. ExecuteAsync first validates the request
 * and fetches the cached bootstrap bundle. It then fetches the floor bundle for the target order,
 * using the lease the bootstrap may have rotated, resolves the current order state from the
 * verified floor, and calls the adapter. Each failed step ends in a NotEvaluated result with a
 * reason code and the newest lease rotation seen, so the caller still learns of a new lease.
 * IsCurrentStateReadyAsync repeats the same acquisition chain but only reports whether the
 * resolved order matches an expected version.
 */
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using System.Linq;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds no mutable state of its own: the three dependencies are set once in a constructor, so any
/// state across calls lives in the providers and the resolver.
/// </summary>
internal sealed class HybridEdgePosOrderItemNoteRuntimeService
{
    /// <summary>
    /// Upper bound in characters for the node, user, operation, idempotency and order sync
    /// identifiers checked by IsCanonicalIdentity.
    /// </summary>
    private const int MaximumIdentityLength = 256;
    /// <summary>
    /// Upper bound in characters for bundle snapshot versions checked by IsValidSnapshotVersion.
    /// </summary>
    private const int MaximumSnapshotVersionLength = 256;
    /// <summary>
    /// Fetches the bootstrap kernel snapshot for a bundle request; it is held as a delegate so that
    /// either constructor can supply it.
    /// </summary>
    private readonly Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgePosBootstrapKernelSnapshotResult>> _acquireBootstrapAsync;
    /// <summary>
    /// Fetches the floor snapshot for a bundle request and an order stable sync id, which is passed
    /// as the string argument.
    /// </summary>
    private readonly Func<HybridEdgeBundleAcquisitionRequest, string, CancellationToken, Task<HybridEdgePosFloorOrderItemCancelSnapshotResult>> _acquireFloorAsync;
    private readonly HybridEdgeCurrentKitchenOrderStateResolver _currentOrderStateResolver;

    /// <summary>
    /// Binds the providers' AcquireCachedAsync methods, so every acquisition goes through their
    /// cached path.
    /// </summary>
    internal HybridEdgePosOrderItemNoteRuntimeService(
        HybridEdgePosBootstrapKernelSnapshotProvider bootstrapProvider,
        HybridEdgePosFloorOrderItemCancelSnapshotProvider floorProvider,
        HybridEdgeCurrentKitchenOrderStateResolver currentOrderStateResolver)
    {
        ArgumentNullException.ThrowIfNull(bootstrapProvider);
        ArgumentNullException.ThrowIfNull(floorProvider);
        _currentOrderStateResolver = currentOrderStateResolver ?? throw new ArgumentNullException(nameof(currentOrderStateResolver));
        _acquireBootstrapAsync = bootstrapProvider.AcquireCachedAsync;
        _acquireFloorAsync = floorProvider.AcquireCachedAsync;
    }

    /// <summary>
    /// Takes the acquisition steps as plain delegates, so callers can supply them without the
    /// provider types; all three arguments are required.
    /// </summary>
    internal HybridEdgePosOrderItemNoteRuntimeService(
        Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgePosBootstrapKernelSnapshotResult>> acquireBootstrapAsync,
        Func<HybridEdgeBundleAcquisitionRequest, string, CancellationToken, Task<HybridEdgePosFloorOrderItemCancelSnapshotResult>> acquireFloorAsync,
        HybridEdgeCurrentKitchenOrderStateResolver currentOrderStateResolver)
    {
        _acquireBootstrapAsync = acquireBootstrapAsync ?? throw new ArgumentNullException(nameof(acquireBootstrapAsync));
        _acquireFloorAsync = acquireFloorAsync ?? throw new ArgumentNullException(nameof(acquireFloorAsync));
        _currentOrderStateResolver = currentOrderStateResolver ?? throw new ArgumentNullException(nameof(currentOrderStateResolver));
    }

    /// <summary>
    /// Returns true only when both bundles are available and bind correctly, and the resolved order
    /// has exactly expectedOrderVersion and the same stable sync id. Unlike ExecuteAsync it does no
    /// request validation. A BusinessId above int.MaxValue therefore makes the checked cast throw
    /// OverflowException, which the catch turns into false. Exceptions outside the fail-closed set,
    /// such as cancellation, propagate.
    /// </summary>
    internal async Task<bool> IsCurrentStateReadyAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string orderSyncId,
        long expectedOrderVersion,
        CancellationToken cancellationToken)
    {
        try
        {
            var bootstrap = await _acquireBootstrapAsync(
                request,
                cancellationToken).ConfigureAwait(false);
            if (bootstrap is null
                || !bootstrap.IsAvailable
                || !TryGetBootstrapEvidence(
                    bootstrap,
                    request,
                    out var bootstrapSnapshot,
                    out _))
            {
                return false;
            }

            // When the bootstrap reports a lease rotation, the floor must be fetched with the
            // rotated lease token instead of the original one.
            var latestAuthority = bootstrap.PrincipalLeaseRotation is { } rotation
                ? CreateRotatedRequest(request, rotation)
                : request;
            var floor = await _acquireFloorAsync(
                latestAuthority,
                orderSyncId,
                cancellationToken).ConfigureAwait(false);
            if (floor is null
                || !floor.IsAvailable
                || !TryGetFloorEvidence(
                    floor,
                    orderSyncId,
                    out var floorSnapshot,
                    out _))
            {
                return false;
            }

            // floorSnapshot is null when the floor reports no target order, and the resolver
            // receives it as it is.
            var resolved = await _currentOrderStateResolver
                .ResolveCurrentStateFromVerifiedFloorAsync(
                    checked((int)request.BusinessId),
                    nodeId,
                    orderSyncId,
                    expectedOrderVersion,
                    floorSnapshot!,
                    cancellationToken).ConfigureAwait(false);
            // Example: an expected version of 7 with a resolved order at version 8 yields false,
            // and so does a different sync id; a null state or order also yields false.
            return resolved?.Order is { } order
                && order.Version == expectedOrderVersion
                && string.Equals(
                    order.OrderStableSyncId,
                    orderSyncId,
                    StringComparison.Ordinal);
        }
        catch (Exception exception) when (IsFailClosedRuntimeException(exception))
        {
            return false;
        }
    }

    internal async Task<HybridEdgePosOrderItemNoteRuntimeResult> ExecuteAsync(
        HybridEdgePosOrderItemNoteRuntimeRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation is checked before and after each awaited acquisition, so it surfaces as an
        // exception rather than as a NotEvaluated result.
        cancellationToken.ThrowIfCancellationRequested();
        // Validation runs first, so BusinessId is known to fit in an int and the checked casts
        // below cannot overflow here.
        if (!IsValidRequest(request))
        {
            return HybridEdgePosOrderItemNoteRuntimeResult.NotEvaluated(
                "edge_pos_order_item_note_request_invalid");
        }

        var bundleRequest = request.BundleRequest!;
        HybridEdgePosBootstrapKernelSnapshotResult bootstrap;
        try
        {
            bootstrap = await _acquireBootstrapAsync(bundleRequest, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsSanitizableProviderException(exception))
        {
            // Provider failures of the listed kinds become a sanitized reason code; every other
            // exception propagates.
            return HybridEdgePosOrderItemNoteRuntimeResult.NotEvaluated(
                "edge_pos_order_item_note_runtime_invalid");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // A null bootstrap result also takes this branch.
        if (bootstrap is not { IsAvailable: true })
        {
            return HybridEdgePosOrderItemNoteRuntimeResult.NotEvaluated(
                "edge_pos_order_item_note_bootstrap_unavailable");
        }

        // Captured before the evidence check so that even a binding failure hands the rotation
        // back to the caller.
        var bootstrapRotation = bootstrap.PrincipalLeaseRotation;
        if (!TryGetBootstrapEvidence(
            bootstrap,
            bundleRequest,
            out var bootstrapSnapshot,
            out var bootstrapEvidence))
        {
            return HybridEdgePosOrderItemNoteRuntimeResult.NotEvaluated(
                "edge_pos_order_item_note_snapshot_binding_invalid",
                bootstrapRotation);
        }

        var floorAuthority = bootstrapRotation is null
            ? bundleRequest
            : CreateRotatedRequest(bundleRequest, bootstrapRotation);
        HybridEdgePosFloorOrderItemCancelSnapshotResult floor;
        try
        {
            floor = await _acquireFloorAsync(
                floorAuthority,
                request.Command!.OrderStableSyncId,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsSanitizableProviderException(exception))
        {
            return HybridEdgePosOrderItemNoteRuntimeResult.NotEvaluated(
                "edge_pos_order_item_note_runtime_invalid",
                bootstrapRotation);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The floor's rotation is the later one, so it wins; when the floor is null or reports no
        // rotation, the bootstrap rotation is kept.
        var latestRotation = floor?.PrincipalLeaseRotation ?? bootstrapRotation;
        if (floor is not { IsAvailable: true })
        {
            return HybridEdgePosOrderItemNoteRuntimeResult.NotEvaluated(
                "edge_pos_order_item_note_floor_unavailable",
                latestRotation);
        }

        // floor is non-null here because the availability check above rejects null.
        if (!TryGetFloorEvidence(
            floor,
            request.Command!.OrderStableSyncId,
            out var floorSnapshot,
            out var floorEvidence))
        {
            return HybridEdgePosOrderItemNoteRuntimeResult.NotEvaluated(
                "edge_pos_order_item_note_snapshot_binding_invalid",
                latestRotation);
        }

        HybridEdgeCurrentOrderStateV1? resolvedState;
        try
        {
            resolvedState = await _currentOrderStateResolver
                .ResolveCurrentStateFromVerifiedFloorAsync(
                    checked((int)bundleRequest.BusinessId),
                    request.NodeId,
                    request.Command!.OrderStableSyncId,
                    request.Command!.ExpectedOrderVersion,
                    floorSnapshot!,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsFailClosedRuntimeException(exception))
        {
            return HybridEdgePosOrderItemNoteRuntimeResult.NotEvaluated(
                "edge_pos_order_item_note_snapshot_binding_invalid",
                latestRotation);
        }

        // A resolver that finds no current order is reported with the same binding code as a
        // mismatched snapshot.
        if (resolvedState?.Order is null)
        {
            return HybridEdgePosOrderItemNoteRuntimeResult.NotEvaluated(
                "edge_pos_order_item_note_snapshot_binding_invalid",
                latestRotation);
        }

        // BranchId is passed as null, in line with the validation that rejects any branch-scoped
        // bundle request. The snapshot versions come from the verified evidence, not from the raw
        // results.
        var adapterRequest = new PosOrderItemNoteRuntimeRequest(
            checked((int)bundleRequest.BusinessId),
            BranchId: null,
            request.NodeId,
            bundleRequest.LocalDeviceId,
            request.UserId,
            bundleRequest.UserScopeSha256,
            bundleRequest.RoleVersion,
            bootstrapEvidence.SnapshotVersion,
            floorEvidence.SnapshotVersion,
            request.OperationId,
            request.IdempotencyKey,
            request.CreatedAtUtc,
            request.Command!);
        PosOrderItemNoteResult result;
        try
        {
            // The adapter receives the floor payload hash rather than the floor snapshot, together
            // with the resolved order; whatever disposition it returns is wrapped as Evaluated.
            result = PosOrderItemNoteRuntimeAdapter.Execute(
                adapterRequest,
                bootstrapSnapshot!,
                floorEvidence.PayloadSha256,
                resolvedState!.Order);
        }
        catch (Exception exception) when (IsFailClosedRuntimeException(exception))
        {
            return HybridEdgePosOrderItemNoteRuntimeResult.NotEvaluated(
                "edge_pos_order_item_note_runtime_invalid",
                latestRotation);
        }

        // Records which identities, and which bootstrap and floor versions and hashes, the result
        // was computed against.
        var binding = new HybridEdgePosOrderItemNoteRuntimeBinding(
            adapterRequest.BusinessId,
            bundleRequest.BranchId,
            adapterRequest.NodeId,
            adapterRequest.DeviceId,
            adapterRequest.UserId,
            adapterRequest.UserScopeSha256,
            adapterRequest.RoleVersion,
            bootstrapEvidence.SnapshotVersion,
            bootstrapEvidence.PayloadSha256,
            floorEvidence.SnapshotVersion,
            floorEvidence.PayloadSha256);
        return HybridEdgePosOrderItemNoteRuntimeResult.Evaluated(
            result,
            binding,
            bootstrapEvidence,
            floorEvidence,
            latestRotation);
    }

    /// <summary>
    /// The bundle request must be valid for both pos-bootstrap-v1 and pos-floor-v2, because this
    /// one request drives both acquisitions. CreatedAtUtc must be set and must carry a zero offset.
    /// </summary>
    private static bool IsValidRequest(HybridEdgePosOrderItemNoteRuntimeRequest request)
    {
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
            && IsCanonicalIdentity(request.Command.OrderStableSyncId);
    }

    /// <summary>
    /// Succeeds only when every metadata field is present and well-formed and the snapshot's
    /// business, role version and user scope hash equal the request's. On failure both outs stay
    /// null. The evidence hash is the snapshot's own SnapshotHash.
    /// </summary>
    private static bool TryGetBootstrapEvidence(
        HybridEdgePosBootstrapKernelSnapshotResult result,
        HybridEdgeBundleAcquisitionRequest request,
        out PosBootstrapKernelSnapshot? snapshot,
        out HybridEdgePosOrderItemNoteBundleEvidence? evidence)
    {
        snapshot = null;
        evidence = null;
        if (result is not
            {
                Snapshot: { } candidate,
                Source: { } source,
                Freshness: { } freshness,
                SnapshotVersion: { } snapshotVersion,
                ETag: { } eTag,
                GenerationId: { } generationId
            }
            || !IsValidSnapshotVersion(snapshotVersion)
            || string.IsNullOrWhiteSpace(eTag)
            || !IsLowercaseSha256(generationId)
            || !IsLowercaseSha256(candidate.SnapshotHash)
            || candidate.BusinessId != request.BusinessId
            || candidate.RoleVersion != request.RoleVersion
            || !string.Equals(
                candidate.UserScopeSha256,
                request.UserScopeSha256,
                StringComparison.Ordinal))
        {
            return false;
        }

        snapshot = candidate;
        evidence = new HybridEdgePosOrderItemNoteBundleEvidence(
            source,
            freshness,
            eTag,
            generationId,
            snapshotVersion,
            candidate.SnapshotHash);
        return true;
    }

    /// <summary>
    /// HasTargetOrder and Snapshot must agree. With a target order, the overlay hash must equal
    /// both the payload hash and the order's snapshot hash, the order must be the requested one,
    /// and its version must be positive. Without a target order the evidence is still returned and
    /// the snapshot stays null.
    /// </summary>
    private static bool TryGetFloorEvidence(
        HybridEdgePosFloorOrderItemCancelSnapshotResult result,
        string targetOrderStableSyncId,
        out PosOrderItemCancelSnapshot? snapshot,
        out HybridEdgePosOrderItemNoteBundleEvidence? evidence)
    {
        snapshot = null;
        evidence = null;
        if (result is not
            {
                Source: { } source,
                Freshness: { } freshness,
                SnapshotVersion: { } snapshotVersion,
                ETag: { } eTag,
                GenerationId: { } generationId,
                PayloadSha256: { } payloadSha256
            }
            || !IsValidSnapshotVersion(snapshotVersion)
            || string.IsNullOrWhiteSpace(eTag)
            || !IsLowercaseSha256(generationId)
            || !IsLowercaseSha256(payloadSha256)
            || result.HasTargetOrder && result.Snapshot is null
            || !result.HasTargetOrder && result.Snapshot is not null)
        {
            return false;
        }

        if (result.HasTargetOrder)
        {
            var candidate = result.Snapshot!;
            if (candidate.Order is not { } order
                || candidate.SnapshotHash is not { Length: 64 } overlaySnapshotHash
                || !string.Equals(
                    overlaySnapshotHash,
                    payloadSha256,
                    StringComparison.Ordinal)
                || !string.Equals(
                    candidate.SnapshotHash,
                    order.SnapshotHash,
                    StringComparison.Ordinal)
                || !string.Equals(
                    order.OrderStableSyncId,
                    targetOrderStableSyncId,
                    StringComparison.Ordinal)
                || order.Version <= 0)
            {
                return false;
            }

            snapshot = candidate;
        }

        evidence = new HybridEdgePosOrderItemNoteBundleEvidence(
            source,
            freshness,
            eTag,
            generationId,
            snapshotVersion,
            payloadSha256);
        return true;
    }

    private static HybridEdgeBundleAcquisitionRequest CreateRotatedRequest(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgePrincipalLeaseRotation rotation)
    {
        // Only the principal lease token changes; everything else comes from WithPrincipalLease
        // applied to the original request.
        return request.WithPrincipalLease(rotation.Token);
    }

    private static bool IsCanonicalIdentity(string? value)
    {
        // Example: abc passes, but abc with a leading space fails the trim check, a value with a
        // tab fails the control-character check, and a 257-character value fails the length bound.
        return value is { Length: > 0 and <= MaximumIdentityLength }
            && !string.IsNullOrWhiteSpace(value)
            && string.Equals(value, value.Trim(), StringComparison.Ordinal)
            && !value.Any(char.IsControl);
    }

    /// <summary>
    /// Applies the same rules as IsCanonicalIdentity with its own length bound; a null value fails
    /// the pattern despite the non-nullable parameter.
    /// </summary>
    private static bool IsValidSnapshotVersion(string value)
    {
        return value is { Length: > 0 and <= MaximumSnapshotVersionLength }
            && !string.IsNullOrWhiteSpace(value)
            && string.Equals(value, value.Trim(), StringComparison.Ordinal)
            && !value.Any(char.IsControl);
    }
    private static bool IsLowercaseSha256(string? value)
    {
        // Requires exactly 64 characters drawn from 0-9 and a-f, so an uppercase digest of the
        // right length fails.
        return value is { Length: 64 } && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Decides which exceptions thrown during bundle acquisition become a NotEvaluated result; any
    /// other type propagates.
    /// </summary>
    private static bool IsSanitizableProviderException(Exception exception)
    {
        return exception is ArgumentException
            or System.IO.InvalidDataException
            or InvalidOperationException
            or System.Text.Json.JsonException
            or NotSupportedException
            or OverflowException;
    }

    /// <summary>
    /// Decides which exceptions from state resolution and the adapter become a NotEvaluated result
    /// or false; it covers the same types as IsSanitizableProviderException.
    /// </summary>
    private static bool IsFailClosedRuntimeException(Exception exception)
    {
        return exception is ArgumentException
            or System.IO.InvalidDataException
            or InvalidOperationException
            or System.Text.Json.JsonException
            or NotSupportedException
            or OverflowException;
    }
}
