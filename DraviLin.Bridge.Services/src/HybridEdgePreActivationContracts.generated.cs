/*
 * Runs a table operational-state command through the POS kernel against two cached snapshots and
 * returns the outcome together with the evidence that produced it. ExecuteAsync validates the
 * request and fetches the bootstrap snapshot, which must match the request's business, role
 * version and user scope. If the bootstrap carries a principal lease rotation, the rotated request
 * is used to fetch the floor snapshot. Both snapshots and their versions feed one synchronous
 * kernel call. Failed checks and the exception kinds accepted by Sanitize become an unavailable
 * result instead of a throw, and once a bootstrap result exists the newest known lease rotation
 * travels with every outcome.
 */
using PosKernelTableResult = DraviLin.PosKernel.PosTableOperationalStateResult;
using PosKernelTableRuntimeResult = DraviLin.PosKernel.EdgeAdapter.PosTableOperationalStateRuntimeResult;
using PosKernelTableAdapter = DraviLin.PosKernel.EdgeAdapter.PosTableOperationalStateRuntimeAdapter;
using PosKernelTableRequest = DraviLin.PosKernel.EdgeAdapter.PosTableOperationalStateRuntimeRequest;

namespace DraviLin.Bridge.Services;

/// <summary>
/// IsEvaluated is true only when the kernel actually ran; in every unavailable result all other
/// fields except PrincipalLeaseRotation are null.
/// </summary>
internal sealed record HybridEdgePosTableOperationalStateRuntimeResultV2(
    bool IsEvaluated,
    PosKernelTableResult? KernelResult,
    HybridEdgePosTableOperationalStateRuntimeBindingV2? Binding,
    HybridEdgePosOrderItemNoteBundleEvidence? BootstrapEvidence,
    HybridEdgePosTableOperationalStateFloorEvidenceV3? FloorEvidence,
    HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation)
{
    /// <summary>
    /// Failure results still carry any rotation already issued, so the caller can persist a new
    /// lease token even when evaluation stops early.
    /// </summary>
    internal static HybridEdgePosTableOperationalStateRuntimeResultV2 Unavailable(HybridEdgePrincipalLeaseRotation? rotation = null)
        => new(false, null, null, null, null, rotation);
}

internal sealed class HybridEdgePosTableOperationalStateRuntimeServiceV2
{
    private readonly HybridEdgePosBootstrapKernelSnapshotProvider _bootstrap;
    private readonly IHybridEdgePosTableOperationalStateFloorSourceV3 _floor;

    public HybridEdgePosTableOperationalStateRuntimeServiceV2(
        HybridEdgePosBootstrapKernelSnapshotProvider bootstrap,
        IHybridEdgePosTableOperationalStateFloorSourceV3 floor)
    {
        _bootstrap = bootstrap ?? throw new ArgumentNullException(nameof(bootstrap));
        _floor = floor ?? throw new ArgumentNullException(nameof(floor));
    }

