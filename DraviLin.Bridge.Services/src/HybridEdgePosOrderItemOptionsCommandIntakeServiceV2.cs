/*
 * Accepts an order item-options replacement in two stages. TryAcceptAsync first screens the
 * request envelope. It then passes the request, together with the admission strategy, to the
 * shared intake core. The strategy parses the body, ties it to the request's order and base
 * version, loads the cached bundles and runs the kernel evaluator. When the bundles are not
 * cached, it answers online-only and queues a warmup. The core's verdict is narrowed into the
 * result record, and its Status turns the reason into an HTTP status.
 */
using System.Text.Json;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Outcome of one item-options intake. ReceiptId, LocalSequence and ResultSha256 are set only on
/// acceptance.
/// </summary>
internal sealed record HybridEdgePosOrderItemOptionsCommandIntakeResultV2(
    bool IsAccepted,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256,
    Action? AfterResponseWarmup = null)
{
    internal const string AcceptedReason = "edge_pos_order_item_options_command_accepted";
    /// <summary>
    /// Status switches on these exact strings, so changing a value changes the status code callers
    /// see; for example, DeliveryLockedReason yields 409 and an unlisted reason yields 503.
    /// </summary>
    internal const string InvalidReason = "edge_pos_order_item_options_body_invalid";
    internal const string RequiresOnlineReason = "edge_pos_order_item_options_requires_online";
    internal const string RejectedReason = "edge_pos_order_item_options_kernel_rejected";
    internal const string DeliveryLockedReason = "edge_pos_order_item_options_delivery_locked";

    /// <summary>Accepted maps to 202, a malformed body to 400, a refusal to 409, online-only to 422, the rest to 503.</summary>
    internal (int StatusCode, string ReasonPhrase) Status() => IsAccepted
        ? (202, "Accepted")
        : Reason switch
        {
            InvalidReason => (400, "Bad Request"),
            RejectedReason or DeliveryLockedReason or "journal_conflict" => (409, "Conflict"),
            RequiresOnlineReason => (422, "Unprocessable Entity"),
            _ => (503, "Service Unavailable"),
        };
}

/// <summary>
/// Intake of order item option replacements (order.item-options-replaced): checks the request
/// envelope, then hands admission to the shared intake core with this command's strategy.
/// </summary>
internal sealed class HybridEdgePosOrderItemOptionsCommandIntakeServiceV2
{
    /// <summary>
    /// The shared core is handed the strategy on every call. It returns a kind, a reason, the
    /// receipt fields and an optional after-response action.
    /// </summary>
    private readonly IHybridEdgePosCommandIntakeCoreV2 _core;
    private readonly HybridEdgePosOrderItemOptionsAdmissionStrategyV2 _strategy;

    public HybridEdgePosOrderItemOptionsCommandIntakeServiceV2(
        IHybridEdgePosCommandIntakeCoreV2 core,
        HybridEdgePosOrderItemOptionsAdmissionStrategyV2 strategy)
    {
        _core = core ?? throw new ArgumentNullException(nameof(core));
        _strategy = strategy ?? throw new ArgumentNullException(nameof(strategy));
    }

