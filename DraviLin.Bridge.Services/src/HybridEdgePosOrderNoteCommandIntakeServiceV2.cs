/*
 * Admits an offline "order.note-updated" command on an edge node and reports the outcome with
 * reason strings specific to order notes. The intake service first runs cheap local gates:
 * configuration and descriptor flags, request shape, and a body parse. It then passes the request,
 * the authenticated lease and the admission strategy to a shared intake core. The strategy
 * evaluates a request against an acquisition binding by running the order-note runtime and reading
 * the kernel disposition. For an accepted command it builds a runtime plan with two bundle pins
 * and optional transactional side effects for the overlay and local current-order stores. The
 * core's result is then translated into an intake result, and its AfterResponse callback is copied
 * onto both the accepted and the rejected path.
 */
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Outcome of one intake call; ReceiptId, LocalSequence and ResultSha256 are filled only by
/// Accepted, and AfterResponse is an optional callback copied from the core's result.
/// </summary>
internal sealed record HybridEdgePosOrderNoteCommandIntakeResultV2(
    HybridEdgePosOrderNoteCommandIntakeResultKindV2 Kind,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256,
    Action? AfterResponse = null)
{
    /// <summary>
    /// These reason strings are part of the result; Rejected compares against
    /// KernelRequiresOnlineReason, and MapReason matches RuntimeUnavailableReason and
    /// KernelRejectedReason as incoming reasons, so changing their text changes how results are
    /// classified.
    /// </summary>
    internal const string AcceptedReason = "edge_pos_order_note_command_accepted";
    internal const string DisabledReason = "edge_pos_order_note_offline_writes_disabled";
    internal const string UnsupportedOperationReason = "edge_pos_order_note_operation_unsupported";
    internal const string BodyInvalidReason = "edge_pos_order_note_body_invalid";
    internal const string AcquisitionBindingRejectedReason = "edge_pos_order_note_acquisition_binding_rejected";
    internal const string RuntimeUnavailableReason = "edge_pos_order_note_runtime_unavailable";
    internal const string KernelRejectedReason = "edge_pos_order_note_kernel_rejected";
    internal const string KernelRequiresOnlineReason = "edge_pos_order_note_requires_online";
    internal const string CapabilityLeaseUnavailableReason = "edge_pos_order_note_capability_lease_unavailable";
    internal const string CapabilityLeaseRejectedReason = "edge_pos_order_note_capability_lease_rejected";
    internal const string JournalConflictReason = "edge_pos_order_note_journal_conflict";
    internal const string JournalUnavailableReason = "edge_pos_order_note_journal_unavailable";

    /// <summary>
    /// Only the Accepted kind counts; RequiresOnline is not accepted even though it is not a plain
    /// rejection.
    /// </summary>
    internal bool IsAccepted => Kind == HybridEdgePosOrderNoteCommandIntakeResultKindV2.Accepted;

    /// <summary>
    /// Throws instead of returning a rejection when an argument is invalid: the receipt ID is
    /// bounded to 128 characters, the sequence must be positive and the hash must pass the guard's
    /// SHA-256 check; TryAcceptAsync checks the sequence and hash first, so these throws act as a
    /// last guard.
    /// </summary>
    internal static HybridEdgePosOrderNoteCommandIntakeResultV2 Accepted(
        string receiptId,
        long localSequence,
        string resultSha256)
    {
        HybridEdgeCommandDispatchGuard.ValidateBoundedIdentity(receiptId, 128, "receiptId");
        if (localSequence <= 0) throw new ArgumentOutOfRangeException(nameof(localSequence));
        HybridEdgeCommandDispatchGuard.ValidateSha256(resultSha256, nameof(resultSha256));
        return new HybridEdgePosOrderNoteCommandIntakeResultV2(
            HybridEdgePosOrderNoteCommandIntakeResultKindV2.Accepted,
            AcceptedReason,
            receiptId,
            localSequence,
            resultSha256);
    }

    /// <summary>
    /// Only KernelRequiresOnlineReason yields the RequiresOnline kind; every other string,
    /// including unknown ones, yields Rejected with all receipt fields null.
    /// </summary>
    internal static HybridEdgePosOrderNoteCommandIntakeResultV2 Rejected(string reason) => new(
        reason == KernelRequiresOnlineReason
            ? HybridEdgePosOrderNoteCommandIntakeResultKindV2.RequiresOnline
            : HybridEdgePosOrderNoteCommandIntakeResultKindV2.Rejected,
        reason,
        null,
        null,
        null);

    /// <summary>
    /// Replaces the record's generated ToString so that logs print a fixed [REDACTED] marker
    /// instead of the receipt ID, sequence, hash and callback.
    /// </summary>
    public override string ToString() => $"{nameof(HybridEdgePosOrderNoteCommandIntakeResultV2)} {{ " +
        $"Kind = {Kind}, Reason = {Reason}, Receipt = [REDACTED] }}";
}

