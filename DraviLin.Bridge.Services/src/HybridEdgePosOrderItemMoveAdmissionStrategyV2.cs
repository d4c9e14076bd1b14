/*
 * Admits "order.items-moved" operations from the edge intake for local execution. ForLease returns
 * a Bound wrapper that keeps a device lease and passes it into evaluation. TryParse checks the
 * request envelope against the wire payload. The runtime service then runs the shared kernel
 * against bootstrap and floor evidence. An accepted kernel result becomes a runtime plan pinned to
 * both bundles, with a verified side effect that may carry a kitchen ticket; other outcomes become
 * rejected or requires-online evaluations. The host adapter turns the final intake reason into an
 * HTTP status and a terminal flag.
 */
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderItemMoveAdmissionStrategyV2 {
    private readonly HybridEdgePosOrderItemMoveRuntimeServiceV2 _runtime;
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;
    private readonly LocalCurrentOrderStore? _localCurrentStore;
    private readonly LocalManualPrintService? _localPrint;
    private readonly ILogger<HybridEdgePosOrderItemMoveAdmissionStrategyV2>? _logger;

    public HybridEdgePosOrderItemMoveAdmissionStrategyV2(
        HybridEdgePosOrderItemMoveRuntimeServiceV2 runtime,
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        LocalCurrentOrderStore? localCurrentStore = null,
        LocalManualPrintService? localPrint = null,
        ILogger<HybridEdgePosOrderItemMoveAdmissionStrategyV2>? logger = null) {
        _runtime = runtime;
        _overlayStore = overlayStore;
        _localCurrentStore = localCurrentStore;
        _localPrint = localPrint;
        _logger = logger;
        // The descriptor is resolved once here, so every Bound wrapper made by ForLease reports
        // the same descriptor through its Descriptor property.
        Descriptor = HybridEdgePosCommandRegistryV2.Require("order.items-moved", 1, "pos-order-item-move-kernel-v1");
    }

    internal HybridEdgePosCommandDescriptorV2 Descriptor { get; }

    /// <summary>
    /// The admission interface's EvaluateAsync takes no lease, so the lease is captured in a
    /// wrapper and handed to the private EvaluateAsync on each call, where it decides whether a
    /// kitchen ticket may be prepared.
    /// </summary>
    internal IHybridEdgePosCommandAdmissionStrategyV2 ForLease(
        LocalNodeDeviceLeaseValidationResult lease) {
        return new Bound(this, lease);
    }

    /// <summary>
    /// Every check must pass: host match, schema version 1, no branch, a non-default UTC
    /// CreatedAtUtc, a parsable payload, EntityId equal to the source order id, and a BaseVersion
    /// equal to the expected version. NumberStyles.None admits bare digits only, so "7" passes
    /// against version 7 but " 7" or "+7" fails. On failure the out value is null despite its
    /// non-nullable type.
    /// </summary>
    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request,
        out PosOrderItemMoveCommand command) {
        command = null!;
        if (!HybridEdgePosOrderItemMoveHostAdapterV2.Matches(request) ||
            request.SchemaVersion != 1 || request.BranchId is not null ||
            request.CreatedAtUtc is not { } now ||
            now == default || now.Offset != TimeSpan.Zero ||
            !HybridEdgePosOrderItemMoveCommandV1.TryParse(
                request.Payload, out var wire) ||
            wire is null ||
            !string.Equals(
                request.EntityId,
                wire.SourceOrderStableSyncId,
                StringComparison.Ordinal) ||
            !long.TryParse(
                request.BaseVersion,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var baseVersion) ||
            baseVersion != wire.ExpectedSourceOrderVersion)
            return false;
        command = PosOrderItemMoveCommandPayloadParser.ToKernelCommand(wire);
        return true;
    }

    private async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken) {
        if (!TryParse(request, out var command) || command is null)
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                "edge_pos_order_item_move_body_invalid");
        // CreatedAtUtc is dereferenced without a check because TryParse already required it to be
        // present and non-default.
        var runtime = await _runtime.ExecuteAsync(
                new(
                    binding.AcquisitionRequest,
                    binding.NodeId,
                    binding.UserId,
                    request.OperationId,
                    request.IdempotencyKey,
                    request.CreatedAtUtc!.Value,
                    command),
                cancellationToken)
            .ConfigureAwait(false);
        // Missing kernel result, bundle evidence or effective command yields a runtime-unavailable
        // rejection, which the host adapter's fallback case reports as 503 and non-terminal.
        if (runtime is not { IsEvaluated: true, KernelResult: { } result,
                BootstrapEvidence: { } bootstrap, FloorEvidence: { } floor,
                EffectiveCommand: { } effective })
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                "edge_pos_order_item_move_runtime_unavailable");
        // The kernel's code is appended only when it starts with "item_move_". For example,
        // "item_move_x" gives "edge_pos_order_item_move_requires_online:item_move_x", and the
        // adapter's prefix match on the reason covers both forms.
        if (result.Disposition == PosOrderItemMoveDisposition.RequiresOnline) {
            _logger?.LogInformation(
                "Local item move left to Cloud. Code={Code}", result.RejectionCode);
            return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                "edge_pos_order_item_move_requires_online" +
                (result.RejectionCode?.StartsWith("item_move_", StringComparison.Ordinal) == true
                    ? ":" + result.RejectionCode : string.Empty));
        }
        // An accepted result that lacks either hash is refused like a kernel rejection, because
        // the plan below needs both hashes. Codes without the "item_move_" prefix collapse to the
        // generic kernel_rejected reason.
        if (result.Disposition != PosOrderItemMoveDisposition.Accepted ||
            result.PreStateSha256 is null || result.ResultSha256 is null) {
            _logger?.LogInformation(
                "Local item move refused by the shared kernel. Code={Code}",
                result.RejectionCode);
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                result.RejectionCode?.StartsWith("item_move_", StringComparison.Ordinal) == true
                    ? "edge_pos_order_item_move_rejected:" + result.RejectionCode
                    : "edge_pos_order_item_move_kernel_rejected");
        }
        // The ticket is optional. It stays null when no print service is configured, the lease is
        // invalid, or preparation throws, and non-cancellation failures are only logged, so the
        // move is still planned. Cancellation propagates.
        IHybridEdgeCommandJournalV2TransactionalSideEffect? print = null;
        if (_localPrint is not null && lease is { IsValid: true }) {
            try {
                print = await _localPrint.PrepareItemMoveAsync(
                        lease, request.OperationId, result,
                        floor.SourceTableName, floor.TargetTableName,
                        request.CreatedAtUtc!.Value, cancellationToken)
                    .ConfigureAwait(false);
            } catch (Exception exception) when (exception is not OperationCanceledException) {
                _logger?.LogWarning(
                    exception,
                    "Moved-items kitchen ticket could not be prepared. OperationId={OperationId}",
                    request.OperationId);
            }
        }
        // The plan carries the canonical payload of the runtime's effective command, not the raw
        // request payload.
        var canonical = PosOrderItemMoveCommandPayloadParser.ToWire(effective)
            .CreateCanonicalPayload();
        var side = HybridEdgePosOrderItemMoveVerifiedSideEffectFactoryV2.Create(
            _overlayStore, _localCurrentStore,
            binding.BusinessId, binding.NodeId, result, print);
        // The plan binds the caller identity, the source order and its expected version, and the
        // kernel's pre-state and result hashes. It also pins the exact bootstrap and floor bundle
        // generations the decision was made against.
        var plan = new HybridEdgePosCommandRuntimePlanV2(
            binding.BusinessId,
            binding.NodeId,
            binding.DeviceId,
            binding.UserId,
            binding.UserScopeSha256,
            binding.RoleVersion,
            effective.SourceOrderStableSyncId,
            effective.ExpectedSourceOrderVersion,
            canonical,
            result.PreStateSha256!,
            result.ResultSha256!,
            [
                Pin("pos-bootstrap-v1", binding, bootstrap.GenerationId, bootstrap.SnapshotVersion,
                    bootstrap.PayloadSha256),
                Pin("pos-floor-v3", binding, floor.GenerationId, floor.SnapshotVersion,
                    floor.PayloadSha256)
            ],
            side);
        return HybridEdgePosCommandAdmissionEvaluationV2.Accepted(plan);
    }

    /// <summary>
    /// Builds a pin from the binding's business, user scope, role version, node and device, plus
    /// the bundle's generation, snapshot version and payload hash.
    /// </summary>
    private static HybridEdgeCommandDispatchBundlePinV2 Pin(
        string bundleType,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        string generationId,
        string snapshotVersion,
        string payloadSha256)
        => new(
            bundleType,
            binding.BusinessId,
            null,
            binding.UserScopeSha256,
            binding.RoleVersion,
            binding.NodeId,
            binding.DeviceId,
            generationId,
            snapshotVersion,
            payloadSha256);

    /// <summary>
    /// Lets one strategy instance serve many leases. Each wrapper only adds its lease to calls on
    /// the shared owner.
    /// </summary>
    private sealed class Bound(
        HybridEdgePosOrderItemMoveAdmissionStrategyV2 owner,
        LocalNodeDeviceLeaseValidationResult lease) : IHybridEdgePosCommandAdmissionStrategyV2 {
        public HybridEdgePosCommandDescriptorV2 Descriptor => owner.Descriptor;

        public Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
            HybridEdgeOperationIntakeRequestV2 request,
            HybridEdgeBundleAcquisitionAuthorityBinding binding,
            CancellationToken cancellationToken)
            => owner.EvaluateAsync(request, binding, lease, cancellationToken);
    }
}

