/*
 * Decides whether an inventory order-stock lifecycle command can be admitted at the edge from
 * cached data. EvaluateAsync parses the payload into canonical bytes and checks that the request
 * envelope matches it. It then loads the required bundles from cache, builds a single-permission
 * lease and a typed command, and asks the kernel evaluator for an exact result. Only an Accepted
 * kernel disposition yields a runtime plan. Parse, binding and kernel failures share one
 * body-invalid rejection, while missing cached artifacts ask for online handling.
 */
using DraviLin.Edge.Contracts.Transport;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosInventoryOrderLifecycleAdmissionStrategyV2
    : IHybridEdgePosCommandAdmissionStrategyV2
{
    private readonly HybridEdgePosInventoryOrderLifecycleArtifactAcquisitionServiceV2 _artifactAcquisition;
    private readonly HybridEdgePosInventoryOrderLifecycleKernelEvidenceEvaluatorV2 _evaluator;

    public HybridEdgePosInventoryOrderLifecycleAdmissionStrategyV2(
        HybridEdgePosInventoryOrderLifecycleArtifactAcquisitionServiceV2 artifactAcquisition,
        HybridEdgePosInventoryOrderLifecycleKernelEvidenceEvaluatorV2 evaluator)
    {
        _artifactAcquisition = artifactAcquisition;
        _evaluator = evaluator;
        // The registry lookup here uses the same command type, contract version 2 and engine
        // version that the acquisition service's IsExactDescriptor checks, so the descriptor
        // passed there is the registry's own instance.
        Descriptor = HybridEdgePosCommandRegistryV2.Require(
            "inventory.order-stock-lifecycle",
            2,
            "pos-inventory-order-lifecycle-kernel-v2");
    }

    public HybridEdgePosCommandDescriptorV2 Descriptor { get; }

    public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        // Both buffers start empty so the finally block can zero them even when parsing throws
        // before they are assigned.
        var raw = Array.Empty<byte>();
        var canonical = Array.Empty<byte>();
        try
        {
            raw = Encoding.UTF8.GetBytes(request.Payload.GetRawText());
            var payload = HybridEdgePosInventoryOrderLifecyclePayloadV2.Parse(raw);
            canonical = HybridEdgePosInventoryOrderLifecyclePayloadV2
                .CreateCanonicalPayload(payload);
            // EntityId must name the payload's order item, and BaseVersion must equal its expected
            // lifecycle version. A mismatch is rejected before any bundle is touched.
            if (!HasExactRequestBinding(request, payload))
            {
                return Rejected();
            }

            // Only cached bundles are used here. The result owns the exact generations and is
            // disposed when this method returns.
            using var artifacts = await _artifactAcquisition.AcquireCachedAsync(
                    binding.AcquisitionRequest,
                    binding,
                    Descriptor,
                    cancellationToken)
                .ConfigureAwait(false);
            // Null means a bundle could not be loaded or validated from cache, so the command is
            // sent to online processing instead of being rejected.
            if (artifacts is null)
            {
                return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                    "edge_pos_inventory_order_lifecycle_runtime_unavailable");
            }

            // The lease takes the first permission the action requires. Without an
            // authorized-waste receipt, its lease id and token hash come from this class's
            // constants.
            var leaseBinding = HybridEdgePosInventoryOrderLifecycleLeaseBindingV2.Require(payload.Action);
            var authorityLeaseId = payload.AuthorizedWaste?.AuthorityReceiptStableSyncId
                ?? FakeLeaseId;
            var authorityTokenSha = payload.AuthorizedWaste?.AuthorityReceiptSha256
                ?? FakeTokenSha256;
            var lease = HybridEdgeOfflineCapabilityLeaseBinding.FromSinglePermission(
                leaseBinding.RequiredUserPermissions[0],
                authorityLeaseId,
                1L,
                authorityTokenSha,
                FakeCloudDeviceId,
                FakeBridgeTokenId,
                FakeParentLeaseId);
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
                lease.LeaseId,
                lease.FencingEpoch,
                request.CreatedAtUtc!.Value,
                payload.OrderItemStableSyncId,
                payload.ExpectedOrderItemLifecycleVersion,
                canonical,
                artifacts.BundlePins);
            var evaluation = await _evaluator.EvaluateExactAsync(
                    typedCommand,
                    artifacts.ExactGenerations,
                    lease,
                    cancellationToken)
                .ConfigureAwait(false);
            // Any disposition other than Accepted becomes the same body-invalid rejection,
            // whatever the kernel's reason.
            if (evaluation.KernelResult.Disposition
                != DraviLin.PosKernel.Inventory.PosInventoryOrderLifecycleDispositionV2.Accepted)
            {
                return Rejected();
            }

            // The plan takes the canonical array and the local is pointed at an empty one. Without
            // this swap, the finally block would zero the payload the plan carries.
            var closedResult = canonical;
            canonical = [];
            return HybridEdgePosCommandAdmissionEvaluationV2.Accepted(new HybridEdgePosCommandRuntimePlanV2(
                binding.BusinessId,
                binding.NodeId,
                binding.DeviceId,
                binding.UserId,
                binding.UserScopeSha256,
                binding.RoleVersion,
                payload.OrderItemStableSyncId,
                payload.ExpectedOrderItemLifecycleVersion,
                closedResult,
                evaluation.Evidence.KernelCanonicalInputHash,
                evaluation.Evidence.DeterministicResultHash,
                artifacts.BundlePins));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or InvalidDataException
            or InvalidOperationException
            or OverflowException
            or System.Text.Json.JsonException)
        {
            // Only these exception types become a rejection. Any other exception propagates, and
            // cancellation is rethrown above.
            return Rejected();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static bool HasExactRequestBinding(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgePosInventoryOrderLifecyclePayloadV2 payload)
    {
        // NumberStyles.None admits digits only. For example, "7" parses and must then equal the
        // payload's expected version, while "+7", " 7" or "7.0" fail and reject the request.
        return request.EntityId == payload.OrderItemStableSyncId
            && long.TryParse(
                    request.BaseVersion,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var baseVersion)
            && baseVersion == payload.ExpectedOrderItemLifecycleVersion;
    }

    private static HybridEdgePosCommandAdmissionEvaluationV2 Rejected() =>
        HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
            "edge_pos_inventory_order_lifecycle_body_invalid");

    private static readonly Guid FakeCloudDeviceId = Guid.Parse("00000000-0000-0000-0000-000000000001");
    private static readonly Guid FakeBridgeTokenId = Guid.Parse("00000000-0000-0000-0000-000000000002");
    private static readonly Guid FakeParentLeaseId = Guid.Parse("00000000-0000-0000-0000-000000000003");
    private const string FakeLeaseId = "00000000-0000-0000-0000-000000000004";
    private const string FakeTokenSha256 = "0000000000000000000000000000000000000000000000000000000000000001";
}