internal sealed class HybridEdgePosOrderNoteCommandIntakeServiceV2
{
    private readonly ConfigurationService _configurationService;
    private readonly IHybridEdgePosCommandIntakeCoreV2 _core;
    private readonly IHybridEdgePosCommandAdmissionStrategyV2 _strategy;

    public HybridEdgePosOrderNoteCommandIntakeServiceV2(
        ConfigurationService configurationService,
        IHybridEdgePosCommandIntakeCoreV2 core,
        IHybridEdgePosCommandAdmissionStrategyV2 strategy)
    {
        _configurationService = configurationService ??
                                throw new ArgumentNullException(nameof(configurationService));
        _core = core ?? throw new ArgumentNullException(nameof(core));
        _strategy = strategy ?? throw new ArgumentNullException(nameof(strategy));
    }

    /// <summary>
    /// Local gates run in order and each returns a rejection without calling the core; only a null
    /// request or a cancelled token throws here.
    /// </summary>
    internal async Task<HybridEdgePosOrderNoteCommandIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // Configuration is read on every call, so a changed allowlist applies from the next
        // request on.
        var configuration = _configurationService.GetConfiguration();
        // Both the configured allowlist and the descriptor's own flag must allow offline
        // admission; if either is off, the result is DisabledReason.
        if (!configuration.HybridEdge.IsOfflineWriteCommandTypeAllowed(_strategy.Descriptor.CommandType) ||
            !_strategy.Descriptor.OfflineAdmissionEnabled)
        {
            return HybridEdgePosOrderNoteCommandIntakeResultV2.Rejected(
                HybridEdgePosOrderNoteCommandIntakeResultV2.DisabledReason);
        }
        if (!IsSupported(request))
        {
            return HybridEdgePosOrderNoteCommandIntakeResultV2.Rejected(
                HybridEdgePosOrderNoteCommandIntakeResultV2.UnsupportedOperationReason);
        }
        // The parsed command is discarded here; the strategy parses the body again when the core
        // evaluates it.
        if (!HybridEdgePosOrderNoteCommandParserV2.TryParse(request, out _))
        {
            return HybridEdgePosOrderNoteCommandIntakeResultV2.Rejected(
                HybridEdgePosOrderNoteCommandIntakeResultV2.BodyInvalidReason);
        }

        var result = await _core.TryAcceptAsync(
            request,
            authenticatedLease,
            _strategy,
            cancellationToken).ConfigureAwait(false);
        // A core Accepted kind counts only if the receipt ID is non-empty, the sequence is
        // positive and the hash is 64 lowercase hex characters; for example, Accepted with
        // LocalSequence 0 falls through to the rejection path.
        if (result.Kind == HybridEdgePosCommandAdmissionKindV2.Accepted &&
            result.ReceiptId is { Length: > 0 } receiptId &&
            result.LocalSequence is { } localSequence &&
            localSequence > 0 &&
            result.ResultSha256 is { } resultSha256 &&
            HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(resultSha256))
        {
            // The factory takes no callback, so the core's AfterResponse is added with a record
            // copy.
            return HybridEdgePosOrderNoteCommandIntakeResultV2.Accepted(
                receiptId,
                localSequence,
                resultSha256) with
            {
                AfterResponse = result.AfterResponse
            };
        }

