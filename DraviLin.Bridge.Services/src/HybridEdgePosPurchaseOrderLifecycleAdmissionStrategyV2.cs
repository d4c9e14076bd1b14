/*
 * Admits a purchase-order lifecycle command by parsing the request and acquiring signed
 * operational artifacts for the bound node. It then maps the signed bootstrap generation into a
 * kernel snapshot and requires business-owner status or the purchasing permission before
 * accepting. An accepted command gets a runtime plan carrying the canonical payload and two
 * evidence hashes, built from the operation id, idempotency key, payload digest and bundle pins.
 * RecomputeJournalEvidence rebuilds the same two hashes from a journaled command and its exact
 * generations, re-checking signatures, pins and the permission gate. Both paths share
 * ComputeEvidenceHash, so their hashes agree for the same inputs.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.PosKernel.Printing;

namespace DraviLin.Bridge.Services;

/// <summary>Binds one signed purchase-order lifecycle request to signed bootstrap payload/permission authorities and records an AP-free command-local evidence set.</summary>
internal sealed class HybridEdgePosPurchaseOrderLifecycleAdmissionStrategyV2 : IHybridEdgePosCommandAdmissionStrategyV2
{
    /// <summary>
    /// The only instance state; every evaluation reuses it to fetch the signed artifacts for the
    /// request's binding.
    /// </summary>
    private readonly HybridEdgeCustomerOperationalArtifactAcquisitionV1 _artifactAcquisition;

    public HybridEdgePosPurchaseOrderLifecycleAdmissionStrategyV2(
        HybridEdgeCustomerOperationalArtifactAcquisitionV1 artifactAcquisition)
    {
        _artifactAcquisition = artifactAcquisition ?? throw new ArgumentNullException(nameof(artifactAcquisition));
        // Resolved once at construction and passed to every artifact acquisition, so each
        // evaluation fetches artifacts for this command's descriptor.
        Descriptor = HybridEdgePosCommandRegistryV2.Require(
            "purchase-order.lifecycle",
            1,
            "purchase-order-lifecycle-kernel-v1");
    }

    public HybridEdgePosCommandDescriptorV2 Descriptor { get; }

    public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        // Both buffers start empty so the finally block can zero them even when parsing fails
        // before they are assigned.
        var rawBytes = Array.Empty<byte>();
        var canonicalPayloadBytes = Array.Empty<byte>();
        try
        {
            // A parse failure or a null payload is rejected before any artifacts are fetched.
            if (!HybridEdgePosPurchaseOrderLifecycleRequestParserV2.TryParse(request, out var payload)
                || payload is null)
                return Reject("purchase_order_lifecycle_body_invalid");

            rawBytes = System.Text.Encoding.UTF8.GetBytes(request.Payload.GetRawText());
            canonicalPayloadBytes = payload.CreateCanonicalPayload();
            using var artifacts = await _artifactAcquisition.AcquireOrNullAsync(
                binding.AcquisitionRequest,
                Descriptor,
                binding.NodeId,
                cancellationToken).ConfigureAwait(false);
            // Missing signed artifacts produce RequiresOnline rather than a rejection; the host
            // adapter maps this reason to a final 422.
            if (artifacts is null)
            {
                return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                    "purchase_order_lifecycle_signed_snapshot_unavailable");
            }

            var bootstrap = RequireBootstrap(artifacts, binding);
            // Owners bypass the check; everyone else needs an exact, case-sensitive match of the
            // purchasing permission string.
            if (!bootstrap.IsBusinessOwner
                && !bootstrap.GrantedPermissions.Contains(
                    "Permissions.Inventory.Purchasing",
                    StringComparer.Ordinal))
            {
                return Reject("purchase_order_lifecycle_permission_denied");
            }

            // The two hashes take identical inputs and differ only in their kind label, so each is
            // distinct yet reproducible; RecomputeJournalEvidence must use the same labels to
            // match.
            var inputEvidence = ComputeEvidenceHash(
                "purchase-order-lifecycle-input-v1",
                request.OperationId,
                request.IdempotencyKey,
                payload,
                artifacts.Pins);
            var journaledEvidence = ComputeEvidenceHash(
                "purchase-order-lifecycle-journaled-v1",
                request.OperationId,
                request.IdempotencyKey,
                payload,
                artifacts.Pins);

            // Ownership of the canonical payload passes to the runtime plan.
            var ownedCanonicalPayloadBytes = canonicalPayloadBytes;
            // Clearing the local before returning stops the finally block from zeroing the array
            // now held by the plan; without this the plan would receive zeros.
            canonicalPayloadBytes = Array.Empty<byte>();

            return HybridEdgePosCommandAdmissionEvaluationV2.Accepted(
                new HybridEdgePosCommandRuntimePlanV2(
                    binding.BusinessId,
                    binding.NodeId,
                    binding.DeviceId,
                    binding.UserId,
                    binding.UserScopeSha256,
                    binding.RoleVersion,
                    payload.PurchaseOrderStableSyncId,
                    payload.ExpectedPurchaseOrderRevision,
                    ownedCanonicalPayloadBytes,
                    inputEvidence,
                    journaledEvidence,
                    artifacts.Pins,
                    null,
                    default(ImmutableArray<PosOperationBoundPrintIntentV1>),
                    false,
                    default(ImmutableArray<string>)));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it never turns into a body_invalid rejection.
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidDataException or InvalidOperationException or JsonException
            or NotSupportedException or OverflowException or CryptographicException
            or PosBootstrapKernelSnapshotMappingException)
        {
            // Only the listed parse, mapping and cryptographic failures become a body_invalid
            // rejection; any other exception propagates to the caller.
            return Reject("purchase_order_lifecycle_body_invalid");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(rawBytes);
            CryptographicOperations.ZeroMemory(canonicalPayloadBytes);
        }
    }

    /// <summary>
    /// Maps the pos-bootstrap-v1 generation against its pin's payload digest and the binding's
    /// business id, user scope hash and role version.
    /// </summary>
    private static PosBootstrapKernelSnapshot RequireBootstrap(
        HybridEdgeCustomerOperationalArtifactsV1 artifacts,
        HybridEdgeBundleAcquisitionAuthorityBinding binding)
    {
        var generation = artifacts.Generations.Require("pos-bootstrap-v1");
        return PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
            generation.CanonicalPayloadUtf8,
            generation.Pin.PayloadSha256,
            binding.BusinessId,
            binding.UserScopeSha256,
            binding.RoleVersion);
    }

    internal static HybridEdgeCommandKernelEvidenceV2 RecomputeJournalEvidence(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations)
    {
        // A committed journal retains only operation/request/evidence plus signed
        // generation pins. The bootstrap permission gate is recomputed here; the
        // exact generations are still envelope-verified and pin-reverified.
        if (command.CommandType != "purchase-order.lifecycle"
            || generations.Generations.Length != command.BundlePins.Length)
        {
            // A different command type or a count mismatch between generations and pins fails
            // before any generation is inspected.
            throw new InvalidDataException("The purchase-order evidence binding is invalid.");
        }

        // Each pin must resolve to a generation with a verified envelope signature, an equal pin
        // and a recomputed payload digest equal to the pinned one.
        foreach (var pin in command.BundlePins)
        {
            var generation = generations.Require(pin.BundleType);
            if (!generation.IsEnvelopeSignatureVerified
                || generation.Pin != pin
                || CanonicalJsonV1.ComputeSha256Hex(generation.CanonicalPayloadUtf8.Span) != pin.PayloadSha256)
            {
                throw new InvalidDataException("The purchase-order evidence generation is invalid.");
            }
        }

        var exactBootstrap = generations.Require("pos-bootstrap-v1");
        var snapshot = PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
            exactBootstrap.CanonicalPayloadUtf8,
            exactBootstrap.Pin.PayloadSha256,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion);
        if (!snapshot.IsBusinessOwner
            && !snapshot.GrantedPermissions.Contains(
                "Permissions.Inventory.Purchasing",
                StringComparer.Ordinal))
        {
            throw new InvalidDataException("The purchase-order evidence permission is invalid.");
        }

        var commandPayloadBytes = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            var payload = HybridEdgePosPurchaseOrderLifecyclePayloadV1.Parse(commandPayloadBytes);
            // The stored payload must name the same aggregate and expected revision as the
            // journaled command header.
            if (!string.Equals(payload.PurchaseOrderStableSyncId, command.AggregateId, StringComparison.Ordinal)
                || payload.ExpectedPurchaseOrderRevision != command.ExpectedAggregateVersion)
            {
                throw new InvalidDataException("The purchase-order evidence aggregate is invalid.");
            }

            return new HybridEdgeCommandKernelEvidenceV2(
                ComputeEvidenceHash(
                    "purchase-order-lifecycle-input-v1",
                    command.OperationId,
                    command.IdempotencyKey,
                    payload,
                    command.BundlePins),
                ComputeEvidenceHash(
                    "purchase-order-lifecycle-journaled-v1",
                    command.OperationId,
                    command.IdempotencyKey,
                    payload,
                    command.BundlePins));
        }
        finally
        {
            // The canonical payload bytes are wiped whether parsing succeeds or throws.
            CryptographicOperations.ZeroMemory(commandPayloadBytes);
        }
    }

    /// <summary>
    /// Serializes an anonymous object with the evidence kind, operation id, idempotency key,
    /// payload SHA-256 and the pins in their given order, then canonicalizes and hashes it. Pins in
    /// a different order give a different hash.
    /// </summary>
    private static string ComputeEvidenceHash(
        string evidenceKind,
        string operationId,
        string idempotencyKey,
        HybridEdgePosPurchaseOrderLifecyclePayloadV1 payload,
        IReadOnlyList<HybridEdgeCommandDispatchBundlePinV2> pins)
    {
        var canonicalPayloadBytes = payload.CreateCanonicalPayload();
        try
        {
            var evidenceBytes = JsonSerializer.SerializeToUtf8Bytes(new
            {
                evidenceKind,
                operationId,
                idempotencyKey,
                payloadSha256 = CanonicalJsonV1.ComputeSha256Hex(canonicalPayloadBytes),
                bundlePins = pins.Select(static pin => new
                {
                    pin.BundleType,
                    pin.GenerationId,
                    pin.PayloadSha256,
                    pin.SnapshotVersion,
                }).ToArray(),
            });
            var canonicalEvidenceBytes = Array.Empty<byte>();
            try
            {
                // Canonical JSON keeps the hash independent of the serializer's formatting and
                // property order.
                canonicalEvidenceBytes = CanonicalJsonV1.CanonicalizeToUtf8(evidenceBytes);
                return CanonicalJsonV1.ComputeSha256Hex(canonicalEvidenceBytes);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(evidenceBytes);
                CryptographicOperations.ZeroMemory(canonicalEvidenceBytes);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalPayloadBytes);
        }
    }

    private static HybridEdgePosCommandAdmissionEvaluationV2 Reject(string reason) =>
        HybridEdgePosCommandAdmissionEvaluationV2.Rejected(reason);
}
