/*
 * Admits an order guest-count-set command by parsing its JSON payload, checking it against the
 * request's entity id and base version, and loading a cached operational-state artifact. It then
 * runs the shared kernel evaluator over a typed command built from the request, the binding and
 * that artifact. A missing artifact gives a requires-online result that carries a warmup callback,
 * and success gives an accepted runtime plan with the canonical payload, the kernel hashes and the
 * artifact pins. Kernel refusals, other data failures and cancellation each take their own exit,
 * and the payload buffers are zeroed on every path.
 */
using System.Text.Json;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;

namespace DraviLin.Bridge.Services;

/// <summary>Binds an exact operational state snapshot to the shared guest-count kernel for one cloud token.</summary>
internal sealed class HybridEdgePosOrderGuestCountAdmissionStrategyV2(
    HybridEdgePosOrderOperationalStateArtifactAcquisitionV1 artifactAcquisition,
    HybridEdgePosOrderGuestCountKernelEvidenceEvaluatorV2 evaluator,
    ILogger<HybridEdgePosOrderGuestCountAdmissionStrategyV2>? logger = null) : IHybridEdgePosCommandAdmissionStrategyV2
{
    /// <summary>
    /// Resolved once per instance. Its RequiredPermission feeds the lease binding, and the same
    /// descriptor goes to artifact acquisition, warmup and the typed command.
    /// </summary>
    public HybridEdgePosCommandDescriptorV2 Descriptor { get; } = HybridEdgePosCommandRegistryV2.Require(
        commandType: "order.guest-count-set",
        commandContractVersion: 1,
        engineVersion: "pos-order-guest-count-kernel-v1");

    private static readonly Guid FakeCloudDeviceId = Guid.Parse("00000000-0000-0000-0000-000000000031");
    private static readonly Guid FakeBridgeTokenId = Guid.Parse("00000000-0000-0000-0000-000000000032");
    private static readonly Guid FakeParentLeaseId = Guid.Parse("00000000-0000-0000-0000-000000000033");
    private const string FakeLeaseId = "00000000-0000-0000-0000-000000000034";
    private const string FakeTokenSha = "0000000000000000000000000000000000000000000000000000000000000031";

    /// <inheritdoc />
    public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        // Both buffers start empty so the finally block can zero them even when an exception is
        // thrown before they are assigned.
        var payloadBytes = Array.Empty<byte>();
        var canonical = Array.Empty<byte>();
        try
        {
            payloadBytes = System.Text.Encoding.UTF8.GetBytes(request.Payload.GetRawText());
            using var document = JsonDocument.Parse(payloadBytes);
            // The body is rejected when parsing fails, when the order id differs from EntityId, or
            // when BaseVersion is not exactly the invariant text of ExpectedOrderVersion. For
            // example, version 7 matches "7" but not "07".
            if (!HybridEdgePosOrderGuestCountCommandV1.TryParse(document.RootElement, out var command) || command is null ||
                command.OrderStableSyncId != request.EntityId || request.BaseVersion != command.ExpectedOrderVersion.ToString(System.Globalization.CultureInfo.InvariantCulture))
            {
                return Rejected("edge_pos_order_guest_count_body_invalid");
            }
            canonical = command.CreateCanonicalPayload();
            // The artifact is disposed when the method exits, so its Pins and Generations are read
            // before that.
            using var age = await artifactAcquisition.AcquireCachedAsync(
                binding.AcquisitionRequest,
                binding,
                Descriptor,
                cancellationToken).ConfigureAwait(false);
            if (age is null)
            {
                // Warmup is passed as a delegate and not run here, so the caller decides whether
                // to queue it.
                return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                    "edge_pos_order_guest_count_requires_online",
                    () => artifactAcquisition.QueueDetachedWarmup(
                        binding.AcquisitionRequest,
                        binding,
                        Descriptor));
            }
            // Builds a single-permission binding with fencing epoch 1 from the class constants.
            // Its LeaseId and FencingEpoch are copied into the typed command, so the command and
            // the authority the evaluator receives agree.
            var tokenAuthority = HybridEdgeOfflineCapabilityLeaseBinding.FromSinglePermission(
                Descriptor.RequiredPermission,
                FakeLeaseId,
                FencingEpoch: 1,
                FakeTokenSha,
                FakeCloudDeviceId,
                FakeBridgeTokenId,
                FakeParentLeaseId);
            var typedCommand = HybridEdgeTypedPosCommandV2.Create(
                Descriptor,
                request.OperationId,
                request.IdempotencyKey,
                binding.BusinessId,
                branchId: null,
                binding.NodeId,
                binding.DeviceId,
                binding.UserId,
                binding.UserScopeSha256,
                binding.RoleVersion,
                permissionLeaseId: tokenAuthority.LeaseId,
                fencingEpoch: tokenAuthority.FencingEpoch,
                request.CreatedAtUtc.Value,
                command.OrderStableSyncId,
                command.ExpectedOrderVersion,
                canonical,
                age.Pins);
            // Only the evidence hashes are used below. Refusals thrown here are handled by the
            // catch blocks.
            var exact = await evaluator.EvaluateExactAsync(
                typedCommand,
                age.Generations,
                tokenAuthority,
                cancellationToken).ConfigureAwait(false);
            // Ownership of the canonical buffer passes to the plan. Resetting the local means the
            // finally block zeroes an empty array, not the bytes the plan now holds.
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
                age.Pins));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (InvalidDataException exception) when (HybridEdgePosOrderGuestCountRefusal.TryRead(exception, out var code))
        {
            // This filter runs before the general catch, so an InvalidDataException carrying a
            // refusal code gets a reason with that code appended. One without a code falls through
            // to the generic kernel rejection.
            return Rejected("edge_pos_order_guest_count_rejected:" + code);
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            InvalidDataException or
            InvalidOperationException or
            OverflowException or
            JsonException or
            KeyNotFoundException)
        {
            // Logs the inner exception when there is one, falling back to the exception itself.
            var relevant = exception.InnerException ?? exception;
            logger?.LogWarning(
                "Hybrid Edge guest count evidence failed closed. FailureType={FailureType}, Cause={Cause}",
                relevant.GetType().Name,
                relevant.Message);
            return Rejected("edge_pos_order_guest_count_kernel_rejected");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static HybridEdgePosCommandAdmissionEvaluationV2 Rejected(string reason) =>
        HybridEdgePosCommandAdmissionEvaluationV2.Rejected(reason);
}

/// <summary>
/// Groups the kernel evidence with its result and input order. In this strategy, only Evidence is
/// read.
/// </summary>
internal sealed record HybridEdgePosOrderGuestCountExactEvaluationV2(
    HybridEdgeCommandKernelEvidenceV2 Evidence,
    PosOrderGuestCountResult Result,
    PosOpenOrderSnapshot InputOrder);
