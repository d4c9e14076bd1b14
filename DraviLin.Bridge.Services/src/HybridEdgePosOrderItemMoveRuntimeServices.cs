/*
 * Runs an order item move against the local point-of-sale kernel and builds the side effects that
 * persist an accepted move. ExecuteAsync checks the request, reads a cached bootstrap snapshot and
 * then a floor snapshot, and passes both to the kernel adapter. A rotated principal lease from
 * either read is carried forward to later reads and to every result, including failures. The
 * factory turns an accepted result into journal side effects: overlay writes for the source and
 * target orders, an optional local current-order merge, and an optional print effect.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;
internal sealed record HybridEdgePosOrderItemMoveRuntimeRequestV2(
    HybridEdgeBundleAcquisitionRequest BundleRequest,
    string NodeId,
    string UserId,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosOrderItemMoveCommand Command);
internal sealed record HybridEdgePosOrderItemMoveRuntimeResultV2(
    bool IsEvaluated,
    PosOrderItemMoveResult KernelResult,
    HybridEdgePosOrderItemNoteBundleEvidence BootstrapEvidence,
    HybridEdgePosOrderItemMoveFloorEvidenceV3 FloorEvidence,
    HybridEdgePrincipalLeaseRotation PrincipalLeaseRotation,
    PosOrderItemMoveCommand EffectiveCommand = null)
{
    /// <summary>
    /// Returns a result with IsEvaluated false and no kernel data. It still carries any lease
    /// rotation already seen, so a caller can keep a rotated token when the move never reached the
    /// kernel.
    /// </summary>
    internal static HybridEdgePosOrderItemMoveRuntimeResultV2 Unavailable(HybridEdgePrincipalLeaseRotation rotation = null) =>
        new(false, null, null, null, rotation, null);
}
internal sealed class HybridEdgePosOrderItemMoveRuntimeServiceV2
{
    /// <summary>
    /// Lane tag passed to every diagnostics call made by this service.
    /// </summary>
    internal const string Lane = "item-move";
    private readonly Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgePosBootstrapKernelSnapshotResult>> _bootstrap;
    private readonly IHybridEdgePosOrderItemMoveFloorSourceV3 _floor;
    /// <summary>
    /// Binds the provider's cached acquisition method as the bootstrap delegate.
    /// </summary>
    internal HybridEdgePosOrderItemMoveRuntimeServiceV2(HybridEdgePosBootstrapKernelSnapshotProvider bootstrap,
        IHybridEdgePosOrderItemMoveFloorSourceV3 floor) : this(bootstrap.AcquireCachedAsync, floor) { }
    internal HybridEdgePosOrderItemMoveRuntimeServiceV2(
        Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgePosBootstrapKernelSnapshotResult>> bootstrap,
        IHybridEdgePosOrderItemMoveFloorSourceV3 floor)
    {
        _bootstrap = bootstrap ?? throw new ArgumentNullException(nameof(bootstrap));
        _floor = floor ?? throw new ArgumentNullException(nameof(floor));
    }
    internal async Task<HybridEdgePosOrderItemMoveRuntimeResultV2> ExecuteAsync(
        HybridEdgePosOrderItemMoveRuntimeRequestV2 request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!Valid(request))
        {
            HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(Lane, "request-invalid", null);
            return HybridEdgePosOrderItemMoveRuntimeResultV2.Unavailable();
        }
        HybridEdgePosBootstrapKernelSnapshotResult bootstrap;
        try
        {
            // Only the exception types accepted by Sanitize become an unavailable result. Any
            // other exception, including a cancellation, propagates to the caller.
            bootstrap = await _bootstrap(request.BundleRequest, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (Sanitize(exception))
        {
            HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(Lane, "bootstrap-read-failed", exception);
            return HybridEdgePosOrderItemMoveRuntimeResultV2.Unavailable();
        }
        // The snapshot must be complete and must match the request's business, role version and
        // user scope hash, with the hash compared ordinally. A snapshot cached for another scope
        // is refused here rather than evaluated.
        if (bootstrap is not { IsAvailable: true, Snapshot: not null, Source: not null, Freshness: not null,
                ETag: not null, SnapshotVersion: not null, GenerationId: not null } ||
            bootstrap.Snapshot.BusinessId != request.BundleRequest.BusinessId ||
            bootstrap.Snapshot.RoleVersion != request.BundleRequest.RoleVersion ||
            !string.Equals(bootstrap.Snapshot.UserScopeSha256, request.BundleRequest.UserScopeSha256, StringComparison.Ordinal))
        {
            HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(Lane,
                bootstrap is { IsAvailable: true } ? "bootstrap-scope-mismatch" : "bootstrap-unavailable", null);
            return HybridEdgePosOrderItemMoveRuntimeResultV2.Unavailable(bootstrap?.PrincipalLeaseRotation);
        }
        HybridEdgePrincipalLeaseRotation rotation = bootstrap.PrincipalLeaseRotation;
        // If the bootstrap read rotated the principal lease, the floor read uses the new token.
        // This keeps it from presenting a lease that was just replaced.
        HybridEdgeBundleAcquisitionRequest bundleRequest = rotation is null ? request.BundleRequest :
            request.BundleRequest.WithPrincipalLease(rotation.Token);
        HybridEdgePosOrderItemMoveFloorEvidenceV3 floor;
        try
        {
            floor = await _floor.AcquireAsync(bundleRequest, request.Command, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (Sanitize(exception))
        {
            HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(Lane, "floor-read-failed", exception);
            return HybridEdgePosOrderItemMoveRuntimeResultV2.Unavailable(rotation);
        }
        // A rotation reported by the floor read is newer and overrides the bootstrap one. Without
        // a floor rotation, the bootstrap rotation is kept.
        rotation = floor?.PrincipalLeaseRotation ?? rotation;
        // A null floor result ends the run without a diagnostics entry, unlike the other
        // unavailable paths.
        if (floor is null)
            return HybridEdgePosOrderItemMoveRuntimeResultV2.Unavailable(rotation);
        // Pin the command to the floor payload hash that was just read. The caller's order and
        // table occupancy versions stay, so the kernel refuses a move built on orders or tables
        // that changed since the caller read them. The command returned to the caller is this
        // effective one.
        PosOrderItemMoveCommand effectiveCommand = request.Command with
        {
            ExpectedFloorSha256 = floor.PayloadSha256
        };
        PosOrderItemMoveResult result;
        try
        {
            // The checked cast cannot overflow, because Valid already limits BusinessId to 1
            // through int.MaxValue. Both snapshot versions are passed, so the kernel evaluates
            // against the exact pair that was read.
            result = PosOrderItemMoveRuntimeAdapter.Execute(new PosOrderItemMoveRuntimeRequest(
                checked((int)request.BundleRequest.BusinessId), null, request.NodeId,
                request.BundleRequest.LocalDeviceId, request.UserId, request.BundleRequest.UserScopeSha256,
                request.BundleRequest.RoleVersion, bootstrap.SnapshotVersion, floor.SnapshotVersion,
                request.OperationId, request.IdempotencyKey, request.CreatedAtUtc, effectiveCommand),
                bootstrap.Snapshot, floor.Snapshot);
        }
        catch (Exception exception) when (Sanitize(exception))
        {
            HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(Lane, "kernel-failed", exception);
            return HybridEdgePosOrderItemMoveRuntimeResultV2.Unavailable(rotation);
        }
        // Returns the bootstrap provenance (source, freshness, ETag, generation, version and
        // snapshot hash) together with the floor evidence. The Value reads are safe because the
        // pattern check above required Source and Freshness to be non-null.
        return new HybridEdgePosOrderItemMoveRuntimeResultV2(true, result,
            new HybridEdgePosOrderItemNoteBundleEvidence(bootstrap.Source.Value, bootstrap.Freshness.Value,
                bootstrap.ETag, bootstrap.GenerationId, bootstrap.SnapshotVersion, bootstrap.Snapshot.SnapshotHash),
            floor, rotation, effectiveCommand);
    }
    /// <summary>
    /// A BusinessId of 3000000000 fails here, since it exceeds int.MaxValue and the kernel request
    /// takes an int. The bundle request must have no branch, must suit both bundle types the
    /// service reads, and CreatedAtUtc must be set with a zero offset.
    /// </summary>
    private static bool Valid(HybridEdgePosOrderItemMoveRuntimeRequestV2 request)
    {
        // A null BundleRequest gives 0, which also fails the positive-id test.
        long businessId = request.BundleRequest?.BusinessId ?? 0;
        return request.BundleRequest is not null && businessId > 0 &&
            businessId <= int.MaxValue &&
            request.BundleRequest.BranchId is null &&
            request.BundleRequest.IsValidForBundleType("pos-bootstrap-v1") &&
            request.BundleRequest.IsValidForBundleType("pos-floor-v3") &&
            !string.IsNullOrWhiteSpace(request.NodeId) &&
            !string.IsNullOrWhiteSpace(request.UserId) &&
            !string.IsNullOrWhiteSpace(request.OperationId) &&
            !string.IsNullOrWhiteSpace(request.IdempotencyKey) &&
            request.CreatedAtUtc != default && request.CreatedAtUtc.Offset == TimeSpan.Zero;
    }
    /// <summary>
    /// Exception filter listing the data and argument failures that are reported as unavailable.
    /// Returning false for any other type lets that exception propagate unchanged.
    /// </summary>
    private static bool Sanitize(Exception exception) => exception is ArgumentException
        or System.IO.InvalidDataException or InvalidOperationException or JsonException or NotSupportedException
        or OverflowException;
}
internal static class HybridEdgePosOrderItemMoveVerifiedSideEffectFactoryV2
{
    /// <summary>
    /// Throws unless the result is Accepted and carries both resulting orders, both stable sync ids
    /// and the result hash. A rejected or partial move therefore can never produce local writes.
    /// </summary>
    internal static IHybridEdgeCommandJournalV2TransactionalSideEffect Create(
        HybridEdgeAggregateOverlayStoreV2 overlayStore, LocalCurrentOrderStore localCurrentStore,
        int businessId, string nodeId, PosOrderItemMoveResult result,
        IHybridEdgeCommandJournalV2TransactionalSideEffect printSideEffect)
    {
        ArgumentNullException.ThrowIfNull(overlayStore);
        ArgumentNullException.ThrowIfNull(result);
        if (result.Disposition != PosOrderItemMoveDisposition.Accepted ||
            result.ResultingSourceOrder is null || result.ResultingTargetOrder is null ||
            result.SourceOrderStableSyncId is null || result.TargetOrderStableSyncId is null ||
            result.ResultSha256 is null)
            throw new InvalidOperationException("A complete accepted item move is required for its local writes.");
        IHybridEdgeCommandJournalV2TransactionalSideEffect sideEffect = new OverlaySideEffect(overlayStore, result);
        // With no local current-order store, only the overlay writes, plus any print effect, are
        // produced.
        if (localCurrentStore is not null)
        {
            // Both keys use the caller's business and node with each order's stable sync id. The
            // binding also carries the pre-move versions, which the merge side effect receives.
            LocalCurrentOrderKey source = new(businessId, nodeId, result.SourceOrderStableSyncId);
            LocalCurrentOrderKey target = new(businessId, nodeId, result.TargetOrderStableSyncId);
            sideEffect = localCurrentStore.ComposeTransactionalSideEffects(sideEffect,
                localCurrentStore.CreateMaterializeTableMergeTransactionalSideEffect(new
                    LocalCurrentOrderTableMergeBindingV1(source, result.PreviousSourceOrderVersion,
                        target, result.PreviousTargetOrderVersion)));
        }
        // The print effect is optional and is composed after the local writes.
        return printSideEffect is null ? sideEffect :
            HybridEdgePosOrderSnapshotOverlayV1.Compose(sideEffect, printSideEffect);
    }
    internal static IReadOnlyList<HybridEdgeAggregateOverlayWriteV2> CreateWrites(
        DraviLin.Edge.Contracts.Transport.HybridEdgeTypedPosCommandV2 command, PosOrderItemMoveResult result)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(result);
        // Checks that the journal command is an items-moved command for the source order at the
        // exact pre-move version. For example, a command expecting version 4 against a result
        // whose source was at 5 throws instead of writing.
        if (command.CommandType != "order.items-moved" ||
            !string.Equals(command.AggregateId, result.SourceOrderStableSyncId, StringComparison.Ordinal) ||
            command.ExpectedAggregateVersion != result.PreviousSourceOrderVersion ||
            result.ResultingSourceOrder is null || result.ResultingTargetOrder is null || result.ResultSha256 is null)
            throw new System.IO.InvalidDataException("The item-move writes are not bound to their journal command.");
        // Returns two writes sharing the result hash: the source order at the command's version
        // and the target order with its own previous version.
        return [HybridEdgePosOrderSnapshotOverlayV1.CreateWrite(command,
            result.ResultingSourceOrder, result.ResultSha256),
            HybridEdgePosOrderSnapshotOverlayV1.CreateItemMoveTargetWrite(command,
            result.PreviousTargetOrderVersion, result.ResultingTargetOrder, result.ResultSha256)];
    }
    private sealed class OverlaySideEffect : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;
        private readonly PosOrderItemMoveResult _result;
        public OverlaySideEffect(HybridEdgeAggregateOverlayStoreV2 overlayStore, PosOrderItemMoveResult result)
            => (_overlayStore, _result) = (overlayStore, result);
        /// <summary>
        /// The writes are built from context.Command when ApplyAsync runs. The binding check in
        /// CreateWrites therefore runs against the command actually being journaled, on the same
        /// connection and transaction.
        /// </summary>
        public ValueTask ApplyAsync(Microsoft.Data.Sqlite.SqliteConnection connection,
            Microsoft.Data.Sqlite.SqliteTransaction transaction, HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(context);
            return _overlayStore.CreateCompositeTransactionalSideEffect(CreateWrites(context.Command, _result))
                .ApplyAsync(connection, transaction, context, cancellationToken);
        }
    }
}