    /// <summary>
    /// Every step after validation returns early on failure, so at most one kernel call happens per
    /// request. Exceptions outside the Sanitize set, such as cancellation, propagate to the caller.
    /// </summary>
    internal async Task<HybridEdgePosTableOperationalStateRuntimeResultV2> ExecuteAsync(
        HybridEdgePosTableOperationalStateRuntimeRequestV2 request,
        CancellationToken cancellationToken)
    {
        // Requests that fail validation are rejected before any snapshot is fetched, so no
        // rotation can be attached to this result.
        if (!Valid(request))
        {
            return HybridEdgePosTableOperationalStateRuntimeResultV2.Unavailable();
        }

        HybridEdgePosBootstrapKernelSnapshotResult? bootstrap;
        try
        {
            bootstrap = await _bootstrap.AcquireCachedAsync(
                    request.BundleRequest,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (Sanitize(exception))
        {
            return HybridEdgePosTableOperationalStateRuntimeResultV2.Unavailable();
        }

        // Every field checked for null here is dereferenced later, for example Source.Value and
        // ETag. The snapshot identity must also equal the request's, with the user-scope hash
        // compared ordinally, so the kernel never evaluates against another business's or scope's
        // data.
        if (bootstrap is null ||
            !bootstrap.IsAvailable ||
            bootstrap.Snapshot is null ||
            bootstrap.Source is null ||
            bootstrap.Freshness is null ||
            bootstrap.ETag is null ||
            bootstrap.SnapshotVersion is null ||
            bootstrap.GenerationId is null ||
            bootstrap.Snapshot.BusinessId != request.BundleRequest.BusinessId ||
            bootstrap.Snapshot.RoleVersion != request.BundleRequest.RoleVersion ||
            !string.Equals(
                bootstrap.Snapshot.UserScopeSha256,
                request.BundleRequest.UserScopeSha256,
                StringComparison.Ordinal))
        {
            // The null-conditional keeps a rotation from a bootstrap result that is present but
            // rejected, and passes null when no result came back.
            return HybridEdgePosTableOperationalStateRuntimeResultV2.Unavailable(
                bootstrap?.PrincipalLeaseRotation);
        }

        var rotation = bootstrap.PrincipalLeaseRotation;
        // The effective request, not the caller's original, supplies the device id, user scope and
        // role version for the floor fetch and the kernel request.
        var effectiveBundleRequest = rotation is null
            ? request.BundleRequest
            : Rotate(
                request.BundleRequest,
                rotation);

        HybridEdgePosTableOperationalStateFloorEvidenceV3? floor;
        try
        {
            floor = await _floor.AcquireAsync(
                    effectiveBundleRequest,
                    request.Command,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (Sanitize(exception))
        {
            return HybridEdgePosTableOperationalStateRuntimeResultV2.Unavailable(
                rotation);
        }

        // A rotation reported by the floor source supersedes the bootstrap's. For example,
        // bootstrap rotation A and floor rotation B yield B, and a floor without a rotation keeps
        // A.
        var floorRotation = floor?.PrincipalLeaseRotation ?? rotation;
        if (floor is null || !floor.Matches(request.Command))
        {
            return HybridEdgePosTableOperationalStateRuntimeResultV2.Unavailable(
                floorRotation);
        }

        // The checked cast sits outside any try block, so an out-of-range BusinessId would throw
        // OverflowException to the caller; Valid limits the incoming BusinessId to
        // 1..Int32.MaxValue. The null branch argument matches Valid's requirement that BranchId is
        // null.
        var kernelRequest = new PosKernelTableRequest(
            checked((int)effectiveBundleRequest.BusinessId),
            null,
            request.NodeId,
            effectiveBundleRequest.LocalDeviceId,
            request.UserId,
            effectiveBundleRequest.UserScopeSha256,
            effectiveBundleRequest.RoleVersion,
            bootstrap.SnapshotVersion,
            floor.SnapshotVersion,
            request.OperationId,
            request.IdempotencyKey,
            request.CreatedAtUtc,
            request.Command);
        PosKernelTableRuntimeResult kernelResult;
        try
        {
            kernelResult = PosKernelTableAdapter.ExecuteWithContext(
                kernelRequest,
                bootstrap.Snapshot,
                floor.Snapshot);
        }
        catch (Exception exception) when (Sanitize(exception))
        {
            return HybridEdgePosTableOperationalStateRuntimeResultV2.Unavailable(
                floorRotation);
        }

        // The binding is built from kernelRequest, so it records exactly the identity the kernel
        // evaluated, along with each snapshot's version and hash.
        var binding = new HybridEdgePosTableOperationalStateRuntimeBindingV2(
            kernelRequest.BusinessId,
            null,
            kernelRequest.NodeId,
            kernelRequest.DeviceId,
            kernelRequest.UserId,
            kernelRequest.UserScopeSha256,
            kernelRequest.RoleVersion,
            bootstrap.SnapshotVersion,
            bootstrap.Snapshot.SnapshotHash,
            floor.SnapshotVersion,
            floor.PayloadSha256);
        // Source and Freshness are nullable values unwrapped with .Value; the earlier null checks
        // keep this from throwing.
        var bundleEvidence = new HybridEdgePosOrderItemNoteBundleEvidence(
            bootstrap.Source.Value,
            bootstrap.Freshness.Value,
            bootstrap.ETag,
            bootstrap.GenerationId,
            bootstrap.SnapshotVersion,
            bootstrap.Snapshot.SnapshotHash);
        return new(
            true,
            kernelResult.Result,
            binding,
            bundleEvidence,
            floor,
            floorRotation);
    }

    /// <summary>
    /// A valid request has a BusinessId in 1..Int32.MaxValue and no branch, a bundle request
    /// accepted for both bundle types used here, four canonical identifiers, a non-default
    /// CreatedAtUtc with zero offset and a non-null command.
    /// </summary>
    private static bool Valid(HybridEdgePosTableOperationalStateRuntimeRequestV2 request)
    {
        return request.BundleRequest is { } bundleRequest &&
               bundleRequest.BusinessId > 0 &&
               bundleRequest.BusinessId <= int.MaxValue &&
               bundleRequest.BranchId is null &&
               bundleRequest.IsValidForBundleType("pos-bootstrap-v1") &&
               bundleRequest.IsValidForBundleType("pos-floor-v3") &&
               Canonical(request.NodeId) &&
               Canonical(request.UserId) &&
               Canonical(request.OperationId) &&
               Canonical(request.IdempotencyKey) &&
               request.CreatedAtUtc != default &&
               request.CreatedAtUtc.Offset == TimeSpan.Zero &&
               request.Command is not null;
    }

    private static HybridEdgeBundleAcquisitionRequest Rotate(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgePrincipalLeaseRotation rotation)
        => request.WithPrincipalLease(rotation.Token);

    /// <summary>
    /// A canonical value is 1 to 256 characters, has no leading or trailing whitespace and contains
    /// no control characters; for example, " abc" and "a\tb" both fail.
    /// </summary>
    private static bool Canonical(string? value)
    {
        return value is not null &&
               value.Length is > 0 and <= 256 &&
               string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
               !value.Any(char.IsControl);
    }

    /// <summary>
    /// Used as an exception filter, so listed types and their subclasses are caught.
    /// ArgumentNullException and ObjectDisposedException also qualify through ArgumentException and
    /// InvalidOperationException, while any other exception propagates.
    /// </summary>
    private static bool Sanitize(Exception exception)
    {
        return exception is
            ArgumentException or
            InvalidDataException or
            InvalidOperationException or
            System.Text.Json.JsonException or
            NotSupportedException or
            OverflowException;
    }
}