    /// <summary>
    /// An envelope that fails Matches returns InvalidReason without calling the core, so it never
    /// reaches the strategy. A null authenticatedLease is passed through unchanged.
    /// </summary>
    internal async Task<HybridEdgePosOrderItemOptionsCommandIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!Matches(request))
        {
            return new(false, HybridEdgePosOrderItemOptionsCommandIntakeResultV2.InvalidReason, null, null, null);
        }

        // A core Accepted that lacks a receipt field becomes journal_unavailable (503).
        // RequiresOnline becomes this command's own reason (422), and any other kind keeps the
        // core's reason, so journal_conflict maps to 409. AfterResponse is carried on both
        // branches, so a warmup queued for an online-only answer still runs.
        var core = await _core.TryAcceptAsync(request, authenticatedLease, _strategy, cancellationToken)
            .ConfigureAwait(false);
        // As with the menu amendment: an acceptance without a receipt, a positive sequence or a
        // lowercase result hash is not an acceptance.
        return core.Kind == HybridEdgePosCommandAdmissionKindV2.Accepted &&
               core.ReceiptId is { Length: > 0 } receiptId &&
               core.LocalSequence is > 0 and var localSequence &&
               core.ResultSha256 is { } resultSha256 &&
               HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(resultSha256)
            ? new(true, HybridEdgePosOrderItemOptionsCommandIntakeResultV2.AcceptedReason, receiptId, localSequence,
                resultSha256, core.AfterResponse)
            : new(false,
                core.Kind switch
                {
                    HybridEdgePosCommandAdmissionKindV2.RequiresOnline => HybridEdgePosOrderItemOptionsCommandIntakeResultV2.RequiresOnlineReason,
                    HybridEdgePosCommandAdmissionKindV2.Accepted => "journal_unavailable",
                    _ => core.Reason,
                },
                null, null, null, core.AfterResponse);
    }

    /// <summary>An order command of schema 1, with no branch and a UTC creation time.</summary>
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request) =>
        string.Equals(request.OperationType, "order.item-options-replaced", StringComparison.Ordinal) &&
        string.Equals(request.EntityType, "order", StringComparison.Ordinal) &&
        request.BranchId is null &&
        request.SchemaVersion == 1 &&
        request.CreatedAtUtc?.Offset == TimeSpan.Zero;
}

/// <summary>
/// Admission of an item-options replacement from the cached bundles its descriptor requires: the
/// body must name the request's order at its base version, and the shared kernel must accept the
/// new options against that order.
/// </summary>
internal sealed class HybridEdgePosOrderItemOptionsAdmissionStrategyV2 : IHybridEdgePosCommandAdmissionStrategyV2
{
    private readonly HybridEdgePosOrderItemOptionsArtifactAcquisitionV1 _artifactAcquisition;
    private readonly HybridEdgePosOrderItemOptionsKernelEvidenceEvaluatorV2 _evaluator;
    private readonly ILogger<HybridEdgePosOrderItemOptionsAdmissionStrategyV2>? _logger;

    public HybridEdgePosOrderItemOptionsAdmissionStrategyV2(
        HybridEdgePosOrderItemOptionsArtifactAcquisitionV1 artifactAcquisition,
        HybridEdgePosOrderItemOptionsKernelEvidenceEvaluatorV2 evaluator,
        ILogger<HybridEdgePosOrderItemOptionsAdmissionStrategyV2>? logger = null)
    {
        _artifactAcquisition = artifactAcquisition;
        _evaluator = evaluator;
        _logger = logger;
        // Resolved once at construction for this operation type and the command's current contract
        // and engine versions. The same descriptor is reused for artifact acquisition, the typed
        // command and every warmup.
        Descriptor = HybridEdgePosCommandRegistryV2.Require(
            "order.item-options-replaced",
            HybridEdgePosOrderItemOptionsCommandV1.CurrentContractVersion,
            HybridEdgePosOrderItemOptionsCommandV1.CurrentEngineVersion);
    }

    public HybridEdgePosCommandDescriptorV2 Descriptor { get; }

