using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.PosKernel.Printing;
using DraviLin.Shared.Authorization;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Binds one product sold-out request to the signed bootstrap permission and records the local
/// sold-out flag in the same journal transaction as the command.
/// </summary>
internal sealed class HybridEdgePosProductSoldOutAdmissionStrategyV2 : IHybridEdgePosCommandAdmissionStrategyV2
{
    private const string InputEvidenceKind = "product-sold-out-input-v1";
    private const string JournaledEvidenceKind = "product-sold-out-journaled-v1";
    private readonly HybridEdgeCustomerOperationalArtifactAcquisitionV1 _artifactAcquisition;

    public HybridEdgePosProductSoldOutAdmissionStrategyV2(
        HybridEdgeCustomerOperationalArtifactAcquisitionV1 artifactAcquisition,
        LocalNodeDatabaseService database)
    {
        _artifactAcquisition = artifactAcquisition ?? throw new ArgumentNullException(nameof(artifactAcquisition));
        // The local sold-out row is written by the journal side effect, inside the command's own
        // transaction on this database.
        ArgumentNullException.ThrowIfNull(database);
        Descriptor = HybridEdgePosCommandRegistryV2.Require(
            HybridEdgePosProductSoldOutContractV1.CommandType,
            HybridEdgePosProductSoldOutContractV1.CommandContractVersion,
            HybridEdgePosProductSoldOutContractV1.EngineVersion);
    }

    public HybridEdgePosCommandDescriptorV2 Descriptor { get; }

    public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(binding);
        var canonicalPayload = Array.Empty<byte>();
        try
        {
            if (!HybridEdgePosProductSoldOutRequestParserV2.TryParse(request, out var payload) || payload is null)
            {
                return Reject(HybridEdgePosProductSoldOutIntakeResultV2.InvalidReason);
            }

            var expectedVersion = long.Parse(request.BaseVersion, NumberStyles.None, CultureInfo.InvariantCulture);
            canonicalPayload = payload.CreateCanonicalPayload();
            using var artifacts = await _artifactAcquisition.AcquireOrNullAsync(
                binding.AcquisitionRequest,
                Descriptor,
                binding.NodeId,
                cancellationToken).ConfigureAwait(false);
            if (artifacts is null)
            {
                return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                    HybridEdgePosProductSoldOutIntakeResultV2.RequiresOnlineReason);
            }

