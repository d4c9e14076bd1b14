/*
 * Decides whether a table-merge request can be admitted on this edge node. It parses the request,
 * runs the merge runtime to obtain a kernel verdict together with the binding and the bootstrap
 * and floor evidence, and maps that verdict to Rejected, RequiresOnline or Accepted with a reason
 * code. On acceptance it builds a runtime plan whose journal side effect writes the merge overlay
 * and, when a local current-order store is configured, also materializes the merge locally, and
 * whose pins record the bundle snapshots the kernel evaluated against.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.Printing;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderTableMergeAdmissionStrategyV2 : IHybridEdgePosCommandAdmissionStrategyV2
{
    private readonly HybridEdgePosOrderTableMergeRuntimeServiceV2 _runtime;
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;
    private readonly LocalCurrentOrderStore? _localCurrentStore;

    /// <summary>
    /// Optional; when null the unsynced-money check is skipped and counts as no unsynced money.
    /// </summary>
    private readonly HybridEdgeCommandJournalV2Store? _compositionJournal;

    /// <summary>
    /// Optional; only a snapshot that explicitly reports unreachable changes a decision, so a null
    /// state behaves like a reachable Cloud.
    /// </summary>
    private readonly HybridEdgeCloudConnectivityState? _cloudConnectivity;

    public HybridEdgePosOrderTableMergeAdmissionStrategyV2(
        HybridEdgePosOrderTableMergeRuntimeServiceV2 runtime,
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        LocalCurrentOrderStore? localCurrentStore = null,
        HybridEdgeCommandJournalV2Store? journal = null,
        HybridEdgeCloudConnectivityState? cloudConnectivity = null)
    {
        _compositionJournal = journal;
        _cloudConnectivity = cloudConnectivity;
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _overlayStore = overlayStore ?? throw new ArgumentNullException(nameof(overlayStore));
        _localCurrentStore = localCurrentStore;
        // Resolved once per instance, tying this strategy to command type
        // order.table-merge-requested, version 1, and the merge kernel id.
        Descriptor = HybridEdgePosCommandRegistryV2.Require(
            "order.table-merge-requested",
            1,
            "pos-order-merge-kernel-v1");
    }

    public HybridEdgePosCommandDescriptorV2 Descriptor { get; }

    public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        // A failed parse and a parse that reports success but yields a null command are both
        // rejected as an invalid body.
        if (!HybridEdgePosOrderTableMergeCommandParserV2.TryParse(request, out var command) || command is null)
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                HybridEdgePosOrderTableMergeIntakeResultV2.BodyInvalidReason);
        }

        var runtime = await _runtime.ExecuteAsync(
                new HybridEdgePosOrderTableMergeRuntimeRequestV2(
                    binding.AcquisitionRequest,
                    binding.NodeId,
                    binding.UserId,
                    request.OperationId,
                    request.IdempotencyKey,
                    request.CreatedAtUtc!.Value,
                    command),
                cancellationToken)
            .ConfigureAwait(false);
        // Every piece of evidence used later must be present; the null-forgiving operators in Pins
        // depend on this check.
        if (runtime is null
            || !runtime.IsEvaluated
            || runtime.KernelResult is null
            || runtime.Binding is null
            || runtime.BootstrapEvidence is null
            || runtime.FloorEvidence is null)
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                HybridEdgePosOrderTableMergeIntakeResultV2.RuntimeUnavailableReason);
        }

        // QR-access binding tag отбивается локально без Cloud-issuance: ни
        // overlay, ни Cloud-sync, ни RequiresOnline oracle не должны быть
        // достигнуты для bound source.
        if (runtime.FloorEvidence.QrAccessBound)
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                HybridEdgePosOrderTableMergeIntakeResultV2.QrAccessBoundReason);
        }

        // Without unsynced money operations on either order, the result is RequiresOnline, using
        // the refund reason when the kernel code is refund-history-requires-online. With unsynced
        // money the merge is refused instead, except a refund-history case while Cloud is known to
        // be unreachable, which still becomes RequiresOnline with the refund reason.
        if (runtime.KernelResult.Disposition == PosOrderMergeDisposition.RequiresOnline)
        {
            var refundHistory = string.Equals(
                runtime.KernelResult.RejectionCode,
                "refund-history-requires-online",
                StringComparison.Ordinal);
            var moneyUnsynced = _compositionJournal is not null
                && await _compositionJournal.HasUnsyncedMoneyOperationsAsync(
                        runtime.Binding.BusinessId,
                        runtime.Binding.NodeId,
                        [command.SourceOrderStableSyncId, command.TargetOrderStableSyncId],
                        cancellationToken)
                    .ConfigureAwait(false);
            if (moneyUnsynced)
            {
                Serilog.Log.Information(
                    "Local table merge waits for this Bridge's money operations on its orders to reach Cloud. Reason={Reason}",
                    runtime.KernelResult.RejectionCode);
                if (refundHistory)
                {
                    if (_cloudConnectivity?.GetSnapshot().IsReachable == false)
                    {
                        return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                            HybridEdgePosOrderTableMergeIntakeResultV2.RefundRequiresOnlineReason);
                    }
                }
                // The offline variant is chosen only when connectivity is configured and its
                // snapshot reports unreachable.
                return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                    _cloudConnectivity?.GetSnapshot().IsReachable == false
                        ? HybridEdgePosOrderTableMergeIntakeResultV2.MoneyUnsyncedOfflineReason
                        : HybridEdgePosOrderTableMergeIntakeResultV2.MoneyUnsyncedReason);
            }

            Serilog.Log.Information(
                "Local table merge requires canonical handling. Reason={Reason}",
                runtime.KernelResult.RejectionCode);
            return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                refundHistory
                    ? HybridEdgePosOrderTableMergeIntakeResultV2.RefundRequiresOnlineReason
                    : HybridEdgePosOrderTableMergeIntakeResultV2.RequiresOnlineReason);
        }

        if (runtime.KernelResult.Disposition == PosOrderMergeDisposition.Rejected)
        {
            // Only these two kernel codes get their own reason; any other rejection falls through
            // to the generic kernel rejection below.
            string? profileRefusal =
                runtime.KernelResult.RejectionCode switch
                {
                    "customer-mismatch" =>
                        HybridEdgePosOrderTableMergeIntakeResultV2.CustomerMismatchReason,
                    "manual-discounts-on-both" =>
                        HybridEdgePosOrderTableMergeIntakeResultV2.ManualDiscountsReason,
                    _ => null,
                };
            if (profileRefusal is not null)
            {
                return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(profileRefusal);
            }
        }

        // Accepted alone is not enough: the three hashes feed the overlay writes and the plan, so
        // a missing one rejects the command.
        if (runtime.KernelResult.Disposition != PosOrderMergeDisposition.Accepted
            || runtime.KernelResult.CommandSha256 is null
            || runtime.KernelResult.PreStateSha256 is null
            || runtime.KernelResult.ResultSha256 is null)
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                HybridEdgePosOrderTableMergeIntakeResultV2.KernelRejectedReason);
        }

        // The runtime may return an adjusted command; when it does, the canonical payload, local
        // binding and plan all use it instead of the parsed one.
        command = runtime.EffectiveCommand ?? command;
        var canonicalPayload = HybridEdgePosOrderTableMergeCommandParserV2
            .CreateCanonicalPayload(command);
        // The overlay writes are built lazily from a journal command hash that the side effect
        // supplies when it runs, together with the kernel result and the request's creation time.
        var merge = HybridEdgePosOrderTableTransferOverlaySideEffectV2.Create(
            _overlayStore,
            journalCommandSha256 => HybridEdgePosOrderTableMergeOverlayBundleV2.CreateWrites(
                runtime.Binding.BusinessId,
                runtime.Binding.NodeId,
                request.OperationId,
                journalCommandSha256,
                runtime.KernelResult,
                request.CreatedAtUtc!.Value));
        IHybridEdgeCommandJournalV2TransactionalSideEffect journalEffect = merge;
        // With a local current-order store, the overlay merge is composed with a materialization
        // step bound to the source and target keys, each scoped by business and node and paired
        // with its expected version.
        if (_localCurrentStore is not null)
        {
            var tableMergeBinding = new LocalCurrentOrderTableMergeBindingV1(
                new LocalCurrentOrderKey(
                    runtime.Binding.BusinessId,
                    runtime.Binding.NodeId,
                    command.SourceOrderStableSyncId),
                command.ExpectedSourceOrderVersion,
                new LocalCurrentOrderKey(
                    runtime.Binding.BusinessId,
                    runtime.Binding.NodeId,
                    command.TargetOrderStableSyncId),
                command.ExpectedTargetOrderVersion);
            journalEffect = _localCurrentStore.ComposeTransactionalSideEffects(
                merge,
                _localCurrentStore.CreateMaterializeTableMergeTransactionalSideEffect(tableMergeBinding));
        }

        // The plan's aggregate position is the source order and its expected source version, and
        // it carries the kernel's pre-state and result hashes.
        return HybridEdgePosCommandAdmissionEvaluationV2.Accepted(
            new HybridEdgePosCommandRuntimePlanV2(
                runtime.Binding.BusinessId,
                runtime.Binding.NodeId,
                runtime.Binding.DeviceId,
                runtime.Binding.UserId,
                runtime.Binding.UserScopeSha256,
                runtime.Binding.RoleVersion,
                command.SourceOrderStableSyncId,
                command.ExpectedSourceOrderVersion,
                canonicalPayload,
                runtime.KernelResult.PreStateSha256,
                runtime.KernelResult.ResultSha256,
                Pins(runtime),
                journalEffect));
    }

    /// <summary>
    /// Pins the bootstrap and then the floor bundle snapshot; AsImmutableArray wraps the new array
    /// without copying it.
    /// </summary>
    private static ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> Pins(
        HybridEdgePosOrderTableMergeRuntimeResultV2 result)
    {
        return ImmutableCollectionsMarshal.AsImmutableArray(
        [
            Pin(
                "pos-bootstrap-v1",
                result.Binding!,
                result.BootstrapEvidence!.GenerationId,
                result.BootstrapEvidence.SnapshotVersion,
                result.BootstrapEvidence.PayloadSha256),
            Pin(
                "pos-floor-v3",
                result.Binding!,
                result.FloorEvidence!.GenerationId,
                result.FloorEvidence.SnapshotVersion,
                result.FloorEvidence.PayloadSha256),
        ]);
    }

    /// <summary>
    /// Each pin repeats the binding's identity and scope fields, including the branch, beside the
    /// bundle's generation, snapshot version and payload hash.
    /// </summary>
    private static HybridEdgeCommandDispatchBundlePinV2 Pin(
        string bundleType,
        HybridEdgePosOrderTableMergeRuntimeBindingV2 binding,
        string generationId,
        string snapshotVersion,
        string payloadSha256) =>
        new(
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
