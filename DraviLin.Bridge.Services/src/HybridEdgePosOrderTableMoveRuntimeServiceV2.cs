/*
 * Evaluates a POS order table move at the edge by reading a bootstrap snapshot, checking it
 * against the request's business, role version and user scope, then reading floor evidence and
 * running the kernel adapter over both snapshots. The floor read uses a rotated principal lease
 * when the bootstrap returned one. An invalid request, a mismatch or one of a fixed set of
 * exception types becomes an unavailable result with a short diagnostic reason instead of a thrown
 * error. A successful run returns the kernel result with a binding and evidence that pin the exact
 * snapshot versions and hashes used.
 */
using System.Text.Json;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
namespace DraviLin.Bridge.Services;

/// <summary>
/// Unavailable sets IsEvaluated to false and nulls the kernel result, binding, evidence and floor,
/// carrying only the lease rotation so callers can still pick up a new lease.
/// </summary>
internal sealed record HybridEdgePosOrderTableMoveRuntimeResultV2(bool IsEvaluated, string Reason, PosOrderTableMoveResult? KernelResult, HybridEdgePosOrderTableMoveRuntimeBindingV2? Binding, HybridEdgePosOrderItemNoteBundleEvidence? BootstrapEvidence, HybridEdgePosOrderTableMoveFloorEvidenceV3? FloorEvidence, HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation, PosOrderTableMoveCommand? EffectiveCommand = null)
{ internal const string EvaluatedReason = "edge_pos_table_move_evaluated", UnavailableReason = "edge_pos_table_move_runtime_unavailable"; internal static HybridEdgePosOrderTableMoveRuntimeResultV2 Unavailable(HybridEdgePrincipalLeaseRotation? rotation = null) => new(false, UnavailableReason, null, null, null, null, rotation); }
internal sealed class HybridEdgePosOrderTableMoveRuntimeServiceV2
{
    internal const string Lane = "table-move";
    /// <summary>
    /// The bootstrap source is a delegate, so the provider's cached acquisition or any function
    /// with the same shape can supply snapshots.
    /// </summary>
    private readonly Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgePosBootstrapKernelSnapshotResult>> _bootstrap; private readonly IHybridEdgePosOrderTableMoveFloorSourceV3 _floor;
    internal HybridEdgePosOrderTableMoveRuntimeServiceV2(HybridEdgePosBootstrapKernelSnapshotProvider bootstrap, IHybridEdgePosOrderTableMoveFloorSourceV3 floor) : this(bootstrap.AcquireCachedAsync, floor) { }
    internal HybridEdgePosOrderTableMoveRuntimeServiceV2(Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgePosBootstrapKernelSnapshotResult>> bootstrap, IHybridEdgePosOrderTableMoveFloorSourceV3 floor) { _bootstrap = bootstrap ?? throw new ArgumentNullException(nameof(bootstrap)); _floor = floor ?? throw new ArgumentNullException(nameof(floor)); }
    internal async Task<HybridEdgePosOrderTableMoveRuntimeResultV2> ExecuteAsync(HybridEdgePosOrderTableMoveRuntimeRequestV2 request, CancellationToken cancellationToken)
    {
        // No lease rotation is passed here because nothing has been read yet.
        ArgumentNullException.ThrowIfNull(request, nameof(request)); if (!ValidRequest(request)) { HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(Lane, "request-invalid"); return HybridEdgePosOrderTableMoveRuntimeResultV2.Unavailable(); }
        // The Sanitize filter converts only the listed exception types; others, including
        // cancellation, propagate to the caller.
        HybridEdgePosBootstrapKernelSnapshotResult bootstrap; try { bootstrap = await _bootstrap(request.BundleRequest, cancellationToken).ConfigureAwait(false); } catch (Exception exception) when (Sanitize(exception)) { HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(Lane, "bootstrap-read-failed", exception); return HybridEdgePosOrderTableMoveRuntimeResultV2.Unavailable(); }
        // The snapshot must be available, fully populated and have lowercase SHA-256 hashes. An
        // available snapshot whose scope differs is reported as a scope mismatch, and anything
        // else as unavailable.
        if (bootstrap is not { IsAvailable: true, Snapshot: not null, Source: not null, Freshness: not null, ETag: not null, SnapshotVersion: not null, GenerationId: not null } || !IsSha(bootstrap.Snapshot.SnapshotHash) || !IsSha(bootstrap.GenerationId!) || bootstrap.Snapshot.BusinessId != request.BundleRequest.BusinessId || bootstrap.Snapshot.RoleVersion != request.BundleRequest.RoleVersion || !string.Equals(bootstrap.Snapshot.UserScopeSha256, request.BundleRequest.UserScopeSha256, StringComparison.Ordinal)) { HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(Lane, bootstrap is { IsAvailable: true } ? "bootstrap-scope-mismatch" : "bootstrap-unavailable"); return HybridEdgePosOrderTableMoveRuntimeResultV2.Unavailable(bootstrap?.PrincipalLeaseRotation); }
        var rotation = bootstrap.PrincipalLeaseRotation; var floorRequest = rotation is null ? request.BundleRequest : Rotate(request.BundleRequest, rotation);
        HybridEdgePosOrderTableMoveFloorEvidenceV3? floor; try { floor = await _floor.AcquireAsync(floorRequest, request.Command, cancellationToken).ConfigureAwait(false); } catch (Exception exception) when (Sanitize(exception)) { HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(Lane, "floor-read-failed", exception); return HybridEdgePosOrderTableMoveRuntimeResultV2.Unavailable(rotation); }
        // A rotation returned by the floor read supersedes the bootstrap's; otherwise the
        // bootstrap's is kept.
        rotation = floor?.PrincipalLeaseRotation ?? rotation;
        // When the floor reports local current state, the expected order and table occupancy
        // versions and floor hash are taken from the snapshot just read, so Matches compares
        // against fresh values rather than the caller's.
        var effectiveCommand = floor is { UsesLocalCurrentState: true } ? request.Command with { ExpectedOrderVersion = floor.Snapshot.SourceOrder.Version, ExpectedSourceTableOccupancyVersion = floor.Snapshot.SourceTable.OccupancyVersion, ExpectedTargetTableOccupancyVersion = floor.Snapshot.TargetTable.OccupancyVersion, ExpectedFloorSha256 = floor.PayloadSha256 } : request.Command;
        // A null floor returns unavailable without a diagnostic; only a non-null floor that fails
        // Matches is logged as a version mismatch.
        if (floor?.Matches(effectiveCommand) != true) { if (floor is not null) HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(Lane, "floor-version-mismatch"); return HybridEdgePosOrderTableMoveRuntimeResultV2.Unavailable(rotation); }
        // ValidRequest already limits BusinessId to 1..int.MaxValue, so this checked cast fits.
        // The branch argument is null, matching ValidRequest's requirement that BranchId is null.
        var kernelRequest = new PosOrderTableMoveRuntimeRequest(checked((int)request.BundleRequest.BusinessId), null, request.NodeId, request.BundleRequest.LocalDeviceId, request.UserId, request.BundleRequest.UserScopeSha256, request.BundleRequest.RoleVersion, bootstrap.SnapshotVersion, floor.SnapshotVersion, request.OperationId, request.IdempotencyKey, request.CreatedAtUtc, effectiveCommand); PosOrderTableMoveResult result;
        try { result = PosOrderTableMoveRuntimeAdapter.Execute(kernelRequest, bootstrap.Snapshot, floor.Snapshot); } catch (Exception exception) when (Sanitize(exception)) { HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(Lane, "kernel-failed", exception); return HybridEdgePosOrderTableMoveRuntimeResultV2.Unavailable(rotation); }
        var binding = new HybridEdgePosOrderTableMoveRuntimeBindingV2(kernelRequest.BusinessId, request.BundleRequest.BranchId, kernelRequest.NodeId, kernelRequest.DeviceId, kernelRequest.UserId, kernelRequest.UserScopeSha256, kernelRequest.RoleVersion, bootstrap.SnapshotVersion, bootstrap.Snapshot.SnapshotHash, floor.SnapshotVersion, floor.PayloadSha256);
        // These null-forgiving reads rely on the pattern check above, which rejected any null
        // Source, Freshness, ETag or GenerationId.
        var evidence = new HybridEdgePosOrderItemNoteBundleEvidence(bootstrap.Source!.Value, bootstrap.Freshness!.Value, bootstrap.ETag!, bootstrap.GenerationId!, bootstrap.SnapshotVersion, bootstrap.Snapshot.SnapshotHash);
        return new(true, HybridEdgePosOrderTableMoveRuntimeResultV2.EvaluatedReason, result, binding, evidence, floor, rotation, effectiveCommand);
    }
    private static bool ValidRequest(HybridEdgePosOrderTableMoveRuntimeRequestV2 request)
    {
        // Both bundle types are checked because the same acquisition request drives the bootstrap
        // read and the floor read.
        return request.BundleRequest is { BusinessId: > 0 and <= int.MaxValue, BranchId: null } &&
            request.BundleRequest.IsValidForBundleType("pos-bootstrap-v1") && request.BundleRequest.IsValidForBundleType("pos-floor-v3") && CanonicalId(request.NodeId) && CanonicalId(request.UserId) && CanonicalId(request.OperationId) && CanonicalId(request.IdempotencyKey) &&
            request.CreatedAtUtc != default && request.CreatedAtUtc.Offset == TimeSpan.Zero && request.Command is not null;
    }
    private static HybridEdgeBundleAcquisitionRequest Rotate(HybridEdgeBundleAcquisitionRequest request, HybridEdgePrincipalLeaseRotation rotation) => request.WithPrincipalLease(rotation.Token);
    /// <summary>
    /// Accepts 1 to 256 characters with no surrounding whitespace and no control characters; " abc"
    /// fails because trimming changes it.
    /// </summary>
    private static bool CanonicalId(string? value) => value is { Length: > 0 and <= 256 } && string.Equals(value, value.Trim(), StringComparison.Ordinal) && !value.Any(char.IsControl);
    /// <summary>
    /// Requires exactly 64 lowercase hex digits, so an uppercase hash is rejected.
    /// </summary>
    private static bool IsSha(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Used as an exception filter: a true result means the failure becomes an unavailable result,
    /// and false lets it propagate.
    /// </summary>
    private static bool Sanitize(Exception exception) => exception is ArgumentException or InvalidOperationException or InvalidDataException or JsonException or NotSupportedException or OverflowException;
}
/// <summary>
/// Any is true when either the source or the target flag is set.
/// </summary>
internal readonly record struct HybridEdgePosOrderTableQrAccessFactV3(bool Source, bool Target)
{ internal bool Any => Source || Target; }