        // The rejection path keeps the core's AfterResponse as well, so the caller receives it
        // whatever the outcome.
        return HybridEdgePosOrderNoteCommandIntakeResultV2.Rejected(
            MapReason(result.Kind, result.Reason!)) with
        {
            AfterResponse = result.AfterResponse
        };
    }

    /// <summary>
    /// Matches are ordinal and exact: schema version 1, no branch ID, and a non-default
    /// CreatedAtUtc at offset zero; a timestamp with a +02:00 offset, for instance, is unsupported.
    /// </summary>
    private static bool IsSupported(HybridEdgeOperationIntakeRequestV2 request) => string.Equals(
               request.EntityType,
               "order",
               StringComparison.Ordinal) &&
           string.Equals(
               request.OperationType,
               "order.note-updated",
               StringComparison.Ordinal) &&
           request.SchemaVersion == 1 &&
           request.BranchId is null &&
           request.CreatedAtUtc is { } createdAtUtc &&
           createdAtUtc != default &&
           createdAtUtc.Offset == TimeSpan.Zero;

    /// <summary>
    /// A RequiresOnline kind overrides whatever reason came with it; otherwise core-level codes map
    /// to order-note codes, e.g. "journal_conflict" becomes JournalConflictReason.
    /// </summary>
    private static string MapReason(
        HybridEdgePosCommandAdmissionKindV2 kind,
        string reason)
    {
        if (kind == HybridEdgePosCommandAdmissionKindV2.RequiresOnline)
        {
            return HybridEdgePosOrderNoteCommandIntakeResultV2.KernelRequiresOnlineReason;
        }
        // Both "trusted_clock_unavailable" and the already-prefixed runtime reason map to
        // RuntimeUnavailableReason, KernelRejectedReason passes through unchanged, and any other
        // string falls to JournalUnavailableReason.
        return reason switch
        {
            "offline_writes_disabled" =>
                HybridEdgePosOrderNoteCommandIntakeResultV2.DisabledReason,
            "trusted_clock_unavailable" or
                HybridEdgePosOrderNoteCommandIntakeResultV2.RuntimeUnavailableReason =>
                HybridEdgePosOrderNoteCommandIntakeResultV2.RuntimeUnavailableReason,
            "acquisition_binding_rejected" =>
                HybridEdgePosOrderNoteCommandIntakeResultV2.AcquisitionBindingRejectedReason,
            "capability_lease_unavailable" =>
                HybridEdgePosOrderNoteCommandIntakeResultV2.CapabilityLeaseUnavailableReason,
            "capability_lease_rejected" =>
                HybridEdgePosOrderNoteCommandIntakeResultV2.CapabilityLeaseRejectedReason,
            "journal_conflict" =>
                HybridEdgePosOrderNoteCommandIntakeResultV2.JournalConflictReason,
            HybridEdgePosOrderNoteCommandIntakeResultV2.KernelRejectedReason =>
                HybridEdgePosOrderNoteCommandIntakeResultV2.KernelRejectedReason,
            _ => HybridEdgePosOrderNoteCommandIntakeResultV2.JournalUnavailableReason
        };
    }
}

internal sealed class HybridEdgePosOrderNoteAdmissionStrategyV2 : IHybridEdgePosCommandAdmissionStrategyV2
{
    private readonly HybridEdgePosOrderNoteRuntimeService _runtime;
    /// <summary>
    /// Both stores are optional; when one is null, its transactional side effect is left out of the
    /// plan.
    /// </summary>
    private readonly HybridEdgeAggregateOverlayStoreV2? _overlayStore;
    private readonly Microsoft.Extensions.Logging.ILogger<HybridEdgePosOrderNoteAdmissionStrategyV2> _logger;
    private readonly LocalCurrentOrderStore? _localCurrentStore;

