/*
 * Admits offline "table.operational-state-changed" commands. The intake service checks the
 * configured allow-list and the descriptor's offline flag, then the entity and operation type, and
 * then that the body parses. After that it hands the request, with the admission strategy, to the
 * shared intake core. The strategy parses the body again, runs the table-state runtime, and turns
 * the outcome into a rejected, requires-online or accepted evaluation. An accepted plan carries
 * the canonical payload, the kernel pre-state and result digests, two bundle pins and an overlay
 * side effect. The service then maps the core's kind and reason to a table-specific result, and
 * Status turns that result into an HTTP status.
 */
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// ReceiptId, LocalSequence and ResultSha256 are filled only on acceptance. AfterResponse is passed
/// through from the core on acceptance and on reason-mapped rejections.
/// </summary>
internal sealed record HybridEdgePosTableOperationalStateIntakeResultV2(
    HybridEdgePosTableOperationalStateIntakeKindV2 Kind,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256 = null,
    Action? AfterResponse = null)
{
    /// <summary>
    /// These strings are the only Reason values this file produces, and Status matches on them.
    /// </summary>
    internal const string AcceptedReason = "edge_pos_table_state_command_accepted";
    internal const string DisabledReason = "edge_pos_table_state_offline_writes_disabled";
    internal const string UnsupportedReason = "edge_pos_table_state_operation_unsupported";
    internal const string BodyInvalidReason = "edge_pos_table_state_body_invalid";
    internal const string RuntimeUnavailableReason = "edge_pos_table_state_runtime_unavailable";
    internal const string KernelRejectedReason = "edge_pos_table_state_kernel_rejected";
    internal const string RequiresOnlineReason = "edge_pos_table_state_requires_online";
    internal const string AcquisitionBindingRejectedReason =
        "edge_pos_table_state_acquisition_binding_rejected";
    internal const string CapabilityLeaseUnavailableReason =
        "edge_pos_table_state_capability_lease_unavailable";
    internal const string CapabilityLeaseRejectedReason =
        "edge_pos_table_state_capability_lease_rejected";
    internal const string JournalConflictReason = "edge_pos_table_state_journal_conflict";
    internal const string JournalUnavailableReason =
        "edge_pos_table_state_journal_unavailable";

    /// <summary>
    /// Acceptance is decided by Kind alone; Reason is not consulted.
    /// </summary>
    internal bool IsAccepted => Kind == HybridEdgePosTableOperationalStateIntakeKindV2.Accepted;
}