internal static class HybridEdgePosOrderItemMoveHostAdapterV2 {
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request)
        => string.Equals(request.EntityType, "order", StringComparison.Ordinal) &&
           string.Equals(request.OperationType, "order.items-moved", StringComparison.Ordinal);

    /// <summary>
    /// Accepted gives 202 non-terminal. A reason from which ReadKernelRejectionCode extracts a code
    /// gives 409 terminal. Invalid body gives 400, and a generic kernel rejection or journal
    /// conflict gives 409. A requires-online prefix gives 422. Any other reason, such as
    /// runtime_unavailable or null, gives 503 and is non-terminal.
    /// </summary>
    internal static (int Status, string Reason, bool Terminal) Status(
        HybridEdgePosOrderItemMoveIntakeResultV2 result)
        => result.IsAccepted ? (202, "Accepted", false)
            : HybridEdgePosOrderItemMoveIntakeResultV2.ReadKernelRejectionCode(result.Reason) is not null ? (409, "Conflict", true)
            : result.Reason switch {
                "edge_pos_order_item_move_body_invalid" => (400, "Bad Request", true),
                "edge_pos_order_item_move_kernel_rejected" or
                "edge_pos_order_item_move_journal_conflict" => (409, "Conflict", true),
                { } reason when reason.StartsWith(
                    "edge_pos_order_item_move_requires_online",
                    StringComparison.Ordinal) => (422, "Unprocessable Entity", true),
                _ => (503, "Service Unavailable", false)
            };
}
