/*
 * Admits an order item complimentary command at the edge. It parses the request's JSON payload and
 * checks it against the request's entity id, base version and creation time, then loads cached
 * signed artifacts for the command's descriptor. It builds a typed command with a locally built
 * single-permission lease binding and passes it to the kernel evidence evaluator. The result is an
 * accepted runtime plan carrying the canonical payload and kernel hashes, a requires-online result
 * with a warmup callback when nothing is cached, or a rejection. The payload byte buffers are
 * zeroed on every exit.
 */
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgePosOrderItemComplimentaryAdmissionStrategyV2
    : IHybridEdgePosCommandAdmissionStrategyV2
{
    /// <summary>
    /// Used twice per evaluation: once to read cached artifacts and once, lazily, inside the warmup
    /// callback.
    /// </summary>
    HybridEdgePosOrderItemOptionsArtifactAcquisitionV1 _artifactAcquisition;
    HybridEdgePosOrderItemComplimentaryKernelEvidenceEvaluatorV2 _evaluator;
    ILogger<HybridEdgePosOrderItemComplimentaryAdmissionStrategyV2>? _logger;
    static readonly Guid FakeCloudDeviceId = Guid.Parse("00000000-0000-0000-0000-000000000011");
    static readonly Guid FakeBridgeTokenId = Guid.Parse("00000000-0000-0000-0000-000000000012");
    static readonly Guid FakeParentLeaseId =
        Guid.Parse("00000000-0000-0000-0000-000000000013");
    const string FakeLeaseId = "00000000-0000-0000-0000-000000000014";
    const string FakeTokenSha = "0000000000000000000000000000000000000000000000000000000000000011";
    public HybridEdgePosOrderItemComplimentaryAdmissionStrategyV2(
        HybridEdgePosOrderItemOptionsArtifactAcquisitionV1 artifactAcquisition,
        HybridEdgePosOrderItemComplimentaryKernelEvidenceEvaluatorV2 evaluator,
        ILogger<HybridEdgePosOrderItemComplimentaryAdmissionStrategyV2>? logger = null)
    {
        _artifactAcquisition = artifactAcquisition;
        _evaluator = evaluator;
        _logger = logger;
        // Looks up the registry entry for command type "order.item-complimentary", version 1,
        // bound to the kernel name "pos-order-item-complimentary-kernel-v1". The evaluator asks
        // the registry for the same triple, so changing one side alone breaks its
        // reference-equality check.
        Descriptor = HybridEdgePosCommandRegistryV2.Require(
            "order.item-complimentary",
            1,
            "pos-order-item-complimentary-kernel-v1");
    }

    public HybridEdgePosCommandDescriptorV2 Descriptor { get; }

    /// <summary>
    /// Evaluates the comp against the cached signed artifacts with a stand-in single-permission
    /// lease binding; the real lease is bound by the intake core afterwards. With no cached
    /// artifacts the command needs the cloud, and a warmup is queued after the response.
    /// </summary>
    public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        // These checks sit outside the try, so an ArgumentNullException reaches the caller instead
        // of being turned into a rejection by the ArgumentException filter below.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(binding);
        // Empty arrays let the finally block zero both buffers even when a failure occurs before
        // they are assigned.
        var payloadBytes = Array.Empty<byte>();
        var canonical = Array.Empty<byte>();
        try
        {
            payloadBytes = System.Text.Encoding.UTF8.GetBytes(request.Payload.GetRawText());
            using var document = System.Text.Json.JsonDocument.Parse(payloadBytes);
            // BaseVersion must equal the invariant-culture text of ExpectedOrderVersion: version 7
            // needs "7", so "07" is rejected. A missing CreatedAtUtc also rejects; otherwise it is
            // captured as createdAtUtc.
            if (!HybridEdgePosOrderItemComplimentaryCommandV1.TryParse(document.RootElement, out var command) ||
                command is null ||
                command.OrderStableSyncId != request.EntityId ||
                request.BaseVersion != command.ExpectedOrderVersion.ToString(System.Globalization.CultureInfo.InvariantCulture) ||
                request.CreatedAtUtc is not { } createdAtUtc)
            {
                return Rejected("edge_pos_order_item_complimentary_body_invalid");
            }
            canonical = command.CreateCanonicalPayload();
            // The using disposes the artifacts on return, so Pins and Generations are read before
            // the method leaves.
            using var artifacts = await _artifactAcquisition
                .AcquireCachedAsync(binding.AcquisitionRequest, binding, Descriptor, cancellationToken)
                .ConfigureAwait(false);
            if (artifacts is null)
            {
                // The warmup is only wrapped in a delegate here and runs when the caller invokes
                // it.
                return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                    "edge_pos_order_item_complimentary_requires_online",
                    () => _artifactAcquisition.QueueDetachedWarmup(binding.AcquisitionRequest, binding, Descriptor));
            }

            // The lease id and fencing epoch of this binding are copied into the typed command
            // below, so the evaluator's lease check compares matching values.
            var tokenAuthority = HybridEdgeOfflineCapabilityLeaseBinding.FromSinglePermission(
                Descriptor.RequiredPermission,
                FakeLeaseId,
                FencingEpoch: 1,
                FakeTokenSha,
                FakeCloudDeviceId,
                FakeBridgeTokenId,
                FakeParentLeaseId);
            // Pins are passed in artifact order, and the evaluator checks them index by index
            // against the descriptor's bundle types.
            var typedCommand = HybridEdgeTypedPosCommandV2.Create(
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
                tokenAuthority.LeaseId,
                tokenAuthority.FencingEpoch,
                createdAtUtc,
                command.OrderStableSyncId,
                command.ExpectedOrderVersion,
                canonical,
                artifacts.Pins);
            // Only the evidence hashes are used. A kernel refusal arrives as an
            // InvalidDataException and is handled by the refusal catch.
            var exact = await _evaluator
                .EvaluateExactAsync(typedCommand, artifacts.Generations, tokenAuthority, cancellationToken)
                .ConfigureAwait(false);
            // The buffer is handed to the plan and canonical is reset to empty, so the finally
            // block does not zero the bytes the plan now holds.
            var output = canonical;
            canonical = Array.Empty<byte>();
            return HybridEdgePosCommandAdmissionEvaluationV2.Accepted(new HybridEdgePosCommandRuntimePlanV2(
                binding.BusinessId,
                binding.NodeId,
                binding.DeviceId,
                binding.UserId,
                binding.UserScopeSha256,
                binding.RoleVersion,
                command.OrderStableSyncId,
                command.ExpectedOrderVersion,
                output,
                exact.Evidence.KernelCanonicalInputHash,
                exact.Evidence.DeterministicResultHash,
                artifacts.Pins));
        }
        catch (OperationCanceledException)
        {
            // Rethrown explicitly so cancellation always propagates rather than becoming a
            // rejection.
            throw;
        }
        catch (InvalidDataException exception)
            when (HybridEdgePosOrderItemComplimentaryRefusal.TryRead(exception, out var code, out var requiresOnline))
        {
            // This catch must stay above the general one, which also matches InvalidDataException.
            // A requires-online refusal drops the code. Otherwise the code is appended, for
            // example
            // "edge_pos_order_item_complimentary_rejected:order-item-complimentary-external".
            return requiresOnline
                ? HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline("edge_pos_order_item_complimentary_requires_online")
                : Rejected("edge_pos_order_item_complimentary_rejected:" + code);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or InvalidOperationException or
                OverflowException or System.Text.Json.JsonException or KeyNotFoundException)
        {
            // The evaluator wraps failures as the inner exception of its InvalidDataException, so
            // the underlying type, such as JsonException, is logged. The message is not logged.
            var relevant = exception.InnerException ?? exception;
            _logger?.LogWarning(
                "Hybrid Edge complimentary evidence failed closed. FailureType={FailureType}",
                relevant.GetType().Name);
            // Every non-refusal failure yields this one reason.
            return Rejected("edge_pos_order_item_complimentary_kernel_rejected");
        }
        finally
        {
            // Runs after every return and throw, clearing the UTF-8 payload and any canonical
            // bytes not handed off.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(payloadBytes);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Rejections from this strategy never carry an accompanying value; only the reason string
    /// reaches the caller.
    /// </summary>
    static HybridEdgePosCommandAdmissionEvaluationV2 Rejected(string reason) =>
        HybridEdgePosCommandAdmissionEvaluationV2.Rejected(reason, null);
}
