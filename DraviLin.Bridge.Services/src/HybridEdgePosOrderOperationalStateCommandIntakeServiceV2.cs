/*
 * Admits offline order operational-state commands from edge POS devices and turns the outcome into
 * an HTTP status. The intake service screens the request shape, resolves the command descriptor
 * from the registry, and checks that offline writes are allowed for it. It then hands the request
 * to the shared intake core along with a per-request admission strategy. The core calls the
 * strategy's EvaluateAsync, which parses the payload, acquires cached kernel artifacts and runs
 * the kernel evaluator to build a runtime plan. The intake service maps the core's admission
 * result onto its own reasons, and Status maps those reasons to HTTP codes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.Printing;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Outcome handed back to the endpoint. ReceiptId, LocalSequence and ResultSha256 are set only on
/// the Accepted path. AfterResponseWarmup carries a callback from the core that can run after the
/// response is sent, and rejections keep it too.
/// </summary>
internal sealed record HybridEdgePosOrderOperationalStateIntakeResultV2(
    HybridEdgePosOrderOperationalStateIntakeKindV2 Kind,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256,
    Action? AfterResponseWarmup = null)
{
    internal bool IsAccepted => Kind == HybridEdgePosOrderOperationalStateIntakeKindV2.Accepted;

    /// <summary>
    /// Throws instead of returning a result when the receipt id fails the 128-bounded identity
    /// check, the sequence is zero or negative, or the hash fails SHA-256 validation.
    /// </summary>
    internal static HybridEdgePosOrderOperationalStateIntakeResultV2 Accepted(
        string receiptId,
        long localSequence,
        string resultSha256,
        Action? afterResponseWarmup = null)
    {
        HybridEdgeCommandDispatchGuard.ValidateBoundedIdentity(receiptId, 128, nameof(receiptId));
        if (localSequence <= 0) throw new ArgumentOutOfRangeException(nameof(localSequence));
        HybridEdgeCommandDispatchGuard.ValidateSha256(resultSha256, nameof(resultSha256));
        return new HybridEdgePosOrderOperationalStateIntakeResultV2(
            HybridEdgePosOrderOperationalStateIntakeKindV2.Accepted,
            "edge_pos_order_state_command_accepted",
            receiptId,
            localSequence,
            resultSha256,
            afterResponseWarmup);
    }
}

/// <summary>
/// Entry point for one command type family. It holds no per-request state and builds a fresh
/// admission strategy for each call to TryAcceptAsync.
/// </summary>
internal sealed class HybridEdgePosOrderOperationalStateCommandIntakeServiceV2
{
    private readonly ConfigurationService _configuration;
    private readonly IHybridEdgePosCommandIntakeCoreV2 _core;
    private readonly HybridEdgePosOrderOperationalStateArtifactAcquisitionV1 _artifacts;
    private readonly HybridEdgePosOrderOperationalStateKernelEvidenceEvaluatorV2 _evaluator;
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;

    public HybridEdgePosOrderOperationalStateCommandIntakeServiceV2(
        ConfigurationService configuration,
        IHybridEdgePosCommandIntakeCoreV2 core,
        HybridEdgePosOrderOperationalStateArtifactAcquisitionV1 artifacts,
        HybridEdgePosOrderOperationalStateKernelEvidenceEvaluatorV2 evaluator,
        HybridEdgeAggregateOverlayStoreV2 overlayStore)
    {
        _configuration = configuration;
        _core = core;
        _artifacts = artifacts;
        _evaluator = evaluator;
        _overlayStore = overlayStore;
    }

    /// <summary>
    /// Rejections are returned as results rather than thrown. Rejections caused by shape, registry
    /// or configuration happen before the core runs and carry no warmup callback.
    /// </summary>
    internal async Task<HybridEdgePosOrderOperationalStateIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        if (!Matches(request)) return Rejected("edge_pos_order_state_body_invalid");
        HybridEdgePosCommandDescriptorV2 descriptor;
        try
        {
            // Looks up version 1 of the command under the named kernel profile. Any
            // ArgumentException or InvalidOperationException from the lookup is treated as an
            // invalid body and not as a server fault.
            descriptor = HybridEdgePosCommandRegistryV2.Require(request.OperationType, 1, "pos-order-operational-state-kernel-v1");
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return Rejected("edge_pos_order_state_body_invalid");
        }
        // Both gates must pass: the configured allow-list for the command type and the
        // descriptor's own offline admission flag.
        if (!_configuration.GetConfiguration().HybridEdge.IsOfflineWriteCommandTypeAllowed(descriptor.CommandType) ||
            !descriptor.OfflineAdmissionEnabled)
        {
            return Rejected("edge_pos_order_state_offline_writes_disabled");
        }

        var strategy = new HybridEdgePosOrderOperationalStateAdmissionStrategyV2(
            descriptor,
            _artifacts,
            _evaluator,
            _overlayStore);
        var result = await _core.TryAcceptAsync(request, authenticatedLease, strategy, cancellationToken).ConfigureAwait(false);
        // A core Accepted result is trusted only when it carries a non-empty receipt, a positive
        // sequence and a lowercase SHA-256. If any of these is missing, the result is not
        // RequiresOnline, so it drops to the reason mapping below.
        if (result.Kind == HybridEdgePosCommandAdmissionKindV2.Accepted &&
            !string.IsNullOrEmpty(result.ReceiptId) &&
            result.LocalSequence is > 0 &&
            result.ResultSha256 is not null &&
            HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(result.ResultSha256))
        {
            return HybridEdgePosOrderOperationalStateIntakeResultV2.Accepted(
                result.ReceiptId,
                result.LocalSequence.Value,
                result.ResultSha256,
                result.AfterResponse);
        }
        if (result.Kind == HybridEdgePosCommandAdmissionKindV2.RequiresOnline)
            return new HybridEdgePosOrderOperationalStateIntakeResultV2(HybridEdgePosOrderOperationalStateIntakeKindV2.RequiresOnline, "edge_pos_order_state_requires_online", null, null, null, result.AfterResponse);
        // Only three core reasons keep a specific meaning. For example, "journal_conflict" becomes
        // "edge_pos_order_state_journal_conflict", which Status turns into 409. Every other
        // reason, including an unexpected one, becomes "edge_pos_order_state_unavailable" and then
        // 503.
        return Rejected(result.Reason switch
        {
            "acquisition_binding_rejected" => "edge_pos_order_state_acquisition_binding_rejected",
            "capability_lease_rejected" => "edge_pos_order_state_capability_lease_rejected",
            "journal_conflict" => "edge_pos_order_state_journal_conflict",
            _ => "edge_pos_order_state_unavailable"
        }, result.AfterResponse);
    }

    /// <summary>
    /// A null CreatedAtUtc gives a null offset, which is not equal to TimeSpan.Zero, so the request
    /// fails. Within this flow, that is what lets EvaluateAsync dereference CreatedAtUtc with the
    /// null-forgiving operator.
    /// </summary>
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request)
    {
        return request.EntityType == "order" &&
               !request.BranchId.HasValue &&
               request.SchemaVersion == 1 &&
               request.CreatedAtUtc?.Offset == TimeSpan.Zero &&
               HybridEdgePosOrderOperationalStateCommandV1.IsCommandType(request.OperationType);
    }

    /// <summary>
    /// Keyed on the reason strings produced in this class. A RequiresOnline result maps to 422
    /// through its reason, and any reason not listed falls to 503.
    /// </summary>
    internal static (int Status, string Phrase) Status(HybridEdgePosOrderOperationalStateIntakeResultV2 result)
    {
        if (result.IsAccepted) return (202, "Accepted");
        return result.Reason switch
        {
            "edge_pos_order_state_body_invalid" => (400, "Bad Request"),
            "edge_pos_order_state_acquisition_binding_rejected" or "edge_pos_order_state_capability_lease_rejected" => (403, "Forbidden"),
            "edge_pos_order_state_journal_conflict" => (409, "Conflict"),
            "edge_pos_order_state_requires_online" => (422, "Unprocessable Entity"),
            _ => (503, "Service Unavailable")
        };
    }

    private static HybridEdgePosOrderOperationalStateIntakeResultV2 Rejected(
        string reason,
        Action? afterResponseWarmup = null)
    {
        return new HybridEdgePosOrderOperationalStateIntakeResultV2(HybridEdgePosOrderOperationalStateIntakeKindV2.Rejected, reason, null, null, null, afterResponseWarmup);
    }
}

/// <summary>
/// Built per request with the resolved descriptor. It turns one parsed command plus the authority
/// binding into either a runtime plan, a requires-online outcome or a rejection.
/// </summary>
internal sealed class HybridEdgePosOrderOperationalStateAdmissionStrategyV2 : IHybridEdgePosCommandAdmissionStrategyV2
{
    /// <summary>
    /// Fixed identifiers passed to FromSinglePermission to build the lease binding. Its LeaseId and
    /// FencingEpoch go into the typed command, and the binding itself goes to the evaluator.
    /// </summary>
    private const string FakeLeaseId = "00000000-0000-0000-0000-000000000024";
    private const string FakeTokenSha =
        "0000000000000000000000000000000000000000000000000000000000000021";
    private static readonly Guid FakeCloudDeviceId = Guid.Parse("00000000-0000-0000-0000-000000000021");
    private static readonly Guid FakeBridgeTokenId = Guid.Parse("00000000-0000-0000-0000-000000000022");
    private static readonly Guid FakeParentLeaseId = Guid.Parse("00000000-0000-0000-0000-000000000023");
    private readonly HybridEdgePosOrderOperationalStateArtifactAcquisitionV1 _artifacts;
    private readonly HybridEdgePosOrderOperationalStateKernelEvidenceEvaluatorV2 _evaluator;
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;

    public HybridEdgePosOrderOperationalStateAdmissionStrategyV2(
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgePosOrderOperationalStateArtifactAcquisitionV1 artifacts,
        HybridEdgePosOrderOperationalStateKernelEvidenceEvaluatorV2 evaluator,
        HybridEdgeAggregateOverlayStoreV2 overlayStore)
    {
        Descriptor = descriptor;
        _artifacts = artifacts;
        _evaluator = evaluator;
        _overlayStore = overlayStore;
    }

    public HybridEdgePosCommandDescriptorV2 Descriptor { get; }

    public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        // Runs before the try block, so an ArgumentNullException here propagates to the caller
        // instead of becoming a kernel rejection.
        ArgumentNullException.ThrowIfNull(_overlayStore, "overlayStore");
        byte[] payloadBytes = [];
        byte[] canonical = [];
        try
        {
            // Copies the raw JSON into a buffer owned by this method so it can be zeroed in the
            // finally block, whatever the outcome.
            payloadBytes = Encoding.UTF8.GetBytes(request.Payload.GetRawText());
            using var document = JsonDocument.Parse(payloadBytes);
            // The payload must agree with the envelope. The order sync id must equal EntityId, and
            // BaseVersion must be the invariant-culture text of ExpectedOrderVersion. For example,
            // version 7 requires "7" exactly, so "07" is rejected.
            if (!HybridEdgePosOrderOperationalStateCommandV1.TryParse(
                    request.OperationType,
                    document.RootElement,
                    out var command) ||
                command is null ||
                command.OrderStableSyncId != request.EntityId ||
                request.BaseVersion != command.ExpectedOrderVersion.ToString(CultureInfo.InvariantCulture))
            {
                return Rejected("edge_pos_order_state_body_invalid");
            }
            canonical = command.CreateCanonicalPayload();
            var artifacts = await _artifacts.AcquireCachedAsync(binding.AcquisitionRequest, binding, Descriptor, cancellationToken).ConfigureAwait(false);
            try
            {
                // When no cached artifacts are available, the request is deferred. The returned
                // callback queues a detached warmup for the same acquisition request so that a
                // later attempt can find them.
                if (artifacts is null) return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                    "edge_pos_order_state_requires_online",
                    () => _artifacts.QueueDetachedWarmup(binding.AcquisitionRequest, binding, Descriptor));
                var fake = HybridEdgeOfflineCapabilityLeaseBinding.FromSinglePermission(
                    Descriptor.RequiredPermission,
                    FakeLeaseId, 1,
                    FakeTokenSha,
                    FakeCloudDeviceId,
                    FakeBridgeTokenId,
                    FakeParentLeaseId);
                var typed = HybridEdgeTypedPosCommandV2.Create(
                    Descriptor,
                    request.OperationId,
                    request.IdempotencyKey,
                    binding.BusinessId,
                    null,
                    binding.NodeId,
                    binding.DeviceId,
                    binding.UserId,
                    binding.UserScopeSha256,
                    binding.RoleVersion,
                    fake.LeaseId,
                    fake.FencingEpoch,
                    request.CreatedAtUtc!.Value,
                    command.OrderStableSyncId,
                    command.ExpectedOrderVersion,
                    canonical,
                    artifacts.Pins);
                // Only the evidence hashes from the evaluation are kept in the plan. Exceptions
                // from the evaluator fall into the filtered catch below and become kernel
                // rejections.
                var evaluation = await _evaluator.EvaluateExactAsync(typed, artifacts.Generations, fake, cancellationToken).ConfigureAwait(false);
                byte[] resultCanonical = canonical;
                // Hands the canonical buffer to the plan and clears the local reference. Without
                // this, the outer finally would zero the bytes the plan now holds.
                canonical = [];
                return HybridEdgePosCommandAdmissionEvaluationV2.Accepted(new HybridEdgePosCommandRuntimePlanV2(
                    binding.BusinessId,
                    binding.NodeId,
                    binding.DeviceId,
                    binding.UserId,
                    binding.UserScopeSha256,
                    binding.RoleVersion,
                    command.OrderStableSyncId,
                    command.ExpectedOrderVersion,
                    resultCanonical,
                    evaluation.Evidence.KernelCanonicalInputHash,
                    evaluation.Evidence.DeterministicResultHash,
                    artifacts.Pins));
            }
            finally
            {
                // Releases the acquired artifacts on every exit after acquisition, including the
                // requires-online return and any exception.
                artifacts?.Dispose();
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or InvalidOperationException or OverflowException or JsonException or KeyNotFoundException)
        {
            return Rejected("edge_pos_order_state_kernel_rejected");
        }
        finally
        {
            // Zeroes whatever buffers are still referenced. On the accepted path, canonical was
            // already swapped for an empty array, so only the payload copy is cleared.
            CryptographicOperations.ZeroMemory(payloadBytes);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static HybridEdgePosCommandAdmissionEvaluationV2 Rejected(string reason)
        => HybridEdgePosCommandAdmissionEvaluationV2.Rejected(reason);
}