            var bootstrap = artifacts.Generations.Require("pos-bootstrap-v1");
            if (!HasRequiredPermission(PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                    bootstrap.CanonicalPayloadUtf8,
                    bootstrap.Pin.PayloadSha256,
                    binding.BusinessId,
                    binding.UserScopeSha256,
                    binding.RoleVersion)))
            {
                return Reject(HybridEdgePosProductSoldOutIntakeResultV2.PermissionDeniedReason);
            }

            var inputEvidence = ComputeEvidenceHash(
                InputEvidenceKind, request.OperationId, request.IdempotencyKey, payload, artifacts.Pins);
            var journaledEvidence = ComputeEvidenceHash(
                JournaledEvidenceKind, request.OperationId, request.IdempotencyKey, payload, artifacts.Pins);
            // The plan owns the canonical bytes from here on.
            var ownedPayload = canonicalPayload;
            canonicalPayload = Array.Empty<byte>();
            return HybridEdgePosCommandAdmissionEvaluationV2.Accepted(
                new HybridEdgePosCommandRuntimePlanV2(
                    binding.BusinessId,
                    binding.NodeId,
                    binding.DeviceId,
                    binding.UserId,
                    binding.UserScopeSha256,
                    binding.RoleVersion,
                    payload.ProductStableSyncId,
                    expectedVersion,
                    ownedPayload,
                    inputEvidence,
                    journaledEvidence,
                    artifacts.Pins,
                    new HybridEdgeProductSoldOutLocalOverlaySideEffectV1(),
                    default(ImmutableArray<PosOperationBoundPrintIntentV1>),
                    false,
                    default(ImmutableArray<string>)));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidDataException or InvalidOperationException or JsonException
            or NotSupportedException or OverflowException or CryptographicException
            or PosBootstrapKernelSnapshotMappingException)
        {
            return Reject(HybridEdgePosProductSoldOutIntakeResultV2.InvalidReason);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }

    /// <summary>
    /// Rebuilds both evidence hashes from the journaled command alone and throws
    /// InvalidDataException on any mismatch in binding, generations, lease or permission.
    /// </summary>
    internal static HybridEdgeCommandKernelEvidenceV2 RecomputeJournalEvidence(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        HybridEdgeOfflineCapabilityLeaseBinding lease)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(generations);
        ArgumentNullException.ThrowIfNull(lease);
        if (command.CommandType != HybridEdgePosProductSoldOutContractV1.CommandType ||
            command.ExpectedAggregateVersion is not > 0 ||
            generations.Generations.Length != command.BundlePins.Length ||
            command.PermissionLeaseId != lease.LeaseId ||
            command.FencingEpoch != lease.FencingEpoch ||
            lease.RequiredUserPermissions.IsDefault ||
            !lease.RequiredUserPermissions.SequenceEqual(
                [HybridEdgePosProductSoldOutContractV1.RequiredPermission],
                StringComparer.Ordinal))
        {
            throw new InvalidDataException("The product sold-out evidence binding is invalid.");
        }

        foreach (var pin in command.BundlePins)
        {
            var generation = generations.Require(pin.BundleType);
            if (!generation.IsEnvelopeSignatureVerified ||
                generation.Pin != pin ||
                CanonicalJsonV1.ComputeSha256Hex(generation.CanonicalPayloadUtf8.Span) != pin.PayloadSha256)
            {
                throw new InvalidDataException("The product sold-out evidence generation is invalid.");
            }
        }

        var bootstrap = generations.Require("pos-bootstrap-v1");
        if (!HasRequiredPermission(PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                bootstrap.CanonicalPayloadUtf8,
                bootstrap.Pin.PayloadSha256,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion)))
        {
            throw new InvalidDataException("The product sold-out evidence permission is invalid.");
        }

        var canonicalPayload = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            var payload = HybridEdgePosProductSoldOutPayloadV1.Parse(canonicalPayload);
            if (!string.Equals(payload.ProductStableSyncId, command.AggregateId, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The product sold-out evidence aggregate is invalid.");
            }

            return new HybridEdgeCommandKernelEvidenceV2(
                ComputeEvidenceHash(
                    InputEvidenceKind, command.OperationId, command.IdempotencyKey, payload, command.BundlePins),
                ComputeEvidenceHash(
                    JournaledEvidenceKind, command.OperationId, command.IdempotencyKey, payload, command.BundlePins));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }

    /// <summary>
    /// Business owners pass; anyone else needs a grant resolving to the descriptor's permission.
    /// </summary>
    private static bool HasRequiredPermission(PosBootstrapKernelSnapshot bootstrap) =>
        bootstrap.IsBusinessOwner ||
        bootstrap.GrantedPermissions.Any(grant => string.Equals(
            Permissions.ResolveHybridTransportPermission(grant),
            Permissions.ResolveHybridTransportPermission(HybridEdgePosProductSoldOutContractV1.RequiredPermission),
            StringComparison.Ordinal));

    /// <summary>
    /// Hash of the kind, ids, payload digest and pins as canonical JSON; the pins go in list order.
    /// </summary>
    private static string ComputeEvidenceHash(
        string evidenceKind,
        string operationId,
        string idempotencyKey,
        HybridEdgePosProductSoldOutPayloadV1 payload,
        IReadOnlyList<HybridEdgeCommandDispatchBundlePinV2> pins)
    {
        var canonicalPayload = payload.CreateCanonicalPayload();
        var material = Array.Empty<byte>();
        var canonicalMaterial = Array.Empty<byte>();
        try
        {
            material = JsonSerializer.SerializeToUtf8Bytes(new
            {
                evidenceKind,
                operationId,
                idempotencyKey,
                payloadSha256 = CanonicalJsonV1.ComputeSha256Hex(canonicalPayload),
                bundlePins = pins.Select(static pin => new
                {
                    pin.BundleType,
                    pin.GenerationId,
                    pin.PayloadSha256,
                    pin.SnapshotVersion,
                }).ToArray(),
            });
            canonicalMaterial = CanonicalJsonV1.CanonicalizeToUtf8(material);
            return CanonicalJsonV1.ComputeSha256Hex(canonicalMaterial);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalPayload);
            CryptographicOperations.ZeroMemory(material);
            CryptographicOperations.ZeroMemory(canonicalMaterial);
        }
    }

    private static HybridEdgePosCommandAdmissionEvaluationV2 Reject(string reason) =>
        HybridEdgePosCommandAdmissionEvaluationV2.Rejected(reason);
}