    public HybridEdgePosOrderNoteAdmissionStrategyV2(
        HybridEdgePosOrderNoteRuntimeService runtime,
        HybridEdgeAggregateOverlayStoreV2? overlayStore = null,
        Microsoft.Extensions.Logging.ILogger<HybridEdgePosOrderNoteAdmissionStrategyV2>? logger = null,
        LocalCurrentOrderStore? localCurrentStore = null)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _overlayStore = overlayStore;
        // A missing logger becomes the no-op NullLogger, so later logging calls need no null
        // check.
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<HybridEdgePosOrderNoteAdmissionStrategyV2>.Instance;
        _localCurrentStore = localCurrentStore;
        // The descriptor is fixed at construction for "order.note-updated", version 1, on
        // "pos-kernel-v10"; the intake service reads its CommandType and OfflineAdmissionEnabled
        // on each call.
        Descriptor = HybridEdgePosCommandRegistryV2.Require(
            "order.note-updated",
            1,
            "pos-kernel-v10");
    }

    public HybridEdgePosCommandDescriptorV2 Descriptor { get; }

    public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(binding);
        // The body is parsed again here because the command itself is needed; the null check also
        // covers a parse that succeeds with no command.
        if (!HybridEdgePosOrderNoteCommandParserV2.TryParse(request, out var command) ||
            command is null)
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                HybridEdgePosOrderNoteCommandIntakeResultV2.BodyInvalidReason);
        }

        // CreatedAtUtc!.Value assumes the timestamp is present, as IsSupported requires; a null
        // value would throw InvalidOperationException here.
        var runtimeResult = await _runtime.ExecuteAsync(
            new HybridEdgePosOrderNoteRuntimeRequest(
                binding.AcquisitionRequest,
                binding.NodeId,
                binding.UserId,
                request.OperationId,
                request.IdempotencyKey,
                request.CreatedAtUtc!.Value,
                command),
            cancellationToken).ConfigureAwait(false);
        // Any missing piece of the runtime result becomes RuntimeUnavailableReason; this check
        // comes before every later dereference of these fields.
        if (runtimeResult is null ||
            !runtimeResult.IsEvaluated ||
            runtimeResult.Binding is null ||
            runtimeResult.BootstrapEvidence is null ||
            runtimeResult.FloorEvidence is null ||
            runtimeResult.KernelResult is null)
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                HybridEdgePosOrderNoteCommandIntakeResultV2.RuntimeUnavailableReason);
        }
        // The refusal code is recorded before returning RequiresOnline, and MapReason later turns
        // that kind into KernelRequiresOnlineReason.
        if (runtimeResult.KernelResult.Disposition == PosOrderNoteDisposition.RequiresOnlineEvaluation)
        {
            HybridEdgeOperationRefusalCode.Record(runtimeResult.KernelResult.RejectionCode);
            return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                HybridEdgePosOrderNoteCommandIntakeResultV2.KernelRequiresOnlineReason);
        }
        // Any disposition other than Accepted, or a pre-state or result hash that is not 64
        // lowercase hex characters, counts as a kernel rejection; the log uses
        // "result-binding-invalid" when the kernel gave no rejection code, for example an Accepted
        // result with a bad hash.
        if (runtimeResult.KernelResult.Disposition != PosOrderNoteDisposition.Accepted ||
            !IsSha(runtimeResult.KernelResult.PreStateSha256) ||
            !IsSha(runtimeResult.KernelResult.ResultSha256))
        {
            _logger.LogWarning(
                "Hybrid Edge order-note kernel rejected a locally bound snapshot. " +
                "KernelRejectionCode={KernelRejectionCode}, BootstrapFreshness={BootstrapFreshness}, " +
                "FloorFreshness={FloorFreshness}",
                runtimeResult.KernelResult.RejectionCode ?? "result-binding-invalid",
                runtimeResult.BootstrapEvidence.Freshness,
                runtimeResult.FloorEvidence.Freshness);
            HybridEdgeOperationRefusalCode.Record(runtimeResult.KernelResult.RejectionCode);
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                HybridEdgePosOrderNoteCommandIntakeResultV2.KernelRejectedReason);
        }

        // The payload stored in the plan is rebuilt in canonical form from the parsed command, not
        // copied from the raw request body.
        var canonicalPayload = HybridEdgePosOrderNoteCommandParserV2.CreateCanonicalPayload(command);
        var runtimeBinding = runtimeResult.Binding;
        // Project the kernel result into the overlay store as a side effect of the same
        // journal transaction.
        var runtimeSideEffect = _overlayStore is null
            ? null
            : HybridEdgePosOrderNoteSnapshotOverlayV1.CreateTransactionalSideEffect(
                _overlayStore,
                runtimeResult.KernelResult);
        // The local current-order store is materialized inside the same journal transaction.
        if (_localCurrentStore is not null)
        {
            // The materialize step is keyed by business, node and order sync ID and carries the
            // expected order version.
            var localMaterialize = _localCurrentStore.CreateMaterializeTransactionalSideEffect(
                new LocalCurrentOrderKey(
                    runtimeBinding.BusinessId,
                    runtimeBinding.NodeId,
                    command.OrderStableSyncId),
                command.ExpectedOrderVersion);
            // With both stores present the overlay effect is composed with the local materialize
            // step; with only the local store its step stands alone; with neither the side effect
            // stays null.
            runtimeSideEffect = runtimeSideEffect is null
                ? localMaterialize
                : _localCurrentStore.ComposeTransactionalSideEffects(runtimeSideEffect, localMaterialize);
        }

        // The plan carries the binding identity, the target order and expected version, the
        // canonical payload, both kernel hashes, the bundle pins and the combined side effect.
        return HybridEdgePosCommandAdmissionEvaluationV2.Accepted(new HybridEdgePosCommandRuntimePlanV2(
            runtimeBinding.BusinessId,
            runtimeBinding.NodeId,
            runtimeBinding.DeviceId,
            runtimeBinding.UserId,
            runtimeBinding.UserScopeSha256,
            runtimeBinding.RoleVersion,
            command.OrderStableSyncId,
            command.ExpectedOrderVersion,
            canonicalPayload,
            runtimeResult.KernelResult.PreStateSha256,
            runtimeResult.KernelResult.ResultSha256,
            CreatePins(runtimeBinding, runtimeResult),
            runtimeSideEffect));
    }

    /// <summary>
    /// Returns exactly two pins in a fixed order, bootstrap then floor; the null-forgiving
    /// operators rely on EvaluateAsync having already rejected missing evidence.
    /// </summary>
    private static System.Collections.Immutable.ImmutableArray<HybridEdgeCommandDispatchBundlePinV2>
        CreatePins(
            HybridEdgePosOrderNoteRuntimeBinding binding,
            HybridEdgePosOrderNoteRuntimeResult result)
    {
        return
        [
            CreatePin(
                "pos-bootstrap-v1",
                binding,
                result.BootstrapEvidence!),
            CreatePin(
                "pos-floor-v2",
                binding,
                result.FloorEvidence!)
        ];
    }

    /// <summary>
    /// Each pin joins the runtime binding's identity, including its branch, with one bundle's
    /// generation, snapshot version and payload hash.
    /// </summary>
    private static HybridEdgeCommandDispatchBundlePinV2 CreatePin(
        string bundleType,
        HybridEdgePosOrderNoteRuntimeBinding binding,
        HybridEdgePosOrderNoteBundleEvidence evidence) => new(
            bundleType,
            binding.BusinessId,
            binding.BranchId,
            binding.UserScopeSha256,
            binding.RoleVersion,
            binding.NodeId,
            binding.DeviceId,
            evidence.GenerationId,
            evidence.SnapshotVersion,
            evidence.PayloadSha256);

    /// <summary>
    /// Accepts exactly 64 characters from 0-9 and a-f; uppercase hex fails, and null fails because
    /// a null length is not 64.
    /// </summary>
    private static bool IsSha(string? value) => value?.Length == 64 &&
                                                value.All(character =>
                                                    character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
