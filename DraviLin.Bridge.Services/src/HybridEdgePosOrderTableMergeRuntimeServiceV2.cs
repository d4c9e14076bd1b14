/*
 * Evaluates POS table commands on an edge node against cached bootstrap and floor snapshots, and
 * turns accepted table-move evaluations into dispatch plans. The merge service checks the request
 * and reads the bootstrap snapshot, which may rotate the principal lease. It then reads floor
 * evidence with the rotated lease, may rebase the command's expected versions onto local current
 * state, and runs the kernel merge adapter. It reports most failures as an Unavailable result
 * rather than throwing. The admission strategy parses a table-move command, runs the table-move
 * runtime, and maps QR bindings and kernel dispositions to admission outcomes. For an acceptance
 * it builds the canonical payload, overlay side effects and bundle pins.
 */
using System.Text.Json;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderTableMergeRuntimeServiceV2
{
    /// <summary>
    /// Tag passed to every diagnostics call in the merge service, so each failure reason is
    /// recorded under the table-merge lane.
    /// </summary>
    internal const string Lane = "table-merge";
    /// <summary>
    /// Stored as a delegate so tests or callers can supply any acquisition function; the provider
    /// overload binds it to AcquireCachedAsync.
    /// </summary>
    private readonly Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<
        HybridEdgePosBootstrapKernelSnapshotResult>> _bootstrap;
    private readonly IHybridEdgePosOrderTableMergeFloorSourceV3 _floor;

    internal HybridEdgePosOrderTableMergeRuntimeServiceV2(
        HybridEdgePosBootstrapKernelSnapshotProvider bootstrap,
        IHybridEdgePosOrderTableMergeFloorSourceV3 floor) : this(bootstrap.AcquireCachedAsync, floor)
    {
    }

    internal HybridEdgePosOrderTableMergeRuntimeServiceV2(
        Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgePosBootstrapKernelSnapshotResult>> bootstrap,
        IHybridEdgePosOrderTableMergeFloorSourceV3 floor)
    {
        _bootstrap = bootstrap ?? throw new ArgumentNullException(nameof(bootstrap));
        _floor = floor ?? throw new ArgumentNullException(nameof(floor));
    }

    /// <summary>
    /// Throws only for a null request, for a Sanitize-rejected exception type, or on an overflow in
    /// the result binding; other failures return Unavailable with a diagnostic reason. Each return
    /// after the bootstrap read carries the newest principal lease rotation known at that point.
    /// </summary>
    internal async Task<HybridEdgePosOrderTableMergeRuntimeResultV2> ExecuteAsync(
        HybridEdgePosOrderTableMergeRuntimeRequestV2 request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        // Invalid requests are refused before any snapshot is read, so no I/O happens for
        // malformed input.
        if (!Valid(request))
        {
            HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(Lane, "request-invalid");
            return HybridEdgePosOrderTableMergeRuntimeResultV2.Unavailable();
        }

        HybridEdgePosBootstrapKernelSnapshotResult bootstrap;
        try
        {
            // Only exception types accepted by Sanitize are turned into Unavailable; anything
            // else, including OperationCanceledException, propagates to the caller.
            bootstrap = await _bootstrap(request.BundleRequest, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (Sanitize(exception))
        {
            HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(Lane, "bootstrap-read-failed", exception);
            return HybridEdgePosOrderTableMergeRuntimeResultV2.Unavailable();
        }
        // The bootstrap must be available and carry a snapshot, source, freshness, ETag, snapshot
        // version and generation id. The caller must be the business owner or hold the ordinal
        // "CanMoveTable" grant. Business id, role version and user scope hash must equal those in
        // the request exactly.
        if (bootstrap is null || !bootstrap.IsAvailable || bootstrap.Snapshot is null ||
            bootstrap.Source is null || bootstrap.Freshness is null ||
            bootstrap.ETag is null || bootstrap.SnapshotVersion is null || bootstrap.GenerationId is null ||
            (!bootstrap.Snapshot.IsBusinessOwner && !bootstrap.Snapshot.GrantedPermissions.Contains("CanMoveTable", StringComparer.Ordinal)) ||
            bootstrap.Snapshot.BusinessId != request.BundleRequest.BusinessId ||
            bootstrap.Snapshot.RoleVersion != request.BundleRequest.RoleVersion ||
            !string.Equals(bootstrap.Snapshot.UserScopeSha256, request.BundleRequest.UserScopeSha256,
                StringComparison.Ordinal))
        {
            // The reason only says scope-or-grant mismatch when the bootstrap reported itself
            // available; an available bootstrap with a null evidence field is also logged under
            // that reason.
            HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(Lane,
                bootstrap is not null && bootstrap.IsAvailable ?
                    "bootstrap-scope-or-grant-mismatch" : "bootstrap-unavailable");
            return HybridEdgePosOrderTableMergeRuntimeResultV2.Unavailable(bootstrap?.PrincipalLeaseRotation);
        }

        // When the bootstrap issued a new lease, the floor read uses the rotated token instead of
        // the one in the original request.
        var principalRotation = bootstrap.PrincipalLeaseRotation;
        var floorRequest = principalRotation is null
            ? request.BundleRequest
            : Rotate(request.BundleRequest, principalRotation);
        HybridEdgePosOrderTableMergeFloorEvidenceV3? floor;
        try
        {
            floor = await _floor.AcquireAsync(floorRequest, request.Command, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (Sanitize(exception))
        {
            HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(Lane, "floor-read-failed", exception);
            return HybridEdgePosOrderTableMergeRuntimeResultV2.Unavailable(principalRotation);
        }
        // A rotation reported by the floor read replaces the bootstrap's; a null floor or one
        // without rotation keeps the earlier value.
        principalRotation = floor?.PrincipalLeaseRotation ?? principalRotation;
        // With local current state, the expected order versions, occupancy versions and floor hash
        // are copied from the floor snapshot. For example, a command expecting source order
        // version 4 against a floor at version 5 is evaluated as expecting 5.
        var effectiveCommand = floor is { UsesLocalCurrentState: true }
            ? request.Command with
            {
                ExpectedSourceOrderVersion = floor.Snapshot.SourceOrder.Order.Version,
                ExpectedTargetOrderVersion = floor.Snapshot.TargetOrder.Order.Version,
                ExpectedSourceTableOccupancyVersion = floor.Snapshot.SourceTable.OccupancyVersion,
                ExpectedTargetTableOccupancyVersion = floor.Snapshot.TargetTable.OccupancyVersion,
                ExpectedFloorSha256 = floor.PayloadSha256
            }
            : request.Command;
        // A null floor returns Unavailable without a diagnostic; only a floor that fails Matches
        // logs a version mismatch.
        if (floor is null || !floor.Matches(effectiveCommand))
        {
            if (floor is not null)
            {
                HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(Lane, "floor-version-mismatch");
            }
            return HybridEdgePosOrderTableMergeRuntimeResultV2.Unavailable(principalRotation);
        }

        DraviLin.PosKernel.PosOrderMergeResult result;
        try
        {
            // Valid already limited BusinessId to at most int.MaxValue, so the checked cast does
            // not overflow here. The branch argument is null, in line with Valid requiring no
            // branch id.
            result = DraviLin.PosKernel.EdgeAdapter.PosOrderMergeRuntimeAdapter.Execute(
                new DraviLin.PosKernel.EdgeAdapter.PosOrderMergeRuntimeRequest(
                    checked((int)request.BundleRequest.BusinessId),
                    null,
                    request.NodeId,
                    request.BundleRequest.LocalDeviceId,
                    request.UserId,
                    request.BundleRequest.UserScopeSha256,
                    request.BundleRequest.RoleVersion,
                    bootstrap.SnapshotVersion,
                    floor.SnapshotVersion,
                    request.OperationId,
                    request.IdempotencyKey,
                    request.CreatedAtUtc,
                    effectiveCommand),
                bootstrap.Snapshot,
                floor.Snapshot);
        }
        catch (Exception exception) when (Sanitize(exception))
        {
            HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(Lane, "kernel-failed", exception);
            return HybridEdgePosOrderTableMergeRuntimeResultV2.Unavailable(principalRotation);
        }

        // Binding ties the evaluation to the caller's identity and to both snapshots by version
        // and hash, so later steps can pin exactly what the kernel saw.
        var binding = new HybridEdgePosOrderTableMergeRuntimeBindingV2(
            checked((int)request.BundleRequest.BusinessId),
            request.BundleRequest.BranchId,
            request.NodeId,
            request.BundleRequest.LocalDeviceId,
            request.UserId,
            request.BundleRequest.UserScopeSha256,
            request.BundleRequest.RoleVersion,
            bootstrap.SnapshotVersion,
            bootstrap.Snapshot.SnapshotHash,
            floor.SnapshotVersion,
            floor.PayloadSha256);
        // The .Value reads on Source and Freshness cannot throw, because the scope check above
        // already returned for null values.
        var bootstrapEvidence = new HybridEdgePosOrderItemNoteBundleEvidence(
            bootstrap.Source.Value,
            bootstrap.Freshness.Value,
            bootstrap.ETag,
            bootstrap.GenerationId,
            bootstrap.SnapshotVersion,
            bootstrap.Snapshot.SnapshotHash);
        return new HybridEdgePosOrderTableMergeRuntimeResultV2(
            IsEvaluated: true,
            KernelResult: result,
            Binding: binding,
            BootstrapEvidence: bootstrapEvidence,
            FloorEvidence: floor,
            PrincipalLeaseRotation: principalRotation,
            EffectiveCommand: effectiveCommand);
    }

    /// <summary>
    /// BusinessId must be in 1..int.MaxValue and BranchId must be absent. The bundle request must
    /// be valid for both bundle types, and node, user, operation and idempotency ids must be
    /// non-blank. CreatedAtUtc must be non-default with a zero offset, so the same instant written
    /// as +02:00 is refused.
    /// </summary>
    private static bool Valid(HybridEdgePosOrderTableMergeRuntimeRequestV2 request) =>
        request.BundleRequest is { BusinessId: > 0 and <= int.MaxValue } and var bundle &&
        bundle.BranchId.HasValue == false &&
        bundle.IsValidForBundleType("pos-bootstrap-v1") &&
        bundle.IsValidForBundleType("pos-floor-v3") &&
        !string.IsNullOrWhiteSpace(request.NodeId) &&
        !string.IsNullOrWhiteSpace(request.UserId) &&
        !string.IsNullOrWhiteSpace(request.OperationId) &&
        !string.IsNullOrWhiteSpace(request.IdempotencyKey) &&
        request.CreatedAtUtc != default &&
        request.CreatedAtUtc.Offset == TimeSpan.Zero;

    /// <summary>
    /// Only the principal lease token changes; the rest of the acquisition request is kept as
    /// given.
    /// </summary>
    private static HybridEdgeBundleAcquisitionRequest Rotate(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgePrincipalLeaseRotation rotation) => request.WithPrincipalLease(rotation.Token);

    /// <summary>
    /// Exception filter for the expected parse, data and kernel failures. Any other type, such as
    /// IOException or cancellation, is not caught and escapes ExecuteAsync.
    /// </summary>
    private static bool Sanitize(Exception exception) => exception is ArgumentException or
        InvalidDataException or InvalidOperationException or JsonException or
        NotSupportedException or OverflowException;
}

/// <summary>
/// Intake outcome for a table-move command. Kind decides acceptance and Reason holds one of the
/// constants below. The receipt, sequence, result hash and AfterResponse callback are optional and
/// default to null.
/// </summary>
internal sealed record HybridEdgePosOrderTableMoveIntakeResultV2(
    HybridEdgePosOrderTableMoveIntakeKindV2 Kind,
    string Reason,
    string? ReceiptId = null,
    long? LocalSequence = null,
    string? ResultSha256 = null,
    Action? AfterResponse = null)
{
    internal const string AcceptedReason = "edge_pos_table_move_command_accepted";
    internal const string DisabledReason = "edge_pos_table_move_offline_writes_disabled";
    internal const string UnsupportedReason = "edge_pos_table_move_operation_unsupported";
    internal const string BodyInvalidReason = "edge_pos_table_move_body_invalid";
    internal const string RuntimeUnavailableReason = "edge_pos_table_move_runtime_unavailable";
    internal const string KernelRejectedReason = "edge_pos_table_move_kernel_rejected";
    internal const string RequiresOnlineReason = "edge_pos_table_move_requires_online";
    internal const string AcquisitionRejectedReason = "edge_pos_table_move_acquisition_binding_rejected";
    internal const string LeaseUnavailableReason = "edge_pos_table_move_capability_lease_unavailable";
    internal const string LeaseRejectedReason = "edge_pos_table_move_capability_lease_rejected";
    internal const string JournalConflictReason = "edge_pos_table_move_journal_conflict";
    internal const string JournalUnavailableReason = "edge_pos_table_move_journal_unavailable";
    internal const string QrAccessBoundReason = "edge_pos_table_transfer_qr_bound";
    internal const string TargetQrBusyReason = "edge_pos_table_move_target_qr_busy";

    /// <summary>
    /// Acceptance depends on Kind alone; Reason is not consulted.
    /// </summary>
    internal bool IsAccepted => Kind == HybridEdgePosOrderTableMoveIntakeKindV2.Accepted;
}

/// <summary>
/// Admission strategy for order.table-move-requested version 1. It turns a parsed command and
/// authority binding into a rejected, requires-online or accepted evaluation.
/// </summary>
internal sealed class HybridEdgePosOrderTableMoveAdmissionStrategyV2 : IHybridEdgePosCommandAdmissionStrategyV2
{
    private readonly HybridEdgePosOrderTableMoveRuntimeServiceV2 _runtime;
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;
    /// <summary>
    /// Optional; when null, acceptance carries only the overlay side effect and no local
    /// current-order materialization.
    /// </summary>
    private readonly LocalCurrentOrderStore? _localCurrentStore;

    public HybridEdgePosOrderTableMoveAdmissionStrategyV2(
        HybridEdgePosOrderTableMoveRuntimeServiceV2 runtime,
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        LocalCurrentOrderStore? localCurrentStore = null)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _overlayStore = overlayStore ?? throw new ArgumentNullException(nameof(overlayStore));
        _localCurrentStore = localCurrentStore;
        // The descriptor is resolved once at construction, so a registry lookup problem surfaces
        // when the strategy is built, not per command.
        Descriptor = DraviLin.Edge.Contracts.Transport.HybridEdgePosCommandRegistryV2.Require(
            "order.table-move-requested",
            1,
            "pos-order-table-move-kernel-v1");
    }

    public DraviLin.Edge.Contracts.Transport.HybridEdgePosCommandDescriptorV2 Descriptor { get; }

    public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        ArgumentNullException.ThrowIfNull(binding, nameof(binding));
        // A parse failure or a null parsed command is reported as an invalid body before the
        // runtime is called.
        if (!HybridEdgePosOrderTableMoveCommandParserV2.TryParse(request, out var command) || command is null)
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                HybridEdgePosOrderTableMoveIntakeResultV2.BodyInvalidReason);
        }
        // CreatedAtUtc must be set on the intake request; a null value throws
        // InvalidOperationException at the .Value access.
        var result = await _runtime.ExecuteAsync(new HybridEdgePosOrderTableMoveRuntimeRequestV2(
            binding.AcquisitionRequest,
            binding.NodeId,
            binding.UserId,
            request.OperationId,
            request.IdempotencyKey,
            request.CreatedAtUtc!.Value,
            command), cancellationToken).ConfigureAwait(false);
        // Any missing binding, evidence or kernel result is treated as the runtime being
        // unavailable, whatever the cause.
        if (result is null || !result.IsEvaluated || result.Binding is null ||
            result.BootstrapEvidence is null || result.FloorEvidence is null || result.KernelResult is null)
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                HybridEdgePosOrderTableMoveIntakeResultV2.RuntimeUnavailableReason);
        }
        // QR checks run before the kernel disposition is inspected, and a source QR binding is
        // reported ahead of a busy target QR.
        if (result.FloorEvidence.QrAccess.Source)
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                HybridEdgePosOrderTableMoveIntakeResultV2.QrAccessBoundReason);
        }
        if (result.FloorEvidence.QrAccess.Target)
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                HybridEdgePosOrderTableMoveIntakeResultV2.TargetQrBusyReason);
        }
        // Every non-accepted disposition records its rejection code, including RequiresOnline,
        // before the outcome is chosen below.
        if (result.KernelResult.Disposition != DraviLin.PosKernel.PosOrderTableMoveDisposition.Accepted)
        {
            HybridEdgeOperationRefusalCode.Record(result.KernelResult.RejectionCode);
        }
        // RequiresOnline is kept apart from rejection so the caller can retry online rather than
        // treat the command as refused.
        if (result.KernelResult.Disposition == DraviLin.PosKernel.PosOrderTableMoveDisposition.RequiresOnline)
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                HybridEdgePosOrderTableMoveIntakeResultV2.RequiresOnlineReason);
        }
        // An Accepted disposition is still rejected if any of the command, pre-state or result
        // hashes is missing, since the plan needs them.
        if (result.KernelResult.Disposition !=
                DraviLin.PosKernel.PosOrderTableMoveDisposition.Accepted ||
            result.KernelResult.CommandSha256 is null ||
            result.KernelResult.PreStateSha256 is null ||
            result.KernelResult.ResultSha256 is null)
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                HybridEdgePosOrderTableMoveIntakeResultV2.KernelRejectedReason);
        }
        // The effective command may carry rebased expected versions, so the payload, local key and
        // plan use it instead of the parsed one.
        command = result.EffectiveCommand ?? command;
        var payload = HybridEdgePosOrderTableMoveCommandParserV2.CreateCanonicalPayload(command);
        // Overlay writes are built lazily from the journal's command hash, which the side effect
        // supplies when it runs.
        var effect = HybridEdgePosOrderTableTransferOverlaySideEffectV2.Create(
            _overlayStore,
            journalCommandSha256 => HybridEdgePosOrderTableMoveOverlayBundleV2.CreateWrites(
                result.Binding.BusinessId,
                result.Binding.NodeId,
                request.OperationId,
                journalCommandSha256,
                result.KernelResult,
                request.CreatedAtUtc!.Value));
        // When a local store exists, a materialize step for this order, checked against the
        // expected order version, is composed with the overlay effect.
        if (_localCurrentStore is not null)
        {
            effect = _localCurrentStore.ComposeTransactionalSideEffects(
                effect,
                _localCurrentStore.CreateMaterializeTransactionalSideEffect(new LocalCurrentOrderKey(
                        result.Binding.BusinessId,
                        result.Binding.NodeId,
                        command.OrderStableSyncId),
                    command.ExpectedOrderVersion));
        }
        // The plan carries identity, the order key and expected version, the canonical payload,
        // kernel pre and post hashes, bundle pins and the combined side effect.
        return HybridEdgePosCommandAdmissionEvaluationV2.Accepted(new HybridEdgePosCommandRuntimePlanV2(
            result.Binding.BusinessId,
            result.Binding.NodeId,
            result.Binding.DeviceId,
            result.Binding.UserId,
            result.Binding.UserScopeSha256,
            result.Binding.RoleVersion,
            command.OrderStableSyncId,
            command.ExpectedOrderVersion,
            payload,
            result.KernelResult.PreStateSha256,
            result.KernelResult.ResultSha256,
            Pins(result),
            effect));
    }

    /// <summary>
    /// Always two pins, bootstrap first and floor second, each naming the generation, version and
    /// hash the kernel evaluated against.
    /// </summary>
    private static System.Collections.Immutable.ImmutableArray<DraviLin.Edge.Contracts.Transport.HybridEdgeCommandDispatchBundlePinV2> Pins(
        HybridEdgePosOrderTableMoveRuntimeResultV2 result) => [
        Pin("pos-bootstrap-v1", result.Binding, result.BootstrapEvidence.GenerationId,
            result.BootstrapEvidence.SnapshotVersion, result.BootstrapEvidence.PayloadSha256),
        Pin("pos-floor-v3", result.Binding, result.FloorEvidence.GenerationId,
            result.FloorEvidence.SnapshotVersion, result.FloorEvidence.PayloadSha256)
    ];

    /// <summary>
    /// Scope fields come from the shared binding; only bundle type, generation id, snapshot version
    /// and payload hash differ between the two pins.
    /// </summary>
    private static DraviLin.Edge.Contracts.Transport.HybridEdgeCommandDispatchBundlePinV2 Pin(
        string bundleType,
        HybridEdgePosOrderTableMoveRuntimeBindingV2 binding,
        string generationId,
        string snapshotVersion,
        string payloadSha256) => new(
        bundleType,
        binding.BusinessId,
        binding.BranchId,
        binding.UserScopeSha256,
        binding.RoleVersion,
        binding.NodeId,
        binding.DeviceId,
        generationId,
        snapshotVersion,
        payloadSha256);
}
