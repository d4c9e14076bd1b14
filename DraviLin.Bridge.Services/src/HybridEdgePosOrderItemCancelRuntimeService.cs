/*
 * Evaluates a cancel of an order item on an edge node. It acquires three cached bundles in a fixed
 * order: the bootstrap kernel snapshot, then the floor snapshot for the target order, then the
 * inventory order lifecycle catalog. Each bundle's evidence is checked against the request, the
 * order's current state is resolved, and the result goes to the kernel cancel adapter. Any
 * expected failure becomes a NotEvaluated result with a reason code, while cancellation still
 * throws. A principal lease rotation returned by one acquisition rewrites the request for the next
 * one, and the newest rotation is reported in every result after the bootstrap step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderItemCancelRuntimeService
{
    /// <summary>
    /// Inclusive upper bound, in UTF-16 code units, applied by IsCanonicalIdentity to node, user,
    /// operation, idempotency and order ids.
    /// </summary>
    private const int MaximumIdentityLength = 256;

    /// <summary>
    /// Inclusive upper bound, in UTF-16 code units, applied by IsValidSnapshotVersion to the
    /// bootstrap, floor and inventory snapshot versions.
    /// </summary>
    private const int MaximumSnapshotVersionLength = 256;

    /// <summary>
    /// The three acquisitions are held as delegates so that both constructors can fill them in the
    /// same way; ExecuteAsync calls them in field order.
    /// </summary>
    private readonly Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgePosBootstrapKernelSnapshotResult>> _acquireBootstrapAsync;

    private readonly Func<HybridEdgeBundleAcquisitionRequest, string, CancellationToken, Task<HybridEdgePosFloorOrderItemCancelSnapshotResult>> _acquireFloorAsync;

    /// <summary>
    /// Takes no bundle type argument, so whichever constructor is used fixes which bundle this
    /// returns.
    /// </summary>
    private readonly Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgeBundleAcquisitionResult>> _acquireInventoryAsync;

    private readonly HybridEdgeCurrentKitchenOrderStateResolver _currentStateResolver;

    /// <summary>
    /// Binds the providers' AcquireCachedAsync methods. The inventory bundle type string must stay
    /// identical to the one checked in IsValidRequest and TryGetInventoryEvidence, or every
    /// inventory bundle fails evidence binding.
    /// </summary>
    internal HybridEdgePosOrderItemCancelRuntimeService(HybridEdgePosBootstrapKernelSnapshotProvider bootstrapProvider, HybridEdgePosFloorOrderItemCancelSnapshotProvider floorProvider, ILocalNodeEdgeBundleAcquisition bundleAcquisition, HybridEdgeCurrentKitchenOrderStateResolver currentStateResolver)
    {
        ArgumentNullException.ThrowIfNull(bootstrapProvider);
        ArgumentNullException.ThrowIfNull(floorProvider);
        ArgumentNullException.ThrowIfNull(bundleAcquisition);
        _currentStateResolver = currentStateResolver ?? throw new ArgumentNullException("currentStateResolver");
        _acquireBootstrapAsync = bootstrapProvider.AcquireCachedAsync;
        _acquireFloorAsync = floorProvider.AcquireCachedAsync;
        _acquireInventoryAsync = (HybridEdgeBundleAcquisitionRequest request, CancellationToken cancellationToken) => bundleAcquisition.AcquireCachedAsync("pos-inventory-order-lifecycle-catalog-v2", request, cancellationToken);
    }

    /// <summary>
    /// Takes the acquisition functions directly. Each argument is null-checked and throws
    /// ArgumentNullException with its parameter name.
    /// </summary>
    internal HybridEdgePosOrderItemCancelRuntimeService(Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgePosBootstrapKernelSnapshotResult>> acquireBootstrapAsync, Func<HybridEdgeBundleAcquisitionRequest, string, CancellationToken, Task<HybridEdgePosFloorOrderItemCancelSnapshotResult>> acquireFloorAsync, Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgeBundleAcquisitionResult>> acquireInventoryAsync, HybridEdgeCurrentKitchenOrderStateResolver currentStateResolver)
    {
        _acquireBootstrapAsync = acquireBootstrapAsync ?? throw new ArgumentNullException("acquireBootstrapAsync");
        _acquireFloorAsync = acquireFloorAsync ?? throw new ArgumentNullException("acquireFloorAsync");
        _acquireInventoryAsync = acquireInventoryAsync ?? throw new ArgumentNullException("acquireInventoryAsync");
        _currentStateResolver = currentStateResolver ?? throw new ArgumentNullException("currentStateResolver");
    }

    /// <summary>
    /// Runs the steps in order, and each step's output feeds the next. Bootstrap evidence gates the
    /// floor fetch, floor evidence gates current-state resolution, and inventory evidence gates the
    /// kernel call. A failing step returns NotEvaluated without running the later steps.
    /// </summary>
    internal async Task<HybridEdgePosOrderItemCancelRuntimeResult> ExecuteAsync(HybridEdgePosOrderItemCancelRuntimeRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // Checked before any provider call, so a malformed request never reaches a cache or the
        // network.
        if (!IsValidRequest(request))
        {
            return HybridEdgePosOrderItemCancelRuntimeResult.NotEvaluated("edge_pos_order_item_cancel_request_invalid");
        }

        HybridEdgeBundleAcquisitionRequest bundleRequest = request.BundleRequest;
        HybridEdgePosBootstrapKernelSnapshotResult bootstrapResult;
        try
        {
            bootstrapResult = await _acquireBootstrapAsync(bundleRequest, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception exception) when (IsSanitizableProviderException(exception))
        {
            return HybridEdgePosOrderItemCancelRuntimeResult.NotEvaluated("edge_pos_order_item_cancel_runtime_invalid");
        }
        // Rechecked after each await so that a cancellation raised during an acquisition throws
        // rather than producing a NotEvaluated result.
        cancellationToken.ThrowIfCancellationRequested();
        if (bootstrapResult == null || !bootstrapResult.IsAvailable)
        {
            return HybridEdgePosOrderItemCancelRuntimeResult.NotEvaluated("edge_pos_order_item_cancel_bootstrap_unavailable");
        }

        // Captured before the evidence check, so a caller still receives a rotated lease even when
        // the snapshot fails to bind.
        HybridEdgePrincipalLeaseRotation principalLeaseRotation = bootstrapResult.PrincipalLeaseRotation;
        if (!TryGetBootstrapEvidence(bootstrapResult, bundleRequest, out PosBootstrapKernelSnapshot snapshot, out HybridEdgePosOrderItemCancelBundleEvidence evidence))
        {
            return HybridEdgePosOrderItemCancelRuntimeResult.NotEvaluated("edge_pos_order_item_cancel_snapshot_binding_invalid", principalLeaseRotation);
        }

        // When the bootstrap step rotated the principal lease, the floor fetch must present the
        // new token.
        HybridEdgeBundleAcquisitionRequest floorRequest = ((principalLeaseRotation == null) ? bundleRequest : CreateRotatedRequest(bundleRequest, principalLeaseRotation));
        HybridEdgePosFloorOrderItemCancelSnapshotResult floorResult;
        try
        {
            floorResult = await _acquireFloorAsync(floorRequest, request.Command.OrderStableSyncId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception exception) when (IsSanitizableProviderException(exception))
        {
            return HybridEdgePosOrderItemCancelRuntimeResult.NotEvaluated("edge_pos_order_item_cancel_runtime_invalid", principalLeaseRotation);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Falls back to the bootstrap rotation when the floor result is null or carries none.
        // Example: bootstrap rotates to token A and the floor step returns no rotation, so
        // latestRotation stays A.
        HybridEdgePrincipalLeaseRotation latestRotation = floorResult?.PrincipalLeaseRotation ?? principalLeaseRotation;
        if (floorResult == null || !floorResult.IsAvailable)
        {
            return HybridEdgePosOrderItemCancelRuntimeResult.NotEvaluated("edge_pos_order_item_cancel_floor_unavailable", latestRotation);
        }
        // On success floorSnapshot may still be null, when the floor bundle reports no target
        // order; that null is passed on to the resolver.
        if (!TryGetFloorEvidence(floorResult, request.Command.OrderStableSyncId, out PosOrderItemCancelSnapshot floorSnapshot, out HybridEdgePosOrderItemCancelBundleEvidence floorEvidence))
        {
            return HybridEdgePosOrderItemCancelRuntimeResult.NotEvaluated("edge_pos_order_item_cancel_snapshot_binding_invalid", latestRotation);
        }

        PosOrderItemCancelSnapshot currentState;
        try
        {
            // The checked cast cannot overflow here, because IsValidRequest already bounded
            // BusinessId to 1..int.MaxValue. The floor result's ReadSignedOrder is passed as a
            // function so the resolver can read the signed order itself.
            currentState = await _currentStateResolver.ResolveItemMutationCurrentStateAsync(checked((int)bundleRequest.BusinessId), request.NodeId, request.Command.OrderStableSyncId, request.Command.ExpectedOrderVersion, floorSnapshot, cancellationToken, floorResult.ReadSignedOrder).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (HybridEdgeLocalOrderRevisionConflictException)
        {
            return HybridEdgePosOrderItemCancelRuntimeResult.NotEvaluated("edge_pos_order_item_cancel_order_version_conflict", latestRotation);
        }
        catch (Exception exception) when (IsFailClosedRuntimeException(exception))
        {
            return HybridEdgePosOrderItemCancelRuntimeResult.NotEvaluated("edge_pos_order_item_cancel_current_state_unbound", latestRotation);
        }

        // Built from floorRequest, which may already carry the bootstrap token, then re-rotated
        // with the newest rotation. If the floor step did not rotate, the bootstrap token is
        // applied again.
        HybridEdgeBundleAcquisitionRequest inventoryRequest = ((latestRotation == null) ? floorRequest : CreateRotatedRequest(floorRequest, latestRotation));
        HybridEdgeBundleAcquisitionResult inventoryResult;
        try
        {
            inventoryResult = await _acquireInventoryAsync(inventoryRequest, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception exception) when (IsSanitizableProviderException(exception))
        {
            return HybridEdgePosOrderItemCancelRuntimeResult.NotEvaluated("edge_pos_order_item_cancel_runtime_invalid", latestRotation);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Keeps the inventory rotation if one is present, so the returned lease is always the most
        // recent one seen.
        latestRotation = inventoryResult?.PrincipalLeaseRotation ?? latestRotation;
        // A null result, an unavailable result and an unbindable result are all reported as
        // snapshot_binding_invalid.
        if (inventoryResult == null || !inventoryResult.IsAvailable || !TryGetInventoryEvidence(inventoryResult, inventoryRequest, out HybridEdgePosOrderItemCancelBundleEvidence inventoryEvidence))
        {
            return HybridEdgePosOrderItemCancelRuntimeResult.NotEvaluated("edge_pos_order_item_cancel_snapshot_binding_invalid", latestRotation);
        }

        // Bootstrap and floor snapshot versions are both passed, so the kernel request names the
        // exact bundles its decision relied on.
        PosOrderItemCancelRuntimeRequest runtimeRequest = new PosOrderItemCancelRuntimeRequest(checked((int)bundleRequest.BusinessId), null, request.NodeId, bundleRequest.LocalDeviceId, request.UserId, bundleRequest.UserScopeSha256, bundleRequest.RoleVersion, evidence.SnapshotVersion, floorEvidence.SnapshotVersion, request.OperationId, request.IdempotencyKey, request.CreatedAtUtc, request.Command);
        PosOrderItemCancelResult binding;
        try
        {
            // The adapter receives the bootstrap snapshot, the floor payload hash and the resolved
            // current state. Its argument and data exceptions become runtime_invalid.
            binding = PosOrderItemCancelRuntimeAdapter.Execute(runtimeRequest, snapshot, floorEvidence.PayloadSha256, currentState);
        }
        catch (Exception exception) when (IsFailClosedRuntimeException(exception))
        {
            return HybridEdgePosOrderItemCancelRuntimeResult.NotEvaluated("edge_pos_order_item_cancel_runtime_invalid", latestRotation);
        }
        // Records identity plus the version and payload hash of all three bundles next to the
        // kernel result.
        HybridEdgePosOrderItemCancelRuntimeBinding runtimeBinding = new HybridEdgePosOrderItemCancelRuntimeBinding(runtimeRequest.BusinessId, bundleRequest.BranchId, runtimeRequest.NodeId, runtimeRequest.DeviceId, runtimeRequest.UserId, runtimeRequest.UserScopeSha256, runtimeRequest.RoleVersion, evidence.SnapshotVersion, evidence.PayloadSha256, floorEvidence.SnapshotVersion, floorEvidence.PayloadSha256, inventoryEvidence.SnapshotVersion, inventoryEvidence.PayloadSha256);
        return HybridEdgePosOrderItemCancelRuntimeResult.Evaluated(binding, runtimeBinding, evidence, floorEvidence, inventoryEvidence, latestRotation);
    }

    /// <summary>
    /// Requires BusinessId in 1..int.MaxValue and no BranchId, with the bundle request valid for
    /// all three bundle types. Node, user, operation, idempotency and order ids must be canonical.
    /// CreatedAtUtc must be non-default with a zero offset, and Command must be non-null.
    /// </summary>
    private static bool IsValidRequest(HybridEdgePosOrderItemCancelRuntimeRequest request)
    {
        HybridEdgeBundleAcquisitionRequest bundleRequest = request.BundleRequest;
        if (bundleRequest != null)
        {
            long businessId = bundleRequest.BusinessId;
            if (businessId > 0 && businessId <= int.MaxValue && !bundleRequest.BranchId.HasValue && bundleRequest.IsValidForBundleType("pos-bootstrap-v1") && bundleRequest.IsValidForBundleType("pos-floor-v2") && bundleRequest.IsValidForBundleType("pos-inventory-order-lifecycle-catalog-v2") && IsCanonicalIdentity(request.NodeId) && IsCanonicalIdentity(request.UserId) && IsCanonicalIdentity(request.OperationId) && IsCanonicalIdentity(request.IdempotencyKey) && request.CreatedAtUtc != default(DateTimeOffset) && request.CreatedAtUtc.Offset == TimeSpan.Zero && request.Command != null)
            {
                return IsCanonicalIdentity(request.Command.OrderStableSyncId);
            }
        }
        return false;
    }

    /// <summary>
    /// The snapshot binds only if source, freshness, snapshot version, a non-blank ETag, a
    /// lowercase SHA-256 generation id and a lowercase SHA-256 snapshot hash are all present. Its
    /// business id, role version and user scope (ordinal) must also match the request. Its hash
    /// becomes the evidence payload hash.
    /// </summary>
    private static bool TryGetBootstrapEvidence(HybridEdgePosBootstrapKernelSnapshotResult result, HybridEdgeBundleAcquisitionRequest request, out PosBootstrapKernelSnapshot snapshot, out HybridEdgePosOrderItemCancelBundleEvidence evidence)
    {
        snapshot = null;
        evidence = null;
        PosBootstrapKernelSnapshot kernelSnapshot = result.Snapshot;
        HybridEdgeBundleAcquisitionSource? source = result.Source;
        if (kernelSnapshot != null && source.HasValue)
        {
            HybridEdgeBundleAcquisitionSource acquisitionSource = source.GetValueOrDefault();
            HybridEdgeBundleFreshness? freshness = result.Freshness;
            if (freshness.HasValue)
            {
                HybridEdgeBundleFreshness bundleFreshness = freshness.GetValueOrDefault();
                string snapshotVersion = result.SnapshotVersion;
                if (snapshotVersion != null && IsValidSnapshotVersion(snapshotVersion))
                {
                    string eTag = result.ETag;
                    if (eTag != null && !string.IsNullOrWhiteSpace(eTag))
                    {
                        string generationId = result.GenerationId;
                        // Compared against the unrotated request passed in from ExecuteAsync.
                        if (generationId != null && IsLowercaseSha256(generationId) && IsLowercaseSha256(kernelSnapshot.SnapshotHash) && kernelSnapshot.BusinessId == request.BusinessId && kernelSnapshot.RoleVersion == request.RoleVersion && string.Equals(kernelSnapshot.UserScopeSha256, request.UserScopeSha256, StringComparison.Ordinal))
                        {
                            snapshot = kernelSnapshot;
                            evidence = new HybridEdgePosOrderItemCancelBundleEvidence(acquisitionSource, bundleFreshness, eTag, generationId, snapshotVersion, kernelSnapshot.SnapshotHash);
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure returns false with both outputs null. A
    /// result with no target order still succeeds, yielding evidence but a null snapshot.
    /// </summary>
    private static bool TryGetFloorEvidence(HybridEdgePosFloorOrderItemCancelSnapshotResult result, string targetOrderStableSyncId, out PosOrderItemCancelSnapshot snapshot, out HybridEdgePosOrderItemCancelBundleEvidence evidence)
    {
        snapshot = null;
        evidence = null;
        HybridEdgeBundleAcquisitionSource? source = result.Source;
        if (!source.HasValue)
        {
            return false;
        }
        HybridEdgeBundleFreshness? freshness = result.Freshness;
        if (!freshness.HasValue)
        {
            return false;
        }
        string snapshotVersion = result.SnapshotVersion;
        if (snapshotVersion == null || !IsValidSnapshotVersion(snapshotVersion))
        {
            return false;
        }
        string eTag = result.ETag;
        if (eTag == null || string.IsNullOrWhiteSpace(eTag))
        {
            return false;
        }
        string generationId = result.GenerationId;
        if (generationId == null || !IsLowercaseSha256(generationId))
        {
            return false;
        }
        string payloadSha256 = result.PayloadSha256;
        // HasTargetOrder must agree with whether Snapshot is present. Example: HasTargetOrder true
        // with a null Snapshot fails here.
        if (payloadSha256 == null || !IsLowercaseSha256(payloadSha256) || result.HasTargetOrder != (result.Snapshot != null))
        {
            return false;
        }
        if (result.HasTargetOrder)
        {
            PosOrderItemCancelSnapshot targetSnapshot = result.Snapshot;
            // The snapshot hash must equal the bundle payload hash, the order id must match
            // ordinally, and the order version must be at least 1.
            if (!IsLowercaseSha256(targetSnapshot.SnapshotHash) || !string.Equals(targetSnapshot.SnapshotHash, payloadSha256, StringComparison.Ordinal) || !string.Equals(targetSnapshot.Order.OrderStableSyncId, targetOrderStableSyncId, StringComparison.Ordinal) || targetSnapshot.Order.Version <= 0)
            {
                return false;
            }
            snapshot = targetSnapshot;
        }
        evidence = new HybridEdgePosOrderItemCancelBundleEvidence(source.GetValueOrDefault(), freshness.GetValueOrDefault(), eTag, generationId, snapshotVersion, payloadSha256);
        return true;
    }

    /// <summary>
    /// Returns a request carrying the rotation's token; the input request is passed to
    /// WithPrincipalLease and is not assigned here.
    /// </summary>
    private static HybridEdgeBundleAcquisitionRequest CreateRotatedRequest(HybridEdgeBundleAcquisitionRequest request, HybridEdgePrincipalLeaseRotation rotation)
    {
        return request.WithPrincipalLease(rotation.Token);
    }

    /// <summary>
    /// Evidence comes from the verified manifest, not a decoded payload. Unlike the other two
    /// bundles, the ETag only has to be non-empty, so a whitespace-only ETag passes.
    /// </summary>
    private static bool TryGetInventoryEvidence(HybridEdgeBundleAcquisitionResult result, HybridEdgeBundleAcquisitionRequest request, out HybridEdgePosOrderItemCancelBundleEvidence evidence)
    {
        evidence = null;
        DraviLin.Edge.Contracts.Bundles.EdgeBundleManifestV1 manifest = result.VerifiedEnvelope?.Manifest;
        HybridEdgeBundleAcquisitionSource? source = result.Source;
        if (manifest != null && source.HasValue)
        {
            HybridEdgeBundleAcquisitionSource acquisitionSource = source.GetValueOrDefault();
            HybridEdgeBundleFreshness? freshness = result.Freshness;
            if (freshness.HasValue)
            {
                HybridEdgeBundleFreshness bundleFreshness = freshness.GetValueOrDefault();
                string eTag = result.ETag;
                if (eTag != null && eTag.Length > 0)
                {
                    string generationId = result.GenerationId;
                    if (generationId != null && IsLowercaseSha256(generationId) && string.Equals(manifest.BundleType, "pos-inventory-order-lifecycle-catalog-v2", StringComparison.Ordinal) && manifest.BusinessId == request.BusinessId)
                    {
                        long? manifestBranchId = manifest.BranchId;
                        long? requestBranchId = request.BranchId;
                        // Branch ids match only when both are null or both hold the same value.
                        // Example: manifest 0 against request null has equal defaults but
                        // different HasValue, so it fails.
                        if (manifestBranchId.GetValueOrDefault() == requestBranchId.GetValueOrDefault() && manifestBranchId.HasValue == requestBranchId.HasValue && manifest.RoleVersion == request.RoleVersion && string.Equals(manifest.UserScopeSha256, request.UserScopeSha256, StringComparison.Ordinal) && IsValidSnapshotVersion(manifest.SnapshotVersion) && IsLowercaseSha256(manifest.PayloadSha256))
                        {
                            evidence = new HybridEdgePosOrderItemCancelBundleEvidence(acquisitionSource, bundleFreshness, eTag, generationId, manifest.SnapshotVersion, manifest.PayloadSha256);
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }

    private static bool IsCanonicalIdentity(string? value)
    {
        // Rejects null, empty, over-length, all-whitespace, padded and control-character values.
        // Examples: " abc" fails the Trim comparison, and "a\tb" fails the control-character
        // check.
        return value != null && value.Length > 0 && value.Length <= MaximumIdentityLength && !string.IsNullOrWhiteSpace(value) && string.Equals(value, value.Trim(), StringComparison.Ordinal) && !value.Any(char.IsControl);
    }

    private static bool IsValidSnapshotVersion(string? value)
    {
        // Applies the same rules as IsCanonicalIdentity with the snapshot-version bound.
        return value != null && value.Length > 0 && value.Length <= MaximumSnapshotVersionLength && !string.IsNullOrWhiteSpace(value) && string.Equals(value, value.Trim(), StringComparison.Ordinal) && !value.Any(char.IsControl);
    }

    /// <summary>
    /// Accepts exactly 64 characters from 0-9 and a-f. Uppercase hex, such as an "A", is rejected,
    /// as is any other length.
    /// </summary>
    private static bool IsLowercaseSha256(string? value)
    {
        if (value != null && value.Length == 64)
        {
            return value.All(delegate (char character)
            {
                bool result;
                switch (character)
                {
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                    case 'a':
                    case 'b':
                    case 'c':
                    case 'd':
                    case 'e':
                    case 'f':
                        result = true;
                        break;
                    default:
                        result = false;
                        break;
                }
                return result;
            });
        }
        return false;
    }

    /// <summary>
    /// Lists the exception types from a provider call that ExecuteAsync turns into runtime_invalid;
    /// all other types propagate.
    /// </summary>
    private static bool IsSanitizableProviderException(Exception exception)
    {
        return exception is ArgumentException || exception is InvalidDataException || exception is InvalidOperationException || exception is JsonException || exception is NotSupportedException || exception is OverflowException;
    }

    /// <summary>
    /// Lists the exception types from state resolution or the kernel adapter that ExecuteAsync
    /// turns into a NotEvaluated result; the set matches the provider filter.
    /// </summary>
    private static bool IsFailClosedRuntimeException(Exception exception)
    {
        return exception is ArgumentException || exception is InvalidDataException || exception is InvalidOperationException || exception is JsonException || exception is NotSupportedException || exception is OverflowException;
    }
}
