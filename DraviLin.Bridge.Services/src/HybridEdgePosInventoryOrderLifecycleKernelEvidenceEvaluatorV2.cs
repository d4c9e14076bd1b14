using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.PosKernel.EdgeAdapter.Inventory;
using DraviLin.PosKernel.Inventory;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Recomputes an order-item inventory lifecycle command against its exact signed bootstrap and
/// catalog, the item's local lifecycle head and this node's effective availability.
/// </summary>
internal sealed class HybridEdgePosInventoryOrderLifecycleKernelEvidenceEvaluatorV2
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    private readonly HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 _lifecycleStore;
    private readonly HybridEdgePosInventoryLocalAvailabilityMaterializerV2 _availabilityMaterializer;

    public HybridEdgePosInventoryOrderLifecycleKernelEvidenceEvaluatorV2(
        HybridEdgePosInventoryOrderLifecycleOverlayStoreV2 lifecycleStore,
        HybridEdgePosInventoryLocalAvailabilityMaterializerV2 availabilityMaterializer)
    {
        _lifecycleStore = lifecycleStore ?? throw new ArgumentNullException(nameof(lifecycleStore));
        _availabilityMaterializer = availabilityMaterializer
            ?? throw new ArgumentNullException(nameof(availabilityMaterializer));
    }

    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        var exact = await EvaluateExactAsync(command, exactGenerations, offlineLeaseBinding, cancellationToken)
            .ConfigureAwait(false);
        if (exact.KernelResult.Disposition != PosInventoryOrderLifecycleDispositionV2.Accepted)
        {
            throw Invalid();
        }

        return exact.Evidence;
    }

    internal async ValueTask<HybridEdgePosInventoryOrderLifecycleExactEvaluationV2> EvaluateExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        cancellationToken.ThrowIfCancellationRequested();
        var payloadBytes = Array.Empty<byte>();
        try
        {
            var descriptor = RequireDescriptor(command);
            var bootstrapGeneration = RequireGeneration(command, exactGenerations, descriptor.RequiredBundleTypes[0], 0);
            var catalogGeneration = RequireGeneration(command, exactGenerations, descriptor.RequiredBundleTypes[1], 1);
            payloadBytes = command.GetCanonicalPayloadJsonUtf8();
            var payload = HybridEdgePosInventoryOrderLifecyclePayloadV2.Parse(payloadBytes);
            if (!string.Equals(command.AggregateId, payload.OrderItemStableSyncId, StringComparison.Ordinal) ||
                command.ExpectedAggregateVersion != payload.ExpectedOrderItemLifecycleVersion)
            {
                throw Invalid();
            }

            RequireLeaseBinding(command, offlineLeaseBinding, payload);
            var bootstrap = PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                bootstrapGeneration.CanonicalPayloadUtf8,
                bootstrapGeneration.Pin.PayloadSha256,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion);
            var catalog = HybridEdgeInventoryCatalogCache.ParseAndValidate(
                catalogGeneration.CanonicalPayloadUtf8,
                expectedBusinessId: command.BusinessId,
                expectedBranchId: null!,
                expectedNodeId: command.NodeId,
                expectedDeviceStableSyncId: PosInventoryOrderLifecycleDeviceIdentityV2.Normalize(command.NodeId, command.DeviceId),
                expectedUserStableSyncId: command.UserId,
                expectedUserScopeSha256: command.UserScopeSha256,
                expectedRoleVersion: command.RoleVersion);
            var localHead = await _lifecycleStore.ReadHeadAsync(
                    command.BusinessId,
                    command.NodeId,
                    payload.OrderItemStableSyncId,
                    cancellationToken)
                .ConfigureAwait(false);
            // A head already written by this very operation makes the command a replay.
            var existing = localHead is not null &&
                string.Equals(localHead.Overlay.OperationStableSyncId, command.OperationId, StringComparison.Ordinal)
                    ? new PosInventoryExistingLifecycleOperationSnapshotV2(
                        localHead.Overlay.OperationStableSyncId,
                        localHead.Overlay.CommandSha256,
                        localHead.Overlay.KernelResultSha256,
                        localHead.Overlay.PreviousLifecycleVersion,
                        localHead.Overlay.ResultingLifecycleVersion,
                        Enum.Parse<PosInventoryOrderLifecycleActionV2>(localHead.Overlay.Action))
                    : null;
            var baseline = HybridEdgePosKitchenLinkedInventoryLifecycleMaterializerV2.ResolveCurrentLifecycleBaseline(
                catalog,
                localHead,
                payload.OrderStableSyncId,
                payload.OrderItemStableSyncId);
            var effectiveAvailability = await _availabilityMaterializer
                .MaterializeAsync(catalog, cancellationToken)
                .ConfigureAwait(false);
            var commandCatalog = PosInventoryOrderLifecycleRuntimeAdapterV2.SelectCatalogSnapshot(
                catalog,
                PosInventoryOrderLifecycleRuntimeAdapterV2.MapCommand(payload),
                baseline?.Catalog);
            var availability = PosInventoryOrderLifecycleRuntimeAdapterV2.MaterializeCatalogAvailability(
                catalog,
                commandCatalog,
                baseline?.Reservation,
                effectiveAvailability,
                baseline?.CatalogAvailability);
            var waste = payload.AuthorizedWaste is not { } reference
                ? null
                : new PosInventoryAuthorizedWasteReferenceV2(
                    reference.AuthorityReceiptStableSyncId, reference.AuthorityReceiptSha256,
                    reference.ActorUserStableSyncId, reference.Permission, reference.BusinessId,
                    reference.BranchId, reference.OrderStableSyncId, reference.OrderItemStableSyncId,
                    reference.SourceOperationStableSyncId, reference.IssuedAtUtc, reference.ExpiresAtUtc);
            var result = PosInventoryOrderLifecycleRuntimeAdapterV2.Execute(
                new PosInventoryOrderLifecycleRuntimeRequestV2(
                    bootstrapGeneration.Pin.SnapshotVersion,
                    catalogGeneration.Pin.SnapshotVersion,
                    command.OperationId,
                    command.IdempotencyKey,
                    command.CreatedAtUtc,
                    payload,
                    baseline?.Reservation!,
                    existing!,
                    waste!,
                    availability,
                    baseline?.Catalog),
                bootstrap,
                catalog);
            // The kernel hashes become persisted evidence, so only lowercase SHA-256 is accepted.
            if (!IsSha(result.PreStateSha256) || !IsSha(result.ResultSha256))
            {
                throw Invalid();
            }

            return new HybridEdgePosInventoryOrderLifecycleExactEvaluationV2(
                new HybridEdgeCommandKernelEvidenceV2(result.PreStateSha256, result.ResultSha256),
                result,
                commandCatalog,
                availability);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or System.Text.Json.JsonException or KeyNotFoundException or NotSupportedException
            or OverflowException or PosBootstrapKernelSnapshotMappingException)
        {
            throw new InvalidDataException("The inventory order-lifecycle evidence is invalid.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    private static HybridEdgePosCommandDescriptorV2 RequireDescriptor(HybridEdgeTypedPosCommandV2 command)
    {
        var descriptor = HybridEdgePosCommandRegistryV2.Require(
            "inventory.order-stock-lifecycle",
            2,
            "pos-inventory-order-lifecycle-kernel-v2");
        if (!ReferenceEquals(command.Descriptor, descriptor) ||
            command.AggregateType != "order-item-inventory" ||
            command.BranchId.HasValue)
        {
            throw Invalid();
        }

        return descriptor;
    }

    /// <summary>
    /// Index 0 is the bootstrap bundle and index 1 the lifecycle catalog; each generation must be
    /// the command's own pin with a verified signature and the payload it names.
    /// </summary>
    private static HybridEdgeCommandJournalV2ExactGeneration RequireGeneration(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        string bundleType,
        int pinIndex)
    {
        if (command.BundlePins.Length != 2 ||
            generations.Generations.Length != 2 ||
            !string.Equals(command.BundlePins[pinIndex].BundleType, bundleType, StringComparison.Ordinal))
        {
            throw Invalid();
        }

        var generation = generations.Require(bundleType);
        if (!Equals(generation.Pin, command.BundlePins[pinIndex]) ||
            !generation.IsEnvelopeSignatureVerified ||
            !string.Equals(
                Convert.ToHexStringLower(SHA256.HashData(generation.CanonicalPayloadUtf8.Span)),
                generation.Pin.PayloadSha256,
                StringComparison.Ordinal))
        {
            throw Invalid();
        }

        return generation;
    }

    /// <summary>
    /// The lease must carry exactly the permission the action needs; an authorized waste must be
    /// decided under its own authority receipt.
    /// </summary>
    private static void RequireLeaseBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        HybridEdgePosInventoryOrderLifecyclePayloadV2 payload)
    {
        var binding = HybridEdgePosInventoryOrderLifecycleLeaseBindingV2.Require(payload.Action);
        if (!string.Equals(lease.LeaseId, command.PermissionLeaseId, StringComparison.Ordinal) ||
            lease.FencingEpoch != command.FencingEpoch ||
            !binding.RequiredUserPermissions.SequenceEqual(lease.RequiredUserPermissions, StringComparer.Ordinal) ||
            !string.Equals(binding.RequiredUserPermissionsSha256, lease.RequiredUserPermissionsSha256, StringComparison.Ordinal) ||
            payload.AuthorizedWaste is { } waste &&
            (!string.Equals(waste.AuthorityReceiptStableSyncId, lease.LeaseId, StringComparison.Ordinal) ||
             !string.Equals(waste.AuthorityReceiptSha256, lease.CapabilityTokenSha256, StringComparison.Ordinal)))
        {
            throw Invalid();
        }
    }

    private static bool IsSha(string? value) =>
        value is { Length: 64 } && value.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static InvalidDataException Invalid() =>
        new("The inventory order-lifecycle evidence is invalid.");
}