/// <summary>
/// Decides, for the shared intake core, whether a parsed table-state command is admitted, must go
/// online, or is rejected.
/// </summary>
internal sealed class HybridEdgePosTableOperationalStateAdmissionStrategyV2 :
    IHybridEdgePosCommandAdmissionStrategyV2
{
    /// <summary>
    /// The logger is optional and is used only to warn about kernel rejections.
    /// </summary>
    private readonly Microsoft.Extensions.Logging.ILogger<HybridEdgePosTableOperationalStateAdmissionStrategyV2>? _logger;
    private readonly HybridEdgePosTableOperationalStateRuntimeServiceV2 _runtime;
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;

    public HybridEdgePosTableOperationalStateAdmissionStrategyV2(
        HybridEdgePosTableOperationalStateRuntimeServiceV2 runtime,
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        Microsoft.Extensions.Logging.ILogger<HybridEdgePosTableOperationalStateAdmissionStrategyV2>? logger = null)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _overlayStore = overlayStore ?? throw new ArgumentNullException(nameof(overlayStore));
        _logger = logger;
        // The descriptor is looked up once, by command type, contract version 1 and engine name.
        Descriptor = HybridEdgePosCommandRegistryV2.Require(
            "table.operational-state-changed",
            1,
            "pos-table-operational-state-kernel-v1");
    }

    public HybridEdgePosCommandDescriptorV2 Descriptor { get; }

    public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        // A body that fails to parse, or parses to null, is rejected as invalid.
        if (!HybridEdgePosTableOperationalStateCommandParserV2.TryParse(request, out var command) ||
            command is null)
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                HybridEdgePosTableOperationalStateIntakeResultV2.BodyInvalidReason);
        }

        // The runtime request combines identity from the acquisition binding with the request's
        // operation id, idempotency key and creation time.
        var runtime = await _runtime.ExecuteAsync(
            new HybridEdgePosTableOperationalStateRuntimeRequestV2(
                binding.AcquisitionRequest,
                binding.NodeId,
                binding.UserId,
                request.OperationId,
                request.IdempotencyKey,
                request.CreatedAtUtc!.Value,
                command),
            cancellationToken).ConfigureAwait(false);
        // A result that was not evaluated, or that lacks the binding, either piece of evidence or
        // the kernel result, counts as the runtime being unavailable.
        if (runtime is null ||
            !runtime.IsEvaluated ||
            runtime.Binding is null ||
            runtime.BootstrapEvidence is null ||
            runtime.FloorEvidence is null ||
            runtime.KernelResult is null)
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                HybridEdgePosTableOperationalStateIntakeResultV2.RuntimeUnavailableReason);
        }

        // RequiresOnline is checked before the acceptance test, so it is reported as such and not
        // logged as a kernel rejection.
        if (runtime.KernelResult.Disposition == DraviLin.PosKernel.PosTableOperationalStateDisposition.RequiresOnline)
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                HybridEdgePosTableOperationalStateIntakeResultV2.RequiresOnlineReason);
        }

        // An Accepted disposition still counts as rejected unless both the pre-state and the
        // result digests are present.
        if (runtime.KernelResult.Disposition != DraviLin.PosKernel.PosTableOperationalStateDisposition.Accepted ||
            runtime.KernelResult.PreStateSha256 is null ||
            runtime.KernelResult.ResultSha256 is null)
        {
            _logger?.LogWarning(
                "Table operational state was rejected by the kernel. Disposition={Disposition}, RejectionCode={RejectionCode}",
                runtime.KernelResult.Disposition,
                runtime.KernelResult.RejectionCode);
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                HybridEdgePosTableOperationalStateIntakeResultV2.KernelRejectedReason);
        }

        // The journal payload is rebuilt in canonical form from the parsed command, not copied
        // from the raw body.
        var canonicalPayload =
            HybridEdgePosTableOperationalStateCommandParserV2.CreateCanonicalPayload(command);
        // The overlay side effect is only built here; it travels inside the plan and is not run by
        // this method.
        var transactionalSideEffect = HybridEdgePosTableOperationalStateOverlayV2
            .CreateTransactionalSideEffect(_overlayStore, runtime.KernelResult);
        return HybridEdgePosCommandAdmissionEvaluationV2.Accepted(new HybridEdgePosCommandRuntimePlanV2(
            runtime.Binding.BusinessId,
            runtime.Binding.NodeId,
            runtime.Binding.DeviceId,
            runtime.Binding.UserId,
            runtime.Binding.UserScopeSha256,
            runtime.Binding.RoleVersion,
            command.TableStableSyncId,
            command.ExpectedTableVersion,
            canonicalPayload,
            runtime.KernelResult.PreStateSha256,
            runtime.KernelResult.ResultSha256,
            Pins(runtime),
            transactionalSideEffect));
    }

    /// <summary>
    /// Pins are listed bootstrap first and floor second. The ! operators rely on the null checks
    /// already done in EvaluateAsync.
    /// </summary>
    private static System.Collections.Immutable.ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> Pins(
        HybridEdgePosTableOperationalStateRuntimeResultV2 result) =>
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
                result.FloorEvidence.PayloadSha256)
        ];

    /// <summary>
    /// Each pin joins the binding's business, branch, scope, role, node and device with one
    /// generation's id, snapshot version and digest.
    /// </summary>
    private static HybridEdgeCommandDispatchBundlePinV2 Pin(
        string bundleType,
        HybridEdgePosTableOperationalStateRuntimeBindingV2 binding,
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

/// <summary>
/// Entry point for table operational-state intake. It gates the request, delegates admission to the
/// core, and translates the outcome.
/// </summary>
internal sealed class HybridEdgePosTableOperationalStateCommandIntakeServiceV2
{
    private readonly ConfigurationService _configuration;
    private readonly IHybridEdgePosCommandIntakeCoreV2 _core;
    private readonly HybridEdgePosTableOperationalStateAdmissionStrategyV2 _strategy;

    public HybridEdgePosTableOperationalStateCommandIntakeServiceV2(
        ConfigurationService configuration,
        IHybridEdgePosCommandIntakeCoreV2 core,
        HybridEdgePosTableOperationalStateAdmissionStrategyV2 strategy)
    {
        _configuration = configuration;
        _core = core;
        _strategy = strategy;
    }

    /// <summary>
    /// Gates run in order: configuration and descriptor, then request shape and parse, then the
    /// core.
    /// </summary>
    internal async Task<HybridEdgePosTableOperationalStateIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        // The allow-list is read from current configuration on every call, and the descriptor's
        // offline flag must also be on.
        if (!_configuration.GetConfiguration().HybridEdge.IsOfflineWriteCommandTypeAllowed(
                _strategy.Descriptor.CommandType) ||
            !_strategy.Descriptor.OfflineAdmissionEnabled)
        {
            return Reject(
                HybridEdgePosTableOperationalStateIntakeResultV2.DisabledReason);
        }

        // This parse is only a pre-check and its result is discarded; the strategy parses again
        // inside the core.
        if (!Matches(request) ||
            !HybridEdgePosTableOperationalStateCommandParserV2.TryParse(request, out _))
        {
            return Reject(HybridEdgePosTableOperationalStateIntakeResultV2.BodyInvalidReason);
        }

        var result = await _core.TryAcceptAsync(
            request,
            authenticatedLease,
            _strategy,
            cancellationToken).ConfigureAwait(false);
        // Accepted counts only with a non-empty receipt id and a local sequence above zero. An
        // Accepted kind with, say, LocalSequence 0 falls through to the reason mapping below.
        if (result.Kind == HybridEdgePosCommandAdmissionKindV2.Accepted &&
            !string.IsNullOrEmpty(result.ReceiptId) &&
                result.LocalSequence is > 0)
        {
            return new HybridEdgePosTableOperationalStateIntakeResultV2(
                HybridEdgePosTableOperationalStateIntakeKindV2.Accepted,
                HybridEdgePosTableOperationalStateIntakeResultV2.AcceptedReason,
                result.ReceiptId,
                result.LocalSequence,
                result.ResultSha256,
                result.AfterResponse);
        }

        // A requires-online outcome becomes a rejection with its own reason, which Status maps to
        // 422.
        if (result.Kind == HybridEdgePosCommandAdmissionKindV2.RequiresOnline)
        {
            return new HybridEdgePosTableOperationalStateIntakeResultV2(
                HybridEdgePosTableOperationalStateIntakeKindV2.Rejected,
                HybridEdgePosTableOperationalStateIntakeResultV2.RequiresOnlineReason,
                null,
                null);
        }

        // Core reasons are translated to table-specific reasons. Any unrecognised reason,
        // including the strategy's body-invalid reason, becomes JournalUnavailable. The with
        // expression keeps the core's AfterResponse callback.
        return Reject(
            result.Reason switch
            {
                "acquisition_binding_rejected" =>
                    HybridEdgePosTableOperationalStateIntakeResultV2.AcquisitionBindingRejectedReason,
                "edge_pos_table_state_runtime_unavailable" =>
                    HybridEdgePosTableOperationalStateIntakeResultV2.RuntimeUnavailableReason,
                "edge_pos_table_state_kernel_rejected" =>
                    HybridEdgePosTableOperationalStateIntakeResultV2.KernelRejectedReason,
                "capability_lease_unavailable" =>
                    HybridEdgePosTableOperationalStateIntakeResultV2.CapabilityLeaseUnavailableReason,
                "capability_lease_rejected" =>
                    HybridEdgePosTableOperationalStateIntakeResultV2.CapabilityLeaseRejectedReason,
                "journal_conflict" =>
                    HybridEdgePosTableOperationalStateIntakeResultV2.JournalConflictReason,
                _ => HybridEdgePosTableOperationalStateIntakeResultV2.JournalUnavailableReason
            }) with
        {
            AfterResponse = result.AfterResponse
        };
    }

    /// <summary>
    /// Both fields must match exactly under ordinal comparison, including case.
    /// </summary>
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request) =>
        string.Equals(request.EntityType, "table", StringComparison.Ordinal) &&
        string.Equals(request.OperationType, "table.operational-state-changed", StringComparison.Ordinal);

    /// <summary>
    /// Examples: KernelRejected and JournalConflict give 409. Disabled, Unsupported,
    /// RuntimeUnavailable, CapabilityLeaseUnavailable and JournalUnavailable all fall to 503.
    /// </summary>
    internal static (int StatusCode, string ReasonPhrase) Status(
        HybridEdgePosTableOperationalStateIntakeResultV2 result) =>
        result.IsAccepted
            ? (202, "Accepted")
            : result.Reason switch
            {
                HybridEdgePosTableOperationalStateIntakeResultV2.BodyInvalidReason =>
                    (400, "Bad Request"),
                HybridEdgePosTableOperationalStateIntakeResultV2.AcquisitionBindingRejectedReason or
                HybridEdgePosTableOperationalStateIntakeResultV2.CapabilityLeaseRejectedReason =>
                    (403, "Forbidden"),
                HybridEdgePosTableOperationalStateIntakeResultV2.KernelRejectedReason or
                HybridEdgePosTableOperationalStateIntakeResultV2.JournalConflictReason =>
                    (409, "Conflict"),
                HybridEdgePosTableOperationalStateIntakeResultV2.RequiresOnlineReason =>
                    (422, "Unprocessable Entity"),
                _ => (503, "Service Unavailable")
            };

    /// <summary>
    /// Rejections built here carry no receipt id, sequence, digest or callback.
    /// </summary>
    private static HybridEdgePosTableOperationalStateIntakeResultV2 Reject(string reason) =>
        new(
            HybridEdgePosTableOperationalStateIntakeKindV2.Rejected,
            reason,
            null,
            null);
}