    public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        // The zero-ticks offset test matches the check in Matches and also binds createdAtUtc for
        // the typed command. The base version must equal the body's expected version formatted in
        // invariant culture: version 7 needs BaseVersion "7", while "07" or " 7" is Invalid.
        if (request.CreatedAtUtc is not { Offset.Ticks: 0 } createdAtUtc ||
            !HybridEdgePosOrderItemOptionsCommandV1.TryParse(request.Payload, out var payload) ||
            payload is null ||
            payload.OrderStableSyncId != request.EntityId ||
            request.BaseVersion != payload.ExpectedOrderVersion.ToString(System.Globalization.CultureInfo.InvariantCulture))
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(HybridEdgePosOrderItemOptionsCommandIntakeResultV2.InvalidReason);
        }

        // Built once, outside the try, so the typed command and the runtime plan carry the same
        // canonical bytes.
        var canonical = payload.CreateCanonicalPayload();
        try
        {
            // Only cached bundles are consulted here, and the using disposes them when evaluation
            // returns.
            using var artifacts = await _artifactAcquisition
                .AcquireCachedAsync(binding.AcquisitionRequest, binding, Descriptor, cancellationToken)
                .ConfigureAwait(false);
            // A null result means the bundles are not cached. The command is answered online-only,
            // and the deferred action queues a detached warmup with the same binding and
            // descriptor.
            if (artifacts is null)
            {
                return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                    HybridEdgePosOrderItemOptionsCommandIntakeResultV2.RequiresOnlineReason,
                    () => _artifactAcquisition.QueueDetachedWarmup(binding.AcquisitionRequest, binding, Descriptor));
            }

            // The lease id and fencing epoch written into the typed command come from the menu
            // amendment strategy's preview binding for this descriptor, rather than from a lease
            // acquired here.
            var tokenAuthority = HybridEdgePosOrderMenuAmendAdmissionStrategyV2.CreatePreviewLeaseBinding(Descriptor);
            // The branch argument is null, which agrees with Matches requiring no branch.
            var typedCommand = HybridEdgeTypedPosCommandV2.Create(
                Descriptor, request.OperationId, request.IdempotencyKey, binding.BusinessId, null, binding.NodeId,
                binding.DeviceId, binding.UserId, binding.UserScopeSha256, binding.RoleVersion, tokenAuthority.LeaseId,
                tokenAuthority.FencingEpoch, createdAtUtc, payload.OrderStableSyncId, payload.ExpectedOrderVersion,
                canonical, artifacts.Pins);
            // With surfaceDeliveryLock set, a delivery lock arrives as its own exception, which
            // the first catch maps to 409 with DeliveryLockedReason.
            var exact = await _evaluator
                .EvaluateExactAsync(typedCommand, artifacts.Generations, tokenAuthority, cancellationToken, surfaceDeliveryLock: true)
                .ConfigureAwait(false);
            // The plan records the kernel's canonical input hash and deterministic result hash
            // next to the pins. Acceptance also queues the detached warmup after the response.
            return HybridEdgePosCommandAdmissionEvaluationV2.Accepted(new HybridEdgePosCommandRuntimePlanV2(
                binding.BusinessId, binding.NodeId, binding.DeviceId, binding.UserId, binding.UserScopeSha256,
                binding.RoleVersion, payload.OrderStableSyncId, payload.ExpectedOrderVersion, canonical,
                exact.Evidence.KernelCanonicalInputHash, exact.Evidence.DeterministicResultHash, artifacts.Pins)) with
            {
                AfterResponse = () => _artifactAcquisition.QueueDetachedWarmup(binding.AcquisitionRequest, binding, Descriptor),
            };
        }
        catch (HybridEdgePosOrderItemOptionsDeliveryLockedException)
        {
            // Handled separately from the filtered catch, so a delivery lock keeps its own reason
            // instead of being reported as a kernel rejection.
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(HybridEdgePosOrderItemOptionsCommandIntakeResultV2.DeliveryLockedReason);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or InvalidOperationException or
                OverflowException or JsonException or KeyNotFoundException)
        {
            // Only the type name is logged, taken from the inner exception when there is one.
            // Exception types outside the filter propagate to the caller.
            _logger?.LogWarning(
                "Item options evidence failed closed. Type={ExceptionType}",
                (exception.InnerException ?? exception).GetType().Name);
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(HybridEdgePosOrderItemOptionsCommandIntakeResultV2.RejectedReason);
        }
    }
}
