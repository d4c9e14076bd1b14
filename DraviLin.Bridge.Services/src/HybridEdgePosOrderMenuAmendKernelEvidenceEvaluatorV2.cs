/*
 * Evaluates an offline order menu-amend POS command and produces the kernel evidence hashes for
 * the command journal. Every entry point funnels into EvaluateExactCoreAsync, either with no
 * database handle or with a matching SQLite connection and transaction. That handle is passed on
 * to the order-state resolver and the inventory materializer. The core first checks the command
 * descriptor, the permission lease and four pinned bundle generations. It then parses the
 * canonical payload and maps the bootstrap, menu, order and inventory snapshots. Finally it runs
 * PosOrderMenuAmendKernel.Amend and materializes inventory overlays from the accepted result.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;
using System.Collections.Immutable;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Serves both the plain and the transactional evaluator interfaces. The public overloads return
/// only the evidence, while the internal overloads also expose the kernel result, the order it ran
/// against and the inventory overlays.
/// </summary>
internal sealed class HybridEdgePosOrderMenuAmendKernelEvidenceEvaluatorV2
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator,
      IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator
{
    /// <summary>
    /// Optional; when it is null, the current order is always mapped from the generation read at
    /// index 2 of the descriptor's bundle types instead of being resolved.
    /// </summary>
    private readonly HybridEdgeCurrentKitchenOrderStateResolver? _currentOrderStateResolver;
    private readonly HybridEdgePosOrderItemMutationLinkedInventoryLifecycleMaterializerV2 _inventoryMaterializer;

    public HybridEdgePosOrderMenuAmendKernelEvidenceEvaluatorV2(
        HybridEdgePosOrderItemMutationLinkedInventoryLifecycleMaterializerV2 inventoryMaterializer,
        HybridEdgeCurrentKitchenOrderStateResolver? currentOrderStateResolver = null)
    {
        _currentOrderStateResolver = currentOrderStateResolver;
        _inventoryMaterializer = inventoryMaterializer ??
            throw new ArgumentNullException(nameof(inventoryMaterializer));
    }

    /// <summary>
    /// Non-transactional entry point; it discards everything from the exact evaluation except the
    /// evidence hashes.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        return (await EvaluateExactAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken).ConfigureAwait(false)).Evidence;
    }

    /// <summary>
    /// Transactional entry point; the resolver and materializer read through the given connection
    /// and transaction.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        return (await EvaluateExactAsync(
            connection,
            transaction,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken).ConfigureAwait(false)).Evidence;
    }

    internal ValueTask<HybridEdgePosOrderMenuAmendExactEvaluationV2> EvaluateExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        return EvaluateExactCoreAsync(
            null,
            null,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken);
    }

    internal ValueTask<HybridEdgePosOrderMenuAmendExactEvaluationV2> EvaluateExactAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        return EvaluateExactCoreAsync(
            connection,
            transaction,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken);
    }

    /// <summary>
    /// Shared implementation. Validation and refusal failures surface as exceptions rather than
    /// return values.
    /// </summary>
    private async ValueTask<HybridEdgePosOrderMenuAmendExactEvaluationV2> EvaluateExactCoreAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        cancellationToken.ThrowIfCancellationRequested();
        // Connection and transaction must be both null or both set, and a supplied transaction
        // must belong to the supplied connection.
        if (connection is null != transaction is null
            || (connection is not null && !ReferenceEquals(transaction!.Connection, connection)))
        {
            throw Invalid();
        }
        // Starts as an empty array so the finally block can zero it even when a failure happens
        // before the payload is read.
        var orderPayloadBytes = Array.Empty<byte>();
        try
        {
            var descriptor = RequireDescriptor(command);
            RequireLease(command, offlineLeaseBinding);
            // Pin positions 0 to 3 follow the descriptor's RequiredBundleTypes order, and each
            // generation is checked against the pin at the same index.
            var order = RequireGeneration(
                command, exactGenerations, descriptor.RequiredBundleTypes[0], 0);
            var menu = RequireGeneration(
                command, exactGenerations, descriptor.RequiredBundleTypes[1], 1);
            var catalog = RequireGeneration(
                command, exactGenerations, descriptor.RequiredBundleTypes[2], 2);
            var inventory = RequireGeneration(
                command, exactGenerations, descriptor.RequiredBundleTypes[3], 3);
            // Only the canonical payload bytes are parsed. A wire command whose order id or
            // expected version differs from the command envelope is invalid, not refused.
            orderPayloadBytes = command.GetCanonicalPayloadJsonUtf8();
            using var document = JsonDocument.Parse(orderPayloadBytes);
            if (!HybridEdgePosOrderMenuAmendCommandV1.TryParse(
                    document.RootElement,
                    out var wire) ||
                wire is null ||
                wire.OrderStableSyncId != command.AggregateId ||
                wire.ExpectedOrderVersion !=
                    command.ExpectedAggregateVersion)
            {
                throw Invalid();
            }
            // Bootstrap data, including permissions and policy, comes from the first pinned
            // generation and is mapped with that generation's already verified digest.
            var bootstrap = PosBootstrapKernelSnapshotMapper
                .MapCanonicalPayloadWithTrustedDigest(
                    order.CanonicalPayloadUtf8,
                    order.Pin.PayloadSha256,
                    command.BusinessId,
                    command.UserScopeSha256,
                    command.RoleVersion);
            // Removing existing items requires cancel permission; a change that only adds items
            // skips this check. The refusal is marked as not needing online evaluation.
            if (!wire.RemovedOrderItemStableSyncIds.IsEmpty &&
                !HasCancelPermission(bootstrap))
            {
                throw HybridEdgePosOrderMenuAmendRefusal.Create(
                    "menu-cancel-permission-required",
                    requiresOnline: false);
            }
            var currentMenu =
                PosCatalogSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                    menu.CanonicalPayloadUtf8,
                    menu.Pin.PayloadSha256,
                    command.BusinessId,
                    command.UserScopeSha256,
                    command.RoleVersion);
            // Uses the transactional resolver overload whenever a connection was supplied, so the
            // resolved order state is read inside the same transaction.
            var orderSnapshot = _currentOrderStateResolver is null
                ? null
                : connection is null
                    ? await _currentOrderStateResolver.ResolveAsync(
                            command,
                            exactGenerations,
                            cancellationToken)
                        .ConfigureAwait(false)
                    : await _currentOrderStateResolver.ResolveAsync(
                            connection,
                            transaction!,
                            command,
                            exactGenerations,
                            cancellationToken)
                        .ConfigureAwait(false);
            // With no resolver, or when the resolver returns null, the order is taken from the
            // pinned generation at index 2, selected by the wire order id.
            var currentOrder = orderSnapshot ??
                PosFloorOpenOrderSnapshotMapper
                    .MapCanonicalPayloadWithTrustedDigestForItemCancel(
                        catalog.CanonicalPayloadUtf8,
                        catalog.Pin.PayloadSha256,
                        command.BusinessId,
                        command.UserScopeSha256,
                        command.RoleVersion,
                        wire.OrderStableSyncId)
                    .Order;
            // Validates the inventory payload against the command's business, node, device, user,
            // scope and role. Branch is null, matching the descriptor check that commands carry no
            // branch id.
            var inventoryReadModel = HybridEdgeInventoryCatalogCache.ParseAndValidate(
                inventory.CanonicalPayloadUtf8,
                command.BusinessId,
                expectedBranchId: null,
                expectedNodeId: command.NodeId,
                expectedDeviceStableSyncId: PosInventoryOrderLifecycleDeviceIdentityV2.Normalize(
                    command.NodeId,
                    command.DeviceId),
                expectedUserStableSyncId: command.UserId,
                expectedUserScopeSha256: command.UserScopeSha256,
                expectedRoleVersion: command.RoleVersion);
            // The snapshot version passed here is the hash of all four pins, so the same amendment
            // against different bundle generations yields a different kernel context.
            var result = PosOrderMenuAmendKernel.Amend(
                new PosKernelExecutionContext(
                    command.BusinessId,
                    null,
                    command.NodeId,
                    command.DeviceId,
                    command.UserId,
                    "pos-order-menu-amend-kernel-v1",
                    "pos-order-menu-amend-v1",
                    SnapshotVersion(command.BundlePins),
                    command.OperationId,
                    command.IdempotencyKey,
                    command.CreatedAtUtc,
                    bootstrap.Policy,
                    command.UserScopeSha256,
                    command.RoleVersion),
                ToKernelCommand(wire),
                currentOrder,
                currentMenu);
            // Any non-accepted disposition is thrown as a refusal. requiresOnline is true only for
            // RequiresOnlineEvaluation, and a missing rejection code falls back to
            // "menu-change-rejected".
            if (result.Disposition != PosOrderMenuAmendDisposition.Accepted)
            {
                throw HybridEdgePosOrderMenuAmendRefusal.Create(
                    result.RejectionCode ?? "menu-change-rejected",
                    requiresOnline: result.Disposition ==
                        PosOrderMenuAmendDisposition.RequiresOnlineEvaluation);
            }
            // An accepted result must carry both hashes and the resulting order, because the
            // evidence and the inventory step depend on them.
            if (result.KernelInputSha256 is null ||
                result.ResultSha256 is null ||
                result.ResultingOrder is null)
            {
                throw Invalid();
            }
            // The materializer receives the same connection and transaction, which may both be
            // null, along with the kernel result and the order it was computed from.
            var overlays = await _inventoryMaterializer.MaterializeMenuAmendAsync(
                connection,
                transaction,
                command,
                order,
                inventory,
                bootstrap,
                inventoryReadModel,
                currentOrder,
                result,
                cancellationToken).ConfigureAwait(false);
            return new HybridEdgePosOrderMenuAmendExactEvaluationV2(
                new HybridEdgeCommandKernelEvidenceV2(
                    result.KernelInputSha256,
                    result.ResultSha256),
                result,
                currentOrder,
                overlays);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates unchanged instead of being wrapped as invalid evidence.
            throw;
        }
        catch (InvalidDataException)
        {
            // Already produced by Invalid or by validation helpers, so it is rethrown as is to
            // avoid double wrapping.
            throw;
        }
        catch (Exception failure)
            when (failure is ArgumentException or InvalidOperationException or
                      OverflowException or JsonException or
                      KeyNotFoundException or
                      PosBootstrapKernelSnapshotMappingException or
                      PosFloorOpenOrderSnapshotMappingException)
        {
            // Known parsing, mapping and argument failures become the single invalid-evidence
            // exception, keeping the original as the inner exception. Exceptions of other types
            // propagate unchanged.
            throw Invalid(failure);
        }
        finally
        {
            // Clears the payload copy on every exit path, including refusals and failures.
            CryptographicOperations.ZeroMemory(orderPayloadBytes);
        }
    }

    /// <summary>
    /// Copies the wire command field by field into the kernel command, projecting each added item
    /// into an added-line command. An empty AddedItems list gives an empty immutable array.
    /// </summary>
    internal static PosOrderMenuAmendCommand ToKernelCommand(
        HybridEdgePosOrderMenuAmendCommandV1 wire)
    {
        return new PosOrderMenuAmendCommand(
            wire.OrderStableSyncId,
            wire.ExpectedOrderVersion,
            wire.MenuStableSyncId,
            wire.MenuInstance,
            wire.RemovedOrderItemStableSyncIds,
            wire.AddedItems.Select(item => new PosOrderMenuAmendAddedLineCommand(
                item.OrderItemStableSyncId,
                item.ProductStableSyncId,
                item.MenuItemSyncId,
                item.MenuItemInstanceIndex,
                item.MenuItemSelectionType,
                item.MenuChoiceGroupName,
                item.OptionStableSyncIds,
                item.ExtraCharge,
                item.Notes)).ToImmutableArray(),
            wire.HeaderOrderItemStableSyncId,
            wire.CancellationReason,
            wire.CancellationNotes);
    }

    /// <summary>
    /// Business owners always pass. Otherwise the ordinal, case-sensitive "CanCancelOrder" grant is
    /// required, and the IsDefault guard treats an uninitialized permission array as granting
    /// nothing.
    /// </summary>
    internal static bool HasCancelPermission(
        PosBootstrapKernelSnapshot bootstrap)
    {
        return bootstrap.IsBusinessOwner ||
            (!bootstrap.GrantedPermissions.IsDefault &&
                bootstrap.GrantedPermissions.Contains(
                    "CanCancelOrder",
                    StringComparer.Ordinal));
    }

    /// <summary>
    /// Requires the command to use the exact registered descriptor instance for
    /// "order.menu-amended" version 1. It must also target aggregate type "order", have no branch,
    /// and require the descriptor's permission.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2 RequireDescriptor(
        HybridEdgeTypedPosCommandV2 command)
    {
        var descriptor = HybridEdgePosCommandRegistryV2.Require(
            "order.menu-amended",
            1,
            "pos-order-menu-amend-kernel-v1");
        if (!ReferenceEquals(command.Descriptor, descriptor) ||
            command.AggregateType != "order" ||
            command.BranchId is not null ||
            command.RequiredPermission != descriptor.RequiredPermission)
        {
            throw Invalid();
        }
        return descriptor;
    }

    /// <summary>
    /// Checks that there are exactly four pins and four generations and that the pin at index has
    /// the expected bundle type. The generation must match that pin and have a verified envelope
    /// signature. Its payload is then rehashed with SHA-256 and compared to the pinned digest in
    /// fixed time.
    /// </summary>
    private static HybridEdgeCommandJournalV2ExactGeneration RequireGeneration(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        string bundleType,
        int index)
    {
        if (command.BundlePins.Length != 4 ||
            generations.Generations.Length != 4 ||
            command.BundlePins[index].BundleType != bundleType)
        {
            throw Invalid();
        }
        var generation = generations.Require(bundleType);
        if (!Equals(generation.Pin, command.BundlePins[index]) ||
            !generation.IsEnvelopeSignatureVerified)
        {
            throw Invalid();
        }
        var digest = Convert.ToHexStringLower(
            SHA256.HashData(generation.CanonicalPayloadUtf8.Span));
        if (!FixedSha(digest, generation.Pin.PayloadSha256))
        {
            throw Invalid();
        }
        return generation;
    }

    /// <summary>
    /// Requires the lease's permission list to be exactly what the descriptor demands, with no
    /// default allowed. It must also match the lease order ordinally and hash to the lease's stored
    /// digest. The lease id and fencing epoch must match the command.
    /// </summary>
    private static void RequireLease(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding lease)
    {
        try
        {
            var permissions = HybridEdgeRequiredUserPermissionsV2.RequireExact(
                command.Descriptor,
                lease.RequiredUserPermissions,
                allowDescriptorDefault: false);
            if (lease.LeaseId != command.PermissionLeaseId ||
                lease.FencingEpoch != command.FencingEpoch ||
                !permissions.SequenceEqual(
                    lease.RequiredUserPermissions,
                    StringComparer.Ordinal) ||
                HybridEdgeRequiredUserPermissionsV2.ComputeSha256(permissions) !=
                    lease.RequiredUserPermissionsSha256)
            {
                throw Invalid();
            }
        }
        catch (Exception failure)
            when (failure is ArgumentException or InvalidDataException or InvalidOperationException)
        {
            // Helper failures from the permission check are rewrapped so callers see one exception
            // type.
            throw Invalid(failure);
        }
    }

    /// <summary>
    /// Returns false unless both strings are 64 hex characters. Hex decoding ignores case, so an
    /// uppercase pinned digest still equals the lowercase recomputed one.
    /// </summary>
    private static bool FixedSha(string? left, string? right)
    {
        return left is { Length: 64 } &&
            right is { Length: 64 } &&
            CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(left),
                Convert.FromHexString(right));
    }

    /// <summary>
    /// Joins each pin as "type:version:sha" with newlines in array order and returns the lowercase
    /// hex SHA-256 of the UTF-8 bytes. For two pins a and b the input is "a:1:x\nb:2:y". Reordering
    /// the pins changes the result, which is always 64 characters long.
    /// </summary>
    internal static string SnapshotVersion(
        ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> pins)
    {
        var buffer = Encoding.UTF8.GetBytes(string.Join(
            '\n',
            pins.Select(pin =>
                $"{pin.BundleType}:{pin.SnapshotVersion}:{pin.PayloadSha256}")));
        try
        {
            return Convert.ToHexString(SHA256.HashData(buffer)).ToLowerInvariant();
        }
        finally
        {
            // The joined pin text is zeroed after hashing.
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    /// <summary>
    /// Gives every validation failure one fixed message, optionally chaining the underlying
    /// exception.
    /// </summary>
    private static InvalidDataException Invalid(Exception? inner = null)
    {
        return new InvalidDataException(
            "The menu change shared-kernel evidence is invalid.",
            inner);
    }
}
